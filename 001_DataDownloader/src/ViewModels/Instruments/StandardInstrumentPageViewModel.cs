using System;
using System.Collections.Generic;
using DataDownloader.Communications.Serial;
using DataDownloader.Models;
using DataDownloader.Services;

namespace DataDownloader.ViewModels.Instruments;

/// <summary>
/// The standard page: the instrument's instruction list and, for a device reached over a serial port, the port and
/// line settings it works with, restored from <see cref="Device.DefaultSerialSettings"/> each time it is selected.
/// </summary>
public sealed class StandardInstrumentPageViewModel : InstrumentPageViewModel
{
    public StandardInstrumentPageViewModel(
        Device device,
        IDialogService dialogService,
        Action<string> reportStatus,
        IReadOnlyList<Device>? catalog = null)
        : base(device, dialogService, reportStatus)
    {
        SerialSettings.LoadFrom(device.DefaultSerialSettings);

        // Only a serial device lists this computer's ports, ranked for it as the download pages rank them.
        if (UsesSerialConnection)
        {
            var ports = new SerialPortEnumerator();
            SerialSettings.UsePortSource(() => PortRanker.Rank(ports.List(), device, catalog));
        }
    }

    public SerialSettingsViewModel SerialSettings { get; } = new();

    /// <summary>True when the page shows the serial settings.</summary>
    public bool UsesSerialConnection => Device.UsesSerialConnection;
}
