namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating
{
    /// <summary>
    /// A request to the instrument or its reply, held as one SFT_Packet. The create methods build
    /// the packet and return the packet type of the expected reply.
    /// </summary>
    public abstract class SFT1000V_Message
    {
        protected SFT_Packet m_packet;

        public abstract SFT_Packet.PacketType createRead(byte[] hexAddress, SFT_Packet.DataType type, int lenRAW);

        public abstract SFT_Packet.PacketType createWrite(byte[] hexAddress, SFT_Packet.DataType type, byte[] hexData);

        public abstract SFT_Packet.PacketType createWrite(byte[] hexAddress, SFT_Packet.DataType type, string strData);

        public abstract SFT_Packet.PacketType createWrite(byte[] hexAddress, SFT_Packet.DataType type, object data);

        /// <summary>True when the packet is framed, carries the expected command and its checksum matches.</summary>
        public abstract bool IsOk();
    }
}
