using SeldaLin.Decode;
using SeldaLin.Engine;

namespace SeldaLin.Drivers;

/// <summary>
/// One instrument family: how it is reached and identified, the steps that download it, and how
/// their replies become tables. <see cref="InstrumentIdentifier"/> and <c>DumpRunner</c> run it;
/// a driver keeps nothing of a run, so one instance serves every download.
/// </summary>
public interface IInstrumentDriver
{
    /// <summary>The family key, recorded as the family in the metadata and the capture.</summary>
    string Key { get; }

    /// <summary>The family's name for people, recorded as the family name in the metadata.</summary>
    string DisplayName { get; }

    InstrumentIdent Ident { get; }

    /// <summary>
    /// The speed switch tried once in a run when a step stops answering; null when the instrument
    /// has one speed.
    /// </summary>
    BaudSwitch? BaudSwitch { get; }

    /// <summary>The steps of one download, in order, made afresh for each run.</summary>
    /// <param name="rawOnly">Only the steps that inventory the records the instrument holds.</param>
    IReadOnlyList<DumpStep> Plan(bool rawOnly);

    /// <summary>Reads the reply to <see cref="InstrumentIdent.Identify"/>; null when it is not this family's.</summary>
    MeterId? ParseIdentity(RawReply reply);

    /// <summary>
    /// The tables a step's replies hold; called once the step ends, with every reply that arrived
    /// (none when the memory was empty). Throws when a reply cannot be read.
    /// </summary>
    IReadOnlyList<DecodedSession> Decode(DumpStep step, IReadOnlyList<RawReply> replies);
}
