/*
 * Checks both CRC routines against the check values of "123456789": from the buffer start, from an
 * offset, and across two chained CRC-32 blocks.
 */
using System.Text;
using Xunit;

public class CrcTests
{
    static readonly byte[] check = Encoding.ASCII.GetBytes("123456789");

    [Fact]
    public void Crc8GivesTheCheckValueFromTheStartAndFromAnOffset()
    {
        Assert.Equal(0xF4, Crc.Crc8(check, 9));
        byte[] shifted = Encoding.ASCII.GetBytes("xx123456789yy");
        // Offset 2 skips "xx" and count 9 stops before "yy", so the CRC must not change.
        Assert.Equal(0xF4, Crc.Crc8(shifted, 9, 2));
    }

    [Fact]
    public void Crc32TakenInTwoBlocksEqualsTheCheckValue()
    {
        Assert.Equal(0xCBF43926u, Crc.Crc32EncryptedBlock(0xffffffff, check, 9, 0) ^ 0xffffffff);
        uint crc = Crc.Crc32EncryptedBlock(0xffffffff, check, 4, 0);
        crc = Crc.Crc32EncryptedBlock(crc, check, 5, 4);
        Assert.Equal(0xCBF43926u, crc ^ 0xffffffff);
    }
}
