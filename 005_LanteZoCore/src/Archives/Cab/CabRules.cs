using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace LanteZo.Core.Archives.Cab;
/// <summary>
/// Decides whether a cabinet can be written back, and explains a refusal: the header
/// and directory checks, the block checks, and the texts shown to the user.
/// </summary>
internal static class CabRules
{
    /// <summary>
    /// How many block records a scan reads between two cancellation checks. The count
    /// of records is caller-controlled, so a cancelled scan must not have to run to its end.
    /// </summary>
    internal const int CancelEveryRecords = 4096;

    /// <summary>
    /// Ties the reassembled folders to the stored sizes. Returns null when every block
    /// was readable, the folders add up to the sizes the directory states and every
    /// file ends inside its folder. Otherwise names the piece of data that is wrong:
    /// the damaged blocks before the folder layout, and within the folders first the
    /// ones whose lengths cannot be measured, then files behind their folder's end,
    /// then data between folders, then data behind the last one.
    /// </summary>
    internal static CabFinding? ClassifyBlocks(
        ICabSource source,
        CabHeader header,
        CancellationToken cancellationToken,
        out CabBlockFacts facts)
    {
        // Checked once before the first read, so a scan that is already cancelled reads nothing.
        cancellationToken.ThrowIfCancellationRequested();

        // Areas are bounded by the source length rather than the stated cabinet size, so no block
        // read can go past the end of the file.
        bool[] damaged = DamagedRuns(header, source.Length, out long[] runEnds);

        int folders = header.Folders.Count;
        long[] plain = new long[folders];
        long[] packed = new long[folders];
        int[] oversized = new int[folders];
        // facts wraps the same three arrays the loop fills, so the caller sees the sums even when
        // a finding is returned. A folder that is damaged or has no blocks keeps zeros.
        facts = new CabBlockFacts(plain, packed, oversized);

        var buffer = new CabReadBuffer(source);
        // Each block record is an 8-byte header followed by the per-block reserve. With a 4-byte
        // reserve, a record takes 12 bytes before its packed data.
        int recordSize = 8 + header.CbCFData;
        // The first folder's data must begin right after the file table.
        long expected = header.FileTableEnd;
        // Stays -1 when no folder has blocks, so data behind the tables is then reported without a
        // folder.
        int lastMeasured = -1;
        // Counts records across all folders, so the cancellation cadence does not restart for each
        // folder.
        int headerRecords = 0;

        // Each of these holds the first folder index that showed the problem, or -1 for none.
        // Findings are collected in one pass and ranked afterwards.
        int firstDamaged = -1;
        int crossesLimit = -1;
        int badPlain = -1;
        int falseDone = -1;
        int oversizedBlock = -1;
        int imperfectSplit = -1;
        int notFollowing = -1;

        for (int index = 0; index < folders; index++)
        {
            if (index % 1024 == 0) cancellationToken.ThrowIfCancellationRequested();

            CabFolderEntry folder = header.Folders[index];
            if (damaged[index])
            {
                // Already known not to fit; the rest of the folder cannot be trusted at
                // all, so remember the first one and keep scanning.
                if (firstDamaged < 0) firstDamaged = index;
                continue;
            }

            // Folders are walked in table order, so a folder whose data lies before an earlier
            // folder's data is also reported as not following.
            long position = folder.CoffCabStart;
            // A folder that does not start where the measured data before it ended is
            // remembered as a layout finding.
            if (position != expected && notFollowing < 0) notFollowing = index;

            // A folder without blocks keeps zero lengths and does not move the expected position.
            if (folder.CCFData != 0)
            {
                // A folder's length is only the sum of its blocks' own lengths, and a block
                // may state any packed length, so every length is checked against the
                // cabinet before it is used.
                long limit = runEnds[index];
                int unpackedLimit = CabFormat.FdiBlockLimit(folder.TypeCompress);
                bool fixedBlocks = CabFormat.Method(folder.TypeCompress) == CabFormat.MethodNone;
                for (int i = 0; i < folder.CCFData; i++)
                {
                    // The test runs on the first record and then on every 4096th.
                    if (headerRecords++ % CancelEveryRecords == 0)
                        cancellationToken.ThrowIfCancellationRequested();

                    // The block header and its reserve must fit before the header is read.
                    if (recordSize > limit - position)
                    {
                        // Once a block runs past its area, the rest of the folder cannot be
                        // located, so this folder's scan stops. Its partial sums are not used
                        // here, because this finding is returned before the file checks.
                        if (crossesLimit < 0) crossesLimit = index;
                        break;
                    }

                    // Only the 8 fixed bytes are read. The reserve behind them is stepped over
                    // through the record size.
                    CabBlockHeader block = CabBlockHeader.Read(buffer.At(position, 8, limit));
                    // Kept in long and compared against limit - position, so neither the sum nor
                    // the end position can overflow. With no reserve and 0x8000 packed bytes, a
                    // record spans 32776 bytes.
                    long size = (long)recordSize + block.Packed;
                    if (size > limit - position)
                    {
                        if (crossesLimit < 0) crossesLimit = index;
                        break;
                    }

                    int unpacked = block.Plain;
                    // Unpacked lengths must lie in 1..0x8000. A block outside that range is still
                    // summed so the scan can go on.
                    if (badPlain < 0 && (unpacked > 0x8000 || unpacked == 0)) badPlain = index;
                    // A stored block holds its data as is, so its two lengths are equal.
                    if (fixedBlocks && block.Packed != block.Plain && falseDone < 0) falseDone = index;
                    // Every block of a folder but the last one must be a full 0x8000 bytes.
                    if (i != folder.CCFData - 1 && block.Plain < 0x8000 && imperfectSplit < 0)
                        imperfectSplit = index;
                    // A block whose packed length exceeds what the method's decompressor
                    // accepts is counted.
                    if (block.Packed > unpackedLimit)
                    {
                        oversized[index]++;
                        if (oversizedBlock < 0) oversizedBlock = index;
                    }

                    // Summed even for blocks already flagged. Only a result with no earlier
                    // finding relies on the total.
                    plain[index] += block.Plain;
                    position += size;
                }

                // The folder's packed length is the span its blocks cover.
                packed[index] = position - folder.CoffCabStart;
                // Only the end of a folder with blocks establishes what must follow it.
                expected = position;
                // Remembered so that a mismatch with the stated size can be pinned to the last
                // folder that was measured.
                lastMeasured = index;
            }
        }

        // Damage ranks first, then blocks crossing their area, then bad unpacked lengths, then
        // stored blocks with unequal lengths. All of these are reported as an invalid archive.
        if (firstDamaged >= 0)
            return new CabFinding(CabRefusal.InvalidArchive, firstDamaged, -1);
        if (crossesLimit >= 0)
            return new CabFinding(CabRefusal.InvalidArchive, crossesLimit, -1);
        if (badPlain >= 0)
            return new CabFinding(CabRefusal.InvalidArchive, badPlain, -1);
        if (falseDone >= 0)
            return new CabFinding(CabRefusal.InvalidArchive, falseDone, -1);

        // File ends are checked before the layout findings, so a file reaching past its folder is
        // reported as damage even when the layout is also off.
        long[] folded = new long[folders];
        for (int index = 0; index < header.Files.Count; index++)
        {
            if (index % 1024 == 0) cancellationToken.ThrowIfCancellationRequested();
            CabFileEntry entry = header.Files[index];
            // Files pointing outside the folder table are skipped here; the header checks refuse
            // them.
            if (entry.IFolder >= folders) continue;

            // Summed in long so offset plus length cannot wrap. For example, 0xFFFFFF00 plus 0x200
            // is 0x100000100.
            long end = (long)entry.UoffFolderStart + entry.CbFile;
            if (end > plain[entry.IFolder])
                return new CabFinding(CabRefusal.InvalidArchive, entry.IFolder, index);

            // folded keeps the furthest file end in each folder. Bytes behind it belong to no
            // file.
            folded[entry.IFolder] = Math.Max(folded[entry.IFolder], end);
        }

        if (notFollowing >= 0)
            return new CabFinding(CabRefusal.NonStandardLayout, notFollowing, -1);
        // The end of the last measured folder must equal the stated cabinet size. Anything else is
        // data behind the last folder, or a size that does not match it.
        if (expected != (long)header.CbCabinet)
            return new CabFinding(CabRefusal.NonStandardLayout, lastMeasured, -1);
        if (imperfectSplit >= 0)
            return new CabFinding(CabRefusal.NonStandardLayout, imperfectSplit, -1);
        if (oversizedBlock >= 0)
            return new CabFinding(CabRefusal.OversizedBlock, oversizedBlock, -1);

        // Only the tail of each folder is checked here; gaps between files are found by the header
        // checks. plain never falls below folded at this point, since a file past its folder's end
        // has already returned.
        for (int index = 0; index < folders; index++)
        {
            if (plain[index] > folded[index])
                return new CabFinding(CabRefusal.UnownedBytes, index, -1);
        }

        return null;
    }


