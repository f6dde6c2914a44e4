/*
 * Maps a one-byte sequence type code from a data buffer to text saying whether the sequence runs
 * with or without an insulation test. The Type enum fixes codes 0x80 and 0x81, and the positional
 * ToStringRealData switches on the byte at the given index.
 */
using System;


#region using FluenTest
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions;
#endregion

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    internal class SFT1000V_Data_SEQUENCE_TYPE : IfType
    {
        /// <summary>
        /// Both codes are explicit, so reordering the members does not change the wire values.
        /// </summary>
        public enum Type { WithInsulationTest = 0x80, WithoutInsulationTest = 0x81 };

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
            // Any other byte leaves "NA", and min and max are not read. For example, 0x81 at
            // data[position] returns "Without Insulation Test".
            string str = "NA";
            // position must index inside data, otherwise the read throws IndexOutOfRangeException.
            switch (data[position])
            {
                case (byte)Type.WithInsulationTest:
                    str = "With Insulation Test";
                    break;
                case (byte)Type.WithoutInsulationTest:
                    str = "Without Insulation Test";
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
