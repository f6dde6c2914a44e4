using SeldaLin.Drivers.F125B;
using SeldaLin.Drivers.F709;
using SeldaLin.Drivers.HvtTester;
using SeldaLin.Drivers.Irr2;
using SeldaLin.Drivers.SerialLogger;

namespace SeldaLin.Drivers;

/// <summary>
/// Resolves the driver a device names by the <c>Driver</c> key in the device catalogue: the name
/// of the driver class, matched without case.
/// </summary>
public static class InstrumentDriverCatalog
{
    private static readonly Dictionary<string, Func<IInstrumentDriver>> Factories =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [nameof(SerialLoggerDriver)] = () => new SerialLoggerDriver(),
            [nameof(F125BDriver)] = () => new F125BDriver(),
            [nameof(F709Driver)] = () => new F709Driver(),
            [nameof(HvtTesterDriver)] = () => new HvtTesterDriver(),
            [nameof(Irr2Driver)] = () => new Irr2Driver(),
        };

    /// <summary>A fresh driver for <paramref name="name"/>, or null when no driver has that name.</summary>
    public static IInstrumentDriver? Resolve(string? name) =>
        !string.IsNullOrWhiteSpace(name) && Factories.TryGetValue(name, out var factory)
            ? factory()
            : null;
}