    /// <summary>
    /// Which folders' data areas cannot hold the blocks they claim: folders that share
    /// a start, that start inside the tables, or whose blocks cannot fit before the
    /// next folder's start or the end of the file.
    /// </summary>
    internal static bool[] DamagedRuns(CabHeader header, long limit) =>
        DamagedRuns(header, limit, out _);


    /// <summary>
    /// Returns a damage flag for each folder and, in runEnds, the end of the area that folder's
    /// blocks may use. Folders without blocks stay false, with an end of 0.
    /// </summary>
    internal static bool[] DamagedRuns(CabHeader header, long limit, out long[] runEnds)
    {
        var damaged = new bool[header.Folders.Count];
        runEnds = new long[damaged.Length];
        // Folders with blocks, ordered by where their data begins; each one's area ends
        // where the next one begins.
        int[] order = Enumerable.Range(0, damaged.Length)
            .Where(index => header.Folders[index].CCFData != 0)
            .OrderBy(index => header.Folders[index].CoffCabStart)
            .ToArray();
        int recordSize = 8 + header.CbCFData;
        int cursor = 0;
        while (cursor < order.Length)
        {
            // Folders sharing a start are grouped, and every folder in such a group is marked
            // damaged.
            int first = cursor++;
            long start = header.Folders[order[first]].CoffCabStart;
            while (cursor < order.Length && header.Folders[order[cursor]].CoffCabStart == start) cursor++;

            // The area ends at the next distinct start or at the end of the file, whichever comes
            // first.
            long end = cursor < order.Length ? Math.Min(limit, (long)header.Folders[order[cursor]].CoffCabStart) : limit;
            for (int k = first; k < cursor; k++)
            {
                int index = order[k];
                runEnds[index] = end;
                // A block needs at least its record even with no packed data, so count times
                // record size is the smallest area that can hold the folder. For example, 3 blocks
                // with a 4-byte reserve need 36 bytes.
                damaged[index] = cursor - first > 1
                    || start < header.FileTableEnd
                    || ((long)header.Folders[index].CCFData * recordSize) > (end - start);
            }
        }

        return damaged;
    }

