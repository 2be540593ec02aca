/*
 * Two executors verify files against checksum claims: one takes checksum files as sources and
 * checks every file they list, the other takes data files and collects claims about each one from
 * checksum files found beside it. Both pass their claims to one ChecksumChecker per run. The
 * checker groups claims by the file they resolve to, hashes that file, records it in the shared
 * VerificationReport and keeps running counts for the closing summary. Each source is a root,
 * marked completed only when every file it covers matched and failed otherwise. Totals are marked
 * final and the report complete only after every source has been handled.
 */
using LanteZo.Core.FileSystem;
using LanteZo.Core.Operations;
using LanteZo.Core.Verification;

namespace LanteZo.Core.Jobs;

/// <summary>Verifies the files a checksum file lists: each source is a checksum file, each file it names is
/// read to its end and compared. Nothing is written.</summary>
internal sealed class VerifyChecksumsExecutor(Job job, IFileSystemOperations fs, JobJournal journal) : ExecutorBase(job, fs, journal)
{
    public override void Execute()
    {
        var sources = Job.Request.Sources;
        // The report is rooted at the first source's parent folder, or at an empty path when there
        // are no sources; in that case the loop never runs and the summary reads "0 matched."
        var report = new VerificationReport(sources.Count > 0 ? sources[0].Parent.Path : string.Empty);
        Job.VerificationReport = report;
        var checker = new ChecksumChecker(Job, report);
        for (int index = 0; index < sources.Count; index++)
        {
            Job.Checkpoint();
            // A source with no file system path ends the whole job with NotSupportedException
            // rather than being skipped.
            var manifest = sources[index].FileSystemPath ?? throw new NotSupportedException("Only checksum files on disk can be verified.");
            Job.SetCurrent(manifest);
            IReadOnlyList<ChecksumClaim> claims;
            try
            {
                var read = ChecksumManifests.Read(manifest, Job.Token);
                claims = read.Claims;
                // Problems the reader reports become notes on the report, and the claims it did
                // return are still checked.
                foreach (var problem in read.Problems) report.Note(problem);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable checksum file fails only its own root, and the loop goes on to the
                // next source.
                Issue(IssueSeverity.Error, manifest, "The checksum file could not be read: " + ErrorText.Describe(ex), StepOutcome.Failed,
                    ErrorText.Classify(ex));
                Job.RootFailed(index);
                continue;
            }
            // An empty claim list still reaches Check, which adds no totals and returns true, so
            // this root counts as completed and carries only this note.
            if (claims.Count == 0) report.Note($"{Path.GetFileName(manifest)} lists no checksum LanteZo can compare.");
            bool allGood = checker.Check(manifest, claims);
            if (allGood) Job.RootCompleted(index); else Job.RootFailed(index);
        }
        Job.TotalsFinal = true;
        report.IsComplete = true;
        Job.SetSummary(checker.Summary());
    }
}

/// <summary>Verifies files by the checksum files beside them: ones named after the file (file.iso.sha256) and
/// the folder-wide ones (SHA256SUMS) that name it. Nothing is written.</summary>
internal sealed class VerifyBesideExecutor(Job job, IFileSystemOperations fs, JobJournal journal) : ExecutorBase(job, fs, journal)
{
    public override void Execute()
    {
        var sources = Job.Request.Sources;
        var report = new VerificationReport(sources.Count > 0 ? sources[0].Parent.Path : string.Empty);
        Job.VerificationReport = report;
        var checker = new ChecksumChecker(Job, report);
        for (int index = 0; index < sources.Count; index++)
        {
            Job.Checkpoint();
            var file = sources[index].FileSystemPath ?? throw new NotSupportedException("Only files on disk can be verified.");
            // The full path is needed because each claim's target is resolved to a full path
            // before it is compared with this one.
            var full = Path.GetFullPath(file);
            var claims = new List<ChecksumClaim>();
            foreach (var manifest in ChecksumManifests.Beside(full))
            {
                try
                {
                    var read = ChecksumManifests.Read(manifest, Job.Token);
                    // Each target is resolved against its checksum file's folder: "sub/a.iso"
                    // listed in /data/SHA256SUMS becomes /data/sub/a.iso and is kept only if it
                    // equals this file's path under the platform's case rule.
                    claims.AddRange(read.Claims.Where(c => string.Equals(
                        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(manifest)!, c.Target)), full, PathComparison)));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // An unreadable checksum file here becomes only a note, and the other checksum
                    // files beside the file are still read.
                    report.Note($"{Path.GetFileName(manifest)} could not be read: {ErrorText.WithoutFinalPeriod(ErrorText.Describe(ex))}.");
                }
            }
            if (claims.Count == 0)
            {
                // With no claims, the file still adds one to the totals, is reported as NotChecked
                // and skipped, and its root fails.
                Job.AddTotals(1);
                report.Add(new VerifiedFile(full, Path.GetFileName(full), VerifiedOutcome.NotChecked,
                    "No checksum file beside it names it."));
                Job.ItemSkipped();
                Job.RootFailed(index);
                continue;
            }
            // The manifest is null because the claims may come from several checksum files; Check
            // then groups the comparisons by their source file.
            if (checker.Check(null, claims)) Job.RootCompleted(index); else Job.RootFailed(index);
        }
        Job.TotalsFinal = true;
        report.IsComplete = true;
        Job.SetSummary(checker.Summary());
    }

    /// <summary>
    /// Paths are compared ignoring case on Windows and macOS and exactly on other platforms.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}

