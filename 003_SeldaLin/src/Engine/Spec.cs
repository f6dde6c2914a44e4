/*
 * Describes, as two closed sets of immutable records, how an exchange is acknowledged and what
 * shape its payload takes, so callers can pick a behaviour by matching on the variant. Variants
 * without data expose a shared Instance.
 */
using System;

namespace SeldaLin.Engine
{
    public abstract record AckSpec
    {
        /// <summary>
        /// Private protected keeps derivation inside this assembly, so code outside it cannot add
        /// new acknowledgement variants.
        /// </summary>
        private protected AckSpec() { }

        public sealed record NoAck() : AckSpec
        {
            public static AckSpec.NoAck Instance { get; } = new AckSpec.NoAck();
        }
        public sealed record Deferred() : AckSpec
        {
            public static AckSpec.Deferred Instance { get; } = new AckSpec.Deferred();
        }
        /// <summary>
        /// Record equality compares these byte arrays by reference, so two Chars holding equal
        /// bytes in different arrays are unequal.
        /// </summary>
        public sealed record Chars(byte[] First, byte[] Second, byte[] Good, byte[] Exception) : AckSpec;
    }

    public abstract record PayloadKind
    {
        private protected PayloadKind() { }

        public sealed record Binary(int RecordSize) : PayloadKind;
        public sealed record Delimited(byte Delimiter) : PayloadKind;
        public sealed record NoPayload() : PayloadKind
        {
            /// <summary>
            /// A fresh NoPayload() still equals Instance, because records with no fields compare by
            /// value.
            /// </summary>
            public static PayloadKind.NoPayload Instance { get; } = new PayloadKind.NoPayload();
        }
        public sealed record Packet(bool TillEof, PacketDialect Dialect) : PayloadKind;
        public sealed record Console() : PayloadKind
        {
            public static PayloadKind.Console Instance { get; } = new PayloadKind.Console();
        }
        public sealed record HidPacket() : PayloadKind
        {
            public static PayloadKind.HidPacket Instance { get; } = new PayloadKind.HidPacket();
        }
        public sealed record HvtListen(int StartTries) : PayloadKind;
        public sealed record LineListen(int StartTries, int MaxLines) : PayloadKind;
        public sealed record Http() : PayloadKind
        {
            public static PayloadKind.Http Instance { get; } = new PayloadKind.Http();
        }
        public sealed record ChecksumFrame(int FixedLength) : PayloadKind;
    }
}
