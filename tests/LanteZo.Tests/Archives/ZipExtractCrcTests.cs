using System.IO.Compression;
using System.Text;
using LanteZo.Core.Archives;
using LanteZo.Core.Resources;
using Xunit;

namespace LanteZo.Tests.Archives;

/// <summary>Test archive, unpack and copy out of an archive read a member checked against its CRC-32.</summary>
public class ZipExtractCrcTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-zipextract-").FullName;

    [Fact]
    public void AMemberWhoseBytesNoLongerMatchItsCrcIsNotServed()
    {
        var member = new ItemRef(new Location("zip", "", Location.FileSystem(Damaged())), "plain.txt", EntryKind.File);

        Assert.Contains("damaged", Assert.Throws<IOException>(() => new ZipProvider().OpenContent(member)).Message);
    }

    /// <summary>The archive reader's damaged member fails as a read error, which a copy job asks about and skips (it failed the whole job).</summary>
    [Fact]
    public void TheArchiveReaderServesADamagedMemberAsAReadError()
    {
        var member = new ItemRef(new Location("arc", "", Location.FileSystem(Damaged())), "plain.txt", EntryKind.File);

        Assert.Contains("CRC", Assert.Throws<IOException>(() => new LanteZo.Archives.ArchiveProvider().OpenContent(member)).Message);
    }

    [Fact]
    public void TestReportsAPlainMemberWhoseBytesNoLongerMatchItsCrc()
    {
        var report = new LanteZo.Archives.ArchiveProvider().Test(Damaged(), null, default);

        Assert.Equal(1, report.Damaged);
        Assert.Contains(report.Lines, line => line.Text.Contains("CRC", StringComparison.Ordinal));
    }

    private string Damaged()
    {
        string path = Path.Join(_root, "damaged.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("plain.txt", CompressionLevel.NoCompression).Open()))
            writer.Write("plain member");
        var bytes = File.ReadAllBytes(path);
        bytes[bytes.AsSpan().IndexOf(Encoding.ASCII.GetBytes("plain member"))] ^= 1;
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);
}
