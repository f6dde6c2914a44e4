/*
 * Checks the 166X result converter end to end. Each test builds a download file byte by byte: a
 * header, then 42-byte records that each end in a CRC-8. It runs Selmetra166xExportConverter on
 * that file and reads back the results.json and results.csv it writes, along with its
 * ResultSummary. Record fixes site, board, circuit, test id and timestamp, so only the step code,
 * flag byte, control bytes, raw values and scales vary. Convert writes into a fresh temporary
 * folder that Dispose removes with everything in it.
 */
using System.Buffers.Binary;
using System.Text.Json;
using DataDownloader.Services.FileConversion;
using SeldaLin.Primitives;

namespace DataDownloader.Tests;

/// <summary>166X result downloads converted as the file import page converts them.</summary>
public sealed class Selmetra166xTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("selmetra166x-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>One 42-byte record of site 12, board 3, circuit 4, with its CRC-8 last.</summary>
    private static byte[] Record(byte code, byte highByte, byte[] controls, int[] raw, byte[] scale)
    {
        var bytes = new byte[42];
        // Byte layout: site at 0 and test id at 4 as 16-bit little-endian; board at 2; circuit at
        // 3; timestamp at 6 as 32-bit; step code at 10; flag byte at 11; four control bytes at 12
        // to 15; five 32-bit raw values at 16 to 35; their five scale bytes at 36 to 40.
        BinaryPrimitives.WriteUInt16LittleEndian(bytes, 12);
        bytes[2] = 3;
        bytes[3] = 4;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(4), 7);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(6), 1700000000);
        bytes[10] = code;
        bytes[11] = highByte;
        controls.CopyTo(bytes, 12);
        for (int i = 0; i < 5; i++)
        {
            // Raw value i takes the four bytes from 16 + 4i, so i = 4 fills 32 to 35, and its
            // scale byte sits at 36 + i.
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16 + (4 * i)), raw[i]);
            bytes[36 + i] = scale[i];
        }

        // The checksum covers the first 41 bytes and so must be computed last; any byte changed
        // afterwards, as the corrupted record shows, makes the record fail its check.
        bytes[41] = Checksums.Crc8Selmetra(bytes.AsSpan(0, 41));
        return bytes;
    }

    /// <summary>Writes a download declaring <paramref name="declared"/> records and converts it.</summary>
    private (Selmetra166xExportConverter Converter, JsonElement Json, string[] Csv) Convert(int declared, params byte[][] records)
    {
        // The header is the ASCII tag, then the declared record count as 16-bit little-endian, low
        // byte first, so 3 is written as 3, 0. The declared count need not match the records
        // appended, which the cut-short test relies on.
        byte[] header = [.. "166X"u8, (byte)declared, (byte)(declared >> 8)];
        string source = Path.Combine(_folder, "results.bin");
        File.WriteAllBytes(source, [.. header, .. records.SelectMany(record => record)]);
        var converter = new Selmetra166xExportConverter();
        string output = Path.Combine(_folder, "out");
        // The output is a folder, into which the converter writes results.json and results.csv.
        converter.Convert(source, output);
        return (converter,
            JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "results.json"))).RootElement,
            File.ReadAllText(Path.Combine(output, "results.csv")).Split("\r\n", StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// GetRawText keeps the number exactly as written in the JSON, so the asserts see its decimal
    /// places, such as "50.0".
    /// </summary>
    private static string Value(JsonElement record, int result) =>
        record.GetProperty("results")[result].GetProperty("value").GetRawText();

    [Fact]
    public void Exports_three_test_steps_with_their_values_scaling_and_flags()
    {
        var (converter, json, csv) = Convert(
            3,
            Record(0x00, 0x00, [0, 0, 0, 0], [2301, 500, 0, 0, 0], [1, 1, 0, 0, 0]),
            Record(0x39, 0xC5, [0, 0, 0, 0], [2000, 5003, 0, 0, 0], [0, 1, 0, 0, 0]),
            Record(0x05, 0x00, [0, 0, 0, 0], [23, 12, 30, 0, 7], [0, 1, 0, 0, 0]));

        // Eight measurements in all: two from voltage, two from insulation, and three results plus
        // one extra value from the RCD record. They match the eight CSV data rows after the
        // header.
        Assert.Equal("3 records, 8 measurements.", converter.ResultSummary);

        JsonElement voltage = json[0], insulation = json[1], rcd = json[2];
        Assert.Equal("Voltage", voltage.GetProperty("function").GetString());
        // The scale byte sets the decimal places: 2301 at scale 1 becomes 230.1, and 500 at scale
        // 1 becomes 50.0.
        Assert.Equal(["230.1", "50.0"], new[] { Value(voltage, 0), Value(voltage, 1) });
        Assert.Equal("Insulation (RISO)", insulation.GetProperty("function").GetString());
        Assert.Equal("auto", insulation.GetProperty("test_type").GetString());
        Assert.Equal("insulation_ln", insulation.GetProperty("auto_subtest").GetString());
        Assert.Equal("Rins (MOhm)", insulation.GetProperty("results")[0].GetProperty("label").GetString());
        Assert.Equal(["2000.0", "500.3"], new[] { Value(insulation, 0), Value(insulation, 1) });
        Assert.Equal(1, insulation.GetProperty("slot_of").GetProperty("Uins (V)").GetInt32());
        // Flag byte 0xC5 on the insulation step is expected to give two named flags, with the bits
        // left unnamed reported by their hex value.
        Assert.Equal(
            ["ul_limit_25", "ln_swapped", "undocumented_bits_0x05"],
            insulation.GetProperty("status_flags").GetProperty("stat").EnumerateArray().Select(flag => flag.GetString()));
        Assert.Equal("RCD trip time", rcd.GetProperty("function").GetString());
        // 23 at scale 0 stays 23, and 12 at scale 1 becomes 1.2. The fifth raw value, 7, is not a
        // listed result; it comes out as an extra value.
        Assert.Equal(["23", "1.2", "30"], new[] { Value(rcd, 0), Value(rcd, 1), Value(rcd, 2) });
        Assert.Equal("7", rcd.GetProperty("extra_values")[0].GetProperty("value").GetRawText());
        Assert.False(rcd.GetProperty("crc_bad").GetBoolean());

        Assert.Equal(9, csv.Length);
        Assert.Equal("site,board,circuit,test_id,timestamp_unix,test_step_code,function,label,value,status_flags,crc_bad", csv[0]);
        // csv[1] and csv[2] are the two voltage rows; the step code is written as two hex digits
        // and the flags column is empty when no flag is set.
        Assert.Equal("12,3,4,7,1700000000,00,Voltage,Frequency (Hz),50.0,,false", csv[2]);
        Assert.Equal(
            "12,3,4,7,1700000000,39,Insulation (RISO),Rins (MOhm),2000.0,ul_limit_25;ln_swapped;undocumented_bits_0x05,false",
            csv[3]);
        // The last row, csv[8], is the RCD extra value, labelled by its zero-based raw index 4.
        Assert.Equal("12,3,4,7,1700000000,05,RCD trip time,slot 4,7,,false", csv[8]);
    }

    [Fact]
    public void Relabels_the_later_zmax_loop_row_of_a_test()
    {
        // F1 = LPE, F3 = Zmax on, F4 = the milliohm Loop range.
        var (_, json, _) = Convert(
            2,
            Record(0x03, 0x00, [1, 0, 1, 1], [450, 510, 300, 770, 20], [0, 0, 2, 0, 2]),
            Record(0x03, 0x00, [1, 0, 1, 1], [1150, 1200, 0, 0, 0], [2, 2, 0, 0, 0]));

        // Both records carry the same step code and control bytes. The first keeps the Loop
        // function with milliohm labels and five results; the later one of the same test is
        // relabelled Zmax, where 1150 at scale 2 becomes 11.5.
        Assert.Equal("Loop (no-trip)", json[0].GetProperty("function").GetString());
        Assert.Equal("Zs (mOhm)", json[0].GetProperty("results")[0].GetProperty("label").GetString());
        Assert.Equal(5, json[0].GetProperty("results").GetArrayLength());
        Assert.Equal("Loop Zmax (no-trip)", json[1].GetProperty("function").GetString());
        Assert.Equal("Zi_max (Ohm)", json[1].GetProperty("results")[1].GetProperty("label").GetString());
        Assert.Equal(["11.5", "12.0"], new[] { Value(json[1], 0), Value(json[1], 1) });
    }

    [Fact]
    public void Keeps_what_a_cut_short_download_holds_and_flags_a_bad_checksum()
    {
        byte[] corrupted = Record(0x02, 0x00, [0, 0, 0, 0], [5, 0, 0, 0, 0], [2, 0, 0, 0, 0]);
        // Flips the lowest bit of raw value 0 after the checksum was set, so 5 becomes 4. The
        // record then fails its CRC but still decodes: 4 at scale 2 is 0.04.
        corrupted[16] ^= 0x01;

        var (converter, json, csv) = Convert(
            3,
            Record(0x00, 0x00, [0, 0, 0, 0], [2301, 500, 0, 0, 0], [1, 1, 0, 0, 0]),
            corrupted,
            Record(0x00, 0x00, [0, 0, 0, 0], [2301, 500, 0, 0, 0], [1, 1, 0, 0, 0])[..30]);

        Assert.Equal(
            "2 records, 5 measurements. The file's header declared 3, so the download was incomplete." +
            " 1 of them failed their checksum and are flagged in the export.",
            converter.ResultSummary);
        Assert.Equal(2, json.GetArrayLength());
        Assert.True(json[1].GetProperty("crc_bad").GetBoolean());
        Assert.Equal("0.04", Value(json[1], 0));
        // csv[3] is the corrupted record's first row, after the header and the two voltage rows,
        // and it carries crc_bad true.
        Assert.Equal("12,3,4,7,1700000000,02,Continuity (RPE),Rlow (Ohm),0.04,,true", csv[3]);
    }

    [Fact]
    public void Refuses_a_file_that_is_not_a_166x_download_or_is_missing()
    {
        string source = Path.Combine(_folder, "notes.txt");
        File.WriteAllText(source, "site,board\n1,2\n");
        string output = Path.Combine(_folder, "out");
        var converter = new Selmetra166xExportConverter();

        var wrong = Assert.Throws<FileConversionException>(() => converter.Convert(source, output));
        Assert.StartsWith("This file is not in the Selmetra 166X result format", wrong.Message);
        Assert.EndsWith("The file does not start with the 166X download header.", wrong.Message);
        // On a refused file no output folder is created and ResultSummary stays null.
        Assert.False(Directory.Exists(output));
        Assert.Null(converter.ResultSummary);

        var missing = Assert.Throws<FileConversionException>(() => converter.Convert(source + ".gone", output));
        // The not-found message is the sentence, a newline, then the full path given.
        Assert.Equal("The file could not be found:" + Environment.NewLine + source + ".gone", missing.Message);
    }
}
