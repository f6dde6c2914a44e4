using System;

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// A four-byte little-endian measured value: a 17-bit mantissa in bits 0-16, the number of
    /// decimal places in the 2 bits above it, a magnitude prefix in bits 28-29 (1 = k, 2 = M), the
    /// sign in bit 30 and the valid flag in bit 31. Example: 0xA004_04E2 is mantissa 1250 with
    /// 2 decimals and prefix M, shown as "12.50 M"; a clear valid bit gives "---".
    /// </summary>
    internal class SFT1000V_Data_FLOAT17_2X : DecodeOnlyType
    {
        protected int mantissaBits = 17;
        protected int decimalBits = 2;

        public override string ToStringRealData(byte[] data, int position, string min, string max)
        {
            uint word = BitConverter.ToUInt32(data, position);
            if ((word & 0x80000000) == 0)
                return "---";
            int decimals = (int)((word >> mantissaBits) & ((1u << decimalBits) - 1));
            decimal value = word & ((1u << mantissaBits) - 1);
            for (int i = 0; i < decimals; i++)
                value /= 10;
            // The separator follows the current culture, as in SFT1000V_Data_SFT_TEMP.
            string str = value.ToString("F" + decimals.ToString());
            if ((word & 0x40000000) != 0)
                str = "-" + str;
            switch ((word >> 28) & 3)
            {
                case 1:
                    str += " k";
                    break;
                case 2:
                    str += " M";
                    break;
            }
            return str;
        }
    }
}
