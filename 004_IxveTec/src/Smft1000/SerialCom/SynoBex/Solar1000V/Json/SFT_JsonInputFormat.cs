/*
 * Defines the object shape that System.Text.Json fills from a JSON layout file: top-level address
 * strings and sizes, a header, a list of measurement groups, and PV data. Nearly every leaf is a
 * Row, which gives a named field its byte length, position, DataType, unit and limits. Because of
 * this, header, parameter, result, eval and curve sections all share one format. Each Group holds
 * ResultGroups, which pair function codes with parameter, result and eval rows and with four
 * IvCurvePoints sets.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating;

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Json
{
    /// <summary>
    /// Property names are matched against JSON keys exactly as written. Renaming a property
    /// therefore changes the key it expects, unless the serializer options ignore case.
    /// </summary>
    public class SFT_JsonInputFormat
    {
        public string fileVersion { get; set; }
        /// <summary>
        /// Addresses are stored as strings rather than numbers, so nothing converts them into
        /// address bytes during deserialization. Offsets, counts and sizes are ints.
        /// </summary>
        public string firstAddress { get; set; }
        public string totalRecNumAddress { get; set; }
        public int recordOffset { get; set; }

        public string fw_update_adress { get; set; }
        public int fw_update_offset { get; set; }

        public string deviceName_address { get; set; }
        public string fwVersion_address { get; set; }
        public string language_address { get; set; }
        public string protocolVersion_address { get; set; }
        public string checksum_address { get; set; }
        public string updateFlag_address { get; set; }
        public string serialNumber_address { get; set; }

        public string pvModules_address { get; set; }
        public int pvModules_offset { get; set; }
        public int pvModules_number { get; set; }
        public int pvData_size { get; set; }

        public string graphBankSel_readAddress { get; set; }
        public string graphBankSel_writeAddress { get; set; }

        /// <summary>
        /// Bank 0 and bank 1 have the same five address slots. There is only one set of bank_*_Size
        /// values below, not one set per bank.
        /// </summary>
        public string bank0_Logo_address { get; set; }
        public string bank0_Icons_address { get; set; }
        public string bank0_InfoPictures_address { get; set; }
        public string bank0_Text_address { get; set; }
        public string bank0_Fonts_address { get; set; }


        public string bank1_Logo_address { get; set; }
        public string bank1_Icons_address { get; set; }
        public string bank1_InfoPictures_address { get; set; }
        public string bank1_Text_address { get; set; }
        public string bank1_Fonts_address { get; set; }

        public int bank_Logo_Size { get; set; }
        public int bank_Icons_Size { get; set; }
        public int bank_InfoPictures_Size { get; set; }
        public int bank_Text_Size { get; set; }
        public int bank_Fonts_Size { get; set; }
        public int max_Firmware_Size { get; set; }

        /// <summary>
        /// Describes one field. Its min, max and value are strings, so no numeric conversion
        /// happens when the JSON is read.
        /// </summary>
        public class Row
        {
            public string name { get; set; }
            public int number { get; set; }
            public int byte_length { get; set; }
            public int position { get; set; }
            public SFT_Packet.DataType type { get; set; }
            public string unit { get; set; }
            public string min { get; set; }
            public string max { get; set; }
            public bool used { get; set; }
            public string value { get; set; }
                    
        }

        public class Pv_Data
        {
            public List<Row> rows { get; set; }
        }

        public class Header
        {
            public List<Row> rows { get; set; }
        }


        public class Parameters
        {
            public List<Row> rows { get; set; }
        }
        public class Results
        {
            public List<Row> rows { get; set; }
        }

        public class Eval
        {
            public List<Row> rows { get; set; }
        }

        public class IvCurvePoints
        {
            public int numberOfPoints { get; set; }
            public List<Row> rows { get; set; }
            public List<Row> voltagePoints { get; set; }
            public List<Row> currentPoints { get; set; }

            /// <summary>
            /// Only the voltage and current lists are created here, so they are empty rather than
            /// null when the JSON omits them. The rows list is not created and stays null in that
            /// case.
            /// </summary>
            public IvCurvePoints()
            {
                voltagePoints = new List<Row>();
                currentPoints = new List<Row>();
            }
        }

        /// <summary>
        /// Describes one result block within a group: its function and subfunction codes plus four
        /// separate IvCurvePoints sets (Meas, NomMin, NomMax, Stc).
        /// </summary>
        public class ResultGroup
        {
            public string resultFunctionName { get; set; }
            public string resultSubfunctionName { get; set; }
            public int resultFunctionCode { get; set; }
            public int resultSubfunctionCode { get; set; }
            public Parameters parameters { get; set; }
            public Results results { get; set; }
            public Eval eval { get; set; }
            public IvCurvePoints iv_curve_points_Meas { get; set; }
            public IvCurvePoints iv_curve_points_NomMin { get; set; }
            public IvCurvePoints iv_curve_points_NomMax { get; set; }
            public IvCurvePoints iv_curve_points_Stc { get; set; }
        }

        public class AutoTestParameters
        {
            public List<Row> rows { get; set; }
        }

        /// <summary>
        /// The group-level codes sit alongside the per-result codes in each ResultGroup. Nothing
        /// here checks that the two sets of codes agree.
        /// </summary>
        public class Group
        {
            public bool measured { get; set; }
            public int functionCode { get; set; }
            public int subfunctionCode { get; set; }
            public string groupType { get; set; }
            public List<ResultGroup> resultGroup { get; set; }
            public AutoTestParameters autoTestParameters { get; set; }
        }

        /// <summary>
        /// These are the root sections. Each one stays null when its key is missing from the JSON.
        /// </summary>
        public Header header { get; set; }
        public List<Group> groups { get; set; }
        public Pv_Data pv_data { get; set; }
    }
}
