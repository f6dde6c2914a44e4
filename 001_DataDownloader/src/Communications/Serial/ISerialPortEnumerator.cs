/*
 * Lists serial ports, with enums for each port's bus and how well it matches.
 */
using System.Collections.Generic;

namespace DataDownloader.Communications.Serial;

public interface ISerialPortEnumerator
{
    IReadOnlyList<SerialPortInfo> List();
}

public enum PortBus
{
    Unknown,
    Usb,
    Bluetooth,
    Onboard
}

public enum PortConfidence
{
    ThisInstrument,
    KnownAdapter,
    UsbSerial,
    Onboard,
    Bluetooth,
    Missing
}
