namespace DataDownloader.Services.FileConversion;

/// <summary>
/// Converts a vendor file that a device produces on its own into something the operator can work
/// with.
/// </summary>
/// <remarks>
/// One implementation per recognised file format. The device catalogue names which one a device's
/// import uses, so a second such device registers beside the first instead of being wired into the
/// view-models and the settings window.
/// </remarks>
public interface IFileConverter
{
    /// <summary>A short stable name for the diagnostics log.</summary>
    string Key { get; }

    /// <summary>Converts <paramref name="sourcePath"/>, writing the result to <paramref name="destinationPath"/>.</summary>
    /// <exception cref="FileConversionException">
    /// The source file could not be converted. The message is meant for the operator, not for a
    /// programmer.
    /// </exception>
    void Convert(string sourcePath, string destinationPath);

    /// <summary>
    /// A short closing sentence about the conversion just performed, or <see langword="null"/>
    /// when there is nothing worth saying.
    /// </summary>
    /// <remarks>
    /// It describes the result - how much was recovered, that it was cut off, that some of it is
    /// flagged as failing verification - and nothing else. The default is <see langword="null"/>,
    /// so a converter with nothing to say need not state it.
    /// </remarks>
    string? ResultSummary => null;

    /// <summary>
    /// The file format this converter produces, for naming it in the conversion summary.
    /// </summary>
    string OutputFormats => "JSON";
}
