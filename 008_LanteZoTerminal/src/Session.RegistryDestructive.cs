/*
 * Runs the terminal's review-and-confirm flow for permanently deleting one HKCU Registry value,
 * and draws the review screen for deleting a whole key subtree. OpenRegistryDeleteValue checks the
 * active listing, records a draft of the focused value, switches to the review page and starts a
 * background capture. The capture reads the value's exact type and bytes and posts them back to
 * the owner thread, where a generation counter and the draft's identity discard stale results.
 * Keys scroll the details or edit the confirmation word, and Enter submits a DeleteValue job under
 * the admission lock. CloseRegistryDeleteValue cancels outstanding work and clears every piece of
 * shared review state.
 */
namespace LanteZo.Terminal;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Platform.Windows;

/// <summary>Registry deletion stays on the shared journal and Ctrl+Z rules; the terminal contributes only a keyboard surface.</summary>
internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Draws from _registryDeleteKey and its evidence, and draws nothing when no target is set; the
    /// last four rows hold the field, status, hint and key line in that order.
    /// </summary>
    private void DrawRegistryDeleteKey(TerminalFrame frame)
    {
        var target = _registryDeleteKey;
        if (target is null) return;
        frame.Put(0, 0, "=^.^=  REGISTRY / DELETE KEY SUBTREE", true, null, FrameTone.Warning, null);
        frame.Put(1, 0, "VIEW  " + TerminalText.Evidence(WindowsRegistryProvider.ViewLabel(target.Parent.Session)), false, null, FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        List<(string Text, FrameTone Tone)> rows =
        [
            ("PARENT key  " + TerminalText.PathEvidence(target.Parent.Path), FrameTone.Target),
            ("TARGET key  " + TerminalText.PathEvidence(target.Parent.Path + "\\" + target.Name), FrameTone.Warning),
        ];
        var evidence = _registryDeleteKeyEvidence;
        // The scope summary appears only once complete evidence exists; until then the busy flag
        // chooses between the scanning text and the unavailable text.
        if (evidence is not null)
        {
            rows.Add(($"TREE scope  {Many(evidence.Keys, "key")}  ·  {Many(evidence.Values, "value")}  ·  {Many(evidence.Bytes, "byte")}", FrameTone.Default));
            rows.Add(("LINKS  " + UiCount(evidence.Links) + " nested Registry links; targets are never followed.", FrameTone.Muted));
            rows.Add(("SHA-256 subtree  " + evidence.Digest, FrameTone.Default));
        }
        else
        {
            rows.Add((_registryDeleteKeyBusy
                ? "Scanning the bounded subtree and its exact values…"
                : "No complete subtree fingerprint is available.", FrameTone.Muted));
        }
        rows.Add(("", FrameTone.Default));
        rows.Add(("SCOPE  This key, all child keys and values are permanently removed.", FrameTone.Warning));
        rows.Add(("CONFLICT  A changed subtree refuses before deletion starts.", FrameTone.Warning));
        rows.Add(("PARTIAL  A later refusal may leave part of the tree; inspect Operations.", FrameTone.Warning));
        rows.Add(("OUTCOME  Job journal records each step. No Undo for a deleted subtree.", FrameTone.Warning));
        DrawDetails(frame, rows, 3, _height - 5);
        // The confirmation field appears only when scanning has finished and evidence exists, so
        // the word can never be typed against a partly captured scope.
        if (!_registryDeleteKeyBusy && evidence is not null) PutField(frame, _height - 4, TypeWordLabel(PermanentConfirmation), FrameTone.Target, null);
        else frame.Put(_height - 4, 0, "Review unavailable until the whole scope is captured.", false, null, FrameTone.Muted);
        // The status row shows a recorded problem first, then staleness of the target, and only
        // then the typing rule.
        var problem = _registryDeleteKeyProblem;
        if (problem is not null) frame.Put(_height - 3, 0, TerminalText.Evidence(problem), false, _width, FrameTone.Warning);
        else if (!RegistryKeyDeleteCurrent(target)) frame.Put(_height - 3, 0, "Listing or focus changed; cancel and review again.", false, null, FrameTone.Warning);
        else frame.Put(_height - 3, 0, TypeWordRule(PermanentConfirmation), false, _width, FrameTone.Muted);
        frame.Put(_height - 2, 0, "Up/Down PgUp/PgDn scroll the exact scope; it has no Undo.", false, null, FrameTone.Muted);
        frame.Put(_height - 1, 0, "Type delete, then Enter   Esc Keep subtree", false, null, FrameTone.Accent);
    }

    /// <summary>
    /// True only when the session is live, the parent is writable HKCU, and the active listing is
    /// the same object, location and generation as when the draft opened. The listing must also be
    /// ready, not refreshing, free of issues and unmarked, with focus still at the same store index
    /// on a RegistryValue of the same name; any mismatch means the snapshot may not describe what
    /// is on screen.
    /// </summary>
    private bool RegistryValueDeleteCurrent(RegistryValueDeleteDraft draft) =>
        !_disposed && !_exitWhenIdle && !_foregroundLost && RegistryHkcuWritable(draft.Parent)
        && ReferenceEquals(Active, draft.Listing) && Active.Location == draft.Parent && Active.Generation == draft.Generation
        && Active.State is LanteZo.Core.Listing.ListingState.Ready && !Active.IsRefreshing && Active.Issues.Count == 0
        && Active.MarkedCount == 0 && Active.FocusedStoreIndex == draft.FocusedStore && Active.TryGetFocused(out var focused)
        && focused.Kind is LanteZo.Core.Resources.EntryKind.RegistryValue && focused.Name == draft.Name;

    /// <summary>
    /// Mirrors the checks in RegistryValueDeleteCurrent, so a draft only starts from a state that
    /// would pass it.
    /// </summary>
    private void OpenRegistryDeleteValue()
    {
        if (!RegistryHkcuWritable(Active.Location))
        {
            _status = "Registry value deletion is available under HKCU only.";
            return;
        }
        if (Active.State is not LanteZo.Core.Listing.ListingState.Ready || Active.IsRefreshing || Active.Issues.Count > 0)
        {
            _status = "Wait for a complete Registry listing before reviewing deletion; R reads it again.";
            return;
        }
        if (Active.MarkedCount > 0 || !Active.TryGetFocused(out var focused) || focused.Kind is not LanteZo.Core.Resources.EntryKind.RegistryValue)
        {
            _status = "Clear marks and focus exactly one HKCU value before pressing F8.";
            return;
        }
        // Closing first cancels any earlier capture and bumps the generation, so that capture's
        // late result is dropped.
        CloseRegistryDeleteValue();
        var draft = _registryDeleteValue = new RegistryValueDeleteDraft(Active, Active.Location, Active.Generation, Active.FocusedStoreIndex, focused.Name);
        _field.Set("", 16, 0, 0);
        _detailOffset = 0;
        // Busy is set before the capture starts, so the page shows the capturing text and typing
        // is ignored until a snapshot arrives.
        _registryDeleteBusy = true;
        _page = Page.RegistryDeleteValueReview;
        var generation = ++_registryDeleteGeneration;
        var cancellation = _registryDeleteStop = new CancellationTokenSource();
        // Not awaited; the outcome returns through the posted callback, and the method catches its
        // own failures.
        _ = CaptureRegistryDeleteValueAsync(draft, generation, cancellation);
    }

    /// <summary>
    /// Runs on the IO scheduler keyed per Registry session at interactive priority, opens the
    /// parent read-only and reads at most RegistryTerminalValueLimit bytes.
    /// </summary>
    private async Task CaptureRegistryDeleteValueAsync(RegistryValueDeleteDraft draft, int generation, CancellationTokenSource stop)
    {
        (RegistryValueSnapshot Snapshot, string Digest)? captured = default;
        string? problem = null;
        try
        {
            captured = await _io.RunOwned("registry:" + draft.Parent.Session, LanteZo.Core.Threading.IoPriority.Interactive, ct =>
            {
                ct.ThrowIfCancellationRequested();
                using var key = WindowsRegistryProvider.Open(draft.Parent, writable: false);
                var value = RegistryRaw.Read(key, draft.Name, RegistryTerminalValueLimit);
                // Data shorter than the reported Length means the read was cut at the limit. The
                // value is refused instead of snapshotting partial bytes, and the message shows
                // both counts.
                if (value.Data.Length != value.Length)
                    throw new IOException($"This value is {UiCount((long)value.Length)} bytes; the terminal review limit is {UiCount(RegistryTerminalValueLimit)} bytes.");
                ct.ThrowIfCancellationRequested();
                // The digest is the uppercase hex SHA-256 of the exact bytes shown on the review
                // page.
                return (new RegistryValueSnapshot(value.Type, value.Data),
                    Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(value.Data)));
            }, stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) { problem = exception.Message; }
        // Cancellation by this stop source leaves both result and problem null; any other
        // exception except OutOfMemoryException becomes the problem text.
        var result = captured;
        // If TryPost returns false, the source is disposed here; otherwise the callback disposes
        // it on both of its paths.
        if (!_owner.TryPost(() =>
        {
            // Drops the result if the session is disposed, the page is no longer live, the
            // generation moved on because the page was closed or reopened, or the draft was
            // replaced.
            if (_disposed || !IsLive(Page.RegistryDeleteValueReview) || generation != _registryDeleteGeneration || !ReferenceEquals(_registryDeleteValue, draft))
            {
                stop.Dispose();
                return;
            }
            _registryDeleteSnapshot = result?.Snapshot;
            _registryDeleteDigest = result?.Digest;
            // A null result without an exception message still records a generic problem, so
            // confirmation stays blocked.
            _registryDeleteProblem = problem ?? (result is null ? "The value could not be captured." : null);
            _registryDeleteBusy = false;
            // The field is cleared only if it still refers to this source, so a newer capture's
            // source is never lost.
            if (ReferenceEquals(_registryDeleteStop, stop)) _registryDeleteStop = null;
            stop.Dispose();
            Changed?.Invoke();
        }, stop.Dispose)) stop.Dispose();
    }

    /// <summary>
    /// Escape always closes. Unmodified navigation keys scroll and Enter submits; any other key
    /// edits the field only after a snapshot has arrived.
    /// </summary>
    private void RegistryDeleteValueKey(KeyChord key, string? text)
    {
        if (key == new KeyChord("Escape")) { CloseRegistryDeleteValue(); return; }
        if (key.Mods == KeyMods.None)
        {
            // The page step is the height minus eight, at least one; at a height of 24 that is 16
            // rows.
            var step = Math.Max(1, _height - 8);
            switch (key.Key)
            {
                case "Up": _detailOffset = Math.Max(0, _detailOffset - 1); return;
                case "Down": _detailOffset++; return;
                case "PageUp": _detailOffset = Math.Max(0, _detailOffset - step); return;
                case "PageDown": _detailOffset += step; return;
                case "Home": _detailOffset = 0; return;
                case "End": _detailOffset = int.MaxValue; return;
                case "Enter": SubmitRegistryDeleteValue(); return;
            }
        }
        if (_registryDeleteBusy || _registryDeleteSnapshot is null) return;
        // A successful edit clears the last refusal, so an old message does not linger over new
        // input.
        if (Edit(key, text)) _registryDeleteProblem = null;
    }

    /// <summary>
    /// When CanAccept is false, the method only sets _sizeBlockedApproval. Otherwise it rechecks
    /// everything under _admission: draft, snapshot, busy flag, currency and the typed word.
    /// </summary>
    private void SubmitRegistryDeleteValue()
    {
        if (!CanAccept) { _sizeBlockedApproval = true; return; }
        lock (_admission)
        {
            if (_registryDeleteValue is not { } draft || _registryDeleteSnapshot is not { } snapshot || _registryDeleteBusy) return;
            if (!RegistryValueDeleteCurrent(draft))
            {
                _registryDeleteProblem = "The Registry listing or focus changed. Esc, read it again and review anew.";
                return;
            }
            if (!Typed(FieldText, PermanentConfirmation)) { _registryDeleteProblem = TypeWordRefusal(PermanentConfirmation, "remove this exact value permanently"); return; }
            // The captured snapshot is the expected previous state and the desired state is null,
            // meaning absent.
            var change = new RegistryChange(RegistryAction.DeleteValue, draft.Parent, draft.Name, snapshot, null);
            try
            {
                // On admission the page closes and the status shows the job's short id; the listed
                // exception types keep the page open with the message, and any other exception
                // propagates.
                var job = _jobs.Submit(new JobRequest { Kind = JobKind.Registry, Registry = change, Destination = draft.Parent, Description = RegistryChangeRunner.Describe(change) });
                CloseRegistryDeleteValue();
                _status = $"{job.ShortId} Registry value deletion accepted; F12 shows its journaled outcome.";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            {
                _registryDeleteProblem = "Registry deletion was not admitted: " + exception.Message;
            }
        }
    }

    /// <summary>
    /// The generation is incremented first, so any capture result already queued is rejected when
    /// it runs; the page then returns to Panels.
    /// </summary>
    private void CloseRegistryDeleteValue()
    {
        _registryDeleteGeneration++;
        CancelWork(_registryDeleteStop);
        _registryDeleteStop = null;
        _registryDeleteValue = null;
        _registryDeleteSnapshot = null;
        _registryDeleteDigest = null;
        _registryDeleteProblem = null;
        _registryDeleteBusy = false;
        ClosePage(Page.RegistryDeleteValueReview, Page.Panels);
        _field.Set("", 4096, 0, 0);
    }

    /// <summary>
    /// Draws nothing without a draft; an empty value name is shown as "(Default)".
    /// </summary>
    private void DrawRegistryDeleteValue(TerminalFrame frame)
    {
        var target = _registryDeleteValue;
        if (target is null) return;
        frame.Put(0, 0, "=^.^=  REGISTRY / DELETE VALUE", true, null, FrameTone.Warning, null);
        frame.Put(1, 0, "VIEW  " + TerminalText.Evidence(WindowsRegistryProvider.ViewLabel(target.Parent.Session)), false, null, FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        var name = target.Name.Length == 0 ? "(Default)" : target.Name;
        List<(string Text, FrameTone Tone)> rows =
        [
            ("PARENT key  " + TerminalText.PathEvidence(target.Parent.Path), FrameTone.Target),
            ("VALUE name  " + TerminalText.NameEvidence(name, false, false), FrameTone.Target),
            ("TARGET value  " + TerminalText.PathEvidence(target.Parent.Path, '\\', name), FrameTone.Target),
        ];
        if (_registryDeleteSnapshot is { } snapshot)
        {
            // Builds a RegistryValueData with empty data and the snapshot's length only to obtain
            // the type's display name.
            rows.Add(("VALUE type  " + new RegistryValueData(snapshot.Type, [], snapshot.Data.Length).TypeName, FrameTone.Default));
            rows.Add(("EXACT bytes  " + UiCount(snapshot.Data.Length) + "  ·  SHA-256 " + _registryDeleteDigest, FrameTone.Default));
        }
        else rows.Add((_registryDeleteBusy ? "Capturing the current type and exact bytes…" : "No complete value snapshot is available.", FrameTone.Muted));
        rows.Add(("", FrameTone.Default));
        rows.Add(("SCOPE  One HKCU value only; no key or other value is removed.", FrameTone.Default));
        rows.Add(("CONFLICT  A changed or missing value refuses at execution.", FrameTone.Warning));
        rows.Add(("OUTCOME  Permanent deletion, job journal, guarded Undo while absent.", FrameTone.Warning));
        DrawDetails(frame, rows, 3, _height - 5);
        // As with subtree deletion, the confirmation field appears only after the exact bytes are
        // captured.
        if (!_registryDeleteBusy && _registryDeleteSnapshot is not null) PutField(frame, _height - 4, TypeWordLabel(PermanentConfirmation), FrameTone.Target);
        else frame.Put(_height - 4, 0, "Review unavailable until the exact bytes are captured.", false, null, FrameTone.Muted);
        var problem = _registryDeleteProblem;
        if (problem is not null) frame.Put(_height - 3, 0, TerminalText.Evidence(problem), false, _width, FrameTone.Warning);
        else if (!RegistryValueDeleteCurrent(target)) frame.Put(_height - 3, 0, "Listing or focus changed; cancel and review again.", false, null, FrameTone.Warning);
        else frame.Put(_height - 3, 0, TypeWordRule(PermanentConfirmation), false, _width, FrameTone.Muted);
        frame.Put(_height - 2, 0, "Up/Down PgUp/PgDn scroll; the journal keeps the outcome.", false, null, FrameTone.Muted);
        frame.Put(_height - 1, 0, "Type delete, then Enter   Esc Keep value", false, null, FrameTone.Accent);
    }
}
