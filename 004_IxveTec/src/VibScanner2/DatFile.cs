using System.Buffers.Binary;
using IxveTec.Common;

namespace IxveTec.VibScanner2;

/// <summary>
/// A multiple measurement's sample file: the samples alone, end to end, with nothing before
/// or after them. Each sample is a little-endian four-byte single. When the route declares
/// the file as <c>double</c>, each sample is a little-endian eight-byte double instead.
/// </summary>
public static class DatFile
{
    /// <summary>The width of one sample in a file that is not declared as <c>double</c>.</summary>
    public const int SampleSize = 4;

    /// <summary>
    /// Reads one sample file, starting with the first sample at offset zero.
    ///
    /// <paramref name="expectedSamples"/> is how many samples the route says the file holds. When
    /// it is given and the file holds a different number, the file is rejected. A length that is
    /// not a whole number of samples is always rejected. <paramref name="sampleType"/> is the
    /// declared type of the values. <c>double</c> means eight-byte samples, and anything else
    /// means four-byte ones.
    /// </summary>
    public static SampleBlock Read(string path, int? expectedSamples = null, string? sampleType = null)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new VibScanner2FormatException(
                "The measurement file " + Path.GetFileName(path) + " could not be read. " + ex.Message, ex);
        }

        // The comparison ignores case, so "Double" and "DOUBLE" also mean eight-byte samples. A
        // null or unknown type falls back to four bytes.
        var isDouble = string.Equals(sampleType, "double", StringComparison.OrdinalIgnoreCase);
        var sampleSize = isDouble ? 8 : SampleSize;

        // This check runs before the count check, so a torn file is reported as torn rather than
        // as the wrong length. For example, 10 bytes of four-byte samples leave 2 bytes over and
        // the file is refused.
        if (bytes.Length % sampleSize != 0)
        {
            throw new VibScanner2FormatException(
                $"The measurement file {Path.GetFileName(path)} is {bytes.Length} bytes, " +
                $"which is not a whole number of {sampleSize}-byte samples.");
        }

        // With no sample type, 4096 bytes give 1024 samples. Declared as double, the same bytes
        // give 512. An empty file gives zero samples and is accepted unless a nonzero count was
        // expected.
        var count = bytes.Length / sampleSize;
        // A null count skips this check, so only the whole-sample rule applies.
        if (expectedSamples is not null && expectedSamples.Value != count)
        {
            throw new VibScanner2FormatException(
                $"The measurement file {Path.GetFileName(path)} holds {count} samples but the " +
                $"route says it should hold {expectedSamples.Value}.");
        }

        if (!isDouble)
        {
            var values = new float[count];
            for (var index = 0; index < count; index++)
            {
                // Little-endian is read explicitly, so the result does not depend on the byte
                // order of the host.
                values[index] = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(index * SampleSize, SampleSize));
            }

            return new SampleBlock(values);
        }

        var doubles = new double[count];
        for (var index = 0; index < count; index++)
        {
            // Sample i starts at byte i * 8. The offsets stay in range because the length was
            // checked to be a multiple of 8 above.
            doubles[index] = BinaryPrimitives.ReadDoubleLittleEndian(bytes.AsSpan(index * 8, 8));
        }

        return new SampleBlock(doubles);
    }

}
