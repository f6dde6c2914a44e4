using System;

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// The diode test subfunction byte.
    /// </summary>
    internal class SFT1000V_Data_DIODE_SUBF : IfType
    {
        public enum Type { Bypass = 0x80, Blocking = 0x81, Diode = 0x82 };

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
            // Any other byte gives "NA". Only data[position] is read.
            string str = "NA";
            switch (data[position])
            {
                case (byte)Type.Bypass:
                    str = TestStepConstants.SUBFUNCTION_Bypass;
                    break;
                case (byte)Type.Blocking:
                    str = TestStepConstants.SUBFUNCTION_Blocking;
                    break;
                case (byte)Type.Diode:
                    str = TestStepConstants.SUBFUNCTION_Diode;
                    break;
            }
            return str;
        }
    }
}
