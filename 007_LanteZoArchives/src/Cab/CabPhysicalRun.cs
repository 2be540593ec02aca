using LanteZo.Core.Archives.Cab;

namespace LanteZo.Archives.Cab;

internal sealed class CabStreamSource : ICabSource
{
    private readonly Stream stream;

    // Store the length so the span-based source can be queried synchronously.
    public CabStreamSource(Stream stream)
    {
        this.stream = stream;
        // Length is captured once, so later growth of the stream stays out of range.
        Length = this.stream.Length;
    }

    // The archive holds the descriptor and stream; they outlive the source.
    public long Length { get; }

    // Seek to the absolute payload start then read the requested block.
    public void ReadExactly(long offset, Span<byte> buffer)
    {
        // The subtraction form avoids overflowing offset plus length. For example, with Length 100
        // and offset 90, a 10-byte buffer passes and an 11-byte buffer throws.
        if (offset < 0 || offset > Length || buffer.Length > Length - offset)
            throw new EndOfStreamException();
        this.stream.Position = offset;
        this.stream.ReadExactly(buffer);
    }
}

// A contiguous, already validated physical run with monotonically increasing payloads.
internal readonly record struct CabPhysicalRun(ICabSource Source, uint CoffCabStart, ushort CCFData,
    ushort TypeCompress, int Reserve, long End, bool Damaged, bool CanSplit, bool UnsignedReserve)
{
    // Convert back to the core descriptor for delegated validation.
    internal CabFolderEntry Entry
    {
        // Reserve bytes are passed empty, so delegated validation never sees per-folder reserve
        // data.
        get { return new CabFolderEntry(CoffCabStart, CCFData, TypeCompress, default(ReadOnlyMemory<byte>)); }
    }
}
