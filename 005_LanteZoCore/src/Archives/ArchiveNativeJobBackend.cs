/*
 * Gates and supports archive write jobs for one write format. The constructor fixes the format,
 * its delegates and its clients. Availability screens a plan before the format's own availability
 * delegate sees it. RequireOriginal checks that the archive bound at run time still matches the
 * size, hash, timestamp and native identity recorded at review. DiscardStaging turns leftover
 * staging into a job warning, and the CAB helpers compose the sentences that describe how cabinet
 * folders are copied, recompressed, removed or added. The nested Run carries one job's shared
 * state, asks the user to confirm name conflicts and other consequential changes, and cancels the
 * job when they decline.
 */
using LanteZo.Core.Archives.Cab;
using LanteZo.Core.Jobs;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

/// <summary>A reviewed archive backend shared by container formats and standalone profiles.</summary>
internal sealed partial class ArchiveNativeJobBackend<T> : IArchiveJobBackend where T : class, IArchiveRetainedStage
{
    /// <summary>
    /// Format-specific availability check, consulted by Availability only after the shared plan
    /// checks pass.
    /// </summary>
    private readonly Func<ArchivePlan, ArchiveJobAvailability> availability;
    private readonly Func<ArchivePlan, CancellationToken, IArchiveJobNativeScope<T>> open;
    private readonly ArchiveAssessmentClient assessor;
    private readonly ArchiveTransformClient transform;
    private readonly ArchiveVerificationClient verifier;
    /// <summary>
    /// When false, Availability refuses any plan that moves its sources.
    /// </summary>
    private readonly bool supportsSourceRemoval;
    public ArchiveWriteFormat Format { get; }
    public ArchiveTargetReviewer TargetReviewer { get; }

    internal ArchiveNativeJobBackend(ArchiveWriteFormat format,
        Func<ArchivePlan, ArchiveJobAvailability> availability,
        Func<ArchivePlan, CancellationToken, IArchiveJobNativeScope<T>> open,
        ArchiveAssessmentClient assessor, ArchiveTransformClient transform, ArchiveVerificationClient verifier,
        bool supportsSourceRemoval = false,
        Func<string, CancellationToken, IArchiveTargetReadLease>? openReview = null)
    {
        // Accepts only the listed container formats or a format that ArchiveStandalone reports as
        // standalone; anything else throws before any field is assigned.
        if (format is not (ArchiveWriteFormat.SevenZip or ArchiveWriteFormat.Zip or ArchiveWriteFormat.Tar
            or ArchiveWriteFormat.TarGz or ArchiveWriteFormat.TarXz or ArchiveWriteFormat.TarZstd
            or ArchiveWriteFormat.TarBzip2 or ArchiveWriteFormat.Rar5 or ArchiveWriteFormat.Cab
            or ArchiveWriteFormat.Iso9660 or ArchiveWriteFormat.UdfIso) && !ArchiveStandalone.IsStandalone(format))
            throw new ArgumentException("A shared container profile is required.");
        Format = format;
        this.availability = availability ?? throw new ArgumentNullException(nameof(availability));
        this.open = open ?? throw new ArgumentNullException(nameof(open));
        this.assessor = assessor ?? throw new ArgumentNullException(nameof(assessor));
        this.transform = transform ?? throw new ArgumentNullException(nameof(transform));
        this.verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        this.supportsSourceRemoval = supportsSourceRemoval;
        // TargetReviewer is created only when a review opener is supplied, and it shares this
        // backend's assessor.
        TargetReviewer = openReview is null ? null! : new ArchiveTargetReviewer(openReview, assessor);
    }

