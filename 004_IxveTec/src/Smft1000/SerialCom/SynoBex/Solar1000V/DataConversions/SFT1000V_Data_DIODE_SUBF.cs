/*
 * Decodes the diode test subfunction byte to its display name from TestStepConstants: 0x80 is
 * bypass, 0x81 is blocking and 0x82 is diode. Any other byte gives "NA".
 */
namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// The diode test subfunction byte.
    /// </summary>
    internal class SFT1000V_Data_DIODE_SUBF : DecodeOnlyType
    {
        public enum Type { Bypass = 0x80, Blocking = 0x81, Diode = 0x82 };

        public override string ToStringRealData(byte[] data, int position, string min, string max)
        {
            // Any other byte gives "NA". Only data[position] is read.
            string str = "NA";
            // The min and max arguments are ignored. If position lies outside data, the array
            // index throws IndexOutOfRangeException.
            switch (data[position])
            {
                case (byte)Type.Bypass:
                    str = TestStepConstants.SUBFUNCTION_Bypass;
                    break;
                case (byte)Type.Blocking:
                    str = TestStepConstants.SUBFUNCTION_Blocking;
                    break;
                case (byte)Type.Diode:
                    str = TestStepConstants.SUBFUNCTION_Diode;
                    break;
            }
            return str;
        }
    }
}
