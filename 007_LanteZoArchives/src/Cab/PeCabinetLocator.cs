/*
 * Finds cabinet (MSCF) archives embedded in a PE executable, either as resource data entries or in
 * overlay bytes after the last section. Find checks the DOS and PE headers, builds a section table
 * for mapping RVAs to file offsets, then walks the resource tree and, unless already cut, scans
 * the overlay. Every read goes through BudgetedSource, which charges a HostBudget. Both searches
 * share one cabinet list and one case-insensitive name set, so generated names stay unique, and
 * they report truncation through ref flags. When the budget runs out, a private exception unwinds
 * to Find, which returns what was found so far, marked as cut.
 */
using System.Buffers.Binary;
using System.Text;
using LanteZo.Core.Archives.Cab;

namespace LanteZo.Archives.Cab;

internal static partial class PeCabinetLocator
{
    /// <summary>
    /// Upper bound on the PE header offset read from the DOS header (1 MiB); larger values are
    /// treated as not a PE file.
    /// </summary>
    internal const int MaxHeaderOffset = 1 << 20;
    internal const int MaxSections = 96;
    /// <summary>
    /// Total resource directory entries read across the whole walk, not per table.
    /// </summary>
    internal const int MaxResourceEntries = 25_000;
    /// <summary>
    /// Bytes of overlay that may be searched for a signature; skipped cabinet bodies do not count
    /// toward it.
    /// </summary>
    internal const int MaxOverlayScan = 16 * 1024 * 1024;
    internal const int ScanBufferBytes = 64 * 1024;

    /// <summary>
    /// Thrown when the budget refuses a read or a candidate, and caught only in Find, so both
    /// searches stop and the result is marked cut instead of failing.
    /// </summary>
    private sealed class HostBudgetEndException : IOException;

    /// <summary>
    /// A header that does not match gives an empty list with no cut flag. Only the budget exception
    /// is caught here; other exceptions reach the caller.
    /// </summary>
    internal static PeCabinetList Find(
        ICabSource source,
        HostBudget budget,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(budget);
        ct.ThrowIfCancellationRequested();

        var cabinets = new List<HostCabinet>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var read = new BudgetedSource(source, budget);
        var cut = false;
        var entriesCut = false;
        try
        {
            // 64 bytes is the DOS header read next; the PE header offset sits at byte 60 of it.
            if (source.Length < 64)
            {
                return new PeCabinetList(cabinets, false);
            }

            var dosHeader = Read(read, 0, 64);
            if (!dosHeader.AsSpan(0, 2).SequenceEqual("MZ"u8))
            {
                return new PeCabinetList(cabinets, false);
            }

            // The 24 bytes must hold the 4-byte "PE\0\0" signature plus the 20-byte file header.
            var fileHeader = U32(dosHeader.AsSpan(60));
            if (fileHeader > MaxHeaderOffset || !Fits(fileHeader, 24, source.Length))
            {
                return new PeCabinetList(cabinets, false);
            }

            var nt = Read(read, fileHeader, 24);
            if (!nt.AsSpan(0, 4).SequenceEqual("PE\0\0"u8))
            {
                return new PeCabinetList(cabinets, false);
            }

            // Offsets are relative to the signature: byte 6 holds the section count and byte 20
            // the optional header size. The 40-byte section entries follow the optional header
            // directly. For example, 5 sections need 200 bytes at tableAt.
            var count = U16(nt.AsSpan(6));
            var optionalSize = U16(nt.AsSpan(20));
            var optionalAt = fileHeader + 24;
            var tableAt = optionalAt + optionalSize;
            if (count > MaxSections ||
                !Fits(optionalAt, optionalSize, source.Length) ||
                !Fits(tableAt, (long)count * 40, source.Length))
            {
                return new PeCabinetList(cabinets, false);
            }

            var optional = Read(read, optionalAt, optionalSize);
            if (optional.Length < 2)
            {
                return new PeCabinetList(cabinets, false);
            }

            // 0x10B is PE32 and 0x20B is PE32+. The directory count sits at 92 or 108, and 8-byte
            // (RVA, size) directories follow it.
            var magic = U16(optional);
            var directories = magic switch
            {
                0x10B => 92,
                0x20B => 108,
                _ => -1
            };
            if (directories < 0 || directories + 4 > optional.Length)
            {
                return new PeCabinetList(cabinets, false);
            }

            // resourceEntry is the first data directory. Index 2 (+16) is resources and index 4
            // (+32) is the certificate table, whose address is a file offset rather than an RVA.
            var directoryCount = U32(optional.AsSpan(directories));
            var resourceEntry = directories + 4;
            var tableBytes = Read(read, tableAt, count * 40);
            var sections = new Section[count];
            // Overlay starts at the later of the section table's end and the highest raw end of
            // any section; a section at raw 0x400 of size 0x1000 moves it to 0x1400.
            var overlayAt = tableAt + (long)count * 40;
            for (var i = 0; i < count; i++)
            {
                var section = tableBytes.AsSpan(i * 40, 40);
                // Section header fields: VirtualAddress at 12, SizeOfRawData at 16,
                // PointerToRawData at 20.
                long virtualAt = U32(section.Slice(12));
                long raw = U32(section.Slice(20));
                long rawSize = U32(section.Slice(16));
                if (!Fits(raw, rawSize, source.Length))
                {
                    return new PeCabinetList(cabinets, false);
                }

                sections[i] = new Section(virtualAt, raw, rawSize);
                overlayAt = Math.Max(overlayAt, raw + rawSize);
            }

            // The overlay scan stops at file end, or at a certificate table that lies after
            // overlayAt, so its bytes are not searched.
            var appended = source.Length;
            if (directoryCount > 4 && resourceEntry + 40 <= optional.Length)
            {
                long certificateAt = U32(optional.AsSpan(resourceEntry + 32));
                long certificateSize = U32(optional.AsSpan(resourceEntry + 36));
                if (certificateAt >= overlayAt &&
                    Fits(certificateAt, certificateSize, source.Length))
                {
                    appended = certificateAt;
                }
            }

            // At least 16 bytes are needed for the root directory table header.
            if (directoryCount > 2 && resourceEntry + 24 <= optional.Length)
            {
                long virtualAt = U32(optional.AsSpan(resourceEntry + 16));
                long size = U32(optional.AsSpan(resourceEntry + 20));
                if (size >= 16 && TryMap(sections, virtualAt, size, out var start))
                {
                    SearchResources(
                        read, budget, ct, sections, start, size, cabinets, names,
                        ref cut, ref entriesCut);
                }
            }

            // cut here can only come from the resource walk reaching 64 cabinets, so the overlay
            // is not scanned once that limit is hit.
            if (!cut && overlayAt < appended)
            {
                SearchOverlay(
                    read, budget, ct, overlayAt, appended, cabinets, names,
                    ref cut);
            }
        }
        catch (HostBudgetEndException)
        {
            // Cabinets found before the budget ran out are kept and returned.
            cut = true;
        }

        return new PeCabinetList(cabinets, cut || entriesCut);
    }

