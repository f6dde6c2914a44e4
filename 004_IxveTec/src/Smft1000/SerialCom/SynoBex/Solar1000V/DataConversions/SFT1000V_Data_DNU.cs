using System;

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// An unused field, or a function without a subfunction. It always decodes to "", which the
    /// parser reads as "no subfunction".
    /// </summary>
    internal class SFT1000V_Data_DNU : IfType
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
            return "";
        }
    }
}
