/*
 * Extracts a two-bit option from one byte of a data buffer and returns it as a digit string. The
 * positional ToStringRealData takes the bit offset from its min argument, shifts the byte right by
 * it, masks two bits, and maps the result through the OPT_0 to OPT_3 values of Type.
 */
using System;


#region using FluenTest
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions;
#endregion

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    internal class SFT1000V_Data_RES_EVAL : IfType
    {

        public int len = 1;
        /// <summary>
        /// The members carry the default values 0 to 3, matching the four results that a two-bit
        /// mask can produce.
        /// </summary>
        public enum Type { OPT_0, OPT_1, OPT_2, OPT_3 };

        public bool checkMinMax(string input, string min, string max)
        {
            throw new NotImplementedException();
        }

        public bool checkStringPattern(string text)
        {
            throw new NotImplementedException();
        }

        public int getFieldLength()
        {
            throw new NotImplementedException();
        }

        public object getRealData(byte[] data)
        {
            throw new NotImplementedException();
        }

        public byte[] setFieldData(string strData)
        {
            throw new NotImplementedException();
        }

        public byte[] setFieldType()
        {
            throw new NotImplementedException();
        }

        public string ToStringRealData(byte[] data)
        {
            throw new NotImplementedException();
        }

        public string ToStringRealData(byte[] data, int position, string min, string max)
        {

            byte evalByte = data[position];
            // min must hold a decimal number that fits in a byte, otherwise Convert.ToByte throws;
            // max is not read.
            byte bitOffset = Convert.ToByte(min);
            int option = evalByte >> bitOffset;
            byte mask = 3;
            // Worked example: byte 0xB4 (1011 0100) with min "2" shifts to 0x2D (10 1101), and
            // masking with 3 leaves 1, giving "1".
            option = option & mask;
            string str = "NA";
            switch (option)
            {
                case ((int)Type.OPT_0):
                    str = "0";
                    break;
                case ((int)Type.OPT_1):
                    str = "1";
                    break;
                case ((int)Type.OPT_2):
                    str = "2";
                    break;
                case (int)Type.OPT_3:
                    str = "3";
                    break;

            }

            return str;
        }

        public byte[] setRealDataBytes(string strData)
        {
            throw new NotImplementedException();
        }

        public byte[] setFieldData(object data)
        {
            throw new NotImplementedException();
        }
    }
}
