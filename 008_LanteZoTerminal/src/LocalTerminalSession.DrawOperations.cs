/*
 * Draws two session pages onto a TerminalFrame, row by row: the transfer review page (rename,
 * duplicate, copy or move) and the Operations page (waiting server questions, the job list and
 * details for the selected job). Small helpers add notices to the header and key rows, and decide
 * how key hints fit the width. Most texts have a long form and a compact form, picked by comparing
 * the text length with _width. DrawOperations gets its row budget from OperationsLayout, which
 * builds key rows through OperationsKeys, OperationsKeyRows and KeyPairs. The notice helpers read
 * frame.Runs to find cells already used, so they only work after the page content is drawn.
 */
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Search;
using LanteZo.Transfers;

namespace LanteZo.Terminal;

/// <summary>
/// One complete local terminal workflow: panels, selection, command, job review and job controls.
/// </summary>
internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Fills the review page: header, source, destination field, option rows, then either the
    /// prepared mapping details or a progress or problem message, and finally the Start/Queue key
    /// row. Start and Queue are offered only when the prepared review matches the current draft and
    /// the new name has no problem.
    /// </summary>
    private void DrawReview(TerminalFrame frame)
    {
        // Assumes a draft exists; the ! only silences the compiler, so a null draft throws on the
        // next line.
        var draft = _draft!;
        // The count depends on _hidden (F4), so the header and mapping counts change when hidden
        // marks are toggled.
        var selectedCount = draft.EffectiveCount(_hidden);
        // Rename and duplicate reviews take precedence over the transfer kind in the header text.
        frame.Put(0, 0,
            _renameReview ? "=^.^=  Rename one item" :
            _duplicateReview ? "=^.^=  Duplicate one item" :
            $"=^.^=  {(_transferKind == JobKind.Move ? "Move" : "Copy")} {UiCount(selectedCount)} {(selectedCount == 1 ? "item" : "items")}",
            true, tone: FrameTone.Accent);
        // A working set is named by its title only when the store exists and returns it. Otherwise
        // the check falls through to the result-set display path, and then to the shown location
        // path.
        var source = ResultSetProvider.IsWorkingSet(draft.SourceLocation) &&
                     _workingSetStore?.Get(draft.SourceLocation) is { } workingSet
            ? "working set: " + TerminalText.Evidence(workingSet.Title)
            : ResultSetProvider.IsResultSet(draft.SourceLocation) ? TerminalText.Evidence(_providers.For(draft.SourceLocation).GetDisplayPath(draft.SourceLocation)) : ShownLocationPath(draft.SourceLocation);
        frame.Put(1, 0, "Source " + TerminalText.ReviewCell(source, Math.Max(10, _width - 7)), limit: _width);
        // "Source " is seven cells wide, so this second Put redraws the same text from column 7
        // with the Path role. The label stays plain and only the path is styled. Math.Max keeps at
        // least 10 cells even on very narrow screens.
        frame.Put(1, 7, TerminalText.ReviewCell(source, Math.Max(10, _width - 7)), limit: _width - 7, role: TerminalRole.Path);
        frame.PutRule(2, 0, _width - 1);
        // Rename and duplicate reviews never mention Tab completion or history recall. FitKeys
        // receives the width and three variants, from longest to shortest.
        frame.Put(3, 0, _renameReview || _duplicateReview ? "Destination (literal path, Ctrl+U clears)" :
            FitKeys(_width,
                "Destination (literal path; Tab completes, Up/Down recalls, Ctrl+U clears)",
                "Destination (literal path; Tab completes, Up/Down recalls)",
                "Destination (literal path, Ctrl+U clears)"));
        PutField(frame, 4, "> ", FrameTone.Target);
        // Any mode other than the two named ones is labelled "Choose when ambiguous".
        var modeText = _mode switch { LocalCopyDestinationMode.IntoFolder => "Into folder", LocalCopyDestinationMode.ExactName => "Use exact name", _ => "Choose when ambiguous" };
        var mode = _renameReview ? "Mode same-folder exact name    Edit the proposed path before starting" :
            _duplicateReview ? "Mode Use exact name    Edit the proposed path before starting" :
            "Mode " + modeText + "    F2 Into folder    F3 Use exact name";
        var compactModeText = _mode switch { LocalCopyDestinationMode.IntoFolder => "Into folder", LocalCopyDestinationMode.ExactName => "Exact name", _ => "Ask if ambiguous" };
        // Uses >= so the text never fills the last column. For example, the full copy line "Mode
        // Into folder    F2 Into folder    F3 Use exact name" is 55 characters: it stays at width
        // 60 but is replaced at width 50 by the 47-character compact form. The compact form is not
        // measured again.
        if (mode.Length >= _width)
            mode = _renameReview ? "Mode Same-folder exact name  Edit path before start" :
                _duplicateReview ? "Mode Exact name  Edit proposed sibling before start" :
                "Mode " + compactModeText + "  F2 Into folder  F3 Exact name";
        frame.Put(6, 0, mode);
        // The F5 folder option appears only for result-set sources. A move from a result set
        // always uses flat target names, so no F5 key is offered.
        var choices = _renameReview ? "One focused file or folder; its directory stays the destination parent." :
            _duplicateReview ? "One focused item; the proposed sibling name may be edited." :
            "F4 Include hidden marks " + (_hidden ? "yes" : "no") + $" ({UiCount(draft.HiddenRootCount)} hidden)" +
            (ResultSetProvider.IsResultSet(draft.SourceLocation)
                ? (_transferKind == JobKind.Move ? "   Flat target names" : "   F5 Folders " + (_flatten ? "Flat target names" : "Keep relative paths"))
                : "");
        // A plain folder source keeps its original text even when too long, because its compact
        // form would be the same.
        if (choices.Length >= _width)
            choices = _renameReview ? "Focused item stays in its folder; edit its exact name." :
                _duplicateReview ? "Focused item; edit the proposed sibling name." :
                    !ResultSetProvider.IsResultSet(draft.SourceLocation)
                        ? choices
                        : $"F4 Hidden marks {(_hidden ? "yes" : "no")} ({UiCount(draft.HiddenRootCount)})  " +
                          (_transferKind == JobKind.Move ? "Flat names" : "F5 " + (_flatten ? "Flat names" : "Relative folders"));
        frame.Put(7, 0, choices);
        // A move states the mount rule (same mount renames; another mount copies, compares and
        // deletes). A copy shows the F6 verification choice instead.
        var conflicts = _renameReview ? "Conflicts Ask    Existing names are reviewed in Operations" :
            _transferKind == JobKind.Move
            ? "Conflicts Ask    Same mount: rename   Other mount: copy, compare, delete"
            : "Conflicts Ask    F6 Verification " + (_verify == VerifyMode.None ? "native" : "read back");
        // When the move policy row had to be shortened, the throughput row below carries the
        // dropped compare-and-delete detail instead of the usual move note.
        var compactMovePolicy = !_renameReview && _transferKind == JobKind.Move && conflicts.Length >= _width;
        if (compactMovePolicy)
            conflicts = "Conflicts Ask  Same mount: rename  Other: copy";
        frame.Put(8, 0, conflicts);
        // Used only by rename reviews.
        var performance = "Rename uses the guarded same-mount Move job and a completed journal.";
        if (performance.Length >= _width)
            performance = "Rename uses guarded Move and a completed journal.";
        // Any nonzero _rate is labelled "1 MiB/s".
        var throughput = _renameReview ? performance :
            _transferKind == JobKind.Move
            ? compactMovePolicy ? "Other mount: compare bytes; delete unchanged source." :
                "Move checks the source again before changing its name."
            : "F7 Rate " + (_rate == 0 ? "unlimited" : "1 MiB/s");
        frame.Put(9, 0, throughput);
        var prepared = _review;
        var newNameProblem = NewNameProblem();
        // Being ready requires all three: a prepared review, a review that still matches the
        // draft, and no problem with the new name. The same flag, together with CanAccept, enables
        // Start and Queue on the last row.
        var ready = prepared is { IsPrepared: true } && draft.IsCurrent(prepared) && newNameProblem is null;
        if (ready)
        {
            // Creating a folder wins over an exact name, which wins over "Into folder". The
            // destination tone is a warning only when a folder would be created.
            var verb = prepared!.CreatesFolder ? "Create folder " : prepared.NewName is not null ? "Use exact name in " : "Into folder ";
            var destination = verb + TerminalText.ReviewCell(TerminalText.BarePathEvidence(prepared.Destination.Path), Math.Max(10, _width - verb.Length));
            frame.Put(10, 0, destination, tone: prepared.CreatesFolder ? FrameTone.Warning : FrameTone.Success);
            // Two shorter fallbacks are tried in turn, each one only if the previous text still
            // reaches the width.
            var position = HostText($"Mapping {UiCount(_rootIndex + 1)} of {UiCount(selectedCount)}    Alt+Left/Right other roots    PgUp/PgDn details");
            if (position.Length >= _width)
            {
                position = HostText($"Mapping {UiCount(_rootIndex + 1)}/{UiCount(selectedCount)}  Alt+Left/Right roots  PgUp/PgDn details");
                if (position.Length >= _width)
                    position = $"Map {UiCount(_rootIndex + 1)}/{UiCount(selectedCount)}  Alt+arrows roots  PgUp/Dn details";
            }
            frame.Put(ModeCells, 0, position);
            // Shows one root mapping at a time; _rootIndex selects which root (Alt+Left/Right),
            // and the count shown is one-based.
            var mapping = draft.MappingAt(prepared, _rootIndex);
            var lines = new List<(string Text, FrameTone Tone)>
            {
                ("From " + TerminalText.PathEvidence(mapping.Source), FrameTone.Default),
                ("To   " + TerminalText.PathEvidence(mapping.Destination), FrameTone.Target),
            };
            var sourceName = Path.GetFileName(mapping.Source);
            var targetName = Path.GetFileName(mapping.Destination);
            // The scalar line is shown only when the name needs it. The target name is listed only
            // when it differs from the source name.
            if (TerminalText.NeedsScalarEvidence(sourceName))
                lines.Add(("Source name scalars " + TerminalText.ScalarEvidence(sourceName), FrameTone.Muted));
            if (targetName != sourceName && TerminalText.NeedsScalarEvidence(targetName))
                lines.Add(("Target name scalars " + TerminalText.ScalarEvidence(targetName), FrameTone.Muted));
            if (prepared.CreatesFolder)
                lines.Add(("Existing ancestor " + TerminalText.PathEvidence(prepared.ExistingAncestor), FrameTone.Default));
            // Each warning is inserted at index 0, so later inserts end up above earlier ones. The
            // final order from the top is: existing targets, unreadable sources, skipped links,
            // existing folders, new folders, then From/To.
            if (prepared.NewRelativeFolderCount > 0)
                lines.Insert(0,
                    ("Create " + UiCount(prepared.NewRelativeFolderCount) + " destination " +
                        (prepared.NewRelativeFolderCount == 1 ? "folder" : "folders") + ".",
                     FrameTone.Warning));
            if (prepared.ExistingRelativeFolderCount > 0)
                lines.Insert(0,
                    ("Use " + UiCount(prepared.ExistingRelativeFolderCount) + " reviewed existing " +
                        (prepared.ExistingRelativeFolderCount == 1 ? "folder" : "folders") + ".",
                     FrameTone.Success));
            if (mapping.MergesDirectory)
                lines.Add(("Merge into the reviewed folder; unrelated files stay.", FrameTone.Success));
            else if (mapping.DestinationExists)
                lines.Add(("Target exists: folders merge; file conflicts follow the selected rule.", FrameTone.Warning));
            // Links are counted and left in place; the message tells the user that the remaining
            // items are still copied.
            if (prepared.SkippedLinkCount > 0)
                lines.Insert(0,
                    (Many(prepared.SkippedLinkCount, "link") + " " + (prepared.SkippedLinkCount == 1 ? "stays at its" : "stay at their")
                     + " source: a reviewed Linux copy cannot yet create a link it can prove it made."
                     + " The other items are copied.",
                     FrameTone.Warning));
            // FirstUnreadable is dereferenced with ! whenever the count is positive, so a positive
            // count requires a first path to exist.
            if (prepared.UnreadableCount > 0)
                lines.Insert(0,
                    (Many(prepared.UnreadableCount, "source") + " cannot be read by this account (permission denied), so " +
                        (prepared.UnreadableCount == 1 ? "it would fail: " : "they would fail: first ") +
                        TerminalText.PathEvidence(prepared.FirstUnreadable!) + ".",
                     FrameTone.Warning));
            // Shown only for multi-item selections. FirstExistingTarget is zero-based, so a value
            // of 0 is displayed as "first: 1".
            if (selectedCount > 1 && prepared.ExistingTargetCount > 0)
                lines.Insert(0, ($"{UiCount(prepared.ExistingTargetCount)} of {UiCount(selectedCount)} targets already exist; review the mapping and conflict rule " +
                                 $"(first: {UiCount(prepared.FirstExistingTarget + 1)}).",
                             FrameTone.Warning));
            DrawDetails(frame, lines, 12, _height - 2);
        }
        else
        {
            // Message precedence: a new-name problem first, then the prepared problem, then a
            // stale-review notice, and only when nothing is prepared yet the running "n/total"
            // preparation count.
            var progress = newNameProblem ?? (prepared is not null
                ? prepared.Problem ?? "The panels or selection changed. Cancel and open a new transfer review."
                : "Preparing reviewed paths and identities... " +
                  UiCount(draft.PreparedRootCount) + "/" + UiCount(selectedCount));
            DrawDetails(frame, [TerminalText.Evidence(progress)], 10, _height - 2);
        }
        DrawCompletion(frame, 5, Math.Min(_height - 3, HashLabelWidth));
        // Drawn last so the field label cannot overwrite the mode or review row.
        frame.Put(_height - 1, 0,
            ready && CanAccept
                ? "Enter/F8 Start   F9 Queue   Esc Cancel"
                : "Start and Queue unavailable   Esc Cancel",
            true, tone: ready && CanAccept ? FrameTone.Success : FrameTone.Warning);
    }

    /// <summary>Shared Operations layout: first job row, visible job rows and key rows. A long
    /// history adds the paging key and recounts the rows that remain.</summary>
    private (int First, int Rows, string[] Keys) OperationsLayout(IReadOnlyList<Job> jobs)
    {
        // Question rows take two to five rows in total: two fixed header rows, up to three
        // questions, and one "and more" row beyond three. For example, five questions give first =
        // 2 + 3 + 1 = 6. The six rows taken from the rest hold the selected job's details above
        // the key rows.
        var questionRows = _waitingQuestions.Count;
        var first = 2 + Math.Min(questionRows, 3) + (questionRows > 3 ? 1 : 0);
        var operationKeys = OperationsKeys(jobs, paging: false);
        var keys = OperationsKeyRows(operationKeys);
        var rows = Math.Max(1, _height - 6 - keys.Length - first);
        // Adding the paging key can wrap the keys onto a second row, so the visible row count is
        // computed again after the keys are rebuilt. For example, at height 30 with one key row
        // and first = 2, there are 21 rows; if paging forces two key rows, 20 remain.
        if (jobs.Count > rows)
        {
            keys = OperationsKeyRows(OperationsKeys(jobs, paging: true));
            rows = Math.Max(1, _height - 6 - keys.Length - first);
        }
        return (first, rows, keys);
    }

    /// <summary>Keys that do not fit on one row split into two: the more important controls first,
    /// the less important ones below.</summary>
    private string[] OperationsKeyRows((string Text, int Priority)[] pairs)
    {
        // Returns one row when everything fits. Otherwise pairs with priority 7 or more
        // (Interrupted, Edits, Hex recovery) go on the lower row, the rest go above, and KeyPairs
        // trims each row to the width on its own.
        var line = string.Join("  ", pairs.Select(static pair => pair.Text));
        if (TerminalText.Width(HostText(line)) <= _width)
            return [line];
        var primary = pairs.Where(static pair => pair.Priority >= 7).ToArray();
        var secondary = pairs.Where(static pair => pair.Priority < 7).ToArray();
        return
        [
            KeyPairs(_width, secondary),
            KeyPairs(_width, primary),
        ];
    }

    private void DrawOperations(TerminalFrame frame)
    {
        frame.Put(0, 0, "=^.^=  Operations" + (_exitWhenIdle ? "  " + ExitPendingNotice : ""),
            true, tone: FrameTone.Accent);
        var jobs = _jobs.Jobs;
        var (firstJobRow, jobRows, keyRows) = OperationsLayout(jobs);
        // ch is the first key row; job details use the rows from ch-6 to ch-2.
        var ch = _height - keyRows.Length;
        var row = 2;
        var questions = _waitingQuestions.Count;
        // Clamps the question focus to the list. With no questions, it becomes -1, which means the
        // job list has focus. An existing -1 stays -1.
        _questionRow = Math.Min(_questionRow, questions - 1);
        if (questions > 0)
        {
            var visible = Math.Min(questions, 3);
            // Keeps the focused question in the second visible slot when possible. With five
            // questions and focus on index 4, Clamp(3, 0, 2) = 2, so questions 2 to 4 are shown.
            var firstQuestion = Math.Clamp(_questionRow - 1, 0, questions - visible);
            for (var i = 0; i < visible; i++)
            {
                var index = firstQuestion + i;
                var question = _waitingQuestions[index];
                // A click focuses the question. The second callback dispatches Enter, as if the
                // key were pressed on that row.
                ClickRow(row + i, () => _questionRow = index,
                    () => DispatchPageKey(new KeyChord("Enter")));
                if (index == _questionRow)
                    frame.Focus = (0, row + i);
                frame.Put(row + i, 0, (index == _questionRow ? ">" : " ") +
                    " ? Server question  " + TerminalText.Evidence(question.Profile.Display) +
                    "  " + QuestionKindText(question) + "   Enter opens it",
                    index == _questionRow, limit: _width, FrameTone.Warning);
            }
            if (questions > visible)
                frame.Put(row + visible, 0, "  and " + Many(questions - visible, "more question"), tone: FrameTone.Muted);
        }
        if (jobs.Count == 0)
            frame.Put(firstJobRow, 0, "No jobs yet.");
        else
        {
            // Selection follows the _selectedJob object itself, so the same job stays selected
            // when its position in the list changes. The index is still clamped in case that job
            // is gone.
            var selected = jobs.ToList().FindIndex(job => ReferenceEquals(job, _selectedJob));
            if (selected >= 0) _jobIndex = selected;
            _jobIndex = Math.Clamp(_jobIndex, 0, jobs.Count - 1);
            // Scrolls so the selected job starts the window unless that would leave empty rows at
            // the end. For example, 10 jobs, 4 rows and index 8 give Min(8, 6) = 6, so jobs 6 to 9
            // are shown.
            var firstVisible = Math.Min(_jobIndex, Math.Max(0, jobs.Count - jobRows));
            for (var i = firstVisible; i < Math.Min(jobs.Count, firstVisible + jobRows); i++)
            {
                var job = jobs[i];
                // A job row is marked current only while no question holds focus.
                var current = i == _jobIndex && _questionRow < 0;
                // Copied into a local so each click callback selects its own row rather than the
                // loop's final index.
                var rowIndex = i;
                ClickRow(firstJobRow + i - firstVisible, () =>
                {
                    _questionRow = -1;
                    SelectJob(jobs, rowIndex);
                }, () => DispatchPageKey(new KeyChord("D")));
                if (current) frame.Focus = (0, firstJobRow + i - firstVisible);
                var jobText = " " + LanteZo.Core.Jobs.JobStateExtensions.Describe(job.State) + "  " + TerminalText.Evidence(job.Title);
                frame.Put(firstJobRow + i - firstVisible, 0,
                    (current ? ">" : " ") + " " + job.ShortId + jobText,
                    current,
                    tone: job.State == JobState.NeedsDecision ? FrameTone.Warning :
                        job.State == JobState.Completed ? FrameTone.Success : FrameTone.Default);
            }
            if (jobs.Count > jobRows)
            {
                var position = $" {UiCount(_jobIndex + 1)}/{UiCount(jobs.Count)}";
                frame.Put(0, Math.Max(0, _width - TerminalText.Width(position)), position, tone: FrameTone.Muted);
            }
            var selectedJob = jobs[_jobIndex];
            frame.Put(ch - 6, 0, SummaryEvidence(selectedJob.Summary));
            // Remote credential jobs have no root, item or byte counters shown.
            if (selectedJob.Kind != JobKind.RemoteCredential)
            {
                var counts = $"Committed roots {UiCount(selectedJob.CompletedRootCount)}  Skipped {UiCount(selectedJob.ItemsSkipped)}  " +
                             $"Failed {UiCount(selectedJob.ItemsFailed)}";
                frame.Put(ch - 5, 0, counts + $"  Bytes {TerminalText.Bytes(selectedJob.BytesDone)}",
                    limit: _width);
            }
            // Only the first recorded issue is read. A message too wide for the row is passed
            // through FitNote instead.
            var history = selectedJob.ReadIssues(0, 1).FirstOrDefault();
            if (history is not null)
                frame.Put(ch - 4, 0, TerminalText.Width(TerminalText.Evidence(history.Message)) > _width - 1
                    ? FitNote(history.Message) : TerminalText.Evidence(history.Message), limit: _width, tone: FrameTone.Warning);
            DrawOperationProgress(frame, selectedJob, ch);
            if (selectedJob.Decision is not null)
                frame.Put(ch - 2, 0, "Decision pending. Enter opens the review.", tone: FrameTone.Warning);
        }
        if (_status.Length > 0)
            frame.Put(1, 0, StatusShown, limit: _width, tone: FrameTone.Target);
        for (var i = 0; i < keyRows.Length; i++) frame.Put(ch + i, 0, i < keyRows.Length - 1 ? HostText(keyRows[i]) : keyRows[i], tone: FrameTone.Accent);
    }

    /// <summary>A muted current/count note kept on the header row when the list does not fit.</summary>
    private void PutListPosition(TerminalFrame frame, int row, int index, int count, int shown)
    {
        // Draws nothing when every item is already visible or the list is empty.
        if (count <= shown || count == 0) return;
        var position = " " + UiCount(Math.Clamp(index, 0, count - 1) + 1) + "/" + UiCount(count);
        var positionWidth = TerminalText.Width(position);
        // Only header content owns these cells. The pane must also leave one blank divider cell.
        var owner = frame.Runs.Where(run => run.Y == row)
            .Select(static run => run.X + TerminalText.Width(run.Text.TrimEnd()))
            .DefaultIfEmpty(0).Max();
        // Requires one blank divider cell after the rightmost trimmed header text. For example, at
        // width 80, a right edge at 74 and position " 3/12" (5 cells): 74 + 1 + 5 = 80, so it is
        // placed at column 75.
        if (owner + 1 + positionWidth > _width) return;
        frame.Put(row, _width - positionWidth, position, tone: FrameTone.Muted);
    }

    /// <summary>Marks a deliberate idle exit request on the header or key row, wherever it fits.</summary>
    private void PutExitPendingNotice(TerminalFrame frame)
    {
        // Only the Panels, Operations and Quit pages carry the idle-exit notice.
        if (!_exitWhenIdle || VisiblePage is not (Page.Panels or Page.Operations or Page.Quit))
            return;
        var width = TerminalText.Width(ExitPendingNotice);
        // Tries the header row first and then the key row, requiring a two-cell gap after
        // untrimmed text. An empty row counts as occupied up to column 0. If neither row has room,
        // nothing is drawn.
        foreach (var row in new[] { 0, _height - 1 })
        {
            var occupied = frame.Runs.Where(run => run.Y == row)
                .Select(static run => run.X + TerminalText.Width(run.Text))
                .DefaultIfEmpty().Max();
            if (occupied + 2 + width > _width) continue;
            frame.Put(row, _width - width, ExitPendingNotice, tone: FrameTone.Warning);
            return;
        }
    }

    /// <summary>A prompt waiting anywhere names the Server question page beside panels and
    /// transfer history.</summary>
    private void PutWaitingQuestionsNotice(TerminalFrame frame)
    {
        // Shown on the Panels, Operations and RemotePrompt pages, using the same
        // header-then-key-row placement as the exit notice.
        if (_waitingQuestions.Count == 0 || VisiblePage is not (Page.Panels or Page.Operations or Page.RemotePrompt))
            return;
        var text = "[" + Many(_waitingQuestions.Count, "server question") + " waiting: F12]";
        var width = TerminalText.Width(text);
        foreach (var row in new[] { 0, _height - 1 })
        {
            var occupied = frame.Runs.Where(run => run.Y == row)
                .Select(static run => run.X + TerminalText.Width(run.Text))
                .DefaultIfEmpty().Max();
            if (occupied + 2 + width <= _width)
            {
                frame.Put(row, _width - width, text, tone: FrameTone.Warning);
                return;
            }
        }
    }


    /// <summary>
    /// Word-wraps a message into at most rows lines, leaving the last screen column free.
    /// </summary>
    private void PutMessage(TerminalFrame frame, int row, int rows, string message, FrameTone tone)
    {
        if (rows < 1) return;
        var width = Math.Max(1, _width - 1);
        var wrapped = TerminalText.WordWrap(message, width).ToList();
        if (wrapped.Count > rows)
        {
            // A clipped instruction is worse than no instruction: leave a marked row that F3 resolves
            var mark = TerminalText.CutMark + " F3 shows all";
            var rest = string.Concat(wrapped.Skip(rows - 1));
            var tail = TerminalText.WordWrap(rest, Math.Max(1, width - TerminalText.Width(mark))).First().TrimEnd();
            wrapped = [.. wrapped.Take(rows - 1), tail + mark];
        }
        for (var i = 0; i < wrapped.Count; i++)
            frame.Put(row + i, 0, wrapped[i], limit: _width, tone: tone);
    }

    /// <summary>While details show, Esc returns to the list instead of cancelling.</summary>
    private static string DetailsKeys(bool details, string keys) =>
        details ? keys.Replace("Esc Cancel", "Esc List", StringComparison.Ordinal) : keys;

    /// <summary>
    /// Removes the pair with the highest Priority number, one at a time, until the line fits. Lower
    /// numbers therefore survive longest, for example "Esc Back" at 0, and at least one pair always
    /// remains even if it is too wide.
    /// </summary>
    private static string KeyPairs(int width, params (string Text, int Priority)[] pairs)
    {
        var shown = pairs.ToList();
        string Line() => string.Join("  ", shown.Select(static pair => pair.Text));
        while (shown.Count > 1 && TerminalText.Width(Line()) > width)
            shown.Remove(shown.MaxBy(static pair => pair.Priority));
        return Line();
    }

    /// <summary>
    /// Builds the key hints for the current focus. The priorities decide both which row a hint
    /// lands on and the order in which hints are dropped.
    /// </summary>
    private (string Text, int Priority)[] OperationsKeys(IReadOnlyList<Job> jobs, bool paging)
    {
        var pairs = new List<(string, int)>();
        // Up/Down is offered only when there are at least two rows, counting questions and jobs
        // together.
        if (jobs.Count + _waitingQuestions.Count > 1) pairs.Add(("Up/Down Choose", 5));
        if (paging) pairs.Add(("PgUp/PgDn Page", 6));
        // While a question has focus, job controls are left out and only Answer is added.
        if (_questionRow >= 0 && _waitingQuestions.Count > 0)
        {
            pairs.Add(("Enter Answer", 1));
        }
        else if (jobs.Count > 0)
        {
            // Clamped here because OperationsLayout calls this before DrawOperations clamps
            // _jobIndex.
            var job = jobs[Math.Clamp(_jobIndex, 0, jobs.Count - 1)];
            pairs.Add(("D Details", 2));
            // Decide is offered only while the decision task is still unfinished.
            if (job.Decision is { Task.IsCompleted: false })
                pairs.Add(("Enter Decide", 1));
            if (job.State == JobState.Running)
                pairs.Add(("P Pause", 4));
            else if (job.State is JobState.Paused || job.IsPaused)
                pairs.Add(("P Resume", 4));
            // Unfinished jobs offer Cancel; finished jobs offer Undo only if the job allows it.
            if (!job.State.IsFinished())
                pairs.Add(("C Cancel", 3));
            else if (job.CanUndo)
                pairs.Add(("U Undo", 6));
        }
        // These four keys are always added, whatever has focus.
        pairs.Add(("I Interrupted", 7));
        pairs.Add(("E Edits", 8));
        pairs.Add(("Y Hex recovery", 9));
        pairs.Add(("Esc Back", 0));
        return [.. pairs];
    }

}
