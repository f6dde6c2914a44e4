/*
 * Converts a one-byte validity flag between its wire value and the strings "VALID" and "N/A".
 * setRealDataBytes writes 0x80 for "VALID" and 0x00 otherwise, both ToStringRealData overloads
 * read 0x80 back as "VALID" and anything else as "N/A", and both checks accept only those two
 * exact strings.
 */
using System;

using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating;

#region using FluenTest
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions;
#endregion

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    internal class SFT1000V_Data_PVD_VALID : IfType
    {

        int len = 1;
        public static string Valid = "VALID";
        public static string NotValid = "N/A";

        public bool checkMinMax(string input, string min, string max)
        {
            // min and max are not used; the test is an exact, case-sensitive comparison with the
            // two static strings, so "valid" fails.
            if ((input == Valid) || (input == NotValid))
                return true;
            else
                return false;
        }

        public bool checkStringPattern(string text)
        {

            if ((text == Valid) || (text == NotValid))
                return true;
            else
                return false;
        }

        public int getFieldLength()
        {
            // len * 2 gives 2 for the one-byte flag.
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
            byte[] data = new byte[1];
            // Any string other than "VALID", including "N/A" or an empty string, encodes as 0x00.
            if (strData == Valid)
                data[0] = 0x80;
            else
                data[0] = 0x0;
            return data;
        }

        public string ToStringRealData(byte[] data, int position, string min, string max)
        {
            if (data[position] == 0x80) return Valid;
            else
                return NotValid;
        }

        public string ToStringRealData(byte[] data)
        {
            if (data[0] == 0x80) return Valid;
            else
                return NotValid;
        }
    }



}
