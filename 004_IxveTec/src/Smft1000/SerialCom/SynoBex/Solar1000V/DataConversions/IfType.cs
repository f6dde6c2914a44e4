namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// The codec of one field type. The four-argument ToStringRealData decodes a field of a record
    /// read from the instrument's memory; the other members serve the serial read and write path,
    /// where each byte travels as two ASCII hex characters.
    /// </summary>
    internal interface IfType
    {
        bool checkMinMax(string input, string min, string max);

        bool checkStringPattern(string text);

        /// <summary>The field's length in ASCII hex characters, twice its byte length.</summary>
        int getFieldLength();

        object getRealData(byte[] data);

        byte[] setFieldData(string strData);

        byte[] setFieldData(object data);

        /// <summary>The type code sent, as ASCII hex, in the length field of a read request.</summary>
        byte[] setFieldType();

        byte[] setRealDataBytes(string strData);

        string ToStringRealData(byte[] data);

        /// <summary>Decodes the field that starts at <paramref name="position"/> of a record to display text.</summary>
        string ToStringRealData(byte[] data, int position, string min, string max);
    }
}
