/*
 * Runs the server copy/move review: it rechecks a prepared review and submits it as a job, draws
 * the review page in list or detail form, and closes it. Submission, drawing and closing all share
 * the review held in _remoteTransfer; drawing also clamps its scroll and selection fields. Further
 * helpers lay out review rows, where a rename's two sides share the width and rows that render the
 * same but act differently are marked alike. A full-names overlay keeps its text and offset in
 * fields set on opening, which its key handler and drawing then use. Two scans flag names that
 * share a canonical form or a confusable skeleton with another name.
 */
using LanteZo.Core.Commands;
using LanteZo.Core.Compare;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
namespace LanteZo.Terminal;
internal sealed partial class LocalTerminalSession : IDisposable
{
    private void SubmitRemoteTransfer(QueueMode mode)
    {
        // When admission cannot take work, only _sizeBlockedApproval is set; the review is left
        // untouched and its state is not checked.
        if (!CanAccept)
        {
            _sizeBlockedApproval = true;
            return;
        }
        ItemRef[] selected;
        // The remaining checks and the submission happen inside one lock on _admission. Each
        // failed check records a message on the review and returns, so the page stays open and the
        // next draw shows the message.
        lock (_admission)
        {
            var review = _remoteTransfer;
            // A review still being prepared, or one already holding a problem, returns without any
            // new message.
            if (review == null || !review.Prepared || review.Problem != null) return;
            // Only a transfer that needs the replace word checks FieldText; a missing word goes to
            // WordProblem, which leaves Problem free for the other checks.
            if (TransferNeedsReplaceWord(review) && !Typed(FieldText, "replace"))
            {
                review.WordProblem = TypeWordRefusal("replace", "replace local files, whose old bytes are deleted");
                return;
            }
            if (!RemoteTransferCurrent(review))
            {
                review.Problem = "A source or target panel changed during review. Press Esc, refresh its listing and review again.";
                return;
            }
            // A file-system side must carry its local evidence, LocalSources for a source and
            // LocalDestination for a target, because the request passes both on as expected
            // values.
            if ((review.SourceLocation.IsFileSystem && review.LocalSources == null) || (review.TargetLocation.IsFileSystem && review.LocalDestination is null))
            {
                review.Problem = "Local source or target evidence is incomplete. Review F5 again.";
                return;
            }
            int count = review.EffectiveCount;
            if (count == 0)
            {
                review.Problem = "No visible source remains. F4 includes hidden marks.";
                return;
            }
            // Only the first EffectiveCount roots are submitted: with 5 roots and EffectiveCount
            // 3, roots 0 to 2 go into the job.
            selected = review.Roots[..count];
            Location? result = review.ResultOrigin;
            if (result != null)
            {
                // A review built from a result set still needs a ResultSetProvider whose set
                // contains every selected root. A move out of the working set also fails when the
                // store is read-only or missing, since a null store counts as read-only through ??
                // true.
                if (_providers.For(result) is not ResultSetProvider provider || provider.Get(result) is not ResultSet proven ||
                    review.Kind == JobKind.Move && ResultSetProvider.IsWorkingSet(result) && (_workingSetStore?.IsReadOnly ?? true) ||
                    !selected.All(proven.Contains))
                {
                    review.Problem = "The collected server reference changed or is read-only. Review the working set again.";
                    return;
                }
            }
            // Revision and directory checks are requested only for sides that are not on the file
            // system; the local sides are covered by the expected sources and destination path.
            var request = new JobRequest
            {
                Kind = review.Kind,
                Sources = selected,
                Destination = review.TargetLocation,
                ExpectedSources = review.LocalSources,
                ExpectedDestinationPath = review.LocalDestination,
                RequireSourceListingRevision = !review.SourceLocation.IsFileSystem,
                RequireRemoteDestinationDirectory = !review.TargetLocation.IsFileSystem,
                Mode = mode,
                Options = new TransferOptions
                {
                    Conflicts = review.Conflicts,
                    Verify = review.Verify
                }
            };
            try
            {
                // The registration callback receives the accepted job. The review is closed and
                // the status set only when the submit call returns without throwing.
                Job job = _jobs.SubmitWithRegistration(request, accepted => RegisterRemoteTransfer(review, selected, accepted));
                CloseRemoteTransfer();
                _status = $"{job.ShortId} accepted - F12 shows conflicts, progress and journal outcomes.";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            {
                // Only these four exception types become a message on the review; any other
                // exception leaves this method.
                review.Problem = exception.Message;
            }
        }
    }
    /// <summary>
    /// Ends the review: it flags it closed, cancels its token source if one exists, clears
    /// _remoteTransfer and closes the review page back to Panels. The closing runs even when no
    /// review is held.
    /// </summary>
    private void CloseRemoteTransfer()
    {
        if (_remoteTransfer is { } review)
        {
            // Closed is set before the cancel, so it is already set if the cancel throws or
            // returns early.
            review.Closed = true;
            try { review.Stop?.Cancel(); }
            catch (ObjectDisposedException) { } // Esc and admission fallback may race; a disposed CTS had nothing to stop.
        }
        _remoteTransfer = null;
        ClosePage(Page.RemoteTransferReview, Page.Panels);
    }
    private void DrawRemoteTransfer(TerminalFrame frame)
    {
        var review = _remoteTransfer;
        if (review is null) return;
        frame.Put(0, 0, review.Kind == JobKind.Move ? "=^.^=  MOVE / SERVER REVIEW" : "=^.^=  COPY / SERVER REVIEW", true, null, FrameTone.Accent);
        // With roots from several folders the header counts distinct parents. For example, roots
        // under /a, /a and /b give "FROM 2 server folders".
        string from = review.SeveralSourceFolders
            ? $"FROM {UiCount(review.Roots.Select(root => root.Parent).Distinct().Count())} server folders (paths below)"
            : $"FROM {ShownLocationPath(review.SourceLocation, review.Source.Provider)}";
        frame.Put(2, 0, TerminalText.TailCell(from, _width), tone: FrameTone.Muted);
        frame.Put(3, 0, TerminalText.TailCell($"INTO {ShownLocationPath(review.TargetLocation, review.Target.Provider)}", _width), tone: FrameTone.Target);
        int effective = review.EffectiveCount;
        // Roots past VisibleRoots are the ones hidden by the filter; IncludeHidden only decides
        // whether they are counted as included.
        int hidden = review.Roots.Length - review.VisibleRoots;
        frame.Put(5, 0, Many(effective, "root") + (hidden > 0 ? $"   {UiCount(hidden)} hidden by filter {(review.IncludeHidden ? "included" : "excluded")}" : ""), tone: FrameTone.Mark);
        // Each FitKeys call receives wordings of the same text, longest first, for the current
        // width.
        frame.Put(6, 0, FitKeys(_width,
            review.Kind == JobKind.Move
                ? ["Server rename: existing destination names are refused; no bytes are copied.", "Server rename: taken names are refused; no bytes copied."]
                : [$"Conflict F2: {ConflictLabel(review.Conflicts)}    Verify F6: {VerifyLabel(review.Verify)}", $"F2 {ConflictLabel(review.Conflicts)}  F6 {VerifyLabel(review.Verify)}"]),
            tone: review.Kind == JobKind.Copy && review.Conflicts == ConflictPolicy.Replace ? FrameTone.Warning : FrameTone.Default);
        // Row 7 shows one line only: a server replace warning comes first, then the local replace
        // warning, and otherwise the recheck notice.
        if (review.Kind == JobKind.Copy && review.Conflicts == ConflictPolicy.Replace && !review.TargetLocation.IsFileSystem)
            frame.Put(7, 0, FitKeys(_width, ["Server replacement may not be atomic. Operations records backup and recovery steps.", "Server replacement may not be atomic; Operations records backup and recovery.", "Replacing may not be atomic; Operations has backup/recovery."]), tone: FrameTone.Warning);
        else if (TransferNeedsReplaceWord(review))
            frame.Put(7, 0, FitKeys(_width, ["Replace deletes each old local file once the download is in place; Undo cannot restore it.", "Replace deletes each old local file; Undo cannot restore it."]), tone: FrameTone.Warning);
        else
            frame.Put(7, 0, FitKeys(_width, ["Selected sources and destination are checked again when the job starts.", "Sources and destination are rechecked when the job starts."]), tone: FrameTone.Muted);
        // The list area starts at row 8 and always has at least one row, however short the
        // terminal is.
        int rows = Math.Max(1, _height - FullTime);
        // With no effective roots, InspectIndex is clamped to 0, so the indexing below is skipped
        // by the effective > 0 tests.
        review.InspectIndex = Math.Clamp(review.InspectIndex, 0, Math.Max(0, effective - 1));
        string keys;
        if (review.Details && effective > 0)
        {
            ItemRef root = review.Roots[review.InspectIndex];
            // For a server root the parent's display path loses its trailing slash before the name
            // is added. A parent shown as "/data/" with name "a.txt" gives "/data/a.txt".
            string source = root.FileSystemPath ?? review.Source.Provider.GetDisplayPath(root.Parent).TrimEnd('/') + "/" + root.Name;
            string target = review.TargetLocation.IsFileSystem
                ? Path.Join(review.TargetLocation.Path, root.Name)
                : review.Target.Provider.GetDisplayPath(review.TargetLocation).TrimEnd('/') + "/" + root.Name;
            var rowsText = new List<(string Text, FrameTone Tone)>
            {
                ($"Root {UiCount(review.InspectIndex + 1)}/{UiCount(effective)} · {(root.IsContainer ? "folder" : "file")}", FrameTone.Mark),
                ("SOURCE · exact selected original", FrameTone.Muted)
            };
            rowsText.AddRange(TerminalText.Wrap(TerminalText.PathEvidence(source), _width - 2).Select(line => (line, FrameTone.Default)));
            rowsText.Add(("DESTINATION · proposed name in TARGET", FrameTone.Muted));
            rowsText.AddRange(TerminalText.Wrap(TerminalText.PathEvidence(target), _width - 2).Select(line => (line, FrameTone.Target)));
            review.DetailOffset = Math.Clamp(review.DetailOffset, 0, Math.Max(0, rowsText.Count - rows));
            for (int i = 0; i < rows && i + review.DetailOffset < rowsText.Count; i++) frame.Put(8 + i, 2, rowsText[i + review.DetailOffset].Text, limit: _width - 2, tone: rowsText[i + review.DetailOffset].Tone);
            string position = $"Root {UiCount(review.InspectIndex + 1)}/{UiCount(effective)}   Lines {UiCount(review.DetailOffset + 1)}-{UiCount(Math.Min(rowsText.Count, review.DetailOffset + rows))}/{UiCount(rowsText.Count)}";
            keys = FitKeys(_width, [$"{position}   Up/Down PgUp/PgDn Scroll   Left/Right Root   F3 List", $"{position}  Up/Down Scroll  Left/Right Root  F3 List", $"{position}  Up/Down  Left/Right Root  F3 List", $"{position}  Up/Down Left/Right", position]);
        }
        else
        {
            // The offset is clamped first and then moved just enough to keep InspectIndex in view.
            // With 10 rows, offset 0 and InspectIndex 14, the offset becomes 5 and roots 6 to 15
            // are shown.
            review.Offset = Math.Clamp(review.Offset, 0, Math.Max(0, effective - rows));
            if (review.InspectIndex < review.Offset) review.Offset = review.InspectIndex;
            if (review.InspectIndex >= review.Offset + rows) review.Offset = review.InspectIndex - rows + 1;
            for (int row = 0; row < rows && row + review.Offset < effective; row++)
            {
                int index = row + review.Offset;
                ItemRef root = review.Roots[index];
                string rootName = review.SeveralSourceFolders
                    ? $"{review.Source.Provider.GetDisplayPath(root.Parent).TrimEnd('/')}/{root.Name}"
                    : root.Name;
                string label = (index == review.InspectIndex ? "> " : "  ") + $"{UiCount(index + 1)}. ";
                frame.Put(8 + row, 0, label + TerminalText.TailCell(TerminalText.PathEvidence(rootName) + (root.IsContainer ? "/" : ""), _width - TerminalText.Width(label)),
                    limit: _width, tone: index == review.InspectIndex ? FrameTone.Active : FrameTone.Default);
            }
            string place = $"Roots {UiCount(Math.Min(effective, review.Offset + 1))}-{UiCount(Math.Min(effective, review.Offset + rows))}/{UiCount(effective)}";
            keys = FitKeys(_width,
                [$"{place}   Up/Down Select   PgUp/PgDn Page   F3 Full paths{(hidden > 0 ? "   F4 Hidden marks" : "")}",
                 $"{place}  Up/Down Select  PgUp/PgDn Page  F3 Full paths{(hidden > 0 ? "  F4 Hidden marks" : "")}",
                 $"{place}  Up/Down PgUp/PgDn  F3 Full paths{(hidden > 0 ? "  F4 Hidden marks" : "")}",
                 $"{place}  Up/Down PgUp/PgDn  F3 Paths{(hidden > 0 ? "  F4 Hidden" : "")}"]);
        }
        // A stale review overrides every other message; otherwise Problem is shown before
        // WordProblem.
        string? message = RemoteTransferCurrent(review) ? review.Problem ?? review.WordProblem : "A panel or its selection changed; Esc and review F5 again.";
        string line = message ?? (review.Prepared
            ? review.Kind == JobKind.Move ? "Ready. The server will move each selected entry into the TARGET folder." : "Ready. Existing names use the chosen conflict policy."
            : review.SeveralSourceFolders
                ? "Checking each original server folder before this review is ready…"
                : "Checking source and target folders without blocking the terminal…");
        frame.Put(_height - 3, 0, TerminalText.Evidence(line), limit: _width, tone: message is null ? review.Prepared ? FrameTone.Mark : FrameTone.Accent : FrameTone.Warning);
        // When the replace word is needed, the key line moves up a row so the typed field can take
        // row _height - 2.
        if (TransferNeedsReplaceWord(review))
        {
            frame.Put(_height - 4, 0, keys, limit: _width, tone: FrameTone.Muted);
            PutField(frame, _height - 2, TypeWordLabel("replace"), FrameTone.Warning, null);
        }
        else
            frame.Put(_height - 2, 0, keys, limit: _width, tone: FrameTone.Muted);
        // Start and Queue keys are offered only for a prepared review with no message and at least
        // one effective root.
        frame.Put(_height - 1, 0, DetailsKeys(review.Details && effective > 0, review.Prepared && message == null && effective > 0
            ? review.Kind == JobKind.Move ? FitKeys(_width,
                [hidden > 0 ? "Enter/F8 Move   F9 Queue   F4 Hidden marks   Esc Cancel" : "Enter/F8 Move   F9 Queue   Esc Cancel",
                 hidden > 0 ? "Enter/F8 Move  F9 Queue  F4 Hidden  Esc Cancel" : "Enter/F8 Move  F9 Queue  Esc Cancel"])
                : FitKeys(_width,
                    [hidden > 0 ? "Enter/F8 Start   F9 Queue   F2 Conflict   F4 Hidden   F6 Verify   Esc Cancel" : "Enter/F8 Start   F9 Queue   F2 Conflict   F6 Verify   Esc Cancel",
                     hidden > 0 ? "Enter Start  F9 Queue  F4 Hidden  Esc Cancel" : "Enter/F8 Start  F9 Queue  F2 Rule  F6 Verify  Esc Cancel"])
            : hidden > 0 ? "Start unavailable   F4 Hidden   Esc Cancel" : "Start unavailable   Esc Cancel"), tone: FrameTone.Accent);
    }
    // One trailing panel annotation: a name or a path as shown, with its twin marking.
    private static string ReviewShown(string value, bool isPath, TerminalText.PathStyle? style, bool twin)
        => isPath ? TerminalText.PathEvidence(value, style ?? TerminalText.LocalPathStyle, twin)
                     : TerminalText.NameEvidence(value, twin, false);
    // Rows for the panel: one name per row, trailing markings untouched. A rename's two sides
    // share the width, so a long part on one side does not crowd out the short one.
    private static string[] ReviewRows(IReadOnlyList<ReviewItem> items, int width, IReadOnlySet<string> twins, out bool alike)
        => ReviewRows(items, width, twins, out alike, out _);
    /// <summary>
    /// Builds one fixed-width cell per item and reports whether any name was cut and whether any
    /// rows were marked alike. A rename pair gets max(room, min(both widths plus arrow, available))
    /// minus the arrow, where available is max(34, two thirds of the width after the prefix). This
    /// lets a long note push the row past width; the final Cell then trims it.
    /// </summary>
    private static string[] ReviewRows(IReadOnlyList<ReviewItem> items, int width, IReadOnlySet<string> twins, out bool alike, out bool cut)
    {
        cut = false;
        var shown = new string[items.Count];
        for (int row = 0; row < items.Count; row++)
        {
            var item = items[row];
            // A row without a name is just its prefix and suffix, fitted to the width.
            if (item.Name is null) { shown[row] = TerminalText.Cell(item.Prefix + item.Suffix, width); continue; }
            string left = ReviewShown(item.Name, item.IsPath, item.Style, twins.Contains(item.Name));
            // A look-alike neighbour is shown before the item's own suffix and shares the note's
            // width.
            string note = item.LooksLike is { } other ? $"  LOOKS LIKE {TerminalText.NameEvidence(other, false, false)}{item.Suffix}" : item.Suffix;
            int prefix = TerminalText.Width(item.Prefix), noteWidth = TerminalText.Width(note);
            int room = width - prefix - noteWidth;
            string body;
            if (item.Target is not null)
            {
                string right = ReviewShown(item.Target, item.IsPath, item.Style, twins.Contains(item.Target));
                int arrowWidth = TerminalText.Width(item.Arrow), leftWidth = TerminalText.Width(left), rightWidth = TerminalText.Width(right);
                int available = Math.Max(34, (width - prefix) * 2 / 3);
                int paths = Math.Max(room, Math.Min(leftWidth + rightWidth + arrowWidth, available)) - arrowWidth;
                int half = paths / 2;
                // For width 80, prefix 4, arrow 4 and sides of 60 and 40, paths is 72 and half is
                // 36. Neither side fits its half, so each gets 36 and cut is set. With sides of 50
                // and 10, the right keeps 10 and the left gets 62.
                int leftShown = leftWidth <= half ? leftWidth : rightWidth <= paths - half ? paths - rightWidth : half;
                int rightShown = paths - leftShown;
                cut |= leftShown < leftWidth || rightShown < rightWidth;
                body = TerminalText.ReviewCell(left, Math.Max(1, leftShown)) + item.Arrow + TerminalText.ReviewCell(right, Math.Max(1, rightShown));
            }
            else
            {
                // A single name gets at least max(16, half the width after the prefix), capped at
                // its own width, even when the note leaves less room.
                int fair = Math.Min(TerminalText.Width(left), Math.Max(16, (width - prefix) / 2));
                cut |= Math.Max(room, fair) < TerminalText.Width(left);
                body = TerminalText.ReviewCell(left, Math.Max(1, Math.Max(room, fair)));
            }
            shown[row] = TerminalText.Cell(item.Prefix + body + note, width);
        }
        // The keys join prefix, name and target with NUL separators, so rows alike only in what
        // they show still have distinct keys.
        alike = MarkAlikeRows(shown, items.Select(item => $"{item.Prefix}\0{item.Name}\0{item.Target}").ToArray());
        return shown;
    }
    // A row is marked alike once its rendered text matches another row whose action differs.
    private static bool MarkAlikeRows(string[] rows, IReadOnlyList<string> keys)
    {
        // Each rendered text is compared only with its first occurrence. For rows 0, 1 and 2 with
        // the same text and keys A, A, B, rows 0 and 2 are marked and row 1 is not.
        bool any = false;
        var first = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int row = 0; row < rows.Length; row++)
        {
            // Trailing padding is trimmed and the text put through Composed before comparing, so
            // padding and composition differences do not stop a match.
            string key = TerminalText.Composed(rows[row].TrimEnd());
            if (!first.TryGetValue(key, out int other)) first.Add(key, row);
            else if (!string.Equals(keys[other], keys[row], StringComparison.Ordinal))
            {
                any = true;
                rows[other] = MarkAlike(rows[other]);
                rows[row] = MarkAlike(rows[row]);
            }
        }
        return any;
    }
    private static string AlikeMark => TerminalText.NarrowGlyphs ? "~" : "≈";
    /// <summary>
    /// The mark replaces the row's first character and is added only once; an empty row becomes the
    /// mark alone.
    /// </summary>
    private static string MarkAlike(string row) => row.StartsWith(AlikeMark, StringComparison.Ordinal) ? row : AlikeMark + (row.Length > 0 ? row[1..] : "");
    private string AlikeNote => FitKeys(_width, ["Names marked " + AlikeMark + " differ beyond the visible part; F3 shows them in full.", AlikeMark + " names differ beyond what shows; F3 shows them in full."]);
    private string CutNote => FitKeys(_width, ["Names cut in the middle (" + TerminalText.CutMark + ") keep their ends; F3 shows them in full.", "F3 shows the names cut in the middle in full."]);
    /// <summary>
    /// When both apply, the alike note is shown instead of the cut note.
    /// </summary>
    private string? ListNote(bool alike, bool cut) => alike ? AlikeNote : cut ? CutNote : null;
    // Returns the offset and row count the window ended on. When the layout reports that the
    // last row does not fit, the window is laid out once more with one row less.
    private static (int Offset, int Rows) ScrollReviewList(int count, int height, int offset, Func<int, int, bool> layOut)
    {
        int rows = Math.Max(1, height);
        while (true)
        {
            // With count 20, height 5 and offset 18, the window starts at 15. A failed fit retries
            // with 4 rows from 16, and rows < height then ends the loop, so at most one retry
            // happens.
            int at = Math.Clamp(offset, 0, Math.Max(0, count - rows));
            if (!layOut(at, rows) || rows < height || rows == 1) return (at, rows);
            rows--;
        }
    }
    // The complete, unabbreviated names. F3 from a review opens this; Esc goes back to the
    // review.
    private void OpenFullNames(string title, IEnumerable<string> lines) => OpenFullText(title, "FULL NAMES", lines, false);
    private void OpenFullMessage(string title, string message) => OpenFullText(title, "FULL MESSAGE", [message], true);
    private void OpenFullText(string title, string kind, IEnumerable<string> lines, bool words)
    {
        // PushOverlay keeps the owning page underneath, so Esc returns to it.
        _fullNamesTitle = title;
        _fullNamesKind = kind;
        _fullNamesWords = words;
        // The lines are copied into an array and the offset reset, so the overlay scrolls over a
        // fixed copy from its first line.
        _fullNames = lines.ToArray();
        _fullNamesOffset = 0;
        PushOverlay(Page.FullNames);
    }
    private static string FullNameLine(string value, bool isPath, bool twin, string? looksLike = null, TerminalText.PathStyle? style = null)
    {
        // For a path, only the leaf name is used for the normalization form note.
        string name = isPath ? LeafName(value) : value;
        string left = ReviewShown(value, isPath, style, twin);
        string note = twin ? $" {TerminalText.NormalizationFormName(name)}" : "";
        return left + note + (looksLike is null ? "" : $"  LOOKS LIKE {TerminalText.NameEvidence(looksLike, false, false)}");
    }
    private void FullNamesKey(KeyChord key)
    {
        // Chords with any modifier are ignored.
        if (key.Mods != KeyMods.None) return;
        int rows = Math.Max(1, _height - 4);
        switch (key.Key)
        {
            case "Escape" or "F3": PopEntry(true); break;
            case "Enter": PopEntry(false); break;
            case "Up": _fullNamesOffset = Math.Max(0, _fullNamesOffset - 1); break;
            // Down, PageDown and End may push the offset past the end; DrawFullNames clamps it, so
            // End lands on the last full page.
            case "Down": _fullNamesOffset++; break;
            case "PageUp": _fullNamesOffset = Math.Max(0, _fullNamesOffset - rows); break;
            case "PageDown": _fullNamesOffset += rows; break;
            case "Home": _fullNamesOffset = 0; break;
            case "End": _fullNamesOffset = int.MaxValue; break;
        }
    }
    private void DrawFullNames(TerminalFrame frame)
    {
        frame.Put(0, 0, $"=^.^=  {_fullNamesTitle} / {_fullNamesKind}", true, _width, FrameTone.Accent);
        // Names wrap anywhere; a message wraps at spaces. One column is left free.
        var wrapped = new List<string>();
        // _fullNames is assumed to have been set by OpenFullText before this page is drawn.
        foreach (var item in _fullNames!) wrapped.AddRange(_fullNamesWords
            ? TerminalText.WordWrap(item, Math.Max(1, _width - 1))
            : TerminalText.Wrap(item, Math.Max(1, _width - 1)));
        int rows = Math.Max(1, _height - 4);
        // Clamping here, after wrapping, uses the current width; with 30 wrapped lines and 20 rows
        // the offset stops at 10.
        _fullNamesOffset = Math.Clamp(_fullNamesOffset, 0, Math.Max(0, wrapped.Count - rows));
        for (int row = 0; row < rows && _fullNamesOffset + row < wrapped.Count; row++) frame.Put(2 + row, 0, wrapped[_fullNamesOffset + row], limit: _width);
        frame.Put(_height - 2, 0, $"Lines {UiCount(Math.Min(wrapped.Count, _fullNamesOffset + 1))}-{UiCount(Math.Min(wrapped.Count, _fullNamesOffset + rows))} of {UiCount(wrapped.Count)}", tone: FrameTone.Muted);
        frame.Put(_height - 1, 0, _fullNamesWords ? "Up/Down PgUp/PgDn Scroll   Esc Back" : "Up/Down PgUp/PgDn Scroll   Esc Back to the review", tone: FrameTone.Accent);
    }
    /// <summary>
    /// The trailing separator is trimmed first, so "a/b/" gives "b" rather than an empty name.
    /// </summary>
    private static string LeafName(string path) => Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
    private bool IsNormalizationTwin(ListingModel listing, string name)
    {
        // Names in the listing that share one canonical form under different spellings.
        // The state per listing only advances over entries not yet seen, and starts over
        // when the listing's store is replaced.
        var state = _listingTwins.GetValue(listing, static _ => new ListingTwins());
        var store = listing.Store;
        if (!ReferenceEquals(state.Store, store))
        {
            state.Store = store;
            state.Seen = 0;
            state.FirstByForm.Clear();
            state.Twins.Clear();
        }
        // Only entries from Seen up to the count read here are scanned; entries added later are
        // handled on a later call.
        int count = store.Count;
        while (state.Seen < count)
        {
            EntryData data = store[state.Seen];
            if (!data.Has(EntryFlags.Link) && data.Name is { Length: > 0 } nameAt)
                if (System.Text.Ascii.IsValid(nameAt.AsSpan()))
                {
                    // An ASCII name is its own canonical form; it is a twin of an earlier
                    // name that canonicalises to it.
                    if (state.FirstByForm.TryGetValue(nameAt, out string? heldAscii)) { state.Twins.Add(nameAt); state.Twins.Add(heldAscii); }
                }
                else
                {
                    // ASCII names never enter FirstByForm, so the ASCII branch above only matches
                    // a non-ASCII name that was seen earlier and canonicalises to that ASCII name.
                    string nfc = NameKeys.Canonical(nameAt);
                    if (state.FirstByForm.TryGetValue(nfc, out string? held))
                    {
                        // Two different spellings of the same form are both marked; the first
                        // spelling stays held for later comparisons.
                        if (!string.Equals(held, nameAt, StringComparison.Ordinal)) { state.Twins.Add(held); state.Twins.Add(nameAt); }
                        // Same exact form: a duplicate, not an impostor.
                    }
                    else
                    {
                        // A non-ASCII name seen first is recorded. FindStoreIndex then searches
                        // the whole listing, so an ASCII twin already stored is found whichever
                        // comes first.
                        state.FirstByForm.Add(nfc, nameAt);
                        // A name whose canonical form is an ASCII name already in the listing.
                        if (System.Text.Ascii.IsValid(nfc.AsSpan()) && listing.FindStoreIndex(nfc) >= 0) { state.Twins.Add(nfc); state.Twins.Add(nameAt); }
                    }
                }
            state.Seen++;
        }
        // The answer covers only what has been scanned so far, which is the whole store as counted
        // at this call.
        return state.Twins.Contains(name);
    }
    // Each item mapped to a different neighbour that reads alike. One skeleton per name.
    private static Dictionary<string, string> LookAlikes(IEnumerable<string> items, IEnumerable<string> neighbours)
    {
        var skeletons = new Dictionary<string, string>(StringComparer.Ordinal);
        // An item given more than once keeps a single skeleton entry.
        foreach (string item in items) skeletons.TryAdd(item, TerminalConfusables.Skeleton(item));
        var wanted = new HashSet<string>(skeletons.Values, StringComparer.Ordinal);
        var byForm = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (string name in neighbours)
        {
            string form = TerminalConfusables.Skeleton(name);
            // Neighbours whose skeleton matches no item are dropped, and each kept name is stored
            // once per skeleton.
            if (!wanted.Contains(form)) continue;
            if (!byForm.TryGetValue(form, out List<string>? names)) byForm[form] = names = [];
            if (!names.Contains(name, StringComparer.Ordinal)) names.Add(name);
        }
        var shown = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach ((string item, string form) in skeletons)
            if (byForm.TryGetValue(form, out List<string>? names))
                if (names.FirstOrDefault(name => !string.Equals(name, item, StringComparison.Ordinal)) is { } other) shown[item] = other;
        return shown;
    }
}
