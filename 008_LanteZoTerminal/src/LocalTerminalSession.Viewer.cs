/*
 * Finds names in the active panel, opens a read-only viewer on held file content, and runs the
 * viewer's background work: line numbering, change polling, go-to-line, search and following the
 * end of the file. It also handles the filter and mark-mask prompts and starts the duplicate and
 * rename reviews. Each background job gets its own CancellationTokenSource and a generation
 * counter and runs on the thread pool. Its result is posted back through _owner.TryPost, where
 * generation or identity checks drop results that are stale. The token source is disposed in the
 * posted callback or, when posting is refused, right away.
 */
using System.Collections.Immutable;
using LanteZo.Core.Commands;
using LanteZo.Core.Content;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Selection;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Needs a pattern already set. The search starts one row past the focus in the chosen
    /// direction, or at row 0 when nothing has focus; for example, focus 5 starts a forward search
    /// at 6 and a backward one at 4.
    /// </summary>
    private void StartPanelFind(bool forward)
    {
        var pattern = _panelFindPattern;
        if (pattern is null || pattern.Length == 0)
        {
            _status = $"Press {FindKey} to find a name in the active panel.";
            return;
        }
        // Cancelling first also bumps the generation, so a result still coming from an earlier
        // find is ignored.
        CancelPanelFind();
        var listing = Active;
        var focus = listing.FocusedIndex;
        var start = focus < 0 ? 0 : focus + (forward ? 1 : -1);
        int generation = ++_panelFindGeneration;
        var stop = _panelFindStop = new CancellationTokenSource();
        StatusEvidence($"Finding {TerminalText.NameEvidence(pattern, false, false)}… Esc or Ctrl+C cancels");
        Task<ListingModel.VisibleSearchResult> pending;
        try
        {
            // A name matches when it contains the pattern as a substring, compared ordinally and
            // ignoring case.
            pending = listing.FindVisibleAsync(start, forward, name => name.Contains(pattern.AsSpan(), StringComparison.OrdinalIgnoreCase), stop.Token);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // If FindVisibleAsync throws before returning a task, no receiver will ever dispose
            // the token source, so it is cleared and disposed here.
            _panelFindStop = null;
            stop.Dispose();
            _status = $"Find could not start: {ex.Message}";
            return;
        }
        // The task is not awaited here; ReceivePanelFindAsync reports its outcome later on the
        // owner's thread.
        _ = ReceivePanelFindAsync(pending, listing, pattern, focus, generation, stop);
    }

    /// <summary>
    /// Waits for the search off the owner's thread; cancellation leaves both result and error null.
    /// Then it posts one status update whose wording depends on the search result and the current
    /// focus.
    /// </summary>
    private async Task ReceivePanelFindAsync(Task<ListingModel.VisibleSearchResult> pending, ListingModel listing, string pattern, int focusAtStart, int generation, CancellationTokenSource stop)
    {
        ListingModel.VisibleSearchResult? result = null;
        string? error = null;
        try { result = await pending.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException) { error = ex.Message; }
        if (!_owner.TryPost(() =>
        {
            try
            {
                // The stop field is cleared only while this is still the latest find, so a newer
                // find's token source is not lost.
                if (generation == _panelFindGeneration) _panelFindStop = null;
                // Results are dropped if the session is disposed, a newer find started, the panels
                // page is no longer live, or a different panel became active.
                if (_disposed || generation != _panelFindGeneration || !IsLive(Page.Panels) || !ReferenceEquals(Active, listing)) return;
                // Checked in order: an error, a result that no longer matches the listing, focus
                // moved by the user, no match (Row below 0), a hit on the row that had focus, and
                // otherwise focus moves to the hit.
                if (error is not null) _status = $"Find stopped: {error}";
                else if (result is null || !result.IsCurrent) _status = $"The listing changed; press {FindKey} to search it again.";
                else if (listing.FocusedIndex != focusAtStart) _status = $"Focus changed; press {(_viKeys ? "n or N" : "N or P")} to search from here.";
                else if (result.Row < 0) StatusEvidence($"No visible name contains {TerminalText.NameEvidence(pattern, false, false)}");
                else if (result.Row == focusAtStart) StatusEvidence($"Only {TerminalText.NameEvidence(listing.GetVisible(result.Row).Name, false, false)} contains {TerminalText.NameEvidence(pattern, false, false)}; there is no other match.");
                else { listing.SetFocus(result.Row); StatusEvidence($"Found {TerminalText.NameEvidence(listing.GetVisible(result.Row).Name, false, false)}   {FindAgainKeys}"); }
                Changed?.Invoke();
            }
            finally { stop.Dispose(); }
        }, stop.Dispose)) stop.Dispose();
    }

    /// <summary>
    /// The generation is bumped before cancelling, so a callback that is already queued sees a
    /// mismatch and does nothing.
    /// </summary>
    private void CancelPanelFind()
    {
        _panelFindGeneration++;
        CancelWork(_panelFindStop);
        _panelFindStop = null;
    }

    /// <summary>
    /// Chooses a viewer by where the focused item lives: recovery, archive, SFTP and MTP locations
    /// and result panels each have their own route. Anything else must be an ordinary local file.
    /// </summary>
    private void OpenViewer(bool hex)
    {
        if (ExitPending()) return;
        // While _exitWhenIdle is set, every special route is skipped and the check below refuses
        // the request.
        if (!_exitWhenIdle && Active.Location is { Scheme: "recovery" }) { OpenRecoveryViewer(hex); return; }
        if (!_exitWhenIdle && InArchive(Active)) { OpenMemberViewer(hex); return; }
        if (!_exitWhenIdle && Active.Location is { Scheme: "sftp" }) { OpenRemoteViewer(hex); return; }
        if (!_exitWhenIdle && Active.Location is { Scheme: "mtp" }) { OpenMtpViewer(hex); return; }
        // A result panel's row reads the original it references, where it lives.
        if (!_exitWhenIdle && Active.Provider is ResultSetProvider && Active.TryGetFocused(out var reference) && reference.Tag is ResultTag result)
        {
            ViewResult(result.Item, hex ? "file.viewAlternate" : "file.view", PanelAsNow(), null, Page.Panels);
            return;
        }
        // Refuses non-file-system locations and anything that is not a plain file, as well as
        // reparse points and system entries.
        if (_exitWhenIdle || Active.Location is not { IsFileSystem: true } || !Active.TryGetFocused(out var entry) || entry.Kind != EntryKind.File || entry.Has(EntryFlags.ReparsePoint) || entry.Has(EntryFlags.System))
        {
            StatusEvidence((Active.TryGetFocused(out var current) && current.Has(EntryFlags.ReparsePoint))
                ? $"{TerminalText.NameEvidence(current.Name)} is a symbolic link{(FactsFor(Active, current)?.LinkTarget is { } target ? $" -> {TerminalText.PathEvidence(target)}" : "")}; the viewer opens ordinary files only. Enter follows the link."
                : "Choose an ordinary local file for the read-only viewer.");
            return;
        }
        // The listed size and modification time are kept so that OpenViewerAt can reject a file
        // that changed after the panel was listed.
        var path = Path.Join(Active.Location.Path, entry.Name);
        var size = entry.Size;
        var modified = entry.Modified;
        WhenPanelPathAllowed(path, () => OpenViewerAt(path, size, modified, hex, Page.Panels));
    }

    /// <summary>
    /// The open callback checks the held file's revision against the listing. A negative listed
    /// size or a non-positive listed time turns off that check. For example, a file listed at 100
    /// bytes that now has 120 is refused with an IOException.
    /// </summary>
    private void OpenViewerAt(string path, long listedSize, long listedModified, bool hex, Page returnTo)
    {
        OpenViewerWith(() =>
        {
            var held = HeldContentSource.Open(path);
            try
            {
                if (held.GetRevision() is not { } current)
                    throw new IOException("File revision is unavailable.");
                // Because && binds tighter than ||, a failing size check and a failing time check
                // each throw on their own.
                if (listedSize >= 0 && current.Length != listedSize || listedModified > 0 && current.ModifiedTicks != listedModified)
                    throw new IOException("The selected file changed since listing. Refresh the panel and select it again.");
                // On success, ownership of the held source passes to the caller; on any exception
                // it is disposed before the rethrow.
                return held;
            }
            catch { held.Dispose(); throw; }
        }, hex, returnTo, "Opening the selected file without following links…", "Read-only held file", null);
    }

    /// <summary>
    /// Closes any current viewer and switches to the viewer page at once with the opening message.
    /// Opening and encoding detection then run on the thread pool.
    /// </summary>
    private void OpenViewerWith(Func<IHeldContentSource> open, bool hex, Page returnTo, string opening, string opened, string? caution = null)
    {
        CloseViewer();
        int generation = ++_viewerGeneration;
        _viewerReturn = returnTo;
        _viewerMessage = opening;
        _viewerOpening = true;
        _viewerOpened = opened;
        // The subject is the text after "Read-only " up to the first ';', so "Read-only held file"
        // gives "held file". It is used in messages such as the line-not-found text.
        _viewerSubject = opened.StartsWith("Read-only ", StringComparison.Ordinal)
            ? opened["Read-only ".Length..].Split(';')[0] : "file";
        _page = Page.Viewer;
        Task.Run(() =>
        {
            TerminalContentViewer? viewer = null;
            string? error = null;
            try
            {
                IHeldContentSource? held = open();
                try
                {
                    // Reads at most 4096 bytes. When the file is shorter, the buffer has its
                    // length, and n == Length tells the detector that it saw the whole content.
                    var prefix = new byte[(int)Math.Min(4096, held.Length)];
                    var n = held.Read(0, prefix);
                    viewer = new(held, TextDecoding.Detect(prefix.AsSpan(0, n), n == held.Length), hex);
                    // Setting held to null hands it to the viewer, so the finally block does not
                    // dispose a source the viewer now owns.
                    held = null;
                }
                finally { held?.Dispose(); }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { error = TerminalText.Reason(ex); }
            if (!_owner.TryPost(() =>
            {
                // The opening flag is cleared only for the latest open request; a later request
                // keeps its own flag.
                if (generation == _viewerGeneration) _viewerOpening = false;
                // A viewer built for a page or request that is no longer current is disposed, not
                // shown.
                if (_disposed || !IsLive(Page.Viewer) || generation != _viewerGeneration)
                {
                    viewer?.Dispose();
                    return;
                }
                _viewer = viewer;
                if (viewer is not null) viewer.TabStop = _tabStop;
                // The first change poll comes one second after the viewer appears.
                _viewerPollDue = Environment.TickCount64 + 1000;
                _viewerMessage = error is not null ? TerminalText.Evidence(error)
                    : viewer!.IsStillNamed() ? opened
                    : "The name changed after opening; reading the held original.";
                _viewerCaution = error is null ? caution : null;
                // Page loads finish off the owner's thread, so redraws are posted back. They only
                // happen while this viewer is still the current one.
                if (viewer is not null) viewer.PageLoaded += () => _owner.TryPost(() =>
                {
                    if (!_disposed && ReferenceEquals(_viewer, viewer)) Changed?.Invoke();
                });
                Changed?.Invoke();
            }, () => viewer?.Dispose())) viewer?.Dispose();
        });
    }

    /// <summary>
    /// Minimal mode reserves one row and the full view reserves six, but there is never less than
    /// one row; a height of 4 in full view gives 1.
    /// </summary>
    private int ViewerRows => Math.Max(1, _viewerMinimal ? _height - 1 : _height - 6);

    /// <summary>
    /// Works out the line number of the top offset in the background, only in text mode and only
    /// when it is still unknown. No second computation starts while one runs.
    /// </summary>
    private void EnsureViewerLine()
    {
        var viewer = _viewer;
        // Skipping the offset where the last computation failed stops it being retried on every
        // redraw.
        if (viewer is not { Hex: false, TopLine: null } || _viewerLineStop is not null || viewer.Offset == _viewerLineFailedAt) return;
        var offset = viewer.Offset;
        var stop = _viewerLineStop = new CancellationTokenSource();
        Task.Factory.StartNew(() =>
        {
            long? line = null;
            try { line = viewer.ComputeLine(offset, stop.Token); }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or UnauthorizedAccessException or ObjectDisposedException or InvalidOperationException) { }
            if (!_owner.TryPost(() =>
            {
                try
                {
                    if (ReferenceEquals(_viewerLineStop, stop)) _viewerLineStop = null;
                    if (_disposed || !ReferenceEquals(_viewer, viewer) || stop.IsCancellationRequested) return;
                    if (line is { } value) viewer.SetTopLine(offset, value);
                    else _viewerLineFailedAt = offset;
                    // Calling again catches a top offset that moved during the computation; if the
                    // line is now known, the call returns at once.
                    EnsureViewerLine();
                    Changed?.Invoke();
                }
                finally { stop.Dispose(); }
            }, stop.Dispose)) stop.Dispose();
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Called periodically. It clears an expired Ctrl+Q prompt and flushes deferred refreshes.
    /// Then, at most once a second, it refreshes the viewer on the thread pool, but not while a
    /// search, go-to or earlier poll is running.
    /// </summary>
    internal void PollViewer()
    {
        if (_ctrlQAt != 0 && !QuitPending) { _ctrlQAt = 0; Changed?.Invoke(); }
        FlushDeferredRefreshes();
        if (_disposed || _viewerPolling || _viewerSearchStop is not null || _viewerGoStop is not null || !IsLive(page => page is Page.Viewer or Page.ViewerInspect or Page.ViewerSaveAs) || _viewer is not { } viewer) return;
        var now = Environment.TickCount64;
        if (now < _viewerPollDue) return;
        _viewerPollDue = now + 1000;
        _viewerPolling = true;
        Task.Run(() =>
        {
            var changed = false;
            var named = false;
            string? error = null;
            try
            {
                changed = viewer.Refresh();
                named = viewer.IsStillNamed();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { error = ex.Message; }
            _ = _owner.TryPost(() =>
            {
                // _viewerPolling is reset only for the current viewer; CloseViewer resets it when
                // the viewer goes away.
                if (_disposed || !ReferenceEquals(_viewer, viewer)) return;
                _viewerPolling = false;
                var message = error is not null ? $"File check failed: {TerminalText.Evidence(error)}"
                    : !named ? "The name changed or is unavailable; reading the held original."
                    : changed ? "Held file changed externally; showing its current bytes." : null;
                // Redraws only when the message text changes or the content changed.
                if (message is not null && message != _viewerMessage) { _viewerMessage = message; Changed?.Invoke(); }
                else if (changed) Changed?.Invoke();
            });
        });
    }

    /// <summary>
    /// Enter parses the field as a line number or a byte offset, according to the viewer's hex
    /// mode, and jumps there. Text that cannot be parsed only sets a hint.
    /// </summary>
    private void ViewerGoToKey(KeyChord key, string text)
    {
        if (key == new KeyChord("Escape")) _page = Page.Viewer;
        else if (key == new KeyChord("Enter"))
        {
            _page = Page.Viewer;
            if (_viewer is not { } viewer) { return; }
            if (ViewerTarget(FieldText!, viewer.Hex) is not { } target) { _viewerMessage = "Enter a positive line, @decimal byte, or 0xhex byte offset; press : to retry."; return; }
            GoToViewerTarget(viewer, target);
        }
        else Edit(key, text);
    }

    /// <summary>
    /// Finds the byte offset of a line in the background. Progress reports are throttled so that a
    /// long scan does not flood the owner's queue.
    /// </summary>
    private void StartViewerLineGoTo(TerminalContentViewer viewer, long line)
    {
        int generation = ++_viewerGoGeneration;
        var stop = _viewerGoStop = new CancellationTokenSource();
        _viewerMessage = $"Finding line {UiCount(line)}… Esc or Ctrl+C cancels";
        Task.Run(() =>
        {
            long? offset = null;
            string? error = null;
            long lastReport = 0;
            try
            {
                offset = viewer.FindLine(line, stop.Token, scanned =>
                {
                    // 16L << 20 is 16,777,216 bytes; after a report at 20 MiB, the next comes at
                    // 36 MiB or later.
                    if (scanned - lastReport < 16L << 20) // redraw only per 16 MiB
                        return;
                    lastReport = scanned;
                    _owner.TryPost(() =>
                    {
                        if (!_disposed && generation == _viewerGoGeneration && ReferenceEquals(_viewer, viewer))
                        {
                            // Integer division gives whole MiB, so 20,971,520 scanned bytes shows
                            // as 20.
                            _viewerMessage = $"Finding line {UiCount(line)}… {UiCount(scanned / (1 << 20))} MiB scanned. Esc or Ctrl+C cancels";
                            Changed?.Invoke();
                        }
                    });
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is not OutOfMemoryException) { error = ex.Message; }
            if (!_owner.TryPost(() =>
            {
                try
                {
                    if (_disposed || generation != _viewerGoGeneration || !ReferenceEquals(_viewer, viewer)) return;
                    // Cleared only after the generation and viewer checks, so a newer lookup keeps
                    // its token source.
                    _viewerGoStop = null;
                    if (error is not null) _viewerMessage = $"Line lookup stopped: {TerminalText.Evidence(error)}";
                    else if (offset is null) _viewerMessage = $"Line {UiCount(line)} is beyond the end of this {_viewerSubject}.";
                    else { viewer.Jump(offset.Value, line); _viewerMessage = $"Line {UiCount(line)} at byte 0x{offset:X}."; }
                    Changed?.Invoke();
                }
                finally { stop.Dispose(); }
            }, stop.Dispose)) stop.Dispose();
        });
    }

    private void CancelViewerGoTo()
    {
        _viewerGoGeneration++;
        CancelWork(_viewerGoStop);
        _viewerGoStop = null;
        _viewerMessage = $"Line lookup canceled. The {_viewerSubject} is still open.";
    }

    /// <summary>
    /// Enter saves the pattern, forgets the previous match, takes the direction the prompt was
    /// opened with, and searches from the current offset.
    /// </summary>
    private void ViewerSearchKey(KeyChord key, string text)
    {
        if (key == new KeyChord("Escape")) _page = Page.Viewer;
        else if (key == new KeyChord("Enter"))
        {
            if (FieldText!.Length == 0) { _viewerMessage = "Enter a nonempty search pattern."; return; }
            _viewerSearchPattern = FieldText;
            _viewerSearchMatch = -1;
            _viewerSearchBackward = _viewerPromptBackward;
            _page = Page.Viewer;
            StartViewerSearch(false, _viewerSearchBackward);
        }
        else Edit(key, text);
    }

    /// <summary>
    /// Only one search runs at a time; a request while one is pending is ignored.
    /// </summary>
    private void StartViewerSearch(bool repeat, bool backward)
    {
        if (_viewer is not { } viewer || _viewerSearchStop is not null) return;
        if (_viewerSearchPattern is not { Length: > 0 } pattern) { _viewerMessage = "Press / or ? to enter a search pattern."; return; }
        int generation = ++_viewerSearchGeneration;
        var stop = _viewerSearchStop = new CancellationTokenSource();
        long from;
        // A forward repeat starts one byte past the last match so that the same hit is not found
        // again, while a backward repeat starts at the match. A match at 0x40 searched forward
        // resumes at 0x41, clamped to the content length.
        if (repeat && _viewerSearchMatch >= 0) from = Math.Clamp(_viewerSearchMatch + (!backward ? 1 : 0), 0, viewer.Length);
        else from = viewer.Offset;
        _viewerMessage = $"Searching {(backward ? "backward" : "forward")} from 0x{from:X}… Esc or Ctrl+C cancels";
        Task.Run(() =>
        {
            long found = -1;
            string? error = null;
            try { found = viewer.Find(pattern, from, backward, stop.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is not OutOfMemoryException) { error = ex.Message; }
            if (!_owner.TryPost(() =>
            {
                try
                {
                    if (_disposed || generation != _viewerSearchGeneration || !ReferenceEquals(_viewer, viewer)) return;
                    _viewerSearchStop = null;
                    if (error is not null) _viewerMessage = $"Search stopped: {TerminalText.Evidence(error)}";
                    else if (found < 0) _viewerMessage = $"No match {(backward ? "before" : "after")} 0x{from:X}.";
                    else
                    {
                        _viewerSearchMatch = found;
                        // Jumps so that the whole hit is visible, then asks for the top line's
                        // number, since a jump can leave it unknown.
                        viewer.JumpToHit(found, HitLength(viewer, pattern), _width);
                        EnsureViewerLine();
                        // The n and N hints follow the direction of the original search, so n
                        // repeats that direction.
                        _viewerMessage = $"Found at 0x{found:X}{(_viewerSearchBackward ? "   n previous   N next" : "   n next   N previous")}";
                    }
                    Changed?.Invoke();
                }
                finally { stop.Dispose(); }
            }, stop.Dispose)) stop.Dispose();
        });
    }

    private void CancelViewerSearch()
    {
        _viewerSearchGeneration++;
        CancelWork(_viewerSearchStop);
        _viewerSearchStop = null;
        _viewerMessage = $"Search canceled. The {_viewerSubject} is still open.";
    }

    /// <summary>
    /// In hex mode, the hit length is the number of bytes parsed from the pattern, or 1 if it does
    /// not parse. In text mode it is the pattern's encoded length, at least 1.
    /// </summary>
    private static int HitLength(TerminalContentViewer viewer, string pattern) => viewer.Hex
        ? ContentSearch.ParseHex(pattern)?.Length ?? 1
        : Math.Max(1, viewer.EncodedLength(pattern));

    /// <summary>
    /// Puts the message back to the text chosen when the viewer opened.
    /// </summary>
    private void ResetViewerSearch()
    {
        CancelViewerSearch();
        _viewerSearchPattern = null;
        _viewerSearchMatch = -1;
        _viewerSearchBackward = false;
        _viewerMessage = _viewerOpened;
    }

    /// <summary>
    /// Moves to the end of the file at once and then on a timer, with AskFirstGuardMilliseconds as
    /// both delay and period. Ticks run on the owner's thread.
    /// </summary>
    private void StartViewerFollow(TerminalContentViewer viewer)
    {
        StopViewerFollow();
        _viewerMessage = "Following the end of the file; any key stops.";
        Timer? timer = null;
        timer = _viewerFollow = new(_ => _owner.TryPost(() =>
        {
            // A tick from a timer that has since been stopped or replaced does nothing.
            if (!ReferenceEquals(_viewerFollow, timer)) return; // stale callback after stop/restart
            // Following stops by itself when the viewer closes, is replaced, or its page is no
            // longer live.
            if (_disposed || !ReferenceEquals(_viewer, viewer) || !IsLive(Page.Viewer)) { StopViewerFollow(); return; }
            FollowViewerEnd(viewer);
            Changed?.Invoke();
        }), null, AskFirstGuardMilliseconds, AskFirstGuardMilliseconds);
        FollowViewerEnd(viewer);
    }

    private void FollowViewerEnd(TerminalContentViewer viewer)
    {
        try
        {
            // While a poll is running, that poll does the refresh, so this call only moves to the
            // end.
            if (!_viewerPolling) viewer.Refresh();
            viewer.End(_width, ViewerRows);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { StopViewerFollow(); _viewerMessage = $"Following stopped: {TerminalText.Evidence(ex.Message)}"; }
    }

    private void StopViewerFollow()
    {
        _viewerFollow?.Dispose();
        _viewerFollow = null;
    }

    /// <summary>
    /// Cancels all background work and bumps the viewer generation before disposing the viewer, so
    /// queued callbacks find no current viewer or a stale generation and drop their results.
    /// </summary>
    private void CloseViewer()
    {
        _viewerOpening = false;
        StopViewerFollow();
        _viewerDash = false;
        CloseViewerInspect();
        ResetViewerSearch();
        CancelViewerGoTo();
        CancelWork(_viewerLineStop);
        _viewerLineStop = null;
        _viewerLineFailedAt = -1;
        _viewerPolling = false;
        _viewerGeneration++;
        _viewer?.Dispose();
        _viewer = null;
        _viewerCaution = null;
        _viewerNextOffset = 0;
    }

    /// <summary>
    /// Escape on an empty field clears an existing filter. Enter on an empty field also clears it,
    /// and Enter with text sets a parsed mask as the filter.
    /// </summary>
    private void FilterKey(KeyChord key, string text)
    {
        if (key == new KeyChord("Escape"))
        {
            if (FieldText!.Length == 0 && Active.Filter is not null)
            {
                Active.Filter = null;
                _status = "Filter cleared.";
            }
            _page = Page.Panels;
        }
        else if (key == new KeyChord("Enter"))
        {
            var empty = FieldText!.Length == 0;
            Mask? mask = null;
            string? reason = null;
            if (!empty && !Mask.TryParse(FieldText!, true, out mask, out reason))
            {
                _status = reason ?? "The filter is invalid.";
                return;
            }
            Active.Filter = mask;
            // Only filters that are not empty are kept in the prompt history.
            if (mask is not null) _history.Remember("filter", FieldText!);
            StatusEvidence(mask is null
                ? "Filter cleared."
                : $"Filter {TerminalText.Evidence(mask.Text)} is on; the panel header counts what it shows. / changes it.");
            _page = Page.Panels;
        }
        else if (PromptKey("filter", key) != PromptOutcome.Unhandled) return;
        else if (Edit(key, text)) _status = "";
    }

    /// <summary>
    /// Marks, or unmarks when _markMaskSelect is false, the files that match the mask. An empty
    /// field stands for "*", which matches every name, and is not kept in history.
    /// </summary>
    private void MarkMaskKey(KeyChord key, string text)
    {
        if (key == new KeyChord("Escape"))
        {
            _page = Page.Panels;
        }
        else if (key == new KeyChord("Enter"))
        {
            var empty = FieldText!.Length == 0;
            var pattern = empty ? "*" : FieldText!;
            if (!Mask.TryParse(pattern, out var mask, out var reason))
            {
                _status = reason ?? "The mask is invalid.";
                return;
            }
            // MarkByMask returns how many items changed; the status shows that count and the new
            // marked total.
            var changed = Active.MarkByMask(mask, _markMaskSelect);
            if (!empty) _history.Remember("mask", FieldText!);
            StatusEvidence($"{(_markMaskSelect ? "Marked" : "Unmarked")} {UiCount(changed)} file{(changed == 1 ? "" : "s")} matching {TerminalText.Evidence(pattern)}; {UiCount(Active.MarkedCount)} marked.");
            _page = Page.Panels;
        }
        else if (PromptKey("mask", key) != PromptOutcome.Unhandled) return;
        else if (Edit(key, text)) _status = "";
    }

    /// <summary>
    /// Needs no marks and one focused file or directory that is not a reparse point, in a
    /// file-system location. It picks a free name and opens a copy review to it.
    /// </summary>
    private void OpenDuplicateReview()
    {
        if (RefuseInArchive()) return;
        if (Active.MarkedCount != 0 || !Active.TryGetFocused(out var entry) || entry.Kind is not (EntryKind.File or EntryKind.Directory) || entry.Has(EntryFlags.ReparsePoint) || Active.Location is not { IsFileSystem: true } location) { _status = "Focus one ordinary item and clear marks before duplicating it."; return; }
        // A candidate name counts as taken when the panel already lists it.
        var name = PathUtil.MakeUniqueName(entry.Name, candidate => Active.FindStoreIndex(candidate) >= 0, entry.Kind == EntryKind.Directory);
        OpenReview(true, Path.Join(location.Path, name), JobKind.Copy, false, NamePart(location.Path, name, entry.Kind == EntryKind.Directory));
    }

    /// <summary>
    /// Checks each selected item's path with PathUtil.IsSameOrUnder against the journal and scratch
    /// locations. It returns the first refusal message, or null when nothing conflicts.
    /// </summary>
    private string? SessionStateRefusal()
    {
        foreach (var item in Active.GetSelection())
            if (item.FileSystemPath is { } path && (PathUtil.IsSameOrUnder(_paths.Journals, path) || PathUtil.IsSameOrUnder(_paths.Scratch, path)))
                return $"{TerminalText.PathEvidence(path)} holds this LanteZo session's own files (journals and scratch), so it is not moved, renamed or deleted while LanteZo runs. Quit LanteZo first.";
        return null;
    }

    /// <summary>
    /// Archives have their own rename. Elsewhere, items that touch session state are refused, and a
    /// single focused entry opens a move review whose target is its current path.
    /// </summary>
    private void OpenRenameReview()
    {
        if (InArchive(Active)) { OpenArchiveRename(); return; }
        if (SessionStateRefusal() is { } sessionRefusal) { _status = sessionRefusal; return; }
        // Unlike duplicating, renaming accepts reparse points, which is why the message mentions
        // links.
        if (Active.MarkedCount != 0 || !Active.TryGetFocused(out var entry) || entry.Kind is not (EntryKind.File or EntryKind.Directory) || Active.Location is not { IsFileSystem: true } location) { _status = "Focus one file, folder or link and clear marks before renaming it."; return; }
        OpenReview(false, Path.Join(location.Path, entry.Name), JobKind.Move, true, NamePart(location.Path, entry.Name, entry.Kind == EntryKind.Directory));
    }
}
