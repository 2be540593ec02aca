using LanteZo.Core.Resources;

namespace LanteZo.Platform.Windows;

/// <summary>Registry data moved between an elevated export and the requesting user.</summary>
public static class RegistryInterchange
{
    /// <summary>
    /// One key chosen for export in a given view: the key, the value within it (empty for the
    /// whole key), and for a key of the requesting user's hive the same key spelled under HKCU.
    /// </summary>
    public sealed record Selection(Location Key, string Value, string? CurrentUserKey);
}
