/*
 * Turns one sub-function code byte from a data buffer into a display label. The Type enum holds
 * the codes, and the positional ToStringRealData switches on the byte at the given index.
 */
using System;


#region using FluenTest
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions;
#endregion


namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    internal class SFT1000V_Data_RINS_I_SUBF : IfType
    {
        /// <summary>
        /// Only Single is given a value; ContPlus and ContMinus follow as 0x81 and 0x82, shown as
        /// "Cont. +" and "Cont. -".
        /// </summary>
        public enum Type { Single = 0x80, ContPlus, ContMinus };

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
            // Bytes other than 0x80 to 0x82 come back as "NA"; min and max are not consulted, and
            // an out-of-range position throws.
            string str = "NA";
            switch (data[position])
            {
                case (byte)Type.Single:
                    str = "Single";
                    break;
                case (byte)Type.ContPlus:
                    str = "Cont. +";
                    break;
                case (byte)Type.ContMinus:
                    str = "Cont. -";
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