    /// <summary>
    /// Checks run in order and the first failing one decides. A plan for another format, or with no
    /// profile, is Unqualified. Moving sources needs supportsSourceRemoval. Baseline and
    /// NativeBaseline must be both present or both absent. A reviewed manifest digest without a
    /// baseline is Unqualified. Only then is the format's delegate asked. Example: a plan with
    /// Baseline set but NativeBaseline null gets the review message and never reaches the delegate.
    /// </summary>
    public ArchiveJobAvailability Availability(ArchivePlan plan)
    {
        if (plan.Profile?.Format != Format) return ArchiveJobAvailability.Unqualified;
        if (plan.MoveSources && !supportsSourceRemoval)
            return new(false, "Native source removal after archive publication has not been qualified for this backend.");
        if ((plan.Baseline is null) != (plan.NativeBaseline is null))
            return new(false, "Review the archive's current native identity and metadata before queuing this update.");
        if (plan.Baseline is null && plan.ReviewedManifestDigest is not null) return ArchiveJobAvailability.Unqualified;
        return availability(plan);
    }

    /// <summary>
    /// Maps the job's current archive phase and the error to a wording phase through
    /// ArchiveWriteMessages; the result may be null.
    /// </summary>
    private static ArchiveJobPhase? Phase(ArchiveJobExecution execution, Exception error)
        => ArchiveWriteMessages.WordingPhase(execution.Job.ArchivePhase, error);

