/*
 * Captures a LinuxModeChangeReview of a real file, bound to the identity from its stat, and checks
 * the mode it read. An elevated process must be refused without the file changing. Otherwise the
 * test prepares a new mode, submits it as a job to a JobManager and polls until the mode is
 * written.
 */
using LanteZo.Core.Analysis;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Permissions;
using LanteZo.Core.Resources;
using Xunit;

namespace LanteZo.Tests.Core;

public class PermissionTests
{
    [Fact]
    public void AModeChangeReadsTheModeAndIsRefusedToAnElevatedProcess()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-mode-").FullName;
        try
        {
            var file = Path.Combine(root, "a.txt");
            File.WriteAllText(file, "alpha");
            // 0b110_100_000 is mode 0640: owner read and write, group read. The test later clears
            // the group read to get 0600.
            File.SetUnixFileMode(file, (UnixFileMode)0b110_100_000);
            var item = new ItemRef(Location.FileSystem(root), "a.txt", EntryKind.File, 5, 0);
            // As the properties page captures it: on the file's device queue, bound to its identity.
            using var review = LinuxModeChangeReview.Capture(item, UnixFiles.Stat(file, followLinks: false)!.Value.Identity, CancellationToken.None);

            Assert.Equal((ushort)0b110_100_000, review.CurrentMode);
            // The branch taken depends on how the test process runs; both check the file's mode at
            // the end.
            if (Environment.IsPrivilegedProcess)
            {
                // Root may read the mode, but the reviewed writers refuse it before anything is held.
                Assert.Equal("Open an ordinary LanteZo window to apply reviewed permissions.", review.Refusal);
                Assert.Throws<NotSupportedException>(() => review.Prepare(0b110_000_000, CancellationToken.None));
                Assert.Equal((UnixFileMode)0b110_100_000, File.GetUnixFileMode(file));
                return;
            }
            Assert.Null(review.Refusal);
            // Prepare returns the mode that the job will write.
            Assert.Equal((ushort)0b110_000_000, review.Prepare(0b110_000_000, CancellationToken.None));
            // As the Unix jobs are made: permission changes keep their journal in the private journals folder.
            var journals = Directory.CreateDirectory(Path.Combine(root, "journals")).FullName;
            var jobs = new JobManager(new UnixFileOperations(), new ProviderRegistry(new LocalFileSystemProvider()),
                journals, ArchiveJobBackends.Empty, new NoStorageTransforms(),
                permissionJournalFactory: (leaf, ct) => UnixAnalysisPrivateDirectory.CreatePermissionJournal(journals, leaf, ct));
            var job = review.Submit(jobs);
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!job.State.IsFinished() && DateTime.UtcNow < deadline) Thread.Sleep(20);
            Assert.Equal(JobState.Succeeded, job.State);
            Assert.Equal((UnixFileMode)0b110_000_000, File.GetUnixFileMode(file));
        }
        finally { Directory.Delete(root, recursive: true); }
    }
}
