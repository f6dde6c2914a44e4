using System;
using System.Text;
using SeldaLin.Primitives;

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating
{
    /// <summary>
    /// One serial frame of the instrument: STX, the command character, the address and length (or
    /// data) fields as ASCII hex, a two-character checksum and ETX. The checksum is the low byte of
    /// the sum of every byte from the command character up to the checksum.
    /// </summary>
    public class SFT_Packet
    {
        public enum PacketType { Read = 'R', ReadResponse = 'r' }

        /// <summary>
        /// The field types of a record layout. The names are the "type" strings of the layout
        /// files, and each has its codec in DataConversions (see FactoryType).
        /// </summary>
        public enum DataType
        {
            DNU, FUNCTION, DATE, TIME, UINT15_V, FLOAT17_2X, FLOAT20_3X, SFT_TEMP, RES_EVAL, RECORD_LENGTH,
            LANGUAGE, POLARITY, PROTECTION_CLASS, PVD_VALID, PV_DATA, SERIAL_NUM, STRING32, SEQUENCE_TYPE,
            RLO_TEST_TYPE, RINS_TEST_V, RLO_SUBF, RINS_I_SUBF, POWER_SUBF, WET_INS_SUBF, DIODE_SUBF,
            VOC_ISC_SUBF, AUTO_TEST_SUBF
        }

        private const byte Stx = 0x02;
        private const byte Etx = 0x03;

        private readonly byte[] m_bytes;

        public SFT_Packet(PacketType type, byte[] asciiAddress, byte[] asciiLength)
        {
            byte[] body = [(byte)type, .. asciiAddress, .. asciiLength];
            m_bytes = [Stx, .. body, .. HexNibbleToAsciiByte([Sum(body)]), Etx];
        }

        public SFT_Packet(byte[] received)
        {
            m_bytes = received;
        }

        /// <summary>Each byte becomes two ASCII hex characters, high nibble first: 0x3A gives "3A".</summary>
        public static byte[] HexNibbleToAsciiByte(byte[] data) => Encoding.ASCII.GetBytes(Convert.ToHexString(data));

        /// <summary>The reverse of HexNibbleToAsciiByte: "3A" gives 0x3A.</summary>
        public static byte[] AsciiByteToHexNibble(byte[] ascii) => Convert.FromHexString(Encoding.ASCII.GetString(ascii));

        public static byte[] HexStringToBytes(string hex) => Convert.FromHexString(hex);

        public bool IsStartEnd() => m_bytes.Length >= 5 && m_bytes[0] == Stx && m_bytes[^1] == Etx;

        public bool IsCommand(PacketType type) => m_bytes.Length > 1 && m_bytes[1] == (byte)type;

        public bool checkChecksum()
        {
            if (m_bytes.Length < 5)
                return false;
            byte[] body = m_bytes[1..^3];
            return Encoding.ASCII.GetString(m_bytes, m_bytes.Length - 3, 2) == Convert.ToHexString([Sum(body)]);
        }

        private static byte Sum(byte[] body) => (byte)Checksums.Additive(0, body);
    }
}
