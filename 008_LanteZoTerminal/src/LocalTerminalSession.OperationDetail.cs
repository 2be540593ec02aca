/*
 * Draws the operation detail screen for one job: a header, the state, count rows, the destination,
 * a switchable list of source roots or retained issues, an evidence panel for the selected entry
 * and a key hint line fitted to the width. It also draws the progress bar, rate and ETA for a job,
 * keeping one progress estimator per job in _operationProgress and feeding it a new sample on each
 * draw. Small formatters turn durations, rates, byte counts, enum names and root outcomes into
 * short text. Most text from a job passes through TerminalText.Evidence or PathEvidence before it
 * is drawn. OperationDetailCountRows is used for both layout and drawing, so both see the same
 * number of count rows for a given width.
 */
using LanteZo.Core.Jobs;
using LanteZo.Core.Permissions;
using LanteZo.Platform.Windows;
using LanteZo.Recovery;
using Terminal.Gui.App;
using Terminal.Gui.Input;
using InputMouseFlags = Terminal.Gui.Input.MouseFlags;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Suffix that FitNote always appends; its character length is also subtracted from the width
    /// budget when the sentence must be cut.
    /// </summary>
    private const string ShowsAll = " (D shows all)";

    /// <summary>
    /// Returns the first variant whose width after HostText fits, so callers list the longest
    /// variant first. If none fits, the last variant is returned even when it is still too wide.
    /// Example: at width 40 with variants 60 and 35 cells wide, the second is returned.
    /// </summary>
    private string FitKeys(int width, params string[] variants)
    {
        foreach (string variant in variants)
            if (TerminalText.Width(HostText(variant)) <= width)
                return variant;
        return variants[^1];
    }

    /// <summary>
    /// Same search as FitKeys, but each variant is measured as written, without passing through
    /// HostText.
    /// </summary>
    private static string FitKeysAsWritten(int width, params string[] variants)
    {
        foreach (string variant in variants)
            if (TerminalText.Width(variant) <= width)
                return variant;
        return variants[^1];
    }

    // The first sentence of a message, with a pointer to the full detail.
    private string FitNote(string message)
    {
        // The message is escaped before the cut so the search and the width are measured on the
        // text that will be drawn. A ". " at index 0 is ignored, and the period is kept. Example:
        // "Copy failed. Disk full." gives "Copy failed. (D shows all)".
        string text = TerminalText.Evidence(message);
        int stop = text.IndexOf(". ", StringComparison.Ordinal);
        string sentence = stop > 0 ? text[..(stop + 1)] : text;
        // The budget is _width - 1. A sentence that is too long is cut by TailCell to the
        // remaining width, but never to fewer than 10 cells.
        if (TerminalText.Width(sentence + ShowsAll) <= _width - 1)
            return sentence + ShowsAll;
        return TerminalText.TailCell(sentence,
            Math.Max(10, _width - 1 - ShowsAll.Length)) + ShowsAll;
    }

    /// <summary>
    /// Draws the accounting line at bottom - 3 and the current item at bottom - 1. The estimator is
    /// created the first time a job is drawn and is then reused. The last sample field tells it
    /// whether time is counting toward progress: the job is running and not paused.
    /// </summary>
    private void DrawOperationProgress(TerminalFrame frame, Job job, int bottom)
    {
        if (!_operationProgress.TryGetValue(job, out var progress))
            _operationProgress[job] = progress = new();
        long done = job.WorkBytesDone, total = job.WorkBytesTotal;
        var estimate = progress.Update(new ProgressSample(job.ElapsedSinceStart, done,
            total, job.ItemsDone + job.ItemsSkipped + job.ItemsFailed,
            job.ItemsTotal, job.TotalsFinal, job.State == JobState.Running && !job.IsPaused));
        int accountedRow = bottom - 3;
        // A failed or cancelled job shows only a warning and no bar. While totals are still being
        // counted, the known bytes are shown with a trailing "+" because the total may still grow.
        if (job.State is JobState.Failed or JobState.Cancelled)
            frame.Put(accountedRow, 0,
                job.State == JobState.Failed
                    ? "Failed · D details; check committed roots above"
                    : "Interrupted · D details; inspect recovery before retrying",
                false, null, FrameTone.Warning);
        else if (!job.TotalsFinal && !job.State.IsFinished())
            frame.Put(accountedRow, 0,
                $"Counting scope  {UiCount(done)} / {UiCount(total)}+ work bytes known",
                false, null, FrameTone.Muted);
        else
        {
            // Completed states are forced to 100 whatever the estimate says. Otherwise the
            // fraction is floored, so 0.999 shows 99.
            int percent = job.State is JobState.Completed or JobState.CompletedWithErrors
                ? 100 : (int)Math.Floor(100d * estimate.Fraction);
            // The bar is 16 cells wide on terminals of 80 or more columns, and 10 cells otherwise.
            int width = _width >= 80 ? 16 : 10;
            // Example: 37% of 16 cells is 5.92, which floors to 5 filled cells and leaves 11
            // empty.
            int filled = (int)Math.Floor(width * percent / 100d);
            // Both prefixes pad the percent to three characters, so the bar starts in the same
            // column.
            string prefix = job.State == JobState.Cancelling
                ? $"Stopped   {percent,3}% ["
                : $"Accounted {percent,3}% [";
            // The bar's start column is the prefix's display width, not its length.
            int cell = TerminalText.Width(prefix);
            frame.Put(accountedRow, 0, prefix, false, null, FrameTone.Muted);
            frame.Put(accountedRow, cell, new('█', filled), false, null,
                job.State == JobState.CompletedWithErrors ? FrameTone.Warning
                    : FrameTone.Accent);
            // The empty part fills whatever the filled part leaves. The closing bracket sits at
            // cell + width.
            frame.Put(accountedRow, cell + filled, new('░', width - filled), false,
                null, FrameTone.Muted);
            frame.Put(accountedRow, cell + width, "]", false, null, FrameTone.Muted);
            // Rate and ETA appear only while the job is running and not paused.
            if (job.State == JobState.Running && !job.IsPaused)
            {
                // Rates of 1024 bytes per second or less are left out.
                string rate =
                    job.BytesPerSecond > 1024 ? "  " + TransferRate(job.BytesPerSecond) : "";
                // An ETA needs both the likely and the pessimistic values. A range is shown only
                // when the pessimistic value exceeds the likely one by more than a second.
                // Example: 90 s and 5 min give "ETA 2 min–5 min". Without both values, the
                // estimator's note text is used instead.
                string when = estimate is
                {
                    Likely: { } likely,
                    Pessimistic: { } pessimistic,
                } ? "  ETA " + Duration(likely) + (pessimistic > likely + TimeSpan.FromSeconds(1)
                    ? "–" + Duration(pessimistic)
                    : "")
                : estimate.Note switch
                {
                    ProgressNote.Measuring => "  measuring…",
                    ProgressNote.Stalled => "  waiting for progress",
                    ProgressNote.Finishing => "  finishing…",
                    _ => "",
                };
                // On a narrow terminal the ETA range shortens to its likely
                // value; the rate stays.
                if (estimate.Likely is { } likelyOnly
                    && cell + width + 1 + TerminalText.Width(rate + when) > _width)
                    when = "  ETA " + Duration(likelyOnly);
                // Starts one column after the closing bracket.
                frame.Put(accountedRow, cell + width + 1, rate + when, false, null,
                    FrameTone.Muted);
            }
        }

        // Shown only for an unfinished job with a non-empty current item.
        if (!job.State.IsFinished() && job.CurrentItem is { Length: > 0 } item)
        {
            // Trailing separators are trimmed so a directory path yields its own name. When no
            // file name remains, the trimmed path is shown instead.
            string path = item.TrimEnd('/', '\\');
            string name = Path.GetFileName(path);
            frame.Put(bottom - 1, 0, "Current  " +
                TerminalText.Evidence(name.Length == 0 ? path : name),
                false, null, FrameTone.Target);
        }
    }

    /// <summary>
    /// Uses MiB from one MiB upward and KiB below that, with one decimal in invariant culture.
    /// Example: 1536 gives "1.5 KiB/s".
    /// </summary>
    private static string TransferRate(double bytesPerSecond) =>
        bytesPerSecond >= 1024d * 1024d
            ? (bytesPerSecond / (1024d * 1024d)).ToString("0.0",
                System.Globalization.CultureInfo.InvariantCulture) + " MiB/s"
            : (bytesPerSecond / 1024d).ToString("0.0",
                System.Globalization.CultureInfo.InvariantCulture) + " KiB/s";

    // A duration without any implied clock: sub-minute in seconds, then
    // minutes, and past two days in days and hours (pessimistic ETAs
    // for a long drive legitimately live there).
    internal static string Duration(TimeSpan time)
    {
        // Seconds are rounded up and negative values clamp to 0, so 0.2 s shows "1 s" and 59.5 s
        // shows "60 s".
        if (time.TotalSeconds < 60d)
            return ((int)Math.Ceiling(Math.Max(0d, time.TotalSeconds))) + " s";
        // Minutes are rounded up: 61 s gives "2 min", and 125 min gives "2 h 05 min".
        long minutes = (long)Math.Ceiling(time.TotalMinutes);
        if (minutes < 60)
            return minutes + " min";
        if (minutes < 48L * 60)
            return $"{minutes / 60} h {minutes % 60:00} min";
        // Hours are rounded up separately from minutes. Example: 50.5 h gives 51 hours, shown as
        // "2 d 03 h".
        long hours = (long)Math.Ceiling(time.TotalHours);
        return $"{hours / 24} d {hours % 24:00} h";
    }

    /// <summary>
    /// Builds four facts in a fixed order: items, roots, bytes and verified bytes. Consecutive
    /// facts are then packed onto shared rows.
    /// </summary>
    private List<string> OperationDetailCountRows(Job job)
    {
        string[] candidates =
        [
            $"Items {UiCount(job.ItemsFailed)} failed, " +
            $"{UiCount(job.ItemsSkipped)} skipped, {UiCount(job.ItemsDone)} done",
            $"Roots {UiCount(job.FailedRootCount)} failed/skipped, " +
            $"{UiCount(job.CompletedRootCount)} committed of " +
            $"{UiCount(job.Request.Sources.Count)}",
            "Bytes " + UiCount(job.BytesDone) + " / " + UiCount(job.BytesTotal) +
            ReadableBytes(job.BytesDone, job.BytesTotal),
            "Verified " + UiCount(job.VerifyBytesDone) + " / " +
            UiCount(job.VerifyBytesTotal) +
            ReadableBytes(job.VerifyBytesDone, job.VerifyBytesTotal),
        ];
        List<string> rows = [];
        // Greedy packing: a fact joins only the last row, with a three-space gap, when the result
        // fits in _width - 1. A fact is never split. A wide terminal may therefore give a single
        // row, and a narrow one four.
        foreach (string fact in candidates)
            if (rows.Count > 0 && TerminalText.Width(rows[^1] + "   " + fact) <= _width - 1)
                rows[^1] += "   " + fact; else rows.Add(fact);
        return rows;
    }

    // Humanised size alongside the exact bytes, from one KiB upward.
    private static string ReadableBytes(long done, long total) =>
        Math.Max(done, total) >= 1024
            ? $" ({TerminalText.Bytes(done)} / {TerminalText.Bytes(total)})"
            : "";

    /// <summary>
    /// Rows left for the list: the height minus 7 rows above the list and 6 below it, minus any
    /// count rows beyond the two the layout assumes. The result is never less than 1. Example:
    /// height 30 with 3 count rows gives 30 - 13 - 1 = 16.
    /// </summary>
    private int OperationDetailListRows(Job job)
    {
        const int firstDetail = 7;
        int countRows = OperationDetailCountRows(job).Count;
        const int evidenceRows = 6, chrome = firstDetail + evidenceRows;
        return Math.Max(1, _height - chrome - Math.Max(0, countRows - 2));
    }

    private void DrawOperationDetail(TerminalFrame frame)
    {
        // With no job selected nothing is drawn. The rows run as follows: 0 title, 1 kind and
        // state, 2 summary, counts from 3, then destination, tab header and list.
        if (_operationDetailJob is not { } job) return;
        var issues = job.IssueTotals;
        frame.Put(0, 0, "=^.^=  " + job.ShortId + "  " +
            TerminalText.Evidence(job.Title), true, null, FrameTone.Accent);
        var tone = job.State is JobState.Cancelled or JobState.CompletedWithErrors or JobState.Failed
            ? FrameTone.Warning : job.State == JobState.Completed
                ? FrameTone.Accent : FrameTone.Default;
        frame.Put(1, 0, KindText(job.Kind) + " / " + job.State.Describe(), false, null, tone);
        frame.Put(2, 0, SummaryEvidence(job.Summary), false, _width, tone);
        var counts = OperationDetailCountRows(job);
        for (int row = 0; row < counts.Count; row++)
            frame.Put(3 + row, 0, counts[row], false, _width);
        // Each count row beyond two pushes the destination, the header and the list down one row.
        int extra = Math.Max(0, counts.Count - 2);
        frame.Put(5 + extra, 0, job.Request.Destination is { } destination
            ? "Destination base " + TerminalText.PathEvidence(destination.Path)
            : "No destination path in this request", false, _width, FrameTone.Target);
        // ">" marks the active tab. The header turns to a warning tone when any error or warning
        // issue is counted.
        frame.Put(6 + extra, 0,
            $"{(_operationIssues ? "  Roots" : "> Roots")} {UiCount(job.Request.Sources.Count)}    " +
            $"{(_operationIssues ? "> Issues" : "  Issues")} {UiCount(issues.Total)}" +
            (issues.Omitted > 0 ? " (" + UiCount(issues.Omitted) + " older details omitted)" : ""),
            true, null, issues.Error > 0 || issues.Warning > 0 ? FrameTone.Warning : FrameTone.Success);
        // The issue list counts only retained issues, not issues.Total.
        int rowsAvailable = OperationDetailListRows(job), itemCount = _operationIssues
            ? issues.Retained : job.Request.Sources.Count;
        int requested = _operationIssues ? _operationIssueIndex : _operationRootIndex;
        // The stored index is clamped for drawing but not written back, so a stale index still
        // lands on a valid row.
        int selection = Math.Clamp(requested, 0, Math.Max(0, itemCount - 1));
        // Scrolls so the selection sits at the top unless that would leave empty rows at the end.
        // Example: with 50 items and 10 rows, selection 45 gives first = 40.
        int first = Math.Min(selection, Math.Max(0, itemCount - rowsAvailable));
        if (itemCount == 0)
            frame.Put(7 + extra, 0, _operationIssues
                ? "No retained issue details." : "This job has no source roots.", false,
                null, FrameTone.Muted);
        else if (_operationIssues)
        {
            // Only the visible window of issues is read.
            var visible = job.ReadIssues(first, rowsAvailable);
            for (int index = 0; index < visible.Count; index++)
            {
                var issue = visible[index];
                // Prefixes the message with the file name of the issue path when one can be taken
                // from it.
                string diagnostic = string.IsNullOrEmpty(issue.Path) ? ""
                    : (Path.GetFileName(Path.TrimEndingDirectorySeparator(issue.Path)) is { Length: > 0 } name
                        ? name + ": " : "");
                // A click selects the issue and refreshes the detail
                // panel below the list.
                int clicked = first + index;
                ClickRow(7 + extra + index, () =>
                {
                    // Resets the detail offset so the newly selected entry's text starts from the
                    // top.
                    _operationIssueIndex = clicked; _detailOffset = 0;
                });
                if (first + index == selection) frame.Focus = (0, 7 + extra + index);
                frame.Put(7 + extra + index, 0, (first + index == selection ? ">" : " ") +
                    $" {UiCount(first + index + 1)}. {issue.Severity}: {OutcomeText(issue.Outcome)}  " +
                    TerminalText.Evidence(diagnostic + issue.Message),
                    first + index == selection, null,
                    issue.Severity >= IssueSeverity.Warning ? FrameTone.Warning : FrameTone.Muted);
            }
            // The selected issue is read on its own for the detail panel. Source, target and
            // effect lines are added only when those values are present.
            if (job.ReadIssues(selection, 1).FirstOrDefault() is { } shown)
            {
                List<(string Text, FrameTone Tone)> issueEvidence =
                [
                    ("Path " + TerminalText.PathEvidence(shown.Path), FrameTone.Target),
                    ("Message " + TerminalText.Evidence(shown.Message), FrameTone.Default),
                    ("Recorded as " + OutcomeText(shown.Outcome) +
                        (shown.Certainty is { } certainty
                            ? "; certainty " + TerminalText.Evidence(certainty) : ""),
                        shown.Severity >= IssueSeverity.Warning
                            ? FrameTone.Warning : FrameTone.Muted),
                ];
                if (shown.SourcePath is { } islSource)
                    issueEvidence.Add(("Source " + TerminalText.PathEvidence(islSource),
                        FrameTone.Default));
                if (shown.TargetPath is { } islTarget)
                    issueEvidence.Add(("Target " + TerminalText.PathEvidence(islTarget),
                        FrameTone.Target));
                if (shown.CommittedEffect is { } islEffect)
                    issueEvidence.Add(("Effect " + TerminalText.Evidence(islEffect),
                        FrameTone.Success));
                DrawDetails(frame, issueEvidence, _height - 6, _height - 1);
            }
        }
        else
        {
            // Draws only the roots inside the scroll window; the screen row is index - first below
            // the header.
            for (int index = first; index < Math.Min(itemCount, first + rowsAvailable); index++)
            {
                var rootOutcome = job.RootOutcomeAt(index);
                string rootTag = RootOutcomeText(rootOutcome, job.State, job.Kind);
                int clicked = index;
                ClickRow(7 + extra + index - first, () =>
                {
                    _operationRootIndex = clicked; _detailOffset = 0;
                });
                if (index == selection) frame.Focus = (0, 7 + extra + index - first);
                frame.Put(7 + extra + index - first, 0, (index == selection ? ">" : " ") +
                    $" {UiCount(index + 1)}. {rootTag}  " + SourceEvidence(job, index),
                    index == selection, null,
                    rootOutcome is JobRootOutcome.Failed or JobRootOutcome.Mixed ? FrameTone.Warning
                        : rootOutcome == JobRootOutcome.Committed ? FrameTone.Accent
                            : FrameTone.Muted);
            }
            List<(string Text, FrameTone Tone)> evidence =
            [
                ("Source " + SourceEvidence(job, selection), FrameTone.Default),
                ("Outcome " + RootOutcomeText(job.RootOutcomeAt(selection),
                    job.State, job.Kind), FrameTone.Target),
            ];
            // Permission results are shown only for permission jobs that have a result at the
            // selected index.
            if (job.Kind == JobKind.ChangePermissions
                && job.PermissionResults.ElementAtOrDefault(selection) is { } applied)
            {
                // The label is chosen by priority: any default-ACL component wins over an access
                // ACL, which wins over a mode change.
                string section = applied.Components.Any(component =>
                    component.Section == PermissionSections.DefaultAccess) ? "Default ACL"
                    : applied.Components.Any(component =>
                        component.Section == PermissionSections.Access) ? "Access ACL"
                    : applied.Components.Any(component =>
                        component.Section == PermissionSections.Mode) ? "Mode change"
                    : "Permission change";
                evidence.Add((section + " · " +
                    PermissionWords.Verdict(applied.Verdict),
                    applied.Verdict is PermissionVerdict.Applied
                        or PermissionVerdict.AppliedAndSufficient
                        ? FrameTone.Accent : FrameTone.Warning));
                // One line per native component. A missing call name reads "No call".
                foreach (var component in applied.Components)
                    evidence.Add(("Native " + (component.NativeCall ?? "No call") +
                        " · " + PermissionWords.Verdict(component.Verdict) + " · " +
                        PermissionWords.Verification(component.Verification, false),
                        component.Verdict == PermissionVerdict.Applied
                            ? FrameTone.Accent : FrameTone.Warning));
            }
            // A single-source file-system move or copy names the exact
            // target it requests; otherwise only the destination base.
            if (job.Request.Destination is { } retainedDestination &&
                job.Request.Sources.Count == 1 && retainedDestination.IsFileSystem &&
                job.Kind is JobKind.Move or JobKind.Copy
                && job.SourceEvidenceAt(0) is { })
            {
                // A requested new name overrides the source's own name in the joined target path.
                string targetName = job.Request.NewName ?? job.Request.Sources[0].Name;
                evidence.Add(("Requested target " + TerminalText.PathEvidence(
                    Path.Join(retainedDestination.Path, targetName)),
                    FrameTone.Target));
            }
            else if (job.Request.Destination is { } retainedBase)
                evidence.Add(("Destination base " + TerminalText.PathEvidence(retainedBase.Path),
                    FrameTone.Target));
            DrawDetails(frame, evidence, _height - 6, _height - 1);
        }
        // The message is cut and padded to the full width, so it covers anything drawn earlier on
        // that row.
        if (_operationDetailMessage is { } bounded)
            frame.Put(_height - 2, 0, TerminalText.PadCell(
                TerminalText.Cell(TerminalText.Evidence(bounded), _width), _width),
                false, null, FrameTone.Warning);
        // Go-to is offered only in the issue list.
        string goTo = _viKeys ? ":" : "G";
        // FitKeys picks the full hint or the abbreviated one. The go-to key is ":" in vi mode and
        // "G" otherwise.
        frame.Put(_height - 1, 0, FitKeys(_width,
            $"{(_operationIssues ? goTo + " Go to item  " : "")}R Roots  I Issues  " +
            "Up/Down  PgUp/PgDn  Left/Right Text  Esc Jobs",
            _operationIssues
                ? goTo + " Item R Roots I Issues Up/Dn PgUp/Dn L/R Text Esc Jobs"
                : "R Roots I Issues Up/Down PgUp/PgDn L/R Text Esc Jobs"), false, null, FrameTone.Accent);
    }

    // Committed, failed and mixed roots have their own label; a finished
    // verification root without one reads "Read only: <state>", any other
    // root "No completion recorded" once finished and "Pending" before.
    private static string RootOutcomeText(JobRootOutcome outcome, JobState state, JobKind kind) =>
        outcome switch
        {
            JobRootOutcome.Committed => "Committed",
            JobRootOutcome.Failed => "Failed / skipped",
            JobRootOutcome.Mixed => "Committed + failed receipts",
            _ when kind == JobKind.Verify && state.IsFinished() => "Read only: " + state.Describe(),
            _ => state.IsFinished() ? "No completion recorded" : "Pending",
        };

    /// <summary>
    /// Done and NotAttempted have fixed wording. Any other outcome is its enum name split into
    /// lowercase words.
    /// </summary>
    private static string OutcomeText(StepOutcome outcome) => outcome switch
    {
        StepOutcome.Done => "done",
        StepOutcome.NotAttempted => "canceled before any change",
        _ => KindText(outcome.ToString()).ToLowerInvariant(),
    };

    // Camel-cased names ("NotAttempted") read as words ("Not attempted").
    private static string KindText(JobKind kind) => KindText(kind.ToString());

    /// <summary>
    /// Inserts a space before each uppercase letter after the first and lowercases it. Example:
    /// "CompletedWithErrors" becomes "Completed with errors".
    /// </summary>
    private static string KindText(string name)
    {
        var text = new System.Text.StringBuilder(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
            if (i > 0 && char.IsUpper(name[i]))
                text.Append(' ').Append(char.ToLowerInvariant(name[i]));
            else text.Append(name[i]);
        return text.ToString();
    }

    /// <summary>
    /// For the first 64 roots the job's own retained evidence is tried first. Otherwise the per-job
    /// _rootEvidence cache supplies a decoded path, an indexing notice or a problem. Only after
    /// that does the code fall back to the job's evidence, and then to a fixed note.
    /// </summary>
    private string SourceEvidence(Job job, int index)
    {
        if (index < 64 &&
            job.SourceEvidenceAt(index) is { } retained)
            return TerminalText.PathEvidence(retained);
        if (_rootEvidence.TryGetValue(job, out var evidence))
        {
            if (evidence.TryGet(index, out var decoded) && decoded is not null)
                return TerminalText.PathEvidence(decoded);
            if (evidence.IsPending)
                return "(indexing source paths…)";
            if (evidence.Problem is { } problem)
                return "(source name unavailable: " + TerminalText.Evidence(problem) + ")";
        }
        return job.SourceEvidenceAt(index) is { } fallback
            ? TerminalText.PathEvidence(fallback)
            : "(source name no longer retained for this root)";
    }

    /// <summary>A job's summary with each part escaped and its " · " separators kept, so the frame draws them
    /// plainly where glyphs are narrow.</summary>
    private static string SummaryEvidence(string summary) =>
        string.Join(" · ", summary.Split(" · ").Select(part => TerminalText.Evidence(part)));

    // Stored times are UTC; show them in local time.
    private static string LocalTime(DateTime? utc) => utc is { } value
        ? value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture)
        : "unknown time";

    /// <summary>
    /// Splits a decision message into escaped display lines.
    /// </summary>
    private static IEnumerable<string> DecisionMessageLines(DecisionRequest request)
    {
        IEnumerable<string> paths = request switch
        {
            ConfirmRequest confirm => [confirm.Path],
            ErrorRequest error => [error.Path],
            ConflictRequest conflict => [conflict.SourcePath, conflict.DestinationPath],
            _ => [],
        };
        // If any path in the request contains a line break, the whole message stays one escaped
        // line, so that path is not broken across lines.
        if (paths.Any(path => path.Contains('\n') || path.Contains('\r')))
            return [TerminalText.Evidence(request.Message)];
        // Splits on CRLF, LF or CR. Trailing empty lines are dropped, but one line always remains,
        // even for an empty message.
        var lines = request.Message.Split(["\r\n", "\n", "\r"], StringSplitOptions.None).ToList();
        while (lines.Count > 1 && lines[^1].Length == 0)
            lines.RemoveAt(lines.Count - 1);
        return lines.Select(TerminalText.Evidence);
    }
}
