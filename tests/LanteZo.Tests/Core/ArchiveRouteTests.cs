/*
 * Checks ArchiveWriteRoutes.Check against the qualified routes: a write is refused for the first
 * of format, runtime and filesystem that is not qualified. It also checks that Reason gives the
 * drive message for a filesystem refusal.
 */
using LanteZo.Core.Archives;
using Xunit;

namespace LanteZo.Tests.Core;

public class ArchiveRouteTests
{
    [Fact]
    public void OnlyQualifiedFormatsRuntimesAndFileSystemsMayBeWritten()
    {
        var routes = ArchiveWriteRoutes.Qualified;
        // EXT4 here and ext4 on the next line both pass, so filesystem names match regardless of
        // case.
        Assert.Equal(ArchiveWriteRouteRefusal.None, ArchiveWriteRoutes.Check(routes, ArchiveWriteFormat.TarZstd, "linux-x64", "EXT4"));
        Assert.Equal(ArchiveWriteRouteRefusal.None, ArchiveWriteRoutes.Check(routes, ArchiveWriteFormat.Cab, "linux-x64", "ext4"));
        // The format is judged first, then the runtime (exactly), then the filesystem.
        Assert.Equal(ArchiveWriteRouteRefusal.FormatNotQualified, ArchiveWriteRoutes.Check(routes, ArchiveWriteFormat.TarXz, "linux-arm64", null!));
        // Linux-x64 differs from linux-x64 only in case, yet it is refused before the unqualified
        // btrfs is looked at.
        Assert.Equal(ArchiveWriteRouteRefusal.RuntimeNotQualified, ArchiveWriteRoutes.Check(routes, ArchiveWriteFormat.Zip, "Linux-x64", "btrfs"));
        Assert.Equal(ArchiveWriteRouteRefusal.FileSystemNotQualified, ArchiveWriteRoutes.Check(routes, ArchiveWriteFormat.Zip, "linux-x64", "btrfs"));
        Assert.Equal(ArchiveWriteRouteRefusal.FileSystemNotQualified, ArchiveWriteRoutes.Check(routes, ArchiveWriteFormat.Zip, "linux-x64", "NTFS"));
        Assert.StartsWith("Writing this archive format is not available on this drive",
            ArchiveWriteRoutes.Reason(ArchiveWriteRouteRefusal.FileSystemNotQualified));
    }
}
