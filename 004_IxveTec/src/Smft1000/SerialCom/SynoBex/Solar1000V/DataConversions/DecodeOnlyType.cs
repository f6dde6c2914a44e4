using System;

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// The base of the codecs that only decode a field of a record. Their serial-path members throw
    /// NotImplementedException, as they do in the other codecs that do not serve that path.
    /// </summary>
    internal abstract class DecodeOnlyType : IfType
    {
        public bool checkMinMax(string input, string min, string max) => throw new NotImplementedException();

        public bool checkStringPattern(string text) => throw new NotImplementedException();

        public int getFieldLength() => throw new NotImplementedException();

        public object getRealData(byte[] data) => throw new NotImplementedException();

        public byte[] setFieldData(string strData) => throw new NotImplementedException();

        public byte[] setFieldData(object data) => throw new NotImplementedException();

        public byte[] setFieldType() => throw new NotImplementedException();

        public byte[] setRealDataBytes(string strData) => throw new NotImplementedException();

        public string ToStringRealData(byte[] data) => throw new NotImplementedException();

        public abstract string ToStringRealData(byte[] data, int position, string min, string max);
    }
}
