/*
 * Stores text as a fixed 32-byte, zero-padded ASCII block and reads it back up to the first zero
 * byte. setRealDataBytes builds the block, and both ToStringRealData overloads decode one, either
 * from the start of the array or from a given position.
 */
using System;
using System.Text;

using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating;



#region using FluenTest
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions;
#endregion

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    internal class SFT1000V_Data_STRING32 : IfType
    {

        private int len = 32;

        /// <summary>
        /// Both checks accept any input, and min and max are ignored.
        /// </summary>
        public bool checkMinMax(string input, string min, string max)
        {
            return true;
        }

        public bool checkStringPattern(string text)
        {
            return true;
        }

        public int getFieldLength()
        {
            return len * 2;
        }

        public object getRealData(byte[] data)
        {
            throw new NotImplementedException();
        }

        public byte[] setFieldData(string strData)
        {
            throw new NotImplementedException();
        }

        public byte[] setFieldData(object data)
        {
            throw new NotImplementedException();
        }

        public byte[] setFieldType()
        {
            throw new NotImplementedException();
        }

        public byte[] setRealDataBytes(string strData)
        {
            // Cutting to 31 characters leaves at least one zero byte at the end of the 32-byte
            // block, so readers always find a terminator. For example, "Hello" becomes 5 bytes
            // followed by 27 zeros.
            if (strData.Length > (len - 1))
            {
                strData = strData.Substring(0, (len - 1));

            }
            byte[] data = new byte[len];
            byte[] strArray = System.Text.Encoding.ASCII.GetBytes(strData);
            for (int i = 0; i < strArray.Length; i++)
            {
                data[i] = strArray[i];

            }
            return data;
        }

        public string ToStringRealData(byte[] data)
        {
            int textLength = len;
            // Stops at the first zero, and a block with no zero in its 32 bytes is decoded in
            // full. data must hold at least 32 bytes unless a zero comes earlier.
            for (int i = 0; i < len; i++)
            {
                if (data[i] == 00)
                {
                    textLength = i;
                    break;
                }
            }


            return System.Text.Encoding.ASCII.GetString(data, 0, textLength);
        }

        public string ToStringRealData(byte[] data, int position, string min, string max)
        {
            int textLength = len;
            // Same scan offset by position, so data must extend to position + 31 unless a zero
            // byte appears sooner.
            for (int i = 0; i < len; i++)
            {
                if (data[position + i] == 00)
                {
                    textLength = i;
                    break;
                }
            }


            return System.Text.Encoding.ASCII.GetString(data, position, textLength);
        }
    }


}
