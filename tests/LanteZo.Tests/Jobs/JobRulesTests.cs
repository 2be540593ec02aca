/*
 * Tests the job layer: pure rules such as issue summaries, throttling, finished states and scan
 * write admission, then whole jobs run on temporary folders. Each job test builds a JobManager
 * from a file operations object, a provider registry, a journals folder and empty archive and
 * storage backends. It submits a JobRequest and calls Run, which polls the state every 20 ms for
 * up to 30 seconds. Run fails with the job's issue messages if the job has not finished by then.
 * CancelAtPublish overrides one step, Move, to cancel a job at its final rename.
 */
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
        // Three errors on three paths with one message count as three items, so the summary puts
        // the count after the message, without its final period.
        for (var i = 0; i < 3; i++)
            issues.Add(new JobIssue(IssueSeverity.Error, "/a/" + i, "Access denied.", StepOutcome.Failed));
        issues.Add(new JobIssue(IssueSeverity.Warning, "/b", "Kept as it was.", StepOutcome.Skipped));
        issues.Add(new JobIssue(IssueSeverity.Warning, "/c", "Kept as it was.", StepOutcome.Skipped));
        issues.Add(new JobIssue(IssueSeverity.Info, "/d", "Noted.", StepOutcome.Committed));

        Assert.Equal("Access denied (3 items); 2 other issues.", JobIssue.Summarize(issues));
        // A list holding only an Info issue gives no summary at all.
        Assert.Null(JobIssue.Summarize([new JobIssue(IssueSeverity.Info, "", "Only a note.", StepOutcome.Committed)]));
    }

    [Fact]
    public void OnlyOrdinaryTransfersIntoLocalFoldersMayWaitForTheBackgroundCap()
    {
        var local = Location.FileSystem(Path.GetTempPath());
        var file = new ItemRef(local, "a.txt", EntryKind.File, 1, 0);
        // A one-file copy into a local folder may throttle; a delete into the same place may not,
        // and neither may a copy with no sources.
        Assert.True(JobExecutors.MayThrottle(new JobRequest { Kind = JobKind.Copy, Sources = [file], Destination = local }));
        Assert.False(JobExecutors.MayThrottle(new JobRequest { Kind = JobKind.Delete, Sources = [file], Destination = local }));
        Assert.False(JobExecutors.MayThrottle(new JobRequest { Kind = JobKind.Copy, Sources = [], Destination = local }));
    }

    [Fact]
    public void FinishedStatesAreTheOnesThatChangeNoFurther()
    {
        Assert.True(JobState.Succeeded.IsFinished());
        Assert.True(JobState.Canceled.IsFinished());
        // A job awaiting a decision is active but not finished, so polling loops such as Run keep
        // waiting on it.
        Assert.False(JobState.AwaitingDecision.IsFinished());
        Assert.True(JobState.AwaitingDecision.IsActive());
        Assert.Equal("Waiting for your decision", JobState.NeedsDecision.Describe());
    }

    [Fact]
    public void WritesAreRefusedOnlyWhileADiskIsScanned()
    {
        // Admit returns null when a write passes; with no device under scan, even a relative path
        // passes.
        Assert.Null(DeviceScanWrites.Admit(["relative/path"], [], null, p => p));
        // Once /dev/sdz is named as scanned, the same path gets a non-null refusal.
        Assert.NotNull(DeviceScanWrites.Admit(["relative/path"], ["/dev/sdz"], null, p => p));
        // The unbounded write scope is refused while a device is scanned, with a callback that
        // answers false for every pair.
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
            // PortableFileOperations carries this copy, and its journals go to a folder that does
            // not exist yet.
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
            // The source is still there, so the job copied rather than moved.
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(from, "a.txt")));
            // Single also proves there is exactly one job-*.fcj journal. Its last record is end,
            // and so no interrupted job is reported.
            var records = JobJournal.ReadAll(Directory.GetFiles(journals, "job-*.fcj").Single());
            Assert.Equal("end", records[^1].Type);
            Assert.Empty(jobs.InterruptedJobs().Jobs);

            // The reservation is non-null only for a finished job whose undo can still be claimed;
            // SubmitUndo then runs it as its own job.
            var reservation = copy.TryReserveUndo();
            Assert.NotNull(reservation);
            var undo = Run(jobs, jobs.SubmitUndo(reservation!));
            Assert.Equal(JobState.Succeeded, undo.State);
            Assert.False(File.Exists(Path.Combine(to, "a.txt")));
            // The undo report counts the one copied file as removed.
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
            // to/new does not exist yet, so the destination review must record that the copy
            // creates it.
            var to = Path.Combine(root, "to", "new");
            File.WriteAllText(Path.Combine(from, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(from, "b.txt"), "beta");
            var files = new PortableFileOperations();
            // RelativeFolder sub is expected to place a.txt under to/new/sub.
            var a = new ItemRef(Location.FileSystem(from), "a.txt", EntryKind.File) { RelativeFolder = "sub" };
            var b = new ItemRef(Location.FileSystem(from), "b.txt", EntryKind.File);
            // Each source's state is captured before the change. b.txt is then deleted and
            // rewritten, so the file now at that path is not the one reviewed.
            var reviewed = new Dictionary<ItemRef, SourcePathReview>
            {
                [a] = SourcePathReview.Capture(a.FileSystemPath!, files)!,
                [b] = SourcePathReview.Capture(b.FileSystemPath!, files)!,
            };
            // The callback passed to the destination capture does nothing here.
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
            // b.txt is reported at its source path as canceled before any change and is not
            // copied, while a.txt still goes through, so the job ends CompletedWithIssues instead
            // of Failed.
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
            // Two spaces, or a space and an asterisk, separate the digest from the name in the
            // sha256sum text and binary styles. gone.txt is listed but never created.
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
            // good.txt matches, bad.txt holds abd so its digest differs, and gone.txt is missing:
            // one of each.
            Assert.Equal(1, report.Count(LanteZo.Core.Verification.VerifiedOutcome.Good));
            Assert.Equal(1, report.Count(LanteZo.Core.Verification.VerifiedOutcome.Failed));
            Assert.Equal(1, report.Count(LanteZo.Core.Verification.VerifiedOutcome.Missing));
            // A mismatch or a missing file leaves the job CompletedWithIssues, not Failed.
            Assert.Equal(JobState.CompletedWithIssues, verify.State);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void ReplaceAnsweredOnACopyConflictDeletesTheOldFileAsTheDecisionPageWarns()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-replace-").FullName;
        try
        {
            var from = Directory.CreateDirectory(Path.Combine(root, "from")).FullName;
            var to = Directory.CreateDirectory(Path.Combine(root, "to")).FullName;
            File.WriteAllText(Path.Combine(from, "same.txt"), "incoming");
            File.WriteAllText(Path.Combine(to, "same.txt"), "existing");
            var files = new UnixFileOperations();
            // The decision page warns that Replace deletes the old file exactly where this holds.
            Assert.True(files.CanReplaceReviewed(Path.Combine(to, "same.txt")));
            var jobs = new JobManager(files, new ProviderRegistry(new LocalFileSystemProvider()),
                Path.Combine(root, "journals"), ArchiveJobBackends.Empty, new NoStorageTransforms());

            // Not passed to Run: the name clash stops the job on a pending decision, which must be
            // answered first.
            var copy = jobs.Submit(new JobRequest
            {
                Kind = JobKind.Copy,
                Sources = [new ItemRef(Location.FileSystem(from), "same.txt", EntryKind.File, 8, 0)],
                Destination = Location.FileSystem(to),
            });
            // Answered as the terminal's R key answers it.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (copy.Decision is null && !copy.State.IsFinished() && DateTime.UtcNow < deadline) Thread.Sleep(20);
            // The pattern checks that the pending request is a conflict and binds it; TryAnswer
            // must accept Overwrite with the second flag false.
            Assert.True(copy.Decision is { Request: ConflictRequest } pending
                && LanteZo.Transfers.LocalCopyConflict.TryAnswer(pending, new Decision(DecisionAction.Overwrite, false)));
            // Run here only waits for the answered job to finish.
            Run(jobs, copy);

            Assert.Equal(JobState.Succeeded, copy.State);
            Assert.Equal("incoming", File.ReadAllText(Path.Combine(to, "same.txt")));
            // Only same.txt is left in the folder, so no private copy or other file remains after
            // the replace.
            Assert.Equal([Path.Combine(to, "same.txt")], Directory.GetFileSystemEntries(to));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>An error outside the file errors (a member whose deflate data is damaged throws InvalidDataException) ends
    /// the job Failed with its reason, as a file error does (it was Failed with no issue at all).</summary>
    [Fact]
    public void AnExtractStoppedByADamagedMemberFailsWithItsReason()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-jobs-").FullName;
        try
        {
            var zip = Path.Combine(root, "bad.zip");
            using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("damaged.txt").Open()))
                writer.Write(string.Concat(Enumerable.Repeat("compressible line\n", 500)));
            var bytes = File.ReadAllBytes(zip);
            // A ZIP local file header has a 30-byte fixed part followed by the name, so without an
            // extra field this index is the entry's first data byte.
            bytes[30 + "damaged.txt".Length] = 0x07; // the first deflate block now has the reserved (invalid) type
            File.WriteAllBytes(zip, bytes);
            var jobs = new JobManager(new PortableFileOperations(), new ProviderRegistry(new LocalFileSystemProvider(), new ZipProvider()),
                Path.Combine(root, "journals"), ArchiveJobBackends.Empty, new NoStorageTransforms());

            var extract = Run(jobs, jobs.Submit(new JobRequest
            {
                Kind = JobKind.Copy,
                Sources = [new ItemRef(new Location("zip", "", Location.FileSystem(zip)), "damaged.txt", EntryKind.File, 9000, 0)],
                Destination = Location.FileSystem(Directory.CreateDirectory(Path.Combine(root, "to")).FullName),
            }));

            Assert.Equal(JobState.Failed, extract.State);
            // Exactly one issue is an error, and its message must not be empty.
            Assert.NotEmpty(Assert.Single(extract.Issues, issue => issue.Severity == IssueSeverity.Error).Message);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>A cancel that comes once every byte is written, as the copy is to take its name, leaves no private file,
    /// in a copy out of a ZIP as in one between local folders.</summary>
    [Fact]
    public void ACopyCancelledAsItTakesItsNameLeavesNoPrivateFile()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-jobs-").FullName;
        try
        {
            var zip = Path.Combine(root, "a.zip");
            using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("a.txt").Open())) writer.Write("alpha");
            Job? job = null;
            // job is filled in later from the registration callback; the lambda reads it only when
            // Move runs.
            var jobs = new JobManager(new CancelAtPublish(() => job!), new ProviderRegistry(new LocalFileSystemProvider(), new ZipProvider()),
                Path.Combine(root, "journals"), ArchiveJobBackends.Empty, new NoStorageTransforms());
            // The same cancel is tried once for a ZIP entry and once for a plain local file, each
            // into its own folder named after the source parent's Scheme.
            foreach (var source in new[] { new ItemRef(new Location("zip", "", Location.FileSystem(zip)), "a.txt", EntryKind.File, 5, 0), new ItemRef(Location.FileSystem(root), "a.zip", EntryKind.File) })
            {
                var to = Directory.CreateDirectory(Path.Combine(root, "to-" + source.Parent.Scheme)).FullName;
                Run(jobs, jobs.SubmitWithRegistration(new JobRequest { Kind = JobKind.Copy, Sources = [source], Destination = Location.FileSystem(to) }, submitted => job = submitted));
                Assert.Equal(JobState.Cancelled, job!.State);
                // The destination folder is empty: neither a .tmp file nor the final name is left.
                Assert.Empty(Directory.GetFileSystemEntries(to));
            }
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>Cancels the job as its private copy is moved to its name.</summary>
    private sealed class CancelAtPublish(Func<Job> job) : PortableFileOperations
    {
        public override void Move(string source, string destination, bool replaceExisting, bool writeThrough = false)
        {
            // The .tmp suffix selects the move of the private copy. Cancelling and then throwing
            // stops the move before base.Move runs, so the copy never takes its name.
            if (source.EndsWith(".tmp")) { job().Cancel(); job().Token.ThrowIfCancellationRequested(); }
            base.Move(source, destination, replaceExisting, writeThrough);
        }
    }

    private static Job Run(JobManager jobs, Job job)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!job.State.IsFinished() && DateTime.UtcNow < deadline) Thread.Sleep(20);
        Assert.True(job.State.IsFinished(), job.Title + " did not finish: " + string.Join("; ", job.Issues.Select(i => i.Message)));
        return job;
    }

    [Fact]
    public void ClearingHistoryRetiresOnlyFinishedJobs()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-jobs-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(root, "a.txt"), "alpha");
            var jobs = new JobManager(new PortableFileOperations(), new ProviderRegistry(new LocalFileSystemProvider()),
                Path.Combine(root, "journals"), ArchiveJobBackends.Empty, new NoStorageTransforms());
            var retired = new List<Job>();
            // Each retired job is recorded, so the number of JobRetired events can be checked.
            jobs.JobRetired += retired.Add;
            var copy = Run(jobs, jobs.Submit(new JobRequest
            {
                Kind = JobKind.Copy,
                Sources = [new ItemRef(Location.FileSystem(root), "a.txt", EntryKind.File, 5, 0)],
                Destination = Location.FileSystem(Directory.CreateDirectory(Path.Combine(root, "to")).FullName),
            }));
            // The same job passed twice is retired once, so JobRetired fires a single time.
            jobs.Retire([copy, copy]);
            Assert.Equal([copy], retired);
            Assert.DoesNotContain(copy, jobs.Jobs);
            // Retiring removes the job from the list only; the file it copied stays.
            Assert.True(File.Exists(Path.Combine(root, "to", "a.txt")));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void AFailedArchivePreparationMayBeDiscardedButAPossiblyClaimedNameIsKept()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-jobs-").FullName;
        try
        {
            // A job built directly and never submitted, used only to own this journal.
            var job = new Job(null, new JobRequest { Kind = JobKind.ArchiveUpdate }, "Create new.zip");
            using var journal = JobJournal.Create(root, job);
            var archive = Path.Combine(root, "new.zip");
            // Journals one archive preparation and returns its last facts; every transaction
            // targets the same new.zip, with a stage folder named after id.
            ArchiveTransactionFacts Prepare(string id)
            {
                // Reserved, rebuilt, finalized and verified, as a preparation journals it.
                var facts = new ArchiveTransactionFacts(Guid.NewGuid(), 1, new ArchiveWriteProfile(ArchiveWriteFormat.Zip),
                    ArchiveTransactionPhase.Preparing, archive, "parent", null,
                    Path.Combine(root, ".lantezo-archive-stage-" + id, "stage.tmp"), null);
                journal.ArchiveTransaction(facts);
                // Right after Preparing is journaled, the stage path is the only unrecorded
                // artifact a discard would have to handle.
                Assert.Equal(facts.StagePath, Assert.Single(ArchiveDiscardFacts.Begin(journal.DiscardableArchiveTransaction()!).Unrecorded));
                // The stage is bound, then advanced through Rebuilding, Finalizing and Verifying,
                // which records an object version. After every journaled step the transaction must
                // stay discardable.
                foreach (var next in new Func<ArchiveTransactionFacts, ArchiveTransactionFacts>[] { f => f.BindCreatedStage(id),
                    f => f.AdvancePreparation(ArchiveTransactionPhase.Rebuilding), f => f.AdvancePreparation(ArchiveTransactionPhase.Finalizing),
                    f => f.AdvancePreparation(ArchiveTransactionPhase.Verifying, new ArchiveObjectVersion(id, 3, new string('A', 64))) })
                {
                    journal.ArchiveTransaction(facts = next(facts));
                    Assert.True(ArchiveDiscardFacts.IsDiscardable(journal.DiscardableArchiveTransaction()!));
                }
                return facts;
            }

            // Publication failed before the name was claimed: only the stage stays, and it may go.
            var unclaimed = journal.RecordArchiveCreationReview(Prepare("one").Nonce, recoveryNeeded: false);
            Assert.True(ArchiveDiscardFacts.IsDiscardable(unclaimed));
            // The name may be claimed: the archive is unresolved too, so the stage is kept.
            var claimed = journal.RecordArchiveCreationReview(Prepare("two").Nonce, recoveryNeeded: true);
            // With recoveryNeeded true, new.zip itself is listed as unresolved, and the journal's
            // discardable transaction is no longer discardable.
            Assert.Contains(archive, claimed.UnresolvedArtifacts);
            Assert.False(ArchiveDiscardFacts.IsDiscardable(journal.DiscardableArchiveTransaction()!));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
