/*
 * Builds an outgoing read request and checks whether it is well formed. The three write overloads
 * throw NotSupportedException, so this message type only ever holds a Read packet.
 */
using System;
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions;
using static IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating.SFT_Packet;

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating
{
    public class ReadMsg : SFT1000V_Message
    {
        public override PacketType createRead(byte[] hexAddress, DataType type, int lenRAW)
        {
            // HexNibbleToAsciiByte converts the address before packing. The length field comes
            // from whatever object FactoryType creates for this type and lenRAW.
            byte[] hexAddress_ascii = SFT_Packet.HexNibbleToAsciiByte(hexAddress);
            byte[] hexLength = FactoryType.CreateType(type, lenRAW).setFieldType();

            m_packet = new SFT_Packet(PacketType.Read, hexAddress_ascii, hexLength);

            // The built packet stays in m_packet. The caller gets back ReadResponse, not Read.
            return PacketType.ReadResponse;
        }

        public override PacketType createWrite(byte[] hexAddress, DataType type, byte[] hexData)
        {
            throw new NotSupportedException();
        }

        public override PacketType createWrite(byte[] hexAddress, DataType type, string strData)
        {
            throw new NotSupportedException();
        }

        public override PacketType createWrite(byte[] hexAddress, DataType type, object data)
        {
            throw new NotSupportedException();
        }

        public override bool IsOk()
        {
            // The non-short-circuit & runs all three checks even when an earlier one has already
            // failed.
            return m_packet.IsStartEnd() & m_packet.IsCommand(PacketType.Read) & m_packet.checkChecksum();
        }
    }
}
