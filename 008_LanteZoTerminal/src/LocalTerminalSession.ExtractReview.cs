/*
 * Draws the read-only evidence screen for interrupted archive jobs and the confirmation screen for
 * interrupted copy cleanup, and runs the extract, device-copy and recovery review that ends in a
 * copy job. OpenExtractReview checks the panels, stores a new ExtractReview in _extract, switches
 * to the review page and checks the destination and sources on a background task. Those results
 * are posted back to the owner thread and applied only if that same review is still current.
 * ExtractReviewKey drives the page and, on Enter, rechecks panel state under the _admission lock
 * before submitting. DrawDetails is the shared scrolling renderer for the detail text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Recovery;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Runs on the background check task before any destination or source check, so tests can hold
    /// a review in its unchecked state. Null means no pause. It is read once when a review opens,
    /// so changing it afterwards does not affect a check already running.
    /// </summary>
    internal Action? HoldExtractChecksForTests { get; set; }
    /// <summary>
    /// Fills the detail area with the recorded transactions of one interrupted archive job and
    /// returns the footer text. Only the first two transactions are shown in full, each with at
    /// most six sidecars and six unresolved artifacts. Nothing here touches the files; every path
    /// is shown as evidence text.
    /// </summary>
    private string DrawInterruptedArchive(
        TerminalFrame frame,
        InterruptedJob item)
    {
        var archive = item.ArchiveTransactions;
        // The header gives the job's 1-based position in the interrupted list, e.g.
        // _interruptedIndex 0 of 3 jobs reads as position 1 of 3.
        var paragraphs = new List<(string Text, FrameTone Tone)> {
            ($"{UiCount(_interruptedIndex + 1)}/{UiCount(_interrupted.Count)}  " +
                TerminalText.Evidence(item.Title), FrameTone.Accent),
            ("Journal  " + TerminalText.PathEvidence(item.JournalPath),
                FrameTone.Muted)
        };
        // A record problem is shown only when the text is non-empty.
        if (!string.IsNullOrEmpty(archive.Problem))
        {
            paragraphs.Add(("Record problem  " + TerminalText.Evidence(
                archive.Problem!), FrameTone.Warning));
        }
        // The summary says "recovery review required" only when the journal reports
        // RequiresReview; otherwise it says the transaction resolved.
        paragraphs.Add((
            Many(archive.Transactions.Count,
                "recorded archive transaction") +
            "; " + (archive.RequiresReview
                ? "recovery review required"
                : "transaction resolved"),
            FrameTone.Warning));
        // Transactions beyond the first two are reported only as a count further down.
        foreach (var transaction in archive.Transactions.Take(2))
        {
            paragraphs.Add(("RECORDED PHASE  " +
                transaction.Phase, FrameTone.Mark));
            paragraphs.Add(("ARCHIVE · public name  " +
                TerminalText.PathEvidence(transaction.ArchivePath),
                FrameTone.Target));
            paragraphs.Add(("STAGE · private name  " +
                TerminalText.PathEvidence(transaction.StagePath),
                FrameTone.Warning));
            // The retained previous-version line appears only when a retained path was recorded.
            if (transaction.RetainedPath is not null)
            {
                paragraphs.Add((
                    "RETAINED · previous version  " +
                    TerminalText.PathEvidence(transaction.RetainedPath),
                    FrameTone.Warning));
            }
            if (transaction.Original is { } original)
            {
                paragraphs.Add((
                    "Recorded original SHA-256  " + original.Sha256,
                    FrameTone.Muted));
            }
            if (transaction.Published is { } published)
            {
                paragraphs.Add((
                    "Recorded published SHA-256  " + published.Sha256,
                    FrameTone.Muted));
            }
            foreach (var sidecar in transaction.Sidecars.Take(6))
            {
                paragraphs.Add(("PRIVATE SIDECAR  " +
                    TerminalText.PathEvidence(sidecar.Path),
                    FrameTone.Muted));
            }
            // With 9 recorded sidecars, six are listed and a count of 3 more follows.
            if (transaction.Sidecars.Count > 6)
            {
                paragraphs.Add((Many(transaction.Sidecars.Count - 6,
                    "more private sidecar") +
                    " recorded.", FrameTone.Muted));
            }
            // Unresolved artifacts are capped at six, with no count line for the rest.
            foreach (var artifact in transaction.UnresolvedArtifacts.Take(6))
            {
                paragraphs.Add(("UNRESOLVED  " +
                    TerminalText.PathEvidence(artifact),
                    FrameTone.Warning));
            }
        }
        // With 5 transactions, two are detailed and the remaining 3 are reported with a pointer to
        // the journal.
        if (archive.Transactions.Count > 2)
        {
            paragraphs.Add((Many(archive.Transactions.Count - 2,
                "more transaction") + "; inspect the journal.",
                FrameTone.Warning));
        }
        // The same check picks both the closing paragraph and the returned footer, so the screen
        // never offers C while the footer says nothing can be removed. The text separates "does
        // not qualify" on Linux and macOS from "not available" elsewhere, because cleanup never
        // qualifies on other systems.
        bool cleanup = ArchiveCleanupQualifies(item);
        paragraphs.Add((cleanup
            ? "Recorded names are evidence only. C opens the native " +
              "cleanup review."
            : OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()
                ? "Recorded names are evidence only. This journal does " +
                    "not qualify for native cleanup; keep the records."
                : "Recorded names are evidence only. Native archive cleanup " +
                    "is not available on this system; keep the records.",
            FrameTone.Warning));
        DrawDetails(frame, paragraphs, 2, _height - 3);
        return cleanup
            ? "Archive evidence is read only. Exact cleanup requires a fresh "
                + "native review and your approval."
            : "Archive evidence is read only. Nothing is removed from here.";
    }

    /// <summary>
    /// Cleanup qualifies only on Linux or macOS, and only when the policy classifies the job as
    /// published-retained, update-not-published or candidate-only. Any other classification keeps
    /// the records.
    /// </summary>
    private static bool ArchiveCleanupQualifies(InterruptedJob job)
        => (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) &&
            new[] {
                ArchiveRetainedRecoveryKind.PublishedRetained,
                ArchiveRetainedRecoveryKind.UpdateNotPublished,
                ArchiveRetainedRecoveryKind.CandidateOnly
            }.Contains(
                ArchiveRetainedRecoveryPolicy.Classify(job));

    /// <summary>
    /// Draws the typed confirmation for removing an interrupted copy's artifact. The title changes
    /// when a pending cleanup review exists. Beyond the title, nothing is drawn unless a cleanup
    /// job and at least one of the two reviews are set. Each field prefers _cleanupReview and falls
    /// back to _pendingCleanupReview.
    /// </summary>
    private void DrawCleanupConfirm(TerminalFrame frame)
    {
        frame.Put(0, 0, _pendingCleanupReview is null
            ? "Delete incomplete copy artifact?"
            : "Finish interrupted copy cleanup?", true,
            tone: FrameTone.Warning);
        if (_cleanupJob is not { } job ||
            (_cleanupReview is null && _pendingCleanupReview is null)) return;
        var receipt = _cleanupReview?.Receipt ??
            _pendingCleanupReview!.Receipt;
        var observed = _cleanupReview?.ObservedLength ??
            _pendingCleanupReview!.ObservedLength;
        // When a pending review exists, its quarantine path is shown instead of the receipt's
        // artifact path.
        var displayArtifact = _pendingCleanupReview?.Pending.Quarantine ??
            receipt.Artifact;
        // The wording on recheck and removal differs between Windows and other systems. While
        // removal runs, the last line reports progress instead of the typing rule.
        var review = new[] {
            "Interrupted job " + TerminalText.Evidence(job.Title),
            "Recorded source " + TerminalText.PathEvidence(receipt.Source),
            "Reviewed destination " +
                TerminalText.PathEvidence(receipt.Destination),
            "Owned artifact " + TerminalText.PathEvidence(displayArtifact),
            $"Observed {UiCount(observed)} of " +
                $"{UiCount(receipt.ExpectedLength)} expected bytes",
            OperatingSystem.IsWindows()
                ? "Output, source bytes, parent and journal are rechecked " +
                    "before removal."
                : "The artifact, parent and journal will be checked again " +
                    "before removal.",
            "The original source and other destination files are kept.",
            _cleanupBusy
                ? OperatingSystem.IsWindows()
                    ? "Removing by held native handle…"
                    : "Removing through a private held directory…"
                : TypeWordRule(PermanentConfirmation)
        };
        // The details stop at _height - 4, which leaves rows for the input field, the problem line
        // and the key line.
        DrawDetails(frame, review, 2, _height - 4);
        // The confirmation field is hidden while removal is in progress, so no second confirmation
        // can be typed.
        if (!_cleanupBusy)
        {
            PutField(frame, _height - 3, TypeWordLabel(PermanentConfirmation),
                FrameTone.Warning);
        }
        // A recorded cleanup problem goes on the second-to-last row, cut to the screen width.
        if (_cleanupProblem is { } problem)
        {
            frame.Put(_height - 2, 0, TerminalText.Evidence(problem), limit: _width,
                tone: FrameTone.Warning);
        }
        frame.Put(_height - 1, 0, _cleanupBusy
            ? "Cleanup in progress"
            : FitKeys(_width, "Type delete, then Enter   PgUp/PgDn Scroll   Esc Keep it",
                "Type delete, then Enter   Esc Keep it"), tone: FrameTone.Warning);
    }
    /// <summary>
    /// Convenience overload: every paragraph is drawn in the default tone.
    /// </summary>
    private void DrawDetails(TerminalFrame frame, IEnumerable<string> paragraphs,
        int start, int end)
        => DrawDetails(frame, paragraphs.Select(text =>
            (text, FrameTone.Default)), start, end);

    /// <summary>
    /// Scroll markers are emphasized only when output is both ASCII-only and colorless, because
    /// tone cannot set them apart then.
    /// </summary>
    private static bool MarkEmphasis => TerminalText.AsciiOnly && TerminalText.NoColor;

    /// <summary>
    /// Wraps every paragraph to width - 1, which keeps the last column free for scroll markers. It
    /// draws the wrapped lines into rows start to end - 1, beginning at _detailOffset, and stores
    /// the row count in _detailRows.
    /// </summary>
    private void DrawDetails(
        TerminalFrame frame,
        IEnumerable<(string Text, FrameTone Tone)> paragraphs,
        int start, int end)
    {
        _detailRows = Math.Max(1, end - start);
        var available = Math.Max(1, _width - 1);
        var wrapped = paragraphs.SelectMany(paragraph =>
            TerminalText.WordWrap(paragraph.Text, available)
                .Select(line => (line, paragraph.Tone)))
            .ToArray();
        // The offset is clamped to the last full page. For example, 10 wrapped lines in 4 rows
        // allow offsets 0 to 6, so any larger stored offset lands on 6. When the content fits, the
        // offset becomes 0.
        _detailOffset = Math.Clamp(_detailOffset, 0,
            Math.Max(0, wrapped.Length - (end - start)));
        // Fewer rows than available are drawn when the wrapped text is short.
        var visible = Math.Min(end - start, wrapped.Length - _detailOffset);
        for (var i = 0; i < visible; i++)
        {
            var (text, tone) = wrapped[i + _detailOffset];
            frame.Put(start + i, 0, text, tone: tone);
        }
        // A marker appears only when rows are drawn and text lies hidden above or below them.
        var above = visible > 0 && _detailOffset > 0;
        var below = visible > 0 && _detailOffset + visible < wrapped.Length;
        // With a single visible row, both markers would fall on the same cell, so one combined
        // glyph is drawn there.
        if (above && below && visible == 1)
        {
            frame.Put(start, Math.Max(0, _width - 1),
                TerminalGlyphs.MoreBothWays, MarkEmphasis, tone: FrameTone.Muted);
        }
        else
        {
            if (above)
            {
                frame.Put(start, Math.Max(0, _width - 1), "▲",
                    MarkEmphasis, tone: FrameTone.Muted);
            }
            if (below)
            {
                // The down marker goes on the last drawn row, which may lie above end - 1 when the
                // text is short.
                frame.Put(start + visible - 1,
                    Math.Max(0, _width - 1), "▼", MarkEmphasis, tone: FrameTone.Muted);
            }
        }
    }

    /// <summary>
    /// Opens the extract, recover or device-copy review for the active panel's selection, or for an
    /// explicit selection of collected results. The method runs twice: the first call with
    /// targetChecked false only asks WhenPathAllowed about the target path, and its callback
    /// re-enters with targetChecked true to build the review.
    /// </summary>
    private void OpenExtractReview(
        IReadOnlyList<ItemRef>? selected = null,
        Location? resultOrigin = null,
        bool targetChecked = false)
    {
        // Does nothing while the session is waiting to exit.
        if (ExitPending()) return;
        var archive = Active.Location;
        // Without an explicit selection, the active panel must be inside an archive or at a
        // recovery or MTP location.
        if (archive is null || (selected is null && !InArchive(Active) &&
            archive.Scheme is not "recovery" and not "mtp"))
            return;
        var recovery = archive.Scheme == "recovery";
        var device = archive.Scheme == "mtp";
        var instruction = recovery
            ? "Recover into a local folder: open one in the TARGET panel."
            : device
                ? "Copy device items into a local folder: open one in the TARGET panel."
                : "Extract into a local folder: open one in the TARGET panel.";
        var destination = Target.Location;
        // The target panel must show a local file-system folder; otherwise the status line says
        // what to open.
        if (destination is null || !destination.IsFileSystem) { _status = instruction; return; }
        if (!targetChecked)
        {
            // Passes a snapshot of the current panel or page view, taken before the callback comes
            // back.
            WhenPathAllowed(destination.Path, VisiblePage == Page.Panels ? PanelAsNow() : PageAsNow(),
                () => OpenExtractReview(selected, resultOrigin, true), instruction);
            return;
        }
        // An explicit selection is used as given. The panel selection is filtered to files and
        // directories only.
        var members = (selected?.ToArray() ?? Active.GetSelection()
            .Where(item => item.Kind is EntryKind.File or EntryKind.Directory).ToArray());
        // An empty selection only leaves a status message; it never opens a review.
        if (members.Length == 0)
        {
            _status = recovery
                ? "Mark or focus deleted items to recover."
                : device
                    ? "Mark or focus device files or folders to copy."
                    : "Mark or focus the members to extract.";
            return;
        }
        // Every MTP item must be a file or folder, have a provider object identity and not be
        // unavailable. A file with a negative size, which the message treats as unknown, also
        // blocks the review.
        if (device && members.Any(member =>
            member.Kind is not (EntryKind.File or EntryKind.Directory) ||
            member.Kind == EntryKind.File && member.Size < 0 ||
                string.IsNullOrEmpty(member.ProviderSourceIdentity) ||
                member.Flags.HasFlag(EntryFlags.Unavailable)))
        {
            _status = FitKeys(_width,
                "MTP copy needs available files or folders with object IDs; file sizes must be known. Clear other marks.",
                "MTP copy needs available items with object IDs and known sizes.",
                "MTP copy needs items with IDs and known sizes.");
            return;
        }
        if (recovery)
        {
            // In recovery, an unavailable item has no content to recover. With no marks and
            // exactly one focused item, the message is chosen from its recovery tag: an unreadable
            // volume, name-only, overwritten with a guessed run, or simply overwritten. Otherwise
            // a generic message asks to clear the mark.
            if (members.Any(member => member.Flags.HasFlag(EntryFlags.Unavailable)))
            {
                _status = Active.MarkedCount == 0 && members.Length == 1
                    ? members[0].RecoveryDetails switch
                    {
                        RecoveryVolumeTag =>
                            FitKeys(_width,
                                "LanteZo could not read this volume's file system; nothing in it can be recovered.",
                                "This volume's file system is unknown; nothing to recover."),
                        RecoveryEntryTag { State: RecoveryState.NameOnly } =>
                            FitKeys(_width,
                                "Only this item's name survives; there is no content to recover.",
                                "Only the name survives; nothing to recover."),
                        RecoveryEntryTag
                            { State: RecoveryState.OverwrittenFrom } tag
                            when tag.RunGuessed =>
                            FitKeys(_width,
                                "Its first cluster holds other data now, and LanteZo cannot locate the rest; nothing to recover.",
                                "Its start holds other data now; the rest cannot be located. Nothing to recover.",
                                "Its start is overwritten; nothing to recover."),
                        RecoveryEntryTag
                            { State: RecoveryState.OverwrittenFrom } =>
                            FitKeys(_width,
                                "Other data uses this item's space now; there is no content to recover.",
                                "Overwritten; nothing to recover."),
                        _ => "This item has no content to recover."
                    }
                    : FitKeys(_width,
                        "A selected item is name-only or overwritten. Clear that mark and review recoverable items.",
                        "A selected item is name-only or overwritten; clear that mark first.",
                        "A selected item has no content; clear that mark.");
                return;
            }
        }
        // Counts distinct containers among the non-local members, and only for collected results.
        // For example, four members from two archives plus one local file give 2, and because a
        // local file is present the label reads local files plus 2 archives.
        var archiveSources = resultOrigin is null
            ? 0
            : members.Where(item => !item.Parent.IsFileSystem)
                .Select(item => item.Parent.Container).Distinct().Count();
        // Uses the file name of the outer path, or empty when there is none.
        var origin = Path.GetFileName(OuterPath(archive) ?? "");
        var mixedLocal = resultOrigin is not null &&
            members.Any(item => item.Parent.IsFileSystem);
        // Device reviews label the origin with the provider's display path. Archive reviews use
        // the outer file name, and collected results use the counts above.
        var originLabel = device
            ? Active.Provider.GetDisplayPath(archive)
            : resultOrigin is null
                ? origin
                : mixedLocal
                    ? $"local files + {Many(archiveSources, "archive")}"
                    : Many(archiveSources, "archive");
        // The new review is stored in _extract. The posted result later compares against this
        // exact instance, so a newer or closed review is never updated by an older check.
        var review = _extract = new ExtractReview(members, archive, Active, Active.MarkRevision,
            destination, originLabel, resultOrigin, recovery);
        _page = Page.ExtractReview;
        var files = _jobs.FileOperations;
        // Read on the UI thread before the task starts, so the task uses the value current at open
        // time.
        var hold = HoldExtractChecksForTests;
        // Runs the checks off the UI thread and discards the task. Results reach the review only
        // through the TryPost below.
        _ = Task.Run(() =>
        {
            hold?.Invoke();
            DestinationPathReview? reviewed = null;
            Dictionary<ItemRef, SourcePathReview>? reviewedLocal = null;
            string? error = null;
            bool sourcesReady = false;
            try
            {
                // Captures the destination path state. On Enter it becomes ExpectedDestinationPath
                // for the submitted job.
                reviewed = DestinationPathReview.Capture(
                    destination.Path, files, () => { });
                // In a mixed set, each local member must still be a plain file that matches its
                // saved selection metadata. Its captured review must not be a directory or link,
                // and must have an identity and a mount id. Any mismatch throws an IOException,
                // which the catch turns into the review's problem.
                if (review.MixedLocal)
                {
                    reviewedLocal = new Dictionary<ItemRef, SourcePathReview>();
                    foreach (var item in members.Where(
                        candidate => candidate.Parent.IsFileSystem))
                    {
                        if (item.Kind != EntryKind.File ||
                            item.FileSystemPath is not { } path ||
                            !SourcePathReview.MatchesSelectionMetadata(item, files))
                            throw new IOException(
                                "A collected local file changed since its " +
                                "reference was saved. Refresh the original and " +
                                "review again.");
                        var source = SourcePathReview.Capture(path, files);
                        if (source is null ||
                            source.Info.IsDirectory ||
                            source.Info.IsLink ||
                            source.Identity is null ||
                            source.MountId is null)
                            throw new IOException(
                                "A collected local file changed since its " +
                                "reference was saved. Refresh the original and " +
                                "review again.");
                        reviewedLocal.Add(item, source);
                    }
                }
                // Groups members by scheme, and every group must pass. "fs" groups pass only on
                // Linux, and only when each item's captured review still matches its path. Any
                // other scheme passes only when its provider implements ISelectedSourceReview and
                // confirms the items. A local group on another system therefore always leaves
                // sourcesReady false.
                sourcesReady = members.GroupBy(item => item.Parent.Scheme).All(
                    group => group.Key == "fs"
                        ? OperatingSystem.IsLinux() &&
                            reviewedLocal is not null &&
                            group.All(item => reviewedLocal.TryGetValue(
                                item, out var source) &&
                                item.FileSystemPath is { } path &&
                                source.Matches(path, files, () => { }))
                        : _providers.Get(group.Key) is
                            ISelectedSourceReview selection &&
                            selection.MatchesSelectedSources(
                                group.ToArray(), CancellationToken.None));
                if (!sourcesReady)
                {
                    // The message is chosen by review kind, so the user knows whether to rescan,
                    // refresh the device or refresh an original.
                    error = recovery
                        ? "The selected image or deleted-item evidence changed or " +
                            "lacks a stable identity. Rescan and review again."
                        : device
                            ? "A selected device object changed or could not be " +
                                "checked. Refresh the device and review again."
                            : review.MixedLocal
                                ? "A selected local or archive original changed or " +
                                    "could not be checked. Refresh it and review " +
                                    "again."
                                : "A selected archive member changed or could not " +
                                    "be checked. Refresh its original and review " +
                                    "again.";
                }
            }
            catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException or ArgumentException or
                InvalidDataException or NotSupportedException or InvalidOperationException)
            {
                // Only the listed exception types become a problem message here.
                error = "Source or destination check failed: " + exception.Message;
            }
            // Applied on the owner thread. It is dropped if the session was disposed or _extract
            // now holds a different review, e.g. after Esc and a reopen.
            _owner.TryPost(() =>
            {
                if (_disposed || !ReferenceEquals(_extract, review)) return;
                review.Reviewed = reviewed;
                review.ReviewedLocalSources = reviewedLocal;
                review.SourcesReady = sourcesReady;
                review.Problem = error;
                review.Checked = true;
                Changed?.Invoke();
            });
        });
    }

    /// <summary>
    /// Handles keys on the review page. In details mode, Up, Down, PageUp, PageDown, Home and End
    /// scroll the detail text, and Left and Right change the inspected member. Otherwise those keys
    /// move the inspected member. Enter submits only after a successful background check.
    /// </summary>
    private void ExtractReviewKey(KeyChord key)
    {
        var review = _extract;
        // With no review, the page falls back to the panels.
        if (review is null) { _page = Page.Panels; return; }
        // The first Escape leaves details mode; the second closes the review without writing
        // anything.
        if (key == new KeyChord("Escape") && review.Details)
        {
            review.Details = false;
            review.DetailOffset = 0;
        }
        else if (key == new KeyChord("Escape"))
        {
            _extract = null;
            // Returns to the recovery evidence page only if the review came from there and that
            // evidence still exists.
            _page = review.ReturnPage == Page.RecoveryEvidence && _recoveryEvidence is not null
                ? Page.RecoveryEvidence : Page.Panels;
            _status = (review.Recovery ? "Recovery" : review.Device || review.MixedLocal ? "Copy" : "Extraction") + " review closed; nothing was written.";
        }
        else if (key.Mods == KeyMods.None)
        {
            // A page step is the number of body rows, at least 1.
            var step = Math.Max(1, review.BodyRows);
            switch (key.Key)
            {
                case "F3":
                    review.Details = !review.Details;
                    review.DetailOffset = 0;
                    break;
                case "Up" when review.Details:
                    review.DetailOffset = Math.Max(0, review.DetailOffset - 1); break;
                case "Up":
                    review.InspectIndex = Math.Max(0, review.InspectIndex - 1); break;
                case "Down" when review.Details: review.DetailOffset++; break;
                case "Down":
                    // Members is never empty here, because OpenExtractReview returns before
                    // building a review with no members. Count - 1 is therefore a valid index.
                    review.InspectIndex = Math.Min(review.Members.Count - 1,
                        review.InspectIndex + 1);
                    break;
                case "Left" when review.Details:
                    review.InspectIndex = Math.Max(0, review.InspectIndex - 1);
                    review.DetailOffset = 0;
                    break;
                case "Right" when review.Details:
                    review.InspectIndex = Math.Min(review.Members.Count - 1,
                        review.InspectIndex + 1);
                    review.DetailOffset = 0;
                    break;
                case "PageUp" when review.Details:
                    review.DetailOffset = Math.Max(0, review.DetailOffset - step); break;
                case "PageUp":
                    review.InspectIndex = Math.Max(0, review.InspectIndex - step); break;
                case "PageDown" when review.Details: review.DetailOffset += step; break;
                case "PageDown":
                    review.InspectIndex = Math.Min(review.Members.Count - 1,
                        review.InspectIndex + step);
                    break;
                case "Home" when review.Details: review.DetailOffset = 0; break;
                case "Home":
                    review.InspectIndex = 0; break;
                case "End" when review.Details: review.DetailOffset = int.MaxValue; break;
                case "End":
                    review.InspectIndex = Math.Max(0, review.Members.Count - 1);
                    break;
                // F2 switches between Ask and Skip; any other policy value becomes Ask.
                case "F2":
                    review.Conflicts = review.Conflicts == ConflictPolicy.Ask
                        ? ConflictPolicy.Skip : ConflictPolicy.Ask;
                    break;
                // This case comes first, so Enter while acceptance is blocked by size only sets
                // _sizeBlockedApproval, even after checks have passed.
                case "Enter" when !CanAccept:
                    _sizeBlockedApproval = true;
                    break;
                // Submits only when the check finished, a destination review was captured, the
                // sources are ready and no problem is recorded. Enter before the check finishes
                // matches no case and does nothing.
                case "Enter" when review.Checked && review.Reviewed is not null &&
                    review.SourcesReady && review.Problem is null:
                    {
                        var reviewed = review.Reviewed;
                        bool submitted;
                        // Under _admission, submission is refused while the session is exiting
                        // when idle or has lost the foreground. The panels are then compared with
                        // the review's snapshot.
                        lock (_admission)
                        {
                            submitted = !_exitWhenIdle && !_foregroundLost;
                            if (submitted)
                            {
                                // The target, source location, mark revision, readiness and
                                // refresh state must all be unchanged since the review opened.
                                if (Target.Location != review.Destination ||
                                    Active.Location != review.Source ||
                                    Active.MarkRevision != review.MarkRevision ||
                                    Active.State != ListingState.Ready ||
                                    Active.IsRefreshing)
                                {
                                    review.Problem = "A panel moved since this " +
                                        "review; press Esc and review again.";
                                    // Leaves the lock and the switch with the review still open
                                    // and the problem shown.
                                    break;
                                }
                                // For collected results, the provider's working set must still
                                // exist and contain every member.
                                if (review.ResultOrigin is { } owner &&
                                    !(_providers.For(owner) is ResultSetProvider results &&
                                        results.Get(owner) is { } working &&
                                        review.Members.All(working.Contains)))
                                {
                                    review.Problem = "A collected reference changed. " +
                                        "Review the working set again.";
                                    break;
                                }
                                try
                                {
                                    // Passes the captured local-source and destination reviews and
                                    // requires a matching listing revision, so the job can refuse
                                    // sources or a destination that changed after review.
                                    // Collected results are flattened into the destination.
                                    var job = _jobs.SubmitWithRegistration(new JobRequest
                                    {
                                        Kind = JobKind.Copy,
                                        Sources = review.Members,
                                        Destination = review.Destination,
                                        Options = new TransferOptions
                                        {
                                            Conflicts = review.Conflicts,
                                            Flatten = review.ResultOrigin is not null
                                        },
                                        ExpectedSources = review.ReviewedLocalSources,
                                        ExpectedDestinationPath = reviewed,
                                        RequireSourceListingRevision = true,
                                        Description = review.Recovery
                            ? $"Recover {Many(review.Members.Count, "item")} from {review.ArchiveName}"
                            : review.Device
                                ? $"Copy {Many(review.Members.Count, "device item")} from {review.ArchiveName}"
                            : review.MixedLocal
                                ? $"Copy {Many(review.Members.Count, "local + archive original")}"
                                : $"Extract {Many(review.Members.Count, "member")} of {review.ArchiveName}"
                                    }, job =>
                                    {
                                        // Registration records the review's origin, source
                                        // location and mark revision for the new job.
                                        _origins.TryAdd(job,
                                            (review.Origin, review.Source,
                                             review.MarkRevision));
                                    });
                                    _status = review.Recovery
                                        ? $"{job.ShortId} recovers " +
                                            $"{Many(review.Members.Count, "item")} - F12 shows it."
                                        : $"{job.ShortId} " +
                                            $"{(review.MixedLocal || review.Device ? "copies" : "extracts")} " +
                                            $"{Many(review.Members.Count, "item")} - F12 shows it.";
                                    // On success, the review and any recovery evidence are cleared
                                    // and the panels return.
                                    _extract = null;
                                    _recoveryEvidence = null;
                                    _page = Page.Panels;
                                }
                                catch (Exception exception) when (exception is
                                    InvalidOperationException or IOException or
                                    UnauthorizedAccessException)
                                {
                                    // A refused submission keeps the review open with the
                                    // exception's message.
                                    review.Problem = exception.Message;
                                }
                            }
                        }
                    }
                    break;
                // Checked but not accepted: an existing problem is kept, and a generic one is set
                // only if none was recorded.
                case "Enter" when review.Checked:
                    review.Problem ??= "The source and destination could not be checked; review again.";
                    break;
            }
        }
    }
}
