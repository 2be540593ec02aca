/*
 * Builds ZIP, TAR (gzip, bzip2, xz, zstd), 7z and hand-made RAR 4 archives in a temporary folder,
 * using the .NET libraries and the external tar and 7z tools, then opens each one as an "arc"
 * location through a shared ArchiveProvider. The static helpers List, Read and Named list a
 * location into a Sink, read an entry's whole content and pick an entry by name. The tests use
 * them to check listings, contents, passwords, CRC and Unicode names. Jobs builds a JobManager
 * over the same provider, and Run polls a submitted test or extract job until it finishes, so each
 * job's result can be asserted.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using LanteZo.Archives;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using Xunit;

namespace LanteZo.Tests.Archives;

/// <summary>Archives made at test time (System.IO.Compression, System.Formats.Tar, GNU tar, p7zip-full's 7z, a RAR 4 made by hand),
/// read as "arc" folders through the provider the terminal session holds.</summary>
public class ArchiveReadingTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder; Dispose deletes
    /// it with everything the test wrote.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("lantezo-archives-").FullName;
    /// <summary>
    /// This one provider is used both by the direct listing and reading helpers and by the
    /// JobManager that Jobs builds, as its "arc" provider.
    /// </summary>
    private readonly ArchiveProvider _archives = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void ZipAndCompressedTarsOpenAsReadOnlyFoldersWithImpliedFoldersAndReadableMembers()
    {
        // Each format holds the same tree, docs/a.txt ("alpha") and b.txt ("beta"), so one loop
        // below can check them all.
        var zip = Path.Combine(_dir, "a.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(archive.CreateEntry("docs/a.txt").Open())) writer.Write("alpha");
            using (var writer = new StreamWriter(archive.CreateEntry("b.txt").Open())) writer.Write("beta");
        }
        var tgz = Path.Combine(_dir, "a.tar.gz");
        using (var gzip = new GZipStream(File.Create(tgz), CompressionLevel.Optimal))
        using (var tar = new TarWriter(gzip))
        {
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "docs/a.txt") { DataStream = new MemoryStream("alpha"u8.ToArray()) });
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "b.txt") { DataStream = new MemoryStream("beta"u8.ToArray()) });
        }
        // GNU tar with bzip2, xz-utils and zstd makes the other compressed TARs from the same folder.
        Directory.CreateDirectory(Path.Combine(_dir, "t", "docs"));
        File.WriteAllText(Path.Combine(_dir, "t", "docs", "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(_dir, "t", "b.txt"), "beta");
        // tar runs with the "t" folder as its working folder, so the stored members are docs and
        // b.txt and not absolute paths.
        foreach (var (name, option) in new[] { ("a.tar.bz2", "--bzip2"), ("a.tar.xz", "--xz"), ("a.tar.zst", "--zstd") })
            Tool(Path.Combine(_dir, "t"), "tar", option, "-cf", Path.Combine(_dir, name), "docs", "b.txt");
        File.WriteAllText(Path.Combine(_dir, "plain.txt"), "not an archive");
        Assert.False(ArchiveRegistry.IsArchive(Path.Combine(_dir, "plain.txt")));

        // zip and tgz are already absolute, and Path.Combine returns an absolute second argument
        // unchanged, so only the bare names get the folder prefixed.
        foreach (var path in new[] { zip, tgz, "a.tar.bz2", "a.tar.xz", "a.tar.zst" }.Select(name => Path.Combine(_dir, name)))
        {
            Assert.True(ArchiveRegistry.IsArchive(path));
            var root = Root(path);
            // Archives are listed and read only; no write or delete capability is offered.
            Assert.Equal(LocationCapabilities.List | LocationCapabilities.Read, _archives.GetCapabilities(root));
            var top = List(_archives, root);
            Assert.Equal(["b.txt", "docs"], top.Select(e => e.Name).Order());
            Assert.Equal(EntryKind.Directory, Named(top, "docs").Kind);
            // docs exists in the ZIP only as a prefix of docs/a.txt, yet it is listed as a folder
            // and can be opened as a path of its own.
            var docs = root.WithPath("docs");
            Assert.Equal("alpha", Encoding.ASCII.GetString(Read(_archives, docs, Named(List(_archives, docs), "a.txt"))));
            Assert.Equal("beta", Encoding.ASCII.GetString(Read(_archives, root, Named(top, "b.txt"))));
        }
    }

    [Fact]
    public void SevenZipMadeBy7zListsAndReadsItsMembers()
    {
        var data = Write("in/data.bin", 100_000);
        var archive = Path.Combine(_dir, "a.7z");
        SevenZip("a", archive, "in/data.bin");

        var root = Root(archive);
        var entry = Named(List(_archives, root.WithPath("in")), "data.bin");
        Assert.Equal(data.Length, entry.Size);
        Assert.Equal(data, Read(_archives, root.WithPath("in"), entry));
    }

    [Fact]
    public void ASevenZipWithAnEmptyFileListsIt()
    {
        Write("in/data.bin", 1000);
        File.WriteAllBytes(Path.Combine(_dir, "in", "empty.txt"), []);
        // The relative name e.7z is resolved against the test folder, which is 7z's working
        // folder.
        SevenZip("a", "e.7z", "in");

        Assert.Equal(0, Named(List(_archives, Root(Path.Combine(_dir, "e.7z")).WithPath("in")), "empty.txt").Size);
    }

    [Fact]
    public void APasswordedSevenZipNeedsItsPasswordRefusesAWrongOneAndReadsWithTheRightOne()
    {
        var data = Write("secret.bin", 5000);
        // Members encrypted under a readable list, then list and members encrypted.
        foreach (var headers in new[] { "-mhe=off", "-mhe=on" })
        {
            // The header option becomes part of the file name, giving p-mhe=off.7z and
            // p-mhe=on.7z.
            var archive = Path.Combine(_dir, "p" + headers + ".7z");
            SevenZip("a", "-pright", headers, archive, "./secret.bin");
            var root = Root(archive);

            // The same three steps run for both header settings: no password raises the
            // password-required exception, a wrong one raises InvalidDataException, and the right
            // one opens the view.
            Assert.True(_archives.HasPasswordPreparation(root));
            Assert.Throws<ArchiveReadPasswordRequiredException>(() => _archives.OpenReadView(root, null, default, false));
            using (var wrong = new ArchiveJobPassword("wrong"))
                Assert.Throws<InvalidDataException>(() => _archives.OpenReadView(root, wrong, default, false));
            using var right = new ArchiveJobPassword("right");
            using var view = _archives.OpenReadView(root, right, default, false);
            // The member is read while the view opened with the right password is still held.
            Assert.Equal(data, Read(_archives, root, Named(List(_archives, root), "secret.bin")));
        }
    }

    [Fact]
    public void ARar4MemberOfVersion15IsDecodedByTheRar15DecoderAndItsCrcChecked()
    {
        // The packed bits of Rar15DecoderTests: ten literals that decode to "0123456789".
        var bits = "00001";
        // Each digit is written as 100 plus the digit in 7 bits; for example 0 gives 1100100. Five
        // zero bits are inserted before digit 8, so there are 5 + 70 + 5 = 80 bits.
        for (var digit = 0; digit < 10; digit++)
            bits += (digit == 8 ? "00000" : "") + Convert.ToString(100 + digit, 2).PadLeft(7, '0');
        // Bits are packed most significant first: bit i sets mask 0x80 >> (i % 8) in byte i / 8.
        // The 80 bits fill 10 bytes.
        var packed = new byte[(bits.Length + 7) / 8];
        for (var i = 0; i < bits.Length; i++)
            packed[i / 8] |= (byte)(bits[i] == '1' ? 0x80 >> (i % 8) : 0);
        var content = "0123456789"u8.ToArray();

        var good = Rar4(Path.Combine(_dir, "old.rar"), packed, content.Length, Crc(content));
        Assert.True(ArchiveRegistry.IsArchive(good));
        var root = Root(good);
        var entry = Named(List(_archives, root), "digits.txt");
        Assert.Equal(content, Read(_archives, root, entry));

        // Flipping the lowest bit of the stored CRC leaves the data intact, so the IOException
        // that names the CRC comes from the check after decoding.
        var bad = Rar4(Path.Combine(_dir, "bad.rar"), packed, content.Length, Crc(content) ^ 1);
        Assert.Contains("CRC", Assert.Throws<IOException>(() => Read(_archives, Root(bad), Named(List(_archives, Root(bad)), "digits.txt"))).Message);
    }

    /// <summary>A RAR 4 name with the Unicode flag (0x0200) and no zero byte before a coded part is UTF-8, as RAR 3.x writes it.</summary>
    [Fact]
    public void ARar4UnicodeNameWithoutACodedPartIsReadAsUtf8()
    {
        // No packed data and size 0; the flags are the default 0x8000 combined with the Unicode
        // flag 0x0200.
        var archive = Rar4(Path.Combine(_dir, "names.rar"), [], 0, Crc([]), "café-ünï.txt", 0x8200);
        Assert.Equal("café-ünï.txt", Assert.Single(List(_archives, Root(archive))).Name);
    }

    [Fact]
    public void ATestJobPassesAGoodArchiveAndNamesTheDamagedMemberOfABadOne()
    {
        Write("a.bin", 50_000);
        Write("b.bin", 50_000);
        var good = Path.Combine(_dir, "good.zip");
        using (var zip = ZipFile.Open(good, ZipArchiveMode.Create))
            foreach (var name in new[] { "a.bin", "b.bin" }) zip.CreateEntryFromFile(Path.Combine(_dir, name), name, CompressionLevel.NoCompression);
        SevenZip("a", "-m0=Copy", "good.7z", "a.bin", "b.bin");
        var jobs = Jobs();

        foreach (var format in new[] { "zip", "7z" })
        {
            // With stored members, the middle of b.bin sits in the ZIP after a 30-byte local
            // header plus the 5-byte name, a.bin's 50,000 bytes and b.bin's header and name. In
            // the 7z it sits after the 32-byte start header and 50,000 + 25,000 bytes of data.
            var bytes = File.ReadAllBytes(Path.Combine(_dir, "good." + format));
            // The middle of b.bin, the second member stored, is changed.
            bytes[format == "zip" ? 30 + 5 + 50_000 + 30 + 5 + 25_000 : 32 + 75_000] ^= 0x55;
            File.WriteAllBytes(Path.Combine(_dir, "bad." + format), bytes);
            var passed = Run(jobs, jobs.Submit(new JobRequest { Kind = JobKind.ArchiveTest, Sources = [Local("good." + format)] }));
            Assert.Equal(JobState.Succeeded, passed.State);
            // Both members of the good archive count as done; in the damaged one only b.bin fails,
            // and the error issue carries its member path.
            Assert.Equal(2, passed.ItemsDone);
            var failed = Run(jobs, jobs.Submit(new JobRequest { Kind = JobKind.ArchiveTest, Sources = [Local("bad." + format)] }));
            Assert.Equal(1, failed.ItemsFailed);
            Assert.Equal("b.bin", Assert.Single(failed.Issues, issue => issue.Severity == IssueSeverity.Error).ArchiveMemberPath);
        }
    }

    [Fact]
    public void ExtractingMarkedMembersCopiesThemAndTheirFoldersIntoALocalFolder()
    {
        var tgz = Path.Combine(_dir, "a.tar.gz");
        using (var gzip = new GZipStream(File.Create(tgz), CompressionLevel.Optimal))
        using (var tar = new TarWriter(gzip))
        {
            foreach (var (name, text) in new[] { ("docs/sub/a.txt", "alpha"), ("docs/b.txt", "beta"), ("c.txt", "gamma") })
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.ASCII.GetBytes(text)) });
        }
        var root = Root(tgz);
        // Only the top-level entries, c.txt and docs, are marked; extraction must recreate
        // docs/sub/a.txt beneath them.
        var marked = List(_archives, root).Select(entry => _archives.GetItemRef(root, entry)).ToArray();
        var target = Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName;
        var jobs = Jobs();

        var extract = Run(jobs, jobs.Submit(new JobRequest { Kind = JobKind.Extract, Sources = marked, Destination = Location.FileSystem(target) }));

        Assert.Equal(JobState.Succeeded, extract.State);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "docs", "sub", "a.txt")));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(target, "docs", "b.txt")));
        Assert.Equal("gamma", File.ReadAllText(Path.Combine(target, "c.txt")));
    }

    /// <summary>A link in a ZIP (its Unix mode in the external attributes) a 7z (made with -snl) or a hard link in a tar is skipped and reported, as the extract review says.</summary>
    [Fact]
    public void ExtractingAFolderSkipsTheLinksOfAZipA7zAndTarAndReportsThem()
    {
        var tree = Directory.CreateDirectory(Path.Combine(_dir, "tree")).FullName;
        File.WriteAllText(Path.Combine(tree, "a.txt"), "alpha");
        File.CreateSymbolicLink(Path.Combine(tree, "link"), "a.txt");
        SevenZip("a", "-snl", "s.7z", "tree");
        var zip = Path.Combine(_dir, "z.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(archive.CreateEntry("tree/a.txt").Open())) writer.Write("alpha");
            var link = archive.CreateEntry("tree/link");
            // The value's top bit is set, so it exceeds int.MaxValue and needs an unchecked cast
            // to fit the signed ExternalAttributes.
            link.ExternalAttributes = unchecked((int)0xA1FF_0000);
            using (var writer = new StreamWriter(link.Open())) writer.Write("a.txt");
        }
        using (var tar = new TarWriter(File.Create(Path.Combine(_dir, "h.tar"))))
        {
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "tree/a.txt") { DataStream = new MemoryStream("alpha"u8.ToArray()) });
            tar.WriteEntry(new PaxTarEntry(TarEntryType.HardLink, "tree/link") { LinkName = "tree/a.txt" });
        }
        // round numbers the output folders so each archive extracts into a fresh folder.
        var (jobs, round) = (Jobs(), 0);
        // The same ZIP is tried once through the "zip" provider and once as an "arc" root, then
        // the 7z and the tar.
        foreach (var root in new[] { new Location("zip", "", Location.FileSystem(zip)), Root(zip), Root(Path.Combine(_dir, "s.7z")), Root(Path.Combine(_dir, "h.tar")) })
        {
            var target = Directory.CreateDirectory(Path.Combine(_dir, "out-" + round++)).FullName;
            var extract = Run(jobs, jobs.Submit(new JobRequest { Kind = JobKind.Extract, Sources = [new ItemRef(root, "tree", EntryKind.Directory)], Destination = Location.FileSystem(target) }));

            // Only a.txt is extracted; the link entry leaves nothing on disk and appears as the
            // single skipped issue.
            Assert.Equal(["a.txt"], Directory.GetFileSystemEntries(Path.Combine(target, "tree")).Select(Path.GetFileName));
            Assert.Equal("link", Assert.Single(extract.Issues, issue => issue.Outcome == StepOutcome.Skipped).Path);
        }
    }

    /// <summary>A RAR 4 archive: marker, archive header and one file header (unpack version 15, method 0x33) before the packed data;
    /// the name is written in UTF-8.</summary>
    private static string Rar4(string path, byte[] packed, int size, uint crc, string text = "digits.txt", ushort flags = 0x8000)
    {
        // The name's length is taken in UTF-8 bytes, so the file header is 32 bytes plus that byte
        // count.
        var name = Encoding.UTF8.GetBytes(text);
        // The archive header: type 0x73 at offset 2 and its own 13-byte size at offset 5. The CRC
        // at offset 0 is filled in last.
        var main = new byte[13];
        main[2] = 0x73;
        BinaryPrimitives.WriteUInt16LittleEndian(main.AsSpan(5), 13);
        // File header fields: flags at 3, header size at 5, packed size at 7, unpacked size at 11,
        // CRC at 16, time at 20, unpack version at 24, method at 25, name size at 26, attributes
        // at 28, name from 32.
        var file = new byte[32 + name.Length];
        file[2] = 0x74;
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(3), flags);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(5), (ushort)file.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(7), (uint)packed.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(11), (uint)size);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(16), crc);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(20), 0x5A8E_6000); // 2025-04-14 12:00
        file[24] = 15;
        file[25] = 0x33;
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(26), (ushort)name.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(28), 0x20);
        name.CopyTo(file.AsSpan(32));
        // Each header's CRC covers everything from offset 2, so it can only be computed after all
        // other fields are written. Only its low 16 bits are stored at offset 0.
        foreach (var header in new[] { main, file })
            BinaryPrimitives.WriteUInt16LittleEndian(header, (ushort)Crc(header.AsSpan(2)));
        // The 7-byte marker comes first, then the two headers, then the packed data the file
        // header's packed size points to.
        File.WriteAllBytes(path, [.. "Rar!\x1A\x07\0"u8, .. main, .. file, .. packed]);
        return path;
    }

    /// <summary>The CRC-32 (reflected 0xEDB88320) RAR headers and members carry.</summary>
    private static uint Crc(ReadOnlySpan<byte> data)
    {
        // Bitwise CRC-32 with no table: 0u - (crc & 1) is all ones when the low bit is set and
        // zero otherwise, so the polynomial is XORed in only on a set bit. The register starts as
        // ~0 and is inverted at the end.
        var crc = ~0u;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
        }
        return ~crc;
    }

    /// <summary>The job queue with the providers the terminal session registers: local, "zip" and "arc".</summary>
    private JobManager Jobs() => new(new PortableFileOperations(), new ProviderRegistry(new LocalFileSystemProvider(), new ZipProvider(), _archives),
        Path.Combine(_dir, "journals"), ArchiveJobBackends.Empty, new NoStorageTransforms());

    /// <summary>
    /// The reference's size is the file's current length on disk.
    /// </summary>
    private ItemRef Local(string name) => new(Location.FileSystem(_dir), name, EntryKind.File, new FileInfo(Path.Combine(_dir, name)).Length, 0);

    private static Job Run(JobManager jobs, Job job)
    {
        // Polls every 20 ms for up to 30 seconds. An unfinished job fails the test with its title
        // and all issue messages joined.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!job.State.IsFinished() && DateTime.UtcNow < deadline) Thread.Sleep(20);
        Assert.True(job.State.IsFinished(), job.Title + " did not finish: " + string.Join("; ", job.Issues.Select(i => i.Message)));
        return job;
    }

    internal static Location Root(string archive) => new("arc", "", Location.FileSystem(archive));

    private byte[] Write(string name, int length)
    {
        var bytes = new byte[length];
        // The generator is seeded with the length, so a given length always yields the same bytes;
        // only the first half is random.
        new Random(length).NextBytes(bytes.AsSpan(0, length / 2)); // half random, half zeros: compressible
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return bytes;
    }

    /// <summary>The entries a provider lists at a location.</summary>
    internal static List<EntryData> List(ArchiveProvider archives, Location location)
    {
        // The Sink throws on any reported issue, so an enumeration problem fails the test instead
        // of shortening the list.
        var sink = new Sink();
        archives.EnumerateAsync(location, sink, default).GetAwaiter().GetResult();
        return sink.Entries;
    }

    /// <summary>The whole content of a listed entry, read through the provider.</summary>
    internal static byte[] Read(ArchiveProvider archives, Location listing, EntryData entry)
    {
        // A null content stream is turned into an IOException naming the entry.
        using var content = archives.OpenContent(archives.GetItemRef(listing, entry)) ?? throw new IOException(entry.Name + " has no content.");
        var bytes = new byte[content.Length];
        var done = 0;
        while (done < bytes.Length && content.Read(done, bytes.AsSpan(done)) is var read and > 0) done += read;
        Assert.Equal(bytes.Length, done);
        return bytes;
    }

    /// <summary>Runs p7zip-full's 7z in the test folder; a missing 7z fails the test.</summary>
    private void SevenZip(params string[] args) => Tool(_dir, "7z", args);

    private static void Tool(string folder, string name, params string[] args)
    {
        // Both output streams are redirected so that a failure can report what the tool printed.
        var start = new ProcessStartInfo(name) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard output is drained asynchronously while standard error is read to the end, so
        // neither pipe can fill and block the child before it exits.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{name} failed: {error}{output.Result}");
    }

    /// <summary>
    /// Duplicate names make SingleOrDefault throw. A missing entry has no name and falls through to
    /// the exception that lists the names present.
    /// </summary>
    internal static EntryData Named(List<EntryData> entries, string name) =>
        entries.SingleOrDefault(e => e.Name == name) is { Name: not null } entry ? entry
            : throw new Xunit.Sdk.XunitException(name + " is not among: " + string.Join(", ", entries.Select(e => e.Name)));

    private sealed class Sink : IEnumerationSink
    {
        public List<EntryData> Entries { get; } = [];
        /// <summary>
        /// The span cannot be kept past the call, so it is copied to an array before being added.
        /// </summary>
        public void AddBatch(ReadOnlySpan<EntryData> entries) => Entries.AddRange(entries.ToArray());
        public void ReportIssue(string message) => throw new IOException(message);
    }
}
