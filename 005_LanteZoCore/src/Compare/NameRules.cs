/*
 * Holds a verdict on a name and a naming rule for a folder, each with one value derived from its
 * key or kind.
 */
using LanteZo.Core.Resources;

namespace LanteZo.Core.Compare;

public sealed record NameVerdict(NameVerdictKind Kind, string Reason)
{
    /// <summary>
    /// Only the Foreign, Invalid and Absent kinds are flagged; every other kind gives false.
    /// </summary>
    public bool Flags => Kind is NameVerdictKind.Foreign or NameVerdictKind.Invalid
        or NameVerdictKind.Absent;
}

public sealed record FolderNameRule(NameKey Key, FolderFacts Facts, string Why)
{
    public bool Lookups => Key != NameKey.Undecidable;
}
