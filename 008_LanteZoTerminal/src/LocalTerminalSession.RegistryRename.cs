/*
 * Drives the two-step terminal flow for renaming a Registry key or a Registry value: a name page,
 * then a review page, then submission as a background job. Opening the value flow, or the matching
 * key open path, records a draft of the focused entry and starts an asynchronous capture. For a
 * key the capture is a subtree fingerprint; for a value it is its exact type and bytes. The result
 * is posted back to the owner thread only if the same draft and generation are still live. The
 * name page then accepts input, checks the destination, and moves to review. There Y rechecks
 * everything under the admission lock before submitting a RegistryChange to the job queue.
 */
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Platform.Windows;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Tears down all key-rename state, in this order. Bumping the generation first makes any
    /// capture callback still in flight see a mismatch and discard its result. The capture's token
    /// is then cancelled before the state is cleared. Both key-rename pages are closed and the
    /// shared input field is emptied, so nothing is left for a later open to reuse.
    /// </summary>
    private void CloseRegistryRenameKey()
    {
        _registryKeyRenameGeneration++;
        CancelWork(_registryKeyRenameStop);
        _registryKeyRenameStop = null;
        _registryKeyRename = null;
        _registryKeyRenameEvidence = null;
        _registryKeyRenameProblem = null;
        _registryKeyRenameBusy = false;
        ClosePage(page => page is Page.RegistryRenameKeyName or Page.RegistryRenameKeyReview);
        _field.Set("", 4096, 0, 0);
    }

    /// <summary>
    /// Value-rename counterpart of CloseRegistryRenameKey. OpenRegistryRenameValue calls it before
    /// starting a new draft, so a capture from an earlier open is cancelled and its late callback
    /// is rejected by the generation check.
    /// </summary>
    private void CloseRegistryRenameValue()
    {
        _registryRenameGeneration++;
        CancelWork(_registryRenameStop);
        _registryRenameStop = null;
        _registryRenameValue = null;
        _registryRenameSnapshot = null;
        _registryRenameDigest = null;
        _registryRenameProblem = null;
        _registryRenameBusy = false;
        ClosePage(page => page is Page.RegistryRenameValueName or Page.RegistryRenameValueReview);
        _field.Set("", 4096, 0, 0);
    }

    /// <summary>
    /// Reads the value on the Registry I/O lane for this session and returns its type, bytes and a
    /// hex SHA-256 of the bytes. It then hands the outcome to the owner thread through TryPost.
    /// Cancellation by this draft's own token is silent, leaving both result and problem null. Any
    /// other exception except OutOfMemoryException becomes the problem text.
    /// </summary>
    private async Task CaptureRegistryRenameValueAsync(RegistryValueRenameDraft draft, int generation, CancellationTokenSource stop)
    {
        (RegistryValueSnapshot Snapshot, string Digest)? captured = null;
        string? problem = null;
        try
        {
            captured = await _io.RunOwned($"registry:{draft.Parent.Session}", IoPriority.Foreground, ct =>
            {
                ct.ThrowIfCancellationRequested();
                using var key = WindowsRegistryProvider.Open(draft.Parent);
                // RegistryTerminalValueLimit bounds the read. If the returned array is shorter
                // than the value's reported length, the value is refused below rather than
                // captured in part.
                var data = RegistryRaw.Read(key!, draft.SourceName, RegistryTerminalValueLimit);
                if (data.Data.LongLength != data.Length)
                    throw new IOException($"This value is {UiCount(data.Length)} bytes; the terminal rename limit is {UiCount(4 * 1024 * 1024)} bytes.");
                ct.ThrowIfCancellationRequested();
                // Example: a 3-byte REG_BINARY value yields a snapshot holding those 3 bytes and a
                // 64-character uppercase hex digest.
                return (new RegistryValueSnapshot(data.Type, data.Data), Convert.ToHexString(SHA256.HashData(data.Data)));
            }, stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            problem = ex.Message;
        }

        // Copied into a local so the posted lambda reads a single captured value.
        var result = captured;
        if (!_owner.TryPost(() =>
        {
            // Discards the result when the session is disposed, or the name page is no longer
            // live. It also discards it when Close or a newer open has bumped the generation, or a
            // different draft object is now current. In all these cases only the token is
            // released.
            if (_disposed || !IsLive(Page.RegistryRenameValueName) || generation != _registryRenameGeneration || !ReferenceEquals(_registryRenameValue, draft))
            {
                stop.Dispose();
                return;
            }
            _registryRenameSnapshot = result?.Snapshot;
            _registryRenameDigest = result?.Digest;
            // A null result with no exception message, as after a cancellation that slipped past
            // the generation check, still gets a generic problem. The name page is therefore never
            // left busy without a snapshot or an explanation.
            _registryRenameProblem = problem ?? (result is null ? "The value could not be captured." : null);
            _registryRenameBusy = false;
            if (result is not null)
            {
                var field = FieldOf(Page.RegistryRenameValueName);
                // Pre-fills the input with the source name only after a successful capture, since
                // the name page ignores editing keys until a snapshot exists.
                if (field is not null) SetRenameField(field, draft.SourceName, whole: true);
            }
            // Clears the stored token only if it is still this capture's token, so a newer open's
            // token is not lost.
            if (ReferenceEquals(_registryRenameStop, stop)) _registryRenameStop = null;
            stop.Dispose();
            Changed?.Invoke();
        }, stop.Dispose))
            stop.Dispose();
    }

    /// <summary>
    /// Scans the whole subtree under parent\source on the session's Registry I/O lane and reduces
    /// it to a digest plus key, value, byte and link counts. The outcome is posted back under the
    /// same live-draft and generation checks as the value capture.
    /// </summary>
    private async Task CaptureRegistryRenameKeyAsync(RegistryKeyRenameDraft draft, int generation, CancellationTokenSource stop)
    {
        RegistryKeyRenameEvidence? captured = null;
        string? problem = null;
        try
        {
            captured = await _io.RunOwned($"registry:{draft.Parent.Session}", IoPriority.Foreground, ct =>
            {
                ct.ThrowIfCancellationRequested();
                var source = draft.Parent.WithPath(draft.Parent.Path + "\\" + draft.SourceName);
                var tree = LanteZo.Platform.Windows.RegistryTree.Scan(source, ct);
                // An empty scan, or a first (root) key that is itself a link, is refused. Only
                // ordinary keys reach the name page.
                if (tree.Keys.Count == 0 || tree.Keys[0].IsLink)
                    throw new NotSupportedException("Registry links cannot be renamed as ordinary keys.");
                return new RegistryKeyRenameEvidence(LanteZo.Platform.Windows.RegistryTree.Digest(tree), tree.KeyCount, tree.ValueCount, tree.DataBytes, tree.LinkCount);
            }, stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException) { problem = ex.Message; }

        var result = captured;
        if (!_owner.TryPost(() =>
        {
            if (_disposed || !IsLive(Page.RegistryRenameKeyName) || generation != _registryKeyRenameGeneration || !ReferenceEquals(_registryKeyRename, draft))
            {
                stop.Dispose();
                return;
            }
            _registryKeyRenameEvidence = result;
            // As with values, a null result without a message still produces a problem line, so
            // the page shows why Enter does nothing.
            _registryKeyRenameProblem = problem ?? (result is null ? "The subtree could not be captured." : null);
            _registryKeyRenameBusy = false;
            if (result is not null)
            {
                var field = FieldOf(Page.RegistryRenameKeyName);
                if (field is not null) SetRenameField(field, draft.SourceName, whole: true);
            }
            if (ReferenceEquals(_registryKeyRenameStop, stop)) _registryKeyRenameStop = null;
            stop.Dispose();
            Changed?.Invoke();
        }, stop.Dispose))
            stop.Dispose();
    }

    /// <summary>
    /// Same-name check is case-insensitive: renaming "Foo" to "FOO" is refused here. Registry names
    /// compare case-insensitively, so that would target the same key. Other destination checks are
    /// left to RegistryCreateTargetProblem.
    /// </summary>
    private static string? RegistryRenameKeyTargetProblem(Location parent, string source, string target)
    {
        if (source.Equals(target, StringComparison.OrdinalIgnoreCase))
            return "The destination name is the same key. Choose a different name.";
        return RegistryCreateTargetProblem(parent, target);
    }

    /// <summary>
    /// Returns null when the destination is free, otherwise a message. Example: source "Size" and
    /// target "size" is refused before any Registry access.
    /// </summary>
    private static string? RegistryRenameValueTargetProblem(Location parent, string source, string target)
    {
        if (source.Equals(target, StringComparison.OrdinalIgnoreCase))
            return "The destination name is the same value. Choose a different name.";
        try
        {
            using var key = WindowsRegistryProvider.Open(parent);
            // A non-null read means a value with the target name exists under the parent, whatever
            // its data.
            return RegistryRaw.ReadIfPresent(key!, target, 4096) is null
                ? null
                : "A value with this destination name already exists. It will not be overwritten.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException or ArgumentException or SecurityException)
        {
            return "The parent key or destination could not be checked: " + ex.Message;
        }
    }

    /// <summary>
    /// Escape always closes, even while the subtree is still being scanned. Every other key is
    /// ignored until a fingerprint exists. Enter rechecks that the listing and focus still match
    /// the draft, validates the typed name, and stores it in a copy of the draft before switching
    /// to review.
    /// </summary>
    private void RegistryRenameKeyNameKey(KeyChord key, string? text)
    {
        if (key == new KeyChord("Escape")) { CloseRegistryRenameKey(); return; }
        if (_registryKeyRenameBusy || _registryKeyRenameEvidence is null) return;
        if (key == new KeyChord("Enter"))
        {
            var draft = _registryKeyRename;
            if (draft is null) return;
            if (!RegistryKeyRenameCurrent(draft))
            {
                _registryKeyRenameProblem = "The Registry listing or focus changed. Esc, read it again and review anew.";
                return;
            }
            string newName = FieldText;
            _registryKeyRenameProblem = RegistryCreateNameProblem(newName) ?? RegistryRenameKeyTargetProblem(draft.Parent, draft.SourceName, newName);
            if (_registryKeyRenameProblem is not null) return;
            // The record copy keeps the listing, generation and focus captured at open time and
            // adds only the target name.
            _registryKeyRename = draft with { TargetName = newName };
            _detailOffset = 0;
            _page = Page.RegistryRenameKeyReview;
        }
        else if (Edit(key, text))
            _registryKeyRenameProblem = null;
    }

    /// <summary>
    /// Any key with modifiers is ignored, so Shift+Y does not submit. Escape returns to the name
    /// page and keeps the draft and fingerprint, so the name can be edited without rescanning.
    /// </summary>
    private void RegistryRenameKeyReviewKey(KeyChord key)
    {
        if (key.Mods != KeyMods.None) return;
        if (key.Key == "Escape")
        {
            _registryKeyRenameProblem = null;
            _page = Page.RegistryRenameKeyName;
            return;
        }
        // Page step for scrolling: a 30-row terminal scrolls 23 lines; very small heights still
        // step by at least 1.
        int page = Math.Max(1, _height - 7);
        switch (key.Key)
        {
        case "Up": _detailOffset = Math.Max(0, _detailOffset - 1); break;
        case "Down": _detailOffset++; break;
        case "PageUp": _detailOffset = Math.Max(0, _detailOffset - page); break;
        case "PageDown": _detailOffset += page; break;
        case "Home": _detailOffset = 0; break;
        // Set to the largest int rather than a computed bottom, so no line count is needed here.
        case "End": _detailOffset = int.MaxValue; break;
        case "Y":
            // CanAccept is checked before taking the lock, and the rest runs under _admission so
            // the checks and Submit happen as one step.
            if (!CanAccept) return;
            lock (_admission)
            {
                var draft = _registryKeyRename;
                var evidence = _registryKeyRenameEvidence;
                // Draft and fingerprint are read again inside the lock because Close may have
                // cleared them since the page was drawn.
                if (draft is null || evidence is null) return;
                if (!RegistryKeyRenameCurrent(draft))
                {
                    _registryKeyRenameProblem = "The Registry listing or focus changed. Esc, read it again and review anew.";
                    return;
                }
                // Name and destination are validated again because the Registry may have changed
                // while the review page was open.
                _registryKeyRenameProblem = RegistryCreateNameProblem(draft.TargetName) ?? RegistryRenameKeyTargetProblem(draft.Parent, draft.SourceName, draft.TargetName);
                if (_registryKeyRenameProblem is not null) return;
                // The subtree digest travels with the change so the job can compare it against the
                // tree it finds before renaming.
                var change = new RegistryChange(RegistryAction.RenameKey, draft.Parent, draft.SourceName, null, null, null, draft.TargetName, evidence.Digest);
                try
                {
                    var job = _jobs.Submit(new JobRequest
                    {
                        Kind = JobKind.Registry, Registry = change, Destination = draft.Parent,
                        Description = RegistryChangeRunner.Describe(change)
                    });
                    // Closing only after Submit returns means a refused submission leaves the
                    // review page open with its problem shown.
                    CloseRegistryRenameKey();
                    _status = job.ShortId + " Registry key rename accepted; F12 shows its journaled outcome.";
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
                {
                    _registryKeyRenameProblem = "Registry rename was not admitted: " + ex.Message;
                }
            }
            break;
        }
    }

    /// <summary>
    /// Row 5 and the input field appear only after the subtree capture succeeds; until then row 6
    /// says whether scanning is still running or failed. The TO line appears only once something
    /// has been typed.
    /// </summary>
    private void DrawRegistryRenameKeyName(TerminalFrame frame)
    {
        var draft = _registryKeyRename;
        if (draft is null) return;
        frame.Put(0, 0, "=^.^=  REGISTRY / RENAME KEY", emphasis: true, tone: FrameTone.Accent);
        frame.Put(1, 0, "VIEW  " + TerminalText.Evidence(LanteZo.Platform.Windows.WindowsRegistryProvider.ViewLabel(draft.Parent.Session)), tone: FrameTone.Target);
        frame.Put(2, 0, "PARENT  " + TerminalText.TailCell(TerminalText.PathEvidence(draft.Parent.Path), _width - 9), tone: FrameTone.Target);
        frame.Put(4, 0, "FROM  " + TerminalText.TailCell(TerminalText.NameEvidence(draft.SourceName), _width - 7), tone: FrameTone.Warning);
        var evidence = _registryKeyRenameEvidence;
        if (evidence is not null)
        {
            frame.Put(5, 0, $"TREE  {UiCount(evidence.Keys)} keys  ·  {UiCount(evidence.Values)} values  ·  {UiCount(evidence.Bytes)} bytes", limit: _width, tone: FrameTone.Muted);
            PutField(frame, 7, "New key name > ", FrameTone.Target);
            if (FieldText.Length > 0)
                frame.Put(9, 0, "TO  " + TerminalText.TailCell(TerminalText.PathEvidence(FieldText), _width - 5), tone: FrameTone.Target);
        }
        else
            frame.Put(6, 0, _registryKeyRenameBusy
                ? "Scanning the bounded subtree and its exact values…"
                : "No complete subtree fingerprint is available.", tone: FrameTone.Muted);
        // The status row shows the stored problem first. Without one, it shows the next step when
        // the draft is still current, or a warning when it is not. It is green only when there is
        // no problem and the draft is current.
        frame.Put(_height - 3, 0, TerminalText.Evidence(_registryKeyRenameProblem
            ?? (RegistryKeyRenameCurrent(draft) ? "Enter checks that the new key name is absent." : "The listing or focus changed; cancel and read the key again.")),
            limit: _width, tone: _registryKeyRenameProblem is null && RegistryKeyRenameCurrent(draft) ? FrameTone.Success : FrameTone.Warning);
        frame.Put(_height - 1, 0, "Enter Review whole key subtree   Esc Keep key", tone: FrameTone.Accent);
    }

    /// <summary>
    /// Builds the review as a scrollable list drawn by DrawDetails between row 3 and the status
    /// row. It shows the parent, source and target paths, the fingerprint counts and digest, and
    /// fixed lines on scope, conflict and outcome.
    /// </summary>
    private void DrawRegistryRenameKeyReview(TerminalFrame frame)
    {
        var draft = _registryKeyRename;
        var evidence = _registryKeyRenameEvidence;
        if (draft is null || evidence is null) return;
        frame.Put(0, 0, "=^.^=  REGISTRY / REVIEW KEY RENAME", emphasis: true, tone: FrameTone.Accent);
        frame.Put(1, 0, "VIEW  " + TerminalText.Evidence(LanteZo.Platform.Windows.WindowsRegistryProvider.ViewLabel(draft.Parent.Session)), tone: FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        var lines = new List<(string Text, FrameTone Tone)>
        {
            ("PARENT key  " + TerminalText.PathEvidence(draft.Parent.Path), FrameTone.Target),
            ("SOURCE key  " + TerminalText.PathEvidence(draft.Parent.Path + "\\" + draft.SourceName), FrameTone.Warning),
            ("TARGET key  " + TerminalText.PathEvidence(draft.Parent.Path + "\\" + draft.TargetName), FrameTone.Target),
            ($"TREE scope  {UiCount(evidence.Keys)} keys  ·  {UiCount(evidence.Values)} values  ·  {UiCount(evidence.Bytes)} bytes", FrameTone.Default),
            ("LINKS  " + UiCount(evidence.Links) + " nested Registry links; targets are never followed.", FrameTone.Muted),
            ("SHA-256 subtree  " + evidence.Digest, FrameTone.Default),
            ("", FrameTone.Default),
            ("SCOPE  Rename this whole key and its children; values move with it.", FrameTone.Default),
            ("CONFLICT  Changed subtree or occupied target refuses before rename.", FrameTone.Warning),
            ("OUTCOME  Job journal and guarded Undo while this subtree is unchanged.", FrameTone.Muted)
        };
        // Scalar lines are added only for names TerminalText flags as needing them. With both
        // added the order is PARENT, SOURCE, Source scalars, Target scalars, TARGET; with only the
        // target's, it follows TARGET.
        if (TerminalText.NeedsScalarEvidence(draft.SourceName))
            lines.Insert(2, ("Source scalars  " + TerminalText.ScalarEvidence(draft.SourceName), FrameTone.Muted));
        if (TerminalText.NeedsScalarEvidence(draft.TargetName))
            lines.Insert(3, ("Target scalars  " + TerminalText.ScalarEvidence(draft.TargetName), FrameTone.Muted));
        DrawDetails(frame, lines, 3, _height - 3);
        // Status priority: stored problem, then stale listing or focus, then the Y prompt. FitKeys
        // receives a longer and a shorter wording of the prompt.
        if (_registryKeyRenameProblem is { } problem)
            frame.Put(_height - 3, 0, TerminalText.Evidence(problem), limit: _width, tone: FrameTone.Warning);
        else if (!RegistryKeyRenameCurrent(draft))
            frame.Put(_height - 3, 0, "Listing or focus changed; cancel and review again.", tone: FrameTone.Warning);
        else
            frame.Put(_height - 3, 0, FitKeys(_width,
                "Y submits this key rename; the job rechecks the whole subtree.",
                "Y submits this rename; the job rechecks the whole subtree."), tone: FrameTone.Success);
        frame.Put(_height - 2, 0, "Up/Down PgUp/PgDn scroll; approval is a separate keypress.", tone: FrameTone.Muted);
        frame.Put(_height - 1, 0, "Y Rename key   Esc Edit name", tone: FrameTone.Accent);
    }

    /// <summary>
    /// True only while every open-time fact still holds. That means the session is live and not
    /// exiting or backgrounded, and the parent is writable HKCU. The same listing object must be at
    /// the same location and generation, ready, not refreshing, with no issues or marks. The same
    /// store index must be focused on a Registry value with exactly the source name, compared
    /// ordinally.
    /// </summary>
    private bool RegistryValueRenameCurrent(RegistryValueRenameDraft draft) =>
        !_disposed && !_exitWhenIdle && !_foregroundLost &&
        RegistryHkcuWritable(draft.Parent) &&
        ReferenceEquals(Active, draft.Listing) && Active.Location == draft.Parent &&
        Active.Generation == draft.Generation && Active.State == ListingState.Ready &&
        !Active.IsRefreshing && Active.Issues.Count == 0 && Active.MarkedCount == 0 &&
        Active.FocusedStoreIndex == draft.FocusedStore && Active.TryGetFocused(out var entry) &&
        entry.Kind == EntryKind.RegistryValue && entry.Name == draft.SourceName;

    /// <summary>
    /// Each refusal sets a status line and leaves no draft behind. Otherwise it resets old
    /// value-rename state, records a draft of the focused value with an empty target name, shows
    /// the name page as busy, and starts the capture without awaiting it.
    /// </summary>
    private void OpenRegistryRenameValue()
    {
        if (!RegistryHkcuWritable(Active.Location)) { _status = "Registry value rename is available under HKCU only."; return; }
        if (Active.State != ListingState.Ready || Active.IsRefreshing || Active.Issues.Count != 0)
        { _status = "Wait for a complete Registry listing before renaming; R reads it again."; return; }
        if (Active.MarkedCount != 0 || !Active.TryGetFocused(out var entry) || entry.Kind != EntryKind.RegistryValue)
        { _status = "Clear marks and focus exactly one HKCU value before pressing F2."; return; }
        CloseRegistryRenameValue();
        // The draft keeps the listing object, location, generation and focused store index;
        // RegistryValueRenameCurrent later compares these against Active.
        var draft = _registryRenameValue = new RegistryValueRenameDraft(Active, Active.Location, Active.Generation, Active.FocusedStoreIndex, entry.Name, "");
        _field.Set("", 255, 0, 0);
        _registryRenameBusy = true;
        _page = Page.RegistryRenameValueName;
        // The generation is bumped again after Close's bump, and this new number is the only one
        // the posted capture result will accept.
        var generation = ++_registryRenameGeneration;
        var stop = _registryRenameStop = new CancellationTokenSource();
        // The task is discarded; all its results and failures reach the page through the posted
        // callback.
        _ = CaptureRegistryRenameValueAsync(draft, generation, stop);
    }

    /// <summary>
    /// Same shape as the key name handler: Escape always closes, and other keys wait for a
    /// snapshot. Enter validates and moves to review with the target stored in a copy of the draft.
    /// </summary>
    private void RegistryRenameValueNameKey(KeyChord key, string? text)
    {
        if (key == new KeyChord("Escape")) { CloseRegistryRenameValue(); return; }
        if (_registryRenameBusy || _registryRenameSnapshot is null) return;
        if (key == new KeyChord("Enter"))
        {
            var draft = _registryRenameValue;
            if (draft is null) return;
            if (!RegistryValueRenameCurrent(draft))
            {
                _registryRenameProblem = "The Registry listing or focus changed. Esc, read it again and review anew.";
                return;
            }
            string newName = FieldText;
            // An empty target is refused first, because it would name the (Default) value.
            // Non-empty names go through the name rule and then the destination check.
            _registryRenameProblem = newName.Length == 0
                ? "Type the new name. An empty name would be the key's (Default) value, which rename does not create."
                : RegistryNewValueNameProblem(newName) ?? RegistryRenameValueTargetProblem(draft.Parent, draft.SourceName, newName);
            if (_registryRenameProblem is not null) return;
            _registryRenameValue = draft with { TargetName = newName };
            _detailOffset = 0;
            _page = Page.RegistryRenameValueReview;
        }
        else if (Edit(key, text))
            _registryRenameProblem = null;
    }

    /// <summary>
    /// Value counterpart of the key review handler, with the same modifier filter, scrolling steps
    /// and Escape back to the name page.
    /// </summary>
    private void RegistryRenameValueReviewKey(KeyChord key)
    {
        if (key.Mods != KeyMods.None) return;
        if (key.Key == "Escape")
        {
            _registryRenameProblem = null;
            _page = Page.RegistryRenameValueName;
            return;
        }
        int page = Math.Max(1, _height - 7);
        switch (key.Key)
        {
        case "Up": _detailOffset = Math.Max(0, _detailOffset - 1); break;
        case "Down": _detailOffset++; break;
        case "PageUp": _detailOffset = Math.Max(0, _detailOffset - page); break;
        case "PageDown": _detailOffset += page; break;
        case "Home": _detailOffset = 0; break;
        case "End": _detailOffset = int.MaxValue; break;
        case "Y":
            if (!CanAccept) return;
            lock (_admission)
            {
                var draft = _registryRenameValue;
                var snapshot = _registryRenameSnapshot;
                if (draft is null || snapshot is null) return;
                // Listing and focus are checked again under the lock, as the review may have been
                // open long enough for a refresh.
                if (!RegistryValueRenameCurrent(draft))
                {
                    _registryRenameProblem = "The Registry listing or focus changed. Esc, read it again and review anew.";
                    return;
                }
                _registryRenameProblem = RegistryNewValueNameProblem(draft.TargetName)
                    ?? RegistryRenameValueTargetProblem(draft.Parent, draft.SourceName, draft.TargetName);
                if (_registryRenameProblem is not null) return;
                // The change carries the captured snapshot of type and bytes, with the parent as
                // destination and the new name. Its digest slot is left null, unlike the key
                // change.
                var change = new RegistryChange(RegistryAction.RenameValue, draft.Parent, draft.SourceName, snapshot,
                    null, draft.Parent, draft.TargetName, null);
                try
                {
                    var job = _jobs.Submit(new JobRequest
                    {
                        Kind = JobKind.Registry, Registry = change, Destination = draft.Parent,
                        Description = RegistryChangeRunner.Describe(change)
                    });
                    // Closed only on successful submission; a refused submission keeps the review
                    // page with its problem.
                    CloseRegistryRenameValue();
                    _status = job.ShortId + " Registry value rename accepted; F12 shows its journaled outcome.";
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
                {
                    _registryRenameProblem = "Registry rename was not admitted: " + ex.Message;
                }
            }
            break;
        }
    }

    /// <summary>
    /// A source with an empty name is shown as "(Default)". After capture, row 5 shows the value's
    /// type and exact byte count. The TO line is always drawn and also shows "(Default)" while the
    /// field is empty.
    /// </summary>
    private void DrawRegistryRenameValueName(TerminalFrame frame)
    {
        var draft = _registryRenameValue;
        if (draft is null) return;
        frame.Put(0, 0, "=^.^=  REGISTRY / RENAME VALUE", emphasis: true, tone: FrameTone.Accent);
        frame.Put(1, 0, "VIEW  " + TerminalText.Evidence(LanteZo.Platform.Windows.WindowsRegistryProvider.ViewLabel(draft.Parent.Session)), tone: FrameTone.Target);
        frame.Put(2, 0, "PARENT  " + TerminalText.TailCell(TerminalText.PathEvidence(draft.Parent.Path), _width - 9), tone: FrameTone.Target);
        frame.Put(4, 0, "FROM  " + TerminalText.TailCell(TerminalText.PathEvidence(draft.SourceName.Length == 0 ? "(Default)" : draft.SourceName), _width - 7), tone: FrameTone.Target);
        var snapshot = _registryRenameSnapshot;
        if (snapshot is not null)
        {
            frame.Put(5, 0, $"TYPE  {RegistryValueCodec.TypeName(snapshot.Type)}  ·  {UiCount(snapshot.Data.LongLength)} exact bytes", limit: _width, tone: FrameTone.Muted);
            PutField(frame, 7, "New name > ", FrameTone.Target);
            frame.Put(9, 0, "TO  " + TerminalText.TailCell(TerminalText.PathEvidence(FieldText.Length == 0 ? "(Default)" : FieldText), _width - 5), tone: FrameTone.Target);
        }
        else
            frame.Put(6, 0, _registryRenameBusy
                ? "Capturing the native type and exact bytes…"
                : "No complete value snapshot is available.", tone: FrameTone.Muted);
        // Status priority matches the key page: stored problem, then the Enter hint while current,
        // then a warning. The warning's wording is passed to FitKeys in a long and a short form.
        frame.Put(_height - 3, 0, TerminalText.Evidence(_registryRenameProblem
            ?? (RegistryValueRenameCurrent(draft) ? "Enter checks that the destination name is absent."
                : FitKeys(_width, "The listing or focus changed; cancel and read the value again.", "Listing or focus changed; cancel and read the value again."))),
            limit: _width, tone: _registryRenameProblem is null && RegistryValueRenameCurrent(draft) ? FrameTone.Success : FrameTone.Warning);
        frame.Put(_height - 1, 0, "Enter Review source and destination   Esc Keep name", tone: FrameTone.Accent);
    }
}
