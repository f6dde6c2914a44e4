/*
 * Wraps a received reply, given either as raw bytes or as a string, in an SFT_Packet and checks
 * that it is a valid ReadResponse. Every create method throws NotSupportedException, so this type
 * is used only to parse replies.
 */
using System;
using System.Text;
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating;

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating
{
    public class ReadResponseMsg : SFT1000V_Message
    {
        public override SFT_Packet.PacketType createRead(byte[] hexAddress, SFT_Packet.DataType type, int len)
        {
            throw new NotSupportedException();
        }

        public override SFT_Packet.PacketType createWrite(byte[] hexAddress, SFT_Packet.DataType type, byte[] hexData)
        {
            throw new NotSupportedException();
        }

        public override SFT_Packet.PacketType createWrite(byte[] hexAddress, SFT_Packet.DataType type, string strData)
        {
            throw new NotSupportedException();
        }


        public ReadResponseMsg(byte[] receivedPacket)
        {
            m_packet = new SFT_Packet(receivedPacket);
        }

        public ReadResponseMsg(string receivedPacketString) 
        {
            // ASCII encoding turns any character above 0x7F into '?'. Such input therefore
            // produces different packet bytes than the raw-byte constructor would get.
            byte[] receivedPacket = System.Text.Encoding.ASCII.GetBytes(receivedPacketString);
            m_packet = new SFT_Packet(receivedPacket);
        }

        public override bool IsOk()
        {
            // These are the same three checks as for a Read request, except that the command must
            // be ReadResponse. The & operator evaluates all three checks.
            return m_packet.IsStartEnd() & m_packet.IsCommand(SFT_Packet.PacketType.ReadResponse) & m_packet.checkChecksum();
        }

        public override SFT_Packet.PacketType createWrite(byte[] hexAddress, SFT_Packet.DataType type, object data)
        {
            throw new NotSupportedException();
        }
    }
}
