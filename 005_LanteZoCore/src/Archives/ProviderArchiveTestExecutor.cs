/*
 * Picks an executor for an archive-test job and runs the tests through a provider's archive
 * tester. Select refuses sources that are not file-system files, honours an explicitly named
 * provider scheme, and otherwise uses the "arc" tester only when it accepts every source. It falls
 * back to ZipTestExecutor when "arc" is absent, is not a tester, or accepts none. Execute tests
 * the sources in order and folds each report's counts, items and issues into the job. Reports
 * covered by another volume are held back and settled only after every direct source has finished.
 */
using System.Collections.Concurrent;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Archives;

sealed class ProviderArchiveTestExecutor : ExecutorBase
{
    private readonly IArchiveTester tester;

    public ProviderArchiveTestExecutor(Job job, IFileSystemOperations files, JobJournal journal, IArchiveTester tester)
        : base(job, files, journal) => this.tester = tester;

    internal static IJobExecutor Select(
        Job job,
        IFileSystemOperations files,
        JobJournal journal,
        ProviderRegistry providers)
    {
        var request = job.Request;
        // An empty request, or any source that is not a file with a path, refuses the whole job,
        // which is why later code dereferences FileSystemPath with the null-forgiving operator.
        if (request.Sources.Count == 0
            || request.Sources.Any(source => source.Kind != EntryKind.File
                || source.FileSystemPath is null))
        {
            return new RefusedExecutor(
                job,
                files,
                journal,
                "These sources cannot be tested as archives in this location.");
        }

        // A named scheme is binding: an unknown provider, or one that cannot test archives,
        // refuses the job rather than falling back to "arc" or zip.
        if (request.ArchiveTestProviderScheme is string scheme)
        {
            if (providers.TryGet(scheme, out ResourceProvider? provider)
                && provider is IArchiveTester selected)
            {
                return new ProviderArchiveTestExecutor(job, files, journal, selected);
            }

            return new RefusedExecutor(
                job,
                files,
                journal,
                "These sources cannot be tested as archives in this location.");
        }

        if (providers.TryGet("arc", out ResourceProvider? arcProvider)
            && arcProvider is IArchiveTester arcTester)
        {
            // Example: with three sources, "arc" accepting two gives any=true and all=false, so
            // the job is refused; accepting none leaves any=false and falls through to the zip
            // executor.
            var any = false;
            var all = true;
            foreach (var source in request.Sources)
            {
                if (arcTester.CanTest(source.FileSystemPath!))
                {
                    any = true;
                }
                else
                {
                    all = false;
                }
            }

            if (any)
            {
                return all
                    ? new ProviderArchiveTestExecutor(job, files, journal, arcTester)
                    : new RefusedExecutor(
                        job,
                        files,
                        journal,
                        "These sources cannot be tested as archives in this location.");
            }
        }

        return new ZipTestExecutor(job, files, journal);
    }

