namespace LanteZo.Core.Archives;

/// <summary>The 7z pre-filter a version 2 profile selects (slot 5).</summary>
public enum ArchiveSevenZipFilter
{
    None,
    X86,
    Bcj2,
    Ppc,
    Ia64,
    Arm,
    ArmThumb,
    Arm64,
    Sparc,
    RiscV,
    Delta,
    Swap2,
    Swap4,
    PowerPc = Ppc,
}
