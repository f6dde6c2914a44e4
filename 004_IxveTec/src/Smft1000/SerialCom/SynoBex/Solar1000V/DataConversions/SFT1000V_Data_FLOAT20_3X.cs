namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// Laid out as SFT1000V_Data_FLOAT17_2X, with a 20-bit mantissa and 3 bits of decimal places
    /// for the finer values, such as I-V curve samples.
    /// </summary>
    internal class SFT1000V_Data_FLOAT20_3X : SFT1000V_Data_FLOAT17_2X
    {
        public SFT1000V_Data_FLOAT20_3X()
        {
            mantissaBits = 20;
            decimalBits = 3;
        }
    }
}
