/*
 * Turns the parsed headers of one or more cabinet volumes into one layout: logical folders, the
 * physical data runs behind them, and one member per emitted file entry. Build walks the volumes
 * in order and carries the last folder of each volume into the next when their boundary markers
 * agree. A backward pass then finds which continued files reach a volume that really continues
 * their folder. A final pass marks damaged members and grows each folder's Needed length. Members
 * and the layout share the same folder objects, whose MissingEnd and Needed settle only when Build
 * returns.
 */
using LanteZo.Core.Archives.Cab;
using System.Linq;
using System.Runtime.CompilerServices;

namespace LanteZo.Archives.Cab;

/// <summary>
/// RunCount defaults to 0, so RetainedBytes counts no runs unless Build supplies the run total.
/// </summary>
internal sealed record CabLayout(CabLogicalMember[] Members, IReadOnlyList<CabLogicalFolder> Folders, string?[] TableDamage, int RunCount = 0)
{
    internal int FolderCount => Folders.Count;
    /// <summary>
    /// Rough memory estimate: each array costs a 24-byte header plus its elements, and each folder
    /// object adds a flat 48 bytes on top of its reference slot.
    /// </summary>
    internal long RetainedBytes => ArrayBytes(Members.Length, Unsafe.SizeOf<CabLogicalMember>()) + ArrayBytes(Folders.Count, IntPtr.Size) + Folders.Count * 48L + ArrayBytes(RunCount, Unsafe.SizeOf<CabPhysicalRun>());

    /// <summary>
    /// An empty array counts as zero; 10 elements of 32 bytes give 24 + 320 = 344.
    /// </summary>
    private static long ArrayBytes(long length, int element) => length == 0 ? 0 : 24 + length * element;

