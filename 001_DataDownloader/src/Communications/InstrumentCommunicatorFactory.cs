using DataDownloader.Communications.Interfaces;
using DataDownloader.Communications.Serial;
using DataDownloader.Models;

namespace DataDownloader.Communications;

/// <summary>
/// Builds the communicator for the requested interface type.
/// </summary>
public static class InstrumentCommunicatorFactory
{
    /// <summary>
    /// Builds a serial communicator from the given settings.
    /// </summary>
    public static IInstrumentCommunicator CreateSerial(SerialSettings settings)
    {
        // Fails here with a clear argument error rather than later inside the communicator.
        ArgumentNullException.ThrowIfNull(settings);

        return new SerialInstrumentCommunicator(settings);
    }

    /// <summary>
    /// Builds the communicator for the given <see cref="InterfaceType"/>.
    /// </summary>
    /// <remarks>
    /// GPIB throws <see cref="NotSupportedException"/> until a GPIB communicator exists.
    /// </remarks>
    public static IInstrumentCommunicator Create(InterfaceType interfaceType, SerialSettings serialSettings)
    {
        // Only Serial produces a communicator; serialSettings is ignored for the other types,
        // which all throw.
        return interfaceType switch
        {
            InterfaceType.Serial => CreateSerial(serialSettings),
            InterfaceType.GPIB => throw new NotSupportedException("GPIB communication is not yet implemented."),
            _ => throw new NotSupportedException($"Unsupported interface type: {interfaceType}.")
        };
    }
}
