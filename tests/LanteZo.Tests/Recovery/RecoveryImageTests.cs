using System.Diagnostics;
using LanteZo.Core.Resources;
using LanteZo.Recovery;
using Xunit;

namespace LanteZo.Tests.Recovery;

/// <summary>Disk images made at test time by dosfstools, mtools and ntfs-3g's tools (no mount), read as the terminal's R does.</summary>
public class RecoveryImageTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lantezo-recovery-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void AFatImageListsLiveAndDeletedFilesAndRecoversTheDeletedBytes()
    {
        // mtools gives "kept.txt" only an 8.3 entry, marked lower case; "gone-report.bin" a long name.
        var image = Path.Combine(_dir, "fat.img");
        var kept = Write("kept.txt", 300);
        var gone = Write("gone-report.bin", 9000);
        Tool("mkfs.fat", "-C", "-F", "16", "-n", "LANTEZO", image, "16384");
        Tool("mcopy", "-i", image, Path.Combine(_dir, "kept.txt"), Path.Combine(_dir, "gone-report.bin"), "::/");
        Tool("mdel", "-i", image, "::/gone-report.bin");

        // The terminal counts the volumes first and opens straight into the only one.
        using (var source = new ImageFileSource(image))
        {
            var slots = PartitionTable.Find(source, []);
            Assert.Equal(1, slots.Count + PartitionSearch.Quick(source, slots, default).Count);
        }
        var provider = new RecoveryProvider();
        var volume = RecoveryProvider.ForImage(image, 1);
        var entries = List(provider, volume);

        var live = Named(entries, "kept.txt");
        Assert.True(((RecoveryEntryTag)live.Tag!).Live);
        Assert.Equal(kept, Read(provider, volume, live));
        var deleted = Named(entries, "gone-report.bin");
        Assert.Equal(RecoveryState.Recoverable, ((RecoveryEntryTag)deleted.Tag!).State);
        Assert.Equal(gone, Read(provider, volume, deleted));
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
        Tool("mkfs.fat", "-C", "-F", "16", "-s", "4", image, "16384");
        Tool("mmd", "-i", image, "::/dir");
        Tool("mcopy", "-i", image, Path.Combine(_dir, "taken-file.bin"), Path.Combine(_dir, "whole-file.bin"), "::/dir/");
        Tool("mdel", "-i", image, "::/dir/whole-file.bin", "::/dir/taken-file.bin");
        Tool("mcopy", "-i", image, Path.Combine(_dir, "later.bin"), "::/");

        var provider = new RecoveryProvider();
        var volume = RecoveryProvider.ForImage(image, 1);
        Assert.Equal(later, Read(provider, volume, Named(List(provider, volume), "later.bin")));
        var folder = volume.WithPath("dir");
        var entries = List(provider, folder);

        var partial = Named(entries, "whole-file.bin");
        var tag = (RecoveryEntryTag)partial.Tag!;
        Assert.Equal(RecoveryState.Partial, tag.State);
        Assert.Equal(new RecoveryLoss(2048, 8192, true, false, true), tag.Loss);
        var bytes = Read(provider, folder, partial);
        Assert.All(bytes[..2048], b => Assert.Equal(0, b));
        Assert.Equal(whole[2048..], bytes[2048..]);
        var overwritten = Named(entries, "taken-file.bin");
        Assert.Equal(RecoveryState.Overwritten, ((RecoveryEntryTag)overwritten.Tag!).State);
        Assert.Null(provider.OpenContent(provider.GetItemRef(folder, overwritten)));
    }

    [Fact]
    public void TheFreeSpaceSearchFindsADeletedFolderWhoseEntryWasReused()
    {
        // "lost" is deleted with its file; an empty file then takes its root entry, so only its
        // list of contents, still in a free cluster, tells of it.
        var image = Path.Combine(_dir, "fat.img");
        var inner = Write("inner-file.bin", 3000);
        Write("empty.txt", 0);
        Tool("mkfs.fat", "-C", "-F", "16", image, "16384");
        Tool("mmd", "-i", image, "::/lost");
        Tool("mcopy", "-i", image, Path.Combine(_dir, "inner-file.bin"), "::/lost/");
        Tool("mdeltree", "-i", image, "::/lost");
        Tool("mcopy", "-i", image, Path.Combine(_dir, "empty.txt"), "::/");

        var provider = new RecoveryProvider();
        var volume = RecoveryProvider.ForImage(image, 1);
        Assert.Equal(["empty.txt"], List(provider, volume).Select(e => e.Name));
        Assert.False(provider.DescribeFreeSpaceSearch(volume)!.Searched);

        provider.SearchFreeSpace(volume);
        var lost = Named(List(provider, volume), "Lost records");
        Assert.True(provider.DescribeFreeSpaceSearch(volume)!.Searched);
        var records = provider.GetChildLocation(volume, lost)!;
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
        Tool("truncate", "-s", "8M", ntfs);
        Tool("mkntfs", "-F", "-Q", "-L", "Data", ntfs);
        Tool("ntfscp", "-f", ntfs, Path.Combine(_dir, "small.txt"), "small.txt");
        Tool("ntfscp", "-f", ntfs, Path.Combine(_dir, "large.bin"), "large.bin");
        var image = Disk("disk.img", 12 << 20, (1 << 20, ntfs, 0x07));

        var provider = new RecoveryProvider();
        var root = RecoveryProvider.ForImage(image, null);
        var volumeEntry = Assert.Single(List(provider, root));
        Assert.Equal("Volume 1 Data", volumeEntry.Name);
        Assert.Equal("NTFS", ((RecoveryVolumeTag)volumeEntry.Tag!).FileSystem);
        var volume = provider.GetChildLocation(root, volumeEntry)!;
        var entries = List(provider, volume);

        Assert.Equal(small, Read(provider, volume, Named(entries, "small.txt")));
        Assert.Equal(large, Read(provider, volume, Named(entries, "large.bin")));
        Assert.DoesNotContain(entries, e => e.Name.StartsWith('$'));
    }

    [Fact]
    public void AVolumeNoTableListsIsFoundByTheDiskSearchOnly()
    {
        // A FAT volume at 5 MB behind an empty partition table: not where the quick search looks.
        var fat = Path.Combine(_dir, "lost.img");
        var kept = Write("kept.txt", 500);
        Tool("mkfs.fat", "-C", "-F", "16", "-n", "LOST", fat, "8400");
        Tool("mcopy", "-i", fat, Path.Combine(_dir, "kept.txt"), "::/");
        var image = Disk("disk.img", 16 << 20, (5 << 20, fat, 0));

        var provider = new RecoveryProvider();
        var root = RecoveryProvider.ForImage(image, null);
        Assert.Empty(List(provider, root));
        var search = provider.DescribeDiskSearch(root)!;
        Assert.Equal(RecoverySearchKind.DiskGaps, search.Kind);
        Assert.False(search.Searched);

        provider.SearchDisk(root);
        var found = Assert.Single(List(provider, root));
        var tag = (RecoveryVolumeTag)found.Tag!;
        Assert.Equal(VolumeOrigin.Search, tag.Facts!.Origin);
        Assert.Equal(5 << 20, tag.Facts.Offset);
        Assert.True(provider.DescribeDiskSearch(root)!.Searched);
        var volume = provider.GetChildLocation(root, found)!;
        Assert.Equal(kept, Read(provider, volume, Named(List(provider, volume), "kept.txt")));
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
        disk.SetLength(length);
        var mbr = new byte[512];
        var entry = 446;
        foreach (var (offset, volume, type) in volumes)
        {
            var bytes = File.ReadAllBytes(volume);
            disk.Position = offset;
            disk.Write(bytes);
            if (type == 0) continue;
            mbr[entry + 4] = type;
            BitConverter.TryWriteBytes(mbr.AsSpan(entry + 8), (uint)(offset / 512));
            BitConverter.TryWriteBytes(mbr.AsSpan(entry + 12), (uint)(bytes.Length / 512));
            entry += 16;
        }
        mbr[510] = 0x55;
        mbr[511] = 0xAA;
        disk.Position = 0;
        disk.Write(mbr);
        return path;
    }

    /// <summary>Runs a Debian tool from PATH; a missing tool fails the test.</summary>
    private static void Tool(string name, params string[] args)
    {
        var start = new ProcessStartInfo(name) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["MTOOLS_SKIP_CHECK"] = "1";
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{name} failed: {error}{output.Result}");
    }

    private static EntryData Named(List<EntryData> entries, string name) =>
        entries.SingleOrDefault(e => e.Name == name) is { Name: not null } entry ? entry
            : throw new Xunit.Sdk.XunitException(name + " is not among: " + string.Join(", ", entries.Select(e => e.Name)));

    private static List<EntryData> List(RecoveryProvider provider, Location location)
    {
        var sink = new Sink();
        provider.EnumerateAsync(location, sink, default).GetAwaiter().GetResult();
        return sink.Entries;
    }

    private static byte[] Read(RecoveryProvider provider, Location listing, EntryData entry)
    {
        using var content = provider.OpenContent(provider.GetItemRef(listing, entry)) ?? throw new IOException(entry.Name + " has no content.");
        var bytes = new byte[content.Length];
        var done = 0;
        while (done < bytes.Length && content.Read(done, bytes.AsSpan(done)) is var read and > 0) done += read;
        Assert.Equal(bytes.Length, done);
        return bytes;
    }

    private sealed class Sink : IEnumerationSink
    {
        public List<EntryData> Entries { get; } = [];
        public void AddBatch(ReadOnlySpan<EntryData> entries) => Entries.AddRange(entries.ToArray());
        public void ReportIssue(string message) => throw new IOException(message);
    }
}
