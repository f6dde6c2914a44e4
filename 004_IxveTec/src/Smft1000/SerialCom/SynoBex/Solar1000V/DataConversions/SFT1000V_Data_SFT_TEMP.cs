/*
 * Decodes a two-byte temperature reading from a data buffer into text such as "12.3 °C". The
 * positional ToStringRealData takes a 12-bit magnitude from the 16-bit value and four flags from
 * the second byte: valid, sign, one decimal place, and °F versus °C. A reading whose valid flag is
 * clear is shown as "---".
 */
using System;


#region using FluenTest
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions;
#endregion

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    internal class SFT1000V_Data_SFT_TEMP : IfType
    {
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
            throw new NotImplementedException();
        }

        public string ToStringRealData(byte[] data)
        {
            throw new NotImplementedException();
        }

        public string ToStringRealData(byte[] data, int position, string min, string max)
        {
            const uint dataTempMask = 0xFFF;
            const byte tempSignMask = 0x10;
            const byte decimalMask = 0x20;
            const byte tempScaleMask = 0x40;
            const byte validFlagMask = 0x80;

            // Keeps the low 12 bits, and the flag bits of the second byte lie above them, so they
            // never leak into the magnitude. On a little-endian host, data[position] is the low
            // byte.
            uint value = BitConverter.ToUInt16(data, position) & dataTempMask;
            byte flagByte = data[position + 1];
            uint IntSignFlag = (uint)((flagByte & tempSignMask) >> 4);
            // Each flag is shifted down to 0 or 1, so at most one decimal place is applied.
            uint IntDecimalPlaces = (uint)((flagByte & decimalMask) >> 5);
            uint IntScaleFlag = (uint)((flagByte & tempScaleMask) >> 6);


            // Example: bytes 0x7B 0xA0 give magnitude 0x07B = 123 and flag byte 0xA0, which has
            // the valid (0x80) and decimal (0x20) bits set but not sign or scale, so the result is
            // "12.3 °C".
            if ((flagByte & validFlagMask) >> 7 == 1)
            {
                string TempString = "";
                if (IntDecimalPlaces != 0)
                {
                    decimal newValue = value;
                    // Dividing by 10 in decimal keeps the value exact, and the "F" format then
                    // prints exactly that many places, so 123 becomes "12.3".
                    for (int count = 0; count < IntDecimalPlaces; count++)
                    {
                        newValue = newValue / 10;
                    }
                    TempString = newValue.ToString("F" + IntDecimalPlaces.ToString());
                }
                else
                {
                    TempString = value.ToString();
                }
                // Add the negative sign if it's negative
                if (IntSignFlag == 1)
                {
                    TempString = "-" + TempString;
                }
                if (IntScaleFlag == 1)
                {
                    TempString += " °F";
                }
                else
                {
                    TempString += " °C";
                }
                return TempString;
            }
            else
            {
                return "---";
            }

        }
    }
}
