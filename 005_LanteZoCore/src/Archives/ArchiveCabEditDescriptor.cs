namespace LanteZo.Core.Archives;

/// <summary>
/// The planned replacement of one CAB member: the size and SHA-256 its new content must still have
/// when the selection is assessed and every retained handle is observed again.
/// </summary>
internal sealed record ArchiveCabEditDescriptor(string MemberPath, long PlannedLength, string PlannedSha256);
