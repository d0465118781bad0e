using System;

/// <summary>
/// Checksums of the device protocol and of the embedded firmware image.
/// </summary>
class Crc
{
    /// <summary>
    /// CRC-8, polynomial 0x07, initial value 0, not reflected, no final XOR, over count bytes
    /// from offset.
    /// </summary>
    public static byte Crc8(byte[] data, UInt16 count, UInt16 offset = 0)
    {
        byte crc = 0;

        for (int i = offset; i < offset + count; i++)
        {
            crc ^= data[i];

            for (int bit = 0; bit < 8; bit++)
            {
                crc = (byte)(((crc & 0x80) != 0) ? ((crc << 1) ^ 0x07) : (crc << 1));
            }
        }

        return crc;
    }

    /// <summary>
    /// One block's update of the reflected CRC-32 (polynomial 0xEDB88320) over length bytes from
    /// index. The caller starts at 0xFFFFFFFF and inverts the result after its last block.
    /// </summary>
    public static UInt32 Crc32EncryptedBlock(UInt32 crc, byte[] block, UInt32 length, UInt32 index)
    {
        for (UInt32 i = index; i < index + length; i++)
        {
            crc ^= block[i];

            for (int bit = 0; bit < 8; bit++)
            {
                crc = ((crc & 1) != 0) ? ((crc >> 1) ^ 0xEDB88320) : (crc >> 1);
            }
        }

        return crc;
    }
}
