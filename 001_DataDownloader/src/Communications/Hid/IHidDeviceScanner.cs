/*
 * Reports whether a HID device with the given ids is connected.
 */
using SeldaLin.Drivers;

namespace DataDownloader.Communications.Hid;

public interface IHidDeviceScanner
{
    bool IsConnected(HidIds ids);
}