    /// <summary>
    /// For a new archive (no Baseline) there must be no bound original and no native baseline. For
    /// an update, the bound original must match the native baseline, and its reviewed version must
    /// equal the baseline's length and SHA-256 hex. Its member modification time must also convert
    /// to the same UTC ticks. Any mismatch, or a missing time, throws SourceChanged.
    /// </summary>
    private static void RequireOriginal(ArchivePlan plan, ArchiveRetainedBinding? original)
    {
        if (plan.Baseline is null)
        {
            if (original is not null || plan.NativeBaseline is not null) throw Changed();
            return;
        }
        // The stored time is seconds plus nanoseconds; the nanoseconds are added as 100 ns ticks,
        // so 1,700,000,000 seconds with 500 ns adds 5 ticks before the comparison.
        if (plan.NativeBaseline is null || original?.Reviewed.Matches(plan.NativeBaseline) is not true ||
            original.Reviewed.Version.Length != plan.Baseline.Length ||
            original.Reviewed.Version.Sha256 != plan.Baseline.Sha256Hex ||
            original.Reviewed.MemberModified is not { } modified ||
            DateTimeOffset.FromUnixTimeSeconds(modified.Seconds).AddTicks(modified.Nanoseconds / 100).UtcTicks
                != plan.Baseline.LastWriteUtcTicks)
            throw Changed();
    }

    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged,
        "The archive's native identity, content, timestamp or security metadata changed after the queued review.");

    /// <summary>Discards unpublished staging and reports temporary files that were kept because they could not be removed safely.</summary>
    internal static void DiscardStaging(IArchiveJobNativeScope<T> native, ArchiveJobExecution execution)
    {
        // kept starts true so that if DiscardUnpublished throws, the staging counts as kept and
        // the warning is still raised, with the exception message as its details.
        var kept = true;
        string? blocked = null;
        string? failure = null;
        try
        {
            (kept, blocked, failure) = native.DiscardUnpublished(execution.Journal, CancellationToken.None);
        }
        catch (Exception error) when (error is not OutOfMemoryException) { failure = error.Message; }
        // No issue is reported when the scope says nothing was kept.
        if (!kept) return;

        // The issue is attached to the blocked path when one was reported, otherwise to the
        // archive path; TargetIsLocal is set only together with a blocked path.
        execution.Job.AddIssue(new JobIssue(IssueSeverity.Warning, blocked ?? execution.Plan.ArchivePath,
            "The archive was not changed. LanteZo could not safely remove its unfinished temporary files and kept them for review; Interrupted operations offers their reviewed removal.",
            StepOutcome.CanceledBeforeChange) { TargetPath = blocked, TargetIsLocal = blocked is null ? null : true, Details = failure });
    }

    /// <summary>
    /// Example: 1 gives "Replace 1 existing member"; 1200 gives "Replace 1,200 existing members",
    /// with N0 grouping following the current culture.
    /// </summary>
    internal static string ReplacementActionLabel(long count)
        => count == 1 ? "Replace 1 existing member" : $"Replace {count:N0} existing members";

    /// <summary>
    /// Review wording appends a definition of a CAB folder to the sentence; CabResultDetail returns
    /// the same sentence without it.
    /// </summary>
    internal static string? CabReviewDetail(ArchiveCabReviewFacts facts)
    {
        var detail = CabReviewDetailCore(facts, review: true);
        return detail is null ? null : detail + " A CAB folder is a group of files compressed together.";
    }

    internal static string? CabResultDetail(ArchiveCabReviewFacts facts) => CabReviewDetailCore(facts, review: false);

    /// <summary>
    /// Builds one sentence from up to four clauses in fixed order: raw folders, re-encoded folders,
    /// removed folders, then a new folder. Only the first clause carries the "CAB folder(s)" noun.
    /// Review mode uses present tense ("are copied"), and result mode drops the verb ("copied").
    /// Example: 2 raw and 1 removed folder in review mode give "Cabinet: 2 CAB folders are copied
    /// unchanged, 1 is removed." Returns null when no clause applies.
    /// </summary>
    internal static string? CabReviewDetailCore(ArchiveCabReviewFacts facts, bool review)
    {
        var parts = new List<string>();
        static void Folders(int count, string? size, string verb, ref List<string> parts, bool review)
        {
            // Counts other than 1 are formatted with invariant N0 through Text.
            var noun = count == 1 ? "1" : Text($"{count:N0}");
            var suffix = parts.Count == 0 ? count == 1 ? " CAB folder" : " CAB folders" : "";
            var progressive = !review ? "" : count == 1 ? " is" : " are";
            parts.Add($"{noun}{suffix}{(size is null ? "" : " (" + size + ")")}{progressive} {verb}");
        }
        if (facts.RawFolders > 0)
            Folders(facts.RawFolders, null, "copied unchanged", ref parts, review);
        if (facts.ReencodedFolders > 0)
            Folders(facts.ReencodedFolders, CabTexts.Size(facts.ReencodedBytes), "compressed again", ref parts, review);
        if (facts.RemovedFolders > 0)
            Folders(facts.RemovedFolders, null, "removed", ref parts, review);
        // A NewFolderBytes of 0 still adds the new-folder clause; only negative values leave it
        // out.
        if (facts.NewFolderBytes >= 0)
            parts.Add((parts.Count == 0 ? "a new CAB folder" : "a new one") + (review ? " is added (" : " added (")
                + CabTexts.Size(facts.NewFolderBytes) + ", " + CabTexts.Method(facts.NewFolderType, true) + ")");
        return parts.Count == 0 ? null : "Cabinet: " + string.Join(", ", parts) + ".";
    }

    /// <summary>
    /// Formats with the invariant culture, so digit grouping here does not follow the user's
    /// locale.
    /// </summary>
    internal static string Text(FormattableString text) => FormattableString.Invariant(text);
    /// <summary>
    /// Mutable state for one job run, shared by its steps; the fields initialised with null! must
    /// be assigned before any member that reads them is called.
    /// </summary>
    private sealed class Run
    {
        public Job job = null!;
        public ArchivePlan request = null!;
        public ArchiveNativeJobBackend<T> backend = null!;
        public IArchiveJobNativeScope<T> native = null!;
        public ArchiveRetainedBinding? original;
        public CancellationToken ct;
        /// <summary>
        /// Earliest Environment.TickCount64 value at which ShowCurrent may update the job's current
        /// item again.
        /// </summary>
        public long nextShown;
        public ArchiveRetainedBinding? target;
        public ArchiveJobPublication? published;
        public ArchiveWorkflowReview? review;
        public ArchiveAssessment? source;
        public ArchiveCapturedSelection? selection;

        /// <summary>
        /// Counts every skipped and excluded item as skipped, using checked addition so an
        /// overflowing sum throws. When sources were to be moved, it marks each requested root as
        /// failed. It then sets the "nothing added" summary, and warn also raises that summary as a
        /// warning issue.
        /// </summary>
        internal void ReportNothingAdded(int skipped, int excluded, bool warn)
        {
            job.AddTotals(checked(skipped + excluded), 0);
            for (var i = 0; i < skipped + excluded; i++) job.ItemSkipped();
            if (request.MoveSources)
                for (var i = 0; i < request.Changes.Count; i++) job.RootFailed(i);
            job.SetSummary(ArchiveWriteMessages.NothingAdded(backend.Format == ArchiveWriteFormat.Cab,
                original is null, skipped, excluded));
            if (warn) job.AddIssue(new JobIssue(IssueSeverity.Warning, request.ArchivePath, job.Summary, StepOutcome.Skipped));
            job.SetCurrent(null);
        }
        internal Stream OpenOriginalView() => original!.File.OpenReadView(original.Reviewed, ct);
        internal Stream OpenOriginalStream() => original!.File.OpenReadView(original.Reviewed, ct);
        /// <summary>
        /// Throttles display updates to one per 250 ms: a call before nextShown returns without
        /// changing the current item.
        /// </summary>
        internal void ShowCurrent(string name)
        {
            var now = Environment.TickCount64;
            if (now < Interlocked.Read(in nextShown)) return;
            Interlocked.Exchange(ref nextShown, now + 250);
            job.SetCurrent(name);
        }
        /// <summary>
        /// Compares by reviewed version identity and requires target to be set.
        /// </summary>
        internal bool IsTarget(ArchiveRetainedBinding input) => input.Reviewed.Version.Identity == target!.Reviewed.Version.Identity;
        internal void EnterPhase(ArchiveJobPhase value)
        {
            // Every phase except Rebuilding shows the archive path as the current item.
            if (value != ArchiveJobPhase.Rebuilding) job.SetCurrent(request.ArchivePath);
            job.SetArchivePhase(value);
        }
        internal void ReviewPublication(bool full, CancellationToken token) => native.ReviewPublication(published!, full, token);
        /// <summary>
        /// Returns true only when existing members are to be replaced. With the Skip policy, or
        /// when there are no replacement or mandatory-skip names, it returns false without asking.
        /// The Replace policy returns true unless every replacement name is a duplicate. Otherwise
        /// the user is asked, and Proceed is offered only when a replacement remains. Example: 3
        /// replacement names with 1 duplicate give replacementNames 2 and the label "Replace 2
        /// existing members".
        /// </summary>
        internal bool ConfirmConflicts()
        {
            if (request.AddConflictPolicy == ArchiveAddConflictPolicy.Skip ||
                review!.ReplacementNames + review.MandatorySkippedNames == 0) return false;
            var replacementNames = review.ReplacementNames - review.DuplicateReplacementNames;
            if (request.AddConflictPolicy == ArchiveAddConflictPolicy.Replace) return replacementNames != 0;
            job.Checkpoint();
            var actions = replacementNames == 0
                ? new[] { DecisionAction.CancelJob, DecisionAction.Skip }
                : new[] { DecisionAction.CancelJob, DecisionAction.Skip, DecisionAction.Proceed };
            var skips = new List<string>();
            if (review.DuplicateReplacementNames > 0)
                skips.Add(review.DuplicateReplacementNames == 1 ? "1 duplicated name" : $"{review.DuplicateReplacementNames:N0} duplicated names");
            if (review.MandatorySkippedNames > 0)
                skips.Add(review.MandatorySkippedNames == 1 ? "1 file/folder conflict" : $"{review.MandatorySkippedNames:N0} file/folder conflicts");
            // Skip is the initial action, and the prompt's key combines a fixed prefix with the
            // source catalog revision, or with the job id when there is no source assessment.
            var decision = job.Ask(new ConfirmRequest("Names already in the archive",
                (replacementNames switch
                {
                    1 => "1 incoming name can replace an existing file. ",
                    0 => "",
                    _ => $"{replacementNames:N0} incoming names can replace one existing file each. "
                })
                + (skips.Count == 0 ? "" : string.Join(" and ", skips) + " will be skipped either way; skipped originals stay where they are. ")
                + "Choose Skip to keep all existing members.\n"
                + ArchiveJobReviewText.Samples(review.ReplacementSamples.Concat(review.MandatorySkipSamples)),
                request.ArchivePath, "archive-add-conflicts-" + (source?.CatalogRevision ?? job.Id.ToString("N")), actions)
            { InitialAction = DecisionAction.Skip, ProceedLabel = ReplacementActionLabel(replacementNames), OffersApplyToAll = false });
            if (decision.Action == DecisionAction.Skip) return false;
            if (decision.Action == DecisionAction.Proceed && replacementNames != 0) return true;
            // Any other answer cancels the job before returning false.
            job.Cancel();
            job.Checkpoint();
            return false;
        }
        /// <summary>
        /// Collects one part per condition that needs consent: replacements, exclusions and 7z
        /// timestamp precision, plus CAB omitted folders, adjusted times and costly changes. It
        /// then asks once, or returns without asking when no part applies. Any answer other than
        /// Proceed cancels the job.
        /// </summary>
        internal void ConfirmChanges(bool includeReplacements, ArchiveCabReviewFacts? cab)
        {
            var parts = new List<(string Title, string Text, string Key, string Acknowledge)>();
            var samples = new List<string>();
            // Replacements are listed only when includeReplacements is set; the acknowledge label
            // counts replaced occurrences, not names.
            if (includeReplacements && review!.ReplacementNames > 0)
            {
                parts.Add(("Replace archive members?",
                    $"Replace {(review.ReplacedOccurrences == 1 ? "1 existing entry" : $"{review.ReplacedOccurrences:N0} existing entries")} under {(review.ReplacementNames == 1 ? "1 name" : $"{review.ReplacementNames:N0} names")}.",
                    "archive-replace", ArchiveNativeJobBackend<T>.ReplacementActionLabel(review.ReplacedOccurrences)));
                samples.AddRange(review.ReplacementSamples);
            }
            if (review!.ExcludedCount > 0)
            {
                parts.Add(("Leave unsupported source items out?", $"{review.ExcludedCount:N0} links, special files or unrepresentable names will be left out of the archive. Their originals stay where they are.",
                    "archive-exclusions", "Continue with listed exclusions"));
                // Exclusion samples come from the captured selection; with no selection, only the
                // count is shown.
                samples.AddRange(selection?.ExclusionSamples.Select(sample => sample.MemberName) ?? Array.Empty<string>());
            }
            if (review.InputTimePrecisionChanges > 0)
                parts.Add(("Use 7z timestamp precision?", $"{review.InputTimePrecisionChanges:N0} added timestamps have finer precision than 7z's 100 ns units. Each is stored at the earlier 100 ns instant. The input files retain their exact timestamps.",
                    "archive-7z-precision", "Use 100 ns precision"));
            if (cab is not null && cab.OmittedDirectories > 0)
            {
                var oneFolder = cab.OmittedDirectories == 1;
                var stays = !request.MoveSources ? ""
                    : oneFolder ? "; it and the folders above it stay where they are"
                    : "; they and the folders above them stay where they are";
                parts.Add(("Leave out folders without files?",
                    $"A cabinet stores files only. {(oneFolder ? "1 folder" : Text($"{cab.OmittedDirectories:N0} folders"))} would hold no file in it and will not be added{stays}. Everything else is {(request.MoveSources ? "moved" : "added")} as planned.",
                    "archive-cab-directories", "Continue without them"));
                samples.AddRange(cab.OmittedDirectorySamples);
            }
            if (cab is not null && cab.AdjustedTimes > 0)
                parts.Add(("Store adjusted times?",
                    $"A cabinet stores times from 1980 to 2107. {(cab.AdjustedTimes == 1 ? "1 of the files has a time outside that range; it will be stored with the nearest time a cabinet can hold." : Text($"{cab.AdjustedTimes:N0} of the files have a time outside that range; each will be stored with the nearest time a cabinet can hold."))}",
                    "archive-cab-times", "Store adjusted times"));
            // The general cabinet part appears when any of these four conditions holds, and it
            // then also includes the folder sentence from CabReviewDetail.
            if (cab is not null && (cab.ReencodesBlocksWithoutChecksum || cab.ExtraCpu.TotalSeconds >= 60 ||
                                   cab.VanishedDirectories > 0 || cab.ReencodedNames > 0))
            {
                var lines = new List<string>();
                var folders = CabReviewDetail(cab);
                if (folders is not null) lines.Add(folders);
                if (cab.ReencodesBlocksWithoutChecksum)
                    lines.Add((cab.BlocksWithoutChecksum == 1 ? "1 of " : Text($"{cab.BlocksWithoutChecksum:N0} of "))
                        + (cab.Blocks == 1 ? "1 data block" : Text($"{cab.Blocks:N0} data blocks"))
                        + (cab.BlocksWithoutChecksum == 1 ? " has no checksum. Files that depend on it" : " have no checksum. Files that depend on these blocks")
                        + " could already be damaged. LanteZo will calculate new checksums when it recompresses the data.");
                if (cab.ExtraCpu.TotalSeconds >= 60)
                {
                    // Rounded up to whole minutes, so 90 seconds of extra CPU time shows as 2
                    // minutes; below 60 seconds no line is added.
                    var minutes = Math.Ceiling(cab.ExtraCpu.TotalMinutes);
                    lines.Add("Compressing " + CabTexts.Size(cab.LzxEncodedBytes) + " with LZX can take up to "
                        + (minutes == 1 ? "1 minute" : Text($"{minutes:N0} minutes")) + " of processing time.");
                }
                if (cab.VanishedDirectories > 0)
                    lines.Add(cab.VanishedDirectories == 1
                        ? "1 folder will no longer exist in the cabinet, because no file remains in it."
                        : Text($"{cab.VanishedDirectories:N0} folders will no longer exist in the cabinet, because no file remains in them."));
                if (cab.ReencodedNames > 0)
                    lines.Add((cab.ReencodedNames == 1
                        ? "1 file name that is stored without a UTF-8 mark"
                        : Text($"{cab.ReencodedNames:N0} file names that are stored without a UTF-8 mark"))
                        + " will be stored as UTF-8, with the characters LanteZo shows. Windows' extrac32 does not read UTF-8 names.");
                parts.Add(("Review this cabinet change", string.Join("\n", lines),
                    "archive-cab-change", "Continue"));
                samples.AddRange(cab.VanishedDirectorySamples);
            }
            if (parts.Count == 0) return;
            job.Checkpoint();
            // A single part supplies its own title, text, key and label. With several parts, the
            // texts are bulleted under a generic title and key, and the label names the
            // replacement count when replacements are included.
            var single = parts.Count == 1;
            var replace = includeReplacements && review!.ReplacementNames > 0;
            var title = single ? parts[0].Title : "Review this archive change";
            var text = (single ? parts[0].Text : string.Join("\n", parts.Select(part => "• " + part.Text)))
                + (samples.Count == 0 ? "" : "\n" + ArchiveJobReviewText.Samples(samples));
            var key = (single ? parts[0].Key : "archive-review") + "-" + (source?.CatalogRevision ?? job.Id.ToString("N"));
            var acknowledge = single ? parts[0].Acknowledge : replace ? ReplacementActionLabel(review!.ReplacedOccurrences) + " and continue" : "Continue with these changes";
            // CancelJob is the initial action, so accepting the default cancels the job.
            var decision = job.Ask(new ConfirmRequest(title, text, request.ArchivePath, key,
                [DecisionAction.CancelJob, DecisionAction.Proceed])
            { InitialAction = DecisionAction.CancelJob, ProceedLabel = acknowledge, OffersApplyToAll = false });
            if (decision.Action != DecisionAction.Proceed) { job.Cancel(); job.Checkpoint(); }
        }
    }
}
