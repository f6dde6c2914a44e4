/*
 * Translates one power sub-function code byte from a data buffer into a readable label. Type holds
 * the four byte codes 0x80 to 0x83, and the positional ToStringRealData switches on the byte at
 * the given index to choose the matching text.
 */
using System;


#region using FluenTest
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions;
#endregion

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    internal class SFT1000V_Data_POWER_SUBF : IfType
    {

        public enum Type { SinglePhasePowerMode = 0x80, ThreePhasePowerMode = 0x81, Voltage = 0x82, Current = 0x83 }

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
            // Default for codes outside 0x80–0x83, such as 0x00 or 0x84; the min and max arguments
            // play no part in the mapping.
            string str = "NA";
            // Reads exactly one byte, data[position], and a position past the end of data throws
            // IndexOutOfRangeException. For example, a buffer whose byte at position is 0x81
            // yields "3-Phase Power Mode".
            switch (data[position])
            {
                case (byte)Type.SinglePhasePowerMode:
                    str = "Single-Phase Power Mode";
                    break;
                case (byte)Type.ThreePhasePowerMode:
                    str = "3-Phase Power Mode";
                    break;
                case (byte)Type.Voltage:
                    str = "Voltage";
                    break;
                case (byte)Type.Current:
                    str = "Current";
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
