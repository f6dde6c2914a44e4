/*
 * Converts a serial number of up to 16 ASCII characters between text and a fixed 16-byte,
 * zero-padded block. For the field form, outbound text is copied into 16 bytes and passed through
 * SFT_Packet.HexNibbleToAsciiByte, and inbound data goes through SFT_Packet.AsciiByteToHexNibble
 * and is read up to the first zero byte. setRealDataBytes and the positional ToStringRealData work
 * on the raw 16 bytes directly.
 */
using System;
using System.Text;
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating;


#region using FluenTest
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions;
#endregion

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    internal class SFT1000V_Data_SERIAL_NUM : IfType
    {

        /// <summary>
        /// Raw byte count of the serial number; getFieldLength reports twice this, 32.
        /// </summary>
        int len = 16;

        public bool checkMinMax(string input, string min, string max)
        {
            return true;
        }

        public bool checkStringPattern(string text)
        {
             if (text == null || text == "") return false;
             if (text.Length > len) return false;
             return true;
        }

        public int getFieldLength()
        {
            return len * 2;
        }

        public object getRealData(byte[] inputData)
        {

            byte[] data = SFT_Packet.AsciiByteToHexNibble(inputData);

            int textLength = len;
            for (int i = 0; i < len; i++)
            {
                // The first zero byte ends the text. If none of the 16 bytes is zero, all 16 are
                // decoded, so a 16-character serial needs no terminator.
                if (data[i] == 00)
                {
                    textLength = i;
                    break;
                }
            }


            return System.Text.Encoding.ASCII.GetString(data, 0, textLength);
        }

        public byte[] setFieldData(string strData)
        {

            byte[] str = System.Text.Encoding.ASCII.GetBytes(strData);
            // Unused trailing bytes stay zero; for example, "AB12" becomes 41 42 31 32 followed by
            // twelve zero bytes.
            byte[] data = new byte[len];
            for (int i = 0; i < str.Length; i++)
            {
                data[i] = str[i];

            }
            return SFT_Packet.HexNibbleToAsciiByte(data);
        }
        public byte[] setFieldData(object data)
        {
            throw new NotImplementedException();
        }

        public byte[] setFieldType()
        {
            return SFT_Packet.HexNibbleToAsciiByte(BitConverter.GetBytes((short)InputFields.Types.DataType.SERIAL_NUM));
        }

        public byte[] setRealDataBytes(string strData)
        {

            byte[] str = System.Text.Encoding.ASCII.GetBytes(strData);
            byte[] data = new byte[len];
            int strLen = str.Length;
            // Text longer than 16 bytes is cut to its first 16.
            if (strLen > len)
                strLen = len;

            for (int i = 0; i < strLen; i++)
            {
                data[i] = str[i];
            }
            return data;

        }

        public string ToStringRealData(byte[] data)
        {
            return getRealData(data).ToString();
        }

        public string ToStringRealData(byte[] data, int position, string min, string max)
        {
            int textLength = len;
            // Scans at most 16 bytes starting at position, so the buffer must extend that far
            // unless a zero byte appears earlier.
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
