#nullable enable

namespace LanteZo.Core.HiddenData;

/// <summary>
///     Stable kindship identities for undo/redo history. The platform tag that selects
///     a backend is not part of the value and therefore cannot change a history.
/// </summary>
public static class HiddenIdentities
{
    /// <summary>Platform-free ordinal of <paramref name="kind" />; zero is not an identity.</summary>
    public static int Ordinal(HiddenKind kind) => kind switch
    {
        HiddenKind.Stream => 1,
        HiddenKind.Attribute => 2,
        HiddenKind.NtfsAttribute => 3,
        HiddenKind.ResourceFork => 4,
        _ => 0
    };

    /// <summary>The kind of <paramref name="ordinal" />, or null for a stored zero/unknown identity.</summary>
    public static HiddenKind? Kind(int ordinal) => ordinal switch
    {
        1 => HiddenKind.Stream,
        2 => HiddenKind.Attribute,
        3 => HiddenKind.NtfsAttribute,
        4 => HiddenKind.ResourceFork,
        _ => null
    };
}
