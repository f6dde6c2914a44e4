namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// The type codes a read request carries in its length field, so the instrument knows how much
    /// to send.
    /// </summary>
    internal static class InputFields
    {
        internal static class Types
        {
            internal enum DataType : short { SERIAL_NUM = 0x07, TIME = 0x08, STRING2048 = 0x09 }
        }
    }
}
