using System;

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// A two-byte little-endian unsigned value in the low 15 bits; bit 15 set marks it valid.
    /// Example: bytes 0x07 0x80 give "7", bytes 0x07 0x00 give "N/A".
    /// </summary>
    internal class SFT1000V_Data_UINT15_V : DecodeOnlyType
    {
        public static string NotValid = "N/A";

        public override string ToStringRealData(byte[] data, int position, string min, string max)
        {
            ushort value = BitConverter.ToUInt16(data, position);
            if ((value & 0x8000) == 0)
                return NotValid;
            return (value & 0x7FFF).ToString();
        }
    }
}
