using System.IO.Compression;
using System.Text;
using LanteZo.Archives;
using Xunit;

namespace LanteZo.Tests.Archives;

/// <summary>Test archive reads a plain ZIP member's bytes against its CRC-32.</summary>
public class ZipMemberCrcTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-zipcrc-").FullName;

    [Fact]
    public void TestReportsAPlainMemberWhoseBytesNoLongerMatchItsCrc()
    {
        string path = Path.Join(_root, "damaged.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("plain.txt", CompressionLevel.NoCompression).Open()))
            writer.Write("plain member");
        var bytes = File.ReadAllBytes(path);
        bytes[bytes.AsSpan().IndexOf(Encoding.ASCII.GetBytes("plain member"))] ^= 1;
        File.WriteAllBytes(path, bytes);

        var report = new ArchiveProvider().Test(path, null, default);

        Assert.Equal(1, report.Damaged);
        Assert.Contains(report.Lines, line => line.Text.Contains("CRC", StringComparison.Ordinal));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);
}
