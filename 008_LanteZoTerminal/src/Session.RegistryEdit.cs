/*
 * Edits the data of one HKCU Registry value across two pages. OpenRegistryEditValue checks the
 * listing, stores a draft and starts a background capture that reads the exact bytes, formats them
 * as text or hex, and posts snapshot, digest and text back, guarded by generation and draft
 * identity. On the data page, Enter parses the field back into bytes of the original type, rejects
 * lossy or unchanged results and moves to review. On review, Y submits an EditValue job with both
 * old and new snapshots under the admission lock, and Escape returns to editing without discarding
 * the desired bytes.
 */
namespace LanteZo.Terminal;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Platform.Windows;

/// <summary>Registry data edits stay exact, typed, reviewed and reversible for the full Ctrl+Z retention.</summary>
internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// The same currency test as for deletion; it guards both Enter on the data page and Y on the
    /// review page.
    /// </summary>
    private bool RegistryValueEditCurrent(RegistryValueEditDraft draft) =>
        !_disposed && !_exitWhenIdle && !_foregroundLost && RegistryHkcuWritable(draft.Parent)
        && ReferenceEquals(Active, draft.Listing) && Active.Location == draft.Parent && Active.Generation == draft.Generation
        && Active.State is LanteZo.Core.Listing.ListingState.Ready && !Active.IsRefreshing && Active.Issues.Count == 0
        && Active.MarkedCount == 0 && Active.FocusedStoreIndex == draft.FocusedStore && Active.TryGetFocused(out var focused)
        && focused.Kind is LanteZo.Core.Resources.EntryKind.RegistryValue && focused.Name == draft.Name;

    private void OpenRegistryEditValue()
    {
        if (!RegistryHkcuWritable(Active.Location))
        {
            _status = "Registry value editing is available under HKCU only.";
            return;
        }
        if (Active.State is not LanteZo.Core.Listing.ListingState.Ready || Active.IsRefreshing || Active.Issues.Count > 0)
        {
            _status = "Wait for a complete Registry listing before editing; R reads it again.";
            return;
        }
        if (Active.MarkedCount > 0 || !Active.TryGetFocused(out var focused) || focused.Kind is not LanteZo.Core.Resources.EntryKind.RegistryValue)
        {
            _status = "Clear marks and focus exactly one HKCU value before pressing F4.";
            return;
        }
        // Closing first cancels any earlier capture and bumps the generation, so its late result
        // is ignored.
        CloseRegistryEditValue();
        var draft = _registryEditValue = new RegistryValueEditDraft(Active, Active.Location, Active.Generation, Active.FocusedStoreIndex, focused.Name);
        _field.Set("", 1024, 0, 0);
        _registryEditBusy = true;
        _page = Page.RegistryEditValueData;
        var generation = ++_registryEditGeneration;
        var cancellation = _registryEditStop = new CancellationTokenSource();
        _ = CaptureRegistryEditValueAsync(draft, generation, cancellation);
    }

    private async Task CaptureRegistryEditValueAsync(RegistryValueEditDraft draft, int generation, CancellationTokenSource stop)
    {
        (RegistryValueSnapshot Snapshot, string Digest, string Editable, bool Raw)? captured = default;
        string? problem = null;
        try
        {
            captured = await _io.RunOwned("registry:" + draft.Parent.Session, LanteZo.Core.Threading.IoPriority.Interactive, ct =>
            {
                ct.ThrowIfCancellationRequested();
                using var key = WindowsRegistryProvider.Open(draft.Parent, writable: false);
                // Values longer than 4,096 bytes are refused rather than edited from a truncated
                // read.
                const int textLimit = 4096;
                var value = RegistryRaw.Read(key, draft.Name, textLimit);
                if (value.Data.Length != value.Length)
                    throw new IOException($"This value is {UiCount((long)value.Length)} bytes; the terminal edit limit is {UiCount((long)textLimit)} bytes.");
                var editable = RegistryValueCodec.Format(value, out var raw);
                // Falls back to hex for type 7, for text containing any control character, or for
                // text over 1,024 characters. Hex doubles the length, so any fallback value over
                // 512 bytes is refused next; a 600-byte value becomes 1,200 hex characters.
                if (value.Type is 7 || editable.Any(char.IsControl) || editable.Length > 1024)
                {
                    raw = true; // Spans and NUL-split values remain exact, but may not be rewritten as a lossy string.
                    editable = Convert.ToHexString(value.Data);
                }
                if (editable.Length > 1024)
                    throw new IOException("This value needs more than 1,024 editable characters; it stays unchanged.");
                ct.ThrowIfCancellationRequested();
                return (new RegistryValueSnapshot(value.Type, value.Data),
                    Convert.ToHexString(SHA256.HashData(value.Data)), editable, raw);
            }, stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) { problem = exception.Message; }
        var result = captured;
        if (!_owner.TryPost(() =>
        {
            if (_disposed || !IsLive(Page.RegistryEditValueData) || generation != _registryEditGeneration || !ReferenceEquals(_registryEditValue, draft))
            {
                stop.Dispose();
                return;
            }
            // Stores the previous snapshot, old digest, original text and raw flag, and fills the
            // field with the editable text when a result exists.
            _registryEditPrevious = result?.Snapshot;
            _registryEditOldDigest = result?.Digest;
            _registryEditOldInput = result?.Editable;
            _registryEditRaw = result?.Raw == true;
            if (result is { } value) _field.Set(value.Editable, 1024, 0, 0);
            _registryEditProblem = problem ?? (result is null ? "The value could not be captured." : null);
            _registryEditBusy = false;
            if (ReferenceEquals(_registryEditStop, stop)) _registryEditStop = null;
            stop.Dispose();
            Changed?.Invoke();
        }, stop.Dispose)) stop.Dispose();
    }

    private void RegistryEditValueDataKey(KeyChord key, string? text)
    {
        if (key == new KeyChord("Escape")) { CloseRegistryEditValue(); return; }
        // Only Escape works until a capture has succeeded.
        if (_registryEditBusy || _registryEditPrevious is not { } previous) return;
        if (key == new KeyChord("Enter"))
        {
            if (_registryEditValue is not { } draft) return;
            if (!RegistryValueEditCurrent(draft))
            {
                _registryEditProblem = "The Registry listing or focus changed. Esc, read it again and review anew.";
                return;
            }
            // Parses the field against the original type, with the raw flag deciding whether hex
            // or text form is expected; a failure shows the parser's reason.
            if (!RegistryValueCodec.TryParse(previous.Type, FieldText, _registryEditRaw, out var data, out var reason))
            {
                _registryEditProblem = reason;
                return;
            }
            // Accepted text must round-trip exactly. Invalid UTF-16 cannot be stored in REG_SZ/REG_EXPAND_SZ.
            if (!_registryEditRaw && (previous.Type is 1 or 2)
                && Encoding.Unicode.GetString(data.AsSpan(0, data.Length - sizeof(char))) != FieldText)
            {
                // Reached when decoding all but the trailing two-byte terminator does not
                // reproduce the field. "abc" gives eight bytes whose first six decode back to
                // "abc", while an unpaired surrogate decodes to a replacement character and
                // differs.
                _registryEditProblem = "Text contains an invalid Unicode character and cannot be stored exactly.";
                return;
            }
            // The type is fixed, so comparing bytes alone detects a no-op edit.
            if (previous.Data.AsSpan().SequenceEqual(data)) { _registryEditProblem = "The type and bytes are unchanged. Edit the data or press Esc."; return; }
            // The desired snapshot and its digest are stored before switching pages, because the
            // review page and submission read them.
            _registryEditDesired = new RegistryValueSnapshot(previous.Type, data);
            _registryEditNewDigest = Convert.ToHexString(SHA256.HashData(data));
            _registryEditProblem = null;
            _detailOffset = 0;
            _page = Page.RegistryEditValueReview;
            return;
        }
        if (Edit(key, text)) _registryEditProblem = null;
    }

    private void RegistryEditValueReviewKey(KeyChord key)
    {
        // Modified chords are ignored. Escape returns to editing and keeps the desired bytes, and
        // the page step is the height minus seven.
        if (key.Mods != KeyMods.None) return;
        if (key.Key == "Escape") { _registryEditProblem = null; _page = Page.RegistryEditValueData; return; }
        var step = Math.Max(1, _height - 7);
        switch (key.Key)
        {
            case "Up": _detailOffset = Math.Max(0, _detailOffset - 1); return;
            case "Down": _detailOffset++; return;
            case "PageUp": _detailOffset = Math.Max(0, _detailOffset - step); return;
            case "PageDown": _detailOffset += step; return;
            case "Home": _detailOffset = 0; return;
            case "End": _detailOffset = int.MaxValue; return;
        }
        // Only an unmodified Y submits, and only when CanAccept is true; here a blocked accept
        // sets no flag.
        if (key.Key != "Y" || !CanAccept) return;
        lock (_admission)
        {
            if (_registryEditValue is not { } draft || _registryEditPrevious is not { } previous || _registryEditDesired is not { } desired) return;
            if (!RegistryValueEditCurrent(draft))
            {
                _registryEditProblem = "The Registry listing or focus changed. Esc, read it again and review anew.";
                return;
            }
            // The change carries both the captured previous snapshot and the desired snapshot.
            var change = new RegistryChange(RegistryAction.EditValue, draft.Parent, draft.Name, previous, desired);
            try
            {
                // On admission the pages close and the status shows the job's short id; the listed
                // exception types keep the review open with the message, and any other exception
                // propagates.
                var job = _jobs.Submit(new JobRequest { Kind = JobKind.Registry, Registry = change, Destination = draft.Parent, Description = RegistryChangeRunner.Describe(change) });
                CloseRegistryEditValue();
                _status = $"{job.ShortId} Registry value edit accepted; F12 shows its journaled outcome.";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            {
                _registryEditProblem = "Registry edit was not admitted: " + exception.Message;
            }
        }
    }
}
