/*
 * Builds FAT, NTFS and exFAT disk images with outside command-line tools and checks what
 * RecoveryProvider lists and reads from them, live and deleted. Each test writes random source
 * files with Write, shapes an image through Tool, Disk or Mounted, then opens it with
 * RecoveryProvider.ForImage, either straight into volume 1 or, with null, at the image's list of
 * volumes. List pulls one folder's entries through EnumerateAsync into a Sink, Named picks a row
 * and Read drains its content stream; Recover copies rows out as a copy job. Byte-for-byte
 * equality with the written random data is the proof of recovery.
 */
using System.Diagnostics;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Recovery;
using Xunit;

namespace LanteZo.Tests.Recovery;

/// <summary>
/// Disk images made at test time by dosfstools, mtools and ntfs-3g's tools, and, for files deleted
/// from NTFS and exFAT, mounted through a loop device by ntfs-3g and exfat-fuse (root and /dev/fuse);
/// read as the terminal's R does. A mount can't be unmounted while another test lists the volumes, so
/// these run in the collection that runs alone.
/// </summary>
[Collection(nameof(LanteZo.Tests.Core.FileSystemTests))]
public class RecoveryImageTests : IDisposable
{
    /// <summary>
    /// One folder per test holds source files, images, the mount point and recovered output.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("lantezo-recovery-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void AFatImageListsLiveAndDeletedFilesAndRecoversTheDeletedBytes()
    {
        // mtools gives "kept.txt" only an 8.3 entry, marked lower case; "gone-report.bin" a long name.
        var image = Path.Combine(_dir, "fat.img");
        // Write returns the random bytes it put on disk, so recovered data can be compared with
        // them.
        var kept = Write("kept.txt", 300);
        var gone = Write("gone-report.bin", 9000);
        // -C creates a new image file of 16384 blocks, formatted as FAT16 with the label LANTEZO.
        Tool("mkfs.fat", "-C", "-F", "16", "-n", "LANTEZO", image, "16384");
        Tool("mcopy", "-i", image, Path.Combine(_dir, "kept.txt"), Path.Combine(_dir, "gone-report.bin"), "::/");
        // Deleting the long-named file leaves its clusters and entry marked free for the provider
        // to find.
        Tool("mdel", "-i", image, "::/gone-report.bin");

        // The terminal counts the volumes first and opens straight into the only one.
        using (var source = new ImageFileSource(image))
        {
            // The table slots plus the quick search's finds must total exactly one: the volume the
            // image is.
            var slots = PartitionTable.Find(source, []);
            Assert.Equal(1, slots.Count + PartitionSearch.Quick(source, slots, default).Count);
        }
        var provider = new RecoveryProvider();
        // Volume 1 opens the image's only volume directly, unlike null, which lists volumes.
        var volume = RecoveryProvider.ForImage(image, 1);
        var entries = List(provider, volume);

        var live = Named(entries, "kept.txt");
        Assert.True(((RecoveryEntryTag)live.Tag!).Live);
        Assert.Equal(kept, Read(provider, volume, live));
        var deleted = Named(entries, "gone-report.bin");
        Assert.Equal(RecoveryState.Recoverable, ((RecoveryEntryTag)deleted.Tag!).State);
        Assert.Equal(gone, Read(provider, volume, deleted));
        // The file system is named by the FAT variant chosen with -F 16.
        Assert.Equal("FAT16", provider.FileSystemOf(volume));
        Assert.Equal(1, provider.ItemCount(volume));
    }