    /// <summary>
    /// Depth-first walk of the three-level resource tree (type, name, language) using an explicit
    /// stack. Entry offsets are relative to baseAt, and every read must lie inside baseAt..end.
    /// Visits at level 3 are data entries.
    /// </summary>
    private static void SearchResources(
        BudgetedSource read,
        HostBudget budget,
        CancellationToken ct,
        Section[] sections,
        long baseAt,
        long length,
        List<HostCabinet> cabinets,
        HashSet<string> names,
        ref bool cut,
        ref bool entriesCut)
    {
        var end = baseAt + length;
        // visited is keyed by offset and level, so looping or shared tables are read once per
        // level. emittedRanges keeps two data entries that point at the same bytes from yielding
        // duplicate cabinets.
        var visited = new HashSet<(uint Offset, int Level)>();
        var emittedRanges = new HashSet<(long At, long Length)>();
        var stack = new Stack<ResourceVisit>();
        stack.Push(new ResourceVisit(
            0, 0, ResourcePart.Empty, ResourcePart.Empty, ResourcePart.Empty, false));
        var entries = 0;
        var truncated = false;
        while (stack.Count > 0 && !cut)
        {
            ct.ThrowIfCancellationRequested();
            var visit = stack.Pop();

            if (visit.Data)
            {
                // A data entry is 16 bytes, of which only the RVA and size are used. A size under
                // 36 cannot hold the header TryCabinet reads.
                if (!Fits(baseAt + visit.Relative, 16, end)) continue;
                var data = Read(read, baseAt + visit.Relative, 16);
                long rva = U32(data);
                long size = U32(data.AsSpan(4));
                if (size < 36 ||
                    !TryMap(sections, rva, size, out var start) ||
                    !emittedRanges.Add((start, size)))
                {
                    continue;
                }

                // The cheap 26-byte check runs first, so only plausible data uses up a budget
                // candidate.
                if (!CabHeader.LooksLikeCabinet(
                        Read(read, start, 26)))
                {
                    continue;
                }

                if (!budget.TryCandidate())
                {
                    throw new HostBudgetEndException();
                }

                if (!TryCabinet(read, ct, start, size, true, out var extent))
                {
                    continue;
                }

                // Hard cap of 64 cabinets: the 65th valid one sets cut and ends the walk.
                if (cabinets.Count == 64)
                {
                    cut = true;
                    break;
                }

                // Two forms are built: one for the file name and one for the details text. Type id
                // 3 gives "TYPE3" and "type 3", and name id 101 gives "#101", so an RCDATA
                // resource #101 in language 1033 becomes "RCDATA-#101-1033.cab". String parts pass
                // through Safe only for the file name.
                var type = visit.Type.Id == CabConstants.RcDataResourceType
                    ? "RCDATA"
                    : visit.Type.Id is { } typeId ? $"TYPE{typeId}" : Safe(visit.Type.Text);
                var typeText = visit.Type.Id == CabConstants.RcDataResourceType
                    ? "RCDATA"
                    : visit.Type.Id is { } id ? $"type {id}" : visit.Type.Text;
                var name = visit.Name.Id is { } nameId ? $"#{nameId}" : Safe(visit.Name.Text);
                var language = visit.Language.Id is { } languageId
                    ? languageId.ToString()
                    : Safe(visit.Language.Text);
                Add(
                    cabinets, names, start, extent, $"{type}-{name}-{language}.cab",
                    $"Resource {CabTexts.ShortName(typeText)}/{CabTexts.ShortName(visit.Name.Text)}, language {language}");
                continue;
            }

            // A directory table header is 16 bytes, with the named-entry count at 12 and the
            // id-entry count at 14; 8-byte entries follow, named ones first.
            if (!visited.Add((visit.Relative, visit.Level)) ||
                !Fits(baseAt + visit.Relative, 16, end)) continue;
            var table = Read(read, baseAt + visit.Relative, 16);
            int named = U16(table.AsSpan(12));
            int total = named + U16(table.AsSpan(14));
            var entryAt = baseAt + visit.Relative + 16;
            if (!Fits(entryAt, (long)total * 8, end) || total == 0) continue;
            // Example: with 24,990 entries already read, a table of 20 yields take 10 and sets
            // truncated. Once the limit is used up, the walk stops and sets entriesCut.
            var take = Math.Min(total, MaxResourceEntries - entries);
            if (take == 0)
            {
                entriesCut = true;
                break;
            }

            if (take != total) truncated = true;
            var entriesBytes = Read(read, entryAt, take * 8);
            entries += take;
            // Entries are pushed in reverse so that popping handles them in directory order.
            for (var i = take - 1; i >= 0; i--)
            {
                var entry = entriesBytes.AsSpan(i * 8, 8);
                uint idValue = U32(entry);
                uint offsetValue = U32(entry.Slice(4));
                ResourcePart part;
                // Id entries keep the low 16 bits. A named entry needs its high bit set, and its
                // low 31 bits give the offset of a length-prefixed UTF-16 string; otherwise it is
                // skipped.
                if (i >= named)
                {
                    part = new ResourcePart($"#{idValue & 0xFFFFu}", (int)(idValue & 0xFFFFu));
                }
                else
                {
                    if ((idValue & 0x8000_0000u) == 0 ||
                        !TryResourceName(
                            read, baseAt, end, idValue & 0x7FFF_FFFFu,
                            out var name))
                    {
                        continue;
                    }

                    part = new ResourcePart(name, null);
                }

                // The current table's level decides which part this entry fills; the other two are
                // inherited from the parent visit.
                var type = visit.Level == 0 ? part : visit.Type;
                var resourceName = visit.Level == 1 ? part : visit.Name;
                var language = visit.Level == 2 ? part : visit.Language;
                // The high bit of the offset marks a subdirectory. Only subdirectories at levels
                // 0–1 and leaves at level 2 are followed; any other combination is dropped.
                var child = (offsetValue & 0x8000_0000u) != 0;
                var offset = offsetValue & 0x7FFF_FFFFu;
                if (visit.Level < 2 && child)
                {
                    stack.Push(
                        new ResourceVisit(offset, visit.Level + 1, type, resourceName, language, false));
                }
                else if (visit.Level == 2 && !child)
                {
                    stack.Push(
                        new ResourceVisit(offset, 3, type, resourceName, language, true));
                }
            }
        }

        // Set after the loop so that a partially read table reports entriesCut even when the walk
        // completes.
        if (truncated) entriesCut = true;
    }

