/*
 * Maps each field type of a record layout to the codec that decodes it, and decodes one field by
 * creating that codec and calling its four-argument ToStringRealData. CreateType is a switch
 * expression over DataType, so a value outside the listed cases throws ArgumentOutOfRangeException
 * instead of returning null. Of all the codecs, only PV_DATA is given lenRAW. Interpret needs no
 * set-up and keeps no state, so fields can be decoded in any order.
 */
using System;
using static IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating.SFT_Packet;

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions
{
    /// <summary>
    /// Picks the codec for a field type of the record layout.
    /// </summary>
    internal static class FactoryType
    {
        /// <summary>lenRAW is the byte length for the codecs whose length varies (PV_DATA); the others ignore it.</summary>
        public static IfType CreateType(DataType type, int lenRAW) => type switch
        {
            DataType.DNU => new SFT1000V_Data_DNU(),
            DataType.FUNCTION => new SFT1000V_Data_FUNCTION(),
            DataType.DATE => new SFT1000V_Data_DATE(),
            DataType.TIME => new SFT1000V_Data_Time(),
            DataType.UINT15_V => new SFT1000V_Data_UINT15_V(),
            DataType.FLOAT17_2X => new SFT1000V_Data_FLOAT17_2X(),
            DataType.FLOAT20_3X => new SFT1000V_Data_FLOAT20_3X(),
            DataType.SFT_TEMP => new SFT1000V_Data_SFT_TEMP(),
            DataType.RES_EVAL => new SFT1000V_Data_RES_EVAL(),
            DataType.RECORD_LENGTH => new SFT1000V_Data_RecordLength(),
            DataType.LANGUAGE => new SFT1000V_Data_LANGUAGE(),
            DataType.POLARITY => new SFT1000V_Data_POLARITY(),
            DataType.PROTECTION_CLASS => new SFT1000V_Data_PROTECTION_CLASS(),
            DataType.PVD_VALID => new SFT1000V_Data_PVD_VALID(),
            DataType.PV_DATA => new SFT1000V_Data_PV_DATA(lenRAW),
            DataType.SERIAL_NUM => new SFT1000V_Data_SERIAL_NUM(),
            DataType.STRING32 => new SFT1000V_Data_STRING32(),
            DataType.SEQUENCE_TYPE => new SFT1000V_Data_SEQUENCE_TYPE(),
            DataType.RLO_TEST_TYPE => new SFT1000V_Data_RLO_TEST_TYPE(),
            DataType.RINS_TEST_V => new SFT1000V_Data_RINS_TEST_V(),
            DataType.RLO_SUBF => new SFT1000V_Data_RLO_SUBF(),
            DataType.RINS_I_SUBF => new SFT1000V_Data_RINS_I_SUBF(),
            DataType.POWER_SUBF => new SFT1000V_Data_POWER_SUBF(),
            DataType.WET_INS_SUBF => new SFT1000V_Data_WET_INS_SUBF(),
            DataType.DIODE_SUBF => new SFT1000V_Data_DIODE_SUBF(),
            DataType.VOC_ISC_SUBF => new SFT1000V_Data_VOC_ISC_SUBF(),
            DataType.AUTO_TEST_SUBF => new SFT1000V_Data_AUTO_TEST_SUBF(),
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };

        /// <summary>Decodes the field of the given type at <paramref name="position"/> of a record.</summary>
        public static string Interpret(DataType dataType, byte[] packet, int position, string min, string max)
        {
            // A new codec is created on every call, so nothing carries over from one field to the
            // next. The min and max strings are passed through unchanged, and a DataType with no
            // codec throws before any byte of the packet is read.
            return CreateType(dataType, 0).ToStringRealData(packet, position, min, max);
        }
    }
}
