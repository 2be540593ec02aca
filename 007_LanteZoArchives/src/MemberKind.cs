namespace LanteZo.Archives;

/// <summary>What one archive member is.</summary>
internal enum MemberKind
{
    File,
    Directory,
    SymbolicLink,
    HardLink,
    Special,
}
