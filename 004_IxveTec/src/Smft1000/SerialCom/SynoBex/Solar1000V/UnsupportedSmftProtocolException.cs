namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V
{
    /// <summary>
    /// The record file was written with a protocol version newer than the record layouts known
    /// here (10 to 12).
    /// </summary>
    public sealed class UnsupportedSmftProtocolException : Exception
    {
        public UnsupportedSmftProtocolException(int protocolVersion)
            : base("SMFT-1000 protocol version " + protocolVersion + " is newer than the versions 10 to 12 known here.")
        {
        }
    }
}
