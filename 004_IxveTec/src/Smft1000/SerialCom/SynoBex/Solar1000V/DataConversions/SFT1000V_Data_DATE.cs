namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// Three bytes: day, month and year after 2000, shown as "dd.MM.yyyy". Example: 0x1F 0x0C 0x18
    /// gives "31.12.2024".
    /// </summary>
    internal class SFT1000V_Data_DATE : DecodeOnlyType
    {
        public override string ToStringRealData(byte[] data, int position, string min, string max)
        {
            return data[position].ToString("00") + "." + data[position + 1].ToString("00") + "." + (2000 + data[position + 2]).ToString();
        }
    }
}