    /// <summary>
    /// Scans start..end in chunks for "MSCF". Each hit is checked and parsed, and after an accepted
    /// cabinet the scan jumps past its extent.
    /// </summary>
    private static void SearchOverlay(
        BudgetedSource read,
        HostBudget budget,
        CancellationToken ct,
        long start,
        long end,
        List<HostCabinet> cabinets,
        HashSet<string> names,
        ref bool cut)
    {
        var at = start;
        long scanned = 0;
        while (at < end && scanned < MaxOverlayScan && !cut)
        {
            ct.ThrowIfCancellationRequested();
            // Chunks are at most 64 KiB. The +3 lets a signature that starts at the last allowed
            // scan position still be read whole.
            var take = (int)Math.Min(
                ScanBufferBytes, Math.Min(end - at, MaxOverlayScan - scanned + 3));
            var data = Read(read, at, take);
            if (take < 4)
            {
                scanned += take;
                at += take;
                break;
            }

            var advanced = false;
            // last is the final offset in the chunk where a 4-byte signature can start while
            // staying under the scan limit.
            var last = (int)Math.Min(take - 4, MaxOverlayScan - scanned - 1);
            for (var i = 0; i <= last; i++)
            {
                if (!data.AsSpan(i, 4).SequenceEqual("MSCF"u8)) continue;
                var candidate = at + i;
                if (!Fits(candidate, 26, end) ||
                    !CabHeader.LooksLikeCabinet(
                        Read(read, candidate, 26)))
                {
                    continue;
                }

                if (!budget.TryCandidate())
                {
                    throw new HostBudgetEndException();
                }

                // The candidate may use only the bytes up to end, so it must finish before a
                // certificate table or the end of the file.
                if (!TryCabinet(read, ct, candidate, end - candidate, false, out var length))
                {
                    continue;
                }

                if (cabinets.Count == 64)
                {
                    cut = true;
                    return;
                }

                Add(
                    cabinets, names, candidate, length,
                    $"overlay-{candidate:X8}.cab",
                    $"Appended data at offset {candidate}");
                // Only the bytes before the hit count as scanned; the cabinet body is skipped
                // without counting toward MaxOverlayScan.
                scanned += i;
                at = candidate + length;
                advanced = true;
                break;
            }

            if (!advanced)
            {
                // The step is 3 bytes short of the chunk, so a signature that straddles a chunk
                // boundary is read whole next time; a 65,536-byte chunk advances 65,533.
                long step = Math.Min(take - 3, MaxOverlayScan - scanned);
                at += step;
                scanned += step;
            }
        }

        // cut is set only when the scan limit stopped the search while data was left.
        if (at < end && scanned == MaxOverlayScan) cut = true;
    }

