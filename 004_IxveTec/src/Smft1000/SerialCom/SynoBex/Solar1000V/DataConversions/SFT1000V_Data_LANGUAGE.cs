using System;

using NLog;

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// Converts one byte of the language setting to text; only the four-argument ToStringRealData
    /// is implemented, every other IfType member throws NotImplementedException.
    /// </summary>
    internal class SFT1000V_Data_LANGUAGE : IfType
    {
        public enum Type
        {
            /// <summary>
            /// The enum values are the raw byte codes compared in ToStringRealData, so changing
            /// them changes which bytes are recognised.
            /// </summary>
            English = 10,
            German = 1
        }

        // CheckMinMax implements interface method
        public bool checkMinMax(string input, string min, string max)
        {
            throw new NotImplementedException();
        }

        // CheckStringPattern implements interface method
        public bool checkStringPattern(string text)
        {
            throw new NotImplementedException();
        }

        // Required by interface IfType
        public int getFieldLength()
        {
            throw new NotImplementedException();
        }

        // Required by interface IfType
        public object getRealData(byte[] data)
        {
            throw new NotImplementedException();
        }

        // Required by interface IfType
        public byte[] setFieldData(string strData)
        {
            throw new NotImplementedException();
        }

        // Required by interface IfType
        public byte[] setFieldType()
        {
            throw new NotImplementedException();
        }

        // Required by interface IfType
        public string ToStringRealData(byte[] data)
        {
            throw new NotImplementedException();
        }

        // Required by interface IfType, returns data in string format
        public string ToStringRealData(byte[] data, int position, string min, string max)
        {
            // Any byte other than 1 or 10 falls through the switch and returns "NA", so an unknown
            // code never throws.
            string str = "NA";
            // Reads exactly one byte; min and max are ignored, and a position outside data throws
            // IndexOutOfRangeException.
            switch (data[position])
            {
                case (byte)Type.German:
                    str = "German";
                    break;
                case (byte)Type.English:
                    str = "English";
                    break;
            }

            return str;
        }

        // Required by interface IfType
        public byte[] setRealDataBytes(string strData)
        {
            throw new NotImplementedException();
        }

        // Required by interface IfType
        public byte[] setFieldData(object data)
        {
            throw new NotImplementedException();
        }
    }
}
