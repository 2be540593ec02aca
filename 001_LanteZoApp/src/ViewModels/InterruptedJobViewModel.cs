/*
 * Two observable view models turn Core records into display text and enable flags for the recovery
 * and synchronization panels. InterruptedJobViewModel works out each label and Can flag on every
 * read from the wrapped InterruptedJob. It holds only two pieces of mutable state: whether archive
 * cleanup is available, and the current action phase with its status text. Its two internal
 * setters raise change notifications for every property that depends on that state, so bindings
 * read the values again. SyncGroupViewModel forwards group fields and relies on Refresh to tell
 * bindings when they may have changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Jobs;

namespace LanteZo.App.ViewModels;

/// <summary>A status-only display wrapper; immutable evidence remains in the Core record.</summary>
public sealed class InterruptedJobViewModel : ObservableObject
{
    /// <summary>
    /// The only mutable input to the cleanup gates. Change it through
    /// UpdateArchiveCleanupAvailability so that the dependent properties notify.
    /// </summary>
    private bool _archiveCleanupAvailable;

    public InterruptedJobViewModel(InterruptedJob job, bool archiveCleanupAvailable = false)
    {
        _archiveCleanupAvailable = archiveCleanupAvailable;
        Job = job;
        // Starting empty keeps HasActionStatus and HasPassiveActionStatus false until
        // SetActionPhase supplies a status.
        _actionStatus = string.Empty;
    }

    /// <summary>Durable FIFO order assigned by the App control model.</summary>
    internal long StorageOrder { get; init; }

    internal void UpdateArchiveCleanupAvailability(bool available)
    {
        // Returning early when the value is unchanged avoids redundant change notifications.
        if (_archiveCleanupAvailable == available) return;
        _archiveCleanupAvailable = available;
        // These three properties read the flag: CanCleanup, CanReviewArchiveCleanup and Details,
        // which reads it through ArchiveDetails. A new property that reads the flag must be
        // notified here too.
        OnPropertyChanged(nameof(CanCleanup));
        OnPropertyChanged(nameof(CanReviewArchiveCleanup));
        OnPropertyChanged(nameof(Details));
    }

    public InterruptedJob Job { get; }
    public bool IsStorage => Job.IsStorageTransform;

    public string Title => IsStorage
        ? $"{Formatters.SafeName(Job.Title)} · needs review"
        : $"{Formatters.SafeName(Job.Title)} (interrupted {Job.CreatedUtc.ToLocalTime():g})";

    /// <summary>
    /// The first matching condition wins, in this order: storage, reserved continuation, damaged
    /// journal, analysis copy, local copy, permissions, archive records, legacy ZIP, then the
    /// generic counts. For example, with SourceCount 1200, CompletedSteps 5 and no open intents,
    /// the generic text in an en-US culture is "1,200 source items · 5 steps had finished. No step
    /// was in progress." For Copy or Move jobs that cannot run again, the transfer problem and
    /// guidance are appended. A remote-upload warning is appended last when it applies.
    /// </summary>
    public string Details => IsStorage
        ? "Result not confirmed. Review the recorded storage changes and uncertainty before acknowledging this history. Historical paths are evidence; this action does not replay changes or delete user files."
        : Job.ContinuationReserved
            ? "Continuation assigned to child " + Formatters.SafeName(Job.ContinuationChildId ?? "(identity uncertain)") + ". Inspect that child and the retained journal before any cleanup or transfer."
            : Job.JournalDamaged
                ? "The journal has damaged or uncertain records. Inspect its retained evidence before any cleanup or transfer."
                : Job.IsReviewedAnalysisCopy
                    ? "Inspect the recorded output paths to confirm what was published. A new copy requires a fresh analysis review."
                    : Job.IsReviewedLocalCopy
                        ? "Inspect the recorded paths and artifact identities. Start a fresh copy from the panels to review the current items."
                        : Job.IsPermissions
                            ? "Review the recorded permission calls, then inspect the current values before preparing a new change."
                            : Job.ArchiveTransactions.HasRecords
                                ? ArchiveDetails
                                : Job.HasLegacyZipRecovery
                                    ? "A ZIP update needs manual review. Inspect the recorded archive, backup and temporary ZIP paths before changing or removing any files."
                                    : $"{Job.SourceCount:N0} source items · " + (Job.OpenIntents.Count == 0
                                        ? $"{Job.CompletedSteps:N0} steps had finished. No step was in progress."
                                        : $"{Job.CompletedSteps:N0} steps had finished; {Job.OpenIntents.Count} step(s) were in progress and are inspected before anything is changed.") + (Job.Kind is "Copy" or "Move" && !CanRunAgain
                                            ? " " + Formatters.SafeName(Job.TransferIntentProblem ?? "The complete original transfer options are unavailable.") + RecoveryGuidance
                                            : "") + (InterruptedRecoveryReport.HasUnreviewedRemoteUpload(Job) ? " " + InterruptedRecoveryReport.RemoteUploadReviewWarning(Job) : "");

    /// <summary>
    /// Only reached when archive records exist. The cleanup-availability flag chooses between the
    /// review hint and the Core summary.
    /// </summary>
    private string ArchiveDetails => CanReviewArchiveCleanup
        ? "Review retained files to check the current archive before choosing cleanup. The archive will be kept."
        : InterruptedRecoveryReport.ArchiveSummary(Job);

    /// <summary>
    /// The "Review a new transfer" hint is left out when TransferIntentProblem already contains
    /// that phrase, so it is not shown twice. When a new transfer cannot be reviewed, the text asks
    /// the user to select the sources and destination again.
    /// </summary>
    private string RecoveryGuidance => CanReviewNewTransfer
        ? Job.TransferIntentProblem?.Contains("Review a new transfer", StringComparison.OrdinalIgnoreCase) == true
            ? ""
            : " Review a new transfer to choose its scope and options again."
        : " The recorded scope cannot be prefilled here. Select the sources and destination again; cleanup and the recovery report remain available.";

    /// <summary>
    /// Archive records take precedence over a pending "rename-via" intent, which takes precedence
    /// over an unreviewed remote upload.
    /// </summary>
    public string CleanupLabel => Job.ArchiveTransactions.HasRecords
        ? "Review retained files…"
        : Job.OpenIntents.Any(i => i.Operation == "rename-via")
            ? "Finish renaming…"
            : InterruptedRecoveryReport.HasUnreviewedRemoteUpload(Job)
                ? "Review local cleanup…"
                : "Clean up partial files";

    public string ReportButtonText => IsStorage ? "Review storage changes" : Job.IsPermissions ? "Review permission changes" : "Review report";

    public string MarkReviewedButtonText => IsStorage ? "Acknowledge reviewed history…" : "Mark reviewed…";
    public string ReviewReportLabel => (IsStorage ? "Review storage changes for " : "Review retained recovery report for ") + Formatters.SafeName(Job.Title);
    public string MarkReviewedLabel => (IsStorage ? "Acknowledge reviewed storage history for " : "Mark interrupted recovery reviewed for ") + Formatters.SafeName(Job.Title);
    public string HideLabel => "Hide interrupted recovery notice for " + Formatters.SafeName(Job.Title);
    /// <summary>
    /// The availability flag matters only when archive records exist. Without records, cleanup
    /// depends only on the other exclusions.
    /// </summary>
    public bool CanCleanup => !Job.ContinuationReserved && !Job.JournalDamaged && !IsStorage && !Job.IsReviewedAnalysisCopy && !Job.IsReviewedLocalCopy && !Job.IsPermissions && !Job.HasLegacyZipRecovery && (!Job.ArchiveTransactions.HasRecords || _archiveCleanupAvailable);
    public bool CanReviewArchiveCleanup => Job.ArchiveTransactions.HasRecords && _archiveCleanupAvailable;
    /// <summary>
    /// Unlike CanCleanup, this checks RequiresReview rather than HasRecords, and it does not
    /// exclude analysis copies or legacy ZIP recovery.
    /// </summary>
    public bool CanMarkReviewed => !Job.ContinuationReserved && !Job.JournalDamaged && !IsStorage && !Job.IsPermissions && !Job.IsReviewedLocalCopy && !Job.ArchiveTransactions.RequiresReview;
    /// <summary>
    /// Any archive records rule out continuing the transfer, whatever CanContinueTransfer says.
    /// </summary>
    public bool CanRunAgain => !Job.ArchiveTransactions.HasRecords && Job.CanContinueTransfer;
    public string ContinueLabel => Job.Kind == "Move" ? "Continue move…" : "Continue copy…";

    /// <summary>
    /// This is false whenever CanRunAgain is true, so the two are never offered together. It also
    /// needs known, valid sources, at most 1000 of them, and a destination that LocalDestination
    /// accepts.
    /// </summary>
    public bool CanReviewNewTransfer => !Job.ContinuationReserved && !Job.JournalDamaged && !Job.IsReviewedLocalCopy && !Job.ArchiveTransactions.HasRecords && !CanRunAgain && Job.Kind is "Copy" or "Move" && Job.SourcesKnown && Job.Sources.All(RecoverableTransferIntent.ValidPath) && Job.SourceCount <= 1000 && RecoverableTransferIntent.LocalDestination(Job.Destination) is not null;

    /// <summary>Visible per-notice review state. Busy state is explicit rather than inferred from labels.</summary>
    public RecoveryActionPhase ActionPhase => _actionPhase;
    public string ActionStatus => _actionStatus;
    public bool HasActionStatus => _actionStatus.Length > 0;
    /// <summary>
    /// True when a status is shown but no stop control accompanies it.
    /// </summary>
    public bool HasPassiveActionStatus => HasActionStatus && !CanStopReview;
    public bool IsActionBusy => _actionPhase != RecoveryActionPhase.Idle;
    /// <summary>
    /// Only these three phases can be stopped. Any other phase that is not Idle counts as busy but
    /// offers no stop.
    /// </summary>
    public bool CanStopReview => _actionPhase is RecoveryActionPhase.Applying or RecoveryActionPhase.Preparing or RecoveryActionPhase.Validating;
    public string StopReviewLabel => _actionPhase == RecoveryActionPhase.Applying ? "Stop after this step" : "Stop review";

    /// <summary>
    /// Sets both fields together and then notifies all seven properties derived from them. Callers
    /// must use this method rather than touching the fields directly.
    /// </summary>
    internal void SetActionPhase(RecoveryActionPhase phase, string status)
    {
        _actionPhase = phase;
        _actionStatus = status;
        OnPropertyChanged(nameof(ActionPhase));
        OnPropertyChanged(nameof(ActionStatus));
        OnPropertyChanged(nameof(HasActionStatus));
        OnPropertyChanged(nameof(HasPassiveActionStatus));
        OnPropertyChanged(nameof(IsActionBusy));
        OnPropertyChanged(nameof(CanStopReview));
        OnPropertyChanged(nameof(StopReviewLabel));
    }

    private RecoveryActionPhase _actionPhase;
    private string _actionStatus;
}

/// <summary>One read-model row for a reviewed SyncGroup. Columns are intentionally presentation-only.</summary>
public sealed class SyncGroupViewModel : ObservableObject
{
    public SyncGroupViewModel(SyncGroup group)
    {
        Group = group;
    }

    public SyncGroup Group { get; }

    public string Title => "Synchronize " + Formatters.SafeName(Group.Source) + " → " + Formatters.SafeName(Group.Target);

    /// <summary>A visible identity for the reviewed publication and its direct immutable steps.</summary>
    public string Reviewed => $"Reviewed plan {Group.ReviewRevision.ToString("N")[..8]}: {Group.ReviewedPlan}; {Group.ChildIds.Count:N0} steps";
    public string Outcome => Group.Outcome;
    public bool CanStop => Group.CanStop;
    public bool PendingRemovalReview => Group.PendingRemovalReview;

    /// <summary>Recompute display-only columns from the shared immutable parent and children.</summary>
    public void Refresh()
    {
        // Only these three properties are announced. Title and Reviewed are not notified here, so
        // bindings keep the values they first read for them.
        OnPropertyChanged(nameof(Outcome));
        OnPropertyChanged(nameof(CanStop));
        OnPropertyChanged(nameof(PendingRemovalReview));
    }
}
