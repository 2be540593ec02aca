using System.IO.Compression;
using System.Text;
using LanteZo.Core.Archives;
using LanteZo.Core.Resources;
using Xunit;

namespace LanteZo.Tests.Archives;

/// <summary>Unpack and copy out of a ZIP read a member through the ZIP provider, which checks its CRC-32.</summary>
public class ZipExtractCrcTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-zipextract-").FullName;

    [Fact]
    public void AMemberWhoseBytesNoLongerMatchItsCrcIsNotServed()
    {
        string path = Path.Join(_root, "damaged.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("plain.txt", CompressionLevel.NoCompression).Open()))
            writer.Write("plain member");
        var bytes = File.ReadAllBytes(path);
        bytes[bytes.AsSpan().IndexOf(Encoding.ASCII.GetBytes("plain member"))] ^= 1;
        File.WriteAllBytes(path, bytes);

        var member = new ItemRef(new Location("zip", "", Location.FileSystem(path)), "plain.txt", EntryKind.File);

        Assert.Contains("damaged", Assert.Throws<IOException>(() => new ZipProvider().OpenContent(member)).Message);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);
}
