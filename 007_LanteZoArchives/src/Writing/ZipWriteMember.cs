/*
 * Describes one archive member to be written: name, type, occurrence, length, SHA-256 string,
 * metadata bytes, method, flags, CRC, compressed length and data offset.
 */
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal sealed record ZipWriteMember(
	string Name,
	ArchiveMemberType Type,
	int Occurrence,
	long Length,
	string Sha256,
	byte[] Metadata,
	ushort Method,
	ushort Flags,
	uint Crc,
	long CompressedLength,
	long DataOffset);
