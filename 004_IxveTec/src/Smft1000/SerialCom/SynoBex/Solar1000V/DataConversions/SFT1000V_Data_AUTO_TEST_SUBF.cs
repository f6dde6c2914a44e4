/*
 * Turns the auto test subfunction byte of a record into the name of the stored sequence that ran,
 * taking the text from TestStepConstants: bytes 0x80 to 0x87 give S01 to S08, and any other byte
 * gives "NA".
 */
namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// The auto test subfunction byte: which of the eight stored sequences ran.
    /// </summary>
    internal class SFT1000V_Data_AUTO_TEST_SUBF : DecodeOnlyType
    {
        /// <summary>
        /// Only S01 has an explicit value. The rest count up by one from it, so S04 is 0x83 and S08
        /// is 0x87. The cases below cast these values to byte so they can be compared with the raw
        /// byte.
        /// </summary>
        public enum Type { S01 = 0x80, S02, S03, S04, S05, S06, S07, S08 };

        public override string ToStringRealData(byte[] data, int position, string min, string max)
        {
            // Any other byte gives "NA". Only data[position] is read.
            string str = "NA";
            // Example: a byte of 0x83 matches Type.S04 and returns SUBFUNCTION_AutoS04, while 0x88
            // matches no case and the method returns "NA". The min and max arguments are never
            // read.
            switch (data[position])
            {
                case (byte)Type.S01:
                    str = TestStepConstants.SUBFUNCTION_AutoS01;
                    break;
                case (byte)Type.S02:
                    str = TestStepConstants.SUBFUNCTION_AutoS02;
                    break;
                case (byte)Type.S03:
                    str = TestStepConstants.SUBFUNCTION_AutoS03;
                    break;
                case (byte)Type.S04:
                    str = TestStepConstants.SUBFUNCTION_AutoS04;
                    break;
                case (byte)Type.S05:
                    str = TestStepConstants.SUBFUNCTION_AutoS05;
                    break;
                case (byte)Type.S06:
                    str = TestStepConstants.SUBFUNCTION_AutoS06;
                    break;
                case (byte)Type.S07:
                    str = TestStepConstants.SUBFUNCTION_AutoS07;
                    break;
                case (byte)Type.S08:
                    str = TestStepConstants.SUBFUNCTION_AutoS08;
                    break;
            }
            return str;
        }
    }
}
