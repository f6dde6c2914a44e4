namespace SeldaLin.Engine;

/// <summary>How a packet-link reply carries its ack and ends.</summary>
public enum PacketDialect
{
    /// <summary>An ack packet ('0' ok, '1' to '6' exception) comes first; EOF may be followed by a line feed.</summary>
    Wizard,

    /// <summary>The ack ('0' CR) is deferred to the head of the reply body; only a bare EOF ends the reply.</summary>
    Wizard725,
}
