/*
 * Runs path-accessibility probes one at a time per device lane, holds actions back until the probe
 * answers, and drives the Unix permission-mode editor through capture, preparation and submission.
 * RunLaneCheck starts a probe at once on an idle lane, queues it behind the running one otherwise,
 * and marks a lane hung when a started probe outlives its deadline; until that probe returns,
 * further questions on the lane are refused at once. A per-lane token makes late posts from an
 * older probe do nothing. CheckOffLoop and WhenPathAllowed add a session-wide generation and a
 * "view unchanged" predicate, so an answer that arrives after the operator moved on is dropped.
 * The permission editor uses a generation and a cancellation source that ClosePermissionMode
 * advances and cancels, and each async step posts through _owner and discards its result if the
 * generation moved.
 */
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using LanteZo.Archives;
using LanteZo.Core.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Permissions;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Every question is answered through answered, either with a result and a null problem or with
    /// a default result and a problem. The deadline starts at this call, so time spent queued
    /// behind another probe counts against it. wanted lets a newer question drop this one while it
    /// is still queued.
    /// </summary>
    private void RunLaneCheck<T>(string path, Func<T> check, Action<T, LaneProblem> answered, Func<bool>? wanted = null)
    {
        string lane = CheckLane(path);
        if (!_checkLanes.TryGetValue(lane, out CheckLaneState state))
            _checkLanes[lane] = state = new CheckLaneState();
        // A hung lane answers at once, naming the path that stopped answering, and starts no
        // probe.
        if (state.HungPath is { } hung)
        {
            answered(default!, StillNotAnswering(hung));
            return;
        }
        var deadline = new CancellationTokenSource(PathCheckDeadline);
        if (!state.Running)
        {
            // An idle lane starts the probe now and may answer inline.
            StartLaneCheck(state, lane, path, check, answered, deadline, inline: true);
            return;
        }
        // Queued checks whose question is gone are pruned before this one joins the line.
        DropUnwanted(state);
        var queued = new QueuedCheck(
            () => StartLaneCheck(state, lane, path, check, answered, deadline, false),
            problem =>
            {
                deadline.Dispose();
                answered(default!, problem);
            },
            wanted);
        var node = state.Waiting.AddLast(queued);
        // If the deadline passes while the check is still queued, the removal is posted to the
        // owner. node.List is null once LaneFree, LaneHung or DropUnwanted has already taken the
        // node, so each queued check is refused or started only once.
        queued.Expiry = deadline.Token.Register(() => _owner.TryPost(() =>
        {
            if (node.List is null) return;
            state.Waiting.Remove(node);
            if (!_disposed) queued.Refuse(DidNotAnswer(path));
        }));
    }

    /// <summary>Refuses every queued check whose question is gone, so a probe that never started cannot hold the lane past the deadline of a question nobody still asks.</summary>
    private void DropUnwanted(CheckLaneState state)
    {
        for (var node = state.Waiting.First; node is not null;)
        {
            // Next is read before Remove, because a removed node no longer links to the rest of
            // the list.
            var next = node.Next;
            if (!node.Value.Wanted)
            {
                state.Waiting.Remove(node);
                // Disposing the expiry registration keeps its deadline callback from firing later
                // for a node already refused.
                node.Value.Expiry.Dispose();
                if (!_disposed) node.Value.Refuse(Superseded);
            }
            node = next;
        }
    }

    /// <summary>
    /// With inline true the caller waits briefly and may answer synchronously. Otherwise the answer
    /// comes through _io.Then once the probe's task ends or the deadline cancels it.
    /// </summary>
    private void StartLaneCheck<T>(CheckLaneState state, string lane, string path, Func<T> check, Action<T, LaneProblem> answered, CancellationTokenSource deadline, bool inline)
    {
        state.Running = true;
        // Each start raises Token, so a LaneFree or LaneHung posted for token 3 is ignored once a
        // queued check has started as token 4.
        int token = ++state.Token;
        // The flags record whether the probe began and whether it has ended, so each post goes
        // out at most once for this check.
        int started = 0, finished = 0;
        CancellationToken hungAt = deadline.Token;
        // The probe runs on the lane through _io with the deadline token. Its finally block posts
        // LaneFree at most once, whether check returned or threw.
        var task = _io.Run(lane, IoPriority.OperationProbe, _ =>
        {
            Interlocked.Exchange(ref started, 1);
            try { return check(); }
            finally
            {
                // Finished — answer, refusal, or a task abandoned while its
                // thread still ran: the device released, either way.
                if (Interlocked.Exchange(ref finished, 1) == 0) _owner.TryPost(() => LaneFree(lane, token));
            }
        }, deadline.Token);
        if (inline)
            try { task.Wait(InlineCheckWait); }
            catch (AggregateException) { } // surfaces below, outcome or deadline alike
        // After an inline success the lane is freed directly. The LaneFree that the finally block
        // posts later then finds Running false or a newer token, and does nothing.
        if (inline && task.IsCompletedSuccessfully)
        {
            deadline.Dispose();
            LaneFree(lane, token);
            answered(task.Result, null);
            return;
        }
        _io.Then(task, outcome =>
        {
            deadline.Dispose();
            // A probe still running past the deadline keeps the lane hung until its own finally frees it.
            if (Volatile.Read(ref started) == 0 || Volatile.Read(ref finished) == 1) LaneFree(lane, token);
            answered(outcome.Result, Classify(outcome.Error, path));
        }, deadline.Token);
        // A probe that began and is still running when the deadline passes marks the lane hung.
        hungAt.Register(() =>
        {
            if (Volatile.Read(ref started) == 1 && Volatile.Read(ref finished) == 0)
                _owner.TryPost(() => LaneHung(lane, token, path));
        });
    }

    /// <summary>A checking lane's device has not returned an answer for one of its questions inside the deadline: the questions queued behind it are refused rather than left waiting on a disk nobody will hear from, and the path is remembered — until the lane answers, a further question about the same lane names the same limit and starts no probe.</summary>
    private void LaneHung(string lane, int token, string path)
    {
        // Posts for an older probe, or for a lane already freed, change nothing.
        if (!_checkLanes.TryGetValue(lane, out CheckLaneState state) || !state.Running || state.Token != token)
            return;
        state.HungPath = path;
        // The whole queue is drained, so nothing waits on a lane whose device has gone silent.
        while (state.Waiting.First is { } queued)
        {
            state.Waiting.RemoveFirst();
            queued.Value.Expiry.Dispose();
            if (!_disposed) queued.Value.Refuse(StillNotAnswering(path));
        }
    }

    /// <summary>The lane's answer arrived — possibly long after its deadline: the device is no longer marked as not answering, and the next question queued behind it starts its check, so a late answer still settles whatever asked last.</summary>
    private void LaneFree(string lane, int token)
    {
        if (!_checkLanes.TryGetValue(lane, out CheckLaneState state) || state.Token != token || !state.Running)
            return;
        // Clearing HungPath lets new questions probe this lane again.
        state.Running = false;
        state.HungPath = null;
        // After disposal the lane is only marked free. No queued check is started or refused.
        if (_disposed) return;
        DropUnwanted(state);
        // Only the first queued check that is still wanted starts. The rest keep waiting for the
        // next LaneFree.
        if (state.Waiting.First is not { } node) return;
        state.Waiting.RemoveFirst();
        node.Value.Expiry.Dispose();
        node.Value.Start();
    }

    /// <summary>
    /// Each call raises _pathCheck, so only the newest check's answer is acted on. Older answers,
    /// or any answer after current() turns false, call dropped instead. The wanted predicate means
    /// DropUnwanted refuses earlier checks still queued. A problem goes to late when given,
    /// otherwise to the status line.
    /// </summary>
    private int CheckOffLoop<T>(string path, Func<T> check, Func<bool> current, Action<T> then, Action<LaneProblem>? late = null, Action? dropped = null)
    {
        int generation = ++_pathCheck;
        RunLaneCheck(path, check, (answer, problem) =>
        {
            if (_disposed) return;
            if (generation != _pathCheck || !current())
            {
                dropped?.Invoke();
                Changed?.Invoke();
                return;
            }
            if (problem is null) then(answer);
            else if (late is not null) late(problem);
            else StatusEvidence(problem.Shown);
            Changed?.Invoke();
        }, () => generation == _pathCheck);
        return generation;
    }

    /// <summary>
    /// Takes a snapshot of both panels now and returns a predicate that stays true only while
    /// nothing in it changes.
    /// </summary>
    private Func<bool> PanelAsNow()
    {
        int panel = _active;
        ListingModel active = Active;
        ListingModel target = Target;
        Location location = active.Location;
        Location targetLocation = target.Location;
        string? focused = FocusedName(active);
        string? targetFocused = FocusedName(target);
        long marks = active.MarkRevision;
        long targetMarks = target.MarkRevision;
        // Switching panels, leaving the Panels page, replacing a listing model, changing folder,
        // moving focus or changing marks makes the predicate false.
        return () => _active == panel && VisiblePage == Page.Panels
            && ReferenceEquals(Active, active) && ReferenceEquals(Target, target)
            && object.Equals(active.Location, location) && object.Equals(target.Location, targetLocation)
            && FocusedName(active) == focused && FocusedName(target) == targetFocused
            && active.MarkRevision == marks && target.MarkRevision == targetMarks;
    }

    private void WhenPanelPathAllowed(string path, Action action, string? refused = null, Func<string?>? also = null)
    {
        WhenPathAllowed(path, PanelAsNow(), action, refused, also);
    }

    /// <summary>
    /// Holds only while the same top page entry is showing and the target panel's location has not
    /// changed.
    /// </summary>
    private Func<bool> PageAsNow()
    {
        PageEntry entry = _entries[^1];
        Page page = entry.Page;
        Location target = Target.Location;
        return () => ReferenceEquals(_entries[^1], entry) && entry.Page == page && object.Equals(Target.Location, target);
    }

    /// <summary>
    /// Shows checking words, probes the path, and runs action only if neither the path nor the
    /// config directory is refused and also returns null. refused overrides the probe's own words.
    /// </summary>
    private void WhenPathAllowed(string path, Func<bool> current, Action action, string? refused = null, Func<string?>? also = null, ProblemLine? problem = null, string? checkingWords = null, Action? settled = null)
    {
        // raw sends every message to the given problem line instead of the status line.
        bool raw = problem is not null;
        string checking = raw ? checkingWords ?? "Checking the folder" + TerminalGlyphs.Ellipsis : "Checking " + TerminalText.PathEvidence(path) + "…";
        // This equals the generation CheckOffLoop assigns below, because it increments _pathCheck
        // by one.
        int generation = _pathCheck + 1;
        _checkingShownBy = generation;
        bool answeredInline = true;
        if (raw) problem!.Set(checking); else StatusEvidence(checking);
        // The checking line goes once the check settles, unless something replaced it meanwhile.
        var line = new PathCheck { session = this, raw = raw, problem = problem!, checking = checking, generation = generation, settled = settled };
        // Both paths are checked in one probe on the path's lane. A refusal of the path itself
        // takes precedence over one for the config directory.
        CheckOffLoop(path, () => (Check(path), Check(_paths.FullConfigDirectory)), current, answer =>
        {
            line.ClearChecking();
            var (refusal, home) = answer;
            string? answerWords = refusal ?? home;
            if (answerWords is not null)
            {
                if (raw) problem!.Set(refused ?? answerWords);
                else if (refused is not null) _status = refused;
                else StatusEvidence(answerWords);
                return;
            }
            // also runs only after both checks pass. Any words it returns refuse the action and
            // are shown instead.
            string? done = also?.Invoke();
            if (done is not null)
            {
                if (raw) problem!.Set(done);
                else _status = done;
                return;
            }
            action();
        }, late =>
        {
            line.ClearChecking();
            if (raw) problem!.Set(refused ?? late.Shown);
            else if (refused is not null) _status = refused;
            else StatusEvidence(late.Shown);
        }, line.Dropped);
        answeredInline = false;
    }

    /// <summary>
    /// A mounted location with an outer path goes through the probe. Any other location is decided
    /// synchronously, with the same order: refusal, then also, then action.
    /// </summary>
    private void WhenLocationAllowed(Location location, Func<bool> current, Action action, string? refused = null, Func<string?>? also = null, ProblemLine? problem = null)
    {
        if (Mounted(location) && OuterPath(location) is { } path)
        {
            WhenPathAllowed(path, current, action, refused, also, problem);
            return;
        }
        // The status line gets the shown form of the refusal, and a problem line gets the plain
        // form.
        string? answer = problem is null ? LocationRefusalShown(location) : LocationRefusal(location);
        if (answer is not null)
        {
            if (problem is not null) problem.Set(refused ?? answer);
            else if (refused is not null) _status = refused;
            else StatusEvidence(answer);
            return;
        }
        string? done = also?.Invoke();
        if (done is not null)
        {
            if (problem is not null) problem.Set(done);
            else _status = done;
            return;
        }
        action();
    }

    private string DroppedWords()
    {
        // The generic words apply unless an overlay page is on top, which is what displaced the
        // answer.
        if (!IsOverlay(_entries[^1].Page)) return Dropped;
        return "Nothing was done: " + OverlayName(_entries[^1].Page) + " covered the page when its folder answered. Press the key again.";
    }

    private static string OverlayName(Page page) => page switch
    {
        Page.Help => "Help",
        Page.Quit => "Quit",
        Page.Operations => "Operations",
        Page.Actions => "the actions menu",
        Page.Hotlist => "the hotlist",
        Page.ThemePicker => "the theme picker",
        Page.KeyCapture => "key capture",
        Page.FullNames => "the full names page",
        Page.RemotePrompt => "a server question",
        _ => "another page",
    };

    /// <summary>
    /// Requires Linux or macOS, properties already read, and a file or directory that is not a
    /// link. It then checks the path before opening the editor.
    /// </summary>
    private void OpenPermissionMode()
    {
        if (!System.OperatingSystem.IsLinux() && !System.OperatingSystem.IsMacOS())
        {
            _status = "This terminal mode editor requires Linux or macOS.";
            return;
        }
        if (_properties is not { } properties || _propertiesSource is not { } source || _propertiesPath is not { } path)
        {
            _status = "Read the entry first, then press M to review its mode.";
            return;
        }
        if (properties.Stat.IsLink || source.Kind is not (EntryKind.File or EntryKind.Directory))
        {
            _status = "A link or special entry is not an admitted mode target.";
            return;
        }
        // The identity read with the properties is handed to the capture, so the editor binds that
        // same object.
        var identity = properties.Stat.Identity;
        // The editor opens only if the top page and the target location are unchanged when the
        // check answers.
        WhenPathAllowed(path, PageAsNow(), () => OpenPermissionModeAllowed(source, identity, path));
    }

    private void OpenPermissionModeAllowed(ItemRef source, FileIdentity identity, string path)
    {
        // Closing first advances the generation and cancels any earlier capture or preparation, so
        // a late result from it is discarded.
        ClosePermissionMode(Page.Properties);
        _page = Page.PermissionModeEdit;
        _detailOffset = 0;
        _permissionBusy = true;
        _permissionProblem = null;
        _field.Set("", 4, 0, 0);
        int generation = ++_permissionGeneration;
        var stop = _permissionStop = new CancellationTokenSource();
        // The capture is not awaited. Its result arrives through a post to the owner.
        _ = CapturePermissionModeAsync(source, identity, path, generation, stop);
    }

    private async Task CapturePermissionModeAsync(ItemRef source, FileIdentity identity, string path, int generation, CancellationTokenSource stop)
    {
        IUnixModeChangeReview? captured = null;
        string? problem = null;
        try
        {
            // The capture runs on the device's lane, with the stop token.
            captured = await _io.RunOwned<IUnixModeChangeReview>(PathUtil.GetDeviceKey(path), IoPriority.OperationProbe, ct =>
            {
                if (System.OperatingSystem.IsLinux())
                    return LinuxModeChangeReview.Capture(source, identity, ct);
                // Each macOS flag is on only when its variable is exactly "1".
                bool parent = Environment.GetEnvironmentVariable("LANTEZO_QUALIFY_MAC_PARENT_WRITES") == "1";
                bool descriptor = Environment.GetEnvironmentVariable("LANTEZO_QUALIFY_MAC_DESCRIPTOR_WRITES") == "1";
                return DarwinModeChangeReview.Capture(source, identity, parent, descriptor, ct);
            }, stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException) { problem = ex.Message; }
        var review = captured;
        // If the posted callback is dropped, the second delegate disposes the review and stop. If
        // TryPost returns false, the block below does so.
        if (!_owner.TryPost(() =>
        {
            // A closed page, a disposed session or a newer generation means nobody wants this
            // review.
            if (_disposed || !IsLive(Page.PermissionModeEdit) || generation != _permissionGeneration)
            {
                review?.Dispose(); stop.Dispose(); return;
            }
            _permissionBusy = false;
            _permissionReview = review;
            // An exception message wins over the review's own refusal. A null review with no
            // message, as after cancellation, gets the unbound warning.
            _permissionProblem = problem ?? review?.Refusal
                ?? (review is null ? "The original object could not be bound." : null);
            // A mode kept from Escape on the review page wins over the observed mode.
            if (_permissionKeptMode is { } kept) _field.Set(kept, 4, 0, 0);
            else if (review?.CurrentMode is { } current) { string octal = ModeOctal(current); _field.Set(octal, 4, 0, octal.Length); }
            _permissionKeptMode = null;
            // _permissionStop is cleared only if no newer operation has replaced it.
            if (ReferenceEquals(_permissionStop, stop)) _permissionStop = null;
            stop.Dispose();
            Changed?.Invoke();
        }, () => { review?.Dispose(); stop.Dispose(); }))
        { review?.Dispose(); stop.Dispose(); }
    }

    private void PermissionModeEditKey(KeyChord key, string text)
    {
        if (key == new KeyChord("Escape")) { ClosePermissionMode(Page.Properties); return; }
        // Apart from Escape, keys do nothing while busy, without a review, or when the review
        // refused.
        if (_permissionBusy || _permissionReview is null || _permissionReview.Refusal is not null) return;
        if (key == new KeyChord("Enter")) { PreparePermissionMode(); return; }
        if (Edit(key, text)) _permissionProblem = null;
    }

    private void PreparePermissionMode()
    {
        string field = FieldText;
        // Accepts three or four digits 0 to 7 only, so "0640" and "755" pass and "08" or "12345"
        // do not.
        if (field.Length is < 3 or > 4 || field.Any(c => c is < '0' or > '7'))
        {
            _permissionProblem = "Enter three or four octal digits, such as 0640.";
            return;
        }
        // Base 8: "0640" gives 416 (6×64 + 4×8), and "755" gives 493.
        var desired = Convert.ToUInt16(field, 8);
        if (_permissionReview is not { } review || _propertiesPath is not { } path) return;
        // The review is handed to the async step. With the field cleared, ClosePermissionMode
        // during preparation cannot dispose it under the running Prepare, and the async step
        // disposes it itself if stale.
        _permissionReview = null;
        _permissionBusy = true;
        _permissionProblem = null;
        // The generation is not advanced, so only closing the editor invalidates this preparation.
        int generation = _permissionGeneration;
        var stop = _permissionStop = new CancellationTokenSource();
        _ = PreparePermissionModeAsync(review, desired, path, generation, stop);
    }

    private async Task PreparePermissionModeAsync(IUnixModeChangeReview review, ushort desired, string path, int generation, CancellationTokenSource stop)
    {
        string? problem = null;
        try
        {
            await _io.RunOwned(PathUtil.GetDeviceKey(path), IoPriority.OperationProbe, ct =>
                review.Prepare(desired, ct), stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException) { problem = ex.Message; }
        // IsPrepared is read whether Prepare returned, threw or was cancelled. Only a prepared
        // review moves on to the review page.
        bool prepared = review.IsPrepared;
        if (!_owner.TryPost(() =>
        {
            if (_disposed || !IsLive(Page.PermissionModeEdit) || generation != _permissionGeneration)
            {
                review.Dispose(); stop.Dispose(); return;
            }
            _permissionBusy = false;
            _permissionReview = review;
            _permissionProblem = problem;
            // The edit entry becomes the review page, with its scroll reset to the top.
            if (prepared)
            {
                EntryOf(Page.PermissionModeEdit).DetailOffset = 0;
                Become(Page.PermissionModeEdit, Page.PermissionModeReview);
            }
            if (ReferenceEquals(_permissionStop, stop)) _permissionStop = null;
            stop.Dispose();
            Changed?.Invoke();
        }, () => { review.Dispose(); stop.Dispose(); }))
        { review.Dispose(); stop.Dispose(); }
    }

    private void PermissionModeReviewKey(KeyChord key)
    {
        // Keys with any modifier are ignored on the review page.
        if (key.Mods != KeyMods.None) return;
        switch (key.Key)
        {
            case "Escape":
                // Reopen the edit page prefilled with the octal the operator chose.
                string chosen = FieldText;
                // Reopening goes through the path check again. If the edit page is visible right
                // away, the operator's digits are kept for the capture to restore. Otherwise the
                // review pages close back to Properties.
                OpenPermissionMode();
                if (VisiblePage is Page.PermissionModeEdit)
                {
                    _permissionKeptMode = chosen;
                    _field.Set(chosen, 4, 0, 0);
                }
                else
                    ClosePermissionMode(Page.Properties);
                return;
            // Up and PageUp clamp at zero. Down and PageDown are not bounded here.
            case "Down": _detailOffset++; return;
            case "Up": _detailOffset = Math.Max(0, _detailOffset - 1); return;
            case "PageDown": _detailOffset += _detailRows; return;
            case "PageUp": _detailOffset = Math.Max(0, _detailOffset - _detailRows); return;
            case "Y" when CanAccept && _permissionReview is { IsPrepared: true } review:
                // The closing checks and the submission happen under the same lock, so a change
                // cannot be submitted after the session has started closing.
                lock (_admission)
                {
                    if (_exitWhenIdle || _foregroundLost)
                    {
                        _permissionProblem = "The session is closing; no change was submitted.";
                        return;
                    }

                    // Only IOException, UnauthorizedAccessException and InvalidOperationException
                    // are reported as not admitted. Any other exception propagates.
                    try
                    {
                        Job job = review.Submit(_jobs);
                        ClosePermissionMode(Page.Panels);
                        _status = job.ShortId + " mode change accepted; F12 shows its journaled outcome.";
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                    {
                        ClosePermissionMode(Page.Panels);
                        _status = "Mode change was not admitted: " + ex.Message;
                    }
                }
                return;
        }
    }

    private void ClosePermissionMode(Page returnPage = Page.Properties)
    {
        // Advancing the generation makes any capture or preparation still in flight discard its
        // result when it posts back.
        _permissionGeneration++;
        CancelWork(_permissionStop);
        _permissionStop = null;
        _permissionReview?.Dispose();
        _permissionReview = null;
        _permissionBusy = false;
        _permissionProblem = null;
        _permissionKeptMode = null;
        ClosePage(page => page is Page.PermissionModeEdit or Page.PermissionModeReview, returnPage);
    }

    /// <summary>
    /// Draws the header, the path, and the observed mode, owner and binding on rows 4 to 6. The
    /// warning, field, hints and key legend are placed relative to the bottom of the frame.
    /// </summary>
    private void DrawPermissionModeEdit(TerminalFrame frame)
    {
        frame.Put(0, 0, System.OperatingSystem.IsMacOS() ? "=^.^=  PERMISSIONS / MAC MODE" : "=^.^=  PERMISSIONS / LINUX MODE", true, null, FrameTone.Accent);
        // The path is trimmed from the front to fit beside the mode cells, leaving at least 10
        // cells.
        frame.Put(1, 0, "ORIGINAL  " + TerminalText.TailCell(TerminalText.PathEvidence(_propertiesPath ?? ""), Math.Max(10, _width - ModeCells)), false, null, FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        if (_permissionReview is { } review)
        {
            if (review.CurrentMode is { } observed)
            {
                frame.Put(4, 0, "Observed  " + ModeOctal(observed) + "   " + ModeRights(observed));
                frame.Put(5, 0, "Owner     " + TerminalText.Evidence(review.Snapshot.Owner.Value?.Id ?? "unavailable")
                    + "   Group " + TerminalText.Evidence(review.Snapshot.Group.Value?.Id ?? "unavailable"), false, null, FrameTone.Muted);
                frame.Put(6, 0, "Binding   " + TerminalText.Evidence(review.Snapshot.Binding?.FileSystem ?? "unavailable") + "   "
                    + TerminalText.Evidence(review.Snapshot.Binding?.Identity.Object.ToString() ?? "unavailable"), false, null, FrameTone.Muted);
            }
        }
        else frame.Put(4, 0, "Binding the original object and reading its ACL…", false, null, FrameTone.Muted);
        if (_permissionProblem is { } problem)
            frame.Put(_height - 7, 0, TerminalText.Evidence(problem), false, _width, FrameTone.Warning);
        // The field is offered only when nothing is running and the review has no refusal.
        bool show = !_permissionBusy && _permissionReview is { Refusal: null };
        if (show)
            PutField(frame, _height - 5, "New octal mode > ", FrameTone.Target);
        else
            frame.Put(_height - 5, 0, _permissionBusy || _permissionReview is null && _permissionProblem is null
                ? "Checking the original binding…" : "Editing is unavailable; the warning above says why.", false, null, _permissionBusy || _permissionReview is null && _permissionProblem is null ? FrameTone.Progress : FrameTone.Muted);
        if (show)
        {
            frame.Put(_height - 3, 0, System.OperatingSystem.IsMacOS()
                ? "The review names the native call and its original binding."
                : FitKeys(_width, ["Mode edits keep the original inode and mount bound through review.", "The original inode and mount stay bound through review."]), false, null, FrameTone.Muted);
            frame.Put(_height - 2, 0, FitKeys(_width, ["Set-ID effects are shown in the next review and require Y to accept.", "The review shows set-ID effects; Y must accept them."]), false, null, FrameTone.Muted);
        }
        frame.Put(_height - 1, 0, show ? "Enter Review proposed mode   Esc Back" : "Esc Back", false, null, FrameTone.Accent);
    }
}
