using SeldaLin.Engine;
using SeldaLin.Transport;

namespace SeldaLin.Drivers;

/// <summary>Asks an instrument what it is, in the words of the driver chosen for it.</summary>
public static class InstrumentIdentifier
{
    /// <summary>
    /// Sends the driver's identify command and reads the reply; null when the reply is not this
    /// driver's. A passive instrument is taken to be the driver's first model, with nothing sent.
    /// </summary>
    /// <exception cref="TransportTimeoutException">Nothing answered.</exception>
    /// <exception cref="ProtoException">The reply is not in a form this driver uses.</exception>
    public static MeterId? TryIdentify(IInstrumentDriver driver, IByteTransport transport, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(driver);
        var ident = driver.Ident;
        if (ident.Identify is not { } command)
        {
            return MeterId.ForModel(ident.Models[0]);
        }

        return driver.ParseIdentity(CommandEngine.Execute(transport, clock, command, ident.Pacing.InterCommand));
    }

    /// <summary>Whether the identified model is one the driver declares, ignoring case.</summary>
    public static bool ModelMatches(InstrumentIdent ident, MeterId id)
        => ident.Models.Any(model => string.Equals(model, id.Model, StringComparison.OrdinalIgnoreCase));
}
