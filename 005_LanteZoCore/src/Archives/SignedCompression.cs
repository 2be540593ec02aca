/*
 * Immutable records carry cabinet output data: per-file header fields, folders holding compression
 * settings, byte sizes and their file list, and an observed archive file paired with a revision
 * string.
 */
using System;
using System.Collections.Generic;

namespace LanteZo.Core.Archives;

internal sealed record CabOutputEntry(
	uint CbFile,
	uint UoffFolderStart,
	ushort IFolder,
	ushort Date,
	ushort Time,
	ushort Attribs,
	ReadOnlyMemory<byte> NameBytes
);

internal sealed record ArchiveCabSignatureGrant(
	ArchiveFileObservation Original,
	string Revision
);

internal sealed record CabOutputFolder(
	ushort TypeCompress,
	int SourceFolder,
	bool Raw,
	long UncompressedBytes,
	long DataBytesBound,
	IReadOnlyList<CabOutputFile> Files
);

internal sealed record CabOutputFile(
	int OutputMember,
	int SourceMember,
	int InputId
);
