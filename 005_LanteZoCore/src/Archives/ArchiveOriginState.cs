namespace LanteZo.Core.Archives;

/// <summary>Whether an origin mark was read, proved absent, or could not be read.</summary>
public enum ArchiveOriginState
{
    Absent,
    Present,
    Unavailable,
    Missing = Absent,
    Known = Present,
    Observed = Present,
    CorruptUnsafe = Unavailable,
}
