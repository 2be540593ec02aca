using System.Collections.Concurrent;
using System.Collections.Immutable;
using LanteZo.Core.Archives;
using LanteZo.Core.Compare;
using LanteZo.Core.Operations;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using LanteZo.Core.Tools;
using LanteZo.Core.Verification;

namespace LanteZo.Core.Jobs;

/// <summary>
/// Factory for the executor matching a job's kind and ends. Dispatch is by what the endpoints
/// are, not by where they claim to be: a mirrored filesystem location is walked directly, and
/// anything else goes through the named provider's stream operations. A process-level module
/// registry lets later operation slices register their executors without a central switch.
/// </summary>
public static class JobExecutors
{
    /// <summary>Whether a job is ordinary work that the background-work cap may briefly queue: copies and
    /// extractions into local folders, moves into local folders from local folders or SFTP servers,
    /// copies to SFTP servers, and moves from local folders to them. Everything else is never queued.</summary>
    public static bool MayThrottle(JobRequest request)
    {
        // A job with no sources or no destination is never queued.
        if (request.Sources.Count is 0 || request.Destination is null) return false;
        bool allLocal = request.Sources.All(static source => source.Parent.IsFileSystem);
        if (request.Destination.IsFileSystem)
        {
            if (request.Kind is JobKind.Copy or JobKind.Extract) return true;
            if (request.Kind is not JobKind.Move) return false;
            // A move from mixed local and SFTP sources satisfies neither test, so it is not
            // queued.
            return allLocal || request.Sources.All(static source => source.Parent.Scheme == "sftp");
        }
        // Non-local destinations qualify only for SFTP. A copy may come from anywhere, but a move
        // must come entirely from local folders.
        return request.Destination.Scheme == "sftp" && (request.Kind is JobKind.Copy || (request.Kind is JobKind.Move && allLocal));
    }

    /// <summary>Creates the executor for a job. Unrecognized kind/end combinations throw so a queued job never
    /// runs silently as the wrong operation.</summary>
    public static IJobExecutor Create(Job job, IFileSystemOperations fs, ProviderRegistry providers, JobJournal journal) =>
        Create(job, fs, providers, journal, ArchiveJobBackends.Empty, null, null, null);

    internal static IJobExecutor Create(
        Job job,
        IFileSystemOperations fs,
        ProviderRegistry providers,
        JobJournal journal,
        ArchiveJobBackends archiveBackends,
        ArchiveJobOperation archiveOperation,
        IStorageTransforms storageTransforms = null,
        StorageReviewOwner storageOwner = null)
    {
        // The inner executor is built first because both wrappers below decide by which interfaces
        // it implements.
        IJobExecutor inner = CreateFor(job, fs, providers, journal, archiveBackends, archiveOperation, storageTransforms, storageOwner);
        // A restriction the executor cannot honor is REFUSED, not ignored: a transfer that copies while its
        // "only these" selection was thrown away copies more than was asked for.
        if (job.Request.Kind is JobKind.Copy or JobKind.Move or JobKind.Extract
            && job.Request.Options.Filter is not null
            && inner is not IHonorsTransferFilter)
            return new RefusedExecutor(job, fs, journal,
                "\"Only files matching\" is not available for this copy or move (it works between folders on disk, from archives, servers, and phones to disk, and from disk to servers and phones). Nothing was copied or moved.");
        // An executor that cannot read its written data back runs as asked and reports that its copies
        // were not read back.
        if (job.Request.Kind is JobKind.Copy or JobKind.Move or JobKind.Extract
            && job.Request.Options.Verify == VerifyMode.ReadBack
            && inner is not IHonorsReadBackVerification)
            return new UnverifiedExecutor(inner, job, fs, journal);
        // The filter refusal is tested before the read-back wrapper, so a refused job reports only
        // the refusal and is never wrapped.
        return inner;
    }

