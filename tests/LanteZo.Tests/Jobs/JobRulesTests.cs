using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using Xunit;

namespace LanteZo.Tests.Jobs;

public class JobRulesTests
{
    [Fact]
    public void SummaryNamesTheWorstIssueWithItsCountAndTheOthers()
    {
        // Three "Access denied." errors and two warnings: the worst message leads, counted once
        // per item, and the other issues follow.
        var issues = new List<JobIssue>();
        for (var i = 0; i < 3; i++)
            issues.Add(new JobIssue(IssueSeverity.Error, "/a/" + i, "Access denied.", StepOutcome.Failed));
        issues.Add(new JobIssue(IssueSeverity.Warning, "/b", "Kept as it was.", StepOutcome.Skipped));
        issues.Add(new JobIssue(IssueSeverity.Warning, "/c", "Kept as it was.", StepOutcome.Skipped));
        issues.Add(new JobIssue(IssueSeverity.Info, "/d", "Noted.", StepOutcome.Committed));

        Assert.Equal("Access denied (3 items); 2 other issues.", JobIssue.Summarize(issues));
        Assert.Null(JobIssue.Summarize([new JobIssue(IssueSeverity.Info, "", "Only a note.", StepOutcome.Committed)]));
    }

    [Fact]
    public void OnlyOrdinaryTransfersIntoLocalFoldersMayWaitForTheBackgroundCap()
    {
        var local = Location.FileSystem(Path.GetTempPath());
        var file = new ItemRef(local, "a.txt", EntryKind.File, 1, 0);
        Assert.True(JobExecutors.MayThrottle(new JobRequest { Kind = JobKind.Copy, Sources = [file], Destination = local }));
        Assert.False(JobExecutors.MayThrottle(new JobRequest { Kind = JobKind.Delete, Sources = [file], Destination = local }));
        Assert.False(JobExecutors.MayThrottle(new JobRequest { Kind = JobKind.Copy, Sources = [], Destination = local }));
    }

    [Fact]
    public void FinishedStatesAreTheOnesThatChangeNoFurther()
    {
        Assert.True(JobState.Succeeded.IsFinished());
        Assert.True(JobState.Canceled.IsFinished());
        Assert.False(JobState.AwaitingDecision.IsFinished());
        Assert.True(JobState.AwaitingDecision.IsActive());
        Assert.Equal("Waiting for your decision", JobState.NeedsDecision.Describe());
    }

    [Fact]
    public void WritesAreRefusedOnlyWhileADiskIsScanned()
    {
        Assert.Null(DeviceScanWrites.Admit(["relative/path"], [], null, p => p));
        Assert.NotNull(DeviceScanWrites.Admit(["relative/path"], ["/dev/sdz"], null, p => p));
        Assert.NotNull(DeviceScanWrites.Admit([JobManager.UnboundedWriteScope], ["/dev/sdz"], (_, _) => false, p => p));
    }

