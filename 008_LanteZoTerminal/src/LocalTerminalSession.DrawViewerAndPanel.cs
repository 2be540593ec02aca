/*
 * Draws two parts of the terminal screen into a TerminalFrame: the read-only content viewer and
 * one file panel. DrawViewer picks one of three layouts: an error message when no viewer is open,
 * a minimal layout with content over a single status row, or a full layout with header rows,
 * content and two rows of key hints. DrawPanel draws a panel's tab header, path, column heading
 * and visible entries, then an error, issue or loading row under them. Both write scroll state
 * back into session fields (_viewerNextOffset, _top), so each draw also updates what the next
 * input or draw sees.
 */
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Lets tests read the help text lines that ComposeHelp builds for a given width, with their
    /// tones.
    /// </summary>
    internal IReadOnlyList<(string Text, FrameTone Tone)> HelpLinesForTests(int width) =>
        ComposeHelp(width).Lines;

    private void DrawViewer(TerminalFrame frame)
    {
        // Inspect mode replaces the whole viewer layout, so nothing below runs.
        if (_viewerInspectMode)
        {
            DrawViewerInspect(frame);
            return;
        }

        var viewer = _viewer;
        // The title row is skipped only in minimal mode with an open viewer; with no viewer it is
        // drawn without the HEX or TEXT tag.
        if (viewer is null || !_viewerMinimal)
        {
            frame.Put(0, 0, "=^.^=  READ-ONLY VIEW" + (viewer is null ? "" : viewer.Hex ? "  [HEX]" : "  [TEXT]"),
                emphasis: true, tone: FrameTone.Accent);
        }

        if (viewer is null)
        {
            var messageRow = 2;
            foreach (var line in TerminalText.WordWrap(_viewerMessage, Math.Max(1, _width - 1)))
            {
                // Wrapping stops before the last two rows, so the message never overwrites the
                // "Esc Back" row at the bottom.
                if (messageRow >= _height - 2)
                    break;
                frame.Put(messageRow++, 0, line, tone: FrameTone.Muted);
            }
            frame.Put(_height - 1, 0, "Esc Back", tone: FrameTone.Accent);
            return;
        }

        var position = (viewer.Hex ? "" : viewer.TopLine is { } lineNumber ? "line " + UiCount(lineNumber) + " at " : "line … at ")
            + $"0x{viewer.Offset:X} / {UiCount(viewer.Length)} B   "
            + (viewer.Hex ? "" : viewer.Wrap ? "wrapped   " : viewer.HorizontalGraphemes > 0 ? $"pan +{viewer.HorizontalGraphemes}   " : "")
            + viewer.EncodingLabel;
        var (lines, nextOffset, loadingMore) = viewer.Screen(_width, ViewerRows);
        // Keeps the offset that Screen returned for this page in the field, so it always matches
        // the last drawn page.
        _viewerNextOffset = nextOffset;
        var viewerError = viewer.ReadError is { Length: > 0 };
        // One notice slot by priority: a read error first, then the loading hint, then
        // _viewerMessage unless it is still the open message held in _viewerOpened.
        var notice = viewerError
            ? "Read error: " + TerminalText.Evidence(viewer.ReadError)
            : loadingMore ? "Loading the next content page…"
            : _viewerMessage == _viewerOpened ? "" : _viewerMessage;
        // Minimal layout gives content every row but the last, which shows the notice or, when
        // there is none, the name and position.
        if (_viewerMinimal)
        {
            var line = 0;
            frame.Focus = (0, 0);
            foreach (var shown in lines)
            {
                if (line >= _height - 1)
                    break;
                PutViewerLine(frame, line++, shown);
            }
            // Trailing separators are trimmed so a path ending in a slash still yields a name; an
            // empty name falls back to the full path.
            var name = Path.GetFileName(viewer.Path.TrimEnd('/', '\\'));
            var target = TerminalText.NameEvidence(name is { Length: > 0 } ? name : viewer.Path);
            var status = notice.Length > 0 ? notice : target + "   " + position + "   -M full view";
            frame.Put(_height - 1, 0, TerminalText.PadCell(TerminalText.Cell(status, _width), _width), emphasis: true,
                limit: _width, tone: viewerError ? FrameTone.Warning : FrameTone.Active);
            return;
        }
        // Full layout: title on row 0, path on 1, position on 2, a notice, caution or rule on 3,
        // content from row 4, and key hints on the last two rows.
        frame.Put(1, 0, TerminalText.TailCell(TerminalText.BarePathEvidence(viewer.Path), _width), limit: _width, role: TerminalRole.Path);
        frame.Put(2, 0, position, limit: _width, tone: FrameTone.Muted);
        if (notice.Length > 0)
            frame.Put(3, 0, notice, limit: _width, tone: viewerError ? FrameTone.Warning : FrameTone.Highlight);
        else if (_viewerCaution is { } caution)
            frame.Put(3, 0, caution, limit: _width, tone: FrameTone.Warning);
        else
            frame.PutRule(3, 0, _width - 1);
        var row = 4;
        frame.Focus = (0, row);
        foreach (var shown in lines)
        {
            // Content stops two rows from the bottom, leaving both key rows free.
            if (row >= _height - 2) break;
            PutViewerLine(frame, row++, shown);
        }
        var navigation = viewer.Wrap ? "-S Pan" : "Left/Right Pan";
        // Key hint variants are listed from longest to shortest for FitKeys; the text-mode set
        // names the pan keys that suit the wrap state.
        var keys = viewer.Hex ? FitKeys(_width,
            "Up/Down PgUp/PgDn Scroll  Home/End  / Find  n/N Hits  : Go to",
            "Up/Down PgUp/PgDn Home/End  / Find  n/N Hits  : Go to",
            "Up/Down PgUp/PgDn Home/End  / Find  n/N Hits  : Go",
            "Up/Down PgUp/PgDn  / Find  n/N Hits",
            "Up/Down PgUp/PgDn  / Find")
            : FitKeys(_width,
                "Up/Down PgUp/PgDn Scroll  " + navigation + "  Home/End  / Find  n/N Hits  : Go to",
                "Up/Down PgUp/PgDn Home/End  " + navigation + "  / Find  n/N Hits",
                "Up/Down PgUp/PgDn  " + navigation + "  / Find  n/N Hits  : Go",
                "Up/Down PgUp/PgDn  " + navigation + "  / Find",
                "Up/Down PgUp/PgDn  " + navigation,
                "Up/Down PgUp/PgDn  / Find");
        // The bottom row repeats ": Go to" only when the chosen top-row variant lacks it; the
        // check on "  : Go" also matches ": Go to".
        var byteJump = keys.Contains("  : Go", StringComparison.Ordinal) ? "" : "  : Go to";
        var encoding = viewer.Hex ? "Tab Text" : "Tab Hex";
        // The long "Static facts" label is used only when the width fits this reference string in
        // full.
        var facts = _width >= TerminalText.Width("Tab Text  I Static facts  F8 Encoding  R Reload  : Go to  Esc Back")
            ? "I Static facts" : "I Facts";
        var parallel = viewer.Hex ? "" : "  C Tabs";
        frame.Put(_height - 2, 0, keys, limit: _width, tone: FrameTone.Accent);
        frame.Put(_height - 1, 0, FitKeys(_width,
                encoding + parallel + "  " + facts + "  F8 Encoding  R Reload" + byteJump + "  Esc Back",
                encoding + parallel + "  I Facts  F8 Encoding  R Reload" + byteJump + "  Esc Back",
                encoding + "  " + facts + "  F8 Encoding  R Reload" + byteJump + "  Esc Back",
                encoding + "  I Facts  F8 Encoding  R Reload" + byteJump + "  Esc Back",
                encoding + "  I Facts  F8 Encoding" + byteJump + "  Esc Back",
                encoding + "  I Facts" + byteJump + "  Esc Back",
                encoding + byteJump + "  Esc Back"),
            limit: _width, tone: FrameTone.Accent);
    }

    /// <summary>Draw one presented content line and its semantic spans.</summary>
    private void PutViewerLine(TerminalFrame frame, int row, TerminalContentViewer.ScreenLine line)
    {
        frame.Put(row, 0, line.Text, limit: _width, tone: line.Tone);
        // Escape spans and then the search mark are drawn over the base text at their cell
        // offsets, and each limit shrinks by its offset so the span ends at the screen edge.
        foreach (var escape in line.Escapes ?? [])
            frame.Put(row, escape.Offset, TerminalText.SliceCells(line.Text, escape.Offset, escape.Length), limit: _width - escape.Offset, tone: FrameTone.Escape);
        // A mark starting at or past the right edge is skipped; drawing it last keeps the search
        // hit above any escape span.
        if (line.Mark is { } mark && mark.Offset < _width)
            frame.Put(row, mark.Offset, TerminalText.SliceCells(line.Text, mark.Offset, mark.Length),
                emphasis: true, limit: _width - mark.Offset, tone: FrameTone.Warning, role: TerminalRole.SearchHit);
    }

    private void DrawPanel(TerminalFrame frame, int panel, int x, int width)
    {
        var listing = _panels[panel];
        // Refreshing wins over the listing state; a ready listing gets the prefix (such as "5/")
        // before the item count, and errors get no count.
        string count(string prefix) => listing switch
        {
            _ when listing.IsRefreshing => "  refreshing…",
            { State: ListingState.Loading } => "  loading " + UiCount(listing.TotalCount) + "…",
            { State: ListingState.Ready } => "  " + prefix + Many(listing.TotalCount, "item"),
            _ => "",
        };
        var active = panel == _active;
        frame.Put(0, x, TerminalText.PadCell(TerminalText.Cell(TabHeader(panel, width), width), width),
            emphasis: active, limit: width, tone: active ? FrameTone.Active : FrameTone.Surface);
        frame.Put(1, x, TerminalText.TailCell(ShownPath(listing), width), limit: width, role: TerminalRole.Path);
        var sortName = listing.Sort.Field switch
        {
            SortField.Name => "name",
            SortField.Ext or SortField.Type => "ext",
            SortField.Date => "time",
            SortField.Size => "size",
            _ => "native",
        };
        var columns = ColumnsFor(width, _listingMode[panel]);
        var columnsWidth = columns.Total;
        // Three cells go to the pointer, mark and space, and the name column never gets fewer than
        // 4 cells; width 40 with 20 column cells leaves 17.
        var nameColumnWidth = Math.Max(4, width - 3 - columnsWidth);
        var direction = listing.Sort.Field == SortField.Native ? "" : TerminalGlyphs.SortArrow(listing.Sort.Descending);
        string heading;
        if (listing.Filter is { } filter)
        {
            // The parent row is not an entry, so it is left out of the shown count.
            var shownEntries = Math.Max(0, listing.VisibleCount - (listing.HasParentRow ? 1 : 0));
            heading = FilteredPanelHeading(sortName + direction + (listing.IsRefreshing ? TerminalGlyphs.Refreshing : ""), TerminalText.Evidence(filter.Text),
                shownEntries, listing.TotalCount, nameColumnWidth);
        }
        else
        {
            // Entry numbers are 1-based and skip the parent row; the position prefix appears only
            // on a settled list that needs scrolling and when focus is on a real entry.
            var entryNumber = listing.FocusedIndex - (listing.HasParentRow ? 1 : 0) + 1;
            var position = listing.State == ListingState.Ready && !listing.IsRefreshing
                           && listing.VisibleCount > EntryRows(listing) && entryNumber >= 1
                ? UiCount(entryNumber) + "/"
                : "";
            var suffix = count(position);
            heading = "Name  [" + sortName + direction + "]" + suffix;
            // If the heading is too wide, "Name" is dropped first, then the position prefix; if
            // both still overflow, the full heading stays and Cell clips it.
            if (TerminalText.Width(heading) > nameColumnWidth)
            {
                heading = TerminalText.Width("[" + sortName + direction + "]" + suffix) <= nameColumnWidth
                    ? "[" + sortName + direction + "]" + suffix
                    : position.Length > 0 ? "[" + sortName + direction + "]" + count("") : heading;
            }
        }
        var names = "   " + TerminalText.PadCell(TerminalText.Cell(heading, nameColumnWidth), nameColumnWidth)
            + ColumnsHeader(columns);
        frame.Put(2, x, names, limit: width, tone: FrameTone.Highlight);
        // The word "Name" gets the column header role only when the heading kept it.
        if (heading.StartsWith("Name", StringComparison.Ordinal))
            frame.Put(2, x + 3, "Name", limit: width - 3, role: TerminalRole.ColumnHeader);
        if (3 + nameColumnWidth < width)
            frame.Put(2, x + 3 + nameColumnWidth, ColumnsHeader(columns), limit: width - 3 - nameColumnWidth, role: TerminalRole.ColumnHeader);
        var focused = listing.FocusedIndex;
        var visibleRows = EntryRows(listing);
        // The top row is clamped to the list and then moved so the focused row is visible: with 10
        // rows, top 0 and focus 14, top becomes 5 and is stored for the next draw.
        var top = Math.Clamp(_top[panel], 0, Math.Max(0, listing.VisibleCount - visibleRows));
        if (focused < top) top = Math.Max(0, focused);
        if (focused >= top + visibleRows) top = focused - visibleRows + 1;
        _top[panel] = top;
        var last = Math.Min(listing.VisibleCount, top + visibleRows);
        for (var index = top; index < last; index++)
        {
            // Counts each formatted entry row per panel.
            LastPanelFormattedRows[panel]++;
            var entry = listing.GetVisible(index);
            var marked = listing.IsVisibleMarked(index);
            var cursor = index == focused && active;
            var pointer = (index == focused ? ">" : " ") + (marked ? "*" : " ");
            var result = entry.Tag as ResultTag;
            var resultChanged = result is not null && ResultReferenceChanged(entry, result);
            // A recovery tag wins over " [gone]", which wins over " [changed]".
            var changeTag = RecoveryRowTag(entry) is { Length: > 0 } rowTag
                ? rowTag
                : entry.Flags.HasFlag(EntryFlags.Missing) ? " [gone]"
                : resultChanged ? " [changed]" : "";
            var twin = IsNormalizationTwin(listing, entry.Name);
            var displayName = result is not null ? ShownRelativeName(result.RelativeFolder ?? "", entry.Name, twin)
                : twin ? TerminalText.TwinEvidence(entry.Name) : TerminalText.Evidence(entry.Name);
            var (style, emphasis) = NameStyle(listing, in entry);
            var glyph = TerminalIcons.Enabled ? TerminalIcons.For(in entry, style) + " " : "";
            var glyphWidth = TerminalText.Width(glyph);
            // The name cell reserves room for the icon and the change tag, and is never narrower
            // than one cell.
            var name = TerminalText.NameCell(displayName + MarkerFor(listing, in entry),
                Math.Max(1, nameColumnWidth - glyphWidth - TerminalText.Width(changeTag)));
            var body = glyph + name + changeTag;
            // With no extra columns the name is not padded, so the row ends at the text.
            var text = pointer + " " + (columnsWidth == 0 ? TerminalText.Cell(body, nameColumnWidth)
                : TerminalText.PadCell(TerminalText.Cell(body, nameColumnWidth), nameColumnWidth));
            text += ColumnsText(listing, in entry, columns);
            text = TerminalText.Cell(text, width);
            // Missing entries, changed results and warning recovery states share the warning tone.
            var warning = entry.Flags.HasFlag(EntryFlags.Missing) || resultChanged || RecoveryStateWarns(entry.Tag);
            if (cursor) frame.Focus = (x, 3 + index - top);
            frame.Put(3 + index - top, x, cursor ? TerminalText.PadCell(text, width) : text, emphasis: cursor, limit: width,
                tone: warning ? FrameTone.Warning
                    : marked ? FrameTone.Marked
                    : FrameTone.Default);
            // Plain rows redraw just the name in its style role, starting after the pointer cells
            // and the icon; cursor, marked and warning rows keep one tone.
            if (!cursor && !marked && !warning && (style != TerminalRole.Body || emphasis > 0))
                frame.Put(3 + index - top, x + 3 + glyphWidth, name, limit: Math.Max(1, width - 3 - glyphWidth), role: style, ls: emphasis);
            // An inactive panel still shows where its focus is with a ">" in the inactive cursor
            // role.
            if (index == focused && !active)
                frame.Put(3 + index - top, x, ">", role: TerminalRole.InactiveCursor);
        }
        // Under the last entry row goes a listing error, else the issue rows, else a loading note
        // when no entries are shown.
        if (listing.State == ListingState.Error)
            frame.Put(3 + last - top, x, "! Cannot list this folder: " + TerminalText.Evidence(ShortListingError(listing.Error)),
                limit: width, tone: FrameTone.Warning, role: TerminalRole.Error);
        else if (listing.Issues.Count > 0)
        {
            var issueRows = NoticeRows(listing);
            for (var issue = 0; issue < issueRows; issue++)
            {
                var rawIssue = listing.Issues[issue];
                var finished = SearchDoneNotices.ContainsKey(rawIssue);
                var offered = SearchOfferNotices.ContainsKey(rawIssue);
                // The second issue row counts issues beyond the first two; prefixes mark finished
                // searches "- ", offered ones "+ " and the rest "! ".
                var extra = issue == 1 && listing.Issues.Count > 2 ? " (+" + UiCount(listing.Issues.Count - 2) + " more)" : "";
                frame.Put(3 + last - top + issue, x, (finished ? "- " : offered ? "+ " : "! ")
                    + TerminalText.Cell(TerminalText.Evidence(rawIssue), Math.Max(4, width - 2 - TerminalText.Width(extra))) + extra,
                    limit: width, tone: finished ? FrameTone.Highlight : offered ? FrameTone.Active : FrameTone.Warning);
            }
        }
        else if (listing.State == ListingState.Loading && last == top)
            frame.Put(3, x, "Loading...", limit: width, tone: FrameTone.Highlight);
    }

    internal static string FilteredPanelHeading(string order, string mask, int shown, int total, int width)
    {
        var counts = UiCount(shown) + "/" + UiCount(total);
        if (TerminalText.Width(counts) >= width)
            return TerminalText.TailCell(counts, width);
        var patternWidth = width - TerminalText.Width(order) - TerminalText.Width(counts) - 2;
        return patternWidth <= 0
            ? TerminalText.TailCell(order + " " + counts, width)
            : $"{order} {TerminalText.Cell(mask, patternWidth)} {counts}";
    }

    /// <summary>
    /// A result counts as changed when a recorded reference size or modified time differs from the
    /// entry; a reference left null is not compared.
    /// </summary>
    private static bool ResultReferenceChanged(EntryData entry, ResultTag result) =>
        result.ReferenceSize is { } size && size != entry.Size
        || result.ReferenceModified is { } modified && modified != entry.Modified;

    /// <summary>
    /// Null or empty errors become "unknown error", and the "Access to the path … is denied."
    /// message becomes "permission denied"; other text passes through.
    /// </summary>
    private static string ShortListingError(string? error) =>
        error switch
        {
            null or "" => "unknown error",
            _ when error.StartsWith("Access to the path", StringComparison.Ordinal)
                   && error.EndsWith("is denied.", StringComparison.Ordinal) => "permission denied",
            _ => error,
        };

    /// <summary>
    /// Tabs are first fitted all at once, trying 24 cells each and shrinking to 4. If none fits, a
    /// scrolled strip of 7-cell tabs starts one before the selected tab, with "‹" when earlier tabs
    /// are hidden and "›" when later ones are cut.
    /// </summary>
    private string TabHeader(int side, int width)
    {
        var label = side == _active ? "=^.^= ACTIVE " + (side == 0 ? "L" : "R") : "TARGET " + (side == 0 ? "L" : "R");
        var tabs = _tabs[side];
        var selected = _tabIndex[side];
        for (var cells = 24; cells >= 4; cells--)
        {
            var fitted = label + string.Concat(Enumerable.Range(0, tabs.Count).Select(index => TabText(side, index, cells)));
            if (TerminalText.Width(fitted) <= width)
                return fitted;
        }
        var first = Math.Max(0, selected - 1);
        if (first > 0) label += " ‹";
        for (var index = first; index < tabs.Count; index++)
        {
            var text = TabText(side, index, 7);
            if (TerminalText.Width(label + text) > width)
            {
                // The "›" is added only if it still fits after the last tab that fit.
                if (TerminalText.Width(label + " ›") <= width)
                    label += " ›";
                break;
            }
            label += text;
        }
        return label;
    }
}
