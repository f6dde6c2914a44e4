/*
 * Maps a one-byte option code from a data buffer to a numeric label from "50" to "1000". Type
 * lists the codes, and the positional ToStringRealData switches on the byte at the given index to
 * pick the text.
 */
using System;
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating;

#region using FluenTest
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions;
#endregion

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    internal class SFT1000V_Data_RINS_TEST_V : IfType
    {
        /// <summary>
        /// Only OPT_50 is set explicitly and the rest count up from it, so 0x80 gives "50", 0x81
        /// "100", 0x82 "250", 0x83 "500" and 0x84 "1000". Inserting a member in the middle would
        /// shift every later code.
        /// </summary>
        public enum Type { OPT_50 = 0x80, OPT_100, OPT_250, OPT_500, OPT_1000 };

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
            // Returned unchanged for any byte outside 0x80–0x84; for example, 0x85 gives "NA". min
            // and max are unused, and position must be a valid index.
            string str = "NA";
            switch (data[position])
            {
                case (byte)Type.OPT_50:
                    str = "50";
                    break;
                case (byte)Type.OPT_100:
                    str = "100";
                    break;
                case (byte)Type.OPT_250:
                    str = "250";
                    break;
                case (byte)Type.OPT_500:
                    str = "500";
                    break;
                case (byte)Type.OPT_1000:
                    str = "1000";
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
