/*
 * Defines a link to an instrument that can be opened, sent a text command to get a reply within a
 * timeout, and closed, plus the enum of link kinds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DataDownloader.Communications.Interfaces
{
    public interface IInstrumentCommunicator : IDisposable
    {
        InterfaceType InterfaceType { get; }

        bool IsOpen { get; }

        void Open();

        void Close();

        Task<string> QueryAsync(string command, int timeoutMilliseconds, CancellationToken cancellationToken = default);
    }

    public enum InterfaceType
    {
        Serial,
        GPIB,
        UsbHid,
        BluetoothLe,
        WiFi
    }
}
