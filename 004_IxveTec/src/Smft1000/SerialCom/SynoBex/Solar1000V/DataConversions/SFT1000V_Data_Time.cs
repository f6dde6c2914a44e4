/*
 * Converts a time of day between "hh:mm:ss" text and three raw bytes holding second, minute and
 * hour. The instance field time is shared working state: each decode or encode writes it, and the
 * hour, minute and second properties then read or replace one byte of it, so one instance should
 * not serve two callers at once. checkStringPattern and checkMinMax validate text, while the set
 * methods parse it without checking. Field forms also pass through SFT_Packet nibble conversion.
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
    //0x08
    internal class SFT1000V_Data_Time : IfType
    {
        /// <summary>
        /// Three raw bytes, so getFieldLength reports 6.
        /// </summary>
        int len = 3;
        uint time;
        uint mask1 = 0x000000FF;
        uint mask2 = 0x0000FF00;
        uint mask3 = 0x00FF0000;
        public string defaultValue = "00:00:00";
        /// <summary>
        /// Each property reads or replaces one byte of time; for example, time 0x000D0509 gives
        /// hour 13, minute 5 and second 9. The setters clear their byte first so earlier values do
        /// not mix in.
        /// </summary>
        uint hour
        {
            get { return (UInt16)((time & mask3) >> 16); }
            set { time &= ~mask3; time |= value << 16; }
        }
        uint minute
        {
            get { return (UInt16)((time & mask2) >> 8); }
            set { time &= ~mask2; time |= value << 8; }
        }
        uint second
        {
            get { return (UInt16)((time & mask1)); }
            set { time &= ~mask1; time |= value; }
        }




        //      For Time Data: The data type is divided into 3 parts: hour, minute and second.  
        //      The time data is an unsigned 32-bit integer made up of the three parts shifted 
        //      and oR'd together.
        //      The hour is shifted 16 bits and stored in bits 16-23.
        //      The minute is shifted 8 bits and stored in bits 8-15.
        //      The second is stored in bits 0-7.

        public int getFieldLength()
        {
            return len * 2;
        }

        public object getRealData(byte[] data)
        {
            byte[] dataNibbles = SFT_Packet.AsciiByteToHexNibble(data);

            // One extra zero byte pads the three time bytes to the four that BitConverter.ToUInt32
            // needs, leaving bits 24–31 of time at zero.
            byte[] timeBytes = new byte[len + 1];
            for (int i = 0; i < len; i++)
            {
                timeBytes[i] = dataNibbles[i];
            }
            time = BitConverter.ToUInt32(timeBytes, 0);
            return hour.ToString("00") + ":" + minute.ToString("00") + ":" + second.ToString("00");
        }

        public string ToStringRealData(byte[] data)
        {
            return getRealData(data).ToString();
        }

        public byte[] setFieldData(string strData)
        {
            // Expects three colon-separated decimal parts. Fewer parts throw
            // IndexOutOfRangeException, and non-numeric parts throw FormatException. On a
            // little-endian host, "13:05:09" builds time 0x000D0509, whose first three bytes are
            // 09 05 0D.
            string[] parts = strData.Split(':');
            uint newHour = System.Convert.ToUInt32(parts[0]);
            uint newMinute = System.Convert.ToUInt32(parts[1]);
            uint newSecond = System.Convert.ToUInt32(parts[2]);
            hour = newHour;
            minute = newMinute;
            second = newSecond;

            byte[] data = BitConverter.GetBytes(time);
            byte[] outData = new byte[len];

            for (int i = 0; i < outData.Length; i++)
            {
                outData[i] = data[i];
            }

            return SFT_Packet.HexNibbleToAsciiByte(outData);
        }

        public byte[] setFieldType()
        {
            return SFT_Packet.HexNibbleToAsciiByte(BitConverter.GetBytes((short)InputFields.Types.DataType.TIME));
        }

        //accepted string format - 23:59:59

        //Constraints
        public bool checkStringPattern(string text)
        {
            if (text == null || text == "") return false;

            // Accepts hours 0–23 with an optional leading digit and minutes and seconds 0–59 with
            // one or two digits, so "7:5:9" passes and "24:00:00" fails.
            string pattern = @"^(?:(?:[0-1]{0,1}[0-9])|(?:2[0-3])):[0-5]{0,1}[0-9]:[0-5]{0,1}[0-9]$";

            Match match = Regex.Match(text, pattern);
            return match.Success;

        }

        public bool checkMinMax(string input, string min, string max)
        {
            //check the time
            DateTime InputTime;
            DateTime minTime;
            DateTime maxTime;

            try
            {
                InputTime = System.Convert.ToDateTime(input);
                // A parse failure of input, min or max ends in the catch and returns false; with
                // both bounds empty, only the input has to parse.
                if (String.IsNullOrEmpty(min) && String.IsNullOrEmpty(max))
                    return true;
                minTime = System.Convert.ToDateTime(min);
                maxTime = System.Convert.ToDateTime(max);
            }
            catch
            {
                return false;
            }


            if ((InputTime >= minTime) && (InputTime <= maxTime))
                return true;
            else
                return false;
        }

        public string ToStringRealData(byte[] data, int position, string min, string max)
        {
            byte[] tempData = new byte[len + 1];
            // Pull three bytes of data out into a new byte array
            for (int i = 0; i < len; i++)
            {
                tempData[i] = data[position + i];
            }

            time = BitConverter.ToUInt32(tempData, 0);
            // Before formatting, an hour above 24 or a minute or second above 59 is reset to 0.
            if (hour > 24) hour = 0;
            if (minute > 59) minute = 0;
            if (second > 59) second = 0;

            return hour.ToString("00") + ":" + minute.ToString("00") + ":" + second.ToString("00");
        }

        public byte[] setRealDataBytes(string strData)
        {
            string[] parts = strData.Split(':');
            uint newHour = System.Convert.ToUInt32(parts[0]);
            uint newMinute = System.Convert.ToUInt32(parts[1]);
            uint newSecond = System.Convert.ToUInt32(parts[2]);
            hour = newHour;
            minute = newMinute;
            second = newSecond;

            // Same packing as setFieldData, but the three bytes are returned without nibble
            // conversion.
            byte[] data = BitConverter.GetBytes(time);
            byte[] outData = new byte[len];

            for (int i = 0; i < outData.Length; i++)
            {
                outData[i] = data[i];
            }

            return outData;
        }

        public byte[] setFieldData(object data)
        {
            throw new NotImplementedException();
        }
    }
}
