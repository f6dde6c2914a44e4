/*
 * Reads a two-byte record length from a data buffer and returns it as decimal text. The positional
 * ToStringRealData decodes the bytes with BitConverter and replaces any value above 4096 with 0
 * before formatting.
 */
using System;
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating;


#region using FluenTest
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions;
#endregion

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    internal class SFT1000V_Data_RecordLength : IfType
    {

        public bool checkMinMax(string input, string min, string max)
        {
            throw new NotImplementedException();
        }

        public bool checkStringPattern(string text)
        {
            throw new NotImplementedException();
        }

        public int getFieldLength()
        {
            throw new NotImplementedException();
        }

        public object getRealData(byte[] data)
        {
            throw new NotImplementedException();
        }

        public byte[] setFieldData(string strData)
        {
            throw new NotImplementedException();
        }

        public byte[] setFieldData(object data)
        {
            throw new NotImplementedException();
        }

        public byte[] setFieldType()
        {
            throw new NotImplementedException();
        }

        public byte[] setRealDataBytes(string strData)
        {
            throw new NotImplementedException();
        }

        public string ToStringRealData(byte[] data, int position, string min, string max)
        {
            // BitConverter uses the machine's byte order, so on a little-endian host bytes 0x00
            // 0x02 at position give 512. position + 1 must still be inside data, otherwise
            // BitConverter throws.
            ushort recordLength = BitConverter.ToUInt16(data, position);
            // Check for invalid record length data - values larger than 4096
            if (recordLength > 4096) recordLength = 0;
            // For example, bytes 0x01 0x10 read as 4097, which exceeds 4096 and is shown as "0";
            // 4096 itself is kept.
            return recordLength.ToString();
        }

        public string ToStringRealData(byte[] data)
        {
            throw new NotImplementedException();
        }
    }

}
