/*
 * Decides whether one root binding lies inside another by comparing canonical locators as paths,
 * with the separator taken from the parent's name rules, or by matching verified directory
 * identities.
 */
namespace LanteZo.Core.Analysis;

/// <summary>Relates root locators to each other.</summary>
internal static class AnalysisRootPaths
{
    public static bool TryRelative(RootBinding parent, RootBinding child, StringComparison comparison, out string relative)
    {
        char separator = parent.NameRules == AnalysisNameRules.Windows ? '\\'
            : parent.NameRules == AnalysisNameRules.Unix ? '/'
            : Path.DirectorySeparatorChar;
        // Trailing separators are trimmed so "C:\data\" and "C:\data" compare equal; equal paths
        // succeed with an empty relative path.
        string parentPath = parent.CanonicalLocator.TrimEnd(separator);
        string childPath = child.CanonicalLocator.TrimEnd(separator);
        relative = "";
        if (parentPath.Equals(childPath, comparison)) return true;
        // Only directory parents can contain others, and appending the separator stops "/data"
        // from matching "/database".
        if (parent.Kind != AnalysisKind.Directory || !childPath.StartsWith(parentPath + separator, comparison))
            return false;
        relative = childPath[(parentPath.Length + 1)..];
        return true;
    }

    public static bool Potential(RootBinding parent, RootBinding child)
    {
        // Case-insensitive for Windows name rules or when running on macOS.
        var comparison = parent.NameRules == AnalysisNameRules.Windows || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // Otherwise two verified directories sharing a non-null source identity also count, even
        // when their locators differ.
        return TryRelative(parent, child, comparison, out _) ||
            parent.Kind == AnalysisKind.Directory && child.Kind == AnalysisKind.Directory &&
            parent.Assurance == IdentityAssurance.Verified && child.Assurance == IdentityAssurance.Verified &&
            parent.SourceIdentity is { } identity && identity == child.SourceIdentity;
    }
}
