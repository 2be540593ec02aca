/*
 * Runs the terminal review pages for Registry changes: it draws the key-copy review, and it runs
 * the whole cycle of opening, capturing, reviewing, submitting and closing for copying one value
 * and for deleting one key subtree. Opening a review records a draft of the listing objects,
 * locations, generations, focused index and name. It then bumps a generation counter and starts a
 * background capture through `_io`. The capture result is posted back to the owner and applied
 * only while the same draft and generation are still live. Submitting rechecks the draft against
 * the live listings under the `_admission` lock, then hands a Registry job to `_jobs`. Closing
 * bumps the generation, cancels the capture, clears every review field and returns to the panels.
 */
using System.IO;
using System.ComponentModel;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using LanteZo.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Platform.Windows;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Draws the key-copy review from `_registryCopyKey` and does nothing when there is no draft;
    /// subtree counts and the digest appear only once `_registryCopyKeyEvidence` is set, and
    /// otherwise a busy or unavailable line takes their place.
    /// </summary>
    private void DrawRegistryCopyKeyReview(TerminalFrame frame)
    {
        var draft = _registryCopyKey;
        if (draft == null) return;
        frame.Put(0, 0, "=^.^=  REGISTRY / REVIEW KEY COPY", true, tone: FrameTone.Accent);
        frame.Put(1, 0, "SOURCE VIEW  " + TerminalText.Evidence(WindowsRegistryProvider.ViewLabel(draft.SourceParent.Session)) +
            "   TARGET VIEW  " + TerminalText.Evidence(WindowsRegistryProvider.ViewLabel(draft.TargetParent.Session)), false,
            _width, FrameTone.Target);
        // The rule width is clamped to at least one column, so a width of 1 gives Math.Max(1, 0) =
        // 1 instead of an empty rule.
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        var details = new List<(string, FrameTone)>
        {
            ("SOURCE key  " + TerminalText.PathEvidence(draft.SourceParent.Path + "\\" + draft.Name), FrameTone.Warning),
            ("TARGET key  " + TerminalText.PathEvidence(draft.TargetParent.Path + "\\" + draft.Name), FrameTone.Target)
        };
        if (_registryCopyKeyEvidence is { } copy)
        {
            details.Add(($"TREE scope  {UiCount(copy.Keys)} keys  ·  {UiCount(copy.Values)} values  ·  " +
                $"{UiCount(copy.Bytes)} bytes", FrameTone.Default));
            details.Add(("SHA-256 subtree  " + copy.Digest, FrameTone.Default));
        }
        else
        {
            details.Add((_registryCopyKeyBusy ? "Scanning the bounded source tree and exact values…" :
                "No complete source subtree fingerprint is available.", FrameTone.Muted));
        }
        details.Add(("", FrameTone.Default));
        details.Add(("SCOPE  A new key and its children in TARGET; SOURCE stays unchanged.", FrameTone.Default));
        details.Add(("LINKS  Subtrees with Registry links refuse before any copy.", FrameTone.Muted));
        details.Add(("CONFLICT  Changed source or occupied TARGET refuses before copying.", FrameTone.Warning));
        details.Add(("PARTIAL  A later failure may leave some copied keys in TARGET.", FrameTone.Warning));
        details.Add(("OUTCOME  Job journal and guarded Undo for a complete copy.", FrameTone.Muted));
        // Details fill rows 3 up to `_height - 3`, because the last three rows are kept for the
        // status line, the scroll hint and the key legend.
        DrawDetails(frame, details, 3, _height - 3);
        // The status line shows the first that applies: a recorded refusal, then staleness as
        // judged by RegistryKeyCopyCurrent, then the ready prompt.
        if (_registryCopyKeyProblem is { } refusal)
            frame.Put(_height - 3, 0, TerminalText.Evidence(refusal), false, _width, FrameTone.Warning);
        else if (!RegistryKeyCopyCurrent(draft))
            frame.Put(_height - 3, 0, "SOURCE or TARGET changed; cancel and review again.", false, tone: FrameTone.Warning);
        else
            frame.Put(_height - 3, 0, "Y submits this copy; the job rechecks source and TARGET.", false, tone: FrameTone.Success);
        frame.Put(_height - 2, 0, "Up/Down PgUp/PgDn scroll; approval is a separate keypress.", false, tone: FrameTone.Muted);
        frame.Put(_height - 1, 0, "Y Copy key to TARGET   Esc Cancel", false, tone: FrameTone.Accent);
    }

    /// <summary>
    /// True only while the session is not disposed, exiting or out of the foreground, and both
    /// panes are still the exact listing objects in the draft at the same location and generation,
    /// complete with no issues. The source must also have no marks and focus the same store index,
    /// holding a Registry value of the same name. Any refresh or refocus after opening therefore
    /// makes the draft stale, and both drawing and submitting depend on this.
    /// </summary>
    private bool RegistryValueCopyCurrent(RegistryValueCopyDraft draft)
    {
        return !_disposed && !_exitWhenIdle && !_foregroundLost &&
            RegistryHkcuWritable(draft.TargetKey) &&
            ReferenceEquals(Active, draft.SourceListing) &&
            Active.Location == draft.SourceKey &&
            Active.Generation == draft.SourceGeneration &&
            Active.State == ListingState.Ready && !Active.IsRefreshing && Active.Issues.Count == 0 &&
            Active.MarkedCount == 0 &&
            Active.FocusedStoreIndex == draft.FocusedStore &&
            Active.TryGetFocused(out var focused) &&
            focused.Kind == EntryKind.RegistryValue && focused.Name == draft.Name &&
            ReferenceEquals(Target, draft.TargetListing) &&
            Target.Location == draft.TargetKey &&
            Target.Generation == draft.TargetGeneration &&
            Target.State == ListingState.Ready && !Target.IsRefreshing && Target.Issues.Count == 0;
    }

    /// <summary>
    /// Each guard failure only sets `_status` and returns, so no review page or capture starts.
    /// </summary>
    private void OpenRegistryCopyValue()
    {
        var source = Active.Location;
        // The source must use the "reg" scheme, and TARGET must pass the same HKCU-writable check
        // that the staleness test applies to the draft later.
        if (source is not { Scheme: "reg" } || !RegistryHkcuWritable(Target.Location))
        {
            _status = "F5 Registry copy needs a Registry source and an ordinary HKCU TARGET key.";
            return;
        }
        if (Active.State != ListingState.Ready || Active.IsRefreshing || Active.Issues.Count != 0 ||
            Target.State != ListingState.Ready || Target.IsRefreshing || Target.Issues.Count != 0)
        {
            _status = "Wait for complete SOURCE and TARGET Registry listings, then review F5 again.";
            return;
        }
        if (Active.MarkedCount != 0 || !Active.TryGetFocused(out var focused) || focused.Kind != EntryKind.RegistryValue)
        {
            _status = "Clear marks and focus exactly one Registry value before pressing F5.";
            return;
        }
        // Closing any earlier value review first cancels its capture and supersedes its generation
        // before the new draft is installed.
        CloseRegistryCopyValue();
        var draft = _registryCopyValue = new RegistryValueCopyDraft(Active, Target, source, Target.Location!,
            Active.Generation, Target.Generation, Active.FocusedStoreIndex, focused.Name);
        _detailOffset = 0;
        // The review stays busy until the capture posts back, and SubmitRegistryCopyValue refuses
        // while it is busy.
        _registryCopyBusy = true;
        _page = Page.RegistryCopyValueReview;
        // This generation number travels with the capture; any later Close or reopen increments
        // the counter, so a late result no longer matches and is dropped.
        int generation = ++_registryCopyGeneration;
        var stop = _registryCopyStop = new CancellationTokenSource();
        // The task is not awaited; it catches its own failures and reports through the owner post.
        _ = CaptureRegistryCopyValueAsync(draft, generation, stop);
    }

    /// <summary>
    /// Reads the value's type and bytes on the `_io` queue named "registry:" plus the source
    /// session, at user priority, and returns them with a SHA-256 digest; the outcome is applied on
    /// the owner only if the review is unchanged.
    /// </summary>
    private async Task CaptureRegistryCopyValueAsync(RegistryValueCopyDraft draft, int generation, CancellationTokenSource stop)
    {
        (RegistryValueSnapshot Snapshot, string Digest)? captured = null;
        string? problem = null;
        try
        {
            captured = await _io.RunOwned("registry:" + draft.SourceKey.Session, IoPriority.User, ct =>
            {
                ct.ThrowIfCancellationRequested();
                using var source = WindowsRegistryProvider.Open(draft.SourceKey, writable: false);
                // Capture a bounded byte array and report its measured length;
                // type and bytes come from the same read.
                var current = RegistryRaw.Read(source, draft.Name, RegistryTerminalValueLimit);
                // A measured length that differs from the captured array means the stored value is
                // larger than the captured bytes, so it is refused here rather than copied cut
                // short.
                if (current.Data.Length != current.Length)
                    throw new IOException($"This value is {UiCount(current.Length)} bytes; the terminal copy limit is {UiCount(RegistryTerminalValueLimit)} bytes.");
                ct.ThrowIfCancellationRequested();
                // The digest is the uppercase hex SHA-256 of exactly the bytes placed in the
                // snapshot, so the review shows the fingerprint of what the job will write.
                return (
                    new RegistryValueSnapshot(current.Type, current.Data),
                    Convert.ToHexString(SHA256.HashData(current.Data)));
            }, stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any non-memory failure becomes refusal text; a cancellation caused by `stop` is
            // swallowed and leaves both `captured` and `problem` null.
            problem = ex.Message;
        }
        var result = captured;
        // When the post cannot be queued, `stop` is disposed right here; `stop.Dispose` is also
        // handed to TryPost as its second argument.
        if (!_owner.TryPost(() =>
        {
            // A result for a closed page, a superseded generation or a replaced draft is
            // discarded, and only its token source is released.
            if (_disposed || !IsLive(Page.RegistryCopyValueReview) || generation != _registryCopyGeneration ||
                !ReferenceEquals(_registryCopyValue, draft))
            {
                stop.Dispose();
                return;
            }
            _registryCopySnapshot = result?.Snapshot;
            _registryCopyDigest = result?.Digest;
            // Precedence: a capture error wins, then a missing result (for example after
            // cancellation), and only then the TARGET conflict probe, which runs here on the
            // owner.
            _registryCopyProblem = problem ??
                (result == null ? "The source value could not be captured." :
                RegistryCopyValueTargetProblem(draft.TargetKey, draft.Name));
            _registryCopyBusy = false;
            // The field is cleared only if it still holds this capture's source, because a newer
            // review may already have installed its own.
            if (ReferenceEquals(_registryCopyStop, stop)) _registryCopyStop = null;
            stop.Dispose();
            Changed?.Invoke();
        }, stop.Dispose)) stop.Dispose();
    }

    /// <summary>
    /// Returns null when TARGET opens read-only and holds no value with this name; an existing
    /// value, or one of the listed open or read failures, becomes refusal text, and other exception
    /// types propagate to the caller.
    /// </summary>
    private static string? RegistryCopyValueTargetProblem(Location target, string name)
    {
        try
        {
            using var view = WindowsRegistryProvider.Open(target, writable: false);
            // Only presence matters here, so the probe reads at most 4096 bytes of any existing
            // value.
            return RegistryRaw.ReadIfPresent(view, name, 4096) == null
                ? null : "A value with this name exists in TARGET. F5 never overwrites it.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception
            or InvalidOperationException or ArgumentException or SecurityException)
        {
            return "The TARGET key or value could not be checked: " + ex.Message;
        }
    }

    /// <summary>
    /// Any modified chord is ignored, including Escape with modifiers. A page step is `_height - 7`
    /// with a floor of 1, so a height of 20 scrolls 13 rows. Down, PageDown and End do not clamp
    /// the offset here.
    /// </summary>
    private void RegistryCopyValueReviewKey(KeyChord key)
    {
        if (key.Mods != KeyMods.None) return;
        if (key.Key == "Escape") { CloseRegistryCopyValue(); return; }
        int page = Math.Max(1, _height - 7);
        switch (key.Key)
        {
            case "Up": _detailOffset = Math.Max(0, _detailOffset - 1); return;
            case "Down": _detailOffset++; return;
            case "PageUp": _detailOffset = Math.Max(0, _detailOffset - page); return;
            case "PageDown": _detailOffset += page; return;
            case "Home": _detailOffset = 0; return;
            case "End": _detailOffset = int.MaxValue; return;
            case "Y":
                // When CanAccept is false, `_sizeBlockedApproval` is set and nothing is submitted.
                if (!CanAccept) { _sizeBlockedApproval = true; return; }
                // Submission runs under `_admission`; the delete path takes the same lock inside
                // its own submit method.
                lock (_admission) SubmitRegistryCopyValue();
                return;
        }
    }

    private void SubmitRegistryCopyValue()
    {
        var draft = _registryCopyValue;
        var snapshot = _registryCopySnapshot;
        // Nothing is submitted until a capture has completed with a snapshot and the page is no
        // longer busy.
        if (draft == null || snapshot == null || _registryCopyBusy) return;
        // The draft must still match the live listings, because the panes may have refreshed or
        // refocused since the capture.
        if (!RegistryValueCopyCurrent(draft))
        {
            _registryCopyProblem = "SOURCE or TARGET listing changed. Esc, read both again and review anew.";
            return;
        }
        // TARGET is probed again at submit time, since a value of this name may have appeared
        // after the capture; the result replaces any earlier refusal.
        _registryCopyProblem = RegistryCopyValueTargetProblem(draft.TargetKey, draft.Name);
        if (_registryCopyProblem != null) return;
        // The change carries the captured snapshot, meaning type and bytes, and uses the same
        // value name for source and TARGET.
        var change = new RegistryChange(RegistryAction.CopyValue, draft.SourceKey, draft.Name,
            snapshot, null, draft.TargetKey, draft.Name);
        try
        {
            var job = _jobs.Submit(new JobRequest
            {
                Kind = JobKind.Registry,
                Registry = change,
                Destination = draft.TargetKey,
                Description = RegistryChangeRunner.Describe(change)
            });
            // The review closes only after Submit returns, so on an admission failure it stays
            // open and shows the reason.
            CloseRegistryCopyValue();
            _status = $"{job.ShortId} Registry value copy accepted; F12 shows its journaled outcome.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            _registryCopyProblem = "Registry copy was not admitted: " + ex.Message;
        }
    }

    /// <summary>
    /// The generation is bumped before cancelling, so a capture that finishes despite cancellation
    /// still fails the generation check when it posts.
    /// </summary>
    private void CloseRegistryCopyValue()
    {
        _registryCopyGeneration++;
        CancelWork(_registryCopyStop);
        _registryCopyStop = null;
        _registryCopyValue = null;
        _registryCopySnapshot = null;
        _registryCopyDigest = null;
        _registryCopyProblem = null;
        _registryCopyBusy = false;
        ClosePage(Page.RegistryCopyValueReview, Page.Panels);
    }

    /// <summary>
    /// Draws the value-copy review, with the native type, byte count and digest once a snapshot
    /// exists; the three bottom rows follow the same precedence as the key-copy review.
    /// </summary>
    private void DrawRegistryCopyValueReview(TerminalFrame frame)
    {
        var draft = _registryCopyValue;
        if (draft == null) return;
        frame.Put(0, 0, "=^.^=  REGISTRY / REVIEW VALUE COPY", true, tone: FrameTone.Accent);
        frame.Put(1, 0, "SOURCE VIEW  " + TerminalText.Evidence(WindowsRegistryProvider.ViewLabel(draft.SourceKey.Session)) +
            "   TARGET VIEW  " + TerminalText.Evidence(WindowsRegistryProvider.ViewLabel(draft.TargetKey.Session)), false,
            _width, FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        // An empty value name is the key's default value; it is shown as "(Default)" while the
        // draft keeps the empty name.
        string name = draft.Name.Length == 0 ? "(Default)" : draft.Name;
        var details = new List<(string, FrameTone)>
        {
            ("SOURCE value  " + TerminalText.PathEvidence(draft.SourceKey.Path, '\\', name), FrameTone.Warning),
            ("TARGET value  " + TerminalText.PathEvidence(draft.TargetKey.Path, '\\', name), FrameTone.Target)
        };
        if (_registryCopySnapshot is { } snapshot)
        {
            details.Add(("NATIVE type  " + RegistryValueCodec.TypeName(snapshot.Type) + " (preserved)", FrameTone.Default));
            details.Add(("EXACT bytes  " + UiCount(snapshot.Data.Length) + "  ·  SHA-256 " + _registryCopyDigest, FrameTone.Default));
        }
        else
        {
            details.Add((_registryCopyBusy ? "Capturing the native type and exact source bytes…" :
                "No complete source value snapshot is available.", FrameTone.Muted));
        }
        details.Add(("", FrameTone.Default));
        details.Add(("SCOPE  One new value in TARGET; SOURCE stays unchanged.", FrameTone.Default));
        details.Add(("CONFLICT  Changed source or occupied TARGET refuses before copying.", FrameTone.Warning));
        details.Add(("OUTCOME  Job journal and guarded Undo while TARGET bytes remain.", FrameTone.Muted));
        DrawDetails(frame, details, 3, _height - 3);
        if (_registryCopyProblem is { } refusal)
            frame.Put(_height - 3, 0, TerminalText.Evidence(refusal), false, _width, FrameTone.Warning);
        else if (!RegistryValueCopyCurrent(draft))
            frame.Put(_height - 3, 0, "SOURCE or TARGET changed; cancel and review again.", false, tone: FrameTone.Warning);
        else
            frame.Put(_height - 3, 0, FitKeys(_width,
                "Y submits this copy; the job rechecks bytes and TARGET absence.",
                "Y submits; the job rechecks bytes and TARGET absence."), false, tone: FrameTone.Success);
        frame.Put(_height - 2, 0, "Up/Down PgUp/PgDn scroll; approval is a separate keypress.", false, tone: FrameTone.Muted);
        frame.Put(_height - 1, 0, "Y Copy value to TARGET   Esc Cancel", false, tone: FrameTone.Accent);
    }

    /// <summary>
    /// Same staleness rules as the value-copy check, but for one pane: the focused entry must still
    /// be a Registry key of the same name, and `Has(EntryFlags.Locked | EntryFlags.Link)` must be
    /// false.
    /// </summary>
    private bool RegistryKeyDeleteCurrent(RegistryKeyDeleteDraft draft)
    {
        return !_disposed && !_exitWhenIdle && !_foregroundLost &&
            RegistryHkcuWritable(draft.Parent) &&
            ReferenceEquals(Active, draft.Listing) &&
            Active.Location == draft.Parent &&
            Active.Generation == draft.Generation &&
            Active.State == ListingState.Ready && !Active.IsRefreshing && Active.Issues.Count == 0 &&
            Active.MarkedCount == 0 &&
            Active.FocusedStoreIndex == draft.FocusedStore &&
            Active.TryGetFocused(out var focused) &&
            focused.Kind == EntryKind.RegistryKey && focused.Name == draft.Name &&
            !focused.Has(EntryFlags.Locked | EntryFlags.Link);
    }

    private void OpenRegistryDeleteKey()
    {
        if (!RegistryHkcuWritable(Active.Location))
        {
            _status = "Registry key deletion is available under HKCU only.";
            return;
        }
        if (Active.State != ListingState.Ready || Active.IsRefreshing || Active.Issues.Count != 0)
        {
            _status = "Wait for a complete Registry listing before reviewing deletion; R reads it again.";
            return;
        }
        if (Active.MarkedCount != 0 || !Active.TryGetFocused(out var focused) ||
            focused.Kind != EntryKind.RegistryKey || focused.Has(EntryFlags.Locked | EntryFlags.Link))
        {
            _status = "Clear marks and focus exactly one ordinary HKCU key before pressing F8.";
            return;
        }
        CloseRegistryDeleteKey();
        var draft = _registryDeleteKey = new RegistryKeyDeleteDraft(Active, Active.Location!,
            Active.Generation, Active.FocusedStoreIndex, focused.Name);
        // Empties the typed-confirmation field with the arguments 16, 0, 0; CloseRegistryDeleteKey
        // resets it with 4096.
        _field.Set("", 16, 0, 0);
        _detailOffset = 0;
        _registryDeleteKeyBusy = true;
        _page = Page.RegistryDeleteKeyReview;
        int generation = ++_registryDeleteKeyGeneration;
        var stop = _registryDeleteKeyStop = new CancellationTokenSource();
        _ = CaptureRegistryDeleteKeyAsync(draft, generation, stop);
    }

    private async Task CaptureRegistryDeleteKeyAsync(RegistryKeyDeleteDraft draft,
        int generation, CancellationTokenSource stop)
    {
        RegistryKeyDeleteEvidence? captured = null;
        string? problem = null;
        try
        {
            captured = await _io.RunOwned("registry:" + draft.Parent.Session, IoPriority.User, ct =>
            {
                ct.ThrowIfCancellationRequested();
                // Scans the child key at parent path + "\\" + name, passing the token so a
                // cancelled review stops the walk.
                var key = RegistryTree.Scan(draft.Parent.WithPath(draft.Parent.Path + "\\" + draft.Name), ct);
                // An empty scan, or one whose first key is a link, is refused before any evidence
                // is produced.
                if (key.Keys.Count == 0 || key.Keys[0].IsLink)
                    throw new NotSupportedException("Registry links cannot be deleted as ordinary keys here.");
                // The subtree digest becomes the change's TreeDigest at submit time; the counts
                // are kept in the evidence with it.
                return new RegistryKeyDeleteEvidence(RegistryTree.Digest(key), key.KeyCount, key.ValueCount, key.DataBytes, key.LinkCount);
            }, stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            problem = ex.Message;
        }
        var result = captured;
        if (!_owner.TryPost(() =>
        {
            if (_disposed || !IsLive(Page.RegistryDeleteKeyReview) || generation != _registryDeleteKeyGeneration ||
                !ReferenceEquals(_registryDeleteKey, draft))
            {
                stop.Dispose();
                return;
            }
            _registryDeleteKeyEvidence = result;
            // Unlike the value copy, no extra probe runs here; a missing result without an error
            // becomes the generic refusal.
            _registryDeleteKeyProblem = problem ?? (result == null ? "The subtree could not be captured." : null);
            _registryDeleteKeyBusy = false;
            if (ReferenceEquals(_registryDeleteKeyStop, stop)) _registryDeleteKeyStop = null;
            stop.Dispose();
            Changed?.Invoke();
        }, stop.Dispose)) stop.Dispose();
    }

    /// <summary>
    /// Escape must match as an unmodified chord. Unmodified navigation keys scroll by `_height - 8`
    /// per page, and Enter submits. All other keys reach the confirmation editor only once evidence
    /// is captured and the page is not busy.
    /// </summary>
    private void RegistryDeleteKeyKey(KeyChord key, string? text)
    {
        if (key == new KeyChord("Escape")) { CloseRegistryDeleteKey(); return; }
        if (key.Mods == KeyMods.None)
        {
            int page = Math.Max(1, _height - 8);
            switch (key.Key)
            {
                case "Up": _detailOffset = Math.Max(0, _detailOffset - 1); return;
                case "Down": _detailOffset++; return;
                case "PageUp": _detailOffset = Math.Max(0, _detailOffset - page); return;
                case "PageDown": _detailOffset += page; return;
                case "Home": _detailOffset = 0; return;
                case "End": _detailOffset = int.MaxValue; return;
                case "Enter": SubmitRegistryDeleteKey(); return;
            }
        }
        if (_registryDeleteKeyBusy || _registryDeleteKeyEvidence == null) return;
        // A successful edit clears a stale refusal so the message does not linger over new input.
        if (Edit(key, text)) _registryDeleteKeyProblem = null;
    }

    /// <summary>
    /// Checks CanAccept, then everything else under the `_admission` lock: a captured draft, a
    /// still-current listing, and the typed confirmation word.
    /// </summary>
    private void SubmitRegistryDeleteKey()
    {
        if (!CanAccept) { _sizeBlockedApproval = true; return; }
        lock (_admission)
        {
            var draft = _registryDeleteKey;
            var evidence = _registryDeleteKeyEvidence;
            if (draft == null || evidence == null || _registryDeleteKeyBusy) return;
            if (!RegistryKeyDeleteCurrent(draft))
            {
                _registryDeleteKeyProblem = "The Registry listing or focus changed. Esc, read it again and review anew.";
                return;
            }
            // The field must spell PermanentConfirmation; otherwise the refusal names that word
            // and the permanent effect.
            if (!Typed(FieldText, PermanentConfirmation))
            {
                _registryDeleteKeyProblem = TypeWordRefusal(PermanentConfirmation, "remove this whole subtree permanently");
                return;
            }
            // The job receives the scanned digest as TreeDigest along with the parent and name; no
            // value snapshot is passed.
            var change = new RegistryChange(RegistryAction.DeleteKey, draft.Parent, draft.Name, null, null,
                TreeDigest: evidence.Digest);
            try
            {
                var job = _jobs.Submit(new JobRequest
                {
                    Kind = JobKind.Registry,
                    Registry = change,
                    Destination = draft.Parent,
                    Description = RegistryChangeRunner.Describe(change)
                });
                CloseRegistryDeleteKey();
                _status = $"{job.ShortId} Registry subtree deletion accepted; F12 shows its journaled outcome.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            {
                _registryDeleteKeyProblem = "Registry deletion was not admitted: " + ex.Message;
            }
        }
    }

    private void CloseRegistryDeleteKey()
    {
        _registryDeleteKeyGeneration++;
        CancelWork(_registryDeleteKeyStop);
        _registryDeleteKeyStop = null;
        _registryDeleteKey = null;
        _registryDeleteKeyEvidence = null;
        _registryDeleteKeyProblem = null;
        _registryDeleteKeyBusy = false;
        ClosePage(Page.RegistryDeleteKeyReview, Page.Panels);
        // The field is reset with 4096 on close, after the page is closed, replacing the 16 set
        // when the review opened.
        _field.Set("", 4096, 0, 0);
    }
}