    /// <param name="storageTransforms">The platform implementation for block-device storage work,
    /// injected from the outside.</param>
    private static IJobExecutor CreateFor(
        Job job,
        IFileSystemOperations fs,
        ProviderRegistry providers,
        JobJournal journal,
        ArchiveJobBackends archiveBackends,
        ArchiveJobOperation archiveOperation,
        IStorageTransforms storageTransforms,
        StorageReviewOwner storageOwner)
    {
        JobRequest request = job.Request;
        // A storage approval attached to any other kind is rejected, so it cannot ride along with
        // an unrelated job.
        if (request.Kind is not JobKind.StorageTransform && request.StorageTransform is not null)
            throw new ArgumentException("Storage approval does not match this operation kind.");
        // Every kind checks an attached edit upload against its own request.
        request.EditUpload?.RequireRequest(request);
        // All on an empty source list is true, so a request with no sources passes every allLocal
        // guard below.
        bool allLocal = request.Sources.All(static s => s.Parent.IsFileSystem);
        switch (request.Kind)
        {
            case JobKind.Permissions:
                return new PermissionExecutor(job, journal,
                    job.PermissionOperation
                    ?? throw new InvalidOperationException("Permissions require live reviewed bindings."));
            case JobKind.ReviewedAnalysisCopy:
                return new ReviewedAnalysisCopyExecutor(job, journal,
                    job.ReviewedAnalysisCopy
                    ?? throw new InvalidOperationException("Reviewed analysis copy requires a live approval."));
            case JobKind.StorageTransform:
                if (storageTransforms is null || storageOwner is null)
                    throw new InvalidOperationException("Storage dispatch requires its live reviewed owner and platform adapter.");
                ReviewedStorageRoots.RequireAction(
                    storageTransforms,
                    (request.StorageTransform
                     ?? throw new ArgumentException("Missing storage action.")).Action);
                return new StorageTransformExecutor(job, storageTransforms, storageOwner,
                    journal.Storage, 1000000,
                    67108864L);
            // Copy and move between local folders match here first. A local copy never reaches the
            // stream executor below, and Extract never reaches this one.
            case JobKind.Copy when allLocal && request.Destination is not null && request.Destination.IsFileSystem:
            case JobKind.Move when allLocal && request.Destination is not null && request.Destination.IsFileSystem:
                return new TransferExecutor(job, fs, journal);
            // This covers copies from non-local sources and every extraction into a local folder,
            // when a provider can serve the sources.
            case JobKind.Copy or JobKind.Extract when request.Destination is not null
                                      && request.Destination.IsFileSystem
                                      && StreamTransferExecutor.CanHandle(request, providers):
                return new StreamTransferExecutor(job, fs, journal, providers);
            case JobKind.Delete when allLocal:
                return new DeleteExecutor(job, fs, journal);
            case JobKind.Recycle when allLocal:
                return new RecycleExecutor(job, fs, journal);
            case JobKind.CreateDirectory or JobKind.CreateFile when request.Destination is { IsFileSystem: true }:
                return new CreateExecutor(job, fs, journal);
            case JobKind.ArchiveUpdate when request.Archive is not null:
                // A commit prepared with a profile runs through the registered archive backend.
                if (request.Archive.Profile is not null)
                    return archiveBackends.Create(job, fs, journal, archiveOperation);
                // A commit prepared for the old ZIP route is refused where the archive worker now covers that ZIP.
                if (!request.Archive.LegacyEditCommit
                    && Path.IsPathFullyQualified(request.Archive.ArchivePath)
                    && archiveBackends.CoversNow(new ArchivePlan(request.Archive.ArchivePath, null, Array.Empty<ArchiveChange>(), System.IO.Compression.CompressionLevel.Optimal, false, ZipProvider.WorkerProfile)))
                    return new RefusedExecutor(job, fs, journal,
                        "This ZIP is changed through LanteZo's archive worker here, but this change was prepared for the old ZIP route. Nothing was changed; make the change again.");
                return new ZipUpdateExecutor(job, fs, journal, null);
            case JobKind.ArchiveTest:
                // Archive tests have no guard; whatever Select returns is used.
                return ProviderArchiveTestExecutor.Select(job, fs, journal, providers);
            case JobKind.Attributes when allLocal:
                return new AttributesExecutor(job, fs, journal);
            case JobKind.ApplyCommand when request.Invocations is not null:
                return new ApplyCommandExecutor(job, fs, journal);
            case JobKind.VerifyChecksums when allLocal:
                return new VerifyChecksumsExecutor(job, fs, journal);
            case JobKind.VerifyBeside when allLocal:
                return new VerifyBesideExecutor(job, fs, journal);
            case JobKind.CreateLink when request.Link is not null:
                return new LinkExecutor(job, fs, journal);
            // A rename with a list of new names runs as a bulk rename; a single-name rename keeps its own executor.
            case JobKind.Rename when allLocal && request.NewNames is not null:
                return new BulkRenameExecutor(job, fs, journal);
            case JobKind.Rename when allLocal:
                return new RenameExecutor(job, fs, journal);
            case JobKind.Undo when request.UndoPlan is not null:
                return new UndoExecutor(job, fs, journal);
        }

        // Modules are asked in registration order, and the first non-null executor wins. A guard
        // that failed above also ends up here.
        foreach (Func<Job, IFileSystemOperations, ProviderRegistry, JobJournal, IJobExecutor> module in _modules)
        {
            IJobExecutor executor = module(job, fs, providers, journal);
            if (executor is not null) return executor;
        }

        // A module-registered job kind can be dispatched here without editing the central switch.
        if (ExtraExecutors.TryGetValue(request.Kind, out Func<Job, IFileSystemOperations, ProviderRegistry, JobJournal, IJobExecutor> extra))
        {
            IJobExecutor executor = extra(job, fs, providers, journal);
            if (executor is not null) return executor;
        }
        // Unmatched combinations throw rather than run as a nearby kind.
        throw new NotSupportedException(Unsupported(request, providers));
    }

