using System;

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// Three bytes: day, month and year after 2000, shown as "dd.MM.yyyy". Example: 0x1F 0x0C 0x18
    /// gives "31.12.2024".
    /// </summary>
    internal class SFT1000V_Data_DATE : IfType
    {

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
            return data[position].ToString("00") + "." + data[position + 1].ToString("00") + "." + (2000 + data[position + 2]).ToString();
        }
    }
}
