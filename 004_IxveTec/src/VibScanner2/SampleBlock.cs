using IxveTec.Common;

namespace IxveTec.VibScanner2;

/// <summary>
/// The values of a sample file (see <see cref="DatFile"/>). A block holds either four-byte
/// singles or eight-byte doubles, depending on how the file was read.
/// </summary>
public readonly struct SampleBlock
{
    /// <summary>
    /// Exactly one of the two arrays is set by the constructors. A default instance has neither,
    /// and its Count is zero.
    /// </summary>
    private readonly float[]? _singles;
    private readonly double[]? _doubles;

    internal SampleBlock(float[] singles)
    {
        _singles = singles;
        _doubles = null;
    }

    internal SampleBlock(double[] doubles)
    {
        _singles = null;
        _doubles = doubles;
    }

    /// <summary>How many values the file holds.</summary>
    public int Count => _singles?.Length ?? _doubles?.Length ?? 0;

    /// <summary>Whether the values were read as eight-byte doubles.</summary>
    public bool IsDouble => _doubles is not null;

    /// <summary>
    /// Value <paramref name="index"/> written as a plain number, at the width it was read with.
    /// </summary>
    public string Format(int index) =>
        _singles is null ? PlainNumber.Format(_doubles![index]) : PlainNumber.Format(_singles[index]);

    /// <summary>Value <paramref name="index"/> as a double.</summary>
    public double this[int index] => _singles is null ? _doubles![index] : _singles[index];
}
