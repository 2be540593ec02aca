using System.Collections.Generic;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.App.Views;

/// <summary>What the user operated on, and where it should go.</summary>
public sealed record TransferDialogInput(
    JobKind Kind,
    IReadOnlyList<ItemRef> Items,
    string Summary,
    string Destination,
    string TargetLabel,
    int HiddenMarked,
    bool FromResultSet,
    IReadOnlyList<PanelDestination>? Panels = null)
{
    public string? RecoveryReviewNotice { get; init; }
    public Location? BaseLocation { get; init; }
    public Location? InitialLocation { get; init; }
    /// <summary>
    /// Internal, so only code in this assembly can set or read the draft; it stays null unless
    /// supplied at creation.
    /// </summary>
    internal Transfers.LocalCopyDraft? LocalDraft { get; init; }
}

/// <summary>
/// One entry per other panel's target, kept apart from the main Destination; Panels may be null.
/// </summary>
public sealed record PanelDestination(int Number, string Name, string Destination);

/// <summary>What the user chose: the destination, the transfer options,
/// and whether to queue the job instead of performing it now.</summary>
public sealed record TransferDialogResult(
    string Destination,
    TransferOptions Options,
    bool Queue,
    bool IncludeHidden)
{
    public Location? ResolvedDestination { get; init; }
    public string? NewName { get; init; }
    /// <summary>
    /// Internal like LocalDraft; null unless set at creation.
    /// </summary>
    internal Transfers.LocalCopyReview? LocalReview { get; init; }
}

/// <summary>What the user asked to delete.</summary>
public sealed record DeleteDialogInput(
    IReadOnlyList<ItemRef> Items,
    string Summary,
    bool Permanent,
    int HiddenMarked,
    IReadOnlyList<(string Name, string Error)> Unrecyclable,
    bool FromResultSet,
    int UnrecyclableCount = 0)
{
    /// <summary>Perform the delete without showing the dialog.</summary>
    public bool SkipDialog { get; init; }
}
