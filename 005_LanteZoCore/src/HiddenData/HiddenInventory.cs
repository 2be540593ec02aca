/*
 * Holds one observation of a path's hidden items and the state of each inventoried category, and
 * derives from them whether actions are allowed, how many items there are, and the text shown for
 * them. A count is exact only when every category is Complete; otherwise the larger of the item
 * list and the summed category counts is a lower bound.
 */
#nullable enable

using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.HiddenData;

/// <summary>
///     Bounded names and lengths already visible through normal enumeration; values
///     and contents are outside this contract.
/// </summary>
public sealed record HiddenInventory(
    string Path, DateTimeOffset ObservedAt, ImmutableArray<HiddenItem> Items,
    ImmutableArray<HiddenCategoryInventory> Categories, string Source)
{
    public const int MaxEntries = 1024;
    public const int MaxNameBytes = 1024 * 1024;

    public FileIdentity? Identity { get; init; }
    public bool BoundToObject { get; init; }
    public bool ActionsAvailable { get; init; } = true;
    /// <summary>
    /// BoundToObject defaults to false, so an inventory built without setting it can never act or
    /// delete, even with ActionsAvailable left at true.
    /// </summary>
    public bool CanAct => BoundToObject && ActionsAvailable;
    public bool DeletionAvailable { get; init; } = true;
    public bool CanDelete => CanAct && DeletionAvailable;
    public bool ValueBearingQueryIssued { get; init; }
    public string? Notice { get; init; }
    public string? ValueRefusal { get; init; }
    public string? ValueRefusalSummary { get; init; }

    /// <summary>
    /// Prefers a value refusal, then a notice, and falls back to a generic message when neither is
    /// set.
    /// </summary>
    public string ActionRefusalText =>
        ValueRefusal ?? Notice ?? "LanteZo could not bind this list to its object. Refresh it and try again.";

    /// <summary>
    /// The length check is needed because All on an empty category list returns true.
    /// </summary>
    public bool IsComplete => Categories.Length > 0
        && Categories.All(c => c.State == HiddenInventoryState.Complete);

    public int? ExactCount => IsComplete ? Items.Length : null;

    /// <summary>
    /// Example: 3 items with category counts 2 and 5 gives max(3, 7) = 7.
    /// </summary>
    public int LowerBound => Math.Max(Items.Length, Categories.Sum(c => c.Count));

    /// <summary>
    /// Checks run in order, so an incomplete inventory with 4 items shows "4+" even when a category
    /// was denied. "—" appears only when some category is Unsupported, the rest are Complete, and
    /// nothing was counted.
    /// </summary>
    public string CountText => ExactCount is { } count ? count.ToString(CultureInfo.CurrentCulture)
        : LowerBound > 0 ? LowerBound.ToString(CultureInfo.CurrentCulture) + "+"
        : Categories.Any(c => c.State == HiddenInventoryState.Denied) ? "no access"
        : Categories.Any(c => c.State == HiddenInventoryState.Failed) ? "error"
        : Categories.Any(c => c.State == HiddenInventoryState.Changed) ? "changed"
        : Categories.Length > 0 && Categories.All(c => c.State is
            HiddenInventoryState.Complete or HiddenInventoryState.Unsupported) ? "—"
        : "Not inspected";

    public string Description =>
        string.Join("; ", DescriptionLines);

    public IEnumerable<string> DescriptionLines =>
        Categories.Select(c => c.State == HiddenInventoryState.Complete
            ? $"{c.Count} {CategoryName(c.Kind)} ({c.Scope})"
            : $"{CategoryName(c.Kind)}: {StateText(c.State)}" +
              (c.Count > 0 ? $", at least {c.Count}" : "") +
              (c.Reason is { } reason ? " — " + reason.ReplaceLineEndings(" ") : ""));

    /// <summary>The generic English headline the platform scope is called for each kind.</summary>
    public static string CategoryName(HiddenKind kind) => kind switch
    {
        HiddenKind.Stream => "named streams",
        HiddenKind.NtfsAttribute => "extended attributes",
        HiddenKind.ResourceFork => "resource forks",
        _ => "attributes"
    };

    public static string StateText(HiddenInventoryState state) =>
        state == HiddenInventoryState.NotInspected ? "not inspected" : state.ToString().ToLowerInvariant();

    /// <summary>
    /// Sets Notice to the reason so ActionRefusalText shows it, and leaves BoundToObject false, so
    /// nothing can be acted on.
    /// </summary>
    public static HiddenInventory Unavailable(string path, HiddenInventoryState state, string reason) =>
        new(path, DateTimeOffset.UtcNow, ImmutableArray<HiddenItem>.Empty,
            ImmutableCollectionsMarshal.AsImmutableArray(new[] { new HiddenCategoryInventory(
                HiddenKind.Attribute, state, 0, "not qualified", reason) }),
            "LanteZo") { Notice = reason };
}