    /// <summary>
    /// When set is true, per-folder file counts are not gathered, so no member gets a packed-size
    /// estimate.
    /// </summary>
    internal static CabLayout Build(IReadOnlyList<CabSetVolume> volumes, bool set, CancellationToken ct)
    {
        long[]? id = null;
        var members = new List<CabLogicalMember>();
        var tableDamage = new List<string>();
        var folders = new List<CabLogicalFolder>();
        var runs = new List<CabPhysicalRun>();
        var firstRun = new List<int>();
        var runCount = new List<int>();
        CabLogicalFolder? carry = null;
        CabLogicalFolder?[] firstParents = new CabLogicalFolder?[volumes.Count];
        CabLogicalFolder?[] lastParents = new CabLogicalFolder?[volumes.Count];
        // references[v] lists, in order, the forward index of each incoming entry of volume v, or
        // -1 for one that does not continue further.
        int[][] references = new int[volumes.Count][];
        int[] folderCounts = new int[volumes.Count];
        var pending = new List<(int Volume, int Text)>();
        for (int v = 0; v < volumes.Count; v++)
        {
            ct.ThrowIfCancellationRequested();
            var volume = volumes[v];
            var header = volume.Header;
            var source = new CabStreamSource(volume.Stream);
            bool previous = CabSetResolver.HasPrevious(header), next = CabSetResolver.HasNext(header);
            bool signed = CabSignatureLocator.Find(header, source.Length, out bool invalid) is not null;
            bool reserved = (header.Flags & CabFormat.HeadReserve) != 0 && !signed && !invalid;
            // A volume is a middle one when the previous volume has outgoing continuation entries
            // or this one has incoming ones.
            bool middle = v > 0 && (HasMarkers(volumes[v - 1].Header, false) || HasMarkers(header, true));
            // The join counts as displaced when there is no folder to carry, no folder to continue
            // into, or the entries across the join disagree; the carried folder then loses its
            // end.
            bool displaced = middle && (carry is null || header.Folders.Count == 0 || !MatchesBoundary(volumes[v - 1].Header, header));
            if (displaced && carry is not null) carry.MissingEnd = true;
            bool[] damage = CabRules.DamagedRuns(header, source.Length, out id);
            var currentFolders = new CabLogicalFolder[header.Folders.Count];
            var damagedFolder = new bool[currentFolders.Length];
            for (int f = 0; f < currentFolders.Length; f++)
            {
                var descriptor = header.Folders[f];
                var run = new CabPhysicalRun(source, descriptor.CoffCabStart, descriptor.CCFData, descriptor.TypeCompress, header.CbCFData, id![f], damage[f], next && f == currentFolders.Length - 1, reserved);
                // The first folder of a middle volume reuses the carried folder object, so one
                // logical folder spans both volumes, even when displaced.
                bool resume = f == 0 && middle && carry is not null;
                var folder = resume ? carry! : new CabLogicalFolder(folders.Count, f == 0 && (v == 0 ? previous && HasMarkers(header, true) : middle && displaced));
                if (!resume)
                {
                    folders.Add(folder);
                    firstRun.Add(runs.Count);
                    runCount.Add(0);
                }
                currentFolders[f] = folder;
                damagedFolder[f] = folder.MissingStart || folder.MissingEnd;
                // Once a folder has lost its end, it takes no more runs. The check below requires
                // each folder's runs to sit contiguously in the shared list.
                if (!folder.MissingEnd || runCount[folder.Number] == 0)
                {
                    if (firstRun[folder.Number] + runCount[folder.Number] != runs.Count) throw new InvalidOperationException("A CAB folder's runs are not contiguous.");
                    runs.Add(run);
                    runCount[folder.Number]++;
                }
            }
            carry = currentFolders.Length == 0 ? null : currentFolders[^1];
            // Set only when the first folder truly continues the previous volume's last folder;
            // the backward pass compares these by reference.
            firstParents[v] = middle && !displaced && currentFolders.Length > 0 && currentFolders[0] == lastParents[v - 1] ? currentFolders[0] : null;
            lastParents[v] = carry;
            // A final volume that still claims a next one and has outgoing entries cannot finish
            // its last folder.
            if (v == volumes.Count - 1 && next && carry is not null && HasMarkers(header, false)) carry.MissingEnd = true;
            if (header.FileTableDamage is not null) tableDamage.Add(header.FileTableDamage);
            var counts = set ? null : new int[currentFolders.Length];
            // Entries whose IFolder is a marker value or out of range are not counted.
            if (counts is not null) foreach (var entry in header.Files) if (entry.IFolder < Math.Min(65533, currentFolders.Length)) counts[entry.IFolder]++;
            var refs = new List<int>();
            int forward = 0;
            for (int f = 0; f < header.Files.Count; f++)
            {
                if (f % 1024 == 0) ct.ThrowIfCancellationRequested();
                var entry = header.Files[f];
                bool front = FromPrevious(entry), back = ToNext(entry);
                bool fragmented = front || back;
                // Each outgoing entry takes the next index in this volume's forward numbering; the
                // next volume's i-th incoming entry is paired with index i.
                int reference = back ? forward++ : -1;
                if (front) refs.Add(reference);
                // In later volumes with a previous link, incoming entries were already emitted
                // from the earlier volume, so here they only record a reference.
                if (front && previous && v > 0) continue;
                bool owner = (!front || previous) && (!back || next);
                // Unfragmented entries use their own folder index; owned outgoing entries go to
                // the last folder and owned incoming ones to the first.
                int index = !fragmented ? entry.IFolder : !owner ? -1 : !front ? currentFolders.Length - 1 : 0;
                var parent = index >= 0 && index < currentFolders.Length ? currentFolders[index] : null;
                bool unavailable = owner && (fragmented && (parent is null || header.FileTableDamage is not null || (front && back && currentFolders.Length != 1)) || (parent is not null && damagedFolder[index]));
                // A packed size is estimated only when the folder holds exactly one non-empty
                // file.
                long estimate = counts is not null && parent is not null && counts[index] == 1 && entry.CbFile != 0 ? EstimatePacked(header, index, source.Length) : -1;
                members.Add(new CabLogicalMember(entry, parent, unavailable, estimate));
                pending.Add((v, reference));
            }
            references[v] = refs.ToArray();
            folderCounts[v] = forward;
        }
        var overlaps = new bool[volumes.Count][];
        // Runs backward so overlaps[v + 1] is ready. overlaps[v][k] is true when the next volume
        // continues the folder and the k-th outgoing entry either ends there (reference -1) or
        // overlaps again further on.
        for (int v = volumes.Count - 1; v >= 0; v--)
        {
            ct.ThrowIfCancellationRequested();
            var current = overlaps[v] = new bool[folderCounts[v]];
            if (v + 1 < volumes.Count && firstParents[v + 1] is not null && ReferenceEquals(firstParents[v + 1], lastParents[v]))
            {
                var entries = references[v + 1];
                for (int i = 0; i < current.Length; i++) current[i] = i < entries.Length && (entries[i] < 0 || overlaps[v + 1][entries[i]]);
            }
        }
        var computed = members.ToArray();
        for (int i = 0; i < computed.Length; i++)
        {
            if (i % 1024 == 0) ct.ThrowIfCancellationRequested();
            var current = computed[i];
            var (volume, reference) = pending[i];
            // An outgoing member of a folder that lost its end is damaged unless its overlap chain
            // ends in a volume that continues the folder.
            bool damaged = current.SetUnavailable || (ToNext(current.Entry) && current.Folder is { MissingEnd: true } && (reference < 0 || !overlaps[volume][reference]));
            // Needed becomes the largest end offset of any undamaged member, e.g. UoffFolderStart
            // 1000 plus CbFile 500 gives 1500.
            if (!damaged) { var folder = current.Folder; if (folder is not null) folder.Needed = Math.Max(folder.Needed, (long)current.Entry.UoffFolderStart + current.Entry.CbFile); }
            computed[i] = current with { SetUnavailable = damaged };
        }
        var physical = runs.ToArray();
        // Each folder gets the shared run array with its own first index and run count.
        foreach (var folder in folders) folder.Runs = new(physical, firstRun[folder.Number], runCount[folder.Number]);
        return new(computed, folders.ToArray(), tableDamage.ToArray(), physical.Length);
    }

