namespace LanteZo.Core.Archives.Cab;

/// <summary>Random read access to the bytes of one cabinet, bounded by a length fixed when the source is made.</summary>
internal interface ICabSource
{
    long Length { get; }

    /// <summary>Fills the whole destination from offset, or throws when the source ends first.</summary>
    void ReadExactly(long offset, Span<byte> destination);
}
