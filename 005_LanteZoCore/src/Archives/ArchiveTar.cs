namespace LanteZo.Core.Archives;

/// <summary>The fixed record size of the TAR format: headers and content occupy whole 512-byte blocks.</summary>
internal static class ArchiveTar
{
    internal const int BlockSize = 512;
}