    /// <summary>
    /// Checks the header, the folder table and the file table in a fixed order, and
    /// names the first thing a write-back cannot keep.
    /// </summary>
    internal static CabFinding? ClassifyHeader(CabHeader header, long fileLength)
    {
        IReadOnlyList<CabFolderEntry> folders = header.Folders;
        IReadOnlyList<CabFileEntry> files = header.Files;
        // Any of these makes the header itself unusable, so it is refused before every other rule.
        if (header.FileTableDamage is not null
            || header.CbCabinet > fileLength
            || header.CbCFHeader > 60000)
        {
            return Header(CabRefusal.InvalidHeader);
        }

        if ((header.Flags & (CabFormat.FlagPrevCabinet | CabFormat.FlagNextCabinet)) != 0) return Header(CabRefusal.SetMember);

        // Folder indexes from 0xFFFD up are refused as set membership here, before the
        // out-of-range check below would report them as damage.
        if (FirstFile(entry => entry.IFolder >= 0xFFFD) is { } set)
            return AtFile(CabRefusal.SetMember, set);

        // Only the three lowest flag bits are accepted.
        if ((header.Flags & ~0x7) != 0) return Header(CabRefusal.UnknownHeaderFlags);
        if ((header.Reserved1 | header.Reserved2 | header.Reserved3) != 0) return Header(CabRefusal.ReservedFieldInUse);

        CabSignatureArea? signature = CabSignatureLocator.Find(header, fileLength, out bool broken);
        if (broken) return Header(CabRefusal.BrokenSignatureReference);
        // A signed cabinet may reserve only the 20 header bytes of the signature and
        // nothing in its folders or data blocks; the reserve bytes behind the first 12
        // must be zero.
        bool signatureReserveOnly =
            header.CbCFHeader == 20
            && header.CbCFFolder == 0
            && header.CbCFData == 0;
        // The slice is reached only when the header reserve is exactly 20 bytes, so it stays in
        // bounds.
        if (signature is not null
            && (!signatureReserveOnly
                || (header.HeaderReserve.Span.Slice(12, 8).IndexOfAnyExcept<byte>(0) >= 0)))
            return Header(CabRefusal.SignedWithExtraReserve);
        // Bytes behind the stated size are allowed only as a signature. A stated size beyond the
        // file length was already refused above.
        if (signature is null && header.CbCabinet < fileLength) return Header(CabRefusal.TrailingData);

        if (folders.Count > 1024) return Header(CabRefusal.TooManyCabFolders);
        // Checked in this order, so a Quantum folder with out-of-range settings is reported as bad
        // settings rather than as Quantum.
        if (FirstFolder(entry => CabFormat.Method(entry.TypeCompress) > CabFormat.MethodLzx) is { } alien)
            return new CabFinding(CabRefusal.UnknownCompressionMethod, alien, -1);
        if (FirstFolder(entry => HasUnknownCompressionBits(entry.TypeCompress)) is { } badBits)
            return new CabFinding(CabRefusal.UnknownCompressionBits, badBits, -1);
        if (FirstFolder(entry => CabFormat.Method(entry.TypeCompress) == CabFormat.MethodQuantum) is { } quantum)
            return new CabFinding(CabRefusal.QuantumUnavailable, quantum, -1);
        // The file table must follow the folder table directly, and the first folder's data must
        // follow the file table directly.
        if (header.CoffFiles != header.FolderTableEnd || (folders.Count > 0 && folders[0].CoffCabStart != header.FileTableEnd))
            return Header(CabRefusal.NonStandardLayout);
        // Files must be listed by folder and, within a folder, by their offset.
        for (int index = 1; index < files.Count; index++)
        {
            if (files[index].IFolder < files[index - 1].IFolder
                || (files[index].IFolder == files[index - 1].IFolder
                    && files[index].UoffFolderStart < files[index - 1].UoffFolderStart))
                return AtFile(CabRefusal.NonStandardLayout, index);
        }
        if (FirstFile(entry => entry.IFolder >= folders.Count) is { } unreferenced)
            return AtFile(CabRefusal.InvalidArchive, unreferenced);
        if (FirstFile(entry => (entry.Attribs & ~0xE7) != 0) is { } unknownAttributes)
            return AtFile(CabRefusal.UnknownAttributes, unknownAttributes);

        var paths = new string[files.Count];
        for (int index = 0; index < files.Count; index++)
        {
            CabFileEntry entry = files[index];
            // Every name is decoded before any is checked for safety, so a name that fails to
            // decode is reported even when an earlier file has an unsafe name.
            paths[index] = CabNames.Decode(entry.NameBytes.Span, entry.Attribs, out bool badUtf8, out _);
            if (badUtf8) return AtFile(CabRefusal.NameNotUtf8, index);
        }

        // Case-blind matching is not offered here: names are matched char-for-char.
        var identities = new Dictionary<string, int>(files.Count, StringComparer.Ordinal);
        for (int index = 0; index < files.Count; index++)
        {
            try { ArchiveWritePolicy.ValidateName(paths[index], ArchiveMemberType.File); }
            catch (ArchiveWriteException) { return AtFile(CabRefusal.UnsafeName, index); }

            // For duplicate names, the first index is kept, so a clash points at the earliest file
            // of that name.
            identities.TryAdd(paths[index], index);
        }
        // files.Count means no clash. Otherwise this ends as the lowest index of a file whose name
        // is a parent path of another file.
        int clashAt = files.Count;
        foreach (string name in paths)
        {
            // Walks every parent path from the deepest up: "a/b/c" looks up "a/b", then "a".
            for (int cut = name.LastIndexOf('/'); cut >= 0; cut = name.AsSpan(0, cut).LastIndexOf('/'))
            {
                if (identities.TryGetValue(name[..cut], out int blocker) && blocker < clashAt) clashAt = blocker;
            }
        }
        if (clashAt != files.Count) return AtFile(CabRefusal.NameClash, clashAt);

        // The table is already known to be sorted by folder and offset, so one running end per
        // folder finds every overlap and gap. For example, a file at 0 with 100 bytes sets the end
        // to 100; a next file at 120 leaves a 20-byte gap, while one at 90 overlaps.
        int firstGap = -1;
        int currentFolder = -1;
        long drawn = 0;
        for (int index = 0; index < files.Count; index++)
        {
            CabFileEntry entry = files[index];
            if (entry.IFolder != currentFolder)
            {
                drawn = 0;
                currentFolder = entry.IFolder;
            }
            if (entry.UoffFolderStart < drawn)
                return AtFile(CabRefusal.OverlappingFiles, index);
            // A gap is remembered rather than returned, so an overlap later in the table still
            // takes precedence. A folder's first file not starting at 0 also counts as a gap.
            if (firstGap < 0 && entry.UoffFolderStart > drawn) firstGap = index;
            drawn = (long)entry.UoffFolderStart + entry.CbFile;
        }
        if (firstGap >= 0) return AtFile(CabRefusal.UnownedBytes, firstGap);

        return null;

        static CabFinding Header(CabRefusal rule) => new(rule, -1, -1);

        int? FirstFolder(Func<CabFolderEntry, bool> test)
        {
            for (int index = 0; index < folders.Count; index++)
            {
                if (test(folders[index])) return index;
            }
            return null;
        }

        int? FirstFile(Func<CabFileEntry, bool> test)
        {
            for (int index = 0; index < files.Count; index++)
            {
                if (test(files[index])) return index;
            }
            return null;
        }

        // A file whose folder index is not a real folder gets -1 for the folder.
        CabFinding AtFile(CabRefusal rule, int index) =>
            new(rule, files[index].IFolder >= folders.Count ? -1 : files[index].IFolder, index);
    }

