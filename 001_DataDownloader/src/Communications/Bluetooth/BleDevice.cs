/*
 * Holds a scanned device's address, name and signal strength, with the address shown as
 * colon-separated hex.
 */
using System;
using System.Globalization;
using System.Linq;

namespace DataDownloader.Communications.Bluetooth;

public sealed record BleDevice(ulong Address, string Name, int SignalStrength)
{
    public string AddressText => FormatAddress(Address);

    public static string FormatAddress(ulong address) =>
        string.Join(':', BitConverter.GetBytes(address).Take(6).Reverse().Select(b => b.ToString("X2")));

    public override string ToString() =>
        $"{Name}   {AddressText}   {SignalStrength.ToString(CultureInfo.InvariantCulture)} dBm";
}