    [Fact]
    public void ADeletedFileWhoseClustersOtherDataTookIsPartlyLostOrOverwritten()
    {
        // Cluster size 2 KB. In a folder, "taken" gets cluster 3 and "whole" 4 to 7; after both
        // are deleted, "later" in the root takes clusters 3 and 4.
        var image = Path.Combine(_dir, "fat.img");
        var whole = Write("whole-file.bin", 8192);
        Write("taken-file.bin", 2048);
        var later = Write("later.bin", 4096);
        // -s 4 gives 4 sectors of 512 bytes per cluster, so whole-file.bin needs 4 clusters and
        // later.bin 2.
        Tool("mkfs.fat", "-C", "-F", "16", "-s", "4", image, "16384");
        Tool("mmd", "-i", image, "::/dir");
        Tool("mcopy", "-i", image, Path.Combine(_dir, "taken-file.bin"), Path.Combine(_dir, "whole-file.bin"), "::/dir/");
        Tool("mdel", "-i", image, "::/dir/whole-file.bin", "::/dir/taken-file.bin");
        // later.bin is written after both deletions, so it takes free clusters that the deleted
        // files had used.
        Tool("mcopy", "-i", image, Path.Combine(_dir, "later.bin"), "::/");

        var provider = new RecoveryProvider();
        var volume = RecoveryProvider.ForImage(image, 1);
        Assert.Equal(later, Read(provider, volume, Named(List(provider, volume), "later.bin")));
        // WithPath moves the location into dir, where both deleted files are listed.
        var folder = volume.WithPath("dir");
        var entries = List(provider, folder);

        var partial = Named(entries, "whole-file.bin");
        var tag = (RecoveryEntryTag)partial.Tag!;
        Assert.Equal(RecoveryState.Partial, tag.State);
        // Only cluster 4 of whole-file.bin's 4 to 7 was taken: 2048 of its 8192 bytes are lost.
        Assert.Equal(new RecoveryLoss(2048, 8192, true, false, true), tag.Loss);
        var bytes = Read(provider, folder, partial);
        // The lost first 2048 bytes read as zeros and the remaining 6144 match the original.
        Assert.All(bytes[..2048], b => Assert.Equal(0, b));
        Assert.Equal(whole[2048..], bytes[2048..]);
        var overwritten = Named(entries, "taken-file.bin");
        Assert.Equal(RecoveryState.Overwritten, ((RecoveryEntryTag)overwritten.Tag!).State);
        // taken-file.bin's only cluster, 3, now belongs to later.bin, so no content stream is
        // offered.
        Assert.Null(provider.OpenContent(provider.GetItemRef(folder, overwritten)));
    }

    [Fact]
    public void TheFreeSpaceSearchFindsADeletedFolderWhoseEntryWasReused()
    {
        // "lost" is deleted with its file; an empty file then takes its root entry, so only its
        // list of contents, still in a free cluster, tells of it.
        var image = Path.Combine(_dir, "fat.img");
        var inner = Write("inner-file.bin", 3000);
        // Zero length, so the new file needs an entry but no cluster.
        Write("empty.txt", 0);
        Tool("mkfs.fat", "-C", "-F", "16", image, "16384");
        Tool("mmd", "-i", image, "::/lost");
        Tool("mcopy", "-i", image, Path.Combine(_dir, "inner-file.bin"), "::/lost/");
        Tool("mdeltree", "-i", image, "::/lost");
        Tool("mcopy", "-i", image, Path.Combine(_dir, "empty.txt"), "::/");

        var provider = new RecoveryProvider();
        var volume = RecoveryProvider.ForImage(image, 1);
        // Before the search only the entry that reused lost's slot is listed.
        Assert.Equal(["empty.txt"], List(provider, volume).Select(e => e.Name));
        Assert.False(provider.DescribeFreeSpaceSearch(volume)!.Searched);

        // Scanning free clusters adds a Lost records entry to the volume's listing.
        provider.SearchFreeSpace(volume);
        var lost = Named(List(provider, volume), "Lost records");
        Assert.True(provider.DescribeFreeSpaceSearch(volume)!.Searched);
        var records = provider.GetChildLocation(volume, lost)!;
        // Lost records holds exactly one recovered folder, whose listing gives back
        // inner-file.bin.
        var folder = provider.GetChildLocation(records, Assert.Single(List(provider, records)))!;
        var found = Named(List(provider, folder), "inner-file.bin");
        Assert.Equal(RecoveryState.Recoverable, ((RecoveryEntryTag)found.Tag!).State);
        Assert.Equal(inner, Read(provider, folder, found));
    }

