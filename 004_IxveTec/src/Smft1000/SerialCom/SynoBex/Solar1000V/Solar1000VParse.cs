/*
 * Decodes binary response packets from the instrument into string values, using a record layout
 * deserialized from an embedded JSON resource, and turns those values into test-result and
 * PV-module models. Load_SFT_Json picks the layout by protocol version and stores it in
 * Sft_record, which every other method reads and changes in place. For a test packet, Clear_Values
 * resets that state, Set_Values fills the header and the one group whose function and subfunction
 * codes match, and Get_Values builds an SFT_TestNodeModel from the first group marked as measured.
 * Get_Values then has setMainResultAndLimits reshape each test step: it picks the main result and
 * limit and moves items between the subresult and parameter lists. PV module data follows a
 * separate path through the pv_data rows: Set_PvData_Values and Get_PvData_Values decode and read
 * it, Set_JsonPvData_Values writes a model back, and Clear_PvData_Values resets it.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using System.Text.Encodings.Web;

using IxveTec.Smft1000.Models.MVVM_Models.SOLAR.Measurements;
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.DataConversions;
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating;
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Json;
using IxveTec.Smft1000.Misc.Common;
using static IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Json.SFT_JsonInputFormat;
using static IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.Formating.SFT_Packet;
using NLog;

namespace IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V
{
    /// <summary>
    /// Keeps one mutable layout per instance, so one instance handles one packet at a time. The
    /// value strings, measured flags and I-V point lists from the last packet stay until
    /// Clear_Values runs.
    /// </summary>
    public class Solar1000VParse
    {
        /// <summary>
        /// Stays null until Load_SFT_Json deserializes a layout, and every method other than
        /// Load_SFT_Json dereferences it, so a successful load has to come first.
        /// </summary>
        public SFT_JsonInputFormat Sft_record { get; set; }

        /// <summary>
        /// Holds 10 until a load succeeds, then holds the version that was requested, even one with
        /// no layout of its own. Only the visual-inspection branch (function 0x80) of
        /// setMainResultAndLimits reads it.
        /// </summary>
        private int InstrumentProtocolVersion = 10;
        /// <summary>
        /// The Voc, Isc and Ioper branches and the I-V curve branch read this flag, and nothing in
        /// this class changes it. While it is true, a step the instrument left NOT_JUDGED gets a
        /// computed limit and verdict.
        /// </summary>
        private bool RECALCULATE_LIMIT = true;//Recalculate limits on IV curve, Voc, Isc, Iop points

        /// <summary>
        /// Does no setup, so Sft_record is null until Load_SFT_Json is called.
        /// </summary>
        public Solar1000VParse()
        { }
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();//NLog instance

        /// <summary>
        /// Returns whether the version has a layout of its own (10, 11 or 12). Any other version
        /// still loads the V12 layout and, if parsing succeeds, is stored as
        /// InstrumentProtocolVersion. Example: Load_SFT_Json(13) returns false, but Sft_record is
        /// filled from V12 and InstrumentProtocolVersion becomes 13, so the "greater than 10" rules
        /// in setMainResultAndLimits apply.
        /// </summary>
        public bool Load_SFT_Json(int version)
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();
            // Starts as the V10 name, but every branch of the switch below assigns a name, so this
            // first value is never used for the lookup.
            string resourcename = "IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.SFT_RecordFormat_V10.json";
            bool found = false;
            switch (version)
            {
                case 10:
                    resourcename = "IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.SFT_RecordFormat_V10.json";
                    found = true;
                    break;
                case 11:
                    resourcename = "IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.SFT_RecordFormat_V11.json";
                    found = true;
                    break;
                case 12:
                    resourcename = "IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.SFT_RecordFormat_V12.json";
                    found = true;
                    break;
                // An unknown version falls back to the newest layout instead of leaving the
                // resource name unset. Only the return value shows that the fallback happened.
                default:
                    found = false;
                    resourcename = "IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.SFT_RecordFormat_V12.json";
                    break;
            }
            logger.Debug("Loading protocol version: " + version.ToString());
            SFT_JsonInputFormat? sft_jsonInputFormat = null;
            // GetManifestResourceStream returns null when no resource has this name. The
            // StreamReader constructor then throws ArgumentNullException inside the try, so a
            // missing resource ends up the same way as a bad JSON document.
            using (Stream? stream = _assembly.GetManifestResourceStream(name: resourcename))
            {
                try
                {
                    // JsonStringEnumConverter lets enum fields in the layout, such as each row's
                    // data type, be written as names in the JSON instead of numbers.
                    var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() }, Encoder = JavaScriptEncoder.Create(UnicodeRanges.All), WriteIndented = true };
                    using (var reader = new StreamReader(stream!))
                    {
                        // The whole resource is read into one string and then deserialized, so the
                        // resource size bounds memory use.
                        sft_jsonInputFormat = JsonSerializer.Deserialize<SFT_JsonInputFormat>(reader.ReadToEnd(), options);
                    }
                }
                catch (Exception ex)
                {
                    _ = ex.Message;
                }
            }
            // The exception above is discarded, so on any failure sft_jsonInputFormat stays null
            // and both Sft_record and InstrumentProtocolVersion keep their previous values. A
            // first-time failure leaves Sft_record null.
            if (sft_jsonInputFormat != null)
            {
                this.Sft_record = sft_jsonInputFormat;
                this.InstrumentProtocolVersion = version;
            }
            // The return value reports only whether the version was known. It does not report
            // whether loading succeeded, so a caller must check Sft_record to detect a failed
            // parse.
            return (found);
        }

        /// <summary>
        /// Call this before each Set_Values. Set_Values only ever sets measured to true and appends
        /// I-V points, so without this reset an earlier packet's group would stay marked and
        /// Get_Values would still pick the first marked group.
        /// </summary>
        public void Clear_Values()
        {
            // Header rows are set to null here even though Set_Values overwrites most of them,
            // because rows after the Subfunction row are never written by Set_Values.
            foreach (Row row in this.Sft_record.header.rows)
                row.value = null;

            // All groups are reset, not just the last measured one, because this method does not
            // know which group the previous packet matched.
            foreach (Group gr in this.Sft_record.groups)
            {
                // The measured flag is the only link between Set_Values and Get_Values, so
                // resetting it is what stops a stale group from being reported.
                gr.measured = false;
                foreach (ResultGroup rg in gr.resultGroup)
                {
                    if (rg.parameters != null)
                        foreach (Row row in rg.parameters.rows)
                            row.value = null;

                    if (rg.results != null)
                        foreach (Row row in rg.results.rows)
                            row.value = null;

                    if (rg.eval != null)
                        foreach (Row row in rg.eval.rows)
                            row.value = null;

                    // Each of the four I-V curves is optional in the layout, so every one is
                    // null-checked before it is cleared.
                    if (rg.iv_curve_points_Meas != null)
                    {
                        IVCurveClearValues(rg.iv_curve_points_Meas);
                    }
                    if (rg.iv_curve_points_NomMin != null)
                    {
                        IVCurveClearValues(rg.iv_curve_points_NomMin);
                    }
                    if (rg.iv_curve_points_NomMax != null)
                    {
                        IVCurveClearValues(rg.iv_curve_points_NomMax);
                    }
                    if (rg.iv_curve_points_Stc != null)
                    {
                        IVCurveClearValues(rg.iv_curve_points_Stc);
                    }
                }
                // autoTestParameters belong to the group, not to a result group, so they are
                // cleared outside the result-group loop.
                if (gr.autoTestParameters != null)
                {
                    foreach (Row row in gr.autoTestParameters.rows)
                        row.value = null;
                }
            }
        }

        /// <summary>
        /// Clears the template rows and replaces both point lists with new empty lists.
        /// InterpretIVCurve only appends, so without the new lists points from successive packets
        /// would pile up.
        /// </summary>
        static private void IVCurveClearValues(IvCurvePoints ivCurve)
        {
            foreach (Row row in ivCurve.rows)
                row.value = null;
            ivCurve.voltagePoints = new List<Row>();
            ivCurve.currentPoints = new List<Row>();
        }

        /// <summary>
        /// Resets only the pv_data rows. Set_JsonPvData_Values also calls it when the incoming
        /// module data is not valid.
        /// </summary>
        public void Clear_PvData_Values()
        {
            foreach (Row row in this.Sft_record.pv_data.rows)
                row.value = null;
        }

        /// <summary>
        /// The header is decoded first because the function byte sets both how the Subfunction byte
        /// is read and which group the rest of the packet fills. Row positions are byte offsets
        /// from the layout, and every field is converted to a string by FactoryType.Interpret using
        /// the row's data type and min/max.
        /// </summary>
        public void Set_Values(byte[] response)
        {
            int function = 0;
            int subfunction = 0;
            DataType sftDataTypeSubf = DataType.DNU;
            // Header rows are handled in layout order. The Function row must come before the
            // Subfunction row, or the subfunction is decoded with the initial DNU type and the
            // function code stays 0.
            foreach (Row row in this.Sft_record.header.rows)
            {
                if (row.name == "Function")
                {
                    // The raw byte is kept as the function code used to match groups. Because the
                    // Subfunction test below is a separate if, the Function row also gets its
                    // decoded string value in the else branch.
                    function = response[row.position];
                    // Example: a Function byte of 0x81 selects RLO_SUBF as the type for decoding
                    // the Subfunction byte. A code that getSubfunctionType does not list selects
                    // DNU.
                    sftDataTypeSubf = getSubfunctionType((ushort)function);
                }
                // The Subfunction row ends the header loop in both of its branches, so header rows
                // placed after it are not read from this packet.
                if (row.name == "Subfunction") {
                    row.value = FactoryType.Interpret(dataType: sftDataTypeSubf, packet: response, position: row.position, min: row.min, max: row.max);
                    // An empty decoded value turns the subfunction code into -1, so the packet can
                    // only match a group whose subfunctionCode is -1.
                    if (row.value == "")
                    {
                        subfunction = -1;
                        break;
                    }
                    // Otherwise the raw byte is the subfunction code. Example: a Subfunction byte
                    // of 0x82 after a Function byte of 0x81 matches the group with functionCode
                    // 0x81 and subfunctionCode 0x82.
                    subfunction = response[row.position];
                    break;
                }
                else
                {
                    // All header rows before Subfunction, Function included, are decoded with
                    // their own data types.
                    row.value = FactoryType.Interpret(dataType: row.type, packet: response, position: row.position, min: row.min, max: row.max);
                }
            }
            // If no Subfunction row exists, the loop above ends without a break and the
            // subfunction code stays 0 for this match.
            for (int i = 0; i < this.Sft_record.groups.Count(); i++)
            {
                // Only the first group whose function and subfunction codes both match is filled.
                // If none matches, no group is marked and Get_Values later returns null.
                if (function == this.Sft_record.groups[i].functionCode && subfunction == this.Sft_record.groups[i].subfunctionCode)
                {
                    this.Sft_record.groups[i].measured = true;
                    // Auto-test parameters are optional per group and are decoded at their own
                    // byte positions in the same packet.
                    if (this.Sft_record.groups[i].autoTestParameters != null)
                    {
                        foreach (Row row in this.Sft_record.groups[i].autoTestParameters.rows)
                        {
                            row.value = FactoryType.Interpret(dataType: row.type, packet: response, position: row.position, min: row.min, max: row.max);
                        }
                    }
                    // Parameters, results and eval rows are all decoded from this one packet.
                    // Get_Values later pairs results with eval rows through their number field.
                    foreach (ResultGroup rg in this.Sft_record.groups[i].resultGroup)
                    {
                        if (rg.parameters != null)
                            foreach (Row row in rg.parameters.rows)
                            {
                                row.value = FactoryType.Interpret(dataType: row.type, packet: response, position: row.position, min: row.min, max: row.max);
                            }
                        if (rg.results != null)
                            foreach (Row row in rg.results.rows)
                            {
                                row.value = FactoryType.Interpret(dataType: row.type, packet: response, position: row.position, min: row.min, max: row.max);
                            }
                        if (rg.eval != null)
                            foreach (Row row in rg.eval.rows)
                            {
                                row.value = FactoryType.Interpret(dataType: row.type, packet: response, position: row.position, min: row.min, max: row.max);
                            }
                        // I-V curves add point rows to voltagePoints and currentPoints instead of
                        // replacing them, which is why Clear_Values must empty those lists first.
                        if (rg.iv_curve_points_Meas != null)
                        {
                            InterpretIVCurve(response, rg.iv_curve_points_Meas);
                        }
                        if (rg.iv_curve_points_NomMin != null)
                        {
                            InterpretIVCurve(response, rg.iv_curve_points_NomMin);
                        }
                        if (rg.iv_curve_points_NomMax != null)
                        {
                            InterpretIVCurve(response, rg.iv_curve_points_NomMax);
                        }
                        if (rg.iv_curve_points_Stc != null)
                        {
                            InterpretIVCurve(response, rg.iv_curve_points_Stc);
                        }
                    }
                    // The break keeps the match to one group, even if the layout holds duplicate
                    // code pairs.
                    break;
                }
            }
        }

        /// <summary>
        /// Each template row describes a series of 4-byte samples that begins at the row's
        /// position. Example: position 100 with numberOfPoints 3 reads offsets 100, 104 and 108.
        /// </summary>
        static private void InterpretIVCurve(byte[] response, IvCurvePoints ivCurve)
        {
            int numberOfPoints = ivCurve.numberOfPoints;
            foreach (Row row in ivCurve.rows)
            {
                // row.value is overwritten on every pass, so after the loop the template row holds
                // the last sample read, or "---" if the series ended early.
                for (int k = 0; k < numberOfPoints; k++)
                {
                    int curPos = row.position + k * 4;
                    row.value = FactoryType.Interpret(dataType: row.type,
                        packet: response, position: curPos, min: row.min, max: row.max);
                    // A decoded "---" ends this row's series, so the voltage and current lists can
                    // end up with different lengths. IvCurveGetValues then pairs them only up to
                    // the shorter one.
                    if (row.value == "---")
                        break;
                    // Each sample becomes its own row named by index, for example
                    // "IV_CURVE_VOLTAGE[2]" for k = 2, and carries the template's unit.
                    Row pointRow = new()
                    {
                        name = row.name + "[" + k.ToString() + "]",
                        unit = row.unit,
                        value = row.value
                    };
                    // Only the two exact row names shown here feed the point lists. A row with any
                    // other name is decoded but adds no points.
                    if (row.name == "IV_CURVE_VOLTAGE")
                        ivCurve.voltagePoints.Add(pointRow);
                    else if (row.name == "IV_CURVE_CURRENT")
                        ivCurve.currentPoints.Add(pointRow);
                }
            }
        }

        /// <summary>
        /// Decodes PV module data independently of the header and groups, so no function or
        /// subfunction matching applies.
        /// </summary>
        public void Set_PvData_Values(byte[] response)
        {
            foreach (Row row in this.Sft_record.pv_data.rows)
            {
                row.value = FactoryType.Interpret(dataType: row.type, packet: response, position: row.position, min: row.min, max: row.max);
            }
        }

        /// <summary>
        /// Splits a k or M multiplier, or a temperature unit, out of the decoded string and into
        /// the unit. For other data types the value and unit are copied unchanged. For FLOAT17_2X,
        /// FLOAT20_3X and SFT_TEMP rows, row.value must not be null, because Contains is called on
        /// it.
        /// </summary>
        private SubResultModel fillOneResultAndCorrectUnitField(Row row)
        {
            //fill one record
            SubResultModel res = new SubResultModel();
            res.Name = row.name;
            // Example: value "1.25 k" with unit "V" becomes Value "1.25" and Unit "kV". A value
            // without " k" or " M" keeps the row's unit.
            if (row.type == DataType.FLOAT17_2X || row.type == DataType.FLOAT20_3X)
            {
                // Contains and Replace look at the whole string, so " k" is found and removed
                // wherever it appears, not just at the end.
                if (row.value.Contains(" k"))
                {
                    res.Value = row.value.Replace(" k", "");
                    res.Unit = "k" + row.unit;
                }
                else if (row.value.Contains(" M"))
                {
                    res.Value = row.value.Replace(" M", "");
                    res.Unit = "M" + row.unit;
                }
                else
                {
                    res.Value = row.value;
                    res.Unit = row.unit;
                }
            }
            else if (row.type == DataType.SFT_TEMP)
            {
                // For temperatures the unit comes from the value text and not from the row.
                // Example: "25.3 °F" becomes Value "25.3" and Unit "°F" whatever row.unit says.
                if (row.value.Contains(" °C"))
                {
                    res.Value = row.value.Replace(" °C", "");
                    res.Unit = "°C";
                }
                else if (row.value.Contains(" °F"))
                {
                    res.Value = row.value.Replace(" °F", "");
                    res.Unit = "°F";
                }
                else
                {
                    res.Value = row.value;
                    res.Unit = row.unit;
                }
            }
            else
            {
                res.Value = row.value;
                res.Unit = row.unit;
            }
            return res;
        }

        /// <summary>
        /// Applies the same multiplier and temperature splitting as
        /// fillOneResultAndCorrectUnitField, but builds a ParameterModel for the step's parameter
        /// list instead of a subresult.
        /// </summary>
        private ParameterModel fillOneParameterAndCorrectUnitField(Row row)
        {
            //fill one record
            ParameterModel res = new ParameterModel();
            res.Name = row.name;
            if (row.type == DataType.FLOAT17_2X || row.type == DataType.FLOAT20_3X)
            {
                if (row.value.Contains(" k"))
                {
                    res.Value = row.value.Replace(" k", "");
                    res.Unit = "k" + row.unit;
                }
                else if (row.value.Contains(" M"))
                {
                    res.Value = row.value.Replace(" M", "");
                    res.Unit = "M" + row.unit;
                }
                else
                {
                    res.Value = row.value;
                    res.Unit = row.unit;
                }
            }
            else if (row.type == DataType.SFT_TEMP)
            {
                if (row.value.Contains(" °C"))
                {
                    res.Value = row.value.Replace(" °C", "");
                    res.Unit = "°C";
                }
                else if (row.value.Contains(" °F"))
                {
                    res.Value = row.value.Replace(" °F", "");
                    res.Unit = "°F";
                }
                else
                {
                    res.Value = row.value;
                    res.Unit = row.unit;
                }
            }
            else
            {
                res.Value = row.value;
                res.Unit = row.unit;
            }
            return res;
        }

        /// <summary>
        /// Maps a function code to the data type used to decode the Subfunction byte in Set_Values.
        /// The explicitly listed codes and the default case both give DNU.
        /// </summary>
        private static DataType getSubfunctionType(ushort functionCode)
        {
            DataType dt = DataType.DNU;
            switch (functionCode)
            {
                // These codes and any unlisted code give the same result, so removing a case here
                // changes nothing. Adding a code to another group changes how its subfunction is
                // decoded.
                case 0x80:
                case 0x82:
                case 0x85:
                case 0x86:
                case 0x87:
                case 0x88:
                case 0x8A:
                case 0x8C:
                    dt = DataType.DNU;
                    break;
                // Two function codes, 0x8D here and 0x64 below, share the auto-test subfunction
                // type.
                case 0x8D:
                    dt = DataType.AUTO_TEST_SUBF;
                    break;
                case 0x81:
                    dt = DataType.RLO_SUBF;
                    break;
                case 0x84:
                    dt = DataType.POWER_SUBF;
                    break;
                case 0x89:
                    dt = DataType.WET_INS_SUBF;
                    break;
                case 0x8b:
                    dt = DataType.DIODE_SUBF;
                    break;
                case 0x83:
                    dt = DataType.VOC_ISC_SUBF;
                    break;
                // 0x64 is the function code that setMainResultAndLimits labels "Auto Test".
                case 0x64:
                    dt = DataType.AUTO_TEST_SUBF;
                    break;
                default:
                    dt = DataType.DNU;
                    break;
            }
            return dt;
        }

        /// <summary>
        /// Needs Set_Values to have marked a group. Any exception along the way, such as a missing
        /// named row, no measured group, or a value Convert cannot parse, makes the whole call
        /// return null instead of a partial record.
        /// </summary>
        public SFT_TestNodeModel? Get_Values()
        {
            // The record is built up field by field and only returned if every step succeeds.
            SFT_TestNodeModel? record = new SFT_TestNodeModel();
            try
            {
                // úvod záznamu
                if (this.Sft_record.header.rows.Where(o => o.name == "Record number").FirstOrDefault().value == "N/A")
                {
                    // "N/A" maps to record number 0. Any other text goes through Convert.ToInt32,
                    // which returns 0 for null and throws for non-numeric text, and that throw
                    // ends in the catch.
                    record.RecordNumber = 0;
                }
                else
                {
                    record.RecordNumber = Convert.ToInt32(this.Sft_record.header.rows.Where(o => o.name == "Record number").FirstOrDefault().value);
                }
                // Header values are copied as decoded strings, for example Date and Time, with no
                // parsing.
                record.Date = this.Sft_record.header.rows.Where(o => o.name == "Date").FirstOrDefault().value;
                record.Time = this.Sft_record.header.rows.Where(o => o.name == "Time").FirstOrDefault().value;
                record.TestEngineerCode = this.Sft_record.header.rows.Where(o => o.name == "Test Engineer").FirstOrDefault().value;
                record.ClientCode = this.Sft_record.header.rows.Where(o => o.name == "Client").FirstOrDefault().value;
                record.SiteCode = this.Sft_record.header.rows.Where(o => o.name == "Site").FirstOrDefault().value;
                record.DistributionBoardCode = this.Sft_record.header.rows.Where(o => o.name == "Distribution Board").FirstOrDefault().value;
                record.InverterCode = this.Sft_record.header.rows.Where(o => o.name == "Inverter").FirstOrDefault().value;
                record.CombinerBoxCode = this.Sft_record.header.rows.Where(o => o.name == "Combiner Box").FirstOrDefault().value;
                record.StringCode = this.Sft_record.header.rows.Where(o => o.name == "String").FirstOrDefault().value;
                record.ModuleCode = this.Sft_record.header.rows.Where(o => o.name == "Module").FirstOrDefault().value;
                // A location code of "0" is replaced by the NotValid marker. Any other string,
                // including null, is kept as it is.
                if (record.DistributionBoardCode == "0")
                    record.DistributionBoardCode = SFT1000V_Data_UINT15_V.NotValid;
                if (record.InverterCode == "0")
                    record.InverterCode = SFT1000V_Data_UINT15_V.NotValid;
                if (record.CombinerBoxCode == "0")
                    record.CombinerBoxCode = SFT1000V_Data_UINT15_V.NotValid;
                if (record.StringCode == "0")
                    record.StringCode = SFT1000V_Data_UINT15_V.NotValid;
                if (record.ModuleCode == "0")
                    record.ModuleCode = SFT1000V_Data_UINT15_V.NotValid;
                // záznam testovacího kroku
                string functionValue = this.Sft_record.header.rows.Where(o => o.name == "Function").FirstOrDefault().value;
                // An empty subfunction string is left out of the mark, so a function value "X"
                // with subfunction "Y" gives "X-Y", and with an empty subfunction just "X".
                string subfunctionValue = this.Sft_record.header.rows.Where(o => o.name == "Subfunction").FirstOrDefault().value;
                // A null subfunction value is not equal to "", so it still adds the "-" separator.
                string groupMark = functionValue;
                if (subfunctionValue != "")
                {
                    groupMark = groupMark + "-" + subfunctionValue;
                }
                // Only the first measured group is used. If Clear_Values was skipped, a group
                // marked by an earlier packet that comes earlier in the list wins over the one
                // just decoded.
                Group group = this.Sft_record.groups.Where(o => o.measured == true).FirstOrDefault();
                record.TestStepGroup = new List<TestResultModel>();
                // If no group is measured, group is null here, and the exception is turned into a
                // null return by the catch.
                record.GroupType = group.groupType;
                record.GroupMark = groupMark;
                foreach (ResultGroup resultGroup in group.resultGroup)
                {
                    // Each result group in the layout becomes one test step, in layout order.
                    TestResultModel testStep = new TestResultModel();
                    // zařazení hodnot
                    if (resultGroup.results != null)
                    {
                        //load results
                        foreach (Row row in resultGroup.results.rows)
                        {
                            // Each result row is converted to a subresult, and its verdict comes
                            // from the eval row with the same number, if there is one.
                            SubResultModel res = fillOneResultAndCorrectUnitField(row);
                            Row? evalRow = null;
                            // Without an eval section, or without an eval row whose number
                            // matches, the subresult gets NOT_JUDGED.
                            if (resultGroup.eval != null)
                                evalRow = resultGroup.eval.rows.Where(o => o.number == row.number).FirstOrDefault();
                            // The eval value is parsed as an integer and cast straight to SftEval,
                            // so the numbers the instrument sends must match the enum's values.
                            // Text that does not parse makes the whole record null.
                            if (evalRow != null)
                                res.Passed = (SftEval)(Convert.ToInt32(evalRow!.value));
                            else
                                res.Passed = SftEval.NOT_JUDGED;
                            testStep.Subresults.Add(res);
                        }
                    }
                    // Parameters are added after subresults. setMainResultAndLimits then looks
                    // both up by name, so their order within each list matters only for the
                    // index-based visual-inspection branches.
                    if (resultGroup.parameters != null)
                    {
                        foreach (Row row in resultGroup.parameters.rows)
                        {
                            ParameterModel param = fillOneParameterAndCorrectUnitField(row);
                            testStep.Parameters.Add(param);
                        }
                    }
                    // Each curve present in the layout is turned into U/I pairs from the point
                    // lists InterpretIVCurve filled.
                    if (resultGroup.iv_curve_points_Meas != null)
                    {
                        testStep.IvCurvePointsMeas = IvCurveGetValues(resultGroup.iv_curve_points_Meas);
                    }
                    if (resultGroup.iv_curve_points_NomMin != null)
                    {
                        testStep.IvCurvePointsNomMin = IvCurveGetValues(resultGroup.iv_curve_points_NomMin);
                    }
                    if (resultGroup.iv_curve_points_NomMax != null)
                    {
                        testStep.IvCurvePointsNomMax = IvCurveGetValues(resultGroup.iv_curve_points_NomMax);
                    }
                    if (resultGroup.iv_curve_points_Stc != null)
                    {
                        testStep.IvCurvePointsStc = IvCurveGetValues(resultGroup.iv_curve_points_Stc);
                    }
                    // The result group's own function and subfunction codes pick the branch, not
                    // the header values, so the layout decides how each step is shaped.
                    testStep = setMainResultAndLimits(testStep, resultGroup.resultFunctionCode,
                        resultGroup.resultSubfunctionCode);
                    record.TestStepGroup.Add(testStep);
                }
            }
            catch (Exception)
            {
                // Every failure inside the method gives null, so a caller cannot tell a missing
                // group from a bad number.
                return null;
            }
            return record;
        }

        static private List<IVCurveModel> IvCurveGetValues(IvCurvePoints ivCurve)
        {
            // sestavení I V curve bodů
            List<IVCurveModel> ivpoints = new List<IVCurveModel>();
            // Points are paired up to the shorter of the two lists, so a curve whose voltage or
            // current samples end early keeps the pairs it has.
            for (int i = 0; i < System.Math.Min(ivCurve.currentPoints.Count, ivCurve.voltagePoints.Count); i++)
            {
                // Index i of voltagePoints is paired with index i of currentPoints, so both lists
                // must be in the same sample order. InterpretIVCurve gives them that order by
                // adding points with k increasing.
                IVCurveModel ivpoint = new IVCurveModel();
                ivpoint.U = ivCurve.voltagePoints[i].value;
                ivpoint.I = ivCurve.currentPoints[i].value;
                ivpoints.Add(ivpoint);
            }
            return ivpoints;
        }

        /// <summary>
        /// Returns null on any exception even though the return type is not marked nullable.
        /// Callers get a model with only Valid set when the Valid row does not hold the Valid
        /// marker.
        /// </summary>
        public SFT1000V_PvData Get_PvData_Values()
        {
            SFT1000V_PvData pvModule = new SFT1000V_PvData();
            try
            {
                // Valid is read before anything else. The other fields are read only when it
                // equals the marker, so an invalid record never touches the other rows.
                pvModule.Valid = this.Sft_record.pv_data.rows.Where(o => o.name == "Valid").FirstOrDefault().value;
                // After Clear_PvData_Values the Valid value is null, which fails this test, so a
                // cleared record comes back with every field except Valid left unset.
                if (pvModule.Valid == SFT1000V_Data_PVD_VALID.Valid)
                {
                    pvModule.Date = this.Sft_record.pv_data.rows.Where(o => o.name == "Date").FirstOrDefault().value;
                    pvModule.Time = this.Sft_record.pv_data.rows.Where(o => o.name == "Time").FirstOrDefault().value;
                    pvModule.Manufacturer = this.Sft_record.pv_data.rows.Where(o => o.name == "Manufacturer").FirstOrDefault().value;
                    pvModule.Model = this.Sft_record.pv_data.rows.Where(o => o.name == "Model").FirstOrDefault().value;
                    pvModule.CellType = this.Sft_record.pv_data.rows.Where(o => o.name == "CellType").FirstOrDefault().value;
                    // DataBaseID is the only field parsed to a number here. Convert.ToInt32 gives
                    // 0 for null and throws for non-numeric text, which ends in the catch.
                    pvModule.DataBaseID = Convert.ToInt32(this.Sft_record.pv_data.rows.Where(o => o.name == "DataBaseID").FirstOrDefault().value);
                    pvModule.Voc = new ParameterModel();
                    pvModule.Voc.Name = "Voc";
                    pvModule.Voc.Value =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "Voc").FirstOrDefault().value;
                    pvModule.Voc.Unit =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "Voc").FirstOrDefault().unit;
                    pvModule.Isc = new ParameterModel();
                    pvModule.Isc.Name = "Isc";
                    pvModule.Isc.Value =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "Isc").FirstOrDefault().value;
                    pvModule.Isc.Unit =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "Isc").FirstOrDefault().unit;
                    pvModule.Vmpp = new ParameterModel();
                    pvModule.Vmpp.Name = "Vmpp";
                    pvModule.Vmpp.Value =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "Vmpp").FirstOrDefault().value;
                    pvModule.Vmpp.Unit =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "Vmpp").FirstOrDefault().unit;
                    pvModule.Impp = new ParameterModel();
                    pvModule.Impp.Name = "Impp";
                    pvModule.Impp.Value =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "Impp").FirstOrDefault().value;
                    pvModule.Impp.Unit =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "Impp").FirstOrDefault().unit;
                    pvModule.Pmpp = new ParameterModel();
                    pvModule.Pmpp.Name = "Pmpp";
                    pvModule.Pmpp.Value =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "Pmpp").FirstOrDefault().value;
                    pvModule.Pmpp.Unit =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "Pmpp").FirstOrDefault().unit;
                    pvModule.FF = new ParameterModel();
                    pvModule.FF.Name = "FF";
                    pvModule.FF.Value =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "FF").FirstOrDefault().value;
                    pvModule.FF.Unit =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "FF").FirstOrDefault().unit;
                    // The three temperature coefficients are read from rows named alpha, beta and
                    // gamma, but the models get the descriptive names shown. Set_JsonPvData_Values
                    // looks up by row name, so the model's Name does not matter there.
                    pvModule.alpha = new ParameterModel();
                    pvModule.alpha.Name = "ISC Temp Coefficient";
                    pvModule.alpha.Value =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "alpha").FirstOrDefault().value;
                    pvModule.alpha.Unit =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "alpha").FirstOrDefault().unit;
                    pvModule.beta = new ParameterModel();
                    pvModule.beta.Name = "VOC Temp Coefficient";
                    pvModule.beta.Value =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "beta").FirstOrDefault().value;
                    pvModule.beta.Unit =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "beta").FirstOrDefault().unit;
                    pvModule.gamma = new ParameterModel();
                    pvModule.gamma.Name = "Pmax Temp Coefficient";
                    pvModule.gamma.Value =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "gamma").FirstOrDefault().value;
                    pvModule.gamma.Unit =
                    this.Sft_record.pv_data.rows.Where(o => o.name == "gamma").FirstOrDefault().unit;
                }
            }
            catch
            {
                return null;
            }
            return pvModule;
        }

        /// <summary>
        /// Writes a module model back into the pv_data rows, mirroring Get_PvData_Values, so it
        /// needs Sft_record loaded. Every row name used below must exist, because each assignment
        /// goes straight through FirstOrDefault.
        /// </summary>
        public void Set_JsonPvData_Values(SFT1000V_PvData pvModule)
        { 
            // Only a valid module is copied. Anything else wipes all pv_data values, the Valid row
            // included.
            if (pvModule.Valid == SFT1000V_Data_PVD_VALID.Valid)
            {
                // The Valid row receives the same marker that Get_PvData_Values checks, so a round
                // trip through these two methods keeps the record valid.
                this.Sft_record.pv_data.rows.Where(o => o.name == "Valid").FirstOrDefault().value = pvModule.Valid;
                this.Sft_record.pv_data.rows.Where(o => o.name == "Date").FirstOrDefault().value = pvModule.Date;
                this.Sft_record.pv_data.rows.Where(o => o.name == "Time").FirstOrDefault().value = pvModule.Time;
                this.Sft_record.pv_data.rows.Where(o => o.name == "Manufacturer").FirstOrDefault().value = pvModule.Manufacturer;
                this.Sft_record.pv_data.rows.Where(o => o.name == "Model").FirstOrDefault().value = pvModule.Model;
                this.Sft_record.pv_data.rows.Where(o => o.name == "CellType").FirstOrDefault().value = pvModule.CellType;
                this.Sft_record.pv_data.rows.Where(o => o.name == "DataBaseID").FirstOrDefault().value = pvModule.DataBaseID.ToString();
                // Numeric values pass through NumberParsing before storage, while names, date,
                // time and the database id are stored as given.
                this.Sft_record.pv_data.rows.Where(o => o.name == "Voc").FirstOrDefault().value = NumberParsing.ConvertDecimalStringWithSpecialCharactersToDbString(pvModule.Voc.Value);
                this.Sft_record.pv_data.rows.Where(o => o.name == "Isc").FirstOrDefault().value = NumberParsing.ConvertDecimalStringWithSpecialCharactersToDbString(pvModule.Isc.Value);
                this.Sft_record.pv_data.rows.Where(o => o.name == "Vmpp").FirstOrDefault().value = NumberParsing.ConvertDecimalStringWithSpecialCharactersToDbString(pvModule.Vmpp.Value);
                this.Sft_record.pv_data.rows.Where(o => o.name == "Impp").FirstOrDefault().value = NumberParsing.ConvertDecimalStringWithSpecialCharactersToDbString(pvModule.Impp.Value);
                this.Sft_record.pv_data.rows.Where(o => o.name == "Pmpp").FirstOrDefault().value = NumberParsing.ConvertDecimalStringWithSpecialCharactersToDbString(pvModule.Pmpp.Value);
                this.Sft_record.pv_data.rows.Where(o => o.name == "FF").FirstOrDefault().value = NumberParsing.ConvertDecimalStringWithSpecialCharactersToDbString(pvModule.FF.Value);
                this.Sft_record.pv_data.rows.Where(o => o.name == "alpha").FirstOrDefault().value = NumberParsing.ConvertDecimalStringWithSpecialCharactersToDbString(pvModule.alpha.Value);
                this.Sft_record.pv_data.rows.Where(o => o.name == "beta").FirstOrDefault().value = NumberParsing.ConvertDecimalStringWithSpecialCharactersToDbString(pvModule.beta.Value);
                this.Sft_record.pv_data.rows.Where(o => o.name == "gamma").FirstOrDefault().value = NumberParsing.ConvertDecimalStringWithSpecialCharactersToDbString(pvModule.gamma.Value);
            }
            else
            {
                // Once every value is null, Get_PvData_Values reports the record as not valid.
                Clear_PvData_Values();
            }
        }

        /// <summary>
        /// Gives the step its headline Function, Subfunction, ResultName, Result, Unit, Limit and
        /// Passed, based on the function code. In most branches it also moves the main subresult
        /// out of Subresults, turns selected parameters into NOT_JUDGED subresults and drops limit
        /// parameters that have been folded into Limit. Lookups are by exact name, and most
        /// branches use the result without a null check, so the layout's row names must match these
        /// strings.
        /// </summary>
        private TestResultModel setMainResultAndLimits(TestResultModel testStep, int functionCode, int subfunctionCode)
        {
            //set limits, main result, ? and delete result from values
            switch (functionCode)
            {
                // This branch works by list index, not by name. Subresults must start with the IEC
                // points, followed at once by the safety points, with the overall entries at the
                // indices TestStepConstants gives.
                case 0x8E: // Visual inspection
                    {
                        testStep.Function = "Visual Inspection";
                        testStep.Subfunction = "N/A";
                        testStep.ResultName = "Visual Inspection";
                        testStep.Result = "";
                        testStep.Unit = "";
                        testStep.Limit = "";
                        testStep.LimitUnit = "";
                        testStep.Passed = SftEval.NOTVALID;
                        testStep.Result = "";
                        int nIECRecords = 0;
                        int nSafetyRecords = 0;
                        // Example with assumed counts: with 10 IEC points of which 7 are not
                        // NOTVALID, the IEC overall entry shows "7/10". Points whose verdict is
                        // NOTVALID do not count toward the total.
                        int numberOfIecPoints = TestStepConstants.NumberOfIecPoints;
                        int numberOfSafetyPoints = TestStepConstants.NumberOfSafetyPoints;
                        int iIECOverall = TestStepConstants.IecOverallIndex;
                        int iSafetyOverall = TestStepConstants.SafetyOverallIndex;
                        for (int i = 0; i < numberOfIecPoints; i++)
                        {
                            if (testStep.Subresults[i].Passed != SftEval.NOTVALID)
                            {
                                nIECRecords++;
                            }
                        }
                        testStep.Subresults[iIECOverall].Value = nIECRecords.ToString() + "/" + numberOfIecPoints.ToString();
                        // Safety points are counted starting right after the last IEC point, so
                        // the offset is the IEC count.
                        int nSF = numberOfIecPoints;
                        for (int i = 0; i < numberOfSafetyPoints; i++)
                        {
                            if (testStep.Subresults[nSF + i].Passed != SftEval.NOTVALID)
                            {
                                nSafetyRecords++;
                            }
                        }
                        testStep.Subresults[iSafetyOverall].Value = nSafetyRecords.ToString() + "/" + numberOfSafetyPoints.ToString();
                        // This branch calls the status calculation without overall indices. The
                        // 0x80 branch passes its adjusted indices instead.
                        TestStepConstants.CalcVisualTestResultStatus(testStep);
                    }
                    break;
                // Labels the step as visual inspection, like 0x8E, but adjusts the indices to the
                // protocol version before counting.
                case 0x80: // One Shot IEC  // Continuous IEC
                    {
                        testStep.Function = "Visual Inspection";
                        testStep.Subfunction = "N/A";
                        testStep.ResultName = "Visual Inspection";
                        testStep.Result = "";
                        testStep.Unit = "";
                        testStep.Limit = "";
                        testStep.LimitUnit = "";
                        testStep.Passed = SftEval.NOTVALID;
                        testStep.Result = "";
                        // vykostit z grindu 
                        if (this.InstrumentProtocolVersion > 10)
                            testStep.Subresults.RemoveAt(TestStepConstants.VisualPointWhichIsRemoved);
                        // vložit siré do výsledků
                        int nIECRecords = 0;
                        int nSafetyRecords = 0;
                        int numberOfIecPoints = TestStepConstants.NumberOfIecPoints;
                        int numberOfSafetyPoints = TestStepConstants.NumberOfSafetyPoints;
                        int iIECOverall = TestStepConstants.IecOverallIndex;
                        int iSafetyOverall = TestStepConstants.SafetyOverallIndex;
                        // From version 11 on, one point is removed above, before counting, so the
                        // constants apply as they are. For version 10 or lower the point stays, so
                        // the IEC count and both overall indices move up by one. Example with
                        // assumed values: an IEC overall index of 10 becomes 11, and the safety
                        // points start one slot later.
                        if (this.InstrumentProtocolVersion <= 10)
                        {
                            numberOfIecPoints = numberOfIecPoints + 1;
                            iIECOverall++;
                            iSafetyOverall = iSafetyOverall + 1;
                        }
                        // The counting here uses the adjusted values, so the "n/total" text
                        // reflects the extra point on older protocols.
                        for (int i = 0; i < numberOfIecPoints; i++)
                        {
                            if (testStep.Subresults[i].Passed != SftEval.NOTVALID)
                            {
                                nIECRecords++;
                            }
                        }
                        testStep.Subresults[iIECOverall].Value = nIECRecords.ToString() + "/" + numberOfIecPoints.ToString();
                        int nSF = numberOfIecPoints;
                        for (int i = 0; i < numberOfSafetyPoints; i++)
                        {
                            if (testStep.Subresults[nSF + i].Passed != SftEval.NOTVALID)
                            {
                                nSafetyRecords++;
                            }
                        }
                        testStep.Subresults[iSafetyOverall].Value = nSafetyRecords.ToString() + "/" + numberOfSafetyPoints.ToString();
                        // The two overall verdicts are computed before the step status, which is
                        // given both adjusted indices.
                        TestStepConstants.CalcIECOverall(testStep, numberOfIecPoints, iIECOverall);
                        TestStepConstants.CalcSafetyOverall(testStep, numberOfIecPoints, numberOfSafetyPoints, iSafetyOverall);
                        TestStepConstants.CalcVisualTestResultStatus(testStep, iIECOverall, iSafetyOverall);
                    }
                    break;
                // The overall verdict is carried in a subresult named "Overall". If it is missing,
                // the lookup gives null and the Passed copy throws, which makes Get_Values return
                // null.
                case 0x85: //Functional test, excute
                    {
                        testStep.Function = "Functional Tests";
                        testStep.Subfunction = "N/A";
                        testStep.ResultName = "Functional Tests";
                        testStep.Result = "";
                        testStep.Unit = "";
                        testStep.Limit = "";
                        testStep.LimitUnit = "";
                        // This NOT_JUDGED is only a starting value, because the Overall
                        // subresult's verdict replaces it below.
                        testStep.Passed = SftEval.NOT_JUDGED; //originaly true, but in DB must be changed
                        testStep.Result = "NA";
                    }
                    // get last result from subresults
                    SubResultModel overall =
                        testStep.Subresults.Where(o => o.Name == "Overall").FirstOrDefault();
                    testStep.Passed = overall.Passed;
                    TestStepConstants.SetPassFailStringForTestResultEval(testStep);
                    // Pass/fail strings are set on every subresult, "Overall" included, before it
                    // is removed, so the order of these steps matters.
                    foreach (var subResult in testStep.Subresults)
                    {
                        TestStepConstants.SetPassFailStringForSubresEval(subResult);
                    }
                    // remove last result from subresults
                    testStep.Subresults.Remove(overall);
                    break;
                // Polarity takes its result and verdict from the "Polarity" subresult and sets the
                // limit text to "+". The Overall and Polarity subresults are then dropped from the
                // list.
                case 0x82: //Polarity
                    testStep.Function = "Polarity";
                    testStep.Subfunction = "N/A";
                    testStep.ResultName = "Polarity Check";
                    // get last result from subresults
                    SubResultModel polarity =
                        testStep.Subresults.Where(o => o.Name == "Polarity").FirstOrDefault();
                    testStep.Result = polarity.Value;
                    testStep.Unit = polarity.Unit;
                    testStep.Passed = polarity.Passed;
                    testStep.Limit = "+";
                    // remove last result from subresults
                    SubResultModel overallSub =
                        testStep.Subresults.Where(o => o.Name == "Overall").FirstOrDefault();
                    // List.Remove returns false for an item it does not hold, including null, so a
                    // missing Overall subresult is skipped without error.
                    testStep.Subresults.Remove(overallSub);
                    testStep.Subresults.Remove(polarity);
                    SubResultModel voltageSub =
                        testStep.Subresults.Where(o => o.Name == "Voltage").FirstOrDefault();
                    if (voltageSub != null)
                    {
                        // Only the exact result text "DC (+)" adds a "+" in front of the voltage,
                        // for example "12.3" becomes "+12.3". Any other text leaves the voltage as
                        // it is.
                        if (testStep.Result == "DC (+)")
                            voltageSub.Value = "+" + voltageSub.Value;
                    }
                    break;
                // The RLO subfunction picks which resistance subresult is the main one, and the
                // TestType parameter picks the wording. A TestType value of exactly "Lightning
                // Protection Conductors" selects the lightning-protection labels.
                case 0x81: //RLO
                    {
                        testStep.Function = "RLO";
                        SubResultModel rlo;
                        bool lightning = false;
                        ParameterModel paramType =
                            testStep.Parameters.Where(o => o.Name == "TestType").FirstOrDefault();
                        if (paramType.Value == "Lightning Protection Conductors")
                            lightning = true;
                        // 0x80 is one shot, 0x81 is continuous plus, and any other subfunction
                        // code falls to the continuous minus branch.
                        if (subfunctionCode == 0x80)
                        {
                            if (lightning)
                            {
                                testStep.Subfunction = "Lightning Protection - One Shot";
                                testStep.ResultName = "Continuity of Lightning Protection Conductors (RLO)";
                            }
                            else
                            {
                                testStep.Subfunction = "One Shot";
                                testStep.ResultName = "Equipotential Bonding (RLO)";
                            }
                            rlo = testStep.Subresults.Where(o => o.Name == "Rlo").FirstOrDefault();
                        }
                        else if (subfunctionCode == 0x81)
                        {
                            if (lightning)
                            {
                                testStep.Subfunction = "Lightning Protection - Cont. +";
                                testStep.ResultName = "Continuity of Lightning Protection Conductors (RLO +)";
                            }
                            else
                            {
                                testStep.Subfunction = "Cont. +";
                                testStep.ResultName = "Equipotential Bonding (RLO +)";
                            }
                            rlo = testStep.Subresults.Where(o => o.Name == "Rlo +").FirstOrDefault();
                        }
                        else //subfunctionCode == 0x82
                        {
                            if (lightning)
                            {
                                testStep.Subfunction = "Lightning Protection - Cont. -";
                                testStep.ResultName = "Continuity of Lightning Protection Conductors (RLO -)";
                            }
                            else
                            {
                                testStep.Subfunction = "Cont. -";
                                testStep.ResultName = "Equipotential Bonding (RLO -)";
                            }
                            rlo = testStep.Subresults.Where(o => o.Name == "Rlo -").FirstOrDefault();
                        }
                        testStep.Result = rlo.Value;
                        testStep.Unit = rlo.Unit;
                        testStep.Passed = rlo.Passed;
                        // The manual limit is used unless its value is "---", and then the
                        // calculated limit is used. Both limit parameters stay in Parameters,
                        // because only the one picked is read here.
                        ParameterModel limitParam =
                            testStep.Parameters.Where(o => o.Name == "Manual Limit").FirstOrDefault();
                        if (limitParam.Value == "---")
                            limitParam =
                            testStep.Parameters.Where(o => o.Name == "Calculated Limit").FirstOrDefault();
                        testStep.Limit = limitParam.Value;
                        testStep.LimitUnit = limitParam.Unit;
                        // The test current Irlo is moved from the parameters to the subresults
                        // with no verdict of its own.
                        ParameterModel iRlo =
                            testStep.Parameters.Where(o => o.Name == "Irlo").FirstOrDefault();
                        SubResultModel iRloSubresult = new SubResultModel();
                        iRloSubresult.Name = iRlo.Name;
                        iRloSubresult.Value = iRlo.Value;
                        iRloSubresult.Passed = SftEval.NOT_JUDGED;
                        iRloSubresult.Unit = iRlo.Unit;
                        testStep.Parameters.Remove(iRlo);
                        testStep.Subresults.Add(iRloSubresult);
                        testStep.Subresults.Remove(rlo);
                        testStep.Parameters.Remove(paramType);
                    }
                    break;
                // Power takes its main subresult by subfunction. 0x80 and 0x81 also fold the
                // efficiency limit into Limit. 0x82 and 0x83 use the "Polarity" subresult to label
                // AC or DC. 0x01 uses Pac, and any other code uses Pdc.
                case 0x84: // Power  AC, DC
                    {
                        SubResultModel powerAutoResult;
                        // Starting with a new model that is in no list makes the final
                        // Parameters.Remove do nothing in the branches that never look up an
                        // efficiency limit.
                        ParameterModel powerEfficiency = new ParameterModel();
                        if (subfunctionCode == 0x80)
                        {
                            testStep.Function = "Power";
                            testStep.Subfunction = "Single-Phase Power Mode";
                            testStep.ResultName = "Power Efficiency Ratio";
                            powerAutoResult = testStep.Subresults.Where(o => o.Name == "Efficiency Factor").FirstOrDefault();
                            powerEfficiency = testStep.Parameters.Where(o => o.Name == "Efficiency Factor Limit").FirstOrDefault();
                            testStep.Limit = powerEfficiency.Value;
                            testStep.LimitUnit = powerEfficiency.Unit;
                        }
                        else if (subfunctionCode == 0x81)
                        {
                            testStep.Function = "Power";
                            testStep.Subfunction = "3-Phase Power Mode";
                            testStep.ResultName = "Power Efficiency Ratio";
                            powerAutoResult = testStep.Subresults.Where(o => o.Name == "Efficiency Factor").FirstOrDefault();
                            powerEfficiency = testStep.Parameters.Where(o => o.Name == "Efficiency Factor Limit").FirstOrDefault();
                            testStep.Limit = powerEfficiency.Value;
                            testStep.LimitUnit = powerEfficiency.Unit;
                        }
                        else if (subfunctionCode == 0x82)
                        {
                            // Only the exact text "AC" gives the AC labels. Any other polarity
                            // text, null included, is treated as DC.
                            string pol = testStep.Subresults.Where(o => o.Name == "Polarity").FirstOrDefault().Value;
                            testStep.Function = "Power";
                            testStep.Limit = "---";
                            testStep.LimitUnit = "V";
                            if (pol == "AC")
                            {
                                testStep.Subfunction = "Voltage AC";
                                testStep.ResultName = "Voltage (AC)";
                            }
                            else
                            {
                                testStep.Subfunction = "Voltage DC";
                                testStep.ResultName = "Voltage (DC)";
                            }
                            powerAutoResult = testStep.Subresults.Where(o => o.Name == "V").FirstOrDefault();
                        }
                        else if (subfunctionCode == 0x83)
                        {
                            string pol = testStep.Subresults.Where(o => o.Name == "Polarity").FirstOrDefault().Value;
                            testStep.Function = "Power";
                            testStep.Limit = "---";
                            testStep.LimitUnit = "A";
                            if (pol == "AC")
                            {
                                testStep.Subfunction = "Current AC";
                                testStep.ResultName = "Current (AC)";
                            }
                            else
                            {
                                testStep.Subfunction = "Current DC";
                                testStep.ResultName = "Current (DC)";
                            }
                            powerAutoResult = testStep.Subresults.Where(o => o.Name == "I").FirstOrDefault();
                        }
                        else if (subfunctionCode == 0x01)
                        {
                            // The Pac and Pdc branches do not assign Limit or LimitUnit, so those
                            // keep whatever the step already held.
                            testStep.Function = "Power";
                            testStep.Subfunction = "Power AC";
                            testStep.ResultName = "Power AC";
                            powerAutoResult = testStep.Subresults.Where(o => o.Name == "Pac").FirstOrDefault();
                        }
                        else //suvfunctionCode == 0x02
                        {
                            testStep.Function = "Power";
                            testStep.Subfunction = "Power DC";
                            testStep.ResultName = "Power DC";
                            powerAutoResult = testStep.Subresults.Where(o => o.Name == "Pdc").FirstOrDefault();
                        }
                        testStep.Result = powerAutoResult.Value;
                        testStep.Unit = powerAutoResult.Unit;
                        testStep.Passed = powerAutoResult.Passed;
                        // remove last result from subresults
                        testStep.Subresults.Remove(powerAutoResult);
                        // In the 0x80 and 0x81 branches this removes the efficiency limit now
                        // shown in Limit. Elsewhere it removes nothing.
                        testStep.Parameters.Remove(powerEfficiency);
                    }
                    break;
                // Each insulation branch has the same pattern. The voltage parameters become
                // NOT_JUDGED subresults, the resistance subresult gives the result and verdict,
                // and the "Limit" parameter becomes the step limit and is then removed.
                case 0x86: //Rins II
                    testStep.Function = "RINS (II)";
                    testStep.Subfunction = "N/A";
                    testStep.ResultName = "Insulation Resistance (Rins II)";
                    SubResultModel rinsII =
                        testStep.Subresults.Where(o => o.Name == "Rins(II)").FirstOrDefault();
                    ParameterModel VinsRinsII =
                        testStep.Parameters.Where(o => o.Name == "Vins").FirstOrDefault();
                    SubResultModel vins = new SubResultModel();
                    vins.Name = VinsRinsII.Name;
                    vins.Value = VinsRinsII.Value;
                    vins.Passed = SftEval.NOT_JUDGED;
                    vins.Unit = VinsRinsII.Unit;
                    testStep.Parameters.Remove(VinsRinsII);
                    testStep.Subresults.Add(vins);
                    testStep.Result = rinsII.Value;
                    testStep.Unit = rinsII.Unit;
                    testStep.Passed = rinsII.Passed;
                    ParameterModel LimitRinsII =
                        testStep.Parameters.Where(o => o.Name == "Limit").FirstOrDefault();
                    testStep.Limit = LimitRinsII.Value;
                    testStep.LimitUnit = LimitRinsII.Unit;
                    testStep.Parameters.Remove(LimitRinsII);
                    testStep.Subresults.Remove(rinsII);
                    break;
                case 0x87: // Rins one-shot + - means cont
                    testStep.Function = "RINS (I)";
                    testStep.Subfunction = "Single";
                    testStep.ResultName = "Insulation Resistance (Rins I)";
                    SubResultModel rinsIN =
                        testStep.Subresults.Where(o => o.Name == "Rins").FirstOrDefault();
                    ParameterModel VinsPRinsI =
                        testStep.Parameters.Where(o => o.Name == "Vins +").FirstOrDefault();
                    ParameterModel VinsMRinsI =
                        testStep.Parameters.Where(o => o.Name == "Vins -").FirstOrDefault();
                    SubResultModel vinsPRinsI = new SubResultModel();
                    vinsPRinsI.Name = VinsPRinsI.Name;
                    vinsPRinsI.Value = VinsPRinsI.Value;
                    vinsPRinsI.Passed = SftEval.NOT_JUDGED;
                    vinsPRinsI.Unit = VinsPRinsI.Unit;
                    testStep.Parameters.Remove(VinsPRinsI);
                    testStep.Subresults.Add(vinsPRinsI);
                    SubResultModel vinsMRinsI = new SubResultModel();
                    vinsMRinsI.Name = VinsMRinsI.Name;
                    vinsMRinsI.Value = VinsMRinsI.Value;
                    vinsMRinsI.Passed = SftEval.NOT_JUDGED;
                    vinsMRinsI.Unit = VinsMRinsI.Unit;
                    testStep.Parameters.Remove(VinsMRinsI);
                    testStep.Subresults.Add(vinsMRinsI);
                    testStep.Result = rinsIN.Value;
                    testStep.Unit = rinsIN.Unit;
                    testStep.Passed = rinsIN.Passed;
                    ParameterModel LimitRinsI =
                        testStep.Parameters.Where(o => o.Name == "Limit").FirstOrDefault();
                    testStep.Limit = LimitRinsI.Value;
                    testStep.LimitUnit = LimitRinsI.Unit;
                    testStep.Parameters.Remove(LimitRinsI);
                    testStep.Subresults.Remove(rinsIN);
                    break;
                case 0x88: //Rins continuous
                    testStep.Function = "RINS (I)";
                    testStep.Subfunction = "Cont. +";
                    testStep.ResultName = "Continuous Insulation Resistance (Rins I)";
                    SubResultModel rinsINC =
                        testStep.Subresults.Where(o => o.Name == "Rins Continuous").FirstOrDefault();
                    ParameterModel VinsRinsINC =
                        testStep.Parameters.Where(o => o.Name == "Vins").FirstOrDefault();
                    SubResultModel vinsInc = new SubResultModel();
                    vinsInc.Name = VinsRinsINC.Name;
                    vinsInc.Value = VinsRinsINC.Value;
                    vinsInc.Passed = SftEval.NOT_JUDGED;
                    vinsInc.Unit = VinsRinsINC.Unit;
                    testStep.Parameters.Remove(VinsRinsINC);
                    testStep.Subresults.Add(vinsInc);
                    testStep.Result = rinsINC.Value;
                    testStep.Unit = rinsINC.Unit;
                    testStep.Passed = rinsINC.Passed;
                    ParameterModel LimitRinsINC =
                        testStep.Parameters.Where(o => o.Name == "Limit").FirstOrDefault();
                    testStep.Limit = LimitRinsINC.Value;
                    testStep.LimitUnit = LimitRinsINC.Unit;
                    testStep.Parameters.Remove(LimitRinsINC);
                    testStep.Subresults.Remove(rinsINC);
                    break;
                case 0x89: //Wet Insulation
                    if (subfunctionCode == 0x80) //Rins II
                    {
                        testStep.Function = "Wet Insulation";
                        testStep.Subfunction = "RINS (II)";
                        testStep.ResultName = "Wet Insulation Resistance (Rins II)";
                        SubResultModel wRinsII =
                            testStep.Subresults.Where(o => o.Name == "Rins(II)").FirstOrDefault();
                        ParameterModel wVinsRinsII =
                            testStep.Parameters.Where(o => o.Name == "Vins").FirstOrDefault();
                        SubResultModel wVinsRsII = new SubResultModel();
                        wVinsRsII.Name = wVinsRinsII.Name;
                        wVinsRsII.Value = wVinsRinsII.Value;
                        wVinsRsII.Passed = SftEval.NOT_JUDGED;
                        wVinsRsII.Unit = wVinsRinsII.Unit;
                        testStep.Parameters.Remove(wVinsRinsII);
                        testStep.Subresults.Add(wVinsRsII);
                        testStep.Result = wRinsII.Value;
                        testStep.Unit = wRinsII.Unit;
                        testStep.Passed = wRinsII.Passed;
                        ParameterModel wLimitRinsII =
                            testStep.Parameters.Where(o => o.Name == "Limit").FirstOrDefault();
                        testStep.Limit = wLimitRinsII.Value;
                        testStep.LimitUnit = wLimitRinsII.Unit;
                        testStep.Parameters.Remove(wLimitRinsII);
                        testStep.Subresults.Remove(wRinsII);
                    }
                    else //Rins I
                    {
                        testStep.Function = "Wet Insulation";
                        testStep.Subfunction = "RINS (I)";
                        testStep.ResultName = "Wet Insulation Resistance (Rins I)";
                        SubResultModel wRinsIN =
                            testStep.Subresults.Where(o => o.Name == "Rins").FirstOrDefault();
                        ParameterModel wVinsPRinsI =
                            testStep.Parameters.Where(o => o.Name == "Vins +").FirstOrDefault();
                        ParameterModel wVinsMRinsI =
                            testStep.Parameters.Where(o => o.Name == "Vins -").FirstOrDefault();
                        SubResultModel wVinsPRinsIN = new SubResultModel();
                        wVinsPRinsIN.Name = wVinsPRinsI.Name;
                        wVinsPRinsIN.Value = wVinsPRinsI.Value;
                        wVinsPRinsIN.Passed = SftEval.NOT_JUDGED;
                        wVinsPRinsIN.Unit = wVinsPRinsI.Unit;
                        testStep.Parameters.Remove(wVinsPRinsI);
                        testStep.Subresults.Add(wVinsPRinsIN);
                        SubResultModel wVinsMRinsIN = new SubResultModel();
                        wVinsMRinsIN.Name = wVinsMRinsI.Name;
                        wVinsMRinsIN.Value = wVinsMRinsI.Value;
                        wVinsMRinsIN.Passed = SftEval.NOT_JUDGED;
                        wVinsMRinsIN.Unit = wVinsMRinsI.Unit;
                        testStep.Parameters.Remove(wVinsMRinsI);
                        testStep.Subresults.Add(wVinsMRinsIN);
                        testStep.Result = wRinsIN.Value;
                        testStep.Unit = wRinsIN.Unit;
                        testStep.Passed = wRinsIN.Passed;
                        ParameterModel wLimitRinsI =
                            testStep.Parameters.Where(o => o.Name == "Limit").FirstOrDefault();
                        testStep.Limit = wLimitRinsI.Value;
                        testStep.LimitUnit = wLimitRinsI.Unit;
                        testStep.Parameters.Remove(wLimitRinsI);
                        testStep.Subresults.Remove(wRinsIN);
                    }
                    break;
                // All three diode subfunctions take "Vd" as the main result and only differ in
                // labels. Any code other than 0x80 or 0x81 gets the continuous labels.
                case 0x8B: //Diode
                    {
                        SubResultModel diodeResult;
                        if (subfunctionCode == 0x81)
                        {
                            testStep.Function = "Diode";
                            testStep.Subfunction = "Blocking";
                            testStep.ResultName = "Blocking Diode";
                            diodeResult = testStep.Subresults.Where(o => o.Name == "Vd").FirstOrDefault();
                        }
                        else if (subfunctionCode == 0x80)
                        {
                            testStep.Function = "Diode";
                            testStep.Subfunction = "Bypass";
                            testStep.ResultName = "Bypass Diode";
                            diodeResult = testStep.Subresults.Where(o => o.Name == "Vd").FirstOrDefault();
                        }
                        else //subfunctionCode == 0x82
                        {
                            testStep.Function = "Diode";
                            testStep.Subfunction = "Diode";
                            testStep.ResultName = "Continuous Diode";
                            diodeResult = testStep.Subresults.Where(o => o.Name == "Vd").FirstOrDefault();
                        }
                        // The diode current "Id" becomes a NOT_JUDGED subresult, and the MIN and
                        // MAX limits become one range string.
                        ParameterModel idMinLimit =
                            testStep.Parameters.Where(o => o.Name == "MIN Limit").FirstOrDefault();
                        ParameterModel idMaxLimit =
                            testStep.Parameters.Where(o => o.Name == "MAX Limit").FirstOrDefault();
                        ParameterModel idResultParam =
                            testStep.Parameters.Where(o => o.Name == "Id").FirstOrDefault();
                        SubResultModel idRes = new SubResultModel();
                        idRes.Name = idResultParam.Name;
                        idRes.Value = idResultParam.Value;
                        idRes.Passed = SftEval.NOT_JUDGED;
                        idRes.Unit = idResultParam.Unit;
                        testStep.Parameters.Remove(idResultParam);
                        testStep.Subresults.Add(idRes);
                        testStep.Result = diodeResult.Value;
                        testStep.Unit = diodeResult.Unit;
                        testStep.Passed = diodeResult.Passed;
                        // Example: MIN "0.30" and MAX "0.70" give the limit "0.30...0.70". The
                        // unit comes from the MIN limit only.
                        testStep.Limit = idMinLimit.Value + "..." + idMaxLimit.Value;
                        testStep.LimitUnit = idMinLimit.Unit;
                        testStep.Parameters.Remove(idMinLimit);
                        testStep.Parameters.Remove(idMaxLimit);
                        testStep.Subresults.Remove(diodeResult);
                    }
                    break;
                // SPD folds its MIN and MAX limits into a range string the same way as the diode
                // branch, but leaves LimitUnit unassigned.
                case 0x8C: //SPD
                    {
                        SubResultModel spdResult;
                        ParameterModel spdMinLimit = new ParameterModel();
                        ParameterModel spdMaxLimit = new ParameterModel();
                        testStep.Function = "SPD";
                        testStep.Subfunction = "N/A";
                        testStep.ResultName = "Surge Protection Device (SPD)";
                        spdResult = testStep.Subresults.Where(o => o.Name == "Vspd").FirstOrDefault();
                        spdMinLimit = testStep.Parameters.Where(o => o.Name == "MIN Limit").FirstOrDefault();
                        spdMaxLimit = testStep.Parameters.Where(o => o.Name == "MAX Limit").FirstOrDefault();
                        testStep.Result = spdResult.Value;
                        testStep.Unit = spdResult.Unit;
                        testStep.Passed = spdResult.Passed;
                        testStep.Limit = spdMinLimit.Value + "..." + spdMaxLimit.Value;
                        testStep.Parameters.Remove(spdMinLimit);
                        testStep.Parameters.Remove(spdMaxLimit);
                        testStep.Subresults.Remove(spdResult);
                    }
                    break;
                // VOC/ISC handles subfunctions 0x01 (Voc), 0x02 (Isc), 0x03 (irradiance), 0x04
                // (temperature) and 0x05 (operating current). Any other subfunction leaves the
                // step exactly as Get_Values built it.
                case 0x83: //VOC/ISC
                    {
                        if (subfunctionCode == 0x01)
                        {
                            testStep.Function = "VOC/ISC";
                            testStep.Subfunction = "Voc";
                            testStep.ResultName = "Open Circuit Voltage (Voc)";
                            SubResultModel vocResult = testStep.Subresults.Where(
                                o => o.Name == "VOC").FirstOrDefault();
                            ParameterModel Irradiation = testStep.Parameters.Where(
                                o => o.Name == "Solar Irradiance").FirstOrDefault();
                            ParameterModel Temperature = testStep.Parameters.Where(
                                o => o.Name == "Temperature").FirstOrDefault();
                            testStep.Result = vocResult.Value;
                            testStep.Unit = vocResult.Unit;
                            testStep.Passed = vocResult.Passed;
                            ParameterModel vocLimit = testStep.Parameters.Where(
                                o => o.Name == "VocLimit").FirstOrDefault();
                            // A limit sent with the record is used when present. Otherwise
                            // TestStepConstants computes one from the step, and the result's unit
                            // is used as the limit unit.
                            if (vocLimit != null)
                            {
                                testStep.Limit = vocLimit.Value;
                                testStep.LimitUnit = vocLimit.Unit;
                                testStep.Parameters.Remove(vocLimit);
                            }
                            else
                            {
                                testStep.Limit = TestStepConstants.GetVocLimit(testStep);
                                testStep.LimitUnit = vocResult.Unit;
                            }
                            // For a step the instrument did not judge, the limit is computed again
                            // even if VocLimit was supplied. The step then passes when the result
                            // is at least the limit. LimitUnit is not changed here.
                            if ((testStep.Passed == SftEval.NOT_JUDGED) && RECALCULATE_LIMIT)
                            {
                                testStep.Limit = TestStepConstants.GetVocLimit(testStep);
                                try
                                {
                                    // Example: Result "41.2" and Limit ">40.0" give 41.2 >= 40.0,
                                    // so PASS. Convert.ToDecimal uses the current culture's
                                    // decimal separator, and a parse failure leaves the verdict at
                                    // NOT_JUDGED through the empty catch.
                                    decimal result = Convert.ToDecimal(testStep.Result);
                                    decimal limit = Convert.ToDecimal(testStep.Limit.Replace(">", ""));
                                    if (result >= limit)
                                        testStep.Passed = SftEval.PASS;
                                    else
                                        testStep.Passed = SftEval.FAIL;
                                }
                                catch { }

                            }
                            // Irradiance and temperature are measured alongside Voc but are
                            // dropped from this step's parameters. They appear as steps of their
                            // own under subfunctions 0x03 and 0x04.
                            testStep.Parameters.Remove(Irradiation);
                            testStep.Parameters.Remove(Temperature);
                            testStep.Subresults.Remove(vocResult);
                        }
                        else if (subfunctionCode == 0x02)
                        {
                            testStep.Function = "VOC/ISC";
                            testStep.Subfunction = "Isc";
                            testStep.ResultName = "Short-Circuit Current (Isc)";
                            SubResultModel iscResult = testStep.Subresults.Where(
                                o => o.Name == "ISC").FirstOrDefault();
                            ParameterModel Irradiation = testStep.Parameters.Where(
                                o => o.Name == "Solar Irradiance").FirstOrDefault();
                            ParameterModel Temperature = testStep.Parameters.Where(
                                o => o.Name == "Temperature").FirstOrDefault();
                            testStep.Result = iscResult.Value;
                            testStep.Unit = iscResult.Unit;
                            testStep.Passed = iscResult.Passed;
                            // Same flow as Voc: a supplied IscLimit is used first, and otherwise
                            // TestStepConstants computes the limit.
                            ParameterModel iscLimit = testStep.Parameters.Where(
                                o => o.Name == "IscLimit").FirstOrDefault();
                            if (iscLimit != null)
                            {
                                testStep.Limit = iscLimit.Value;
                                testStep.LimitUnit = iscLimit.Unit;
                                testStep.Parameters.Remove(iscLimit);
                            }
                            else
                            {
                                testStep.Limit = TestStepConstants.GetIscLimit(testStep);
                                testStep.LimitUnit = iscResult.Unit;
                            }
                            // The recalculated Isc limit also has ">" stripped before the result
                            // is compared with it, so a pass needs result >= limit.
                            if ((testStep.Passed == SftEval.NOT_JUDGED) && RECALCULATE_LIMIT)
                            {
                                testStep.Limit = TestStepConstants.GetIscLimit(testStep);
                                try
                                {
                                    decimal result = Convert.ToDecimal(testStep.Result);
                                    decimal limit = Convert.ToDecimal(testStep.Limit.Replace(">", ""));
                                    if (result >= limit)
                                        testStep.Passed = SftEval.PASS;
                                    else
                                        testStep.Passed = SftEval.FAIL;
                                }
                                catch { }

                            }
                            testStep.Parameters.Remove(Irradiation);
                            testStep.Parameters.Remove(Temperature);
                            testStep.Subresults.Remove(iscResult);
                        }
                        else if (subfunctionCode == 0x03)
                        {
                            // Irradiance has no limit and no verdict, and its value is taken from
                            // the "Solar Irradiance" parameter rather than from a subresult.
                            testStep.Function = "VOC/ISC";
                            testStep.Subfunction = "Irradiation";
                            testStep.ResultName = "Actual Irradiation";
                            ParameterModel Irradiation = testStep.Parameters.Where(
                                o => o.Name == "Solar Irradiance").FirstOrDefault();
                            testStep.Result = Irradiation.Value;
                            testStep.Unit = Irradiation.Unit;
                            testStep.Passed = SftEval.NOT_JUDGED;
                            testStep.Limit = "";
                            testStep.Parameters.Remove(Irradiation);
                        }
                        else if (subfunctionCode == 0x04)
                        {
                            // Cell temperature is handled like irradiance but reads the
                            // "Temperature" parameter.
                            testStep.Function = "VOC/ISC";
                            testStep.Subfunction = "Temperature";
                            testStep.ResultName = "Cell Temperature";
                            ParameterModel Temperature = testStep.Parameters.Where(
                                o => o.Name == "Temperature").FirstOrDefault();
                            testStep.Result = Temperature.Value;
                            testStep.Unit = Temperature.Unit;
                            testStep.Passed = SftEval.NOT_JUDGED;
                            testStep.Limit = "";
                            testStep.Parameters.Remove(Temperature);
                        }
                        else if (subfunctionCode == 0x05)
                        {
                            // Operating current uses the Voc/Isc pattern with an IopLimit
                            // parameter or a computed limit.
                            testStep.Function = "VOC/ISC";
                            testStep.Subfunction = "Ioper";
                            testStep.ResultName = "Operational Current (I)";
                            SubResultModel iopResult = testStep.Subresults.Where(
                                o => o.Name == "Ioper").FirstOrDefault();
                            ParameterModel Irradiation = testStep.Parameters.Where(
                                o => o.Name == "Solar Irradiance").FirstOrDefault();
                            ParameterModel Temperature = testStep.Parameters.Where(
                                o => o.Name == "Temperature").FirstOrDefault();
                            testStep.Result = iopResult.Value;
                            testStep.Unit = iopResult.Unit;
                            testStep.Passed = iopResult.Passed;
                            ParameterModel iopLimit = testStep.Parameters.Where(
                                o => o.Name == "IopLimit").FirstOrDefault();
                            if (iopLimit != null)
                            {
                                testStep.Limit = iopLimit.Value;
                                testStep.LimitUnit = iopLimit.Unit;
                                testStep.Parameters.Remove(iopLimit);
                            }
                            else
                            {
                                testStep.Limit = TestStepConstants.GetIopLimit(testStep);
                                testStep.LimitUnit = iopResult.Unit;
                            }
                            // The verdict rule is the same as for Voc and Isc: PASS when result >=
                            // limit with ">" removed, FAIL otherwise, and no change if either
                            // number fails to parse.
                            if ((testStep.Passed == SftEval.NOT_JUDGED) && RECALCULATE_LIMIT)
                            {
                                testStep.Limit = TestStepConstants.GetIopLimit(testStep);
                                try
                                {
                                    decimal result = Convert.ToDecimal(testStep.Result);
                                    decimal limit = Convert.ToDecimal(testStep.Limit.Replace(">", ""));
                                    if (result >= limit)
                                        testStep.Passed = SftEval.PASS;
                                    else
                                        testStep.Passed = SftEval.FAIL;
                                }
                                catch { }

                            }
                            testStep.Parameters.Remove(Irradiation);
                            testStep.Parameters.Remove(Temperature);
                            testStep.Subresults.Remove(iopResult);
                        }
                    }
                    break;
                // The I-V curve has no single result value. Its verdict comes from an "Overall"
                // subresult when one exists, and otherwise from the other subresults.
                case 0x8A: //IV Curve
                    testStep.Function = "I-V Curve";
                    testStep.Subfunction = "N/A";
                    testStep.ResultName = "I-V Curve";
                    testStep.Result = "";
                    testStep.Unit = "";
                    testStep.Limit = "";
                    testStep.LimitUnit = "";
                    // get last result from subresults
                    SubResultModel ivResult =
                        testStep.Subresults.Where(o => o.Name == "Overall").FirstOrDefault();
                    // When it exists, the Overall subresult decides the verdict and is then
                    // removed from the list.
                    if (ivResult != null)
                    {
                        testStep.Passed = ivResult.Passed;
                        // remove last result from subresults
                        testStep.Subresults.Remove(ivResult);
                    }
                    else
                    {
                        // Without Overall, any FAIL wins at once, then any PASS, else NOT_JUDGED.
                        // Example: verdicts [NOT_JUDGED, PASS, FAIL] give FAIL, and [PASS,
                        // NOT_JUDGED] give PASS.
                        testStep.Passed =SftEval.NOT_JUDGED;
                        foreach (SubResultModel subres in testStep.Subresults)
                        {
                            if (subres.Passed == SftEval.FAIL)
                            { 
                                testStep.Passed = SftEval.FAIL; break; 
                            }
                            if (subres.Passed == SftEval.PASS)
                            { 
                                testStep.Passed = SftEval.PASS;
                            }
                        }
                    }
                    // Only a curve still NOT_JUDGED after both routes is handed to the
                    // recalculation.
                    if ((testStep.Passed == SftEval.NOT_JUDGED) && RECALCULATE_LIMIT)
                    {
                        TestStepConstants.RecalculateIVCurve(testStep);
                    }
                    // The pass/fail string is set after any recalculation, so it matches the final
                    // verdict.
                    TestStepConstants.SetPassFailStringForTestResultEval(testStep);
                    break;
                // Auto Test maps subfunctions 0x80 to 0x87 onto sequences #S01 to #S08. Any other
                // subfunction leaves Subfunction and ResultName unassigned.
                case 0x64:
                    testStep.Function = "Auto Test";
                    switch (subfunctionCode)
                    {
                        case 0x80:
                            testStep.Subfunction = "Auto #S01";
                            testStep.ResultName = "Auto Test Sequence (#S01)";
                            break;
                        case 0x81:
                            testStep.Subfunction = "Auto #S02";
                            testStep.ResultName = "Auto Test Sequence (#S02)";
                            break;
                        case 0x82:
                            testStep.Subfunction = "Auto #S03";
                            testStep.ResultName = "Auto Test Sequence (#S03)";
                            break;
                        case 0x83:
                            testStep.Subfunction = "Auto #S04";
                            testStep.ResultName = "Auto Test Sequence (#S04)";
                            break;
                        case 0x84:
                            testStep.Subfunction = "Auto #S05";
                            testStep.ResultName = "Auto Test Sequence (#S05)";
                            break;
                        case 0x85:
                            testStep.Subfunction = "Auto #S06";
                            testStep.ResultName = "Auto Test Sequence (#S06)";
                            break;
                        case 0x86:
                            testStep.Subfunction = "Auto #S07";
                            testStep.ResultName = "Auto Test Sequence (#S07)";
                            break;
                        case 0x87:
                            testStep.Subfunction = "Auto #S08";
                            testStep.ResultName = "Auto Test Sequence (#S08)";
                            break;
                    }
                    testStep.Result = "";
                    testStep.Unit = "";
                    testStep.Limit = "";
                    testStep.LimitUnit = "";
                    // get last result from subresults
                    SubResultModel autoResult =
                        testStep.Subresults.Where(o => o.Name == "Overall").FirstOrDefault();
                    // The verdict comes from the "Overall" subresult, which must exist. It is read
                    // before being removed from the list.
                    testStep.Passed = autoResult.Passed;
                    TestStepConstants.SetPassFailStringForTestResultEval(testStep);
                    // remove last result from subresults
                    testStep.Subresults.Remove(autoResult);
                    break;
                // 0x8D, the other auto-test function code, and every unlisted code leave the step
                // exactly as Get_Values assembled it.
                case 0x8d:
                    break;
                default: // DNU
                    break;
            }
            // The same instance that was passed in is changed in place and also returned.
            return testStep; 
        }
    }
}
