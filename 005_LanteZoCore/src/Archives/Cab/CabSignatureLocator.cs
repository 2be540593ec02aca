namespace LanteZo.Core.Archives.Cab;

using System.Buffers.Binary;

// CabSignatureLocator finds the signature area that a cabinet header
// refers to.
internal static class CabSignatureLocator
{
    // MaxBytes is the largest signature area that is accepted.
    internal const int MaxBytes = 4194304;

    // Find returns the signature area of the header, or null if there is
    // none; unreadable is set when the header refers to a signature that
    // does not lie where the header says.
    internal static CabSignatureArea? Find(CabHeader header, long fileLength, out bool unreadable)
    {
        unreadable = false;
        if ((header.Flags & CabFormat.HeadReserve) == 0)
        {
            return null;
        }

        ReadOnlySpan<byte> reserve = header.HeaderReserve.Span;
        // A reserve that is too short or lacks the marker bytes holds no signature reference, so
        // it is not reported as unreadable.
        if (reserve.Length < 20
            || !reserve[..4].SequenceEqual("\0\0\x10\0"u8))
        {
            return null;
        }

        long offset = BinaryPrimitives.ReadUInt32LittleEndian(reserve[4..]);
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(reserve[8..]);
        // The offset is widened to long, so this sum cannot overflow. The area must begin where
        // the cabinet ends and reach the file's end exactly.
        if (offset != header.CbCabinet || length < 2
            || length > MaxBytes
            || offset + length != fileLength)
        {
            unreadable = true;
            return null;
        }

        return new CabSignatureArea(offset, (int)length);
    }
}
