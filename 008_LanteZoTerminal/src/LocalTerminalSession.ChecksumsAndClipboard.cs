/*
 * Draws the checksum page, starts manifest verification, keeps the internal file clipboard and
 * drives the compare form. The checksum view copies each file's results and problem under a lock
 * into one snapshot, then works out wrapped row positions so scrolling, the picked hash and the
 * drawn rows agree. The clipboard takes a selection either directly or on a background task. A
 * generation counter and a cancellation source ensure that only the newest capture replaces the
 * clipboard. A succeeded move of exactly the captured roots clears it. The compare form opens only
 * after both panel paths pass the path policy, and then cycles focus over four option toggles.
 */
using System.Buffers.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using LanteZo.Core.Commands;
using LanteZo.Core.Content;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;
using CommandChord = LanteZo.Core.Commands.KeyChord;
using CommandMods = LanteZo.Core.Commands.KeyMods;

namespace LanteZo.Terminal;

/// <summary>
/// Owns the console GUI and file-management state of one terminal run. Terminal.Gui provides only
/// rendering/input primitives here; listing models and the job manager remain the behavior source.
/// </summary>
internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Lays out rows from the top: a header on row 0, progress or a summary on row 1, and the
    /// scrolling hash list from row 3. It reserves the last four rows for the skipped note, the
    /// hint, the expected-value field and the key line.
    /// </summary>
    private void DrawChecksums(TerminalFrame frame)
    {
        LocalTerminalSession.HashRun? hashes = _hashes;
        if (hashes is null) return;
        string kindNames = string.Join(", ", hashes.Kinds.Select(Checksums.Name));
        frame.Put(0, 0, "=^.^=  CHECKSUMS  " + Many(hashes.Files.Count, "file") + "  " + kindNames, emphasis: true, tone: FrameTone.Highlight);
        // Take one lock-consistent snapshot; every length below reads from it, never from the live
        // hash set, so the row count and the drawn rows cannot disagree.
        (IReadOnlyDictionary<ChecksumKind, string>? Results, string? Problem)[] states = new (IReadOnlyDictionary<ChecksumKind, string>?, string?)[hashes.Files.Count];
        lock (hashes)
        {
            for (int state = 0; state < states.Length; state++)
                states[state] = new(hashes.Files[state].Hashes, hashes.Files[state].Problem);
        }
        // Here "matches" counts files that have results, not files that agree with the expected
        // value. "errors" counts files that have a problem.
        int matches = 0, errors = 0;
        foreach ((IReadOnlyDictionary<ChecksumKind, string>? results, string? problem) in states)
        {
            if (results is not null) matches++;
            if (problem is not null) errors++;
        }
        if (!hashes.Finished)
        {
            // Clamps the current index so the page never indexes outside the file list; with 5
            // files and Current 7 it shows file 4.
            HashFile current = hashes.Files[Math.Clamp(Volatile.Read(ref hashes.Current), 0, hashes.Files.Count - 1)];
            long read = Interlocked.Read(ref hashes.CurrentBytes);
            // With 512 of 2048 bytes read this gives " 25%". A zero size omits the percentage and
            // avoids dividing by zero.
            string percent = current.Size > 0 ? $" {100L * read / current.Size,3}%" : "";
            // Files already finished plus one gives the 1-based position of the file being hashed
            // now.
            frame.Put(1, 0, $"Hashing {UiCount(matches + errors + 1)}/{UiCount(hashes.Files.Count)}{percent}  {TerminalText.Evidence(current.Display)}", tone: FrameTone.Muted);
        }
        else
            frame.Put(1, 0, !hashes.Stop.IsCancellationRequested ? "Done: " + UiCount(matches) + " hashed" + (errors > 0 ? ", " + UiCount(errors) + " failed" : "") : $"Stopped: {UiCount(matches)} hashed, {UiCount(errors)} failed", tone: errors > 0 ? FrameTone.Danger : FrameTone.Success);
        (ChecksumKind Kind, string Hex)? expectation = Checksums.ParseExpected(_hashField.Text);
        // This is the hex width per row after the label, kept at 16 or more so narrow terminals
        // still wrap instead of collapsing.
        int room = Math.Max(16, _width - HashLabelWidth);
        // starts holds each file's first row in the virtual list. pickStarts holds the global pick
        // number of its first hash; only files with results add picks.
        int[] starts = new int[states.Length], pickStarts = new int[states.Length];
        int rows = 0, picks = 0;
        for (int state = 0; state < states.Length; state++)
        {
            starts[state] = rows;
            pickStarts[state] = picks;
            // Each file takes a header row plus one status row, or ceil(length/room) rows per
            // kind. With room 60, a 128-digit SHA-512 takes 3 rows and a 64-digit SHA-256 takes 2
            // rows.
            rows += 1 + (states[state].Results is null ? 1 : hashes.Kinds.Sum(kind => states[state].Results![kind].Length <= room ? 1 : (states[state].Results![kind].Length + room - 1) / room));
            if (states[state].Results is not null) picks += hashes.Kinds.Length;
        }
        const int first = 3;
        int visible = Math.Max(1, _height - 7);
        // Clamping keeps Pick valid when picks shrink; with no picks it becomes 0.
        hashes.Pick = Math.Clamp(hashes.Pick, 0, Math.Max(0, picks - 1));
        int pickTop = -1, pickBottom = -1, pickFile = -1;
        // Finds the first file with results whose pick range reaches past Pick. pickTop starts
        // below that file's header and adds the wrapped rows of the kinds picked before it.
        for (int state = 0; state < states.Length && picks > 0; state++)
        {
            if (states[state].Results is null || hashes.Pick >= pickStarts[state] + hashes.Kinds.Length) continue;
            pickFile = state;
            pickTop = starts[state] + 1;
            for (int before = 0; before < hashes.Pick - pickStarts[state]; before++)
                pickTop += states[state].Results![hashes.Kinds[before]].Length <= room ? 1 : (states[state].Results![hashes.Kinds[before]].Length + room - 1) / room;
            pickBottom = pickTop + (states[state].Results![hashes.Kinds[hashes.Pick - pickStarts[state]]].Length <= room ? 1 : (states[state].Results![hashes.Kinds[hashes.Pick - pickStarts[state]]].Length + room - 1) / room) - 1;
            break;
        }
        if (hashes.FollowPick && pickTop >= 0)
        {
            // When a file's first hash is picked, its header row is revealed too, so scrolling up
            // shows which file it belongs to.
            int revealed = hashes.Pick == pickStarts[pickFile] ? pickTop - 1 : pickTop;
            if (revealed < hashes.Offset) hashes.Offset = revealed;
            else if (pickBottom >= hashes.Offset + visible) hashes.Offset = pickBottom - visible + 1;
        }
        // Keeps the last page full; with 30 rows and 20 visible, Offset stays between 0 and 10.
        hashes.Offset = Math.Clamp(hashes.Offset, 0, Math.Max(0, rows - visible));
        int drawn = 0;
        // starts ascends strictly, because every file adds at least two rows. A miss returns the
        // complement of the next larger index, so minus one gives the file containing the top row.
        // For starts [0,4,9] and offset 6 this gives ~2 - 1 = 1.
        int file = Array.BinarySearch(starts, hashes.Offset);
        if (file < 0) file = ~file - 1;
        while (file >= 0 && file < states.Length && drawn < visible)
        {
            HashFile item = hashes.Files[file];
            // A Pick of -1 marks rows that cannot be selected, such as the header and status
            // lines.
            var lines = new List<(string Text, FrameTone Tone, bool Highlighted, int Pick)>
            {
                (TerminalText.Evidence(item.Display) + (item.Size >= 0 ? "  " + TerminalText.Bytes(item.Size) : ""), FrameTone.Target, true, -1)
            };
            if (states[file].Problem is not null)
                lines.Add(("  " + TerminalText.Evidence(states[file].Problem!), FrameTone.Warning, false, -1));
            else if (states[file].Results is null)
                lines.Add(("  waiting", FrameTone.Muted, false, -1));
            else
            {
                // One row group per computed kind, marked against the expected value.
                for (int kindIndex = 0; kindIndex < hashes.Kinds.Length; kindIndex++)
                {
                    ChecksumKind kind = hashes.Kinds[kindIndex];
                    string hash = states[file].Results![kind];
                    // MATCH or DIFF is shown only on the kind the expected value parsed as; every
                    // other kind gets a blank mark.
                    bool hashMatch = expectation is not null && expectation.Value.Kind == kind && expectation.Value.Hex == hash;
                    bool hashDiff = expectation is not null && expectation.Value.Kind == kind && expectation.Value.Hex != hash;
                    // "DIFF " is padded to the width of "MATCH", and continuation rows are
                    // indented by the mark length, so the hex columns line up.
                    string hashMark = $"{(hashMatch ? "MATCH" : (hashDiff ? "DIFF " : "     "))} {Checksums.Name(kind),-7} ";
                    for (int offset = 0; offset < hash.Length; offset += room)
                        lines.Add(((offset == 0 ? hashMark : new string(' ', hashMark.Length)) + hash.Substring(offset, Math.Min(room, hash.Length - offset)), hashMatch ? FrameTone.Success : (hashDiff ? FrameTone.Danger : FrameTone.Default), false, pickStarts[file] + kindIndex));
                }
            }
            // Only the first drawn file can start partway through. Later files begin at or below
            // Offset, so the maximum is 0.
            for (int line = Math.Max(0, hashes.Offset - starts[file]); line < lines.Count && drawn < visible; line++, drawn++)
            {
                (string text, FrameTone tone, bool highlighted, int pick) = lines[line];
                bool selected = picks > 0 && pick == hashes.Pick;
                // The cursor goes to the first row of the picked hash, not to its continuation
                // rows.
                if (selected && starts[file] + line == pickTop) frame.Focus = (0, first + drawn);
                // A selected row drops its match or diff tone so the selection highlight decides
                // its look.
                frame.Put(first + drawn, 0, text, selected, null, selected ? FrameTone.Default : tone, highlighted ? TerminalRole.Path : null);
            }
            file++;
        }
        if (hashes.Skipped is { } skipped)
            frame.Put(_height - 4, 0, skipped, tone: FrameTone.Muted);
        // Precedence is the session message, then a paste problem, then guidance derived from the
        // field text.
        string hint = _hashMessage ?? _hashPasteProblem ?? (_hashField.Text.Length == 0
            ? "Type or paste an expected value to compare."
            : expectation is null ? "Not a CRC-32, MD5, SHA-1, SHA-256, SHA-384 or SHA-512 value."
                : hashes.Kinds.Contains(expectation.Value.Kind) ? Checksums.Name(expectation.Value.Kind) + " expected." : Checksums.Name(expectation.Value.Kind) + " is not computed here; Tab computes every kind.");
        frame.Put(_height - 3, 0, hint, limit: _width, tone: _hashMessage is null && _hashPasteProblem is not null ? FrameTone.Danger : FrameTone.Muted);
        PutField(frame, _height - 2, "Expected > ", FrameTone.Target, _hashField);
        // FitKeys is given progressively shorter key hints for the current width. Pick hints
        // appear only when some file has results to pick.
        frame.Put(_height - 1, 0, picks > 0 ? FitKeys(_width, "Tab/Alt+A All kinds or SHA-256  Up/Down Pick  F5 Copy hash  Ctrl+U Clear  Esc Back", "Tab/Alt+A Hashes  Up/Down Pick  F5 Copy hash  Ctrl+U Clear  Esc Back", "Tab/Alt+A Hashes  Up/Down Pick  F5 Copy  Esc Back", "Tab Hashes  F5 Copy  Esc Back") : FitKeys(_width, "Tab/Alt+A All kinds or SHA-256  Up/Down Scroll  Ctrl+U Clear  Esc Back", "Tab/Alt+A Hashes  Up/Down Scroll  Ctrl+U Clear  Esc Back", "Tab/Alt+A Hashes  Up/Down Scroll  Esc Back"), tone: FrameTone.Highlight);
    }
    /// <summary>
    /// Needs a focused regular file that is not a link, in a file-system folder, with a manifest
    /// name. The joined path must pass the panel path policy before a job is submitted.
    /// </summary>
    private void VerifyFocusedManifest()
    {
        // An entry inside a container is not a file on disk; reading it as a checksum manifest
        // would read another file's bytes. Same container fence as every other file-bytes command.
        if (RefuseInArchive()) return;
        Location? location = Active.Location;
        if (!_exitWhenIdle && location?.IsFileSystem == true && Active.TryGetFocused(out EntryData entry) && entry.Kind == EntryKind.File && !entry.Has(EntryFlags.IsLink) && ChecksumManifests.IsManifestName(entry.Name))
        {
            string path = System.IO.Path.Join(location.Path, entry.Name);
            var item = new ItemRef(location, entry.Name, EntryKind.File, entry.Size, entry.Modified);
            string name = entry.Name;
            WhenPanelPathAllowed(path, () => SubmitManifestVerify(item, name));
        }
        else
            _status = "Focus a checksum file (SHA256SUMS, *.sha256, *.sha1, *.md5, *.sfv" + TerminalGlyphs.Ellipsis + ") to verify the files it lists.";
    }
    private void SubmitManifestVerify(ItemRef item, string name)
    {
        // The exit check is repeated here because this is what the path-policy callback invokes,
        // separately from the caller's check.
        if (_exitWhenIdle) { _status = "LanteZo is exiting when idle; nothing was verified."; return; }
        try
        {
            Job job = _jobs.Submit(new JobRequest
            {
                Kind = JobKind.Verify,
                Sources = new ItemRef[] { item },
                Description = "Verify the files listed in " + name
            });
            StatusEvidence(job.ShortId + " verifies " + TerminalText.NameEvidence(name) + " - F12 shows the result; D lists mismatches.");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            _status = "Verify unavailable: " + ex.Message;
        }
    }
    /// <summary>
    /// Hashing is stopped before the run is dropped, so no work continues on a run the page no
    /// longer shows.
    /// </summary>
    private void DisposeChecksums()
    {
        StopHashing();
        _hashes = null;
    }
    /// <summary>
    /// Records the job only during a move review that pastes a move-kind clipboard. The snapshot it
    /// remembers lets completion recognise exactly this capture.
    /// </summary>
    private void NoteClipboardMove(Job job)
    {
        if (!_clipboardReview || _transferKind != JobKind.Move || _clipboardKind != JobKind.Move || _clipboardRoots is null)
            return;
        _clipboardMoveJob = job;
        _clipboardMoveRoots = _clipboardRoots;
    }
    /// <summary>
    /// Any other job is ignored. The tracking fields are cleared before deciding, so each move job
    /// is handled once.
    /// </summary>
    private void ClipboardJobFinished(Job job)
    {
        if (!ReferenceEquals(job, _clipboardMoveJob)) return;
        SelectionSnapshot? moved = _clipboardMoveRoots;
        _clipboardMoveJob = null;
        _clipboardMoveRoots = null;
        // A move that did not succeed keeps the pending clipboard. Only a succeeded move of exactly
        // the pending capture frees its references (an unrelated success keeps the clipboard).
        if (job.State == JobState.Succeeded && moved is not null && ReferenceEquals(_clipboardRoots, moved))
            ClearClipboard();
    }

    /// <summary>
    /// kind records whether the captured items will later be pasted as a copy or a move.
    /// Containers, non-file-system locations and unfinished listings are refused.
    /// </summary>
    private void CaptureClipboard(JobKind kind)
    {
        if (ExitPending()) return;
        Location? location = Active.Location;
        if (location is null || !location.IsFileSystem || InArchive(Active))
        {
            _status = "The internal file clipboard currently accepts ordinary local items only.";
            return;
        }
        if (Active.State != ListingState.Loaded)
        {
            _status = "Wait for this folder to finish listing, then copy or cut its selection.";
            return;
        }
        ListingModel source = Active;
        // Every capture, even a synchronous one, invalidates an older background capture: otherwise a
        // slower large request could finish later and silently replace a newer small selection.
        int generation = ++_clipboardGeneration;
        CancelWork(_clipboardCaptureStop);
        // At most 64 marks are captured synchronously. A non-empty root set replaces the clipboard
        // at once; an empty one only sets a status.
        if (source.MarkedCount <= 64)
        {
            if (source.CaptureTransferRoots() is ({ Count: > 0 } roots, int visibleRoots))
            {
                ReplaceClipboard(roots, visibleRoots, source, location, kind);
                return;
            }
            _status = "Focus or mark a local item before copying or cutting.";
            return;
        }
        // Larger markings are captured off the UI thread so the key stays responsive.
        var cancellation = _clipboardCaptureStop = new CancellationTokenSource();
        _status = "Capturing " + UiCount(source.MarkedCount) + " marked items for the internal clipboard" + TerminalGlyphs.Ellipsis;
        // The result only replaces the clipboard after the UI confirms this request is still current.
        _ = ReceiveClipboardCaptureAsync(source.CaptureTransferRootsAsync(cancellation.Token), source, kind, generation, cancellation);
    }
    /// <summary>
    /// Awaits the capture off the UI thread, then posts the result back through _owner.
    /// Cancellation leaves the capture null with no failure message. Other errors except
    /// out-of-memory keep their message for the status line.
    /// </summary>
    private async Task ReceiveClipboardCaptureAsync(Task<ListingModel.TransferRootCapture?> pending, ListingModel source, JobKind kind, int generation, CancellationTokenSource stop)
    {
        ListingModel.TransferRootCapture? capture = null;
        string? failure = null;
        try { capture = await pending.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException) { failure = ex.Message; }
        // Both the second delegate and a false return from TryPost release the capture and the
        // token source, so they are released even when the posted action does not run.
        if (!_owner.TryPost(() =>
        {
            try
            {
                // The field is cleared only if it still holds this request's source, so a newer
                // request's source is not lost.
                if (ReferenceEquals(_clipboardCaptureStop, stop))
                    _clipboardCaptureStop = null;
                // A disposed session, a cancelled request or a newer generation discards the
                // result without a status change.
                if (_disposed || stop.IsCancellationRequested || generation != _clipboardGeneration) return;
                // Only a capture still current for a local folder replaces the clipboard.
                if (capture is null || !capture.IsCurrent || capture.Location?.IsFileSystem != true)
                {
                    StatusEvidence(failure is null ? "The selection changed while capturing. Select it again." : "Clipboard capture failed: " + TerminalText.Evidence(failure!));
                    Changed?.Invoke();
                    return;
                }
                // The roots are taken out of the capture before the finally block disposes it.
                ReplaceClipboard(capture.TakeRoots()!, capture.VisibleRoots, source, capture.Location, kind);
                Changed?.Invoke();
            }
            finally
            {
                capture?.Dispose();
                stop.Dispose();
            }
        }, () => { capture?.Dispose(); stop.Dispose(); }))
        {
            capture?.Dispose(); stop.Dispose();
        }
    }
    /// <summary>
    /// Releases the previous snapshot before holding the new one; the clipboard then owns roots
    /// until it is replaced or cleared.
    /// </summary>
    private void ReplaceClipboard(SelectionSnapshot roots, int visibleRoots, ListingModel source, Location location, JobKind kind)
    {
        _clipboardRoots?.Release();
        _clipboardRoots = roots;
        _clipboardSource = source;
        _clipboardLocation = location;
        _clipboardVisibleRoots = visibleRoots;
        _clipboardKind = kind;
        _status = $"Internal clipboard: {Many(roots.Count, "item")} to {(kind == JobKind.Move ? "move" : "copy")}. " +
            "In a local target folder, B (or Ctrl+V) starts a fresh paste review.";
    }
    private void ClearClipboard()
    {
        // Bumping the generation makes any in-flight capture discard its result even if
        // cancellation arrives too late.
        _clipboardGeneration++;
        CancelWork(_clipboardCaptureStop);
        _clipboardCaptureStop = null;
        _clipboardRoots?.Release();
        _clipboardRoots = null;
        _clipboardSource = null;
        _clipboardLocation = null;
    }

    private void OpenCompareForm() => OpenCompareForm(false);
    /// <summary>
    /// Runs in two passes. The first pass checks both panel paths against the policy. The nested
    /// callbacks then call back with pathsChecked set, which re-runs the archive, exit and
    /// local-folder checks before switching page.
    /// </summary>
    private void OpenCompareForm(bool pathsChecked)
    {
        // Never under a browsed container, and never over a path policy that refuses the panes.
        if (_panels.Any(InArchive))
        {
            _status = "Compare works on two local folders; leave the archive first.";
            return;
        }
        if (ExitPending()) return;
        if (_panels.Any(panel => panel.Location?.IsFileSystem != true))
        {
            _status = "Open two ordinary local folders to compare them.";
            return;
        }
        if (!pathsChecked)
        {
            // Both panel paths must pass the path policy; the next form pass re-checks both.
            string leftPath = _panels[0].Location!.Path;
            string rightPath = _panels[1].Location!.Path;
            WhenPanelPathAllowed(leftPath, () =>
                WhenPanelPathAllowed(rightPath, () => OpenCompareForm(true), "Open two ordinary local folders to compare them."),
                "Open two ordinary local folders to compare them.");
            return;
        }
        _page = LocalTerminalSession.Page.CompareForm;
    }
    /// <summary>
    /// Focus cycles over four fields. Adding 3 modulo 4 steps back without going negative, so field
    /// 0 moves to 3.
    /// </summary>
    private void CompareFormKey(CommandChord key, string text)
    {
        if (key == new CommandChord("Escape", CommandMods.None))
            CloseCompareForm();
        else if (key == new CommandChord("Enter", CommandMods.None))
            StartCompare();
        else if (key == new CommandChord("Down", CommandMods.None) || key == new CommandChord("Tab", CommandMods.None))
            _compareField = (_compareField + 1) % 4;
        else if (key == new CommandChord("Up", CommandMods.None) || key == new CommandChord("Tab", CommandMods.Shift))
            _compareField = (_compareField + 3) % 4;
        else if (key == new CommandChord("Space", CommandMods.None) || text == " ")
        {
            // Fields 0 to 3 toggle size, time, content and subfolders in that order.
            switch (_compareField)
            {
                case 0: _compareSize = !_compareSize; break;
                case 1: _compareTime = !_compareTime; break;
                case 2: _compareContent = !_compareContent; break;
                case 3: _compareSubfolders = !_compareSubfolders; break;
            }
        }
    }
}
