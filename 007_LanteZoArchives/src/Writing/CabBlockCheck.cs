namespace LanteZo.Archives.Writing;

/// <summary>What a CFDATA block's checksum says about its bytes.</summary>
internal enum CabBlockCheck
{
    /// <summary>The block carries a checksum and it matches.</summary>
    Matches,
    /// <summary>The block carries a checksum that does not match its bytes.</summary>
    Mismatch,
    /// <summary>The block's checksum field is zero: no checksum was stored.</summary>
    NotSupplied,
}
