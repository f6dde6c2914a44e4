namespace SeldaLin.Drivers;

/// <summary>The USB vendor and product ids a HID instrument is opened by.</summary>
public sealed record HidIds(int VendorId, int ProductId)
{
    /// <summary>The ids as four hex digits each, e.g. "1234:ABCD".</summary>
    public override string ToString() => $"{VendorId:X4}:{ProductId:X4}";
}