    [Fact]
    public void AnNtfsVolumeInAnMbrPartitionListsAndReadsItsFiles()
    {
        // A small file stays resident in its MFT record; a larger one lies in clusters.
        var ntfs = Path.Combine(_dir, "ntfs.img");
        var small = Write("small.txt", 100);
        var large = Write("large.bin", 30000);
        // truncate makes an 8 MiB file for mkntfs to format; -Q is a quick format.
        Tool("truncate", "-s", "8M", ntfs);
        Tool("mkntfs", "-F", "-Q", "-L", "Data", ntfs);
        Tool("ntfscp", "-f", ntfs, Path.Combine(_dir, "small.txt"), "small.txt");
        Tool("ntfscp", "-f", ntfs, Path.Combine(_dir, "large.bin"), "large.bin");
        // The NTFS image sits at 1 MiB inside a 12 MiB disk, so its MBR entry starts at sector
        // 2048 (1048576 / 512) and spans 16384 sectors (8 MiB / 512).
        var image = Disk("disk.img", 12 << 20, (1 << 20, ntfs, 0x07));

        var provider = new RecoveryProvider();
        // Null opens the disk level, whose listing is the volumes found.
        var root = RecoveryProvider.ForImage(image, null);
        var volumeEntry = Assert.Single(List(provider, root));
        // The volume row is named from its number and the label Data given to mkntfs.
        Assert.Equal("Volume 1 Data", volumeEntry.Name);
        Assert.Equal("NTFS", ((RecoveryVolumeTag)volumeEntry.Tag!).FileSystem);
        var volume = provider.GetChildLocation(root, volumeEntry)!;
        var entries = List(provider, volume);

        Assert.Equal(small, Read(provider, volume, Named(entries, "small.txt")));
        Assert.Equal(large, Read(provider, volume, Named(entries, "large.bin")));
        // NTFS metadata files, whose names start with $, are kept out of the listing.
        Assert.DoesNotContain(entries, e => e.Name.StartsWith('$'));
    }

    [Fact]
    public void AVolumeNoTableListsIsFoundByTheDiskSearchOnly()
    {
        // A FAT volume at 5 MB behind an empty partition table: not where the quick search looks.
        var fat = Path.Combine(_dir, "lost.img");
        var kept = Write("kept.txt", 500);
        // The volume is made in its own file and then laid into the disk image.
        Tool("mkfs.fat", "-C", "-F", "16", "-n", "LOST", fat, "8400");
        Tool("mcopy", "-i", fat, Path.Combine(_dir, "kept.txt"), "::/");
        // Type 0 writes the volume's bytes at 5 MiB with no table entry, so the MBR carries only
        // its signature.
        var image = Disk("disk.img", 16 << 20, (5 << 20, fat, 0));

        var provider = new RecoveryProvider();
        var root = RecoveryProvider.ForImage(image, null);
        // Neither the table nor the quick search finds the volume, so the root listing is empty.
        Assert.Empty(List(provider, root));
        var search = provider.DescribeDiskSearch(root)!;
        Assert.Equal(RecoverySearchKind.DiskGaps, search.Kind);
        Assert.False(search.Searched);

        // SearchDisk scans the disk and adds what it finds to the root listing.
        provider.SearchDisk(root);
        var found = Assert.Single(List(provider, root));
        var tag = (RecoveryVolumeTag)found.Tag!;
        Assert.Equal(VolumeOrigin.Search, tag.Facts!.Origin);
        // Offset is in bytes: 5 << 20 is 5242880.
        Assert.Equal(5 << 20, tag.Facts.Offset);
        Assert.True(provider.DescribeDiskSearch(root)!.Searched);
        var volume = provider.GetChildLocation(root, found)!;
        Assert.Equal(kept, Read(provider, volume, Named(List(provider, volume), "kept.txt")));
    }

    [Fact]
    public void TheDiskSearchFindsAVolumeImagedAloneWhoseBootSectorIsGone()
    {
        // No table and a zeroed first sector: exFAT keeps its backup 12 sectors in, NTFS in the image's last sector.
        var small = Write("small.txt", 100);
        var ntfs = Path.Combine(_dir, "ntfs.img");
        var exfat = Path.Combine(_dir, "exfat.img");
        // Both images are made 8 MiB in one call.
        Tool("truncate", "-s", "8M", ntfs, exfat);
        Tool("mkntfs", "-F", "-Q", ntfs);
        Tool("ntfscp", "-f", ntfs, Path.Combine(_dir, "small.txt"), "small.txt");
        // The exFAT volume gets no file; only that it is found is checked.
        Tool("mkfs.exfat", exfat);
        var provider = new RecoveryProvider();
        foreach (var image in new[] { exfat, ntfs })
        {
            // Zeroes the first 512 bytes in place; FileMode.Open leaves the rest of the image as
            // it was.
            using (var file = new FileStream(image, FileMode.Open)) file.Write(new byte[512]);
            var root = RecoveryProvider.ForImage(image, null);
            Assert.Empty(List(provider, root));
            provider.SearchDisk(root);
            var found = Assert.Single(List(provider, root));
            Assert.True(((RecoveryVolumeTag)found.Tag!).Facts!.DamagedStart);
            var volume = provider.GetChildLocation(root, found)!;
            // Only the NTFS image holds a file to read back.
            if (image == ntfs) Assert.Equal(small, Read(provider, volume, Named(List(provider, volume), "small.txt")));
        }
    }