/// <summary>Compares claims with the files they name and records each file once in the report.</summary>
internal sealed class ChecksumChecker(Job job, VerificationReport report)
{
    /// <summary>
    /// The counts add up across every Check call in a run, and Summary reads them.
    /// </summary>
    private int _good, _bad, _missing, _unreadable;

    /// <summary>Checks the claims, grouped by the file they name; true when every file matched.
    /// <paramref name="manifest"/> is the checksum file they came from, when one file holds them all.</summary>
    internal bool Check(string? manifest, IReadOnlyList<ChecksumClaim> claims)
    {
        bool allGood = true;
        // Claims from different checksum files that resolve to the same path form one group, so
        // each file is reported and counted once.
        var groups = claims.GroupBy(c => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(c.Source)!, c.Target))).ToArray();
        job.AddTotals(groups.Length);
        foreach (var group in groups)
        {
            job.Checkpoint();
            var path = group.Key;
            // The report shows the target exactly as the first claim wrote it.
            var name = group.First().Target;
            job.SetCurrent(path);
            FileInfo info = new(path);
            if (!info.Exists)
            {
                _missing++;
                allGood = false;
                // The notes name each checksum file and line that listed the missing file.
                report.Add(new VerifiedFile(path, name, VerifiedOutcome.Missing, "It is not there.")
                {
                    Notes = group.Select(c => $"{Path.GetFileName(c.Source)}, line {c.Line}").ToArray(),
                });
                job.ItemFailed();
                job.AddIssue(new JobIssue(IssueSeverity.Error, path, "Missing: a checksum file lists it, but it is not there.", StepOutcome.Failed));
                continue;
            }
            var comparisons = new List<ChecksumComparison>();
            string? unreadable = null;
            foreach (var claim in group)
            {
                try
                {
                    // Every claim reads the whole file again, so a file with two claims adds its
                    // length to the verify total twice.
                    job.AddVerifyTotal(info.Length, false);
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan);
                    var actual = Checksums.Compute(claim.Kind, stream, read => { job.AddVerified(read); job.AddDataProcessed(read); }, job.Token);
                    // The computed and expected texts are compared ignoring case.
                    comparisons.Add(new ChecksumComparison(claim, actual, string.Equals(actual, claim.Expected, StringComparison.OrdinalIgnoreCase)));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    unreadable = ErrorText.Describe(ex);
                    // The first read error skips the file's remaining claims, and comparisons
                    // already made are kept in the result.
                    break;
                }
            }
            if (manifest is not null) report.Compared(manifest, comparisons);
            else foreach (var byFile in comparisons.GroupBy(c => c.Claim.Source)) report.Compared(byFile.Key, byFile);
            // A read error outranks any mismatch, and the file matches only when every comparison
            // matched.
            VerificationResult result = unreadable is not null
                ? new(VerificationState.Unreadable, "It could not be read: " + unreadable) { Checksums = comparisons, Details = [unreadable] }
                : comparisons.All(c => c.Matches)
                    ? new(VerificationState.Matches, comparisons.Count == 1 ? "It matches its checksum." : "It matches its checksums.") { Checksums = comparisons }
                    : new(VerificationState.Differs, "It does not match its checksum.") { Checksums = comparisons };
            report.Add(VerificationReport.Entry(path, name, result));
            switch (result.State)
            {
                case VerificationState.Matches:
                    _good++;
                    job.ItemDone();
                    break;
                case VerificationState.Unreadable:
                    _unreadable++;
                    allGood = false;
                    job.ItemFailed();
                    job.AddIssue(new JobIssue(IssueSeverity.Error, path, result.Text, StepOutcome.Failed));
                    break;
                default:
                    _bad++;
                    allGood = false;
                    job.ItemFailed();
                    job.AddIssue(new JobIssue(IssueSeverity.Error, path, "It does not match its checksum.", StepOutcome.Failed));
                    break;
            }
        }
        // Check clears the current item once every group has been handled.
        job.SetCurrent(null);
        return allGood;
    }

    internal string Summary()
    {
        // The matched count always appears, and the others appear only when nonzero. For example,
        // 1200 good and 3 missing give "1,200 matched, 3 missing." under a culture that groups
        // digits with commas.
        var parts = new List<string> { $"{_good:N0} matched" };
        if (_bad > 0) parts.Add($"{_bad:N0} differ");
        if (_missing > 0) parts.Add($"{_missing:N0} missing");
        if (_unreadable > 0) parts.Add($"{_unreadable:N0} unreadable");
        return string.Join(", ", parts) + ".";
    }
}
