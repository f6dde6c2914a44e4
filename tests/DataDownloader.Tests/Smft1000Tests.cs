/*
 * Checks Smft1000JsonConverter on SMFT-1000 memory images built in the test, plus one
 * nominal-curve helper. RecordFile reads the record layout embedded in the IxveTec assembly and
 * writes each field at the position that layout gives, encoded as that field's type is decoded. A
 * test therefore names fields rather than byte offsets. Records are filled by index: the header
 * first, then fields looked up in the group for its function and subfunction codes. Convert saves
 * the image as records.bin, converts it to records.json under the invariant culture, and parses
 * that for the asserts.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DataDownloader.Services.FileConversion;
using IxveTec.Smft1000.Models.MVVM_Models.SOLAR.Measurements;
using IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V;

namespace DataDownloader.Tests;

public sealed class Smft1000Tests : IDisposable
{
    /// <summary>
    /// Function codes written into record headers; they also select the layout group whose rows a
    /// field is looked up in.
    /// </summary>
    private const int Rlo = 0x81, VocIsc = 0x83, Visual = 0x80;
    /// <summary>
    /// Evaluation codes that Eval packs into an eval row's bits.
    /// </summary>
    private const byte Pass = 1, Fail = 2, NotJudged = 3;

    private readonly string _folder = Directory.CreateTempSubdirectory("smft-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Converts_records_and_pv_modules_to_json()
    {
        // With two records, the image ends right after the second record.
        var file = new RecordFile(protocolVersion: 12, recordCount: 2);
        file.Header(0, Rlo, 0x80, recordNumber: 1);
        file.Byte(0, Rlo, 0x80, "TestType", 0x80);
        file.Float(0, Rlo, 0x80, "Calculated Limit", 1.00m);
        file.Float(0, Rlo, 0x80, "Irlo", 0.210m);
        file.Float(0, Rlo, 0x80, "Rlo", 0.25m);
        // Rlo is judged a pass; Irlo has no eval written and is expected as a NOT_JUDGED
        // subresult.
        file.Eval(0, Rlo, 0x80, "Rlo", Pass);

        // Not judged by the instrument: the Voc and Isc limits are derived from the record's
        // irradiance and temperature, which the layout carries as parameters.
        file.Header(1, VocIsc, 0x80, recordNumber: 2);
        file.Float(1, VocIsc, 0x80, "Solar Irradiance", 800m);
        file.Temperature(1, VocIsc, 0x80, "Temperature", 450);
        file.Float(1, VocIsc, 0x80, "Voc", 40.00m);
        file.Float(1, VocIsc, 0x80, "VOC Temp Coefficient", -0.30m);
        file.Count(1, VocIsc, 0x80, "Number of Modules in String", 20);
        file.Float(1, VocIsc, 0x80, "Isc", 9.00m);
        file.Float(1, VocIsc, 0x80, "ISC Temp Coefficient", 0.05m);
        file.Count(1, VocIsc, 0x80, "Number of Strings in Parallel", 2);
        // "VOC" here is the measured result, while "Voc" above is the module parameter. Field
        // compares names exactly, so these are separate rows.
        file.Float(1, VocIsc, 0x80, "VOC", 730.0m);
        file.Eval(1, VocIsc, 0x80, "VOC", NotJudged);
        file.Float(1, VocIsc, 0x80, "ISC", 12.50m);
        file.Eval(1, VocIsc, 0x80, "ISC", NotJudged);
        // Only slot 0 is written; slot 1 stays zero bytes and is expected as N/A.
        file.PvModule(0);

        JsonNode json = Convert(file);

        JsonNode rlo = json["Records"]![0]!;
        Assert.Equal(1, (int)rlo["RecordNumber"]!);
        // Date bytes are day, month and two-digit year, giving 31.12.2024; time bytes run seconds,
        // minutes, hours, so 30, 45, 13 gives 13:45:30.
        Assert.Equal("31.12.2024", (string?)rlo["Date"]);
        Assert.Equal("13:45:30", (string?)rlo["Time"]);
        Assert.Equal("7", (string?)rlo["InverterCode"]);
        // The board is written as 0x8000, a value of 0, which shows as N/A; the inverter's 0x8007
        // shows as 7.
        Assert.Equal("N/A", (string?)rlo["DistributionBoardCode"]);
        Assert.Equal("RLO-One Shot", (string?)rlo["GroupMark"]);
        JsonNode rloStep = rlo["TestStepGroup"]![0]!;
        Assert.Equal("Equipotential Bonding (RLO)", (string?)rloStep["ResultName"]);
        Assert.Equal(("0.25", "Ω", "PASS"), ((string?)rloStep["Result"], (string?)rloStep["Unit"], (string?)rloStep["Passed"]));
        Assert.Equal(("1.00", "Ω"), ((string?)rloStep["Limit"], (string?)rloStep["LimitUnit"]));
        JsonNode irlo = rloStep["Subresults"]![0]!;
        Assert.Equal(("Irlo", "0.210", "A", "NOT_JUDGED"), ((string?)irlo["Name"], (string?)irlo["Value"], (string?)irlo["Unit"], (string?)irlo["Passed"]));

        JsonNode vocIsc = json["Records"]![1]!;
        Assert.Equal("VOC/ISC-Voc/Isc", (string?)vocIsc["GroupMark"]);
        JsonArray steps = vocIsc["TestStepGroup"]!.AsArray();
        Assert.Equal(["Voc", "Isc", "Irradiation", "Temperature"], steps.Select(s => (string?)s!["Subfunction"]));
        // Both verdicts were left not judged, so the converter judges them against limits derived
        // from the parameters: 730.0 against >717 passes, and 12.50 against >13.8 fails.
        Assert.Equal(("730.0", ">717", "PASS"), ((string?)steps[0]!["Result"], (string?)steps[0]!["Limit"], (string?)steps[0]!["Passed"]));
        Assert.Equal(("12.50", ">13.8", "FAIL"), ((string?)steps[1]!["Result"], (string?)steps[1]!["Limit"], (string?)steps[1]!["Passed"]));
        Assert.Equal(("800", "W/m²"), ((string?)steps[2]!["Result"], (string?)steps[2]!["Unit"]));
        // 450 tenths of a degree is written and read back as 45.0.
        Assert.Equal(("45.0", "°C"), ((string?)steps[3]!["Result"], (string?)steps[3]!["Unit"]));

        JsonNode module = json["PvModules"]![0]!;
        Assert.Equal(("VALID", "Sunfield", "SF-400"), ((string?)module["Valid"], (string?)module["Manufacturer"], (string?)module["Model"]));
        Assert.Equal(17, (int)module["DataBaseID"]!);
        Assert.Equal(("40.00", "V"), ((string?)module["Voc"]!["Value"], (string?)module["Voc"]!["Unit"]));
        Assert.Equal(("VOC Temp Coefficient", "-0.30"), ((string?)module["beta"]!["Name"], (string?)module["beta"]!["Value"]));
        Assert.Equal("N/A", (string?)json["PvModules"]![1]!["Valid"]);
    }

    [Fact]
    public void Protocol_10_visual_inspection_fails_on_a_failed_safety_point()
    {
        // Version 10 keeps 44 IEC points, so both overall verdicts sit one place later than from
        // version 11 on; the step must be judged on those.
        var file = new RecordFile(protocolVersion: 10, recordCount: 1);
        file.Header(0, Visual, -1, recordNumber: 1);
        for (int point = 0; point < 64; point++)
            file.Eval(0, Visual, -1, "Eval" + point, point == 50 ? Fail : Pass);

        JsonNode step = Convert(file)["Records"]![0]!["TestStepGroup"]![0]!;

        Assert.Equal(("FAIL", "Fail"), ((string?)step["Passed"], (string?)step["Result"]));
        Assert.Equal("44/44", (string?)step["Subresults"]![64]!["Value"]);
    }

    [Fact]
    public void Rejects_a_newer_protocol_and_a_missing_file()
    {
        // Version 13 is one above the V12 layout. With zero records, the image reaches only to the
        // first record's address.
        string source = new RecordFile(protocolVersion: 13, recordCount: 0).Save(_folder);
        var converter = new Smft1000JsonConverter();

        var newer = Assert.Throws<FileConversionException>(() => converter.Convert(source, Path.Combine(_folder, "out.json")));
        Assert.StartsWith("This file was produced by a newer SMFT-1000", newer.Message);
        // The converter wraps the protocol exception and keeps it as the inner exception.
        Assert.IsType<UnsupportedSmftProtocolException>(newer.InnerException);

        string missing = Path.Combine(_folder, "missing.bin");
        var notFound = Assert.Throws<FileConversionException>(() => converter.Convert(missing, Path.Combine(_folder, "out.json")));
        Assert.EndsWith(missing, notFound.Message);
    }

    [Fact]
    public void The_nominal_curve_of_a_result_without_its_maximum_power_point_is_empty()
    {
        var result = new TestResultModel();
        result.Parameters.AddRange(
        [
            new ParameterModel { Name = TestStepConstants.PM_DefaultNameNumberOfModulesInString, Value = "20" },
            new ParameterModel { Name = TestStepConstants.PM_DefaultNameNumberOfStringsInParallel, Value = "2" },
            new ParameterModel { Name = TestStepConstants.PM_DefaultNameVOC, Value = "40" },
            new ParameterModel { Name = TestStepConstants.PM_DefaultNameISC, Value = "9" },
        ]);

        // Number of modules, strings, Voc and Isc are given but no maximum power point parameters,
        // and the helper returns no points.
        Assert.Empty(TestStepConstants.CreateNomIVCurvePoints(result, "1"));
    }

    private JsonNode Convert(RecordFile file)
    {
        string destination = Path.Combine(_folder, "records.json");
        // The codecs format decimals in the current culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Save writes records.bin in the same folder each time, overwriting any earlier image.
        new Smft1000JsonConverter().Convert(file.Save(_folder), destination);
        return JsonNode.Parse(File.ReadAllText(destination))!;
    }

    /// <summary>
    /// An SMFT-1000 memory image written from the record layout that IxveTec embeds: every field
    /// goes where the layout puts it, encoded the way its type is decoded.
    /// </summary>
    private sealed class RecordFile
    {
        /// <summary>
        /// Parsed record layout; every address, offset and field position comes from it.
        /// </summary>
        private readonly JsonNode _layout;
        /// <summary>
        /// Memory image, sized once in the constructor; all writes go into it.
        /// </summary>
        private readonly byte[] _image;

        public RecordFile(int protocolVersion, int recordCount)
        {
            using Stream stream = typeof(Solar1000VParse).Assembly.GetManifestResourceStream(
                "IxveTec.Smft1000.SerialCom.SynoBex.Solar1000V.SFT_RecordFormat_V12.json")!;
            _layout = JsonNode.Parse(stream)!;
            // The image spans from address 0 to the end of the last record: firstAddress plus
            // recordCount times recordOffset bytes.
            _image = new byte[Address("firstAddress") + recordCount * (int)_layout["recordOffset"]!];
            _image[Address("protocolVersion_address")] = (byte)protocolVersion;
            // The record count is written as 16 bits at totalRecNumAddress; BitConverter uses the
            // machine's byte order.
            BitConverter.TryWriteBytes(_image.AsSpan(Address("totalRecNumAddress")), (ushort)recordCount);
        }

        public string Save(string folder)
        {
            string path = Path.Combine(folder, "records.bin");
            File.WriteAllBytes(path, _image);
            return path;
        }

        /// <summary>Record number, 31.12.2024 13:45:30, inverter 7, distribution board 0 (not set), function and subfunction.</summary>
        public void Header(int record, int function, int subfunction, int recordNumber)
        {
            Span<byte> data = Record(record);
            JsonArray rows = _layout["header"]!["rows"]!.AsArray();
            // At looks up a header row's byte position by its name.
            int At(string name) => (int)rows.First(r => (string?)r!["name"] == name)!["position"]!;
            // Bit 15 is set and the value sits in the low bits, so record number 2 is written as
            // 0x8002.
            BitConverter.TryWriteBytes(data[At("Record number")..], (ushort)(0x8000 | recordNumber));
            new byte[] { 31, 12, 24 }.CopyTo(data[At("Date")..]);
            new byte[] { 30, 45, 13 }.CopyTo(data[At("Time")..]);
            BitConverter.TryWriteBytes(data[At("Inverter")..], (ushort)0x8007);
            BitConverter.TryWriteBytes(data[At("Distribution Board")..], (ushort)0x8000);
            data[At("Function")] = (byte)function;
            data[At("Subfunction")] = (byte)subfunction;
        }

        public void Byte(int record, int function, int subfunction, string name, byte value) =>
            Record(record)[Position(Field(function, subfunction, name))] = value;

        /// <summary>
        /// Counts carry the same bit 15 marker: 20 modules is written as 0x8014.
        /// </summary>
        public void Count(int record, int function, int subfunction, string name, int value) =>
            BitConverter.TryWriteBytes(Record(record)[Position(Field(function, subfunction, name))..], (ushort)(0x8000 | value));

        /// <summary>A whole number of tenths of a degree Celsius.</summary>
        public void Temperature(int record, int function, int subfunction, string name, int tenths) =>
            BitConverter.TryWriteBytes(Record(record)[Position(Field(function, subfunction, name))..], (ushort)(tenths | 0xA000));

        /// <summary>The value's own decimal places are the field's decimals: 0.210m is written as 210 with 3 decimals.</summary>
        public void Float(int record, int function, int subfunction, string name, decimal value) =>
            WriteFloat(Record(record), Field(function, subfunction, name), value);

        public void Eval(int record, int function, int subfunction, string name, byte code)
        {
            int number = (int)Field(function, subfunction, name)["number"]!;
            JsonNode eval = Rows(function, subfunction, "eval").First(r => (int)r["number"]! == number);
            // The code is shifted to the bit offset given in the eval row's min and ORed in, so
            // several evals can share one byte; code 2 with min 4 adds 0x20.
            Record(record)[Position(eval)] |= (byte)(code << int.Parse((string)eval["min"]!));
        }

        /// <summary>A valid module "Sunfield SF-400", database entry 17, Voc 40.00 V, beta -0.30 %/°C.</summary>
        public void PvModule(int slot)
        {
            // PV module slots lie at pvModules_address plus slot times pvModules_offset.
            Span<byte> data = _image.AsSpan(Address("pvModules_address") + slot * (int)_layout["pvModules_offset"]!);
            JsonArray rows = _layout["pv_data"]!["rows"]!.AsArray();
            JsonNode Row(string name) => rows.First(r => (string?)r!["name"] == name)!;
            data[Position(Row("Valid"))] = 0x80;
            Encoding.ASCII.GetBytes("Sunfield").CopyTo(data[Position(Row("Manufacturer"))..]);
            Encoding.ASCII.GetBytes("SF-400").CopyTo(data[Position(Row("Model"))..]);
            BitConverter.TryWriteBytes(data[Position(Row("DataBaseID"))..], (ushort)(0x8000 | 17));
            WriteFloat(data, Row("Voc"), 40.00m);
            WriteFloat(data, Row("beta"), -0.30m);
        }

        private static void WriteFloat(Span<byte> data, JsonNode row, decimal value)
        {
            // The mantissa is the absolute value scaled by its own decimal places: 0.210m has
            // scale 3 and gives 210; -0.30m has scale 2 and gives 30.
            uint mantissa = (uint)(Math.Abs(value) * (decimal)Math.Pow(10, value.Scale));
            // Bit 31 is set, the scale starts at bit 17, the mantissa sits in the low bits, and
            // bit 30 marks a negative value. For example, 0.210m becomes 0x80000000 | 3 << 17 |
            // 210 = 0x800600D2.
            uint word = 0x80000000 | (uint)value.Scale << 17 | mantissa | (value < 0 ? 0x40000000u : 0);
            BitConverter.TryWriteBytes(data[Position(row)..], word);
        }

        /// <summary>
        /// Each record is a slice of recordOffset bytes, so a position outside the record throws
        /// instead of spilling into the next one.
        /// </summary>
        private Span<byte> Record(int record) =>
            _image.AsSpan(Address("firstAddress") + record * (int)_layout["recordOffset"]!, (int)_layout["recordOffset"]!);

        /// <summary>
        /// Parameters are searched before results, and the first row with the exact name wins.
        /// </summary>
        private JsonNode Field(int function, int subfunction, string name) =>
            Rows(function, subfunction, "parameters").Concat(Rows(function, subfunction, "results")).First(r => (string?)r["name"] == name);

        /// <summary>The rows of one section in every result group of the group for this function and subfunction.</summary>
        private IEnumerable<JsonNode> Rows(int function, int subfunction, string section) =>
            _layout["groups"]!.AsArray()
                .First(g => (int)g!["functionCode"]! == function && (int)g["subfunctionCode"]! == subfunction)!["resultGroup"]!.AsArray()
                .SelectMany(rg => rg![section]?["rows"]?.AsArray() ?? [])!;

        private static int Position(JsonNode row) => (int)row["position"]!;

        /// <summary>
        /// The layout stores its addresses as hex strings.
        /// </summary>
        private int Address(string name) => System.Convert.ToInt32((string)_layout[name]!, 16);
    }
}