    /// <summary>Registers another executor factory, consulted after the built-in dispatch.</summary>
    public static void RegisterModule(
        Func<Job, IFileSystemOperations, ProviderRegistry, JobJournal, IJobExecutor> factory) =>
        ImmutableInterlocked.Update(ref _modules, static (ImmutableList<Func<Job, IFileSystemOperations, ProviderRegistry, JobJournal, IJobExecutor>> list, Func<Job, IFileSystemOperations, ProviderRegistry, JobJournal, IJobExecutor> factory) =>
            list.Contains(factory) ? list : list.Add(factory),
            factory);

    /// <summary>
    /// Only the first source's scheme is named, with "?" when there are no sources or no
    /// destination.
    /// </summary>
    private static string Unsupported(JobRequest request, ProviderRegistry providers) =>
        $"{request.Kind} from a {(request.Sources.FirstOrDefault()?.Parent.Scheme ?? "?")} location to a {(request.Destination?.Scheme ?? "?")} location is not supported. Nothing was changed.";

    // Module registration may happen on another thread while execution threads read: an immutable
    // snapshot swapped per registration.
    private static ImmutableList<Func<Job, IFileSystemOperations, ProviderRegistry, JobJournal, IJobExecutor>> _modules = ImmutableList.Create<Func<Job, IFileSystemOperations, ProviderRegistry, JobJournal, IJobExecutor>>();

    /// <summary>Module-registered executor factories by job kind: checked after the built-in
    /// kind switch, so a module claims exactly the kinds nothing built in handles.</summary>
    public static ConcurrentDictionary<JobKind, Func<Job, IFileSystemOperations, ProviderRegistry, JobJournal, IJobExecutor>> ExtraExecutors { get; } = new();
}

internal sealed class RefusedExecutor : ExecutorBase
{
    private readonly string _reason;

