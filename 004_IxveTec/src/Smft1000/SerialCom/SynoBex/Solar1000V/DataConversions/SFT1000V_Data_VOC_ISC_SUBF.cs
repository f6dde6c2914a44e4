namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// The VOC/ISC subfunction byte: whether the open-circuit voltage was measured with the
    /// short-circuit current or with the operational current.
    /// </summary>
    internal class SFT1000V_Data_VOC_ISC_SUBF : DecodeOnlyType
    {
        public enum Type { VocIsc = 0x80, VocIoper = 0x81 };

        public override string ToStringRealData(byte[] data, int position, string min, string max)
        {
            // Any other byte gives "NA". Only data[position] is read.
            string str = "NA";
            switch (data[position])
            {
                case (byte)Type.VocIsc:
                    str = "Voc/Isc";
                    break;
                case (byte)Type.VocIoper:
                    str = "Voc/Oper. Current";
                    break;
            }
            return str;
        }
    }
}