    private static long EstimatePacked(CabHeader header, int folder, long length)
    {
        var current = header.Folders[folder];
        // The folder ends where the next one starts. The last folder ends at CbCabinet if that
        // lies past its start and within the stream, otherwise at the stream length.
        long end = folder + 1 < header.Folders.Count ? header.Folders[folder + 1].CoffCabStart : header.CbCabinet > current.CoffCabStart && header.CbCabinet <= (ulong)length ? header.CbCabinet : length;
        // Subtracts 8 bytes plus CbCFData for each data block: start 100, end 1100, 10 blocks,
        // CbCFData 0 gives 1000 - 80 = 920.
        long value = end - current.CoffCabStart - current.CCFData * (8L + header.CbCFData);
        // A non-positive result, or one larger than the stream, yields -1.
        return value <= 0 || value > length ? -1 : value;
    }

    private static bool MatchesBoundary(CabHeader left, CabHeader right)
    {
        // The joined folders must share a compression type, and both headers must pass the
        // middle-marker check.
        if (left.Folders.Count == 0 || right.Folders.Count == 0 || left.Folders[^1].TypeCompress != right.Folders[0].TypeCompress || !ValidMiddleMarkers(left) || !ValidMiddleMarkers(right)) return false;
        var previous = left.Files.Where(ToNext).ToArray();
        var next = right.Files.Where(FromPrevious).ToArray();
        if (previous.Length == 0 || previous.Length != next.Length) return false;
        // Left outgoing and right incoming entries pair up by order and must match in size,
        // offset, date, time, attributes and name bytes.
        for (int i = 0; i < previous.Length; i++) if (previous[i].CbFile != next[i].CbFile || previous[i].UoffFolderStart != next[i].UoffFolderStart || previous[i].Date != next[i].Date || previous[i].Time != next[i].Time || previous[i].Attribs != next[i].Attribs || !previous[i].NameBytes.Span.SequenceEqual(next[i].NameBytes.Span)) return false;
        return true;
    }

    /// <summary>
    /// An entry marked both ways (65535) is allowed only when the header has exactly one folder.
    /// </summary>
    private static bool ValidMiddleMarkers(CabHeader header) => header.Folders.Count == 1 || !header.Files.Any(entry => entry.IFolder == 65535);
    private static bool HasMarkers(CabHeader header, bool incoming) => header.Files.Any(incoming ? FromPrevious : ToNext);
    private static bool FromPrevious(CabFileEntry entry) => entry.IFolder is 65533 or 65535;
    private static bool ToNext(CabFileEntry entry) => entry.IFolder is 65534 or 65535;
}
