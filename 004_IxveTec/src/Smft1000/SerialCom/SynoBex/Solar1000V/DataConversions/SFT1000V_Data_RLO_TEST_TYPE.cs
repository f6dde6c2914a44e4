/*
 * Decodes one test type byte from a data buffer into one of two labels. Type holds the byte codes
 * 0x80 and 0x81, the two public string constants hold the matching display text, and the
 * positional ToStringRealData switches on the byte at the given index to return one of them.
 */
using System;

#region using FluenTest
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions;
#endregion

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    internal class SFT1000V_Data_RLO_TEST_TYPE : IfType
    {
        public enum Type
        {
            EquipotentialBonding = 0x80, LightningProtectionConductors = 0x81
        };
        /// <summary>
        /// These are the exact strings returned for 0x80 and 0x81, so changing them changes the
        /// displayed text.
        /// </summary>
        public const string EquipotentialBonding = "Equipotential Bonding";
        public const string LightningProtectionConductors = "Lightning Protection Conductors";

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
            // Bytes other than 0x80 and 0x81 give "NA"; min and max are ignored, and position must
            // be a valid index into data.
            string str = "NA";
            switch (data[position])
            {
                case (byte)Type.EquipotentialBonding:
                    str = EquipotentialBonding;
                    break;
                case (byte)Type.LightningProtectionConductors:
                    str = LightningProtectionConductors;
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
