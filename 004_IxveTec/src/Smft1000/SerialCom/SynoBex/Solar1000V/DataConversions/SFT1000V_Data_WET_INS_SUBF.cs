namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// The wet insulation subfunction byte: the insulation test it ran.
    /// </summary>
    internal class SFT1000V_Data_WET_INS_SUBF : DecodeOnlyType
    {
        public enum Type { RinsII = 0x80, RinsI = 0x81 };

        public override string ToStringRealData(byte[] data, int position, string min, string max)
        {
            // Any other byte gives "NA". Only data[position] is read.
            string str = "NA";
            switch (data[position])
            {
                case (byte)Type.RinsII:
                    str = TestStepConstants.SUBFUNCTION_RINSII;
                    break;
                case (byte)Type.RinsI:
                    str = TestStepConstants.SUBFUNCTION_RINSI;
                    break;
            }
            return str;
        }
    }
}
