/*
 * Draws the review screen for an extract, copy or recovery job, and keeps a background cache of
 * filesystem facts for listing entries. DrawExtractReview reads the `_extract` state and lays out
 * the screen from top to bottom: header, From/To rows, an optional caution, a body, conflict
 * policy, status, wrapped message rows and the key line. The body is either a scrolling list of
 * roots or the detail lines for one root, and the method writes the clamped scroll positions back
 * into the review. FactsFor answers only from `_facts` and queues any miss; ReadWantedFacts starts
 * one batch per idle lane, and ReadFactsAsync posts the results back through `_owner`.
 * ReadLinkTargetAsync then adds link-target state to those facts, and holds retries behind a lane
 * whose reader has not finished.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Archives;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Recovery;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    private void DrawExtractReview(TerminalFrame frame)
    {
        // With no active review, nothing is drawn.
        var review = _extract;
        if (review is null) return;
        int selected = review.Members.Count;
        // The mode checks run in the order Recovery, Device, MixedLocal, then plain extract, so
        // Recovery decides the header if more than one flag is set.
        frame.Put(0, 0, review.Recovery
            ? "=^.^=  RECOVER / IMAGE  " + Many(selected, "item") +
                " from " + TerminalText.Evidence(review.ArchiveName)
            : review.Device
                ? "=^.^=  COPY / DEVICE  " + Many(selected, "item") +
                    " from " + ShownDevicePath(review.Source, review.Origin.Provider)
            : review.MixedLocal
                ? "=^.^=  COPY / WORKING SET  " + Many(selected, "file") +
                    " from " + TerminalText.Evidence(review.ArchiveName)
            : "=^.^=  EXTRACT  " + Many(selected, "member") +
                " of " + TerminalText.Evidence(review.ArchiveName), emphasis: true,
            tone: FrameTone.Accent);
        // RecoveryFrom is used only when the origin location has the "recovery" scheme. The width
        // minus 6 leaves room for the six-character "From  " prefix, and the "To    " row below
        // uses the same allowance.
        frame.Put(2, 0, "From  " +
            (review.Recovery && review.Origin.Location is
                { Scheme: "recovery" } recovered
                ? RecoveryFrom(recovered, _width - 6)
                : review.Device
                    ? TerminalText.ReviewCell("\"" + ShownDevicePath(review.Source,
                        review.Origin.Provider) + "\"", Math.Max(4, _width - 6))
                    : QuotedTail(DisplayPath(review.Origin), _width - 6)));
        frame.Put(3, 0, "To    " + QuotedTail(review.Destination.Path, _width - 6),
            tone: FrameTone.Target);
        // Every member that is not a file counts as a folder here. The byte total adds only files
        // with a positive size, so a negative (unknown) size cannot lower it.
        int files = review.Members.Count(member =>
            member.Kind == EntryKind.File);
        int folders = review.Members.Count - files;
        long bytes = review.Members.Where(member =>
            member.Kind == EntryKind.File && member.Size > 0)
            .Sum(member => member.Size);
        // Null parts are filtered out, so a selection with no folders shows only the file part and
        // no dangling comma.
        string selectedSummary = string.Join(", ", new[]
        {
            files == 0 ? null : Many(files, "file") + " (" + TerminalText.Bytes(bytes) + ")",
            folders == 0 ? null : Many(folders, "folder")
        }.Where(part => part is not null));
        frame.Put(4, 0, FitKeys(_width,
            "Roots: " + selectedSummary + (folders > 0
                ? " with their contents" : ""),
            "Roots: " + selectedSummary + (folders > 0
                ? " with contents" : ""),
            selectedSummary));
        // No caution appears in the recovery details view. Whether a caution is present moves the
        // body's first row from 5 to 6.
        string caution = review.Recovery && review.Details ? null
            : review.Device && folders > 0
            ? FitKeys(_width,
                "Folder contents are read during copy; they may change before publication.",
                "Folder contents are read during copy and may change.")
            : review.Recovery ? RecoveryRootCaution(review.Members)
            : null;
        if (caution is not null)
            frame.Put(5, 0, caution, tone: FrameTone.Warning, limit: _width);
        // Precedence: a Problem always wins, then the "checking" text until Reviewed is set and
        // the sources are ready, then a ready line for the mode.
        string message = review.Problem is not null
            ? TerminalText.Evidence(review.Problem)
            : review.Reviewed is null || !review.SourcesReady
            ? "Checking selected sources and the destination folder…"
            : review.Recovery
            ? review.Details
            ? "Ready. Each file appears in TARGET only once it is fully written."
            : "Ready. Each file appears in TARGET only once it is fully written; " +
                "F3 Details shows each root's source and state."
            : review.Device
            ? "Ready. Device identity and size are rechecked; content is not a frozen snapshot."
            : review.MixedLocal
            ? "Ready. Files use held Linux staging; each source and destination is checked again."
            : "Ready. Members are staged; links are skipped.";
        List<string> messageLines = TerminalText.WordWrap(message,
            Math.Max(1, _width - 1)).ToList();
        int messageRows = Math.Clamp(messageLines.Count, 1,
            Math.Max(1, Math.Min(3, _height - ModeCells)));
        if (messageLines.Count > messageRows)
            messageLines[messageRows - 1] = string.Concat(
                messageLines.Skip(messageRows - 1));
        // Layout from the bottom up: keys on _height-1, messages above them, status on
        // statusRow+1, semantics on statusRow. Example: _height 24, 2 message rows and sourceRow 5
        // give statusRow 19 and 13 body rows (rows 5 to 17), leaving row 18 blank.
        int statusRow = _height - 3 - messageRows, sourceRow = caution is null ? 5 : 6;
        int rows = review.BodyRows = Math.Max(1, statusRow - 1 - sourceRow);
        // Members must not be empty here, because Math.Clamp throws when its maximum (-1) is below
        // its minimum.
        review.InspectIndex = Math.Clamp(review.InspectIndex,
            0, review.Members.Count - 1);
        string status;
        if (review.Details)
        {
            // The details view builds (text, tone) evidence lines for the inspected root and shows
            // a window of `rows` of them, starting at DetailOffset.
            var member = review.Members[review.InspectIndex];
            // The trailing '/' is trimmed so the join has a single separator. For recovery,
            // RecoveryItemPath replaces this path below.
            string itemPath = _providers.For(member.Parent)
                .GetDisplayPath(member.Parent).TrimEnd('/') +
                "/" + member.Name;
            string destinationItem = Path.Join(review.Destination.Path, member.Name);

            string sourceKind = member.IsContainer ? "folder" : "file";
            // The volume text appears only when the parent has a Session. The file-system tag is
            // added only when `_recovery` reports one.
            string recoverySession = review.Recovery
                ? member.Parent.Session is { } volume
                    ? " in volume " + volume +
                        (_recovery.FileSystemOf(member.Parent) is { } tag
                            ? " (" + tag + ")" : "")
                    : ""
                : "";
            if (review.Recovery)
                itemPath = RecoveryItemPath(member.Parent, member.Name);
            string recoveryRoot = review.Recovery
                ? RecoveryRootSummary(member.RecoveryDetails) : "";
            // An ordinal greater than 0 shows as ordinal+1, so ordinal 1 reads "occurrence 2".
            var evidence = new List<(string Text, FrameTone Tone)>
            {
                ((review.Recovery
                        ? "SOURCE · " + sourceKind + recoverySession +
                            " of the read-only image"
                        : review.Device
                        ? "SOURCE · device " + sourceKind + ": its object, size and time"
                        : member.Parent.IsFileSystem
                        ? "SOURCE · exact reviewed local file"
                        : "SOURCE · exact archive " +
                            (member.IsContainer ? "folder" : "member")) +
                    (member.Ordinal > 0
                        ? " · occurrence " + UiCount(member.Ordinal + 1) : ""),
                    FrameTone.Muted)
            };
            int detailWidth = Math.Max(1, _width - 2);
            // The root summary goes above the source line. It gets Success tone when complete and
            // certain, Default for deleted folders, unknown state or volumes, and Error otherwise.
            if (recoveryRoot.Length > 0)
                evidence.InsertRange(0, TerminalText.WordWrap(recoveryRoot, detailWidth)
                    .Select(line => (line,
                        member.RecoveryDetails is RecoveryEntryTag
                        { State: RecoveryState.Complete, Uncertain: false }
                        ? FrameTone.Success : member.RecoveryDetails is
                        RecoveryEntryTag { DeletedFolder: true }
                        or RecoveryEntryTag { State: null }
                        or RecoveryVolumeTag
                        ? FrameTone.Default : FrameTone.Error)));
            evidence.AddRange(TerminalText.WordWrap(
                TerminalText.PathEvidence(itemPath), detailWidth)
                .Select(line => (line, FrameTone.Default)));
            if (review.Device)
            {
                // A missing provider identity is shown as "unavailable" and not left out.
                evidence.AddRange(TerminalText.WordWrap("Object ID  " +
                    TerminalText.Evidence(member.ProviderSourceIdentity ?? "unavailable"),
                    detailWidth).Select(line => (line, FrameTone.Muted)));
                evidence.Add((member.Kind == EntryKind.Directory
                    ? "Listed bytes  folder contents are checked as copied"
                    : "Listed bytes  " + UiCount(member.Size), FrameTone.Muted));
                // Modified is used as UTC ticks only within (0, DateTime.MaxValue.Ticks]. Any
                // other value shows "unavailable", so the DateTime constructor cannot throw.
                evidence.Add(("Listed UTC  " +
                    (member.Modified > 0 && member.Modified <= DateTime.MaxValue.Ticks
                    ? new DateTime(member.Modified, DateTimeKind.Utc)
                        .ToString("u", CultureInfo.InvariantCulture) : "unavailable"),
                    FrameTone.Muted));
            }
            evidence.Add(("DESTINATION · proposed name in TARGET", FrameTone.Muted));
            evidence.AddRange(TerminalText.WordWrap(TerminalText.PathEvidence(destinationItem),
                detailWidth).Select(line => (line, FrameTone.Target)));
            string detail;
            // Recovery evidence is appended only when non-empty. Its tones follow the summary
            // rules above, except that a complete, certain entry stays Default here.
            if (review.Recovery && (detail = RecoveryMemberEvidence(member)) is { Length: > 0 })
                evidence.AddRange(TerminalText.WordWrap(detail, detailWidth).Select(line =>
                    (line, member.RecoveryDetails is RecoveryEntryTag
                        { State: RecoveryState.Complete, Uncertain: false }
                        ? FrameTone.Default : member.RecoveryDetails is
                        RecoveryEntryTag { DeletedFolder: true }
                        or RecoveryEntryTag { State: null }
                        or RecoveryVolumeTag
                        ? FrameTone.Default : FrameTone.Error)));
            // Ranges are listed only when there is more than one. At most four are shown with
            // inclusive end offsets (offset 0x1000, length 0x200 prints 0x1000-0x11FF), and the
            // rest are counted in one line.
            if (review.Recovery &&
                member.RecoveryDetails is RecoveryEntryTag { ZeroFilled.Count: > 1 } zero)
            {
                foreach (var range in zero.ZeroFilled.Take(4))
                    evidence.Add(($"Zero-filled at file offsets 0x{range.Offset:X}-" +
                        $"0x{range.Offset + range.Length - 1:X} " +
                        $"({TerminalText.Bytes(range.Length)})", FrameTone.Warning));
                if (zero.ZeroFilled.Count > 4)
                    evidence.Add(("and " + Many(zero.ZeroFilled.Count - 4,
                        "more range"), FrameTone.Warning));
            }
            // The offset is clamped so the last page is full when possible. Example: 30 evidence
            // lines and 13 rows allow offsets 0 to 17.
            review.DetailOffset = Math.Clamp(review.DetailOffset,
                0, Math.Max(0, evidence.Count - rows));
            for (int i = 0; i < rows && i + review.DetailOffset < evidence.Count; i++)
            {
                var line = evidence[i + review.DetailOffset];
                frame.Put(sourceRow + i, 2, line.Text, limit: _width - 2,
                    tone: line.Tone);
            }
            string detailSummary = $"Root {UiCount(review.InspectIndex + 1)}/" +
                $"{UiCount(selected)}   Lines {UiCount(review.DetailOffset + 1)}-" +
                $"{UiCount(Math.Min(evidence.Count, review.DetailOffset + rows))}/" +
                UiCount(evidence.Count);
            // Shorter alternatives are passed so FitKeys can drop key hints on narrow terminals;
            // the bare summary is the last choice.
            status = FitKeys(_width,
                detailSummary + "   Up/Down PgUp/PgDn Scroll  Home/End Jump   " +
                    "Left/Right Root",
                detailSummary + "  Up/Down PgUp/PgDn Home/End  Left/Right Root",
                detailSummary + "  Up/Down PgUp/PgDn  Left/Right Root",
                detailSummary + "  Up/Down Left/Right", detailSummary);
        }
        else
        {
            // The offset is clamped first and then moved so InspectIndex stays on screen. Example:
            // 10 rows, InspectIndex 25 and offset 0 give offset 16, showing roots 17 to 26.
            review.Offset = Math.Clamp(review.Offset,
                0, Math.Max(0, review.Members.Count - rows));
            if (review.InspectIndex < review.Offset)
                review.Offset = review.InspectIndex;
            if (review.InspectIndex >= review.Offset + rows)
                review.Offset = review.InspectIndex - rows + 1;
            for (int i = 0; i < rows && i + review.Offset < review.Members.Count; i++)
            {
                int member = i + review.Offset;
                var item = review.Members[member];
                // With no ResultOrigin only the bare name is shown; otherwise the parent's display
                // path is put before it.
                string path = review.ResultOrigin is null
                    ? item.Name
                    : _providers.For(item.Parent).GetDisplayPath(item.Parent)
                        .TrimEnd('/') + "/" + item.Name;
                // Row numbers are 1-based, and "> " marks the inspected root.
                string marker = (member == review.InspectIndex ? "> " : "  ") + UiCount(member + 1) + ". ";
                string recovery = review.Recovery
                    ? RecoveryRootState(item.RecoveryDetails) : "";
                // A size is shown only for recovery files with a known (non-negative) size,
                // followed by the root's recovery state text.
                string size = (review.Recovery &&
                    item.Kind == EntryKind.File && item.Size >= 0
                    ? "  " + TerminalText.Bytes(item.Size) : "") + recovery;
                // The path is cut from its start to fit the width left after the marker and size,
                // with at least 4 cells. Selected tone overrides Error, which applies when the
                // state warns or the state text contains " inside".
                frame.Put(sourceRow + i, 0, marker +
                    TerminalText.TailCell(TerminalText.PathEvidence(path) +
                    (item.Kind == EntryKind.Directory ? "/" : ""),
                    Math.Max(4, _width - TerminalText.Width(marker) -
                    TerminalText.Width(size))) + size,
                    tone: member == review.InspectIndex ? FrameTone.Selected
                    : RecoveryStateWarns(item.RecoveryDetails) ||
                    recovery.Contains(" inside", StringComparison.Ordinal)
                        ? FrameTone.Error : FrameTone.Default, limit: _width);
            }
            // Both ends are capped at the selected count, so a short list does not overrun it.
            string listSummary = $"Roots {UiCount(Math.Min(selected, review.Offset + 1))}-" +
                $"{UiCount(Math.Min(selected, review.Offset + rows))}/{UiCount(selected)}";
            status = FitKeys(_width,
                listSummary + "   Up/Down Select   PgUp/PgDn Page   Home/End First/Last",
                listSummary + "   Up/Down Select   PgUp/PgDn Page   Home/End",
                listSummary + "   Up/Down Select   PgUp/PgDn Page",
                listSummary + "  Up/Down PgUp/PgDn", listSummary);
        }
        // The wording depends on whether any folder root was selected and on the conflict policy.
        // Any policy other than Ask is described as SKIP.
        string semantics = folders > 0 ? review.Conflicts == ConflictPolicy.Ask
            ? FitKeys(_width, "Existing files ASK in Operations; folders MERGE into matching folders.",
                "Files ASK in Operations; folders MERGE.")
            : FitKeys(_width, "Existing files SKIP; folders MERGE into matching folders.",
                "Files SKIP; folders MERGE.")
            : review.Conflicts == ConflictPolicy.Ask
            ? FitKeys(_width, "Existing names: ASK. The job waits in Operations for each decision.",
                "Existing names: ASK, each decided in Operations.")
            : FitKeys(_width, "Existing names: SKIP. Existing items stay as they are.", "Existing names: SKIP; they stay.");
        frame.Put(statusRow, 0, semantics, tone: FrameTone.Mark);
        frame.Put(statusRow + 1, 0, status, tone: FrameTone.Muted, limit: _width);
        // Messages use Error tone when a Problem is set, and Warning tone otherwise, including the
        // ready text.
        for (int i = 0; i < messageRows; i++)
            frame.Put(statusRow + 2 + i, 0, messageLines[i], tone: review.Problem is not null
                ? FrameTone.Error : FrameTone.Warning, limit: _width);
        // The verb follows the same mode order as the header, with Device and MixedLocal both
        // shown as "Copy".
        string choose = review.Recovery ? "Recover"
            : review.Device || review.MixedLocal ? "Copy" : "Extract";
        // In the details view F3 or Esc returns to the list; in the list Esc cancels.
        string escape = review.Details ? "F3/Esc List" : "F3 Details  Esc Cancel";
        frame.Put(_height - 1, 0, FitKeys(_width,
            "Enter " + choose + "  F2 Ask/Skip existing  " + escape,
            "Enter " + choose + "  F2 Ask/Skip  " + escape),
            tone: FrameTone.Accent);
    }

    /// <summary>
    /// Volumes and container entries add their Inside counts. A file entry counts once, in the
    /// first matching group: incomplete, then partial, then uncertain. Unavailable counts as
    /// uncertain. Returns null when every count is zero, so no caution row is drawn.
    /// </summary>
    private string RecoveryRootCaution(IReadOnlyList<ItemRef> members)
    {
        int partial = 0, uncertain = 0, incomplete = 0;
        foreach (ItemRef member in members)
        {
            if (member.RecoveryDetails is RecoveryVolumeTag volume)
            {
                partial += volume.Inside.Partial;
                uncertain += volume.Inside.Uncertain;
                incomplete += volume.Inside.Incomplete;
            }
            else if (member.RecoveryDetails is RecoveryEntryTag direct)
            {
                if (member.IsContainer)
                {
                    partial += direct.Inside.Partial;
                    uncertain += direct.Inside.Uncertain;
                    incomplete += direct.Inside.Incomplete;
                }
                else if (RecoveryIncomplete(direct))
                    incomplete++;
                else if (direct.State == RecoveryState.Partial)
                    partial++;
                else if (direct.State == RecoveryState.Unavailable
                    || (direct.State == RecoveryState.Complete && direct.Uncertain))
                    uncertain++;
            }
        }
        if (partial == 0 && uncertain == 0 && incomplete == 0) return null;
        // Two phrasings are offered to FitKeys. Example: 2 partial and 1 uncertain give "<2 files>
        // partly lost: missing ranges are zero-filled; <1 file> uncertain: check the recovered
        // bytes."
        string precise = string.Join("; ", new[]
        {
            partial == 0 ? null : Many(partial, "file") +
                " partly lost: missing ranges are zero-filled",
            incomplete == 0 ? null : Many(incomplete, "file") +
                " incomplete: bytes not found are zero-filled",
            uncertain == 0 ? null : Many(uncertain, "file") +
                " uncertain: check the recovered bytes"
        }.Where(part => part is not null)) + ".";
        string compact = string.Join(", ", new[]
        {
            partial == 0 ? null : UiCount(partial) +
                " partly lost (zero-filled gaps)",
            incomplete == 0 ? null : UiCount(incomplete) +
                " incomplete (zero-filled gaps)",
            uncertain == 0 ? null : UiCount(uncertain) + " uncertain"
        }.Where(part => part is not null)) + ".";
        return FitKeys(_width, precise, compact);
    }

    /// <summary>
    /// Never asks for fewer than 4 cells, even when the width is smaller.
    /// </summary>
    private static string QuotedTail(string path, int cells) =>
        TerminalText.ReviewPath(path, Math.Max(4, cells));

    /// <summary>
    /// The test hooks use generation 0, so the keys they add or check match only facts stored under
    /// generation 0.
    /// </summary>
    internal void WantFactsForTests(string path) =>
        _factsWanted.Add((0, path));
    internal bool FactsReadForTests(string path) => _facts.ContainsKey((0, path));
    internal DeviceIoScheduler IoForTests => _io;
    // Deterministic test hook; production uses a human-action bound.
    internal TimeSpan FactsDeadline { get; set; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// By default a target is missing when it exists neither as a directory nor as a file. Tests
    /// can replace this reader.
    /// </summary>
    internal Func<string, (bool Missing, bool Directory)> LinkTargetReader { get; set; } =
        target => (!Directory.Exists(target) && !File.Exists(target),
            Directory.Exists(target));
    /// <summary>
    /// The "link-target:" prefix keeps target reads off the "facts:" lane names even for the same
    /// mount.
    /// </summary>
    internal static string LinkTargetLane(string target) =>
        "link-target:" + LaneMount(NormalizedTarget(target));

    private static string NormalizedTarget(string target)
    {
        // A path that GetFullPath rejects is kept as given, so lane naming still works.
        try { return Path.GetFullPath(target); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
            or PathTooLongException) { return target; }
    }

    internal static string FactsLane(string path) => "facts:" + LaneMount(path);

    // Never blocks: answers from the exact cache, otherwise queues the
    // exact path for a later read and returns nothing.
    private TerminalEntryFacts FactsFor(ListingModel listing, in EntryData entry)
    {
        // Only file and directory entries of real filesystem listings outside archives get facts.
        // The key includes Generation, so a refreshed listing does not reuse older facts.
        if ((entry.Kind is not (EntryKind.File or EntryKind.Directory))
            || listing.Location is not { } location || !location.IsFileSystem
            || InArchive(listing)) return null;
        var key = (listing.Generation, Path.Join(location.Path, entry.Name));
        if (_facts.TryGetValue(key, out var cached)) return cached;
        // The queue is capped at 256 keys and holds no duplicates. A miss that finds the queue
        // full is not queued; a later call queues it once there is room.
        if (_factsWanted.Count < 256 && !_factsWanted.Contains(key))
            _factsWanted.Add(key);
        return null;
    }

    private void ReadWantedFacts()
    {
        if (_factsWanted.Count == 0 || _disposed) return;
        // Past 8192 entries the whole cache is dropped and not trimmed, so entries are read again
        // on demand.
        if (_facts.Count > 8192) _facts.Clear();
        long now = Clock();
        // ToList fixes the groups before `_factsWanted` is changed inside the loop. Keys on busy
        // lanes or lanes in backoff stay queued for a later pass.
        foreach (var group in _factsWanted.GroupBy(
            key => FactsLane(key.Path)).ToList())
        {
            var lane = _factsLanes.TryGetValue(group.Key, out var current)
                ? current : (Busy: false, NextAllowed: 0L, Backoff: 1000L);
            if (lane.Busy || now < lane.NextAllowed) continue;
            var batch = group.ToArray();
            _factsWanted.RemoveAll(key => FactsLane(key.Path) == group.Key);
            // The lane is marked busy before the read starts. The task is not awaited; results
            // come back through `_owner.TryPost`.
            _factsLanes[group.Key] = (true, lane.NextAllowed, lane.Backoff);
            ReadFactsAsync(batch, group.Key);
        }
    }

    private async Task ReadFactsAsync((int Generation, string Path)[] batch, string lane)
    {
        var read = new TerminalEntryFacts[batch.Length];
        int done = 0;
        bool late = false;
        using var deadline = new CancellationTokenSource(FactsDeadline);
        try
        {
            await _io.Run(lane, IoPriority.Background, ct =>
            {
                // `done` is published after each item with Volatile.Write, so a batch cut off by
                // the deadline still reports how many items are valid.
                for (int i = 0; i < batch.Length && !ct.IsCancellationRequested; i++)
                {
                    read[i] = TerminalEntryFacts.Read(batch[i].Path);
                    Volatile.Write(ref done, i + 1);
                }
                return done;
            }, deadline.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { late = true; }
        int readCount = Volatile.Read(ref done);
        _owner.TryPost(() =>
        {
            var old = _factsLanes.TryGetValue(lane, out var current) ? current :
                (Busy: false, NextAllowed: 0L, Backoff: 1000L);
            // A late batch pushes NextAllowed back by Backoff and doubles Backoff up to a cap of
            // 30000 (1000, 2000, 4000, …). Success resets the lane. The lane is updated even after
            // disposal, so it is never left busy.
            _factsLanes[lane] = late
                ? (Busy: false, NextAllowed: Clock() + old.Backoff,
                    Backoff: Math.Min(old.Backoff * 2, 30000))
                : (Busy: false, NextAllowed: 0L, Backoff: 1000L);
            if (_disposed) return;
            // Only the first readCount results are stored. Each one with a LinkTarget starts a
            // target read.
            for (int i = 0; i < readCount; i++)
            {
                _facts[batch[i]] = read[i];
                if (read[i] is { } facts && facts.LinkTarget is { } target)
                    ReadLinkTargetAsync(batch[i], facts, target);
            }
            Changed?.Invoke();
        });
    }

    private async Task ReadLinkTargetAsync(
        (int Generation, string Path) key, TerminalEntryFacts facts, string target)
    {
        // A relative target is resolved against the link's own directory.
        string full = NormalizedTarget(Path.IsPathRooted(target) ? target :
            Path.Join(Path.GetDirectoryName(key.Path), target));
        string lane = LinkTargetLane(full);
        // While the lane is marked hung, the request is saved as a retry closure and replayed when
        // the stalled read finally returns.
        if (_hungTargetLanes.TryGetValue(lane, out var waiters))
        {
            waiters.Add(() => ReadLinkTargetAsync(key, facts, target));
            return;
        }
        var reader = LinkTargetReader;
        int started = 0, finished = 0;
        using var deadline = new CancellationTokenSource(FactsDeadline);
        (bool Missing, bool Directory) state;
        try
        {
            state = await _io.Run(lane, IoPriority.Background, _ =>
            {
                // `started` and `finished` let the failure path tell a reader still running from a
                // request that never ran. The finally block posts the release of queued retries.
                Volatile.Write(ref started, 1);
                try { return reader(full); }
                finally
                {
                    Volatile.Write(ref finished, 1);
                    _owner.TryPost(() =>
                    {
                        if (!_hungTargetLanes.Remove(
                            lane, out var pending) || _disposed) return;
                        foreach (var then in pending) then();
                    });
                }
            }, deadline.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The lane is marked hung only when the reader started but has not finished. The
            // posted check reads `finished` again, so a read that ended in between leaves no mark.
            if (Volatile.Read(ref started) == 1 &&
                Volatile.Read(ref finished) == 0)
                _owner.TryPost(() =>
                {
                    if (Volatile.Read(ref finished) == 0)
                        _hungTargetLanes.TryAdd(lane, []);
                });
            return;
        }
        _owner.TryPost(() =>
        {
            // The target state is applied only if the cache still holds this same facts instance,
            // so a newer read or a cleared cache is not overwritten.
            if (_disposed || !_facts.TryGetValue(key, out var current) ||
                !ReferenceEquals(current, facts)) return;
            _facts[key] = facts with
            { TargetMissing = state.Missing, TargetIsDirectory = state.Directory };
            Changed?.Invoke();
        });
    }

    private string MarkerFor(ListingModel listing, in EntryData entry)
    {
        // Archive entries always show "/". Otherwise cached facts decide, and FactsFor queues a
        // read on a miss. Until that read lands, the marker falls back to the entry's link and
        // directory flags.
        if (entry.Has(EntryFlags.Archive)) return "/";
        if (FactsFor(listing, in entry) is { } facts) return facts.Marker;
        return entry.Has(EntryFlags.Link) ? "@" :
            entry.Kind == EntryKind.Directory ? "/" : "";
    }
}
