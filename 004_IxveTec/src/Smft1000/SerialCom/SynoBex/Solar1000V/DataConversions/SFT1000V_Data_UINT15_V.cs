using System;

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// A two-byte little-endian unsigned value in the low 15 bits; bit 15 set marks it valid.
    /// Example: bytes 0x07 0x80 give "7", bytes 0x07 0x00 give "N/A".
    /// </summary>
    internal class SFT1000V_Data_UINT15_V : IfType
    {
        public static string NotValid = "N/A";

        public bool checkMinMax(string input, string min, string max) => throw new NotImplementedException();

        public bool checkStringPattern(string text) => throw new NotImplementedException();

        public int getFieldLength() => throw new NotImplementedException();

        public object getRealData(byte[] data) => throw new NotImplementedException();

        public byte[] setFieldData(string strData) => throw new NotImplementedException();

        public byte[] setFieldData(object data) => throw new NotImplementedException();

        public byte[] setFieldType() => throw new NotImplementedException();

        public byte[] setRealDataBytes(string strData) => throw new NotImplementedException();

        public string ToStringRealData(byte[] data) => throw new NotImplementedException();

        public string ToStringRealData(byte[] data, int position, string min, string max)
        {
            ushort value = BitConverter.ToUInt16(data, position);
            if ((value & 0x8000) == 0)
                return NotValid;
            return (value & 0x7FFF).ToString();
        }
    }
}
