using System.Buffers.Binary;

namespace LanteZo.Core.Records;

/// <summary>Undoes the update sequence of an NTFS record or index block: each sector's last two bytes were replaced by a
/// check value, and the originals kept in a list ahead of them.</summary>
public static class NtfsIndexFixups
{
    /// <summary>Puts the list's words back at the sectors' ends, and says whether every sector held the check value.</summary>
    public static bool Apply(byte[] block, int sector = 512)
    {
        // The list's offset and word count are at bytes 4 to 7.
        if (block.Length < 8)
        {
            return false;
        }

        int offset = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(4));          // Where the list is, in the block.
        int words = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(6));           // Its words: the check value, then one per sector.
        // At least two words are needed: the check value and one sector.
        if (words < 2 || offset + words * 2 > block.Length)
        {
            return false;                           // The numbers say nothing; leave the block as it is.
        }

        ushort signature = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(offset));
        bool matched = true;
        // Words for sectors past the block's end are ignored; a 4096-byte block with nine words
        // fixes bytes 510, 1022, and so on up to 4094.
        for (int i = 1; i < words && i * sector <= block.Length; i++)
        {
            int end = i * sector - 2;               // This sector's last two bytes, which should hold the check value.
            if (BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(end)) != signature)
            {
                matched = false;                    // A torn write, or damage.
            }

            // The kept bytes are put back even when the check value did not match.
            block[end] = block[offset + i * 2];     // Put back the bytes the list kept.
            block[end + 1] = block[offset + i * 2 + 1];
        }

        return matched;
    }
}
