/*
 * Drives the disk-usage report export: a path-entry page, a review page and an exporting page,
 * plus drawing helpers and the session's frame renderer. A typed path is first checked
 * synchronously by ValidateUsageExportPath, then off the loop by CheckUsageExportPath, and only if
 * the screen is still current does the flow advance. Review repeats both checks before Enter
 * starts ExportDiskUsageAsync on a background task. From then the task owns the screen's Revision
 * and Stop and disposes them, while the UI side only requests cancellation. The task posts its
 * result back to the owner loop, which clears the export state if that screen is still current.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using LanteZo.Core.Analysis;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Listing;
using LanteZo.Core.Threading;
using LanteZo.Recovery;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Routes a key to the handler for the current export page; with no export screen it falls back
    /// to the disk-usage page without consuming anything else.
    /// </summary>
    private void DiskUsageExportKey(KeyChord key, string text)
    {
        var screen = _usageExport;
        if (screen is null)
        {
            _page = Page.DiskUsage;
            return;
        }

        // On the path page, Enter runs the cheap local validation first and only then the off-loop
        // folder check, so malformed text never reaches the file system.
        if (_page == Page.DiskUsageExportPath)
        {
            if (key == new KeyChord(nameof(TerminalKey.Escape), KeyMods.None))
            {
                CloseDiskUsageExport();
                return;
            }
            if (key == new KeyChord(nameof(TerminalKey.Enter), KeyMods.None))
            {
                var typed = FieldText;
                screen.Problem = ValidateUsageExportPath(typed, out var format);
                if (screen.Problem is not null) return;
                // The currency predicate drops the result if the user left the page or edited the
                // text while the check ran, so a stale answer never advances a path that is no
                // longer shown.
                CheckUsageExportPath(screen, typed, () => _page == Page.DiskUsageExportPath && FieldText == typed, () =>
                {
                    screen.OutputPath = typed;
                    screen.Format = format;
                    _detailOffset = 0;
                    _page = Page.DiskUsageExportReview;
                    AskFirst(Page.DiskUsageExportReview);
                });
                return;
            }
            // Any edit that changes the field clears the last problem, so an old refusal is not
            // shown against new text.
            if (Edit(key, text)) screen.Problem = null;
            return;
        }

        // On the review page, Esc puts the reviewed path back into the field so editing resumes
        // from the exact choice.
        if (_page == Page.DiskUsageExportReview)
        {
            if (key == new KeyChord(nameof(TerminalKey.Escape), KeyMods.None))
            {
                _field.Set(screen.OutputPath);
                screen.Problem = null;
                _page = Page.DiskUsageExportPath;
                return;
            }
            // Review keys act only without modifiers; R flips redaction and resets the scroll
            // because the paragraph wording changes.
            if (key.Mods != KeyMods.None) return;
            if (key.Key == "R")
            {
                screen.RedactPaths = !screen.RedactPaths;
                _detailOffset = 0;
                return;
            }
            if (key.Key == nameof(TerminalKey.Down)) { _detailOffset++; return; }
            if (key.Key == nameof(TerminalKey.Up)) { _detailOffset = Math.Max(0, _detailOffset - 1); return; }
            // One page step is the height minus 10 rows, at least 1: a 24-row pane moves 14 rows,
            // a 12-row pane moves 2.
            if (key.Key == nameof(TerminalKey.PageDown)) { _detailOffset += Math.Max(1, _height - 10); return; }
            if (key.Key == nameof(TerminalKey.PageUp)) { _detailOffset = Math.Max(0, _detailOffset - Math.Max(1, _height - 10)); return; }
            if (key.Key != nameof(TerminalKey.Enter)) return;
            // Enter is ignored while a folder check is outstanding so two checks cannot race to
            // start the export.
            if (screen.Checking) return;
            // A pane smaller than the accepting size records a blocked approval instead of acting,
            // which Render reports in its resize notice.
            if (!CanAccept)
            {
                _sizeBlockedApproval = true;
                return;
            }
            if (_exitWhenIdle || _foregroundLost)
            {
                screen.Problem = "The session is closing; no report was submitted.";
                return;
            }
            // Replaying a typed path is not approval of a symlink, reparse point or network mount that appeared
            // after review. The final check reserves the private lane synchronously before this task starts.
            screen.Problem = ValidateUsageExportPath(screen.OutputPath, out var reviewedFormat);
            // A format change since review counts as a different choice, so Enter silently refuses
            // instead of exporting in an unreviewed format.
            if (screen.Problem is not null || reviewedFormat != screen.Format) return;
            // Snapshot redaction and path now so the predicate can reject the check if either
            // changed while it ran.
            var redactPaths = screen.RedactPaths;
            var path = screen.OutputPath;
            CheckUsageExportPath(screen, screen.OutputPath, () => _page == Page.DiskUsageExportReview &&
                !screen.Started && screen.RedactPaths == redactPaths && screen.OutputPath == path, () =>
            {
                // Closing state is checked again inside the callback because it may have turned on
                // while the folder check was off the loop.
                if (_exitWhenIdle || _foregroundLost)
                {
                    screen.Problem = "The session is closing; no report was submitted.";
                    return;
                }
                // Started is set before the task runs so DropDiskUsageExport no longer disposes
                // resources the task now owns.
                screen.Started = true;
                _detailOffset = 0;
                _page = Page.DiskUsageExporting;
                _usageExportTask = Task.Run(() => ExportDiskUsageAsync(screen));
            });
            return;
        }

        // During export, C or Esc only requests cancellation; the page stays until the task posts
        // its result back.
        if (_page == Page.DiskUsageExporting && key.Mods == KeyMods.None && key.Key is "C" or nameof(TerminalKey.Escape))
        {
            CancelDiskUsageExport(screen);
            screen.Problem = "Canceling the report; waiting for its private output to close" + TerminalGlyphs.Ellipsis;
        }
    }

    /// <summary>
    /// Returns null when the path is acceptable and sets the format; otherwise returns a user
    /// message. Format is only meaningful on a null return.
    /// </summary>
    private string? ValidateUsageExportPath(string path, out AnalysisReportFormat format)
    {
        format = default;
        try
        {
            // Raw text is submitted verbatim. Relative input and Unicode normalization/control decisions belong to the
            // core publication case-set policy, not to broadened terminal-side rejection.
            if (!Path.IsPathFullyQualified(path)) return "Enter an absolute local output path.";
            // A bare root such as C:\ yields an empty file name and is refused here.
            var folder = Path.GetDirectoryName(path);
            var name = Path.GetFileName(path);
            if (folder is null || name.Length == 0) return "Enter a complete filename under an existing folder.";
            AnalysisExportDestination.ValidateFolder(folder);
            AnalysisExportDestination.ValidateName(name);
            // An unrecognized extension throws so it reaches the same catch as the destination
            // validators and is shown through TerminalText.Reason.
            var selected = AnalysisExportDestination.ReportFormatOf(name) ??
                throw new ArgumentException("Use .md, .html, .htm or .csv for this report.");
            format = selected;
            // Refuses any path equal to or under the journal, scratch or hex recovery roots, or
            // equal to the working-sets file, so a report cannot land on the program's own state.
            if (new[] { _paths.Journals, _paths.Scratch, _paths.HexRecoveryDirectory }
                .Any(root => PathUtil.IsSameOrUnder(path, root)) ||
                (_paths.WorkingSetsFile is { } selection &&
                 PathUtil.SafetyComparer.Equals(path, selection)))
            {
                return "Choose an ordinary output folder outside LanteZo's private state.";
            }
            return null;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only the listed exception types become messages; any other exception propagates to
            // the key handler.
            return TerminalText.Reason(ex);
        }
    }

    /// <summary>
    /// Marks the screen as checking, runs the refusal and folder-existence test through
    /// CheckOffLoop, and calls then only on a null problem while the screen and the caller's
    /// predicate are still current.
    /// </summary>
    private void CheckUsageExportPath(UsageExportScreen screen, string path, Func<bool> current, Action then)
    {
        // Paths are captured into a local so the off-loop work reads that reference, not the
        // field.
        var paths = _paths;
        var checking = "Checking the output folder" + TerminalGlyphs.Ellipsis;
        screen.Problem = checking;
        screen.Checking = true;
        CheckOffLoop(path, () =>
        {
            var refusal = paths.Refusal(path);
            if (refusal is not null)
            {
                // On macOS a refused path under /tmp/ gets a hint to use /private/tmp in place of
                // the generic refusal.
                return OperatingSystem.IsMacOS() && path.StartsWith("/tmp/", StringComparison.Ordinal)
                    ? "/tmp is a link here. Use /private/tmp instead."
                    : refusal;
            }
            var parent = Path.GetDirectoryName(path);
            // Only the parent folder must exist; whether the file name is free is left to the
            // create-new export.
            return Directory.Exists(parent) ? null : "The output folder does not exist or cannot be read.";
        }, () => ReferenceEquals(_usageExport, screen) && current(), problem =>
        {
            // Each callback clears Checking, which re-enables Enter on the review page.
            screen.Checking = false;
            screen.Problem = problem;
            if (problem is null) then();
        }, _ =>
        {
            screen.Checking = false;
            screen.Problem = "The output folder did not answer; nothing was written.";
        }, () =>
        {
            // Replaces the message only if it still reads the checking text, so a problem set in
            // the meantime is kept.
            screen.Checking = false;
            if (screen.Problem == checking)
                screen.Problem = "Nothing was written: the review changed while the output folder was checked.";
        });
    }

    /// <summary>
    /// Runs on a pool thread: captures the report, publishes it as a new file, and builds one
    /// status message whatever the outcome.
    /// </summary>
    private async Task ExportDiskUsageAsync(UsageExportScreen screen)
    {
        var path = screen.OutputPath;
        var folder = Path.GetDirectoryName(path)!;
        var name = Path.GetFileName(path);
        // Success stays false unless ExportNewAsync returns, so every caught exception reports the
        // export as not confirmed.
        var success = false;
        string message;
        try
        {
            // Captured state remains owned by the UI object while this task publishes it. Closing the page or
            // losing foreground requests cancellation and Back refuses until the private output lane is closed.
            await using var report = await AnalysisCapturedMemoryReport.CaptureAsync(
                    screen.Revision, screen.Tree, _io, format: screen.Format, scope: AnalysisReportScope.Scope,
                    folder: screen.Scope, cancellation: screen.Stop.Token).ConfigureAwait(false);
            // The device keys of the destination folder and of scratch are passed together; the
            // opener picks the Windows or Unix private-directory implementation at call time.
            var receipt = await report.ExportNewAsync(name, new AnalysisIoDevices(
                    PathUtil.GetDeviceKey(folder), PathUtil.GetDeviceKey(_paths.Scratch)),
                () => OperatingSystem.IsWindows() ? LanteZo.Platform.Windows.WindowsAnalysisPrivateDirectory.OpenExportDestination(folder) : UnixAnalysisPrivateDirectory.OpenExportDestination(folder),
                screen.RedactPaths, screen.Stop.Token).ConfigureAwait(false);
            success = true;
            message = $"Wrote {TerminalText.Bytes(receipt.Bytes)} report {TerminalText.NameEvidence(name, false, false)} in " +
                $"{TerminalText.PathEvidence(folder)}. Existing names were never replaced.";
        }
        catch (OperationCanceledException)
        {
            // A cancel may come from C, Esc or DrainDiskUsageExport; the message claims no output
            // because partial work may remain.
            message = "Report canceled; no successful output is claimed. Inspect the chosen folder before retrying.";
        }
        catch (AnalysisExportUncertainException ex)
        {
            message = "Report publication is uncertain: " + TerminalText.Evidence(TerminalText.Reason(ex)) +
                " Inspect the chosen folder before retrying.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or
                                      InvalidOperationException or NotSupportedException or AggregateException or OverflowException or FormatException)
        {
            message = "Report was not confirmed: " + TerminalText.Evidence(TerminalText.Reason(ex));
        }
        finally
        {
            // The task disposes the screen's resources whatever the outcome; this is why
            // CancelDiskUsageExport tolerates ObjectDisposedException.
            screen.Revision.Dispose();
            screen.Stop.Dispose();
        }
        // UI state is changed only on the owner's loop via TryPost, never from this pool thread.
        _owner.TryPost(() =>
        {
            // A screen that was replaced or cleared meanwhile is ignored, so an old export cannot
            // overwrite a newer one's state.
            if (!ReferenceEquals(_usageExport, screen)) return;
            StatusEvidence(message);
            screen.Problem = null;
            screen.Checking = false;
            _usageExport = null;
            _usageExportTask = null;
            AppendStatus(success ? "Disk usage report exported." : "Disk usage report was not confirmed complete.");
            _page = Page.DiskUsage;
            Changed?.Invoke();
        });
    }

    /// <summary>
    /// Disposes an unstarted screen and leaves the path or review page for the disk-usage page.
    /// </summary>
    private void CloseDiskUsageExport()
    {
        DropDiskUsageExport();
        // Only the path and review pages are named here, so an exporting page is left for the
        // posted completion to close.
        Become(page => page is Page.DiskUsageExportPath or Page.DiskUsageExportReview, Page.DiskUsage);
    }

    private void DropDiskUsageExport()
    {
        var screen = _usageExport;
        // A started screen is owned by its task, which disposes Revision and Stop itself;
        // disposing here too would pull them from under the running export.
        if (screen is { Started: false })
        {
            _usageExport = null;
            screen.Revision.Dispose();
            screen.Stop.Dispose();
        }
    }

    /// <summary>
    /// Cancels a running export and blocks the caller until its task ends, then closes whatever
    /// export page remains.
    /// </summary>
    private void DrainDiskUsageExport()
    {
        var screen = _usageExport;
        if (screen is not null) CancelDiskUsageExport(screen);
        // This blocks the calling thread; the posted completion then runs later and finds no
        // current screen if Close has cleared it.
        _usageExportTask?.GetAwaiter().GetResult();
        _usageExportTask = null;
        CloseDiskUsageExport();
    }

    private static void CancelDiskUsageExport(UsageExportScreen screen)
    {
        // Stop may already be disposed by a finished export, so cancelling then is a no-op.
        try { screen.Stop.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Draws the header and scope, then exactly one of the path, exporting or review layouts.
    /// </summary>
    private void DrawDiskUsageExport(TerminalFrame frame)
    {
        var screen = _usageExport;
        if (screen is null) return;
        frame.Put(0, 0, "=^.^=  DISK USAGE / EXPORT", true, null, FrameTone.Accent);
        frame.Put(1, 0, "CAPTURED  " + TerminalText.PathEvidence(screen.ScopePath), false, _width, FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        if (_page == Page.DiskUsageExportPath)
        {
            // The export page never OFFERS toggles — paths are embedded unless the user asks otherwise (R),
            // which the review edits with a visible current state.
            DrawDetails(frame,
            [
                ("Choose a new absolute output path. The extension selects Markdown, HTML or CSV.", FrameTone.Default),
                ("Suggested folder: the target panel when it is local.", FrameTone.Muted)
            ], start: 4, end: 7 + 1);
            // The field is drawn after the first block so it owns row 8 and the cursor.
            PutField(frame, 8, "Output > ");
            DrawDetails(frame,
            [
                ("Uses this captured view and measure, including incomplete coverage.", FrameTone.Muted),
                ("No existing name is replaced. The next screen reviews the exact choice.", FrameTone.Muted)
            ], start: 10, end: _height - 3 + 1);
            // The problem line shares row height minus 3 with the last detail rows and is drawn
            // after them to stay visible.
            if (screen.Problem is not null)
                frame.Put(_height - 3, 0, TerminalText.Evidence(screen.Problem), false, _width, FrameTone.Warning);
            frame.Put(_height - 1, 0, "Enter Review   Esc Back   Ctrl+U Clear path", false, null, FrameTone.Accent);
            return;
        }

        if (_page == Page.DiskUsageExporting)
        {
            // While exporting, the problem text replaces the progress line, so a cancel notice
            // shows in its place.
            DrawDetails(frame,
            [
                screen.Problem ?? "Capturing rows and writing private, unpublished output…",
                "Destination  " + TerminalText.PathEvidence(screen.OutputPath)
            ], start: 4, end: _height - 2 + 1);
            frame.Put(_height - 1, 0, "C or Esc Cancel and wait for private output to close", false, null, FrameTone.Accent);
            return;
        }

        // Review facts come from the captured snapshot, not a live scan, so they match what the
        // report will contain.
        var snapshot = screen.Revision.Snapshot;
        // Coverage other than complete is drawn in the warning tone on the captured line.
        var paragraphs = new[]
        {
            ("Scope        " + TerminalText.PathEvidence(screen.ScopePath), FrameTone.Target),
            ("Measure      " + MetricName(screen.Tree.Metric), FrameTone.Default),
            ("Captured     " + snapshot.Identity.ObservedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture) +
             "  coverage: " + CoverageName(snapshot.Coverage) + "  freshness: " + FreshnessName(snapshot.Freshness),
                snapshot.Coverage == NamespaceCoverage.Complete ? FrameTone.Default : FrameTone.Warning),
            ("Issues       " + snapshot.Issues.Length.ToString("N0", CultureInfo.InvariantCulture) +
             " recorded; the report retains captured unknown values", FrameTone.Muted),
            ("Format       " + ReportFormatName(screen.Format) + "  current folder view", FrameTone.Default),
            ("Source paths " + (screen.RedactPaths ? "redacted from output" : "included in output") + "  (R changes this)", FrameTone.Default),
            ("Destination  " + TerminalText.PathEvidence(screen.OutputPath), FrameTone.Target),
            ("Publication  Private staging, then create-new. Existing files are kept; output may be refused if the folder or name changes.", FrameTone.Warning)
        };
        // Every review fact remains scrollable. It may exceed one minimum 40 x 12 pane; Enter stays visible and
        // no detail is truncated to fit a screenful.
        DrawDetails(frame, paragraphs, start: 4, end: _height - 3 + 1);
        if (screen.Problem is not null)
            frame.Put(_height - 3, 0, TerminalText.Evidence(screen.Problem), false, _width, FrameTone.Warning);
        // The hint appears when the wrapped review exceeds height minus 7 rows: a 24-row pane
        // shows it past 17 wrapped lines.
        if (paragraphs.Sum(paragraph => TerminalText.WordWrap(paragraph.Item1, Math.Max(1, _width - 1)).Count()) > _height - 3 - 4)
            frame.Put(_height - 2, 0, "Up/Down, PgUp/PgDn scroll the full review.", false, null, FrameTone.Muted);
        frame.Put(_height - 1, 0, "Enter Export   R Redact paths   Esc Edit output", false, null, FrameTone.Accent);
    }

    /// <summary>
    /// Any format not named falls through to CSV.
    /// </summary>
    private static string ReportFormatName(AnalysisReportFormat format) => format switch
    {
        AnalysisReportFormat.Markdown => "Markdown",
        AnalysisReportFormat.Html => "HTML",
        _ => "CSV"
    };

    /// <summary>
    /// Any value other than complete or partial is shown as unknown.
    /// </summary>
    private static string CoverageName(NamespaceCoverage coverage) => coverage switch
    {
        NamespaceCoverage.Complete => "complete under scan policy",
        NamespaceCoverage.Partial => "partial",
        _ => "unknown"
    };

    /// <summary>
    /// Any value not named is shown as identity changed.
    /// </summary>
    private static string FreshnessName(AnalysisFreshness freshness) => freshness switch
    {
        AnalysisFreshness.Observed => "observed",
        AnalysisFreshness.PossiblyStale => "possibly stale",
        AnalysisFreshness.SourceUnavailable => "source unavailable",
        _ => "identity changed"
    };

    /// <summary>
    /// Six rows are reserved beside the panel message rows; the result is never below 1, so a
    /// 24-row pane with 2 message rows gives 16.
    /// </summary>
    private int PanelHeight => Math.Max(1, _height - 6 - _panelMessageRows);

    private int EntryRows(ListingModel listing) =>
        Math.Max(1, PanelHeight - NoticeRows(listing));

    /// <summary>
    /// An animating listing uses one notice row; otherwise up to two, one per issue: five issues
    /// still cost 2.
    /// </summary>
    private static int NoticeRows(ListingModel listing) =>
        listing.State == ListingState.Animating ? 1 : Math.Min(2, listing.Issues.Count);

    /// <summary>Formatted-table rows owned by the last successful frame per side.</summary>
    internal int[] LastPanelFormattedRows { get; } = [-1, -1];

    /// <summary>
    /// Invariant N0 grouping: 1234567 shows as 1,234,567.
    /// </summary>
    private static string UiCount(long value) => value.ToString("N0", CultureInfo.InvariantCulture);
    /// <summary>
    /// A null count renders as empty text, not zero.
    /// </summary>
    private static string UiCount(long? value) => value is { } number ? UiCount(number) : string.Empty;
    /// <summary>
    /// Only a count of exactly 1 stays singular: 1 file, 0 files, 3 files.
    /// </summary>
    private static string Many(long count, string noun) => UiCount(count) + " " + noun + (count == 1 ? "" : "s");

    /// <summary>
    /// Draws the label, then the field's visible parts after it, and places the terminal cursor
    /// inside the field.
    /// </summary>
    private void PutField(TerminalFrame frame, int row, string label, FrameTone tone = FrameTone.Target, TerminalTextField? field = null)
    {
        // The label may use at most width minus 4 cells, leaving room for a few field cells on
        // narrow panes.
        var cols = Math.Min(TerminalText.Width(label), Math.Max(0, _width - 4));
        frame.Put(row, 0, TerminalText.PadCell(TerminalText.Cell(label, cols), _width), true, null, tone);
        // The field gets at least 3 cells even when the label fills the row.
        var (rendered, cursor) = (field ?? _field).Render(Math.Max(3, TerminalText.RowRoom(_width) - cols));
        var column = cols;
        foreach (var part in rendered)
        {
            frame.Put(row, column, part.Text, !part.Selected, null, tone, part.Selected ? TerminalRole.PromptSelection : null, 0, true);
            column += TerminalText.Width(part.Text);
        }
        // Cursor column is the label width plus the field's own cursor offset.
        frame.Cursor = (cols + cursor, row);
    }

    /// <summary>
    /// Draws a label and, if the shared field has text, its tail after the label without a cursor.
    /// </summary>
    private void PutIdleField(TerminalFrame frame, int row, string label, FrameTone tone = FrameTone.Target)
    {
        var cols = Math.Min(TerminalText.Width(label), Math.Max(0, _width - 4));
        frame.Put(row, 0, TerminalText.PadCell(TerminalText.Cell(label, cols), _width), true, null, tone);
        // Idle evidence is confined to the remainder after the label. No cursor, caret or selection is written
        // outside that boundary, including a full-width value.
        if (_field.Text.Length > 0)
            frame.Put(row, cols, TerminalText.TailCell(TerminalText.FieldEvidence(_field.Text), Math.Max(1, _width - cols - 1)), true, null, tone);
    }

    /// <summary>
    /// Draws a scrolling window of count rows between top and bottom inclusive, clamps offset in
    /// place, and returns the visible row count.
    /// </summary>
    private int PutRootList(TerminalFrame frame, int top, int bottom, int count, ref int offset,
        Func<int, (string Text, FrameTone Tone)> row)
    {
        var visible = Math.Max(1, bottom - top + 1);
        // With 50 rows and 10 visible, an offset of 45 is clamped to 40, so the last page is
        // always full.
        offset = Math.Clamp(offset, 0, Math.Max(0, count - visible));
        for (var line = 0; line < visible && offset + line < count; line++)
        {
            var (text, tone) = row(offset + line);
            frame.Put(top + line, 0, TerminalText.TailCell(text, _width), false, null, tone);
        }
        if (count > visible)
        {
            // The range header goes on the row above top: offset 40 of 50 shows Roots 41-50 of 50.
            var numbers = $"  Roots {UiCount(offset + 1)}-{UiCount(Math.Min(count, offset + visible))} of {UiCount(count)}";
            frame.Put(top - 1, 0, numbers + "   Up/Down/PgUp/PgDn scroll", false, _width, FrameTone.Muted);
        }
        return visible;
    }

    private static void PutFormField(TerminalFrame frame, int row, int x, int width, TerminalTextField field,
        bool focused, FrameTone tone)
    {
        // An unfocused field shows the tail of its text; only a focused one renders parts and
        // moves the cursor.
        width = Math.Max(3, width);
        if (!focused)
        {
            // Display width, not codepoints: limits and columns are terminal cells.
            frame.Put(row, x, TerminalText.TailCell(TerminalText.FieldEvidence(field.Text), width), false, width, tone);
            return;
        }
        var (rendered, cursor) = field.Render(width);
        var column = x;
        foreach (var part in rendered)
        {
            frame.Put(row, column, part.Text, !part.Selected, null, tone,
                part.Selected ? TerminalRole.PromptSelection : null);
            column += TerminalText.Width(part.Text);
        }
        frame.Cursor = (x + cursor, row);
    }

    /// <summary>
    /// Builds one frame: a resize notice when the pane is too small, otherwise the page with its
    /// question and notices.
    /// </summary>
    internal TerminalFrame Render(int width, int height)
    {
        _width = Math.Max(1, width);
        _height = Math.Max(1, height);
        // Each Render clears both side entries to zero before drawing.
        Array.Clear(LastPanelFormattedRows);
        var frame = new TerminalFrame(_width, _height) { KeyRowText = HostText };
        // A compact page in compact mode may still draw on a pane that otherwise cannot accept.
        if (!CanAccept && !(Compact && CompactPage(VisiblePage)))
        {
            // The working lane is never entered inside the resize context and no question is consumed. A current
            // matching size disarms that context here; any confirmation typed after this frame requires another
            // detected resize back to a matching pane, even if the live size happens to match after the KeyEvent.
            NoteReadiness();
            // The row counter advances with each wrapped line so later notices stack below the
            // size notice.
            var row = 0;
            // Per-row wrapping (not cell-cutting) so a row can never end half-way through a dimension
            // number; only an impossibly narrow terminal clips mid-word.
            var sizeNotice = CompactPage(VisiblePage) ? "Resize to at least 40 x 12 to browse, 60 x 18 for the rest."
                : "Resize to at least 60 x 18.";
            foreach (var line in TerminalText.WordWrap(sizeNotice, Math.Max(1, _width)))
                frame.Put(row++, 0, line, false, null, FrameTone.Warning);
            // The key hint depends on the visible page: key capture needs Esc twice and the theme
            // picker offers no F10.
            frame.Put(row++, 0, VisiblePage switch
            {
                Page.KeyCapture => "Esc twice Back",
                Page.ThemePicker => "Esc Back",
                _ => "Esc Back   F10 Exit"
            });
            // This flag is set by the review Enter path and cleared below once the pane is large
            // enough again.
            if (_sizeBlockedApproval)
            {
                // The pending approval survives (Esc returns to ITS pane), so say exactly that instead of
                // the generic message, which does not tell the user an approval is waiting.
                var approvalNotice = HasApproval(VisiblePage)
                    ? "Approval paused. Only Esc and F10 act until the terminal is larger."
                    : "Enlarge the terminal to continue. Only Esc and F10 act until then.";
                foreach (var line in TerminalText.WordWrap(approvalNotice, Math.Max(1, _width)))
                    frame.Put(row++, 0, line, false, null, FrameTone.Warning);
            }
            return frame;
        }
        // Reaching here means the pane is large enough, so any earlier blocked approval is
        // cleared.
        _sizeBlockedApproval = false;
        NoteReadiness();
        // Click rows are rebuilt on each full render and tied to the page being drawn.
        _clickRows.Clear();
        _clickPage = VisiblePage;
        try
        {
            RenderPage(frame, VisiblePage);
            DrawQuestion(frame);
            PutWaitingQuestionsNotice(frame);
            PutExitPendingNotice(frame);
        }
        finally
        {
            // The frame is complete; only now (and at scan-completion assembly, which this lane never waits
            // behind) are the page's off-loop reads issued. Issuing them earlier would race the ordering the
            // hydration dispatch assumes: facts requested under an older center must be ISSUED BEFORE that
            // center, not resolved in sequence afterwards.
            ReadWantedFacts();
        }
        // The quit hint is written last so it overrides the page's bottom key row while a second
        // Ctrl+Q is awaited.
        if (QuitPending)
        {
            frame.Put(_height - 1, 0, FitKeys(_width, "Press Ctrl+Q again within 3 seconds to quit (F10 quits at once).",
                "Ctrl+Q again within 3 seconds quits; F10 quits at once."), false, null, FrameTone.Warning);
        }
        return frame;
    }

    /// <summary>
    /// Renders only the current page as monospace text, using the working entry's field, and
    /// restores the override even if drawing throws.
    /// </summary>
    internal string RenderWorkingPageForTests(int width, int height)
    {
        _width = Math.Max(1, width);
        _height = Math.Max(1, height);
        var frame = new TerminalFrame(_width, _height);
        _fieldOverride = _entries[WorkingIndex].Field;
        try { RenderPage(frame, _page); }
        finally { _fieldOverride = null; }
        return frame.AsMonospaceText();
    }

    internal string StatusForTests => _status;

    internal void AppendStatusForTests(string text) => AppendStatus(text);

    internal string FieldTextForTests => FieldText;

    /// <summary>
    /// Joins the page of every entry with " &gt; ", in stack order.
    /// </summary>
    internal string PageStackForTests =>
        string.Join(" > ", _entries.Select(entry => entry.Page.ToString()));
}