    [Fact]
    public void DeletedNtfsFilesAndAFolderAreListedWithTheirEvidenceAndRecoveredToAFolder()
    {
        // "notes.txt" stays resident in its MFT record; "gone-report.bin" lies in clusters, and so
        // does "inner.bin" in the folder "dir", deleted with it.
        var image = Path.Combine(_dir, "ntfs.img");
        var gone = Write("gone-report.bin", 60000);
        var notes = Write("notes.txt", 300);
        var inner = Write("inner.bin", 20000);
        var kept = Write("kept.bin", 5000);
        Tool("truncate", "-s", "16M", image);
        Tool("mkntfs", "-F", "-Q", "-L", "Data", image);
        // Needs a loop device and FUSE; Mounted has unmounted before the provider opens the image.
        Mounted(image, "ntfs-3g", mount =>
        {
            Directory.CreateDirectory(Path.Combine(mount, "dir"));
            foreach (var name in new[] { "gone-report.bin", "notes.txt", "kept.bin" }) File.Copy(Path.Combine(_dir, name), Path.Combine(mount, name));
            File.Copy(Path.Combine(_dir, "inner.bin"), Path.Combine(mount, "dir", "inner.bin"));
            // sync pushes the copies to the image before the deletes, so the deleted records
            // describe clusters that hold the data.
            Tool("sync");
            File.Delete(Path.Combine(mount, "gone-report.bin"));
            File.Delete(Path.Combine(mount, "notes.txt"));
            // Deleting dir with its contents leaves inner.bin as its one deleted child.
            Directory.Delete(Path.Combine(mount, "dir"), recursive: true);
        });

        var provider = new RecoveryProvider();
        var volume = RecoveryProvider.ForImage(image, 1);
        var entries = List(provider, volume);
        Assert.Equal("NTFS", provider.FileSystemOf(volume));
        Assert.True(((RecoveryEntryTag)Named(entries, "kept.bin").Tag!).Live);
        var deleted = Named(entries, "gone-report.bin");
        var tag = (RecoveryEntryTag)deleted.Tag!;
        Assert.False(tag.Live);
        Assert.Equal(RecoveryState.Recoverable, tag.State);
        Assert.Contains("is marked free", tag.Reasons);
        // Every data run of the deleted file must still be free.
        Assert.All(tag.Runs, run => Assert.Equal(ExtentState.Free, run.State));
        Assert.Equal(gone, Read(provider, volume, deleted));
        var resident = (RecoveryEntryTag)Named(entries, "notes.txt").Tag!;
        Assert.Equal(RecoveryState.Recoverable, resident.State);
        // Resident means notes.txt's bytes sit in the record itself, with no clusters to check.
        Assert.True(resident.Resident);
        var folder = Named(entries, "dir");
        Assert.True(((RecoveryEntryTag)folder.Tag!).DeletedFolder);
        // DeletedInside counts inner.bin, the one file deleted with dir.
        Assert.Equal(1, ((RecoveryEntryTag)folder.Tag!).DeletedInside);

        // Recovering dir copies its deleted contents beneath it, as the last assertion checks.
        var target = Recover(provider, volume, entries, "gone-report.bin", "notes.txt", "dir");
        Assert.Equal(gone, File.ReadAllBytes(Path.Combine(target, "gone-report.bin")));
        Assert.Equal(notes, File.ReadAllBytes(Path.Combine(target, "notes.txt")));
        Assert.Equal(inner, File.ReadAllBytes(Path.Combine(target, "dir", "inner.bin")));
    }

