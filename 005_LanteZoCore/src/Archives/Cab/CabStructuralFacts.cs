namespace LanteZo.Core.Archives.Cab;

/// <summary>Structural summary per folder.</summary>
internal sealed record CabBlockFacts(
	IReadOnlyList<long> FolderUncompressed, IReadOnlyList<long> FolderDataBytes,
	IReadOnlyList<int> FolderOversizedBlocks);

/// <summary>The 8-byte CFDATA block header.</summary>
internal readonly record struct CabBlockHeader(uint Checksum, ushort Packed, ushort Plain)
{
	/// <summary>Bytes of the fixed CFDATA header, before any reserve.</summary>
	internal const int Size = 8;

	/// <summary>
	/// The checksum is at 0, the packed size at 4 and the unpacked size at 6, all little-endian.
	/// Fewer than 8 bytes throws.
	/// </summary>
	internal static CabBlockHeader Read(ReadOnlySpan<byte> bytes) => new(
		System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes),
		System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bytes[4..]),
		System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bytes[6..]));
}
