using DataDownloader.Services.Logging;
using System.IO;
using IxveTec.Selmetra810;

namespace DataDownloader.Services.FileConversion;

/// <summary>
/// Converts a Selmetra 810 database into JSON, by handing the work to
/// <see cref="Selmetra810JsonExporter"/> in IxveTec. The database is read through a helper
/// executable bundled with the application.
/// </summary>
public sealed class Selmetra810JsonConverter : IFileConverter
{
    /// <summary>The key this converter is registered under in the device catalogue.</summary>
    public const string ConverterKey = "Selmetra810Json";

    /// <summary>The folder under the application directory that holds the helper executable.</summary>
    public const string ReaderFolder = "Selmetra810Reader";

    /// <summary>The helper executable's file name, for <see cref="ReaderPath"/>.</summary>
    public const string ReaderExecutable = "Selmetra810SdfReader.exe";

    /// <inheritdoc />
    public string Key => ConverterKey;

    /// <summary>
    /// Where the helper executable is expected to be.
    /// </summary>
    public static string ReaderPath => Path.Combine(AppContext.BaseDirectory, ReaderFolder, ReaderExecutable);

    /// <inheritdoc />
    public void Convert(string sourcePath, string destinationPath)
    {
        try
        {
            // The exporter asks for a reader per container, so the container kind decides whether
            // the helper is needed at all.
            new Selmetra810JsonExporter(OpenReader).ExportToJsonFile(sourcePath, destinationPath);
        }
        catch (Selmetra810FormatException exception)
        {
            // FormatException's Message is already a sentence the technician can act on.
            throw new FileConversionException(exception.Message, exception);
        }
        catch (FileNotFoundException exception)
        {
            throw new FileConversionException(
                "The file could not be found:" + Environment.NewLine + sourcePath,
                exception);
        }
    }

    /// <summary>
    /// Opens the database with the bundled helper executable, returning <see langword="null"/>
    /// for a container that needs no reader.
    /// </summary>
    /// <remarks>
    /// When a database container cannot be opened, the message is extended with the names of the
    /// files that should be imported instead.
    /// </remarks>
    private static ISelmetra810TableReader? OpenReader(string databasePath, Selmetra810ContainerInfo container)
    {
        // A measurement log is read without the helper, so null tells the exporter no reader is
        // needed.
        if (container.Kind == Selmetra810ContainerKind.MeasurementLog)
        {
            return null;
        }

        try
        {
            // Built from ReaderPath; the helper must sit in ReaderFolder under the application
            // directory.
            return new SdfProcessTableReader(databasePath, ReaderPath);
        }
        catch (Selmetra810FormatException exception) when (container.Kind == Selmetra810ContainerKind.Database)
        {
            // Keeps the same exception type so the outer catch in Convert still turns it into a
            // FileConversionException.
            throw new Selmetra810FormatException(
                exception.Message + Environment.NewLine + Environment.NewLine +
                "If that file is not a Selmetra 810 database, the one to import is " +
                "SelmetraDataDog.sdf, or SelmetraDataDogSQLITE.sqlite on " +
                "newer firmware, copied from the instrument's SD card.",
                exception);
        }
    }
}