    public override void Execute()
    {
        // Each value is a list because the same path can be requested more than once. Every clean
        // run of that path adds its report as a candidate chain for covered parts.
        var completedDirect = new Dictionary<string, List<ArchiveTestReport>>(
            PathUtil.SafetyComparer);
        var pending = new List<Covered>();
        long checkedItems = 0, decodedOnly = 0, damaged = 0, notChecked = 0, bad = 0;
        var progress = new TestProgress(Job);

        for (var i = 0; i < Job.Request.Sources.Count; i++)
        {
            Job.Checkpoint();
            string path = Job.Request.Sources[i].FileSystemPath!;
            Job.SetCurrent(path);
            // The tester reports cumulative bytes per source, so the baseline must return to zero
            // before each new test.
            progress.Reset();
            ArchiveTestReport report;
            try
            {
                report = tester.Test(path, progress, Job.Token);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException
                or UnauthorizedAccessException)
            {
                // The message is already user-facing.
                string text = ex is InvalidDataException
                    ? ex.Message
                    : ArchiveTestTexts.Detail(ex.Message);
                Issue(IssueSeverity.Error, path, ArchiveTestTexts.SourceFailed(Path.GetFileName(path), text), StepOutcome.Failed);
                bad++;
                Job.RootFailed(i);
                continue;
            }
            Job.Checkpoint();
            // A covered report contributes no counts, totals or issues at this point; only its
            // final verdict is recorded later.
            if (report.CoveredBy is not null)
            {
                pending.Add(new Covered(i, path, report));
                continue;
            }
            checkedItems += report.Checked;
            decodedOnly += report.DecodedOnly;
            damaged += report.Damaged;
            notChecked += report.NotChecked;
            if (report.ArchiveError)
            {
                bad++;
            }
            Job.AddTotals(report.Files);
            // Example: Checked 5, Damaged 1, DecodedOnly 2, NotChecked 0 gives five done, one
            // failed and two skipped items.
            for (var count = 0; count < report.Checked; count++)
            {
                Job.ItemDone();
            }
            for (var count = 0; count < report.Damaged; count++)
            {
                Job.ItemFailed();
            }

            for (var count = 0; count < report.DecodedOnly + report.NotChecked; count++)
            {
                Job.ItemSkipped();
            }
            foreach (var line in report.Lines)
            {
                // The line's severity decides the step outcome: Error fails, Warning skips, and
                // anything else counts as committed.
                Job.AddIssue(new JobIssue(
                    line.Severity,
                    path,
                    line.Text,
                    line.Severity switch
                    {
                        IssueSeverity.Error => StepOutcome.Failed,
                        IssueSeverity.Warning => StepOutcome.Skipped,
                        _ => StepOutcome.Committed,
                    })
                {
                    ArchiveMemberPath = line.Member,
                });
            }

            // A coverable archive is complete only with all of its bytes.
            if (report.ArchiveError || report.Damaged > 0 || report.NotChecked > 0)
            {
                Job.RootFailed(i);
            }
            else
            {
                Job.RootCompleted(i);
                if (!completedDirect.TryGetValue(path, out var chain))
                {
                    completedDirect.Add(path, chain = new List<ArchiveTestReport>());
                }
                chain.Add(report);
            }
        }

        // Resolve them after every direct request has completed, so one copy of
        // the shared members is not tested twice and orientation is irrelevant.
        foreach (var part in pending)
        {
            Job.Checkpoint();
            // A covered part succeeds only when some clean direct run of its first volume passes
            // Covers. Otherwise it is failed and counted as one skipped item.
            var first = part.Report.CoveredBy!;
            string requested = Path.GetFileName(part.Path);
            string start = Path.GetFileName(first);
            if (completedDirect.TryGetValue(first, out var reports)
                && reports.Any(candidate => Covers(candidate, part.Report, first, part.Path)))
            {
                Job.RootCompleted(part.Index);
                Issue(IssueSeverity.Info, part.Path, ArchiveTestTexts.CoveredHere(requested, start), StepOutcome.Committed);
            }
            else
            {
                Job.RootFailed(part.Index);
                Job.ItemSkipped();
                Issue(IssueSeverity.Warning, part.Path, ArchiveTestTexts.CoveredElsewhere(requested, start), StepOutcome.Skipped);
            }
        }
        // Here bad counts both archive errors and sources whose test threw; covered parts add
        // nothing to these counts.
        Job.SetSummary(ArchiveTestTexts.Summary(checkedItems, decodedOnly, damaged, notChecked, bad));
    }

    private sealed record Covered(int Index, string Path, ArchiveTestReport Report);

    /// <summary>
    /// Only a complete leading prefix of volumes, proven by file identity to
    /// be the continuation the caller was looking for, covers this test. The
    /// user's original request still produces the final verdict.
    /// </summary>
    private static bool Covers(ArchiveTestReport direct, ArchiveTestReport later, string first, string requested)
    {
        var path = PathUtil.SafetyComparer;
        // Example: a direct run over volumes [a.001, a.002, a.003] covers a later report over
        // [a.001, a.002] that was requested as a.002, if every position matches in path, identity
        // and change token. A null identity or token on the direct side rejects the match.
        if (direct.Volumes.Count == 0 || later.Volumes.Count < 2
            || later.Volumes.Count > direct.Volumes.Count
            || !path.Equals(later.Volumes[0].Path, first)
            || !path.Equals(later.Volumes[^1].Path, requested))
        {
            return false;
        }
        for (var count = 0; count < later.Volumes.Count; count++)
        {
            var volume = later.Volumes[count];
            var proven = direct.Volumes[count];
            if (!path.Equals(proven.Path, volume.Path) || proven.Identity is null
                || proven.Identity != volume.Identity || proven.ChangeToken is null
                || proven.ChangeToken != volume.ChangeToken)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Ignores only regressions; 7-Zip may report a stream smaller.</summary>
    private sealed class TestProgress : IProgress<long>
    {
        private readonly Job job;
        private long last;

        public TestProgress(Job job) => this.job = job;

        /// <summary>
        /// Converts cumulative values into increments. Example: reports of 100, 80 and 150 add 100,
        /// then 0, then 50, because last stays at 100 after the drop to 80.
        /// </summary>
        public void Report(long value)
        {
            this.job.Checkpoint();
            if (value > this.last)
            {
                this.job.AddBytes(value - this.last);
            }
            this.last = Math.Max(value, this.last);
        }

        /// <summary>
        /// Called before each source's test, so the bytes already counted for the previous source
        /// do not suppress the new one's progress.
        /// </summary>
        internal void Reset() => this.last = 0;
    }
}