    public RefusedExecutor(Job job, IFileSystemOperations fs, JobJournal journal, string reason)
        : base(job, fs, journal) => _reason = reason;
    public override void Execute()
    {
        IReadOnlyList<ItemRef> sources = Job.Request.Sources;
        // At least one item is counted, so an empty request still shows one failed item.
        Job.AddTotals(Math.Max(1, sources.Count), 0);
        Issue(IssueSeverity.Error, sources.Count > 0 ? sources[0].Name : string.Empty, _reason, StepOutcome.CanceledBeforeChange);
        // Every root is failed by its index, and nothing is touched.
        for (int i = 0; i < sources.Count; i++) { Job.ItemFailed(); Job.RootFailed(i); }
        if (sources.Count is 0) Job.ItemFailed();
    }
}

internal sealed class UnverifiedExecutor : ExecutorBase
{
    private readonly IJobExecutor _inner;

    public UnverifiedExecutor(IJobExecutor inner, Job job, IFileSystemOperations fs, JobJournal journal)
        : base(job, fs, journal) => _inner = inner;
    public override void Execute()
    {
        _inner.Execute();
        // The warning is added only when some item completed. An exception from the inner executor
        // propagates without it.
        if (Job.ItemsDone > 0)
            Issue(IssueSeverity.Warning, Job.Request.Destination?.Path ?? string.Empty,
                "Not read back: this kind of copy cannot read its copies back to compare them, so they were checked by their size only.",
                StepOutcome.Committed);
    }
}

// Shared per-item machinery for operation executors: compare rechecks, reviewed replacement, retried file IO,
// and structured issue recording. Each executor remains self-contained.
internal abstract class ExecutorBase : IJobExecutor
{
    // A shared depth cap for every recursive tree operation.
    protected const int MaxRecursiveTreeDepth = 512;
    protected readonly Job Job;
    protected readonly IFileSystemOperations Fs;
    protected readonly JobJournal Journal;
    protected const string ChangedSinceQuestion = "Not replaced: the destination changed after the conflict question, or could not be read completely. Review the conflict again.";

    /// <summary>True, with the reason, when the request reviewed its sources and this root no longer leads
    /// to the item reviewed (or was not reviewed): the root is then left alone.</summary>
    protected bool ChangedSinceReview(ItemRef source, string path)
    {
        if (Job.Request.ExpectedSources is not { } reviewed
            || reviewed.TryGetValue(source, out var review) && review.Matches(path, Fs, Job.Checkpoint)) return false;
        Issue(IssueSeverity.Error, path, "It changed after it was reviewed, so nothing was done to it. Review it again.", StepOutcome.CanceledBeforeChange);
        return true;
    }

    /// <summary>Re-reads the entry right before it is removed — its stamp and length for a file, all it holds
    /// for a folder — and checks any names written beside it and the reviewed source tree. True when the
    /// user compared "only as compared" and the entry cannot be confirmed as compared — then it STAYS,
    /// warned, so the comparison mode can never lose bytes by surprise.</summary>
    protected bool ChangedSinceCompared(ItemRef source, FileSystemItemInfo now, string path)
    {
        // Without "only as compared" there is nothing to confirm, and the caller proceeds with
        // removal.
        if (!Job.Request.OnlyAsCompared) return false;
        string because;
        // A link to a folder is not walked; it takes the stamp-and-size branch below like a file.
        if (now.IsDirectory && !now.IsLink)
        {
            // A folder compared as a whole must still contain exactly its compared members.
            FolderContents compared = Job.Request.ExpectedContents?.GetValueOrDefault(source);
            // The folder is re-read only when a compared snapshot exists. Null from the read means
            // it could not be read completely.
            FolderContents contentsNow = compared is null ? null : FolderContents.Read(path, Job.Token, 1000000L);
            because = compared is null
                ? "the comparison that planned this did not read all it holds"
                : contentsNow is null
                    ? "all it holds could not be read again to see that it is as compared"
                    : contentsNow != compared
                        ? $"what it holds changed after the comparison that planned this ({compared.Describe()} then, {contentsNow.Describe()} now)"
                        : null;
        }
        else
        {
            // Read as "no recorded stamp, or stamp equal and size agrees". A source with Modified
            // 0 or below counts as unchanged whatever its size. Size is skipped for directories
            // and for a source size below zero.
            bool unchanged = source.Modified <= 0
                || now.ModifiedUtc.Ticks == source.Modified
                && (now.IsDirectory || source.Size < 0 || now.Size == source.Size);
            because = unchanged ? null : "it changed after the comparison that planned this";
        }
        // Names written beside the entry must not resolve to it in the target.
        if (because is null && Job.Request.ResolvingNames?.GetValueOrDefault(source) is { Count: > 0 } writtenNames)
            because = ResolvedByWrittenName(path, writtenNames);
        if (because is not null)
        {
            Issue(IssueSeverity.Warning, path,
                "Not removed: " + because + ", so it stays. Compare again to decide about it.",
                StepOutcome.CanceledBeforeChange);
            return true;
        }

        // Passing every check above is not enough. Removal goes ahead only when a reviewed source
        // tree was recorded for this source and still matches, so an entry with no reviewed tree
        // always stays.
        if (Job.Request.ExpectedSourceTrees is not null
            && Job.Request.ExpectedSourceTrees.TryGetValue(source, out ReviewedSourceTree reviewed)
            && reviewed.Tree.Matches(Fs, reviewed.Provider, Job.Checkpoint))
            return false;

        Issue(
            IssueSeverity.Warning,
            path,
            "Not removed: its complete bytes, identity, or descendants could not be confirmed as compared. Compare again to decide about it.",
            StepOutcome.CanceledBeforeChange);
        return true; // nothing was removed
    }

