using System.Buffers.Binary;
using System.Globalization;
using SeldaLin.Primitives;

namespace IxveTec.Selmetra166x;

/// <summary>The file is not a 166x result download.</summary>
public sealed class Selmetra166xFormatException : Exception
{
    /// <summary>Initialises a new instance of the <see cref="Selmetra166xFormatException" /> class.</summary>
    /// <param name="message">What is wrong with the file.</param>
    public Selmetra166xFormatException(string message)
        : base(message)
    {
    }
}

/// <summary>
///     Reads a 166x result download. All numbers are little-endian. The header is the four ASCII bytes
///     <c>166X</c> and the record count it declares (two bytes). Each record is <see cref="RecordLength" />
///     bytes: site (2), board (1), circuit (1), test number (2), Unix time (4), stat word (2: the low byte is the
///     test step code, the high byte the status flags), setup controls F1 to F4 (one byte each), five signed raw
///     values (4 each), their five scale bytes, and last the CRC-8 of the record's other bytes
///     (<see cref="Checksums.Crc8Selmetra" />).
/// </summary>
internal static class Selmetra166xDownload
{
    /// <summary>The bytes every download starts with.</summary>
    private static readonly byte[] Magic = "166X"u8.ToArray();

    /// <summary>The header length: the magic and the declared record count.</summary>
    private const int HeaderLength = 6;

    /// <summary>The raw values each record stores.</summary>
    private const int ValueCount = 5;

    /// <summary>The length of one record, its checksum included.</summary>
    internal const int RecordLength = 16 + (ValueCount * 5) + 1;

    /// <summary>
    ///     Reads the declared record count and every whole record up to it; a file that ends sooner gives fewer
    ///     records, and a record whose checksum fails is kept with <see cref="Selmetra166xRecord.CrcBad" /> set.
    /// </summary>
    /// <param name="download">The file's bytes.</param>
    /// <param name="declaredRecordCount">The record count the header declares.</param>
    /// <returns>The records as stored, not yet decoded.</returns>
    /// <exception cref="Selmetra166xFormatException">The file does not start with the 166x header.</exception>
    public static List<Selmetra166xRecord> Read(byte[] download, out int declaredRecordCount)
    {
        if (download.Length < HeaderLength || !download.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new Selmetra166xFormatException("The file does not start with the 166X download header.");
        }

        declaredRecordCount = BinaryPrimitives.ReadUInt16LittleEndian(download.AsSpan(4));
        var records = new List<Selmetra166xRecord>();
        for (var offset = HeaderLength;
             records.Count < declaredRecordCount && offset + RecordLength <= download.Length;
             offset += RecordLength)
        {
            records.Add(ReadRecord(download.AsSpan(offset, RecordLength)));
        }

        return records;
    }

    /// <summary>Reads one record's stored fields and checks its checksum.</summary>
    /// <param name="bytes">The record's bytes.</param>
    /// <returns>The record.</returns>
    private static Selmetra166xRecord ReadRecord(ReadOnlySpan<byte> bytes)
    {
        var record = new Selmetra166xRecord
        {
            Site = BinaryPrimitives.ReadUInt16LittleEndian(bytes),
            Board = bytes[2],
            Circuit = bytes[3],
            TestId = BinaryPrimitives.ReadUInt16LittleEndian(bytes[4..]),
            TimestampUnix = BinaryPrimitives.ReadUInt32LittleEndian(bytes[6..]),
            TestStepCode = bytes[10].ToString("X2", CultureInfo.InvariantCulture),
            StatHighByte = bytes[11].ToString("X2", CultureInfo.InvariantCulture),
            F1 = bytes[12].ToString(CultureInfo.InvariantCulture),
            F2 = bytes[13].ToString(CultureInfo.InvariantCulture),
            F3 = bytes[14].ToString(CultureInfo.InvariantCulture),
            F4 = bytes[15].ToString(CultureInfo.InvariantCulture),
            CrcBad = Checksums.Crc8Selmetra(bytes[..^1]) != bytes[^1],
        };

        for (var i = 0; i < ValueCount; i++)
        {
            record.RawValues.Add(BinaryPrimitives.ReadInt32LittleEndian(bytes[(16 + (4 * i))..]));
            record.ScaleBytes.Add(bytes[16 + (4 * ValueCount) + i]);
        }

        return record;
    }
}
