namespace LanteZo.Core.Archives.Cab;

/// <summary>The block layout a rebuilt cabinet follows.</summary>
internal static class CabLayoutPlanner
{
    /// <summary>Every data block but a folder's last expands to exactly this many bytes.</summary>
    internal const int MaximumUncompressedBlockSize = CabFormat.MaxBlockPlainBytes;
}