    [Fact]
    public void AnNtfsFolderWhoseNameMovedToAnExtensionRecordKeepsItsNameAndFiles()
    {
        // Filling the volume through a folder grows its index runs until ntfs-3g moves its $FILE_NAME to an extension record.
        var image = Path.Combine(_dir, "ntfs.img");
        Tool("truncate", "-s", "16M", image);
        Tool("mkntfs", "-F", "-Q", image);
        var written = 0;
        Mounted(image, "ntfs-3g", mount =>
        {
            var folder = Directory.CreateDirectory(Path.Combine(mount, "d")).FullName;
            // Writes 4 KB files until the volume is full and a write throws IOException; written
            // counts only files whose write returned.
            try { for (; ; written++) File.WriteAllBytes(Path.Combine(folder, $"s{written:D5}.bin"), new byte[4096]); }
            catch (IOException) { }
        });

        var provider = new RecoveryProvider();
        var volume = RecoveryProvider.ForImage(image, 1);
        var folder = Named(List(provider, volume), "d");
        // At least as many rows as completed files, since a file cut short by the full volume may
        // add one more.
        Assert.True(List(provider, provider.GetChildLocation(volume, folder)!).Count >= written);
    }

    [Fact]
    public void AnNtfsVolumeWithClustersSmallerThanItsRecordsReadsRecordsThatSpanTwoMftRuns()
    {
        // With 512-byte clusters the MFT grows in pieces between the files, and a 1 KB record may start at a piece's end.
        var image = Path.Combine(_dir, "ntfs.img");
        Tool("truncate", "-s", "16M", image);
        // -c 512 sets 512-byte clusters, smaller than the 1 KB record.
        Tool("mkntfs", "-F", "-Q", "-c", "512", image);
        var written = 0;
        Mounted(image, "ntfs-3g", mount =>
        {
            // Files go straight into the root until the volume fills.
            try { for (; ; written++) File.WriteAllBytes(Path.Combine(mount, $"s{written:D5}.bin"), new byte[4096]); }
            catch (IOException) { }
        });

        Assert.True(List(new RecoveryProvider(), RecoveryProvider.ForImage(image, 1)).Count >= written);
    }

