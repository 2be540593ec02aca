using System.Security.Cryptography;
using LanteZo.Core.Analysis;
using Xunit;

namespace LanteZo.Tests.Core;

/// <summary>
/// Analysis scratch in a private folder: every arena's scratch lies in one shared anonymous file,
/// its records read back across the file's chunk boundaries, and a closed arena's room is reused.
/// </summary>
public sealed class AnalysisScratchPoolTests
{
    [Fact]
    public void ArenasShareOneScratchFileAndReuseAClosedArenasRoom()
    {
        string root = Directory.CreateTempSubdirectory("lantezo-scratch-").FullName;
        try
        {
            using var workspace = new AnalysisScratchWorkspace(new UnixAnalysisPrivateDirectory(root, "scratch"));
            byte[] first = RandomNumberGenerator.GetBytes(700_000), second = RandomNumberGenerator.GetBytes(700_000);
            var closed = workspace.CreateArena();
            closed.Append(first); closed.Append(first);
            using var kept = workspace.CreateArena();
            // Each second record runs over a 1 MiB boundary of the shared file.
            var keptRecords = new[] { kept.Append(first), kept.Append(second) };
            closed.Dispose();
            using var next = workspace.CreateArena();
            var nextRecords = new[] { next.Append(second), next.Append(first) };
            Assert.Equal(second, kept.ReadCommitted(keptRecords[1], default));
            Assert.Equal(second, next.ReadCommitted(nextRecords[0], default));
            Assert.Equal(first, next.ReadCommitted(nextRecords[1], default));
            // One file holds all three arenas, no longer than the four chunks two arenas use at once.
            var files = Directory.GetFileSystemEntries("/proc/self/fd").Where(fd =>
            {
                try { return new FileInfo(fd).LinkTarget?.StartsWith(Path.Join(root, "scratch", "#"), StringComparison.Ordinal) == true; }
                catch (IOException) { return false; }
            }).ToList();
            Assert.Single(files);
            Assert.True(new FileInfo(files[0]).Length <= 4 * 1024 * 1024, new FileInfo(files[0]).Length + " bytes");
        }
        finally { Directory.Delete(root, recursive: true); }
    }
}
