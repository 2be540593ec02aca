/*
 * Tests a cabinet by decoding every folder and counts each member as passed, decoded without
 * checksum, damaged, not checked or unavailable. Members are first bucketed by folder. Within a
 * folder they are sorted by where their data ends, and a member is settled once the decoded output
 * reaches that end. Members left over after a decode error or early stop are reported as damaged.
 * Flags gathered along the way (danger, commitFailed) also decide whether to report why the
 * writing command would refuse a single cabinet. A cabinet covered by a set returns at once with
 * zero counts.
 */
using LanteZo.Core.Archives;
using LanteZo.Core.Archives.Cab;
using LanteZo.Core.Jobs;
using LanteZo.Archives.Writing;

namespace LanteZo.Archives.Cab;

internal static class CabTester
{
    /// <summary>
    /// Caps member detail lines and folder damage lines combined; anything beyond the cap is only
    /// counted and reported as omitted.
    /// </summary>
    internal const int MaxDetailLines = 200;

    internal static ArchiveTestReport Run(string path, ICabFileAccess files, IProgress<long>? progress, CancellationToken ct, bool canWrite = false)
    {
        using var reader = CabReader.Open(path, files, ct);
        {
            // For a cabinet that belongs to a set, nothing is decoded: the report carries only the
            // set and the volumes found.
            if (reader.CoveredBy is { } set)
            {
                reader.Rediscover();
                return new ArchiveTestReport(0, 0, 0, 0, 0, set, Array.Empty<ArchiveTestLine>())
                {
                    Volumes = reader.TestVolumes,
                };
            }
            var layout = reader.Layout;
            var members = new List<int>[layout.FolderCount];
            int passed = 0, decodedOnly = 0, damaged = 0, notChecked = 0, unavailable = 0;
            int eligibleDetails = 0;
            long reported = 0, oversized = 0;
            // Starts true for table damage or an incomplete read, and becomes true later for
            // folder corruption that no member explains; while true, the empty-cabinet line is
            // suppressed.
            bool fileRecordAtRisk = layout.TableDamage.Length != 0 || reader.IncompleteReason != null;
            bool commitFailed = false, danger = false;
            // Keyed by the negated member index, so the heap top is the highest index kept;
            // AddDetail uses this to keep the lowest indexes.
            var memberDetails = new PriorityQueue<MemberDetail, int>();
            List<FolderDetail> folderDetails = new(MaxDetailLines);
            // Marks folders that had a member whose data lies in a missing set cabinet; this is
            // checked after decoding so such folders are not reported as separate folder damage.
            var setUnavailable = new bool[layout.FolderCount];
            for (int i = 0; i < layout.Members.Length; i++)
            {
                if (i % 1024 == 0) ct.ThrowIfCancellationRequested();
                var member = layout.Members[i];
                // Members outside any folder or in an unavailable cabinet are reported here and
                // never reach the decode loop.
                if (member.SetUnavailable) { Member(i, "This file's data begins or continues in a cabinet of the set that is missing or does not fit the set."); if (member.Folder is not null) setUnavailable[member.Folder.Number] = true; continue; }
                if (member.Folder is null) { Member(i, "This file's data lies outside the part of the cabinet it belongs to: the cabinet is damaged."); continue; }
                (members[member.Folder.Number] ??= new()).Add(i);
            }
            var buffer = new byte[32768];
            var decoderSet = new CabDecoderSet();
            foreach (var folder in layout.Folders)
            {
                ct.ThrowIfCancellationRequested();
                if (folder.MissingStart) continue;
                var gathered = members[folder.Number] ?? new List<int>();
                ushort comp = folder.Compression;
                string? unsupported = null;
                // An unsupported method is not fatal: its blocks are still walked for framing, and
                // its members are counted as not checked.
                try { CabFolderDecoder.CheckMethod(comp); }
                catch (InvalidDataException) { unsupported = CabTexts.Method(comp, true); }
                // Without data blocks and without a missing end, there is nothing to decode; the
                // folder is skipped when it also has no members.
                bool readable = folder.MissingEnd || folder.Runs.Any(run => run.CCFData != 0);
                if (!readable && gathered.Count == 0) continue;
                // Sorting by end offset lets commit settle members with a single forward pointer
                // as produced grows.
                gathered.Sort((a, b) => FolderEnd(a).CompareTo(FolderEnd(b)));
                int next = 0;
                int seenBlocks = 0, declaredFrame = 0;
                long produced = 0, lastUncheckedEnd = 0;
                int framed = CabFormat.FdiBlockLimit(comp);
                // When the method keeps history across blocks, any earlier block without a
                // checksum taints all later output, so only non-shared methods can pass members
                // that start after that block.
                bool historyShared = CabFormat.Method(comp) != 0;
                // Records the uncompressed size of the frame being read; it is reset before each
                // read, so after a failure it still holds the size of the failed frame.
                Action<long, int, long, int> frame = (_, plain, _, _) => declaredFrame = plain;
                // A file is committed only once the decoded data covers its end.
                Action commit = () =>
                {
                    // Example: with members ending at 100 and 300, after 256 bytes only the first
                    // is settled; the second waits for the next block.
                    while (next < gathered.Count && FolderEnd(gathered[next]) <= produced)
                    {
                        var index = gathered[next++]; var e = layout.Members[index].Entry;
                        if (e.CbFile == 0) passed++;
                        else if (unsupported is not null) { notChecked++; AddDetail(index, true, unsupported); }
                        else if (lastUncheckedEnd == 0 || (!historyShared && (long)e.UoffFolderStart >= lastUncheckedEnd)) passed++;
                        else decodedOnly++;
                    }
                };
                var blocks = new CabSetBlocks(folder, ct.ThrowIfCancellationRequested, frame);
                var decoder = !readable ? null
                    : unsupported is null ? new CabFolderDecoder(comp, blocks, folder.Number + 1, false, decoderSet)
                    : CabFolderDecoder.Walk(blocks, folder.Number + 1, decoderSet);
                InvalidDataException? corruption = null;
                bool pendingPad = false;
                using (decoder)
                {
                    // The first call settles zero-length members at folder offset 0 before any
                    // block is read.
                    commit();
                    while (decoder is not null)
                    {
                        ct.ThrowIfCancellationRequested();
                        declaredFrame = 0;
                        int produced8;
                        try { produced8 = decoder.ReadBlock(buffer); }
                        catch (InvalidDataException error) { corruption = error; break; }
                        if (produced8 == 0) break;
                        // Padding means the decoder consumed fewer bytes than the block payload
                        // holds.
                        bool padding = decoder.LastConsumed != decoder.LastPayloadLength;
                        danger |= pendingPad && !commitFailed;
                        // Exactly one leftover byte with PadPending is tolerated for now; if
                        // another block or an error follows, it counts as danger. Any other
                        // padding counts as danger at once. Once a folder has failed, padding no
                        // longer raises danger.
                        pendingPad = padding && decoder.PadPending && decoder.LastConsumed + 1 == decoder.LastPayloadLength;
                        danger |= padding && !pendingPad && !commitFailed;
                        // Checked sums throw on overflow instead of wrapping; progress counts only
                        // folders whose method is supported.
                        produced = checked(produced + produced8); if (unsupported is null) { reported = checked(reported + produced8); progress?.Report(reported); }
                        if (decoder.LastPayloadLength > framed) oversized++;
                        // A change in the count of blocks without a checksum moves the unchecked
                        // boundary to the current output end.
                        if (decoder.BlocksWithoutChecksum != seenBlocks) { seenBlocks = decoder.BlocksWithoutChecksum; lastUncheckedEnd = produced; }
                        commit();
                    }
                    if (corruption is not null) { danger |= pendingPad && !commitFailed; commitFailed = true; }
                    bool missedData = false;
                    var detail = corruption?.Message ?? "This file's data lies outside the part of the cabinet it belongs to: the cabinet is damaged.";
                    // A member counts as hit by the failure if it has data and starts before the
                    // end of the failed frame; with no frame size known, every remaining non-empty
                    // member counts.
                    long limit = declaredFrame == 0 ? long.MaxValue : checked(produced + declaredFrame);
                    while (next < gathered.Count)
                    {
                        int index = gathered[next];
                        var entry = layout.Members[index].Entry;
                        missedData |= entry.CbFile != 0 && (long)entry.UoffFolderStart < limit;
                        Member(index, detail);
                        next++;
                    }
                    missedData |= setUnavailable[folder.Number] && detail == "This file's data begins or continues in a cabinet of the set that is missing or does not fit the set.";
                    // Folder damage is reported separately only when a decode error hit no
                    // member's data.
                    if (corruption is not null && !missedData)
                    {
                        if (reader.IncompleteReason is null || detail != "This file's data begins or continues in a cabinet of the set that is missing or does not fit the set.")
                        {
                            fileRecordAtRisk = true;
                            eligibleDetails++;
                            if (folderDetails.Count < MaxDetailLines)
                                folderDetails.Add(new(folder.Number + 1, detail));
                        }
                    }
                }
            }
            var name = System.IO.Path.GetFileName(path);
            var lines = new List<ArchiveTestLine>();
            int memberCount = layout.Members.Length;
            if (memberCount == 0 && !fileRecordAtRisk) Line(CabTexts.TestEmpty(CabTexts.ShortName(name)));
            if (passed != 0) Line(CabTexts.TestPassed(CabTexts.ShortName(name), passed, memberCount));
            if (decodedOnly != 0) lines.Add(new(IssueSeverity.Warning, null, CabTexts.TestWithoutChecksum(CabTexts.ShortName(name), decodedOnly)));
            // Error lines are listed in member order, independent of heap order.
            var sortedDetails = memberDetails.UnorderedItems.Select(item => item.Item1).OrderBy(detail => detail.Index).ToArray();
            foreach (var detail in sortedDetails.Where(detail => !detail.Unsupported))
            {
                string entryName = Name(detail.Index);
                lines.Add(new(IssueSeverity.Error, entryName, ArchiveTestTexts.SourceFailed(entryName, detail.Detail)));
            }
            // Folder lines get only the slots left after member details. Example: 180 member
            // details leave 20 of the 200 slots.
            int folderCount = Math.Min(folderDetails.Count, MaxDetailLines - sortedDetails.Length);
            for (int i = 0; i < folderCount; i++)
            {
                var detail = folderDetails[i];
                lines.Add(new(IssueSeverity.Error, null, CabTexts.TestFolderDamage(CabTexts.ShortName(name), detail.Number, detail.Detail)));
            }
            foreach (var detail in layout.TableDamage)
                lines.Add(new(IssueSeverity.Error, null, CabTexts.TestTableDamage(CabTexts.ShortName(name), detail)));
            foreach (var detail in sortedDetails.Where(detail => detail.Unsupported))
            {
                string entryName = Name(detail.Index);
                lines.Add(new(IssueSeverity.Warning, entryName, CabTexts.TestUnsupported(CabTexts.ShortName(entryName), detail.Detail)));
            }
            if (oversized != 0) Line(CabTexts.TestOversize(CabTexts.ShortName(name), oversized));
            if (reader.IncompleteReason is { } incomplete)
                lines.Add(new(IssueSeverity.Error, null, CabTexts.TestIncomplete(CabTexts.ShortName(name), incomplete, unavailable)));
            if (reader.Signed) Line(CabTexts.TestSigned(CabTexts.ShortName(name)));
            // The read-only cabinet never changes: report only why the writing
            // command would still refuse this particular cabinet.
            if (canWrite && !reader.IsSet)
            {
                var volume = reader.PrimaryVolume;
                var source = new CabStreamSource(volume.Stream);
                // Header rules are checked first, then block rules; decode danger and then decode
                // failure apply only when neither rule gives a finding.
                CabFinding? finding = CabRules.ClassifyHeader(volume.Header, source.Length) ?? CabRules.ClassifyBlocks(source, volume.Header, ct, out var facts);
                finding ??= danger
                    ? new(CabRefusal.Preprocessed)
                    : commitFailed
                        ? new(CabRefusal.DamagedInDetail)
                        : null;
                // Refusals caused by damage point back to the lines above rather than repeating a
                // rule text.
                if (finding is { } refusal) Line(CabTexts.TestRefusal(refusal.Rule == CabRefusal.PreprocessorAfterData || refusal.Rule == CabRefusal.DamagedInDetail ? "LanteZo does not change this cabinet, because of the damage reported above." : CabRules.Text(refusal.Rule)));
            }

            // Example: 250 eligible details, 200 kept member lines, 0 folder lines gives 50
            // omitted.
            int omitted = eligibleDetails - sortedDetails.Length - folderCount;
            if (omitted > 0) Line(CabTexts.TestOmitted(omitted));
            reader.Rediscover();
            return new(memberCount, passed, decodedOnly, damaged, notChecked, null, lines, fileRecordAtRisk) { Volumes = reader.TestVolumes };

            long FolderEnd(int index)
            {
                var entry = layout.Members[index].Entry;
                return (long)entry.UoffFolderStart + entry.CbFile;
            }

            string Name(int index)
            {
                var entry = layout.Members[index].Entry;
                return CabNames.Decode(entry.NameBytes.Span, entry.Attribs, out _, out _);
            }

            // When the read is incomplete, a missing set cabinet makes a member unavailable
            // instead of damaged, and it gets no detail line.
            void Member(int index, string error)
            {
                if (reader.IncompleteReason != null && error == "This file's data begins or continues in a cabinet of the set that is missing or does not fit the set.")
                {
                    notChecked++;
                    unavailable++;
                    return;
                }
                damaged++;
                AddDetail(index, false, error);
            }

            // Every call counts toward eligibleDetails. When full, a new entry replaces the
            // highest kept index only if its own index is lower.
            void AddDetail(int index, bool unsupported, string detail)
            {
                eligibleDetails++;
                if (memberDetails.Count < MaxDetailLines)
                {
                    memberDetails.Enqueue(new MemberDetail(index, unsupported, detail), -index);
                    return;
                }
                if (memberDetails.TryPeek(out _, out var priority) && -index > priority)
                    memberDetails.EnqueueDequeue(new MemberDetail(index, unsupported, detail), -index);
            }

            void Line(string text) => lines.Add(new(IssueSeverity.Info, null, text));
        }
    }

    /// <summary>
    /// Detail queued for one member; Unsupported separates warning lines from error lines.
    /// </summary>
    readonly record struct MemberDetail(int Index, bool Unsupported, string Detail);
    readonly record struct FolderDetail(int Number, string Detail);
}