    // Reserved bits, or a Quantum or LZX window or level outside the documented range.
    private static bool HasUnknownCompressionBits(ushort value)
    {
        if (CabFormat.ReservedCompressionBits(value) != 0) return true;
        return CabFormat.Method(value) switch
        {
            CabFormat.MethodQuantum => CabFormat.Window(value) is < 10 or > 21 || CabFormat.QuantumLevel(value) is < 1 or > 7,
            CabFormat.MethodLzx => CabFormat.Window(value) is < 15 or > 21,
            _ => false,
        };
    }

    /// <summary>
    /// The write-back reason that travels with a refusal.
    /// </summary>
    internal static ArchiveWriteReason WireReason(CabRefusal rule) => rule switch
    {
        CabRefusal.InvalidArchive or
        CabRefusal.InvalidHeader => ArchiveWriteReason.InvalidArchive,
        CabRefusal.SetMember or
        CabRefusal.UnknownHeaderFlags or
        CabRefusal.ReservedFieldInUse or
        CabRefusal.BrokenSignatureReference or
        CabRefusal.SignedWithExtraReserve or
        CabRefusal.TrailingData or
        CabRefusal.TooManyCabFolders or
        CabRefusal.UnknownCompressionMethod or
        CabRefusal.UnknownCompressionBits or
        CabRefusal.QuantumUnavailable or
        CabRefusal.NonStandardLayout or
        CabRefusal.UnknownAttributes or
        CabRefusal.NameNotUtf8 or
        CabRefusal.UnsafeName or
        CabRefusal.NameClash or
        CabRefusal.OverlappingFiles or
        CabRefusal.OversizedBlock or
        CabRefusal.UnownedBytes or
        CabRefusal.UnusedBlockBytes => ArchiveWriteReason.UnsupportedFeature,
        _ => throw new ArgumentOutOfRangeException(nameof(rule)),
    };

