using HidSharp;
using SeldaLin.Drivers;

namespace DataDownloader.Communications.Hid;

/// <summary>Looks for a USB HID device among those attached to this computer, through HidSharp.</summary>
public sealed class HidDeviceScanner : IHidDeviceScanner
{
    public bool IsConnected(HidIds ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        return DeviceList.Local.GetHidDevices(ids.VendorId, ids.ProductId).Any();
    }
}
