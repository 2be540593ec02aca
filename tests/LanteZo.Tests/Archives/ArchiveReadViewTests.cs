/*
 * Checks that each holder's read view of one 7z archive, password-protected with encrypted
 * headers, stands alone. Disposing one of two views leaves the other able to list and read the
 * member, and the provider keeps no index once both are gone.
 */
using LanteZo.Archives;
using LanteZo.Core.Archives;
using Xunit;
using static LanteZo.Tests.Archives.ArchiveReadingTests;

namespace LanteZo.Tests.Archives;

/// <summary>Two holders of read views of one encrypted archive, as two tabs or panels hold them.</summary>
public sealed class ArchiveReadViewTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, deleted with its contents by Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("lantezo-read-views-").FullName;
    private readonly ArchiveProvider _archives = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void ReleasingOneViewOfAHeaderEncryptedSevenZipLeavesTheOtherListingAndReadingTheRealBytes()
    {
        var bytes = new byte[20_000];
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(Path.Combine(_dir, "secret.bin"), bytes);
        var archive = Path.Combine(_dir, "locked.7z");
        // Built by 7z through a shell, with password right and headers encrypted, so even listing
        // needs the password.
        Terminal.TerminalKeyTests.Tool("sh", "-c", $"cd '{_dir}' && 7z a -pright -mhe=on '{archive}' secret.bin");
        var root = Root(archive);

        var first = _archives.OpenReadView(root, new ArchiveJobPassword("right"), default, false);
        // The second view is opened and disposed at once, while the first is still held.
        _archives.OpenReadView(root, new ArchiveJobPassword("right"), default, false).Dispose();
        Assert.Equal(bytes, Read(_archives, root, Named(List(_archives, root), "secret.bin")));
        first.Dispose();
        // With the last view disposed, the provider retains no index.
        Assert.Equal(0, _archives.RetainedIndexes);
    }
}
