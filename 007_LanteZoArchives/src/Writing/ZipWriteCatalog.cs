/*
 * Groups an archive's revision, total length, raw comment bytes and member records into one
 * record.
 */
using System.Collections.Generic;

namespace LanteZo.Archives.Writing;

internal sealed record ZipWriteCatalog(
	string Revision,
	long Length,
	byte[] Comment,
	IReadOnlyList<ZipWriteMember> Members);