    [Fact]
    public void ADeletedNtfsCompressedFileIsDecompressedFromItsFreeClusters()
    {
        // Files written into a folder marked compressed are stored LZNT1-compressed in 64 KB units.
        var image = Path.Combine(_dir, "ntfs.img");
        // About 6000 repeated text lines compress well, and the 30000 random bytes after them do
        // not, so the file mixes both kinds of data.
        var text = System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 6000).Select(i => $"line {i} of a compressible text; ")));
        var packed = new byte[text.Length + 30000];
        text.CopyTo(packed, 0);
        Random.Shared.NextBytes(packed.AsSpan(text.Length));
        File.WriteAllBytes(Path.Combine(_dir, "packed.txt"), packed);
        Tool("truncate", "-s", "16M", image);
        Tool("mkntfs", "-F", "-Q", image);
        Mounted(image, "ntfs-3g", mount =>
        {
            var folder = Directory.CreateDirectory(Path.Combine(mount, "packed")).FullName;
            // FILE_ATTRIBUTE_COMPRESSED | FILE_ATTRIBUTE_DIRECTORY, big-endian, through ntfs-3g's attribute.
            Assert.Equal(0, SetAttribute(folder, "system.ntfs_attrib_be", [0, 0, 0x08, 0x10], 4, 0));
            File.Copy(Path.Combine(_dir, "packed.txt"), Path.Combine(folder, "packed.txt"));
            Tool("sync");
            File.Delete(Path.Combine(folder, "packed.txt"));
        }, "-o", "compression");

        var provider = new RecoveryProvider();
        // Opens volume 1 and moves into the packed folder in one step.
        var folder = RecoveryProvider.ForImage(image, 1).WithPath("packed");
        var deleted = Named(List(provider, folder), "packed.txt");
        // The deleted entry keeps the compressed flag from its record.
        Assert.True(deleted.Flags.HasFlag(EntryFlags.Compressed));
        var tag = (RecoveryEntryTag)deleted.Tag!;
        Assert.Equal(RecoveryState.Recoverable, tag.State);
        Assert.Contains("NTFS-compressed", tag.Reasons);
        // The clusters actually stored, holes excluded, add up to fewer bytes than the file,
        // showing the data went to disk compressed.
        Assert.True(tag.Runs.Where(run => run.State != ExtentState.Hole).Sum(run => run.Length) < packed.Length);
        // Read must decompress back to the exact original bytes.
        Assert.Equal(packed, Read(provider, folder, deleted));
    }

    /// <summary>
    /// setxattr from the C library, returning 0 on success; SetLastError keeps errno available
    /// after the call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "setxattr", SetLastError = true)]
    private static extern int SetAttribute(string path, string name, byte[] value, nint size, int flags);

    [Fact]
    public void DeletedExFatFilesAreListedWithTheirEvidenceAndRecoveredToAFolder()
    {
        // 4 KB clusters. "gone.bin" is written in one run, which its entry records (no FAT chain);
        // "folder/inner.bin" goes with its folder.
        var image = Path.Combine(_dir, "exfat.img");
        var gone = Write("gone.bin", 70000);
        var inner = Write("inner.bin", 9000);
        var kept = Write("kept.bin", 5000);
        Tool("truncate", "-s", "16M", image);
        Tool("mkfs.exfat", "-L", "EXVOL", image);
        // The FUSE driver for exFAT, run by Mounted with the loop device and mount point.
        Mounted(image, "mount.exfat-fuse", mount =>
        {
            File.Copy(Path.Combine(_dir, "gone.bin"), Path.Combine(mount, "gone.bin"));
            File.Copy(Path.Combine(_dir, "kept.bin"), Path.Combine(mount, "kept.bin"));
            Directory.CreateDirectory(Path.Combine(mount, "folder"));
            File.Copy(Path.Combine(_dir, "inner.bin"), Path.Combine(mount, "folder", "inner.bin"));
            Tool("sync");
            File.Delete(Path.Combine(mount, "gone.bin"));
            Directory.Delete(Path.Combine(mount, "folder"), recursive: true);
        });

        var provider = new RecoveryProvider();
        var volume = RecoveryProvider.ForImage(image, 1);
        var entries = List(provider, volume);
        Assert.Equal("exFAT", provider.FileSystemOf(volume));
        Assert.True(((RecoveryEntryTag)Named(entries, "kept.bin").Tag!).Live);
        Assert.Equal(kept, Read(provider, volume, Named(entries, "kept.bin")));
        var deleted = Named(entries, "gone.bin");
        var tag = (RecoveryEntryTag)deleted.Tag!;
        Assert.False(tag.Live);
        Assert.Equal(RecoveryState.Recoverable, tag.State);
        // The reasons name both the freed entry and the single run that stands in for a FAT chain.
        Assert.Contains("marked not in use", tag.Reasons);
        Assert.Contains("one contiguous run", tag.Reasons);
        Assert.Equal(ExtentState.Free, Assert.Single(tag.Runs).State);
        Assert.Equal(gone, Read(provider, volume, deleted));
        var folder = Named(entries, "folder");
        Assert.True(((RecoveryEntryTag)folder.Tag!).DeletedFolder);
        // The deleted folder can still be opened and lists inner.bin.
        var inside = List(provider, provider.GetChildLocation(volume, folder)!);
        Assert.Equal(RecoveryState.Recoverable, ((RecoveryEntryTag)Named(inside, "inner.bin").Tag!).State);

        var target = Recover(provider, volume, entries, "gone.bin", "folder");
        Assert.Equal(gone, File.ReadAllBytes(Path.Combine(target, "gone.bin")));
        Assert.Equal(inner, File.ReadAllBytes(Path.Combine(target, "folder", "inner.bin")));
    }

    [Fact]
    public void ADeletedFragmentedExFatFileWhoseChainWasClearedIsTakenInOrder()
    {
        // exfat-fuse clears a deleted file's FAT chain. "split.bin" gets clusters 24-26, then
        // "between.bin" (still there) 27-28, then the rest of "split.bin" 29 on.
        var image = Path.Combine(_dir, "exfat.img");
        Write("first.bin", 70000);
        var split = Write("split.bin", 40000);
        Write("between.bin", 5000);
        Tool("truncate", "-s", "16M", image);
        Tool("mkfs.exfat", "-L", "EXVOL", image);
        Mounted(image, "mount.exfat-fuse", mount =>
        {
            File.Copy(Path.Combine(_dir, "first.bin"), Path.Combine(mount, "first.bin"));
            // Writes only the first 10000 bytes, 3 clusters of 4 KB (12288 bytes), so between.bin
            // is placed right after them.
            File.WriteAllBytes(Path.Combine(mount, "split.bin"), split[..10000]);
            File.Copy(Path.Combine(_dir, "between.bin"), Path.Combine(mount, "between.bin"));
            // Appends the remaining 30000 bytes, which must go past between.bin's clusters.
            using (var append = new FileStream(Path.Combine(mount, "split.bin"), FileMode.Append)) append.Write(split.AsSpan(10000));
            Tool("sync");
            File.Delete(Path.Combine(mount, "split.bin"));
        });

        var provider = new RecoveryProvider();
        var volume = RecoveryProvider.ForImage(image, 1);
        var deleted = Named(List(provider, volume), "split.bin");
        var tag = (RecoveryEntryTag)deleted.Tag!;
        Assert.Equal(RecoveryState.Partial, tag.State);
        // With no chain left to follow, the run is guessed.
        Assert.True(tag.RunGuessed);
        Assert.Contains("no longer reaches its end", tag.Reasons);
        // A guessed run of 10 clusters from 24 covers 24-33; 27 and 28 belong to between.bin, so
        // 8192 of 40000 bytes are lost.
        Assert.Equal(new RecoveryLoss(8192, 40000, true, false, true), tag.Loss);
        var bytes = Read(provider, volume, deleted);
        // Bytes up to 12288, clusters 24-26, match the original.
        Assert.Equal(split[..12288], bytes[..12288]);
        // The next 8192 bytes, 12288 to 20480, come from the taken clusters and read as zeros.
        Assert.All(bytes[12288..20480], b => Assert.Equal(0, b));
    }

    /// <summary>Recovers the named rows into a new local folder as the terminal's F5 review submits it: a copy job whose sources are recovery items.</summary>
    private string Recover(RecoveryProvider provider, Location listing, List<EntryData> entries, params string[] names)
    {
        var target = Directory.CreateDirectory(Path.Combine(_dir, "recovered")).FullName;
        // The recovery provider is registered beside the local one so the copy job can open
        // recovery items as sources.
        var jobs = new JobManager(new PortableFileOperations(), new ProviderRegistry(new LocalFileSystemProvider(), provider),
            Path.Combine(_dir, "journals"), ArchiveJobBackends.Empty, new NoStorageTransforms());
        var job = jobs.Submit(new JobRequest
        {
            Kind = JobKind.Copy,
            Sources = names.Select(name => provider.GetItemRef(listing, Named(entries, name))).ToArray(),
            Destination = Location.FileSystem(target),
        });
        // Polls every 20 ms for up to 30 seconds; an unfinished job then fails the assertion
        // below, whose message lists its issues.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!job.State.IsFinished() && DateTime.UtcNow < deadline) Thread.Sleep(20);
        Assert.True(job.State == JobState.Succeeded, job.State + ": " + string.Join("; ", job.Issues.Select(i => i.Message)));
        return target;
    }

    /// <summary>
    /// Mounts the image through a loop device with a FUSE driver, runs <paramref name="write"/> on the
    /// mount and unmounts it; a block-device mount's unmount waits until the driver wrote everything.
    /// </summary>
    private void Mounted(string image, string driver, Action<string> write, params string[] options)
    {
        var mount = Directory.CreateDirectory(Path.Combine(_dir, "mnt")).FullName;
        // --find --show attaches the image to a free loop device and prints its name, trimmed of
        // the newline.
        var loop = Tool("losetup", "--find", "--show", image).Trim();
        try
        {
            // Options come before the device and the mount point.
            Tool(driver, [.. options, loop, mount]);
            // The inner finally unmounts even if write throws; only then is the loop device
            // detached and the mount folder removed.
            try { write(mount); }
            finally { Tool("umount", mount); }
        }
        finally
        {
            Tool("losetup", "--detach", loop);
            Directory.Delete(mount);
        }
    }

    private byte[] Write(string name, int length)
    {
        var bytes = new byte[length];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(Path.Combine(_dir, name), bytes);
        return bytes;
    }

    /// <summary>A disk image of <paramref name="length"/> bytes with volume files laid at their offsets, listed by an MBR entry where a type is given.</summary>
    private string Disk(string name, long length, params (long Offset, string Volume, byte Type)[] volumes)
    {
        var path = Path.Combine(_dir, name);
        using var disk = new FileStream(path, FileMode.Create);
        // SetLength sizes the whole disk, and areas no volume covers read as zeros.
        disk.SetLength(length);
        var mbr = new byte[512];
        // 446 is where the MBR's 16-byte partition entries begin; each volume with a type fills
        // the next one.
        var entry = 446;
        foreach (var (offset, volume, type) in volumes)
        {
            var bytes = File.ReadAllBytes(volume);
            disk.Position = offset;
            disk.Write(bytes);
            if (type == 0) continue;
            // Byte 4 of the entry holds the type, byte 8 the starting sector and byte 12 the
            // sector count, both as 32-bit values from BitConverter.
            mbr[entry + 4] = type;
            BitConverter.TryWriteBytes(mbr.AsSpan(entry + 8), (uint)(offset / 512));
            BitConverter.TryWriteBytes(mbr.AsSpan(entry + 12), (uint)(bytes.Length / 512));
            entry += 16;
        }
        // The two signature bytes at the end of the sector mark it as an MBR.
        mbr[510] = 0x55;
        mbr[511] = 0xAA;
        // The MBR goes to sector 0 last, after every volume is in place.
        disk.Position = 0;
        disk.Write(mbr);
        return path;
    }

    /// <summary>Runs a Debian tool from PATH and returns what it printed; a missing tool fails the test.</summary>
    private static string Tool(string name, params string[] args)
    {
        var start = new ProcessStartInfo(name) { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each argument unchanged, with no shell quoting.
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Set for every tool; mtools reads it to skip its checks of the image.
        start.Environment["MTOOLS_SKIP_CHECK"] = "1";
        using var process = Process.Start(start)!;
        // Standard output is read asynchronously while standard error is read to the end, so
        // neither full pipe can stall the tool.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Any non-zero exit fails the test with both outputs in the message.
        Assert.True(process.ExitCode == 0, $"{name} failed: {error}{output.Result}");
        return output.Result;
    }

    /// <summary>
    /// More than one match throws from SingleOrDefault; no match yields a default without a Name,
    /// which becomes a failure listing every name seen.
    /// </summary>
    private static EntryData Named(List<EntryData> entries, string name) =>
        entries.SingleOrDefault(e => e.Name == name) is { Name: not null } entry ? entry
            : throw new Xunit.Sdk.XunitException(name + " is not among: " + string.Join(", ", entries.Select(e => e.Name)));

    private static List<EntryData> List(RecoveryProvider provider, Location location)
    {
        var sink = new Sink();
        // Blocks on the asynchronous enumeration; the default token never cancels.
        provider.EnumerateAsync(location, sink, default).GetAwaiter().GetResult();
        return sink.Entries;
    }

    private static byte[] Read(RecoveryProvider provider, Location listing, EntryData entry)
    {
        // A missing content stream becomes an IOException naming the entry.
        using var content = provider.OpenContent(provider.GetItemRef(listing, entry)) ?? throw new IOException(entry.Name + " has no content.");
        var bytes = new byte[content.Length];
        var done = 0;
        while (done < bytes.Length && content.Read(done, bytes.AsSpan(done)) is var read and > 0) done += read;
        // A short stream fails here rather than returning zero-filled bytes.
        Assert.Equal(bytes.Length, done);
        return bytes;
    }

    private sealed class Sink : IEnumerationSink
    {
        public List<EntryData> Entries { get; } = [];
        /// <summary>
        /// The span is copied to an array because a span can't be kept past the call.
        /// </summary>
        public void AddBatch(ReadOnlySpan<EntryData> entries) => Entries.AddRange(entries.ToArray());
        /// <summary>
        /// Any issue reported while listing throws, failing the test that listed.
        /// </summary>
        public void ReportIssue(string message) => throw new IOException(message);
    }
}