    [Fact]
    public void ACopyRunsThroughTheQueueAndItsUndoRemovesTheCopy()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-jobs-").FullName;
        try
        {
            var from = Directory.CreateDirectory(Path.Combine(root, "from")).FullName;
            var to = Directory.CreateDirectory(Path.Combine(root, "to")).FullName;
            var journals = Path.Combine(root, "journals");
            File.WriteAllText(Path.Combine(from, "a.txt"), "alpha");
            var jobs = new JobManager(new PortableFileOperations(), new ProviderRegistry(new LocalFileSystemProvider()),
                journals, ArchiveJobBackends.Empty, new NoStorageTransforms());

            var copy = Run(jobs, jobs.Submit(new JobRequest
            {
                Kind = JobKind.Copy,
                Sources = [new ItemRef(Location.FileSystem(from), "a.txt", EntryKind.File, 5, 0)],
                Destination = Location.FileSystem(to),
                Options = new TransferOptions { Verify = VerifyMode.ReadBack },
            }));

            Assert.Equal(JobState.Succeeded, copy.State);
            Assert.Equal(1, copy.ItemsDone);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(to, "a.txt")));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(from, "a.txt")));
            var records = JobJournal.ReadAll(Directory.GetFiles(journals, "job-*.fcj").Single());
            Assert.Equal("end", records[^1].Type);
            Assert.Empty(jobs.InterruptedJobs().Jobs);

            var reservation = copy.TryReserveUndo();
            Assert.NotNull(reservation);
            var undo = Run(jobs, jobs.SubmitUndo(reservation!));
            Assert.Equal(JobState.Succeeded, undo.State);
            Assert.False(File.Exists(Path.Combine(to, "a.txt")));
            Assert.Equal(1, undo.UndoReport!.Count(UndoOutcomeKind.Removed));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void AReviewedCopyCreatesItsNewFolderKeepsRelativeFoldersAndLeavesAReplacedSourceAlone()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-review-").FullName;
        try
        {
            var from = Directory.CreateDirectory(Path.Combine(root, "from")).FullName;
            var to = Path.Combine(root, "to", "new");
            File.WriteAllText(Path.Combine(from, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(from, "b.txt"), "beta");
            var files = new PortableFileOperations();
            var a = new ItemRef(Location.FileSystem(from), "a.txt", EntryKind.File) { RelativeFolder = "sub" };
            var b = new ItemRef(Location.FileSystem(from), "b.txt", EntryKind.File);
            var reviewed = new Dictionary<ItemRef, SourcePathReview>
            {
                [a] = SourcePathReview.Capture(a.FileSystemPath!, files)!,
                [b] = SourcePathReview.Capture(b.FileSystemPath!, files)!,
            };
            var destination = DestinationPathReview.Capture(to, files, () => { });
            // b.txt is replaced by another file after the review.
            File.Delete(Path.Combine(from, "b.txt"));
            File.WriteAllText(Path.Combine(from, "b.txt"), "other");
            var jobs = new JobManager(files, new ProviderRegistry(new LocalFileSystemProvider()),
                Path.Combine(root, "journals"), ArchiveJobBackends.Empty, new NoStorageTransforms());

            var copy = Run(jobs, jobs.Submit(new JobRequest
            {
                Kind = JobKind.Copy,
                Sources = [a, b],
                Destination = Location.FileSystem(to),
                ExpectedSources = reviewed,
                ExpectedDestinationPath = destination,
            }));

            Assert.True(destination.CreatesDirectory);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(to, "sub", "a.txt")));
            Assert.False(File.Exists(Path.Combine(to, "b.txt")));
            Assert.Contains(copy.Issues, issue => issue.Path == Path.Combine(from, "b.txt") && issue.Outcome == StepOutcome.CanceledBeforeChange);
            Assert.Equal(JobState.CompletedWithIssues, copy.State);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void AChecksumFileVerifiesWhatItListsAndNamesWhatDiffers()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-sums-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(root, "good.txt"), "abc");
            File.WriteAllText(Path.Combine(root, "bad.txt"), "abd");
            // SHA-256 of "abc", claimed for both files; one of them differs.
            const string Abc = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
            File.WriteAllText(Path.Combine(root, "SHA256SUMS"), $"{Abc}  good.txt\n{Abc} *bad.txt\n{Abc}  gone.txt\n");
            var jobs = new JobManager(new PortableFileOperations(), new ProviderRegistry(new LocalFileSystemProvider()),
                Path.Combine(root, "journals"), ArchiveJobBackends.Empty, new NoStorageTransforms());

            var verify = Run(jobs, jobs.Submit(new JobRequest
            {
                Kind = JobKind.Verify,
                Sources = [new ItemRef(Location.FileSystem(root), "SHA256SUMS", EntryKind.File)],
            }));

            var report = verify.VerificationReport!;
            Assert.True(report.IsComplete);
            Assert.Equal(1, report.Count(LanteZo.Core.Verification.VerifiedOutcome.Good));
            Assert.Equal(1, report.Count(LanteZo.Core.Verification.VerifiedOutcome.Failed));
            Assert.Equal(1, report.Count(LanteZo.Core.Verification.VerifiedOutcome.Missing));
            Assert.Equal(JobState.CompletedWithIssues, verify.State);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    private static Job Run(JobManager jobs, Job job)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!job.State.IsFinished() && DateTime.UtcNow < deadline) Thread.Sleep(20);
        Assert.True(job.State.IsFinished(), job.Title + " did not finish: " + string.Join("; ", job.Issues.Select(i => i.Message)));
        return job;
    }
}
