namespace LanteZo.Core.Archives;

/// <summary>Reads from a retained file at an absolute offset into the destination and returns the bytes read; zero means its end.</summary>
internal delegate int ArchiveRetainedReadAt(long offset, Span<byte> destination);
