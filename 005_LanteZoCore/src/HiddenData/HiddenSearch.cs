#nullable enable

namespace LanteZo.Core.HiddenData;

/// <summary>
///     Names and declared lengths only. It never opens data through the search
///     scope and preserves a visible distinction between a match, a clean scan,
///     an incomplete result, and an error.
/// </summary>
public static class HiddenSearch
{
    /// <summary>
    /// Any platform other than Windows or macOS takes the Linux scope.
    /// </summary>
    public static string ScopeId =>
        OperatingSystem.IsWindows() ? "windows-ads-v1" :
        OperatingSystem.IsMacOS() ? "darwin-ordinary-xattrs-v1" :
        "linux-visible-xattrs-v1";

    /// <summary>
    ///     The dialog label. On Windows it is an accurate, task-specific name for a
    ///     Windows term of art; elsewhere it uses the concept rather than a wrong
    ///     platform name.
    /// </summary>
    public static string Label =>
        OperatingSystem.IsWindows() ? "Carries alternate data streams besides its download mark" :
        OperatingSystem.IsMacOS() ? "Carries ordinary-view attributes or resource forks besides its download mark" :
        "Carries attributes visible to this user besides its download mark";

    public static string Help =>
        OperatingSystem.IsWindows()
            ? "Examines named alternate data streams only. Extended attributes (EAs) are excluded; no EA-value query is issued. A match can be managed metadata and does not grant a value or deletion action. Incomplete inventories are reported as unexamined."
            : "Examines bounded names and lengths visible to this user, without reading values. A match can be managed metadata and does not grant a value or deletion action. Incomplete inventories are reported as unexamined. macOS uses the ordinary API view; compression backing is not inventoried.";

    /// <summary>
    /// On Windows only streams are in scope, so NtfsAttribute items are never searched, which
    /// matches the Help text.
    /// </summary>
    public static bool Includes(HiddenKind kind) =>
        OperatingSystem.IsWindows() ? kind == HiddenKind.Stream :
        OperatingSystem.IsMacOS() ? kind == HiddenKind.Attribute || kind == HiddenKind.ResourceFork :
        kind == HiddenKind.Attribute;

    public static bool IsPositiveInOrdinaryView(HiddenItem item) =>
        Includes(item.Kind) && !DownloadMarks.IsDownloadMark(item,
            OperatingSystem.IsWindows(), OperatingSystem.IsMacOS());

    /// <summary>
    /// Categories outside the platform scope are ignored. Any in-scope category that is not
    /// Complete fails at once.
    /// </summary>
    public static bool HasCompleteScope(HiddenInventory inventory)
    {
        var hasStreams = false;
        var hasAttributes = false;
        var hasForks = false;
        foreach (var category in inventory.Categories)
        {
            if (!Includes(category.Kind)) continue;
            if (category.State != HiddenInventoryState.Complete) return false;
            switch (category.Kind)
            {
                case HiddenKind.Stream: hasStreams = true; break;
                case HiddenKind.Attribute: hasAttributes = true; break;
                case HiddenKind.ResourceFork: hasForks = true; break;
            }
        }

        // Each required kind must also appear at least once. macOS needs both attributes and
        // forks, so a missing category means the scope is not complete.
        return OperatingSystem.IsWindows() ? hasStreams :
            OperatingSystem.IsMacOS() ? hasAttributes && hasForks : hasAttributes;
    }
}
