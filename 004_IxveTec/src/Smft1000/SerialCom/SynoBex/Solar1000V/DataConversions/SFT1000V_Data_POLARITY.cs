/*
 * Maps a single polarity code byte from a received data buffer to display text. The Type enum
 * fixes the byte codes, and the positional ToStringRealData reads one byte and picks the label
 * through a switch, so enum values and case labels must stay in step.
 */
using System;
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating;


#region using FluenTest
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions;
#endregion

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    internal class SFT1000V_Data_POLARITY : IfType
    {
        /// <summary>
        /// noSelection has no initializer and so is 0, while the others are set explicitly; a zero
        /// byte therefore shows as "---", 0x80 as "AC", 0x81 as "DC (+)" and 0x83 as "DC (-)".
        /// </summary>
        public enum Type { noSelection, ac = 0x80, dcPlus = 0x81, dcMinus = 0x83 };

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
            // Stays "NA" for any byte with no case, for example 0x82; min and max are not read,
            // and position must index inside data or the array access throws.
            string str = "NA";
            switch (data[position])
            {
                case (byte)Type.noSelection:
                    str = "---";
                    break;
                case (byte)Type.ac:
                    str = "AC";
                    break;
                case (byte)Type.dcPlus:
                    str = "DC (+)";
                    break;
                case (byte)Type.dcMinus:
                    str = "DC (-)";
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
