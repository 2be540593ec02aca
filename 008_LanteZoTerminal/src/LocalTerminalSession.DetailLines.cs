/*
 * Builds the text rows for the session's detail pages and holds the fixed tables that its menus
 * and forms draw from. Path and hash sections, recovery volume and item pages, device scan reviews
 * and remote prompts each add (text, tone) rows to a page struct passed by ref, wrapping to the
 * terminal width in `_width`. On recovery evidence pages, the indices of heading rows are kept
 * next to the rows, so paging can pin a scrolled-off heading to the top and avoid ending a page on
 * one. Job callbacks that may run off the owner thread only queue the job and post `Update` to the
 * owner. Status and `Changed` notices also go through the owner.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using LanteZo.Core.Analysis;
using LanteZo.Core.Archives;
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;
using LanteZo.Recovery;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    private static readonly KeyChord EnterKey = new("Enter");
    private static readonly KeyChord EscapeKey = new("Escape");
    private static readonly string[] RenameFieldLabels = ["Name mask", "Extension", "Search",
        "Replace", "Regular expression", "Match case", "Case", "Counter start", "Counter digits"];
    private static readonly RenameCase[] RenameCases =
    [
        RenameCase.Unchanged, RenameCase.Upper, RenameCase.Lower,
        RenameCase.Title, RenameCase.Invert,
    ];
    private static readonly TimeSpan RenamePreviewPause = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// The default checksum set holds SHA-256 alone; the full list below offers eight kinds.
    /// </summary>
    private static readonly ChecksumKind[] DefaultHashKinds = [ChecksumKind.Sha256];
    private static readonly ChecksumKind[] AllHashKinds = [ChecksumKind.Adler32, ChecksumKind.Crc32,
        ChecksumKind.Crc64, ChecksumKind.Sha256, ChecksumKind.Sha1, ChecksumKind.Md5, ChecksumKind.Sha384, ChecksumKind.Sha512];
    private static readonly AnalysisMetric[] UsageMetrics =
        [AnalysisMetric.FileSize, AnalysisMetric.UniqueFileSize, AnalysisMetric.OnDisk, AnalysisMetric.Files];
    /// <summary>
    /// Evaluated once per process: Windows adds junction points, and other systems offer only
    /// symbolic and hard links.
    /// </summary>
    private static readonly LinkKind[] LinkKinds = OperatingSystem.IsWindows()
        ? [LinkKind.SymbolicLink, LinkKind.HardLink, LinkKind.JunctionPoint] : [LinkKind.SymbolicLink, LinkKind.HardLink];
    /// <summary>
    /// Each entry pairs a menu name, the extension given to the archive, and a write profile. 7z
    /// and RAR5 come from factory profiles, and the last three entries compress a single stream
    /// rather than a TAR bundle.
    /// </summary>
    private static readonly PackFormat[] PackFormats =
    [
        new("ZIP", ".zip", new(ArchiveWriteFormat.Zip)),
        new("TAR", ".tar", new(ArchiveWriteFormat.Tar)),
        new("TAR + gzip", ".tar.gz", new(ArchiveWriteFormat.TarGzip)),
        new("TAR + bzip2", ".tar.bz2", new(ArchiveWriteFormat.TarBzip2)),
        new("TAR + Zstandard", ".tar.zst", new(ArchiveWriteFormat.TarZstandard)),
        new("7z", ".7z", ArchiveWriteProfile.ForSevenZip()),
        new("RAR5", ".rar", ArchiveWriteProfile.ForRar5()),
        new("gzip file", ".gz", new(ArchiveWriteFormat.Gzip)),
        new("bzip2 file", ".bz2", new(ArchiveWriteFormat.Bzip2)),
        new("Zstandard file", ".zst", new(ArchiveWriteFormat.Zstandard)),
    ];
    /// <summary>
    /// The same sentence is passed for both texts of the problem.
    /// </summary>
    private static readonly LaneProblem Superseded =
        new("A later key replaced this check; nothing was done.", "A later key replaced this check; nothing was done.");
    /// <summary>
    /// Compared case-insensitively, so ".IMG" and ".img" both count as disk image names.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".img", ".dd", ".bin", ".raw", ".ima", ".vhd", ".001" };
    /// <summary>
    /// Used as static sets, where only the key matters and the byte value is ignored, so these
    /// notices are shared by every session in the process. The concurrent type allows access from
    /// any thread.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> SearchOfferNotices = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, byte> SearchDoneNotices = new(StringComparer.Ordinal);
    // REG_SZ, REG_DWORD, REG_BINARY
    private static readonly uint[] RegistryNewTypes = [1u, 4u, 3u];
    private static readonly string[] SearchToggleLabels =
    [
        "Search subfolders",
        "Include hidden items",
        "Match case",
        "Whole words",
        "Regular expression",
        "Inside archives (names only)",
    ];
    /// <summary>
    /// Static and settable, so replacing this writer changes clipboard output for every session
    /// until it is set back.
    /// </summary>
    internal static Func<TerminalClipboard.Route, string?, string?, string?> DefaultSystemClipboardWriter { get; set; } =
        TerminalClipboard.Write;
    private static readonly TerminalMoves ViDefaultMoves = new(true);

    private void AddAction(string chord, string title, string key, KeyMods mods = default)
    {
        // The vi layer owns the bare `H`.
        if (_viKeys && chord == "H") chord = "";
        // Only the shown chord text is cleared; the action is still added and bound to its key and
        // modifiers.
        _actions.Add(new(chord, title, new KeyChord(key, mods)));
    }
    private void CopyFocusedAction() => CopyFocused(true);
    private void CopyFocusedAlternateAction() => CopyFocused(false);
    private void ArchiveEditAction() => OpenArchiveEdit(true);
    /// <summary>
    /// The label goes on an accent row, the value is shown as path evidence wrapped to two columns
    /// less than the width (never below one), and a blank row closes the section.
    /// </summary>
    private void AddPathLines(string label, string value, FrameTone tone, ref PathsPageLines page)
    {
        page.lines.Add((label, FrameTone.Accent));
        page.lines.AddRange(TerminalText.WordWrap(
            TerminalText.PathEvidence(value), Math.Max(1, _width - 2)).Select(line =>
                (line, tone)));
        page.lines.Add(("", FrameTone.Default));
    }
    /// <summary>
    /// Hashes wrap at a fixed 32 characters whatever the width, so a 64-digit SHA-256 hex string
    /// fills exactly two rows.
    /// </summary>
    private void AddHashLines(string label, string hash, FrameTone tone, ref PathsPageLines page)
    {
        page.lines.Add((label, FrameTone.Accent));
        page.lines.AddRange(TerminalText.Wrap(hash, 32).Select(line => (line, tone)));
        page.lines.Add(("", FrameTone.Default));
    }
    private void ArchiveRenameAction() => OpenArchiveRename(true);
    /// <summary>
    /// Picks the first-time or the already-shown refusal text from `state.shown`; this method never
    /// changes the state itself.
    /// </summary>
    private string PathRefusal(string path, ref PathRefusalState state) =>
        !state.shown ? _paths.Refusal(path) : _paths.RefusalShown(path);
    private void ReportPromptHistoryNotSaved(string problem)
    {
        // Posted to the owner, and checked against `_disposed` there, because the session may be
        // disposed before the posted action runs.
        _owner.TryPost(() =>
        {
            if (_disposed) return;
            StatusEvidence("Prompt history could not be saved: " + TerminalText.Evidence(problem));
            Changed?.Invoke();
        });
    }
    private void ReportWorkingSetsNotSaved(Exception error) =>
        _owner.TryPost(() =>
        {
            if (_disposed) return;
            // The message is written to `_status` as it is, not through `StatusEvidence`.
            _status = "Working sets could not be saved: " + error.Message;
            Changed?.Invoke();
        });
    /// <summary>
    /// The job argument is ignored; any job event just schedules an `Update`.
    /// </summary>
    private void PostUpdate(Job job) => _owner.Post(Update);
    private void HandleJobFinished(Job job)
    {
        // Both acknowledgments are started before the job is queued, so they are already under way
        // when the posted `Update` drains `_finished`.
        BeginRemoteEditAcknowledgment(job);
        BeginArchiveEditAcknowledgment(job);
        _finished.Enqueue(job);
        _owner.Post(Update);
    }
    private void HandleJobRetired(Job job)
    {
        // Retired and rolled-back jobs get their own queues, so `Update` can tell these outcomes
        // apart from a normal finish.
        _retired.Enqueue(job);
        _owner.Post(Update);
    }
    private void HandleJobAdmissionRolledBack(Job job)
    {
        _admissionRolledBack.Enqueue(job);
        _owner.Post(Update);
    }
    /// <summary>
    /// A negative index from the store lookup means no entry has that name.
    /// </summary>
    private bool HasStoreEntry(string name) => Active.FindStoreIndex(name) >= 0;
    private void PostChanged() =>
        _owner.TryPost(() =>
        {
            Changed?.Invoke();
        });
    /// <summary>
    /// Mark statistics are computed only when a filter is set and something is marked; otherwise
    /// the count is 0 at no cost. The marks argument is not read here.
    /// </summary>
    private int HiddenMarkedCount(int side, ref PanelMarkCounts marks) =>
        _panels[side].Filter is not null && _panels[side].MarkedCount != 0 ? _panels[side].GetMarkStats().HiddenByFilter : 0;
    private string MarkedStatusText(int side, ref PanelMarkCounts marks)
    {
        ListingModel panel = _panels[side];
        // The hidden counts come precomputed in `marks`, with side 0 meaning the left panel and
        // any other side the right.
        int hidden = side == 0 ? marks.leftHidden : marks.rightHidden;
        return (side == 0 ? "Left" : "Right") + " " + UiCount(panel.MarkedCount) + " marked" +
            MarkedTotal(panel, false) + (hidden > 0 ? " (" + UiCount(hidden) + " hidden by filter)" : "");
    }
    private string MarkedStatusShortText(int side, ref PanelMarkCounts marks)
    {
        ListingModel panel = _panels[side];
        int hidden = side == 0 ? marks.leftHidden : marks.rightHidden;
        // Compact form for narrow status lines: the side letter, a colon, the count and total,
        // then an "(Nh)" suffix only when some marked items are hidden.
        return (side == 0 ? "L" : "R") + ":" + UiCount(panel.MarkedCount) + MarkedTotal(panel, true) + (hidden > 0 ? "(" + UiCount(hidden) + "h)" : "");
    }
    private IEnumerable<string> DirectoryReceiptLines(CopyDirectoryReceipt directory, int index)
    {
        string created = "Created folder " + TerminalText.PathEvidence(directory.Path);
        string identity = "Identity " + TerminalText.Evidence(directory.Identity);
        // The presence of this folder at inspection is read from the row for the interrupted copy.
        // Both indices are bounds-checked, so a row that is not yet filled reads "inspection
        // pending". Any presence other than the two named values falls into the missing, linked or
        // unknown text.
        string presence =
            _directoryPresence.Length > _interruptedIndex && _directoryPresence[_interruptedIndex].Length > index
                ? _directoryPresence[_interruptedIndex][index] switch
                {
                    CopyDirectoryPresence.RecordedObserved =>
                        "recorded folder observed (read-only)",
                    CopyDirectoryPresence.DifferentOccupant =>
                        "a different folder occupies that path",
                    _ => "path missing, linked, or identity unavailable",
                }
                : "inspection pending";
        // Always three lines: the created path, its identity, and what inspection found.
        return new[] { created, identity, "At inspection " + presence };
    }
    internal static string? FocusedName(ListingModel listing) =>
        (listing.TryGetFocused(out EntryData focused) ? focused : (EntryData?)null)?.Name;
    private void AddWrappedLines(string text, FrameTone tone, ref DeviceScanReviewLines page) =>
        page.lines.AddRange(TerminalText.WordWrap(text, Math.Max(1, _width - 2))
            .Select(line => (line, tone)));
    private void AddWrappedLines(string text, FrameTone tone, ref RecoveryEvidenceLines page) =>
        page.lines.AddRange(TerminalText.WordWrap(text, Math.Max(1, _width - 2))
            .Select(line => (line, tone)));
    // A heading names the group of field lines beneath it.
    private void AddDetailHeading(string text, ref RecoveryEvidenceLines page)
    {
        // The index is taken before the heading's rows are added, so only the first row of a
        // wrapped heading is recorded as a heading.
        page.headings.Add(page.lines.Count);
        AddWrappedLines(text, FrameTone.Muted, ref page);
    }
    private void AddDetailField(string label, string value, FrameTone tone, ref RecoveryEvidenceLines page)
    {
        bool first = true;
        // The value wraps to the width less 12: two columns of frame and a 10-column label. With a
        // width of 40, the value wraps at 28. Later rows are indented 10 spaces under the first.
        foreach (string line in TerminalText.WordWrap(value, Math.Max(1, _width - 2 - 10)))
        {
            // `PadRight` does not shorten a label, so a label of more than 10 characters would
            // push its row's value to the right.
            page.lines.Add(((first ? label.PadRight(10) : new string(' ', 10)) + line, tone));
            first = false;
        }
    }
    // The heading of the group one line belongs to, searched for up to the blank
    // line above it; -1 when there is none.
    private int DetailGroupStart(int at, ref RecoveryEvidenceLines page)
    {
        // Walks upward from `at` and stops at a blank row or at row 0. With headings {5} and rows
        // 5 to 9 not blank, `at` = 8 returns 5. A blank row at `at` returns -1 at once.
        for (int i = at; i >= 0 && page.lines[i].Item1.Length > 0; i--)
        {
            if (page.headings.Contains(i)) return i;
        }
        return -1;
    }
    private int DetailStickyHeading(int scroll, ref RecoveryEvidenceLines page)
    {
        int heading = scroll <= 0 ? -1 : DetailGroupStart(scroll, ref page);
        // A heading counts as sticky only when it lies above the top row. With headings {5},
        // scroll 7 gives 5, while scroll 5 gives -1 because the heading is already on screen.
        return heading >= 0 && heading < scroll ? heading : -1;
    }
    private int DetailPageRows(int scroll, ref RecoveryEvidenceLines page)
    {
        // A sticky heading takes one of the visible rows, and the count is capped by the rows
        // left. With 10 visible, 30 rows and scroll 7 under a sticky heading, this gives 9 rows, 7
        // through 15.
        int rows = Math.Min(DetailStickyHeading(scroll, ref page) >= 0 ? page.visible - 1 : page.visible,
            page.lines.Count - scroll);
        // A heading is not left as the page's last row.
        if (rows > 1 && scroll + rows < page.lines.Count && page.headings.Contains(scroll + rows - 1))
            rows--;
        // Returns at least one row even when scroll has reached the end of the rows.
        return Math.Max(1, rows);
    }
    private void AddVolumeDetails(RecoveryVolumeTag volume, ref RecoveryEvidenceLines page)
    {
        // The volume line uses the child location's session name when there is one, and otherwise
        // the entry name shown as evidence.
        Location? member = _recovery.GetChildLocation(page.location, page.view.Entry);
        AddDetailField("Volume", member?.Session ?? TerminalText.Evidence(page.view.Entry.Name), FrameTone.Default, ref page);
        RecoveryVolumeFacts? facts = volume.Facts;
        // Without facts, the page ends with a notes section and a warning, and no position, size
        // or contents lines are added.
        if (facts is null)
        {
            page.lines.Add(("", FrameTone.Default));
            AddDetailHeading("NOTES", ref page);
            string? named = RecoveryDetailsText(volume);
            if (named is not null && named.Length > 0) AddWrappedLines(named, FrameTone.Warning, ref page);
            AddWrappedLines("LanteZo could not read this volume's file system; nothing in it can be recovered here.",
                FrameTone.Warning, ref page);
            return;
        }
        // The end is inclusive: an offset of 0x100000 and a length of 0x200000 show as
        // 0x100000-0x2FFFFF.
        AddDetailField("Position", $"0x{facts.Offset:X}-0x{facts.Offset + facts.Length - 1:X} (starts at {TerminalText.Bytes(facts.Offset)})", FrameTone.Default, ref page);
        AddDetailField("Size", TerminalText.Bytes(facts.Length) + " (" + Many(facts.Length, "byte") + ")", FrameTone.Default, ref page);
        if (facts.Label is not null) AddDetailField("Label", TerminalText.NameEvidence(facts.Label, false, false), FrameTone.Default, ref page);
        string found = facts.Origin switch
        {
            VolumeOrigin.PartitionTable => facts.DamagedStart
                ? "in the partition table; its first sector is damaged, so its file system was read from a backup"
                : "in the partition table",
            VolumeOrigin.BackupTable => "only in the backup partition table; the table at the disk's start is damaged or erased",
            _ => "by searching; no partition table lists it (a deleted partition, or an erased table)",
        };
        // Only a volume found in the primary table with an undamaged first sector is shown in the
        // default tone; every other origin is a warning.
        AddDetailField("Found", found, facts.Origin == VolumeOrigin.PartitionTable && !facts.DamagedStart
            ? FrameTone.Default : FrameTone.Warning, ref page);
        // When the whole file system is lost, all of its files are counted; otherwise only the
        // deleted items are.
        AddDetailField("Holds", facts.WholeFileSystem
            ? Many(facts.Count, "file") + ", all listed: its file system is lost as a whole"
            : Many(facts.Count, "deleted item"), FrameTone.Default, ref page);
        string? damaged = RecoveryInsideText(volume.Inside);
        if (damaged is not null && damaged.Length > 0)
            AddDetailField("Damage", damaged.Replace(" inside", "", StringComparison.Ordinal), FrameTone.Warning, ref page);
        page.lines.Add(("", FrameTone.Default));
        // The closing sentence changes for a count of zero, of one, and of more than one.
        AddWrappedLines(facts.Count == 0 ? "Nothing in it can be recovered." : "F5 reviews recovery of "
            + (facts.Count == 1 ? "its one item" : "all " + Many(facts.Count, "item"))
            + " to the TARGET folder.", FrameTone.Default, ref page);
    }
    private void AddItemDetails(ref RecoveryEvidenceLines page)
    {
        string? volume = page.location.Session;
        // The volume line appears only when the location is inside a session, and it adds the file
        // system name when one is known.
        if (volume is not null)
        {
            string? system = _recovery.FileSystemOf(page.location);
            AddDetailField("Volume", volume + (system is not null ? ", " + system : ""), FrameTone.Default, ref page);
        }
        AddDetailField("Item", TerminalText.PathEvidence(RecoveryItemPath(page.location, page.view.Entry.Name)), FrameTone.Default, ref page);
        long length = page.view.Entry.Size;
        long zero = RecoveryZeroBytes(page.view.Entry.Tag);
        // Size is shown only for files with a known, non-negative length. The exact byte count is
        // added from 1024 bytes up, and any zero-filled part turns the row into a warning.
        if (page.view.Entry.Kind == EntryKind.File && length >= 0)
            AddDetailField("Size", TerminalText.Bytes(length) + (length < 1024 ? "" : " (" + Many(length, "byte") + ")") +
                (zero > 0 ? "; " + TerminalText.Bytes(zero) + " zero-filled" : ""), zero > 0 ? FrameTone.Warning : FrameTone.Default, ref page);
        if (page.view.Entry.ModifiedUtc is DateTime modified)
            AddDetailField("Modified", RecordedTime(modified), FrameTone.Default, ref page);
        if (page.view.Entry.CreatedUtc is DateTime created)
            AddDetailField("Created", RecordedTime(created), FrameTone.Default, ref page);
        if (page.view.Entry.ModifiedUtc is not null || page.view.Entry.CreatedUtc is not null)
        {
            string? system = _recovery.FileSystemOf(page.location);
            // A file system name beginning with "FAT" gets the local-time note; all others are
            // said to be shown in this computer's time zone.
            AddWrappedLines(system is not null && system.StartsWith("FAT", StringComparison.Ordinal)
                ? "FAT records local time with no time zone, and modified times only to 2 seconds."
                : "Times are shown in this computer's time zone.", FrameTone.Muted, ref page);
        }
        // The data section appears only when the tag has runs or keeps its data resident. Its
        // heading names resident data, a container's contents list, or data runs.
        if (page.tag is { } tag && (tag.Runs.Count > 0 || tag.Resident))
        {
            page.lines.Add(("", FrameTone.Default));
            AddDetailHeading(tag.Resident ? "DATA  stored inside its file-system entry" :
                page.view.Entry.IsContainer ? "LIST OF CONTENTS (where it starts, in the image)" : "DATA RUNS (offsets in the image)", ref page);
            foreach (RecoveryRun run in tag.Runs.Take(8))
            {
                // At most 8 runs are listed, each with an inclusive hex range or "no offset". Runs
                // now in free space or lost are shown as warnings.
                string line = (run.ImageOffset is long at ? $"0x{at:X}-0x{at + run.Length - 1:X}" :
                    "no offset") + "  " + TerminalText.Bytes(run.Length) + "  " + RunState(run.State);
                bool lost = run.State is ExtentState.FreeSpace or ExtentState.Lost;
                AddWrappedLines(line, lost ? FrameTone.Warning : FrameTone.Default, ref page);
            }
            // The remainder is counted from `RunCount`, not from the listed runs; a `RunCount` of
            // 11 reports 3 more.
            if (tag.RunCount > 8) AddWrappedLines("and " + Many(tag.RunCount - 8, "more run"), FrameTone.Default, ref page);
            // The guess note needs a file, not a container, whose first run has an image offset.
            // Its wording depends on whether one run or several are listed.
            if (tag.RunGuessed && !page.view.Entry.IsContainer && tag.Runs.Count > 0 && tag.Runs[0].ImageOffset is long first)
                AddWrappedLines($"Only the first cluster (0x{first:X}) is recorded; " +
                    (tag.Runs.Count == 1 ? "past it, this run is LanteZo's guess." : "the rest of this one run is LanteZo's guess; each part's line says what holds it now."), FrameTone.Default, ref page);
        }
        page.lines.Add(("", FrameTone.Default));
        AddDetailHeading("NOTES", ref page);
        // Notes come from the tag when there is one, and otherwise from the page's evidence.
        string notes = page.tag is { } sourceTag ? RecoveryNotesText(sourceTag, page.view.Entry.IsContainer) : RecoveryDetailsText(page.evidence);
        // Notes are shown as a warning only for an item that is not a deleted folder and has a
        // state, when that state is not Whole or the name is uncertain.
        bool noted = page.tag is { DeletedFolder: false, State: { } state }
            && (state != RecoveryState.Whole || page.tag.Uncertain);
        if (notes.Length == 0) AddWrappedLines("LanteZo has no further notes for this item.", FrameTone.Muted, ref page);
        else AddWrappedLines(notes, noted ? FrameTone.Warning : FrameTone.Default, ref page);
        if (page.tag is not null)
        {
            if (page.tag.Uncertain)
                AddWrappedLines("The surviving name is uncertain; verify the recovered bytes before using them.", FrameTone.Warning, ref page);
            if (page.tag.ZeroFilled.Count > 0)
            {
                page.lines.Add(("", FrameTone.Default));
                AddDetailHeading("ZERO-FILLED RANGES (offsets in the file)", ref page);
                // As with runs, up to 8 zero-filled ranges are listed with inclusive ends, and the
                // rest are summed up in one line.
                foreach ((long offset, long len) in page.tag.ZeroFilled.Take(8))
                    AddWrappedLines($"0x{offset:X}-0x{offset + len - 1:X}  {TerminalText.Bytes(len)}", FrameTone.Warning, ref page);
                if (page.tag.ZeroFilled.Count > 8)
                    AddWrappedLines("and " + Many(page.tag.ZeroFilled.Count - 8, "more range"), FrameTone.Warning, ref page);
            }
            page.lines.Add(("", FrameTone.Default));
            // The closing line explains what F3 and F5 do. It depends on whether the item is a
            // folder, whether content is unavailable, and whether its start was guessed or parts
            // are zero-filled.
            if (page.view.Entry.IsContainer)
            {
                AddWrappedLines(page.tag.DeletedInside > 0
                    ? "A folder holds no file data of its own. F5 reviews recovery of its " + Many(page.tag.DeletedInside, "deleted item") + " to the TARGET folder."
                    : "A folder holds no file data of its own, and nothing deleted was found below it.", FrameTone.Default, ref page);
                if (RecoveryInsideText(page.tag.Inside) is { } inside && inside.Length > 0)
                    AddWrappedLines("Of those, " + inside.Replace(" inside", "", StringComparison.Ordinal) + ": see each file's own page.",
                        FrameTone.Warning, ref page);
            }
            else if (page.unavailable)
                AddWrappedLines("No file content is available for F3 or F5.", FrameTone.Warning, ref page);
            else
                AddWrappedLines(zero <= 0
                    ? (page.tag.State == RecoveryState.GuessedStart
                        ? "F3 views the bytes from its guessed start; F5 reviews a copy to the TARGET folder."
                        : "F3 views its bytes; F5 reviews a copy to the TARGET folder.")
                    : "F3 views the recovered bytes with their zero-filled ranges; F5 reviews a copy to the TARGET folder.",
                    FrameTone.Default, ref page);
        }
    }
    private void AddWrappedLines(string text, FrameTone tone, ref RecoverySearchLines page) =>
        page.lines.AddRange(TerminalText.WordWrap(text, Math.Max(1, _width - 2))
            .Select(line => (line, tone)));
    /// <summary>
    /// The tone is made optional through attributes because the ref parameter after it keeps C#
    /// from giving it a default value directly.
    /// </summary>
    private void AddEvidenceLines(string value, [Optional, DefaultParameterValue(FrameTone.Default)] FrameTone tone, ref RemotePromptLines page)
    {
        foreach (string row in TerminalText.WordWrap(TerminalText.Evidence(value), _width - 2))
            page.lines.Add((row, tone));
    }
    /// <summary>
    /// A null name is shown as an empty name after "key ".
    /// </summary>
    internal static string KeyNoun(string name) => "key " + TerminalText.NameEvidence(name ?? "", false, false);

    private sealed partial record PanelAction(string KeyText, string Title, KeyChord Key, Action? Run = null);
}
