using SeldaLin.Primitives;

namespace DataDownloader.Tests;

/// <summary>The signed reading of the binary fields that the drivers decode their records with.</summary>
public sealed class BinaryFieldTests
{
    [Fact]
    public void Signed_fields_turn_negative_at_their_top_bit()
    {
        byte[] record = [0x80, 0x00, 0x80, 0x7F];

        Assert.Equal(-128, new BinaryField(0, 1).ReadSigned(record));
        Assert.Equal(127, new BinaryField(3, 1).ReadSigned(record));
        Assert.Equal(-32768, new BinaryField(1, 2).ReadSigned(record));
    }
}
