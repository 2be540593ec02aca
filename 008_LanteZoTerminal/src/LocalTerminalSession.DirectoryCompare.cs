/*
 * Runs the two-panel directory compare and holds the session's status text, readiness checks,
 * compact-screen rules, quit reasons and key entry point. StartCompare checks that both panels are
 * complete local listings. While they are still listing it re-posts itself every 100 ms for up to
 * 5 s. It then either hands off to the subfolder compare or runs a flat compare of the two
 * listings on a long-running task. The worker reports back through _owner.Post to FinishCompare,
 * which drops stale runs by CompareRun identity and panel generations before replacing the marks
 * in both panels. Progress counters shared with worker threads are read and written through
 * Volatile and Interlocked.
 */
using LanteZo.Core.Commands;
using LanteZo.Core.Compare;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    private void StartCompare()
    {
        var left = _panels[0];
        var right = _panels[1];
        var leftLocation = left.Location;
        var rightLocation = right.Location;
        // Both sides must be file-system locations because the content check joins their paths
        // with Path.Join and opens the files directly.
        if (leftLocation is null || !leftLocation.IsFileSystem || rightLocation is null || !rightLocation.IsFileSystem)
        {
            _status = "Open two ordinary local folders to compare them.";
            CloseCompareForm();
            return;
        }
        // A lost connection or read errors end the attempt at once instead of waiting, since the
        // 5-second wait below could not clear them.
        if (_panels.Any(panel => panel.State == ListingState.LostConnection || panel.Issues.Count > 0))
        {
            _status = "Compare needs two complete listings without read errors. Refresh both panels (Ctrl+R) first.";
            CloseCompareForm();
            return;
        }
        // Panels that are only still loading or refreshing get a bounded wait, and the compare
        // page shows the waiting text meanwhile.
        if (_panels.Any(panel => panel.State != ListingState.Loaded || panel.IsRefreshing))
        {
            // A value of 0 means no wait is in progress, so the deadline is set only on the first
            // retry. For example, a first call at tick 1000 sets 6000, and retries continue until
            // the clock passes 6000.
            if (_compareWaitUntil == 0) _compareWaitUntil = Environment.TickCount64 + 5000;
            if (Environment.TickCount64 > _compareWaitUntil)
            {
                _compareWaitUntil = 0;
                _status = "The panels are still listing; compare again when both are complete.";
                CloseCompareForm();
                return;
            }
            ShowComparing();
            // The retry runs on the owner's thread and is skipped if the session was disposed, the
            // compare page was left, or a flat or subfolder compare has started in the meantime.
            _ = Task.Delay(100).ContinueWith(
                _ => _owner.Post(() => { if (!_disposed && IsLive(Page.Comparing) && _compare == null && _treeCompareStop == null) StartCompare(); }));
            return;
        }
        // Resetting the deadline gives the next compare a fresh 5-second window.
        _compareWaitUntil = 0;

        // With all three flags off the criteria are None, and the summary later reads "names".
        var criteria = (_compareSize ? CompareCriteria.Size : CompareCriteria.None)
            | (_compareTime ? CompareCriteria.Time : CompareCriteria.None)
            | (_compareContent ? CompareCriteria.Content : CompareCriteria.None);
        if (_compareSubfolders)
        {
            var files = _jobs.FileOperations;
            // The time tolerance is the coarser of the two volumes' timestamp precisions, but
            // never below one second. For example, 2 s and 100 ns give 2 s, while 0.5 s and 100 ns
            // give 1 s.
            var tolerance = new[] { files.GetVolumeInfo(leftLocation.Path).TimestampPrecision, files.GetVolumeInfo(rightLocation.Path).TimestampPrecision }.Max();
            StartTreeCompare(criteria, tolerance > TimeSpan.FromSeconds(1) ? tolerance : TimeSpan.FromSeconds(1));
            return;
        }

        // The entry lists are copied here on the session's thread, so the worker never reads the
        // panel models themselves.
        var leftEntries = Entries(left);
        var rightEntries = Entries(right);
        var stop = new CancellationTokenSource();
        // The run object identifies this compare. FinishCompare ignores a result whose run is no
        // longer _compare, and it uses the recorded generations to detect panels that changed
        // meanwhile.
        var run = _compare = new CompareRun(stop, left.Generation, right.Generation);
        // Clears any name-check progress line left over from an earlier run before the comparing
        // page is drawn.
        _nameChecks = null;
        ShowComparing();
        var fileOperations = _jobs.FileOperations;
        _ = Task.Factory.StartNew(async () =>
        {
            DirectoryCompareResult? result = null;
            // The tolerance starts at the one-second floor and is raised only if a volume reports
            // a coarser precision.
            var tolerance = TimeSpan.FromSeconds(1);
            string? error = null;
            try
            {
                var volumeTolerance = new[] { fileOperations.GetVolumeInfo(leftLocation.Path).TimestampPrecision, fileOperations.GetVolumeInfo(rightLocation.Path).TimestampPrecision }.Max();
                if (volumeTolerance > tolerance) tolerance = volumeTolerance;
                // Each content check increments run.Pairs for the progress line. A null from
                // ContentEqual is passed through as the comparer's answer instead of true or
                // false.
                result = await DirectoryCompare.CompareAsync(leftEntries, rightEntries, criteria, tolerance,
                    (l, r) => { Interlocked.Increment(ref run.Pairs); return Task.FromResult<bool?>(ContentEqual(
                        Path.Join(leftLocation.Path, l), Path.Join(rightLocation.Path, r), stop.Token)); },
                    stop.Token, new(leftLocation, rightLocation, NameEquivalence.For(_providers, ShowNameChecks))).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Stop keeps the previous marks.
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access failures become a status message; any other exception type
                // is not caught here.
                error = exception.Message;
            }
            // Posting happens on every outcome that reaches this line, including a stop, so
            // FinishCompare can clear _compare and close the page.
            _owner.Post(() => FinishCompare(run, result, criteria, tolerance, error));
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }
    /// <summary>
    /// If Become does not move from the form to the comparing page, the page is set directly, so
    /// the progress view shows either way.
    /// </summary>
    private void ShowComparing()
    {
        if (IsLive(Page.Comparing)) return;
        if (!Become(Page.CompareForm, Page.Comparing)) _page = Page.Comparing;
    }
    private void CloseCompareForm() => ClosePage(page => page is Page.CompareForm or Page.Comparing, Page.Panels);
    /// <summary>
    /// Returns every listed entry except the parent entry, with the list presized from TotalCount.
    /// </summary>
    private static List<EntryData> Entries(ListingModel listing)
    {
        var result = new List<EntryData>(listing.TotalCount);
        for (var index = 0; index < listing.Store.Count; index++)
        {
            var entry = listing.Store[index];
            if (entry.Kind != EntryKind.Parent) result.Add(entry);
        }
        return result;
    }
    /// <summary>
    /// Returns null rather than a verdict when either path is refused or a file cannot be opened or
    /// read because of an I/O or access error. Both sources are disposed before returning.
    /// </summary>
    private bool? ContentEqual(string leftPath, string rightPath, CancellationToken ct)
    {
        if (_paths.Refusal(leftPath) is not null || _paths.Refusal(rightPath) is not null) return null;
        try
        {
            using var left = HeldContentSource.Open(leftPath);
            using var right = HeldContentSource.Open(rightPath);
            return DirectoryCompare.ContentEqual(left, right, ct);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// The checks run in order: stale run, error, stop (null result), then changed panels. Marks
    /// are replaced only when all of them pass; in every other case the old marks stay.
    /// </summary>
    private void FinishCompare(CompareRun run, DirectoryCompareResult? result, CompareCriteria criteria, TimeSpan tolerance, string? error)
    {
        if (_disposed || _compare != run) return;
        _compare = null;
        CloseCompareForm();
        if (error != null) { _status = "Compare failed: " + error; return; }
        if (result is null) { _status = "Compare stopped; marks unchanged."; return; }
        // A generation that moved means the entries compared no longer match what the panel shows,
        // so applying names could mark the wrong items.
        if (_panels[0].Generation != run.LeftGeneration || _panels[1].Generation != run.RightGeneration)
        {
            _status = "A panel changed while comparing; marks unchanged. Compare again.";
            return;
        }
        // Both panels are cleared first, so marks from an earlier compare never mix with the new
        // result.
        _panels[0].UnmarkEverything();
        _panels[1].UnmarkEverything();
        _panels[0].MarkNames(result.LeftMarks, true);
        _panels[1].MarkNames(result.RightMarks, true);
        var checks = new List<string>();
        if (criteria.HasFlag(CompareCriteria.Size)) checks.Add("size");
        // The tolerance is printed with invariant culture and at most one decimal, so 1 s shows as
        // "1" and 2.5 s as "2.5".
        if (criteria.HasFlag(CompareCriteria.Time)) checks.Add("time within " + tolerance.TotalSeconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " s");
        if (criteria.HasFlag(CompareCriteria.Content)) checks.Add("content");
        var summary = checks.Count == 0 ? "names" : string.Join(", ", checks);
        // The folders count as matching only when neither side has any marks. Otherwise the
        // difference total adds Different, LeftOnly, RightOnly and Unknown.
        _status = result.LeftMarks.Count + result.RightMarks.Count == 0
            ? "Compare finished: the folders match (" + summary + ")."
            : $"Compare finished: {Many(result.Different + result.LeftOnly + result.RightOnly + result.Unknown, "difference")} marked: {UiCount(result.Different)} differ, {UiCount(result.LeftOnly)} left only, {UiCount(result.RightOnly)} right only; {UiCount(result.Same)} same ({summary})"
            + (result.Unknown > 0 ? "; " + UiCount(result.Unknown) + " undecided" : "")
            + (result.NameIssues > 0 ? "; " + UiCount(result.NameIssues) + " with a name that may match another there, also marked" : "")
            + ".";
        Changed?.Invoke();
    }
    /// <summary>
    /// Escape or Ctrl+C cancels whichever compare is running. The page closes here only when
    /// neither is running, as during the listing wait; otherwise FinishCompare closes it once the
    /// worker reports.
    /// </summary>
    private void ComparingKey(KeyChord key)
    {
        if (key == new KeyChord("Escape") || key == new KeyChord("C", KeyMods.Ctrl))
        {
            _compare?.Stop.Cancel();
            CancelWork(_treeCompareStop);
            if (_compare is null && _treeCompareStop is null) { _compareWaitUntil = 0; CloseCompareForm(); _status = "Compare canceled."; }
        }
    }
    private void DrawCompareForm(TerminalFrame frame)
    {
        frame.Put(0, 0, "=^.^=  COMPARE DIRECTORIES", emphasis: true, tone: FrameTone.Accent);
        // Long paths are cut to their tail so the end of the path stays visible within the width
        // minus 8, with a minimum of 10 cells.
        frame.Put(2, 0, "Left   " + TerminalText.TailCell(TerminalText.PathEvidence(_panels[0].Location?.Path ?? ""), Math.Max(10, _width - 8)), tone: FrameTone.Target);
        frame.Put(3, 0, "Right  " + TerminalText.TailCell(TerminalText.PathEvidence(_panels[1].Location?.Path ?? ""), Math.Max(10, _width - 8)), tone: FrameTone.Target);
        string[] labels =
        [
            "Size", FitKeys(_width - 6, "Modification time (at the coarser file system's precision)", "Modification time (coarser file system's precision)"), "Content (reads both files; slower)",
            FitKeys(_width - 6, "Include subfolders: review every difference below and synchronize", "Include subfolders: review all differences, then sync")
        ];
        bool[] values = [_compareSize, _compareTime, _compareContent, _compareSubfolders];
        for (var row = 0; row < labels.Length; row++)
        {
            var selected = _compareField == row;
            frame.Put(5 + row, 0, $"{(selected ? ">" : " ")} [{(values[row] ? "x" : " ")}] {labels[row]}",
                selected, tone: selected ? FrameTone.Next : FrameTone.Normal);
        }
        var scope = _compareSubfolders
            ? "Subfolders: a review of every difference opens; synchronizing it is a separate, explicit step. Links are not followed. Nothing is written by comparing."
            : "Names always pair; folders compare by presence. What differs, or exists on one side only, is marked in both panels and the previous marks are cleared. Nothing is written.";
        var details = TerminalText.WordWrap(scope, Math.Max(20, _width - 1));
        for (var row = 0; row < Math.Min(details.Length, Math.Max(1, _height - 12)); row++) frame.Put(10 + row, 0, details[row], tone: FrameTone.Muted);
        frame.Put(_height - 1, 0, "Enter Compare  Up/Down Field  Space Toggle  Esc Back", tone: FrameTone.Accent);
    }
    /// <summary>
    /// Shows one of three states: a subfolder compare with its folder count and current folder, the
    /// wait for listings, or a flat compare with its content-pair count.
    /// </summary>
    private void DrawComparing(TerminalFrame frame)
    {
        frame.Put(0, 0, "=^.^=  COMPARING", emphasis: true, tone: FrameTone.Accent);
        // Pairs is incremented by the worker with Interlocked, so it is read with Volatile.Read.
        var done = _compare is null ? 0 : Volatile.Read(ref _compare.Pairs);
        if (_treeCompareStop is not null)
        {
            var label = "Comparing folders (" + UiCount(Volatile.Read(ref _treeCompareFolders)) + " read): ";
            frame.Put(2, 0, label + TerminalText.TailCell(Volatile.Read(ref _treeCompareFolder) is { Length: > 0 } folder ? TerminalText.BarePathEvidence(folder, TerminalText.LocalPathStyle) : ".", Math.Max(10, _width - label.Length - 1)), tone: FrameTone.Muted);
        }
        else if (_compare is null)
            frame.Put(2, 0, "Waiting for both panels to finish listing…", tone: FrameTone.Muted);
        else
            frame.Put(2, 0, _compareContent ? "Reading contents: " + Many(done, "pair") + " so far." : "Comparing the listings.", tone: FrameTone.Muted);
        if (Volatile.Read(ref _nameChecks) is { } checking) frame.Put(3, 0, checking, tone: FrameTone.Muted);
        frame.Put(_height - 1, 0, "Esc/Ctrl+C Stop (marks stay unchanged)", tone: FrameTone.Accent);
    }
    // Name checks report from the compare's threads; repaints are throttled to one per 250 ms.
    private void ShowNameChecks(NameCheckProgress checks)
    {
        // The progress text is cleared once Done reaches Total, which removes the extra line from
        // the comparing page.
        Volatile.Write(ref _nameChecks, checks.Total > checks.Done ? checks.Text : null);
        var now = Environment.TickCount64;
        // A repaint is requested only if 250 ms have passed since the last one; later reports just
        // update the stored text.
        if (now - Interlocked.Read(ref _treeCompareShownAt) < 250) return;
        Interlocked.Exchange(ref _treeCompareShownAt, now);
        _owner.TryPost(() => { if (!_disposed && IsLive(Page.Comparing)) Changed?.Invoke(); });
    }
    /// <summary>
    /// Cancels a flat compare during teardown; the subfolder compare is not touched here.
    /// </summary>
    private void DisposeCompare()
    {
        _compare?.Stop.Cancel();
        // A comparison racing an exit may still finish; its marshalled result finds nothing on a dead session.
        _compare = null;
    }
    private string _status
    {
        // Internal writes are literal diagnostics. Only code that deliberately names escaped material
        // uses StatusEvidence.
        get => _statusText;
        // Every write resets the escaped flag and records the current input serial. It also
        // records whether the write came during key handling, which OnKey uses to drop a key's
        // status when returning to the panels.
        set { _statusText = value; _statusEscaped = false; _statusSerial = _inputSerial; _statusByKey = _keyDepth > 0; _ = value.Length; }
    }
    /// <summary>
    /// The text is stored through the setter first, because the setter clears _statusEscaped; the
    /// flag is raised afterwards.
    /// </summary>
    private void StatusEvidence(string escaped) { _status = escaped; _statusEscaped = true; }
    /// <summary>
    /// Unescaped text is passed through TerminalText.Evidence only when shown, so internal writes
    /// stay literal in _statusText.
    /// </summary>
    private string StatusShown => _statusEscaped ? _statusText : TerminalText.Evidence(_statusText);
    /// <summary>
    /// The existing text is taken in its shown form, and only the new text is escaped. Storing the
    /// whole line as escaped keeps it from being escaped a second time.
    /// </summary>
    private void AppendStatus(string text) => StatusEvidence(_statusText.Length == 0 ? TerminalText.Evidence(text) : StatusShown + " " + TerminalText.Evidence(text));
    private string FieldText => _field.Text;
    internal System.Action? BeforeInterruptedScanForTests { get; set; }
    internal string? HomeForTests { get; set; }
    internal event System.Action? Changed;
    internal event System.Action? StopRequested;
    internal event System.Action? SuspendRequested;
    internal event System.Action? RepaintRequested;
    private ListingModel Active => _panels[_active];
    internal IReadOnlyList<Job> Jobs => _jobs.Jobs;
    /// <summary>
    /// Ready means loaded, not refreshing and free of issues, the same conditions StartCompare
    /// waits for.
    /// </summary>
    internal bool ActiveListingReady => Active.State == ListingState.Loaded && !Active.IsRefreshing && Active.Issues.Count == 0;
    internal bool TargetListingReady => Target.State == ListingState.Loaded && !Target.IsRefreshing && Target.Issues.Count == 0;
    /// <summary>
    /// The target is the panel that is not active, which relies on there being exactly two panels
    /// indexed 0 and 1.
    /// </summary>
    private ListingModel Target => _panels[1 - _active];
    private IEnumerable<PanelTab> AllTabs => _tabs.SelectMany(side => side);
    private bool CanAccept => _width >= 60 && _height >= 18;
    // Below 60x18 the full screen does not fit; a smaller screen that is still usable gets the compact view.
    private bool Compact => !CanAccept && _width >= MaxLinkHops && _height >= 12;
    // Only these screens have a compact rendering; every other page keeps the refusal rather than
    // borrowing a key of the full screen.
    private static bool CompactPage(Page page) => page is Page.Panels or Page.List or Page.ListDetails
        or Page.DiskUsage or Page.DiskUsageNoAccess or Page.DiskUsageDetails;
    // The keys a compact screen answers; everything else stays inert there.
    private static bool CompactPanelKey(KeyChord key, string text) =>
        (key.Mods == KeyMods.None && key.Key is "Up" or "F3" or "F1" or "Down" or "Home" or "Back" or "PageUp" or "PageDown" or "End" or "Tab" or "Enter")
        || key == new KeyChord("R", KeyMods.Ctrl) || (text == "?" && (key.Mods == KeyMods.None || key.Mods == KeyMods.Alt));
    /// <summary>
    /// A page has approval when it submits, either plainly or with a letter.
    /// </summary>
    private static bool HasApproval(Page page) => Submits(page) || SubmitsWithLetter(page);

    /// <summary>
    /// Deciding counts unfinished jobs minus working ones. For example, 5 unfinished jobs with 3
    /// working give 2 deciding.
    /// </summary>
    private ActiveWork CurrentWork() => new(
        Working: _jobs.Jobs.Count(job => job.State == JobState.Working),
        Deciding: _jobs.Jobs.Count(job => !job.State.IsFinished()) - _jobs.Jobs.Count(job => job.State == JobState.Working),
        Jobs: _jobs.HasActiveWork,
        PanelUpdates: !_origins.IsEmpty || !_finished.IsEmpty || !_admissionRolledBack.IsEmpty,
        Cleanup: _cleanupBusy, ArchiveRecovery: ArchiveRecoveryWorkActive,
        ServerQuestion: _remote?.Interaction.HasPendingQuestion == true,
        RemoteEdit: RemoteEditWorkActive, ArchiveEdit: ArchiveEditWorkActive,
        ArchiveFolder: ArchiveFolderWorkActive, ArchiveDelete: ArchiveDeleteWorkActive, ArchiveAdd: ArchiveAddWorkActive,
        HexSave: _hex?.Busy == true, HexRecovery: _hexRecovery?.Busy == true, UsageExport: _usageExport?.Started == true);

    /// <summary>
    /// Everything still running at the quit boundary, as (text, needs a decision) pairs.
    /// </summary>
    internal static IEnumerable<(string Text, bool WantsDecision)> QuitReasons(ActiveWork work)
    {
        // Only deciding jobs and a pending server question are flagged as needing a decision. The
        // record-finishing and panel-update lines appear only when no job is working or deciding,
        // so they do not repeat those counts.
        if (work.Working > 0) yield return (Many(work.Working, "job") + " still working.", false);
        if (work.Deciding > 0) yield return (Many(work.Deciding, "job") + " waiting for your decision; F12 opens Operations.", true);
        if (work.Jobs && work.Working + work.Deciding == 0) yield return ("Jobs are finishing their records.", false);
        if (work.PanelUpdates && work.Working + work.Deciding == 0) yield return ("Finished jobs are still updating the panels.", false);
        if (work.Cleanup) yield return ("A copy cleanup is still checking or removing its artifact.", false);
        if (work.ArchiveRecovery) yield return ("An archive recovery is still working.", false);
        if (work.ServerQuestion) yield return ("A server question waits for you; F12 opens Operations.", true);
        if (work.RemoteEdit) yield return ("Private edit work is still finishing.", false);
        if (work.ArchiveEdit) yield return ("An archive edit is still being written.", false);
        if (work.ArchiveFolder) yield return ("A new archive folder is still being written.", false);
        if (work.ArchiveDelete) yield return ("An archive member removal is still being written.", false);
        if (work.ArchiveAdd) yield return ("An archive addition is still being written.", false);
        if (work.HexSave) yield return ("The hex editor is still saving.", false);
        if (work.HexRecovery) yield return ("A hex recovery is still working.", false);
        if (work.UsageExport) yield return ("A disk usage report is still being written.", false);
    }

    /// <summary>Whether anything is still running in the background.</summary>
    internal bool HasActiveWork => CurrentWork().Any;
    // A screen awaiting text owns printable characters; single-letter commands must not steal them.
    private bool IsEditing => !Covered && IsEditingPage;
    private bool IsEditingPage => _page is Page.PermissionGrantForm or Page.PosixAclGrantForm or Page.PermissionModeEdit or Page.Filter or Page.MarkMask or Page.PanelFind or Page.Location or Page.CreateItem or Page.MtpCreateReview or Page.MtpRenameReview or Page.MtpDeleteReview or Page.Review or Page.ViewerSearch or Page.ViewerGoTo or Page.PackReview or Page.RemoteMutationReview
        || (_page is Page.DeleteReview && _deletePermanent) || (_page is Page.SyncReview && _sync is { Confirming: true })
        || _page is Page.RegistryCreateForm or Page.RegistryDeleteValueReview or Page.RegistryDeleteKeyReview or Page.RegistryNewValueName or Page.RegistryNewValueData or Page.RegistryEditValueData or Page.RegistryRenameValueName or Page.RegistryRenameKeyName
        or Page.HexValue or Page.HexGoTo or Page.HexSaveAs or Page.DiskUsageExportPath
        || (_page is Page.LinkReview && _link is { Items.Length: 1 });
    /// <summary>
    /// The host key is translated unless the key-capture page is showing, where the raw chord is
    /// kept.
    /// </summary>
    internal void OnKey(KeyChord key, string text)
    {
        if (VisiblePage != Page.KeyCapture) key = FromHost(key, ref text);
        // Without the keyboard protocol Ctrl+Back cannot be told apart from Back, so it is read as Back.
        if (!TerminalInput.KittyKeyboard && key == new KeyChord("Back", KeyMods.Ctrl)) key = new KeyChord("Back");
        // Keys typed at the remote prompt do not advance the input serial, so a status set just
        // before them still counts as current.
        if (VisiblePage != Page.RemotePrompt) _inputSerial++;
        _pendingRemoteWait = null;
        var page = VisiblePage;
        // The depth counter marks status writes made inside OnKeyCore as coming from a key. The
        // finally block then binds the remote wait, flushes deferred refreshes and may clear the
        // status even if handling throws.
        _keyDepth++;
        try { OnKeyCore(key, text); }
        finally
        {
            _keyDepth--;
            BindRemoteWait();
            FlushDeferredRefreshes();
            // Returning to the panels drops a status that an earlier key left behind.
            if (page != Page.Panels && VisiblePage == Page.Panels && _statusByKey && _statusSerial != _inputSerial) _status = "";
        }
    }
}
