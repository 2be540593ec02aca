namespace LanteZo.Core.Archives;

/// <summary>The length, last write time and SHA-256 of the archive a change was reviewed against.</summary>
public sealed record ArchiveBaseline(long Length, long LastWriteUtcTicks, string Sha256Hex);
