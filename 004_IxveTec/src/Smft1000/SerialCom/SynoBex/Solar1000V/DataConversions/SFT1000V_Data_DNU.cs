namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// An unused field, or a function without a subfunction. It always decodes to "", which the
    /// parser reads as "no subfunction".
    /// </summary>
    internal class SFT1000V_Data_DNU : DecodeOnlyType
    {
        public override string ToStringRealData(byte[] data, int position, string min, string max)
        {
            return "";
        }
    }
}
