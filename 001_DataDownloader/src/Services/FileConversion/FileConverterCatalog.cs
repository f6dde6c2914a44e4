namespace DataDownloader.Services.FileConversion;

/// <summary>
/// Resolves the converter a device names by the <c>Converter</c> key in the device catalogue, so a
/// new importable instrument registers itself in one place rather than being hard-coded into the
/// view-models or the settings window.
/// </summary>
public static class FileConverterCatalog
{
    /// <summary>
    /// Each lookup calls the factory, so every Resolve returns a fresh converter and LastExport is
    /// never shared between calls. Keys match without case.
    /// </summary>
    private static readonly Dictionary<string, Func<IFileConverter>> Factories =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [Smft1000JsonConverter.ConverterKey] = () => new Smft1000JsonConverter(),
            [Selmetra166xExportConverter.ConverterKey] = () => new Selmetra166xExportConverter(),
            [Selmetra810JsonConverter.ConverterKey] = () => new Selmetra810JsonConverter(),
            [VibScanner2RouteConverter.ConverterKey] = () => new VibScanner2RouteConverter(),
            [VibGuardExportConverter.ConverterKey] = () => new VibGuardExportConverter(),
        };

    /// <summary>Every key that has a converter, for validating the device catalogue.</summary>
    public static IReadOnlyCollection<string> Keys => Factories.Keys;

    /// <summary>
    /// Creates the converter for <paramref name="key"/>, or null when the key is unknown - the
    /// catalogue is data, so an unknown key is an error rather than a crash.
    /// </summary>
    public static IFileConverter? Resolve(string? key) =>
        !string.IsNullOrWhiteSpace(key) && Factories.TryGetValue(key, out var factory)
            ? factory()
            : null;
}
