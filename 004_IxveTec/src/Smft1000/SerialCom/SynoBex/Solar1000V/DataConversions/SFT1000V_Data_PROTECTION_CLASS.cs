/*
 * Decodes one protection class byte from a data buffer into "PC I" or "PC II". The Type enum
 * supplies the two byte codes, and the positional ToStringRealData compares the byte at the given
 * index against them.
 */
using System;


#region using FluenTest
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions;
#endregion

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    internal class SFT1000V_Data_PROTECTION_CLASS : IfType
    {
        public enum Type { PCI = 0x80, PCII };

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
            // Any other byte, such as 0x00 or 0x82, leaves the result "NA"; min and max are
            // ignored, and position must lie inside data.
            string str = "NA";
            switch (data[position])
            {
                case (byte)Type.PCI:
                    str = "PC I";
                    break;
                case (byte)Type.PCII:
                    str = "PC II";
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
