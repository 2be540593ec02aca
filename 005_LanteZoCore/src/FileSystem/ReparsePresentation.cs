namespace LanteZo.Core.FileSystem;

/// <summary>Semantic content extracted from an ordinary Windows reparse buffer.</summary>
public sealed record StoredLinkTarget(string SubstituteName, string PrintName, bool Relative)
{
    /// <summary>SYMLINK_FLAG_RELATIVE, the only documented flag of a symbolic-link buffer.</summary>
    public const uint RelativeFlag = 0x00000001;
}

/// <summary>
/// Name-surrogate status is read from the tag bits, not from Kind.
/// </summary>
public sealed record ReparseDescription(uint Tag, ReparseKind Kind, string Label)
{
    public bool IsNameSurrogate => (Tag & 0x20000000) != 0;
    public bool HasLinkPresentation => Kind is ReparseKind.MountPoint or ReparseKind.Symlink or ReparseKind.Store;
}
