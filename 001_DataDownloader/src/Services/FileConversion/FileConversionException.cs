namespace DataDownloader.Services.FileConversion;

/// <summary>
/// A file could not be converted. The message is meant for the operator.
/// </summary>
public sealed class FileConversionException : Exception
{
    /// <summary>
    /// The message is shown to the operator as it is, so it should be a sentence they can act on.
    /// </summary>
    public FileConversionException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the library exception as the inner one for the diagnostics log while the message stays
    /// operator-facing.
    /// </summary>
    public FileConversionException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