    /// <summary>Looks up each name written beside the entry in its folder and returns why the entry stays
    /// when one of them resolves to it or cannot be checked — otherwise null. File IDs decide when the folder
    /// has them; otherwise kind, link, size and stamp must all agree.</summary>
    private string ResolvedByWrittenName(string path, IReadOnlyList<string> names)
    {
        string folder = Path.GetDirectoryName(path);
        // A path with no parent folder (a root) has no written names to check, so null is returned
        // and removal is not held back here.
        if (folder is null || folder.Length == 0) return null;
        string target = Path.GetFileName(path);                                   // how the entry is named now
        LocalFolderNameFacts facts = LocalFolderNameFacts.Instance;
        Location folderLocation = Location.FileSystem(folder);
        try
        {
            FolderFacts folderFacts = facts.Describe(folderLocation, Job.Token);
            using INameLookupSession lookups = facts.OpenLookups(folderLocation, Job.Token);    // ONE descriptor for the whole list
            // The entry's own lookup is taken once, before the loop. Every written name is
            // compared against this single result.
            NameLookup own = lookups.Lookup(target, Job.Token);
            foreach (string written in names)
            {
                Job.Checkpoint();
                NameLookup there = lookups.Lookup(written, Job.Token);
                // A written name that is not there cannot resolve to the entry.
                if (there.Outcome == NameLookupOutcome.NotFound) continue;
                // Only a lookup that succeeded on both sides can be compared.
                if (there.Outcome != NameLookupOutcome.Found || own.Outcome != NameLookupOutcome.Found)
                {
                    // The written name's error wins, then the entry's own error. A missing entry
                    // gets its own wording.
                    string cause = there.Error ?? own.Error
                        ?? (own.Outcome == NameLookupOutcome.NotFound ? "the item itself is no longer found by its name"
                            : $"a lookup failed");
                    return $"whether {NameEquivalence.Quote(written, new[] { target })} from the source resolves to it could not be checked ({cause})";
                }
                // File IDs are compared only when the folder reports them and both lookups carry
                // one. Otherwise a different file with the same kind, link flag, size and stamp
                // counts as the same entry, and the entry stays.
                bool agrees = folderFacts.FileIdsCount
                        && there.FileId is not null && own.FileId is not null
                    ? string.Equals(there.FileId, own.FileId, StringComparison.Ordinal)
                    : there.IsDirectory == own.IsDirectory
                        && there.IsLink == own.IsLink
                        && there.Size == own.Size
                        && there.ModifiedTicks == own.ModifiedTicks;
                if (agrees)
                    return $"{NameEquivalence.Quote(written, new[] { target })} from the source resolves to it in the target, and was not copied";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become a reason to keep the entry; any other exception
            // propagates to the caller.
            return $"the names written beside it could not be checked in its folder ({ex.Message})";
        }
        return null;
    }

    protected ExecutorBase(Job job, IFileSystemOperations fs, JobJournal journal)
    {
        Job = job;
        Fs = fs;
        Journal = journal;
    }

    public abstract void Execute();

    protected static ConflictRequest Conflict(FileSystemItemInfo incoming, FileSystemItemInfo existing, string path, string target) =>
        new("Replace " + existing.Name + "?",
            $"\"{existing.Name}\" is already in the destination.",
            incoming, existing, path, target,
            CanReplace: !existing.IsDirectory,
            SameItem: PathUtil.SafetyComparer.Equals(Path.GetFullPath(path), Path.GetFullPath(target)),
            TypeMismatch: incoming.IsDirectory != existing.IsDirectory,
            IncomingIsNewer: incoming.ModifiedUtc > existing.ModifiedUtc,
            SuggestedIncomingName: Path.GetFileName(TransferExecutor.FreeName(target)),
            SuggestedExistingName: Path.GetFileName(TransferExecutor.FreeName(target)));

    /// <summary>What to do with a conflict: the request's policy, or the user's answer.</summary>
    protected DecisionAction Resolve(ConflictRequest conflict)
    {
        var (incoming, existing) = (conflict.Incoming, conflict.Existing);
        if (conflict.SameItem) return DecisionAction.Skip;
        switch (Job.Request.Options.Conflicts)
        {
            case ConflictPolicy.Skip: return DecisionAction.Skip;
            case ConflictPolicy.Replace: return DecisionAction.Replace;
            case ConflictPolicy.ReplaceIfNewer: return incoming.ModifiedUtc > existing.ModifiedUtc ? DecisionAction.Replace : DecisionAction.Skip;
            case ConflictPolicy.KeepBothRenameNew: return DecisionAction.KeepBoth;
            case ConflictPolicy.KeepBothRenameExisting: return DecisionAction.Rename;
        }
        var answer = Job.Ask(conflict).Action;
        return answer switch
        {
            DecisionAction.ReplaceIfOlder => existing.ModifiedUtc < incoming.ModifiedUtc ? DecisionAction.Replace : DecisionAction.Skip,
            DecisionAction.Replace when !conflict.CanReplace => DecisionAction.Skip,
            _ => answer,
        };
    }

    /// <summary>The user's answer stops the whole job: it is cancelled, so it ends as Cancelled and not as Failed.</summary>
    protected OperationCanceledException CancelledByAnswer()
    {
        Job.Cancel();
        return new OperationCanceledException(Job.Token);
    }

    /// <summary>The destination listing a conflict question was answered from.</summary>
    protected sealed record QuestionReview(FileTreeReview Review);

    /// <summary>The listing a replacement is bound to: the one the question was answered from, or a fresh
    /// capture that still matches what was found — otherwise null.</summary>
    protected FileTreeReview ReviewForReplacement(string dst, FileSystemItemInfo found, QuestionReview atQuestion)
    {
        // The listing captured at the question is used as is. Only an unasked replacement needs
        // the fresh capture to match.
        if (atQuestion is not null) return atQuestion.Review;
        FileTreeReview review = CaptureForReplacement(dst);
        FileSystemItemInfo current = review?.FindItem(dst)?.Version.Info;
        // Any difference in kind, link, size or exact stamp from what was found means the
        // replacement has no review to bind to, and the caller gets null.
        if (current is null
            || current.IsDirectory != found.IsDirectory
            || current.IsLink != found.IsLink
            || current.Size != found.Size
            || current.ModifiedUtc != found.ModifiedUtc)
            return null;
        return review;
    }

    /// <summary>What LanteZo will READ at a destination once a replacement is known to happen there.</summary>
    protected FileTreeReview CaptureForReplacement(string dst) =>
        FileTreeReview.Capture(dst, Fs, new LocalFileSystemProvider(), Job.Checkpoint,
            67108864L, 1, true, true, null);

    /// <summary>Captures the destination when an overwrite question is asked for it; null when no
    /// question comes from this request.</summary>
    protected QuestionReview ReviewAtQuestion(ConflictRequest request, string dst)
    {
        // Nothing is captured when replacing is not offered or the answer for this conflict class
        // is already remembered.
        if (!request.CanReplace || Job.Remembers(request.ClassKey)) return null; // no question comes from this exact set
        return new QuestionReview(CaptureForReplacement(dst));
    }

    // Replace the destination item, bound to the reviewed version of what is there.
    protected BoundReplacement ReplaceReviewed(
        string source, string target, FileTreeReview review, int step, ReviewedMoveBinding reviewedMove = null)
    {
        FileTreeReview.Item selected = review?.FindItem(target);
        string retained = Fs.PrepareReviewedReplacement(source, target);
        // The retained old version is recorded under this step before the replace is attempted.
        if (retained is not null) Journal.ReplacementRecovery(step, retained);
        string expectedIdentity = selected?.Version.Identity;
        // An empty string is passed when no content hash was reviewed.
        string expectedContent = selected?.Content?.Sha256 ?? string.Empty;
        // The length is the reviewed content length if hashed. It is -1 for a folder or for no
        // reviewed item, and otherwise the listed size (a 4096-byte file reviewed without content
        // gives 4096).
        long expectedLength = selected?.Content?.Length
            ?? (selected is null || selected.Version.Info.IsDirectory ? -1 : selected.Version.Info.Size);
        // An item reviewed without its content binds its stamp too.
        DateTime? expectedModified = selected is not null && selected.Content is null
            ? selected.Version.Info.ModifiedUtc : null;
        BoundReplacement bound = reviewedMove is null
            ? Fs.ReplaceReviewed(source, target, expectedIdentity, expectedContent, expectedLength,
                Job.Token, retained, expectedModified)
            : Fs.ReplaceReviewedMoveIdentified(source, target, expectedIdentity, expectedContent,
                expectedLength, reviewedMove, Job.Token, retained, expectedModified);
        // A file system that returns no binding is reported as a kept destination, never as a
        // success.
        return bound ?? new BoundReplacement(false, true, null,
            "This file system cannot bind replacement to the exact reviewed destination; it was kept.", null);
    }

    // Whether the item is EFS-encrypted on Windows.
    protected static bool IsEfsProtected(FileSystemItemInfo item) =>
        OperatingSystem.IsWindows() && item.Attributes.HasFlag(FileAttributes.Encrypted);

    /// <summary>The outcome of a reviewed change that did not reach its destination name: partially applied
    /// when an old version was retained, canceled before change when something changed, failed otherwise.</summary>
    protected static StepOutcome Unpublished(BoundReplacement bound) =>
        bound.RetainedPath is not null ? StepOutcome.PartiallyApplied
            : bound.Changed ? StepOutcome.CanceledBeforeChange
            : StepOutcome.Failed;

    protected void Issue(IssueSeverity severity, string path, string message, StepOutcome outcome, string cause = null)
        => Job.AddIssue(new JobIssue(severity, path, message, outcome) { Cause = cause });

    /// <summary>A replacement that KEPT its original: reports why and where it is, and recycles it by its
    /// recorded identity when the kept object is the destination's old version (KeptByDesign). Returns
    /// where the kept version now is, or null when nothing was kept.</summary>
    protected string ReportRetained(BoundReplacement bound, string fallback, string target)
    {
        string retained = bound.RetainedPath;
        if (retained is null) return null;
        // Bytes kept for another reason are only reported; they are never recycled.
        if (!bound.KeptByDesign)
        {
            // Policy-kept bytes: a note, never a recycle.
            Issue(IssueSeverity.Warning, retained, bound.Reason ?? fallback, StepOutcome.PartiallyApplied);
            return retained;
        }
        // Recycle the retained old version by the recorded identity.
        string identity = bound.RetainedIdentity;
        IReadOnlyList<RecycleResult> outcomes = null;
        // Without a recorded identity, no recycle is tried and the old version is reported as
        // kept.
        if (identity is not null)
            try
            {
                // The recycle runs without the job's token, so a canceled job still moves the old
                // version aside instead of leaving it half handled.
                RecycleResult result = Fs.RecycleIdentifiedAs(retained, identity, target, CancellationToken.None);
                outcomes = result is null ? null : [result];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            { outcomes = null; }                       // the named entry could not be recycled — the kept note stands
        // Only a single committed result counts as recycled. Anything else falls through to the
        // kept-file note.
        if (outcomes is { Count: 1 } && outcomes[0] is { Outcome: RecycleOutcome.Recycled } redirect)
        {
            string where = redirect.RecycledId ?? retained;
            Issue(IssueSeverity.Info, where,
                "The previous version of the replaced file was moved to " + RecycleText.Destination +
                    (redirect.RecycledId is not null ? " as " + Path.GetFileName(redirect.RecycledId) : "") +
                    "; restore it from there if it is needed.",
                StepOutcome.Committed);
            return where;
        }
        Issue(IssueSeverity.Info, retained,
            $"The previous version of the replaced file was kept as {Path.GetFileName(retained)} " +
                $"({RecycleText.Destination} could not take it); remove it when it is no longer needed.",
            StepOutcome.Committed);
        return retained;
    }

    protected void CheckAdministratorPaths(string source, string target)
    {
        // Paths are checked only when retrying with administrator rights. The source is optional
        // and the target is always checked.
        if (!Job.Request.AdministratorFileRetry) return;
        if (source is not null) PathUtil.RequireOrdinaryWindowsPath(source, false);
        PathUtil.RequireOrdinaryWindowsPath(target, true);
    }

    /// <summary>Retries transient sharing violations briefly, then falls back to a per-item question.
    /// Returns false when the item is skipped and the job continues. A cancel at the question closes the
    /// open journal <paramref name="step"/> of the failed action, so the job does not read as interrupted.</summary>
    protected bool TryIo(string path, string what, Action action, int step = 0)
    {
        int sharingRetries = 0;
        while (true)
        {
            // Checked on every pass so retries and questions stop once the job is canceled.
            Job.Token.ThrowIfCancellationRequested();
            try
            {
                action();
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                string kind = ErrorText.Classify(ex);
                // A sharing violation is retried automatically up to three times, unless the user
                // already chose to skip this error kind.
                if (kind == "sharing" && sharingRetries < 3 && !Job.HasRememberedSkip("error-" + kind))
                {
                    sharingRetries++;
                    // Waits grow 250, 500 and 750 ms (1.5 s in all). The wait ends early on
                    // cancellation, and the next loop pass then throws.
                    Job.Token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(250 * sharingRetries));
                    continue;
                }
                DecisionAction decision = DecisionAction.Cancel;
                try { decision = Job.Ask(new ErrorRequest($"Could not {what}", ErrorText.Describe(ex), path, true, kind)).Action; }
                finally { if (step > 0 && decision is not (DecisionAction.Skip or DecisionAction.Retry)) Journal.Done(step, StepOutcome.CanceledBeforeChange); }
                switch (decision)
                {
                    case DecisionAction.Skip:
                        Issue(IssueSeverity.Error, path, $"Could not {what}: {ErrorText.Describe(ex)}", StepOutcome.Skipped, kind);
                        return false;
                    case DecisionAction.Retry:
                        // A retry chosen by the user resets the counter and earns three more
                        // automatic sharing retries.
                        sharingRetries = 0;
                        continue;
                    default:
                        // Any answer other than skip or retry cancels the whole job.
                        throw CancelledByAnswer();
                }
            }
        }
    }
}
