/*
 * Decodes the function byte of a record header to its function name from TestStepConstants. The
 * Type enum holds the byte codes. Some pairs of codes share one name, and any byte without a case
 * yields "NA".
 */
namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// The function byte of a record header, shown as the function name that starts the record's
    /// group mark (see getSubfunctionType in Solar1000VParse for the codes).
    /// </summary>
    internal class SFT1000V_Data_FUNCTION : DecodeOnlyType
    {
        public enum Type
        {
            /// <summary>
            /// AutoTestResult is 0x64. IecVisualInspection is 0x80 and each later member counts up
            /// by one, so Rlo is 0x81, VocIsc 0x83, RinsI 0x87, RinsIContinuous 0x88, AutoTest 0x8D
            /// and VisualInspection 0x8E.
            /// </summary>
            AutoTestResult = 0x64, IecVisualInspection = 0x80, Rlo, Polarity, VocIsc, Power, FunctionalTests, RinsII,
            RinsI, RinsIContinuous, WetInsulation, IvCurve, Diode, Spd, AutoTest, VisualInspection
        };

        public override string ToStringRealData(byte[] data, int position, string min, string max)
        {
            // Any other byte gives "NA". Only data[position] is read.
            string str = "NA";
            switch (data[position])
            {
                // Both visual inspection codes, 0x80 and 0x8E, give the same function name, so the
                // text alone does not show which of the two the record holds.
                case (byte)Type.IecVisualInspection:
                case (byte)Type.VisualInspection:
                    str = TestStepConstants.FUNCTION_Visual;
                    break;
                case (byte)Type.Rlo:
                    str = TestStepConstants.FUNCTION_RLO;
                    break;
                case (byte)Type.Polarity:
                    str = TestStepConstants.FUNCTION_Polarity;
                    break;
                case (byte)Type.VocIsc:
                    str = TestStepConstants.FUNCTION_VOCISC;
                    break;
                case (byte)Type.Power:
                    str = TestStepConstants.FUNCTION_Power;
                    break;
                case (byte)Type.FunctionalTests:
                    str = TestStepConstants.FUNCTION_FunctionalTests;
                    break;
                case (byte)Type.RinsII:
                    str = TestStepConstants.FUNCTION_RINSII;
                    break;
                // Codes 0x87 and 0x88 both give the RINSI name, so a continuous run and a single
                // run decode to the same text.
                case (byte)Type.RinsI:
                case (byte)Type.RinsIContinuous:
                    str = TestStepConstants.FUNCTION_RINSI;
                    break;
                case (byte)Type.WetInsulation:
                    str = TestStepConstants.FUNCTION_WetInsulation;
                    break;
                case (byte)Type.IvCurve:
                    str = TestStepConstants.FUNCTION_IVCurve;
                    break;
                case (byte)Type.Diode:
                    str = TestStepConstants.FUNCTION_Diode;
                    break;
                case (byte)Type.Spd:
                    str = TestStepConstants.FUNCTION_SPD;
                    break;
                // AutoTest (0x8D) and AutoTestResult (0x64) both give FUNCTION_AutoTest, even
                // though 0x64 lies far outside the 0x80 block.
                case (byte)Type.AutoTest:
                case (byte)Type.AutoTestResult:
                    str = TestStepConstants.FUNCTION_AutoTest;
                    break;
            }
            return str;
        }
    }
}
