/*
 * Handles a raw data field of variable length that is exchanged as hex. A constructor fixes the
 * raw byte count, capped at 2048, and getFieldLength doubles it. Inbound data passes through
 * SFT_Packet.AsciiByteToHexNibble and is shown as dash-separated hex, while outbound hex text goes
 * through SFT_Packet.HexStringToBytes and then HexNibbleToAsciiByte.
 */
using System;
using System.Text;
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating;
using System.Text.RegularExpressions;



#region using FluenTest
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions;
#endregion

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    internal class SFT1000V_Data_PV_DATA : IfType
    {
        /// <summary>
        /// Left at 0 by the parameterless constructor, so getFieldLength then returns 0.
        /// </summary>
        int RAWlength;
        int maxRAWlength = 2048;

        public SFT1000V_Data_PV_DATA()
        {
        }

        public SFT1000V_Data_PV_DATA(int length)
        {
            // Lengths above the cap are clipped; for example, 5000 becomes 2048, and
            // getFieldLength then returns 4096.
            if (length > maxRAWlength)
            {
                RAWlength = maxRAWlength;
            }
            else
            {
                RAWlength = length;
            }
        }

        public int getFieldLength()
        {
            return RAWlength * 2;
        }

        public object getRealData(byte[] data)
        {
            return SFT_Packet.AsciiByteToHexNibble(data);
        }

        public string ToStringRealData(byte[] data)
        {
            // BitConverter.ToString formats each byte as two upper-case hex digits joined by
            // dashes; for example, bytes 0x0A 0x1B give "0A-1B".
            return BitConverter.ToString((byte[])getRealData(data));
        }

        public byte[] setFieldData(string strData)
        {
            return SFT_Packet.HexNibbleToAsciiByte(SFT_Packet.HexStringToBytes(strData));
        }

        public byte[] setFieldType()
        {
            return SFT_Packet.HexNibbleToAsciiByte(BitConverter.GetBytes((short)InputFields.Types.DataType.STRING2048));
        }

        //Constraints
        public bool checkStringPattern(string text)
        {
            if (text == null || text == "") return false;

            //note unknown length of string, so addressing special case.
            string pattern = @"^[0-9A-F]+$";
            // IgnoreCase lets lower-case digits such as "a1f0" pass; any other character,
            // including a space or a "0x" prefix, fails the whole match.
            RegexOptions options = RegexOptions.IgnoreCase;
            Regex regex = new Regex(pattern, options);
            Match match = regex.Match(text);
            return match.Success;
        }

        public bool checkMinMax(string input, string min, string max)
        {
            // Counts the characters of the hex text against 2048 and ignores min and max.
            if(input.Length <= maxRAWlength) 
                return true;
            else
                return false;
        }

        public string ToStringRealData(byte[] data, int position, string min, string max)
        {
            throw new NotImplementedException();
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