    /// <summary>
    /// Checks the declared size at header byte 8 against available, parses the header, and rejects
    /// any damage. A resource's extent is its whole resource size. An overlay cabinet's extent is
    /// its declared size, possibly widened by trailing bytes described in its reserve area.
    /// </summary>
    private static bool TryCabinet(
        BudgetedSource read,
        CancellationToken ct,
        long start,
        long available,
        bool resource,
        out long extent)
    {
        extent = 0;
        ct.ThrowIfCancellationRequested();
        if (available < 36) return false;
        var head = Read(read, start, 36);
        var declared = U32(head.AsSpan(8));
        if (declared < 36 || declared > available) return false;
        try
        {
            var header = CabHeader.Read(
                read, start, start + (resource ? available : declared), ct);
            // Rejects a damaged file table, a file count that differs from the declared one, a
            // file table or folder start past the declared size, any damaged run, and a folder
            // that starts exactly at the end while claiming data blocks.
            if (header.FileTableDamage is not null ||
                header.Files.Count != (long)header.DeclaredFileCount ||
                header.FileTableEnd > declared ||
                CabRules.DamagedRuns(header, declared).Any(value => value) ||
                header.Folders.Any(folder =>
                    (long)folder.CoffCabStart > declared ||
                    folder.CCFData != 0 &&
                    (long)folder.CoffCabStart == declared))
            {
                return false;
            }

            extent = resource ? available : declared;
            if (!resource)
            {
                var reserve = header.HeaderReserve.Span;
                // The reserve must be at least 20 bytes and start with 0,0,16,0. Its next two
                // values are a size that must equal declared and a trailing length of 2 bytes to 4
                // MiB that must fit in the remaining bytes. Example: declared 0x5000, length
                // 0x200, available 0x6000 gives extent 0x5200.
                if ((header.Flags & CabConstants.FlagReservePresent) != 0 &&
                    reserve.Length >= 20 &&
                    reserve.Slice(0, 4).SequenceEqual(new byte[] { 0, 0, 16, 0 }))
                {
                    ulong trailingSize = U32(reserve.Slice(4));
                    var goingTo = U32(reserve.Slice(8));
                    if (
                        trailingSize ==
                        (ulong)declared &&
                        goingTo >= 2 && goingTo <= 4 * 1024 * 1024 &&
                        goingTo <= available - declared)
                    {
                        extent += goingTo;
                    }
                }
            }

            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    /// <summary>
    /// The string is a 16-bit character count followed by UTF-16LE text. The full declared length
    /// must fit inside the resource area, but only the first 64 characters are decoded.
    /// </summary>
    private static bool TryResourceName(
        BudgetedSource read,
        long baseAt,
        long end,
        uint relative,
        out string name)
    {
        name = "";
        if (!Fits(baseAt + relative, 2, end)) return false;
        int chars = U16(Read(read, baseAt + relative, 2));
        if (!Fits(baseAt + relative + 2, (long)chars * 2, end)) return false;
        var bounded = Math.Min(chars, 64);
        name = Encoding.Unicode.GetString(
            Read(read, baseAt + relative + 2, bounded * 2));
        return true;
    }

    private readonly record struct Section(
        long VirtualAddress,
        long RawStart,
        long RawSize);

    /// <summary>
    /// Text is always set; Id is set only for numeric entries.
    /// </summary>
    private readonly record struct ResourcePart(string Text, int? Id)
    {
        internal static ResourcePart Empty => new("", null);
    }

    /// <summary>
    /// Relative is an offset inside the resource area; Level is 0–2 for directory tables and 3 for
    /// data entries.
    /// </summary>
    private readonly record struct ResourceVisit(
        uint Relative,
        int Level,
        ResourcePart Type,
        ResourcePart Name,
        ResourcePart Language,
        bool Data);

    /// <summary>
    /// Returns the first section whose raw data covers rva..rva+size. Example: VA 0x2000, raw
    /// 0x600, size 0x800; rva 0x2100 with size 0x100 maps to 0x700.
    /// </summary>
    private static bool TryMap(Section[] sections, long rva, long size, out long offset)
    {
        foreach (var section in sections)
        {
            long delta = rva - section.VirtualAddress;
            if (delta >= 0 && delta <= section.RawSize && size <= section.RawSize - delta)
            {
                offset = section.RawStart + delta;
                return true;
            }
        }

        offset = 0;
        return false;
    }

    /// <summary>
    /// Names are unique regardless of case: a second "x.cab" becomes "x (2).cab", then "x (3).cab".
    /// Removing the last four characters relies on every proposed name ending in ".cab".
    /// </summary>
    private static void Add(
        List<HostCabinet> cabinets,
        HashSet<string> names,
        long start,
        long length,
        string proposed,
        string details)
    {
        var name = proposed;
        var duplicate = 2;
        while (!names.Add(name))
        {
            var suffix = proposed;
            name = suffix[..^4] + $" ({duplicate}).cab";
            duplicate++;
        }

        cabinets.Add(new HostCabinet(start, length, name, details));
    }

    /// <summary>
    /// Subtracting instead of adding keeps start + size from overflowing.
    /// </summary>
    private static bool Fits(long start, long size, long limit)
    {
        return start >= 0 && size >= 0 && start <= limit && size <= limit - start;
    }

    private static byte[] Read(BudgetedSource source, long offset, int length)
    {
        var data = new byte[length];
        source.ReadExactly(offset, data);
        return data;
    }

    private static ushort U16(ReadOnlySpan<byte> bytes)
    {
        return BinaryPrimitives.ReadUInt16LittleEndian(bytes);
    }

    private static uint U32(ReadOnlySpan<byte> bytes)
    {
        return BinaryPrimitives.ReadUInt32LittleEndian(bytes);
    }

    /// <summary>
    /// The bounds check comes before the budget charge, so an out-of-range read throws
    /// InvalidDataException without using up budget.
    /// </summary>
    private sealed class BudgetedSource(ICabSource source, HostBudget budget) : ICabSource
    {
        public long Length => source.Length;
        public void ReadExactly(long offset, Span<byte> buffer)
        {
            if (!Fits(offset, buffer.Length, source.Length))
            {
                throw new InvalidDataException("A PE range lies outside the file.");
            }

            if (!budget.TryRead(buffer.Length))
            {
                throw new HostBudgetEndException();
            }

            source.ReadExactly(offset, buffer);
        }
    }
}