    /// <summary>
    /// Every refusal has a text. Values outside the enum throw, just as in WireReason.
    /// </summary>
    internal static string Text(CabRefusal rule) => rule switch
    {
        CabRefusal.InvalidArchive or
        CabRefusal.InvalidHeader => "This cabinet is damaged, or its structure is inconsistent. LanteZo does not change a damaged cabinet. Test archive integrity shows what is wrong.",
        CabRefusal.SetMember => "This cabinet is one part of a set of cabinets. LanteZo reads a whole set but does not change its parts.",
        CabRefusal.UnknownHeaderFlags => "This cabinet's header has flags LanteZo does not know, so it does not change the cabinet.",
        CabRefusal.ReservedFieldInUse => "This cabinet uses header fields that the format reserves. LanteZo does not know what they mean, so it does not change the cabinet.",
        CabRefusal.BrokenSignatureReference => "This cabinet's header refers to a digital signature that is not where the header says. LanteZo does not change the cabinet.",
        CabRefusal.SignedWithExtraReserve => "This cabinet is signed and also reserves other space in its header, in its CAB folders (groups of files compressed together) or in its data blocks. LanteZo does not rewrite that combination, so it does not change the cabinet.",
        CabRefusal.TrailingData => "This file has data after the end of the cabinet that is not a digital signature. LanteZo does not carry such data over, so it does not change the cabinet.",
        CabRefusal.TooManyCabFolders => "This cabinet has more than 1,024 CAB folders (groups of files compressed together). LanteZo reads it but does not change it.",
        CabRefusal.UnknownCompressionMethod => "A CAB folder of this cabinet (a group of files compressed together) uses a compression method LanteZo does not know. LanteZo does not change the cabinet.",
        CabRefusal.UnknownCompressionBits => "A CAB folder of this cabinet (a group of files compressed together) states compression settings outside the documented range. LanteZo does not change the cabinet.",
        CabRefusal.QuantumUnavailable => "This cabinet uses Quantum compression, which this version of LanteZo does not read. LanteZo does not change the cabinet.",
        CabRefusal.NonStandardLayout => "This cabinet is not laid out the way Windows' tools write cabinets. LanteZo reads it but does not change it.",
        CabRefusal.UnknownAttributes => "A file in this cabinet has attribute bits that the format reserves. LanteZo does not know what they mean, so it does not change the cabinet.",
        CabRefusal.NameNotUtf8 => "A file name in this cabinet is marked as UTF-8 but is not valid UTF-8. LanteZo does not change the cabinet.",
        CabRefusal.UnsafeName => "A file name in this cabinet cannot be used safely: it is an absolute path, or contains \"..\", a drive, a colon, a control character or a reserved name. LanteZo does not change the cabinet.",
        CabRefusal.NameClash => "A file in this cabinet has the same name as a folder that other files of the cabinet lie in. LanteZo does not change the cabinet.",
        CabRefusal.OverlappingFiles => "Two files in this cabinet share the same stored data. LanteZo does not change the cabinet.",
        CabRefusal.UnownedBytes => "This cabinet contains stored data that belongs to no file. LanteZo does not carry such data over, so it does not change the cabinet.",
        CabRefusal.OversizedBlock => "A data block of this cabinet is larger than Windows accepts. LanteZo reads the cabinet but does not change it.",
        CabRefusal.UnusedBlockBytes => "A data block of this cabinet contains bytes that its compression does not use. LanteZo does not carry such data over, so it does not change the cabinet.",
        _ => throw new ArgumentOutOfRangeException(nameof(rule)),
    };

