namespace LanteZo.Core.Analysis;

/// <summary>Where the facts of a result came from. Ordinary results carry OrdinarySensitive; the three bits combine.</summary>
[Flags]
public enum AnalysisTaint
{
    None = 0,
    OrdinarySensitive = 1,
    PrivilegedDerived = 2,
    ImportedUnverified = 4,
    Ordinary = OrdinarySensitive,
    Privileged = PrivilegedDerived,
    Elevated = PrivilegedDerived,
    Imported = ImportedUnverified,
    Clean = OrdinarySensitive
}
