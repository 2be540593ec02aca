/*
 * Draws the bulk-rename form and runs the checksum page, from collecting the selected files
 * through hashing them in the background to handling keys over the results. OpenChecksums filters
 * the selection, and once the panel path is allowed HashFiles replaces any earlier run held in
 * _hashes. It then starts a 200 ms timer that posts repaints through the owner and launches
 * HashAll on a long-running task. Hash streams one content source through every requested digest,
 * publishing bytes read in CurrentBytes. The key handler moves a pick over the flattened list of
 * digests, which HashValueCount and PickedHash walk under a lock on the run.
 */
using System.Globalization;
using System.Security.Cryptography;
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Draws top to bottom: title, field grid, token help and a scrolled preview of old and new
    /// names. Three fixed rows at the bottom hold the result summary, the list keys and the command
    /// keys. Nothing is drawn until the form exists.
    /// </summary>
    private void DrawBulkRename(TerminalFrame frame)
    {
        if (_rename is null) return;
        var form = _rename;
        string title = "=^.^=  BULK RENAME  " + Many(form.Items.Count, "item") + " in ";
        frame.Put(0, 0, title + QuotedTail(form.Location.Path,
            _width - TerminalText.Width(title)), true, tone: FrameTone.Accent);
        // Only indices 4 to 6 of marks are drawn as text: the two toggles and the case label.
        // Other fields are drawn by PutFormField from form.Fields.
        string[] marks = { form.Value(0), form.Value(1), form.Value(2), form.Value(3),
            form.Regex ? "[x]" : "[ ]", form.MatchCase ? "[x]" : "[ ]",
            CaseLabel(RenameCases[form.Case]),
            form.Value(7), form.Value(8) };
        // From 80 columns up, fields sit in two half-width columns filled row by row, so field i
        // goes to row 1 + i/2, column i%2 * cell. At width 100, field 3 lands on row 2, column 50.
        // Narrower screens put one field per row.
        int cell = _width >= 80 ? _width / 2 : _width;
        for (int i = 0; i < RenameFieldLabels.Length; i++)
        {
            bool focus = form.Field == i;
            int row = 1 + (cell == _width ? i : i / 2);
            int column = cell == _width ? 0 : i % 2 * cell;
            var tone = focus ? FrameTone.Key : FrameTone.Normal;
            string lead = $"{(focus ? ">" : " ")} {RenameFieldLabels[i], -18} ";
            if (i >= 4 && i <= 6) frame.Put(row, column, lead + marks[i], focus, cell - 1, tone);
            else
            {
                frame.Put(row, column, lead, focus, cell - 1, tone);
                PutFormField(frame, row, column + TerminalText.Width(lead), cell - 1 - TerminalText.Width(lead),
                    form.Fields[i], focus, tone);
            }
        }
        // In the two-column layout the list starts at fixed row 6; in one column it starts just
        // below the last field.
        int listTop = cell == _width ? 1 + RenameFieldLabels.Length : 6;
        // Token help stays on one line when it fits the width, otherwise it splits over two lines
        // with the second indented.
        string[] tokenHelp = TerminalText.Width("Tokens [N] name [E] ext [C] counter [P] parent " +
            "[YMD] date [hms] time [N2-5] part") <= _width
            ? new[] { "Tokens [N] name [E] ext [C] counter [P] parent [YMD] date [hms] time [N2-5] part" }
            : new[] { "Tokens [N] name [E] ext [C] counter [P] parent",
                "       [YMD] date [hms] time [N2-5] part" };
        for (int i = 0; i < tokenHelp.Length; i++)
            frame.Put(listTop + i, 0, tokenHelp[i], false, _width, FrameTone.Muted);
        int contentTop = listTop + tokenHelp.Length;
        // Three bottom rows are reserved for the summary and the two key lines, and the list keeps
        // at least one row on a very short screen.
        int height = Math.Max(1, _height - contentTop - 3);
        int pageHeight = height;
        // the preview is a window: PgUp/PgDn scroll it, so a rename over
        // 100 000 files costs one page of screen rows, not the whole list
        var preview = form.Rows;
        if (preview is null)
            frame.Put(contentTop, 0, form.Problem is null
                ? "Checking the new names…" : "", tone: FrameTone.Muted);
        else
        {
            // A preview row is a leading space, the old name padded to nameWidth, a three-cell
            // mark and the new name in the rest; at width 80 that is 1 + 37 + 3 + 39 = 80.
            int nameWidth = Math.Max(8, (_width - 6) / 2);
            var twins = RenameTwins(preview);
            // The arrow is used only when the terminal measures it as one cell, so the mark stays
            // three cells wide.
            string changed = TerminalText.Width("→") == 1 ? " \u2192 " : " > ";
            var page = Array.Empty<RenamePreview>();
            var lines = Array.Empty<string>();
            bool alike = false;
            (int offset, int rows) = ScrollReviewList(preview.Count,
                height, form.Offset, (start, count) =>
                {
                // This callback builds the rows for the window ScrollReviewList picks; its result
                // says whether rows look alike, and page and lines are read after the call to
                // paint that window.
                page = preview.Skip(start).Take(count).ToArray();
                lines = new string[page.Length];
                bool cut = false;
                for (int i = 0; i < page.Length; i++)
                {
                    var row = page[i];
                    // "!" marks a name with a problem, the arrow a changed name and "=" an
                    // unchanged one.
                    string mark = row.Problem is not null ? " ! " : row.Changes ? changed : " = ";
                    string rowOld = TerminalText.NameEvidence(row.OldName,
                        twins.Contains(row.OldName));
                    string rowNew = TerminalText.NameEvidence(row.NewName,
                        twins.Contains(row.NewName));
                    int newWidth = Math.Max(1, _width - 1 - nameWidth - 3);
                    // A problem row shows the problem text in the new-name column, so only its old
                    // name is measured. Cut or alike rows set ListCut, which adds the F3 Full
                    // names hint to the key line.
                    cut |= TerminalText.Width(rowOld) > nameWidth
                        || row.Problem is null && TerminalText.Width(rowNew) > newWidth;
                    lines[i] = TerminalText.Cell(" "
                        + TerminalText.PadCell(TerminalText.ReviewCell(rowOld, nameWidth), nameWidth) + mark
                        + (row.Problem is not null ? TerminalText.Evidence(row.Problem)
                            : TerminalText.ReviewCell(rowNew, newWidth)), _width);
                }
                // Old and new names are joined with a NUL character, which file names cannot
                // contain, so each pair compares unambiguously.
                alike = MarkAlikeRows(lines, page
                    .Select(row => row.OldName + "\0" + row.NewName).ToArray());
                form.ListCut = cut | alike;
                return alike;
                });
            // The offset is stored back so the next draw and PgUp/PgDn start from it; rows is the
            // count actually used, which the range in the key line and form.PageRows follow.
            form.Offset = offset;
            pageHeight = rows;
            for (int i = 0; i < lines.Length; i++)
                frame.Put(contentTop + i, 0, lines[i], tone:
                    page[i].Problem is not null ? FrameTone.Evidence
                        : page[i].Changes ? FrameTone.Normal : FrameTone.Muted);
        // AlikeNote takes the last list row, but only when the list has more than one row.
        if (alike && height > 1)
            frame.Put(contentTop + height - 1, 0, AlikeNote, false, _width, FrameTone.Muted);
        }
        form.PageRows = pageHeight;
        // Both counts are zero while the preview is still being computed.
        int blocked = form.Rows?.Count(row => row.Problem is not null) ?? 0;
        int renamed = form.Rows?.Count(row => row.Changes) ?? 0;
        // Priority: form problem, then the submitting note, then empty while the preview is
        // pending, then blocked names, which stop the whole rename, then the no-change case, then
        // the count.
        string result = form.Problem ?? (form.Submitting
            ? "Capturing identities before the job is admitted" + TerminalGlyphs.Ellipsis
            : form.Rows is null ? "" : blocked > 0
                ? $"{Many(blocked, "name")} {(blocked == 1 ? "needs" : "need")} attention; nothing will be renamed."
                : renamed == 0 ? "These rules change no name."
                : $"{Many(renamed, "item")} will be renamed; each keeps its name if it changes first.");
        frame.Put(_height - 3, 0, TerminalText.Evidence(result), false, _width,
            blocked > 0 || form.Problem is not null
                ? FrameTone.Evidence : FrameTone.Muted);
        // The range is 1-based and its end capped at the total: offset 0, 20 page rows and 50
        // names give " 1-20/50".
        string listKeys = form.Rows is { Count: > 0 } rowsList
            ? $" {UiCount(form.Offset + 1)}-"
                + $"{UiCount(Math.Min(rowsList.Count, form.Offset + pageHeight))}"
                + $"/{UiCount(rowsList.Count)}" : "";
        bool listCut = form.ListCut && form.Rows is not null;
        // Each key line offers shorter variants for FitKeys; the F3 hint is offered only when a
        // shown row was cut or rows were marked alike.
        frame.Put(_height - 2, 0, FitKeys(_width, listCut
            ? new[] { "PgUp/PgDn Preview" + listKeys + "  F3 Full names  Ctrl+U Clear",
                "PgUp/PgDn Preview" + listKeys + "  F3 Full names",
                "PgUp/PgDn" + listKeys + "  F3 Full names" }
            : new[] { "PgUp/PgDn Preview" + listKeys + "  Ctrl+U Clear",
                "PgUp/PgDn Preview" + listKeys, "PgUp/PgDn" + listKeys }),
            tone: FrameTone.Accent);
        frame.Put(_height - 1, 0, FitKeys(_width,
            new[] { "Enter Rename  Up/Down/Tab Field  Space Toggle  Esc Cancel",
                "Enter Rename  Tab Field  Space Toggle  Esc Cancel",
                "Enter Rename  Tab Field  Esc Cancel" }), tone: FrameTone.Accent);
    }

    // Number of digest rows a run offers: every file hashed without a
    // problem contributes one row per requested kind.
    private static int HashValueCount(HashRun run)
    {
        int hashed = 0;
        // Counted under the same lock on run that PickedHash takes, so both agree on which files
        // are hashed.
        lock (run)
        {
            foreach (var file in run.Files)
                if (file.Problem is null && file.Hashes is not null) hashed++;
        }
        // Three hashed files with two kinds give six rows.
        return hashed * run.Kinds.Length;
    }

    // The digest under the pick; past the end it falls back to the last
    // digest of the last hashed file.
    private static (string Name, string Value)? PickedHash(HashRun run)
    {
        lock (run)
        {
            int index = 0;
            // A negative pick counts as the first digest.
            int pick = Math.Max(0, run.Pick);
            (string Name, string Value)? last = null;
            foreach (var file in run.Files)
            {
                if (file.Problem is not null || file.Hashes is not { } hashes) continue;
                // Each hashed file covers Kinds.Length indices. With kinds [Md5, Sha256] and pick
                // 3, the first file covers 0-1 and the second 2-3, so the second file's Sha256 is
                // returned.
                if (pick < index + run.Kinds.Length)
                {
                    var kind = run.Kinds[pick - index];
                    return (Checksums.Name(kind), hashes[kind]);
                }
                index += run.Kinds.Length;
                last = (Checksums.Name(run.Kinds[^1]), hashes[run.Kinds[^1]]);
            }
            // Null only when no file has hashes yet.
            return last;
        }
    }

    /// <summary>
    /// Copies the picked digest labelled with its kind name; the outcome lands in _hashMessage,
    /// which the next key press clears.
    /// </summary>
    private void CopyPickedHash(HashRun run)
    {
        if (PickedHash(run) is not { } picked)
        {
            _hashMessage = "No hash to copy yet.";
            return;
        }
        CopyToSystemClipboard(picked.Name + " hash", picked.Value, TerminalText.Evidence,
            message => _hashMessage = message);
    }

    private void OpenChecksums(ChecksumKind[]? kinds = null)
    {
        if (RefuseInArchive()) return;
        if (ExitPending()) return;
        var location = Active.Location;
        if (location is not { IsFileSystem: true }) { _status = "Open an ordinary local folder to hash its files."; return; }
        // The limit is checked on the mark count before the selection is walked.
        if (Active.MarkedCount > 10_000)
        { _status = $"Hash at most {UiCount(10_000)} files at a time; {UiCount(Active.MarkedCount)} items are marked."; return; }
        var files = new List<HashFile>();
        int skippedDirectories = 0, skippedLinks = 0;
        foreach (var item in Active.GetSelection())
        {
            // Folders and links are counted instead of hashed, so the status can name what was
            // left out.
            if (item.Kind != EntryKind.File) { skippedDirectories++; continue; }
            if (item.Flags.HasFlag(EntryFlags.Link)) { skippedLinks++; continue; }
            files.Add(new(Path.Join(item.Parent.Path, item.Name), item.Name, item.Size, item.Modified));
        }
        string? skipped = skippedDirectories + skippedLinks is 0 ? null :
            $"Not hashed: {(skippedDirectories > 0 ? Many(skippedDirectories, "folder") : "")}"
            + $"{(skippedDirectories > 0 && skippedLinks > 0 ? ", " : "")}"
            + $"{(skippedLinks > 0 ? Many(skippedLinks, "link") : "")}.";
        // When skipped is not null it follows the hint, telling why nothing was left to hash.
        if (files.Count == 0) { _status = "Mark or focus ordinary files to hash. " + skipped; return; }
        // HashFiles runs only as the callback of WhenPanelPathAllowed.
        WhenPanelPathAllowed(location.Path, () => HashFiles(files, kinds, skipped),
            "Open an ordinary local folder to hash its files.", null);
    }

    private void HashFiles(List<HashFile> files, ChecksumKind[]? kinds, string? skipped)
    {
        // Checked again because this runs as a callback, apart from the checks in OpenChecksums.
        if (_exitWhenIdle) { _status = "Open an ordinary local folder to hash its files."; return; }
        // Any earlier run is cancelled and its timer disposed before _hashes is replaced.
        StopHashing();
        HashRun run = _hashes = new(files, kinds ?? DefaultHashKinds, skipped);
        _hashField.Set("", 4096);
        _hashPasteProblem = null;
        _page = Page.Checksums;
        // a timer like the transfer page: the worker only counts, the
        // terminal thread reads the counters and repaints
        run.Refresh = new(_ => _owner.Post(() =>
        {
            // The timer ticks every 200 ms and posts to the owner's thread; a tick from a replaced
            // run or after disposal does nothing.
            if (!_disposed && ReferenceEquals(_hashes, run)) Changed?.Invoke();
        }), null, 200, 200);
        // LongRunning gives the hashing its own thread; stopping goes through run.Stop inside the
        // work, hence CancellationToken.None here.
        Task.Factory.StartNew(() => HashAll(run), CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Returns a map from each requested kind to its lower-case hex digest. In the switch below,
    /// any kind not listed falls to SHA256.
    /// </summary>
    private static Dictionary<ChecksumKind, string> Hash(IHeldContentSource source,
        ChecksumKind[] kinds, byte[] buffer, HashRun run)
    {
        // one incremental digest per kind; CRC32, Adler32 and CRC64 are not IncrementalHash
        // algorithms, so they keep their own accumulators below
        var hashers = kinds.Where(kind => kind is not (ChecksumKind.Crc32 or ChecksumKind.Adler32 or ChecksumKind.Crc64))
            .ToDictionary(kind => kind, kind => IncrementalHash.CreateHash(kind switch
            {
                ChecksumKind.Md5 => HashAlgorithmName.MD5,
                ChecksumKind.Sha1 => HashAlgorithmName.SHA1,
                ChecksumKind.Sha384 => HashAlgorithmName.SHA384,
                ChecksumKind.Sha512 => HashAlgorithmName.SHA512,
                _ => HashAlgorithmName.SHA256,
            }));
        bool crc = kinds.Contains(ChecksumKind.Crc32), adler = kinds.Contains(ChecksumKind.Adler32), crc64 = kinds.Contains(ChecksumKind.Crc64);
        // CRC32 starts at 0 and Adler32 at 1; the CRC64 register starts at all ones and is
        // inverted when formatted.
        uint crc32 = 0, adler32 = 1;
        ulong crc64Register = ulong.MaxValue;
        try
        {
            long position = 0;
            // Reads by absolute position until Read returns zero, feeding each chunk to every
            // accumulator.
            while (source.Read(position, buffer) is { } read and > 0)
            {
                // Cancellation is checked after each read, before the chunk is hashed.
                run.Stop.Token.ThrowIfCancellationRequested();
                foreach (var hasher in hashers.Values) hasher.AppendData(buffer, 0, read);
                if (crc) crc32 = Crc32.Append(crc32, buffer.AsSpan(0, read));
                if (adler) adler32 = Checksums.AppendAdler32(adler32, buffer.AsSpan(0, read));
                if (crc64) crc64Register = Checksums.AppendCrc64(crc64Register, buffer.AsSpan(0, read));
                position += read;
                // Interlocked keeps the 64-bit progress value whole for another thread reading it.
                Interlocked.Exchange(ref run.CurrentBytes, position);
            }
            // a missing revision, or one whose length differs from the bytes
            // read, means the file changed while it was read
            if (source.GetRevision() is not { } checked_revision
                    || checked_revision.Length != position)
                throw new System.IO.IOException("The file changed while it was read.");
            // The finally below disposes every IncrementalHash on success, cancellation or a
            // changed file alike.
            var result = hashers.ToDictionary(pair => pair.Key,
                pair => Convert.ToHexStringLower(pair.Value.GetHashAndReset()));
            // CRC32 as eight lower-case hex digits
            if (crc) result[ChecksumKind.Crc32] = crc32.ToString("x8",
                CultureInfo.InvariantCulture);
            if (adler) result[ChecksumKind.Adler32] = adler32.ToString("x8", CultureInfo.InvariantCulture);
            if (crc64) result[ChecksumKind.Crc64] = (~crc64Register).ToString("x16", CultureInfo.InvariantCulture);
            return result;
        }
        finally { foreach (var hasher in hashers.Values) hasher.Dispose(); }
    }

    /// <summary>
    /// _hashes stays set, so the page can still show finished or partial results.
    /// </summary>
    private void StopHashing()
    {
        var run = _hashes;
        if (run is null) return;
        run.Stop.Cancel();
        run.Refresh?.Dispose();
        run.Refresh = null;
    }

    private void ChecksumsKey(KeyChord key, string text)
    {
        var run = _hashes;
        if (run is null) { _page = Page.Panels; return; }
        // Any key clears the last copy message.
        _hashMessage = null;
        if (key == new KeyChord("Escape", KeyMods.None))
        {
            // "Hashing stopped." appears only when the run had not finished.
            if (!run.Finished) _status = "Hashing stopped.";
            StopHashing();
            _page = Page.Panels;
            return;
        }
        if (key == new KeyChord("A", KeyMods.Ctrl) || key == new KeyChord("Tab", KeyMods.None))
        {
            // A run with exactly one kind reruns with AllHashKinds, any other with
            // DefaultHashKinds. Files are rebuilt as fresh HashFile values, so no earlier digests
            // or problems carry over.
            var kinds = run.Kinds.Length == 1 ? AllHashKinds : DefaultHashKinds;
            StopHashing();
            var files = run.Files
                .Select(file => new HashFile(file.Path, file.Display, file.Size, file.Modified))
                .ToArray();
            HashRun next = _hashes = new(files, kinds, run.Skipped);
            next.Refresh = new(_ => _owner.Post(() =>
            {
                // Same guard as in HashFiles: only the current, undisposed run repaints.
                if (!_disposed && ReferenceEquals(_hashes, next)) Changed?.Invoke();
            }), null, 200, 200);
            Task.Factory.StartNew(() => HashAll(next), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
            return;
        }
        if (key == new KeyChord("F5", KeyMods.None))
        {
            CopyPickedHash(run);
            return;
        }
        int values = HashValueCount(run);
        // With _height 24, a page moves the pick by 8.
        int pageStep = Math.Max(1, (_height - 8) / 2);
        // Keys with any modifier are not moves and fall through to the text field.
        int? move = key.Mods != KeyMods.None ? null : key.Key switch
        {
            "Down" => 1,
            "Up" => -1,
            "PageDown" => pageStep,
            "PageUp" => -pageStep,
            _ => (int?)null,
        };
        if (move is { } step)
        {
            if (values > 0)
            {
                // The pick stays within the digests: six digests, pick 4 and PageDown of 8 give 5.
                run.Pick = Math.Clamp(run.Pick + step, 0, values - 1);
                run.FollowPick = true;
                return;
            }
            // With no digests the keys scroll the list instead: single steps by one, pages by
            // _height - 8 rows (at least one), never below 0.
            run.Offset = Math.Max(0, run.Offset
                + (Math.Abs(step) == 1 ? step : Math.Sign(step) * Math.Max(1, _height - 8)));
            return;
        }
        // Any other key edits _hashField, and a real change clears the paste problem.
        if (_hashField.Edit(key, text) == TerminalTextField.Result.Changed)
            _hashPasteProblem = null;
    }

    private void ChecksumsPaste(string value)
    {
        // PasteLine's result replaces any earlier paste problem.
        _hashPasteProblem = _hashField.PasteLine(value);
    }
}