    /// <summary>
    /// Explains a refusal by one read: the header and the checks a write-back runs are
    /// run, and the first of them to refuse is what is wrong with the cabinet. When none
    /// refuses, a generic finding for the reason is given. Null for any reason other
    /// than an unsupported feature or an invalid archive.
    /// </summary>
    internal static CabRefusalExplanation? ExplainRefusal(
        Func<Stream> openReadView,
        ArchiveWriteReason reason,
        CancellationToken cancellationToken)
    {
        // These are exactly the two reasons WireReason produces.
        if (reason is not (ArchiveWriteReason.UnsupportedFeature or ArchiveWriteReason.InvalidArchive))
            return null;

        cancellationToken.ThrowIfCancellationRequested();
        using Stream stream = openReadView();
        // Reads jump to arbitrary offsets, so a stream that cannot seek is rejected up front.
        if (stream is not { CanRead: true, CanSeek: true })
            throw new IOException("The cabinet read view is not seekable.");

        var source = new CabRefusalSource(stream);
        CabHeader header;
        // An unreadable header is explained as an invalid header with no folder or file. Other
        // exceptions reach the caller.
        try { header = CabHeader.Read(source, 0, source.Length, cancellationToken); }
        catch (InvalidDataException) { return Explain(new CabFinding(CabRefusal.InvalidHeader, -1, -1)); }

        // The header checks run first because the block scan relies on them; for example, it skips
        // files whose folder index the header checks refuse.
        CabFinding? finding = ClassifyHeader(header, source.Length);
        finding ??= ClassifyBlocks(source, header, cancellationToken, out _);
        // If no check refuses, the explanation follows the reason. An invalid archive stays that;
        // an unsupported feature becomes unused block bytes, which no check in this class reports.
        finding ??= new(reason == ArchiveWriteReason.InvalidArchive ? CabRefusal.InvalidArchive : CabRefusal.UnusedBlockBytes, -1, -1);
        return Explain(finding.Value);

        // Every text ends with the same hint.
        static CabRefusalExplanation Explain(CabFinding finding) => new(finding.Rule, finding.Folder, finding.File,
            Text(finding.Rule) + " Use F5 to copy any files LanteZo can read.");
    }

    /// <summary>
    /// Adapts a seekable stream to ICabSource, moving the stream position for every read.
    /// </summary>
    private sealed class CabRefusalSource(Stream stream) : ICabSource
    {
        public long Length => stream.Length;
        public void ReadExactly(long offset, Span<byte> destination)
        {
            // Written as a subtraction so offset plus length cannot overflow. A read past the end
            // throws EndOfStreamException before the stream is moved.
            if (offset < 0 || offset > Length || destination.Length > Length - offset)
                throw new EndOfStreamException();

            stream.Position = offset;
            stream.ReadExactly(destination);
        }
    }
}
