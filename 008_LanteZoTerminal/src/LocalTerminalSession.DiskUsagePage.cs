/*
 * Draws the disk usage page from the session's current usage run and releases that run when it
 * ends. DisposeDiskUsage detaches the run from _usage before it cancels the scan, so later draws
 * fall to the empty page. DrawDiskUsage picks one of three views: a placeholder while no tree
 * exists, the problems list when ShowProblems is set, or the table of the scope's children centred
 * on the focused row. Every view that has a run writes the scan's state on the second-to-last line
 * and the keys on the last line.
 */
using LanteZo.Core.Analysis;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Ends the analysis on show: its scan stops and its refresh and session are released; kept
    /// analyses stay kept.
    /// </summary>
    private void DisposeDiskUsage()
    {
        // Clearing _usage before cancelling makes a second call return here at once, and the page
        // draws its empty view from then on.
        if (_usage is not { } run) return;
        _usage = null;
        // The scan is cancelled even when the refresh and session were already released earlier.
        run.Stop.Cancel();
        // The Released flag keeps the refresh and session from being disposed twice.
        if (!run.Released)
        {
            run.Released = true;
            run.Refresh?.Dispose();
            run.Refresh = null;
            run.Session?.Dispose();
            run.Session = null;
        }
    }

    /// <summary>
    /// The disk usage page: the folder shown and its total, one row a child with its share, a bar
    /// and its value (and from 100 columns its file count and time), the focused row's whole name below the
    /// table, then the scan's state and the keys. I shows the unread and boundary items instead.
    /// </summary>
    private void DrawDiskUsage(TerminalFrame frame)
    {
        // With no run, only the title and the way back are drawn.
        if (_usage is not { } run)
        {
            frame.Put(0, 0, "=^.^=  DISK USAGE", emphasis: true, tone: FrameTone.Accent);
            frame.Put(_height - 1, 0, "Esc Panels", tone: FrameTone.Accent);
            return;
        }

        var tree = run.Tree;
        // The root path gets _width - 20 cells, but never fewer than 8: a width of 80 gives 60,
        // and a width of 24 still gives 8.
        frame.Put(0, 0, "=^.^=  DISK USAGE / " + TerminalText.TailCell(TerminalText.PathEvidence(run.Root), Math.Max(8, _width - 20)),
            emphasis: true, tone: FrameTone.Accent, limit: _width);
        // A problem wins over finished, and finished wins over reading. A finished run shows its
        // recorded Took and falls back to the clock's elapsed time when none was kept.
        var state = run.Problem is { } problem ? "Stopped: " + TerminalText.Evidence(problem)
            : run.Finished ? "Read in " + (run.Took is { } took ? Duration(took) : Duration(run.Clock.Elapsed)) + UsageVolumeText(run)
            : "Reading" + TerminalGlyphs.Ellipsis + "  C stops and keeps what it read" + UsageVolumeText(run);
        // A pending status message (an order, a grouping, an export's outcome) replaces the scan's state.
        frame.Put(_height - 2, 0, _status.Length > 0 ? StatusShown : state, limit: _width,
            tone: _status.Length > 0 ? FrameTone.Target : run.Problem is not null ? FrameTone.Warning : FrameTone.Muted);

        if (tree is null)
        {
            frame.Put(2, 0, "Nothing read yet" + TerminalGlyphs.Ellipsis, tone: FrameTone.Muted);
            frame.Put(_height - 1, 0, FitKeys(_width, "C Stop  Esc Panels (keeps the analysis)", "C Stop  Esc Panels"), tone: FrameTone.Accent);
            return;
        }

        if (run.ShowProblems)
        {
            DrawUsageProblems(frame, run, tree);
            return;
        }

        var rows = UsageRows(run, tree);
        GroupUsageOffLoop(run, tree);
        // When the tree holds the scope item, shares are measured against its own value and not
        // against the sum of the rows shown.
        var total = tree.Items.TryGetValue(run.Scope, out var scope) ? scope.Value : rows.Aggregate(UInt128.Zero, (sum, row) => sum + row.Value);
        var files = scope?.Files ?? rows.Aggregate(0ul, (sum, row) => sum + row.Files);
        // Files is unsigned, so it is capped at long.MaxValue before the cast for UiCount.
        frame.Put(1, 0, TerminalText.Cell($"{UsageValue(run.Metric, total)} {MetricLabel(run.Metric)} in {UiCount((long)Math.Min(files, long.MaxValue))} files"
            + (scope is not null && scope.Unknown ? ", some unread (I lists them)" : "") + "  ·  " + UsageSortText(run)
            + (ScanLimited(run, tree) ? "  ·  the scan reached its limit" : ""), _width), tone: FrameTone.Target);

        // Columns: share, bar, value, from 100 columns the file count and the time, then the name.
        var wide = _width >= 100;
        var barWidth = wide ? Math.Min(30, _width / 6) : 10;
        var valueWidth = 11;
        var filesWidth = wide ? 12 : 0;
        var timeWidth = wide ? 17 : 0;
        // For a width of 120 the bar is min(30, 20) = 20 wide and names start at 7+20+1+11+1+12+17
        // = 69. For a width of 80 they start at 7+10+1+11+1 = 30.
        var nameStart = 7 + barWidth + 1 + valueWidth + 1 + filesWidth + timeWidth;
        frame.Put(2, 0, TerminalText.Cell("Share".PadLeft(6) + " " + new string(' ', barWidth) + " " + MetricLabel(run.Metric).PadLeft(valueWidth)
            + (wide ? "Files".PadLeft(filesWidth) + " " + "Modified".PadRight(timeWidth - 1) : "") + " Name", _width), role: TerminalRole.ColumnHeader);

        // Six lines are reserved: the title, summary and header at the top, and the focused name,
        // status and keys at the bottom.
        var tableRows = Math.Max(1, _height - 6);
        var focus = Math.Clamp(UsageFocus(run, rows), 0, Math.Max(0, rows.Length - 1));
        // The window keeps the focus near its middle. With 40 rows, 20 table rows and focus 35,
        // first = clamp(25, 0, 20) = 20, so rows 20 to 39 show.
        var first = Math.Clamp(focus - tableRows / 2, 0, Math.Max(0, rows.Length - tableRows));
        for (var index = 0; index < tableRows && first + index < rows.Length; index++)
        {
            var item = rows[first + index];
            var y = 3 + index;
            // A zero total gives every row a share of 0 instead of dividing by zero.
            var share = total == UInt128.Zero ? 0d : (double)item.Value / (double)total;
            var focused = first + index == focus;
            frame.Put(y, 0, (share * 100).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).PadLeft(5) + "%",
                focused, tone: FrameTone.Muted);
            frame.PutBar(y, 7, barWidth, share);
            frame.Put(y, 8 + barWidth, UsageValue(run.Metric, item.Value).PadLeft(valueWidth), focused);
            if (wide) frame.Put(y, 9 + barWidth + valueWidth, UiCount((long)Math.Min(item.Files, long.MaxValue)).PadLeft(filesWidth - 1), focused, tone: FrameTone.Muted);
            if (wide && item.ModifiedUtc is { } modified)
                frame.Put(y, 9 + barWidth + valueWidth + filesWidth, modified.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), focused, tone: FrameTone.Muted);
            var name = UsageName(run, tree, item) + UsageMarker(run, tree, item);
            frame.Put(y, nameStart, name, focused, limit: Math.Max(1, _width - nameStart),
                tone: item.Unknown ? FrameTone.Warning : FrameTone.Default,
                role: item.Kind == AnalysisKind.Directory ? TerminalRole.Folder : null);
            // The frame's cursor is placed on the focused row's name.
            if (focused) frame.Focus = (nameStart, y);
        }
        // With no rows, the message tells a grouping in progress apart from an empty folder.
        // Otherwise rows[focus] is valid because focus was clamped into the rows.
        if (rows.Length == 0)
            frame.Put(3, 0, run.Group != UsageGroup.None && (run.GroupWanted || run.GroupBuilding != 0) ? "Grouping" + TerminalGlyphs.Ellipsis : "This folder holds nothing that was read.", tone: FrameTone.Muted);
        else
            frame.Put(_height - 3, 0, TerminalText.Cell(UsageName(run, tree, rows[focus]), _width), tone: FrameTone.Muted);

        // FitKeys is given the key row at three lengths, longest first. R replaces C once the scan
        // has finished.
        frame.Put(_height - 1, 0, FitKeys(_width,
                "Enter Open  Bksp Up  M Measure  N/S/F/T Order  P Group  D Bin  I Unread  E Export  " + (run.Finished ? "R Again" : "C Stop") + "  Esc Panels",
                "Enter Open  Bksp Up  M Measure  I Unread  E Export  " + (run.Finished ? "R Again" : "C Stop") + "  Esc",
                "Enter  Bksp  M  I  E  Esc"),
            tone: FrameTone.Accent);
    }

    /// <summary>The unread and boundary items of the analysis, and one item's path and reason.</summary>
    private void DrawUsageProblems(TerminalFrame frame, UsageRun run, AnalysisTree tree)
    {
        var issues = tree.Snapshot.Issues;
        frame.Put(1, 0, issues.Length == 0 ? "Every item in scope was read." : Many(issues.Length, "item") + " unread or at a boundary.",
            limit: _width, tone: issues.Length == 0 ? FrameTone.Success : FrameTone.Warning);
        if (issues.Length == 0)
        {
            frame.Put(_height - 1, 0, "Esc Back", tone: FrameTone.Accent);
            return;
        }
        // The issue count can change between draws, so the index is clamped on every draw. Issues
        // are known to be non-empty here.
        run.ProblemIndex = Math.Clamp(run.ProblemIndex, 0, issues.Length - 1);
        if (run.ShowProblemDetail)
        {
            var issue = issues[run.ProblemIndex];
            // An issue without a node id shows its path as not known.
            var path = issue.NodeId is { } node ? UsagePath(run, tree, node) : null;
            DrawDetails(frame, new[]
            {
                ("Path " + (path is null ? "not known" : TerminalText.PathEvidence(path)), FrameTone.Target),
                ("Reason " + ProblemText(issue.Code), FrameTone.Default),
                (ProblemAdvice(issue.Code), FrameTone.Muted),
            }, 3, _height - 1);
            frame.Put(_height - 1, 0, "Up/Down Scroll  Esc Back to the list", tone: FrameTone.Accent);
            return;
        }
        var rows = Math.Max(1, _height - 5);
        // The same centring as the usage table, applied to the issue list.
        var first = Math.Clamp(run.ProblemIndex - rows / 2, 0, Math.Max(0, issues.Length - rows));
        for (var index = 0; index < rows && first + index < issues.Length; index++)
        {
            var issue = issues[first + index];
            var path = issue.NodeId is { } node ? UsagePath(run, tree, node) : null;
            var focused = first + index == run.ProblemIndex;
            frame.Put(3 + index, 0, TerminalText.Cell((focused ? "> " : "  ") + ProblemText(issue.Code) + "  "
                + (path is null ? "" : TerminalText.PathEvidence(path)), _width), focused);
            if (focused) frame.Focus = (0, 3 + index);
        }
        frame.Put(_height - 1, 0, "Up/Down Choose  Enter Path and reason  Esc Back", tone: FrameTone.Accent);
    }
}
