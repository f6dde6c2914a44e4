namespace SeldaLin.Drivers;

/// <summary>The kind of link an instrument is reached over.</summary>
public enum InstrumentTransportKind
{
    /// <summary>A serial line (a COM port).</summary>
    Serial,

    /// <summary>USB as a HID device, found by its <see cref="HidIds"/>.</summary>
    UsbHid,

    /// <summary>Bluetooth Low Energy.</summary>
    BluetoothLe,

    /// <summary>HTTP over the instrument's own WiFi network, at its <see cref="NetworkEndpoint"/>.</summary>
    WiFiHttp,
}
