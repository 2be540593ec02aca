/*
 * Handles help-page keys, watches the active panel's local folder, refreshes listings when that is
 * allowed, tears the session down, and shows a read-only macOS extended ACL snapshot. Folder
 * watching and ACL capture run off the owner thread. Their results come back through _owner.Post
 * or TryPost and are checked against generation counters (_watchGeneration, _darwinAclGeneration),
 * so a result is dropped once the panel, location or page has moved on. A refresh asked for while
 * a listing is busy, or while a review page holds the panels, is queued in _deferredRefresh and
 * flushed once the listing settles. Dispose closes pages and cancels work first, then drains
 * tasks, then releases evidence, listings and IO.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Collections.Immutable;
using LanteZo.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Permissions;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Recovery;
using LanteZo.Remote.Ftp;
using LanteZo.Remote.Sftp;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// While the search prompt is open, every key goes to the prompt. Escape cancels it, Enter with
    /// non-empty text commits the pattern and direction and searches, and any other key edits the
    /// field.
    /// </summary>
    private void HelpKey(KeyChord key, string text)
    {
        if (_helpSearching)
        {
            if (key == new KeyChord("Escape")) _helpSearching = false;
            else if (key == new KeyChord("Enter"))
            {
                _helpSearching = false;
                if (_helpField.Text.Length > 0)
                {
                    _helpPattern = _helpField.Text;
                    // The direction chosen at the prompt becomes the n/N direction only here, so
                    // cancelling a prompt keeps the previous direction.
                    _helpSearchBackward = _helpPromptBackward;
                    FindInHelp(!_helpSearchBackward, true);
                }
            }
            else _helpField.Edit(key, text);
            return;
        }

        // A slash opens a forward prompt and a question mark a backward one; the prompt starts
        // empty and clears any earlier search message.
        if (key == new KeyChord("/") || TerminalInput.Produces(key, text, "/") ||
            TerminalInput.Produces(key, text, "?"))
        {
            _helpSearching = true;
            _helpPromptBackward = !(key == new KeyChord("/") || TerminalInput.Produces(key, text, "/"));
            _helpField.Set(string.Empty, HexSampleRuns);
            _helpMessage = null;
            return;
        }
        // n calls FindInHelp with the negation of _helpSearchBackward and N with the flag itself,
        // so N always goes against the stored direction.
        if (TerminalInput.TypesLetter(key, text, 'n')) { FindInHelp(!_helpSearchBackward); return; }
        if (TerminalInput.TypesLetter(key, text, 'N')) { FindInHelp(_helpSearchBackward); return; }
        // Alt+K and Alt+T are reduced to plain K and T so they reach the key-capture and
        // theme-picker cases; every other modified key is ignored on the next line.
        if (key.Mods == KeyMods.Alt && key.Key is "K" or "T")
            key = new KeyChord(key.Key);
        if (key.Mods != 0) return;
        // Navigation keys clear the last search message; K and T leave it alone.
        if (key.Key is "Up" or "Down" or "Left" or "Home" or "PageUp" or "PageDown" or "Right" or "End")
            _helpMessage = null;
        switch (key.Key)
        {
            case "Escape" or "Enter": CloseHelp(); break;
            case "Up": _helpOffset = Math.Max(0, _helpOffset - 1); break;
            case "Down": _helpOffset++; break;
            // A page is the height minus 7 rows, at least 1; a 30-row terminal scrolls 23 lines.
            // Down, PageDown and End put no upper bound on the offset here.
            case "PageUp": _helpOffset = Math.Max(0, _helpOffset - Math.Max(1, _height - 7)); break;
            case "PageDown": _helpOffset += Math.Max(1, _height - 7); break;
            case "Left":
                // Left goes to the last section starting above the offset, or to the top, and
                // Right goes to the first section starting below it. With sections at 0, 12 and 40
                // and offset 20, Left gives 12 and Right gives 40. Right at or after the last
                // section stays put.
                int previous = Array.FindLastIndex(_helpSections, section => section.Line < _helpOffset);
                _helpOffset = previous < 0 ? 0 : _helpSections[previous].Line;
                break;
            case "Right":
                int next = Array.FindIndex(_helpSections, section => section.Line > _helpOffset);
                if (next >= 0) _helpOffset = _helpSections[next].Line;
                break;
            case "Home": _helpOffset = 0; break;
            case "End": _helpOffset = int.MaxValue; break;
            case "K": OpenKeyCapture(); break;
            case "T": OpenThemePicker(); break;
        }
    }

    /// <summary>
    /// Acts only when help is the visible page. If leaving it uncovers a disk-usage page whose
    /// export was requested and whose build has finished (Building is 0), the export opens now; the
    /// flag is cleared first so it runs once.
    /// </summary>
    private void CloseHelp()
    {
        if (VisiblePage != Page.Help) return;
        PopEntry(false);
        if (VisiblePage == Page.DiskUsage && _usage is { ExportWhenReady: true, Building: 0 } finishedUsage)
        {
            finishedUsage.ExportWhenReady = false;
            OpenDiskUsageExport(finishedUsage);
        }
    }

    // ----- Mounted listings / cross-thread marshalling ---------------------------

    private bool WaitForListing(Action open)
    {
        // Returns false when the active listing has settled and no archive read is open, so the
        // caller runs its action at once. Otherwise the action replaces any earlier pending one
        // and PanelChanged runs it later.
        if (Active.State != ListingState.Loading && !Active.IsRefreshing && _archiveRead is null) return false;
        _openWhenListed = open;
        _status = "Waiting for the folder's listing to settle" + TerminalGlyphs.Ellipsis;
        return true;
    }

    private void PanelChanged(int panel, ListingModel source, ListingChange change)
    {
        // Events after disposal, or from a listing that no longer sits in that panel slot, are
        // ignored.
        if (_disposed || !ReferenceEquals(_panels[panel], source)) return;
        // A ZIP listing that found an encrypted member is read instead, in place, through the
        // archive reader, which asks for the password; Esc there goes back out as before.
        if (panel == _active && source.State == ListingState.Failed && source.Location is { Scheme: "zip" } zip
            && source.Error == new Core.Archives.ArchiveReadPasswordRequiredException().Message)
        {
            // The password case is recognised only by the error text matching a fresh
            // password-required exception's message. The listing is then reloaded at an arc
            // location with the same path and container, and stale archive views are pruned before
            // the reader starts.
            var root = new Location("arc", zip.Path, zip.Container);
            source.Load(root);
            PruneArchiveViews(root);
            BeginArchiveRead(root);
            return;
        }
        // A refresh asked for while this listing was still busy is made now that it has settled.
        if (source.State != ListingState.Loading && !source.IsRefreshing && _deferredRefresh.Contains(source)) _owner.Post(FlushDeferredRefreshes);

        // Only state or contents changes on the active panel drive the work below; every other
        // event just raises Changed.
        if (panel == _active && (change & (ListingChange.State | ListingChange.Contents)) != 0)
        {
            ListingModel listing = _panels[panel];
            // A recovery search bound to this listing reports once, on the first settled event,
            // with either the shortened error or the search summary.
            if (listing.State != ListingState.Loading && !listing.IsRefreshing &&
                ReferenceEquals(_recoverySearchListing, listing))
            {
                _recoverySearchListing = null;
                StatusEvidence(listing.State == ListingState.Failed ? $"The search stopped: {TerminalText.Evidence(ShortListingError(listing.Error))}" :
                    RecoverySearchDone(listing));
            }
            // Only one deferred action is kept, and it runs only once the active listing has
            // settled while the plain list page is showing and uncovered, and no archive reader is opening.
            if (listing.State != ListingState.Loading && !listing.IsRefreshing &&
                _openWhenListed is { } open && _page == Page.List && !Covered && _archiveRead is null)
            {
                _openWhenListed = null;
                _status = string.Empty;
                open();
            }
            if (listing.State != ListingState.Loading && !listing.IsRefreshing)
            {
                // The monitor's minimum interval is three times the last load time, clamped to 300
                // ms–10 s. A 50 ms load gives 300 ms, a 2 s load 6 s, and a 5 s load 10 s.
                _activeMonitor?.MinInterval = TimeSpan.FromMilliseconds(Math.Clamp(
                    listing.LastLoadDuration.TotalMilliseconds * 3, 300, 10_000));
                // A change seen while the listing was busy set _folderDirty. Now that it has
                // settled, the monitor is asked to fire again, or without a monitor a refresh is
                // posted that rechecks disposal and the active panel.
                if (_folderDirty)
                {
                    _folderDirty = false;
                    if (_activeMonitor is not null) _activeMonitor.Again();
                    else _owner.Post(() => { if (!_disposed && panel == _active) RefreshWhenShown(listing); });
                }
            }
        }
        Changed?.Invoke();
    }

    private void StopWatchingActivePanel()
    {
        // Bumping the generation (wrapping is allowed) makes callbacks and monitor hand-offs from
        // the previous watch fail their generation checks.
        unchecked { _watchGeneration++; }
        _folderDirty = false;
        _activeMonitor?.Dispose();
        _activeMonitor = null;
        _activePoller?.Dispose();
        _activePoller = null;
    }

    private void WatchActivePanel()
    {
        // Only file-system locations are watched. The change stamp taken before starting lets the
        // continuation catch a change made while the watcher was being set up.
        StopWatchingActivePanel();
        Location? location = Active.Location;
        if (location is null || !location.IsFileSystem) return;
        int generation = _watchGeneration;
        int panel = _active;
        DeviceChangeStamp before = TerminalLocalFacts.ChangeStamp(location.Path);
        // Watch runs on the thread pool, and its callback posts OnFolderChanged, which rechecks
        // the generation. The continuation runs on the default scheduler, not the owner thread, so
        // it may touch shared state only under _admission or through a post.
        _ = Task.Run(() => ChangeMonitor.Watch(location.Path, () =>
            _owner.Post(() => OnFolderChanged(panel, location, generation)))).ContinueWith(task =>
        {
            if (task.IsCompletedSuccessfully)
            {
                DeviceChangeStamp after;
                // When the session is disposed, foreground is lost, the generation has moved or
                // the panel's location changed, after is set to before so no change can be
                // reported.
                lock (_admission)
                    after = _disposed || _foregroundLost || _watchGeneration != generation ||
                        _panels[panel].Location != location ? before :
                        TerminalLocalFacts.ChangeStamp(location.Path);
                // Stamps in the same scope that differ mean the folder changed during setup. A
                // refresh is then posted and this monitor is disposed rather than installed.
                if (before.Scope == after.Scope && DeviceChangeStamp.Different(before, after) &&
                    _owner.TryPost(() => OnFolderChanged(panel, location, generation)))
                {
                    task.Result.Dispose();
                    return;
                }
                // Otherwise the monitor is handed to the owner thread. It is installed only if it
                // is still current, replacing any earlier one, and is disposed otherwise.
                _owner.Post(() =>
                {
                    if (_disposed || _foregroundLost || generation != _watchGeneration ||
                        panel != _active || _panels[panel].Location != location) task.Result.Dispose();
                    else
                    {
                        _activeMonitor?.Dispose();
                        _activeMonitor = task.Result;
                    }
                });
            }
            // Monitoring is only a promptness layer. The shown mounted listing remains the truth.
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Stale notifications for another panel, generation or location are dropped.
    /// </summary>
    private void OnFolderChanged(int panel, Location location, int generation)
    {
        if (_disposed || panel != _active || generation != _watchGeneration ||
            _panels[panel].Location != location) return;
        RefreshWhenShown(_panels[panel]);
    }

    private bool PanelsHeldByPage => IsLive(PanelsHolder);

    /// <summary>
    /// The review, form and comparison pages listed here hold the panels; while IsLive reports any
    /// of them, refreshes are deferred instead of run.
    /// </summary>
    private static bool PanelsHolder(Page page) => page switch
    {
        Page.DeleteReview or Page.UndoReview or Page.Checksums or Page.CompareForm or Page.Comparing or
            Page.FileDiff or Page.BulkRename or Page.ExtractReview or Page.PackReview or Page.SyncReview or
            Page.ArchiveFolder or Page.ArchiveDelete or Page.ArchiveAdd or
            Page.RemoteMutationReview or Page.RemoteTransferReview or Page.LinkReview => true,
        _ => false,
    };

    /// <summary>
    /// A refresh goes one of three ways: queued if a page holds the panels, run now if the listing
    /// is idle, or, for a busy listing, marked dirty if it is active and queued if not.
    /// </summary>
    private void RefreshWhenShown(ListingModel listing)
    {
        if (_disposed || listing.IsDisposed) return;
        if (PanelsHeldByPage) { _deferredRefresh.Add(listing); return; }
        // A busy listing may have read its folder before the change; it is refreshed once it settles.
        if (listing.State != ListingState.Loading && !listing.IsRefreshing) listing.Refresh();
        else if (ReferenceEquals(listing, Active)) _folderDirty = true;
        else _deferredRefresh.Add(listing);
    }

    private void FlushDeferredRefreshes()
    {
        if (_disposed || PanelsHeldByPage || _deferredRefresh.Count == 0) return;
        // The set is copied and cleared before replaying, so RefreshWhenShown can queue again any
        // listing that is still busy. Listings no longer shown in any tab are dropped.
        ListingModel[] listings = [.. _deferredRefresh];
        _deferredRefresh.Clear();
        foreach (ListingModel listing in listings)
            if (AllTabs.Any(tab => ReferenceEquals(tab.Listing, listing))) RefreshWhenShown(listing);
        Changed?.Invoke();
    }

    /// <summary>
    /// Blocks the calling thread, polling every 20 ms with no timeout, until jobs, the cleanup task
    /// and the archive recovery task have finished.
    /// </summary>
    internal void CancelAndDrain()
    {
        _jobs.CancelActiveWork();
        while (_jobs.HasActiveWork || _cleanupTask is { IsCompleted: false } ||
            _archiveRecoveryTask is { IsCompleted: false })
            Thread.Sleep(20);
    }

    internal void ForegroundLost()
    {
        // The lock makes the teardown below run once, and it pairs with the watch continuation,
        // which reads _foregroundLost under the same lock.
        lock (_admission)
        {
            if (_foregroundLost) return;
            _foregroundLost = true;
        }
        _jobs.CancelActiveWork();
        TerminalCancellationSource.CancelAll();
        _remote?.Interaction.Dispose();
        _owner.Post(() => { if (!_disposed) StopRequested?.Invoke(); });
    }

    internal void ForegroundResumed()
    {
        // After foreground was lost the session is stopping, so resuming does nothing.
        if (_disposed || _foregroundLost) return;
        _status = "Resumed from the shell; rechecking the active folder.";
        Active.Refresh();
        Changed?.Invoke();
    }

    internal void ScreenRestarted(Exception error)
    {
        if (_disposed) return;
        // The status names the exception type and, when known, the throwing method. An
        // InvalidOperationException thrown in Bar.Foo reads "internal InvalidOperationException in
        // Bar.Foo".
        string cause = error.TargetSite is { } target
            ? $" in {target.DeclaringType?.Name}.{target.Name}" : string.Empty;
        _status = $"The screen restarted after an internal {error.GetType().Name}{cause}; jobs and pending decisions were kept.";
        Active.Refresh();
        Changed?.Invoke();
    }

    // ----- Disposal ---------------------------------------------------------

    public void Dispose()
    {
        if (_disposed) return;
        // _disposed is set first, so PanelChanged, posted callbacks and a second Dispose call all
        // return early from here on.
        _disposed = true;
        FinishRemoteQuestion(null);
        CancelWaitingQuestions();
        CloseRemoteMutation();
        CloseRemoteTransfer();
        CloseRemoteEdit();
        CloseArchiveEdit();
        CloseArchiveFolder();
        CloseArchiveDelete();
        CloseArchiveAdd();
        DrainArchiveRecoveryReview();
        CloseRetainedEdits();
        CancelArchiveRead(false);
        ClosePackReview();
        StopWatchingActivePanel();
        CancelPanelFind();
        CancelPanelJump();
        CancelCapture();
        CloseReview();
        CloseDeleteReview();
        CloseUndo();
        CloseViewer();
        DrainAndCloseHexEditor();
        DrainAndCloseHexRecovery();
        DisposeSearch();
        _workingSetStore?.Dispose();
        _history.Flush(TimeSpan.FromSeconds(2));
        DisposeChecksums();
        DisposeDiskUsage();
        StopFolderSizes(null);
        DrainDiskUsageExport();
        CancelHiddenData();
        DisposeCompare();
        CloseFileDiff();
        DisposeSync();
        ClearClipboard();
        ClosePermissionMode(Page.Properties);
        CloseLinuxAcl(Page.Properties);
        CloseDarwinAcl();
        CloseWindowsPermissionInspection();
        CloseRegistryDeleteValue();
        CloseRegistryDeleteKey();
        CloseRegistryNewValue();
        CloseRegistryEditValue();
        CloseRegistryRenameValue();
        CloseRegistryRenameKey();
        CloseRegistryCopyValue();
        CloseRegistryCopyKey();
        CloseRegistryCreate();
        CancelPermissionCurrent();
        // Active jobs are cancelled and drained only after every page and review has been closed.
        CancelAndDrain();
        DrainRemoteEditTasks();
        DrainRemoteEditAcknowledgments();
        DrainArchiveEditTasks();
        DrainArchiveEditAcknowledgments();
        DrainArchiveFolderTasks();
        DrainArchiveDeleteTasks();
        DrainArchiveAddTasks();
        CancelWork(_mtpCreateStop);
        _mtpCreateStop?.Dispose();
        _mtpCreateStop = null;
        CancelWork(_mtpUploadStop);
        _mtpUploadStop?.Dispose();
        _mtpUploadStop = null;
        CancelWork(_mtpRenameStop);
        _mtpRenameStop?.Dispose();
        _mtpRenameStop = null;
        CancelWork(_mtpDeleteStop);
        _mtpDeleteStop?.Dispose();
        _mtpDeleteStop = null;
        _remote?.Dispose();
        _mtp?.CloseAll();
        _recovery.CloseAll();
        _deviceScanView = null;
        ((IDisposable?)Interlocked.Exchange(ref _deviceScanHeld, null!))?.Dispose();
        Interlocked.Exchange(ref _deviceScanHold, null!)?.Dispose();
        // Work and handles above are finalized first. The admission remains open until after those calls return.
        _cleanupAdmission?.Dispose();
        _cleanupAdmission = null;
        foreach (TerminalRootEvidence evidence in _rootEvidence.Values) evidence.Dispose();
        _rootEvidence.Clear();
        _operationProgress.Clear();
        // Item sources of jobs recorded in _origins are released here.
        foreach (Job job in _origins.Keys) ItemSources.Release(job.Request.Sources);  // sources owned by this session
        foreach (PanelTab tab in AllTabs)
        {
            tab.CloseArchiveViews();
            tab.Listing.Dispose();
        }
        RemoveArchiveSpool();
        _io.Dispose();
        // Waits up to two seconds for every listing's Retirement and throws TimeoutException if
        // any is still running; _disposed is already true at that point.
        if (!Task.WhenAll(AllTabs.Select(tab => tab.Listing.Retirement)).Wait(TimeSpan.FromSeconds(2)))
            throw new TimeoutException("Listing workers did not release their session scratch before exit.");
    }

    /// <summary>
    /// ACL inspection needs macOS, a Properties read with source, snapshot and path, and a regular
    /// file or directory that is not a link. The identity captured in Properties is passed on so
    /// the capture checks the same object.
    /// </summary>
    private void OpenDarwinAcl()
    {
        if (!OperatingSystem.IsMacOS()) { _status = "Extended ACL inspection requires macOS."; return; }
        if (_properties is not { } snapshot || _propertiesSource is not { } source ||
            _propertiesPath is not { } path)
        {
            _status = "Read the entry first, then press L to inspect its access rules."; return;
        }
        if (snapshot.Stat.IsLink || source.Kind is not (EntryKind.File or EntryKind.Directory))
        { _status = "A link or special entry is not an admitted ACL target."; return; }
        FileIdentity identity = snapshot.Stat.Identity;
        WhenPathAllowed(path, PageAsNow(), () => OpenDarwinAclAllowed(source, identity, path));
    }

    private void OpenDarwinAclAllowed(ItemRef source, FileIdentity identity, string path)
    {
        // Closing first cancels any earlier capture and bumps the generation. The new number is
        // then taken so only this capture's result is accepted.
        CloseDarwinAcl();
        _page = Page.DarwinAclInspect;
        _detailOffset = 0;
        _darwinAclBusy = true;
        _darwinAclProblem = null;
        int generation = ++_darwinAclGeneration;
        CancellationTokenSource stop = _darwinAclStop = new();
        _ = CaptureDarwinAclAsync(source, identity, path, generation, stop);
    }

    private async Task CaptureDarwinAclAsync(ItemRef source, FileIdentity identity, string path,
        int generation, CancellationTokenSource stop)
    {
        PermissionSnapshot? captured = null;
        string? problem = null;
        try
        {
            // The read runs through the IO scheduler keyed by the path's device at metadata
            // priority. A cancellation caused by stop is swallowed with no problem text; any other
            // exception except OutOfMemory becomes the problem message.
            captured = await _io.RunOwned(PathUtil.GetDeviceKey(path), IoPriority.Metadata,
                ct => DarwinAclInspection.Capture(source, identity, ct), stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception error) when (error is not OutOfMemoryException) { problem = error.Message; }
        if (!_owner.TryPost(() =>
        {
            // The result is dropped, and stop disposed, when the session is gone, the ACL page is
            // no longer live, or a newer capture has started.
            if (_disposed || !IsLive(Page.DarwinAclInspect) || generation != _darwinAclGeneration)
            { stop.Dispose(); return; }
            _darwinAcl = captured;
            // The problem is the exception message first, then the snapshot's binding problem,
            // then a generic text when nothing was captured.
            _darwinAclProblem = problem ?? captured?.BindingProblem ??
                (captured is null ? "The selected object's ACL could not be read." : null);
            _darwinAclBusy = false;
            // The field is cleared only if it still points at this capture's source, so a newer
            // source is left in place.
            if (ReferenceEquals(_darwinAclStop, stop)) _darwinAclStop = null;
            stop.Dispose();
            Changed?.Invoke();
        }, stop.Dispose)) stop.Dispose();
    }

    private void DarwinAclInspectKey(KeyChord key)
    {
        // R calls OpenDarwinAcl again, which rechecks the Properties data and the path permission.
        // A page here is the height minus 6 rows.
        if (key.Mods != 0) return;
        switch (key.Key)
        {
            case "Escape": CloseDarwinAcl(); break;
            case "R": OpenDarwinAcl(); break;
            case "PageDown": _detailOffset += Math.Max(1, _height - 6); break;
            case "PageUp": _detailOffset = Math.Max(0, _detailOffset - Math.Max(1, _height - 6)); break;
            case "Down": _detailOffset++; break;
            case "Up": _detailOffset = Math.Max(0, _detailOffset - 1); break;
        }
    }

    private void CloseDarwinAcl()
    {
        // The generation bump makes any capture still running deliver into the discard branch;
        // Become is then asked to move from the ACL page back to Properties.
        unchecked { _darwinAclGeneration++; }
        CancelWork(_darwinAclStop);
        _darwinAclStop = null;
        _darwinAcl = null;
        _darwinAclProblem = null;
        _darwinAclBusy = false;
        Become(Page.DarwinAclInspect, Page.Properties);
    }

    private void DrawDarwinAclInspect(TerminalFrame frame)
    {
        frame.Put(0, 0, "=^.^=  ACCESS RULES / MAC", true, null, FrameTone.Accent);
        frame.Put(1, 0, $"ORIGINAL  {TerminalText.TailCell(TerminalText.PathEvidence(_propertiesPath ?? ""), Math.Max(10, _width - ModeCells))}", false, null, FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        List<(string Text, FrameTone Tone)> lines = [("Exact original path  " + TerminalText.PathEvidence(_propertiesPath ?? ""), FrameTone.Target)];
        PermissionSnapshot? snapshot = _darwinAcl;
        // Three cases are drawn: a bound snapshot shows mode, owner and group and the ACL; a
        // snapshot without a binding shows a warning; no snapshot yet shows either the reading
        // notice or the problem as an error.
        if (snapshot?.Binding is { } binding)
        {
            lines.Add(($"Binding  {TerminalText.Evidence(binding.FileSystem)}  ·  " +
                $"{TerminalText.Evidence(binding.Identity.Object.ToString())}", FrameTone.Muted));
            lines.Add(("Mode  " + (snapshot.Mode.Value is { } mode
                ? $"{ModeOctal(mode)}  {ModeRights(mode)}"
                : $"{TerminalText.Evidence(snapshot.Mode.Reason ?? snapshot.Mode.Status.ToString())}"), FrameTone.Default));
            lines.Add(($"Owner UID  {TerminalText.Evidence(snapshot.Owner.Value?.Id ?? "unavailable")}" +
                $"  ·  Group GID  {TerminalText.Evidence(snapshot.Group.Value?.Id ?? "unavailable")}", FrameTone.Muted));
            // Absent means no extended ACL; only a present value holding a DarwinAcl lists rules,
            // and any other status shows its reason.
            if (snapshot.Access.Status == PermissionReadStatus.Absent)
                lines.Add(("No extended ACL. Mode bits govern access.", FrameTone.Muted));
            else if (snapshot.Access is { Status: PermissionReadStatus.Present, Value.Acl: DarwinAcl acl })
            {
                lines.Add(("ORDERED EXTENDED ACL  ·  " + Many(acl.Entries.Length, "rule"), FrameTone.Accent));
                if (acl.Entries.IsEmpty) lines.Add(("The ACL is present but has no rules.", FrameTone.Muted));
                for (int i = 0; i < acl.Entries.Length; i++)
                {
                    DarwinAce ace = acl.Entries[i];
                    // Rules are numbered from 1 in stored order, and deny and inherited-deny kinds
                    // are drawn in the error tone.
                    lines.Add(($"{UiCount(i + 1)}. {ace.Kind.ToString().ToUpperInvariant()}  " +
                        DescribeDarwinPrincipal(ace.Principal),
                        ace.Kind is DarwinAceKind.Deny or DarwinAceKind.InheritedDeny ? FrameTone.Error : FrameTone.Selection));
                    lines.Add(("    Rights  " + DescribeDarwinRights(ace.Rights,
                        binding.Identity.Kind == PermissionObjectKind.Directory), FrameTone.Default));
                    lines.Add(("    Inheritance  " + DescribeDarwinFlags(ace.Flags), FrameTone.Muted));
                }
                lines.Add(("Stored order and inheritance flags matter. Mode bits also apply.", FrameTone.Muted));
            }
            else lines.Add(($"Extended ACL unavailable  {TerminalText.Evidence(snapshot.Access.Reason ?? snapshot.Access.Status.ToString())}", FrameTone.Warning));
        }
        else if (snapshot is not null)
            lines.Add(($"Original binding unavailable  {TerminalText.Evidence(_darwinAclProblem ?? "Read Properties again before inspecting this path.")}",
                FrameTone.Warning));
        else lines.Add((TerminalText.Evidence(_darwinAclProblem ?? "Reading the selected object's ACL…"),
            _darwinAclProblem is null ? FrameTone.Info : FrameTone.Error));
        DrawDetails(frame, lines, 3, _height - 2);
        frame.Put(_height - 2, 0, _darwinAclBusy ? "Reading without changing this object…" : "Read-only snapshot. R rechecks the same listed identity.", false, null, FrameTone.Muted);
        frame.Put(_height - 1, 0, FitKeys(_width, "R Read again   Up/Down & PgUp/PgDn Scroll   Esc Properties", "R Again  Up/Down PgUp/PgDn Scroll  Esc Properties", "R Again  Up/Down Scroll  Esc Properties"), false, null, FrameTone.Accent);
    }

    /// <summary>
    /// Bit i names names[i] for i from 1 to 13, with file or directory wording. Bit 0 has no name,
    /// bit 20 is synchronize, and any remaining bits are shown as other in hex. For a file,
    /// 0x00100006 gives "read, write, synchronize  [0x00100006]", and 0x1 gives "other 0x00000001
    /// [0x00000001]".
    /// </summary>
    private static string DescribeDarwinRights(uint rights, bool directory)
    {
        string[] names =
        [
            "", directory ? "list" : "read", directory ? "add file" : "write", directory ? "search" : "execute",
            "delete", directory ? "add folder" : "append", "delete child", "read attrs", "write attrs",
            "read xattrs", "write xattrs", "read security", "write security", "change owner",
        ];
        List<string> named = [];
        uint known = 1u << 20;
        for (int i = 1; i < names.Length; i++)
        {
            uint bit = 1u << i;
            known |= bit;
            if ((rights & bit) != 0) named.Add(names[i]);
        }
        if ((rights & (1u << 20)) != 0) named.Add("synchronize");
        if ((rights & ~known) != 0) named.Add($"other 0x{(rights & ~known):X8}");
        return $"{(named.Count == 0 ? "none recognized" : string.Join(", ", named))}  [0x{rights:X8}]";
    }

    /// <summary>
    /// The everyone label is added only when the kind is Everyone and the id equals this fixed
    /// identifier, compared without case; every other principal shows its id alone.
    /// </summary>
    private static string DescribeDarwinPrincipal(Principal principal)
    {
        string id = TerminalText.Evidence(principal.Id);
        return principal.Kind == PrincipalKind.Everyone &&
            principal.Id.Equals("abcdefab-cdef-abcd-efab-cdef0000000c", StringComparison.OrdinalIgnoreCase)
            ? $"everyone  ·  {id}" : id;
    }
}
