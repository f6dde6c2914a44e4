namespace SeldaLin.Drivers;

/// <summary>What an instrument says it is.</summary>
/// <param name="Model">The model name, which also names the output folder.</param>
/// <param name="Serial">The serial number; empty when unknown.</param>
/// <param name="Firmware">The firmware version; empty when unknown.</param>
/// <param name="Raw">The identity text as the instrument sent it; empty when none was read.</param>
public sealed record MeterId(string Model, string Serial, string Firmware, string Raw)
{
    /// <summary>An identity that knows only the model, for an instrument that was not (or could not be) asked.</summary>
    public static MeterId ForModel(string model) => new(model, string.Empty, string.Empty, string.Empty);
}
