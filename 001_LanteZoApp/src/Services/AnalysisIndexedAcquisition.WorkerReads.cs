/*
 * Builds the deferred readers, checks and openers that the indexed acquisition runs later, mostly
 * as closures over their arguments. Path lookups against a captured snapshot binary-search
 * snapshot.Nodes by Id, so they depend on Nodes being sorted ascending by Id. An id that is not
 * found throws, and each lookup throws its own exception type. Object lookups scan
 * snapshot.Objects in order instead. Several closures ignore the token they receive, and some use
 * a token captured when they were built.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Analysis;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows;
using LanteZo.Platform.Windows.Analysis;

namespace LanteZo.App.Services;

internal sealed partial class AnalysisIndexedAcquisition : IAsyncDisposable
{
    /// <summary>
    /// Resolves the target only when the metadata returned for the path carries the same Id and
    /// exactly one root has its RootId. It throws NotSupportedException when no root matches or
    /// when ReadPrimaryTargetAsync yields null.
    /// </summary>
    private async Task<AnalysisPrimaryReadItem> ReadPrimaryContentAsync(
        Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> read, ulong path,
        IEnumerable<RootBinding> roots, Func<string, CancellationToken, Task<AnalysisObjectMetadata?>> readObject,
        CancellationToken token)
    {
        AnalysisPrimaryReadItem? target = null;
        var leaf = await read(path, token).ConfigureAwait(false);
        // SingleOrDefault gives null when no root matches, but throws when more than one root
        // shares the Id.
        var root = roots.SingleOrDefault(candidate => candidate.Id == leaf.RootId);
        if (leaf.Id == path && root != null)
            target = await ReadPrimaryTargetAsync(root, leaf, read, readObject, token).ConfigureAwait(false);
        return target ?? throw new NotSupportedException("This entry has no qualified current primary-content binding.");
    }

    /// <summary>
    /// Nothing is read until the returned function is invoked. Both lookups are then answered from
    /// the snapshot instead of the live source.
    /// </summary>
    private Func<Task<AnalysisPrimaryReadItem>> ReadSnapshotPrimaryContent(
        AnalysisSnapshot snapshot, ulong path, CancellationToken cancellation)
    {
        return () => ReadPrimaryContentAsync(ReadPath, path, snapshot.Roots, ReadObject, cancellation);

        Task<AnalysisPathMetadata> ReadPath(ulong id, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Example with node Ids [3, 7, 9] searching for 9: middle 1 holds 7, which is less
            // than 9, so low becomes 2; middle 2 then matches.
            var low = 0;
            var high = snapshot.Nodes.Length - 1;
            while (low <= high)
            {
                // Computing the midpoint as low plus half the span avoids the int overflow that
                // low + high could hit.
                var middle = low + ((high - low) / 2);
                var node = snapshot.Nodes[middle];
                if (node.Id == id) return Task.FromResult(AnalysisPathMetadata.From(node));
                if (node.Id < id) low = middle + 1; else high = middle - 1;
            }
            // A path absent from the snapshot is reported as a source change, not as bad data.
            throw new AnalysisSourceChangedException();
        }

        Task<AnalysisObjectMetadata?> ReadObject(string id, CancellationToken token)
        {
            // This is a linear scan that checks cancellation on each element and returns the first
            // match. It yields null when no object has the id.
            foreach (var current in snapshot.Objects)
            {
                token.ThrowIfCancellationRequested();
                if (current.Id == id) return Task.FromResult<AnalysisObjectMetadata?>(AnalysisObjectMetadata.From(current));
            }
            return Task.FromResult<AnalysisObjectMetadata?>(null);
        }
    }

    /// <summary>
    /// The root is prepared only when the function runs, and the token is ignored.
    /// </summary>
    private static Func<CancellationToken, IAnalysisBackend> Prepare(string location) => _ => PrepareRoot(location);

    private static Func<CancellationToken, WindowsAnalysisPrivateDirectory.ReviewedOutputFolder> OpenReviewedOutputFolder(
        string folder, IReadOnlySet<string> protectedIds)
        => _ => new WindowsAnalysisPrivateDirectory.ReviewedOutputFolder(folder, protectedIds);

    private static Func<CancellationToken, ReviewedCopySource> HoldCopySourceOnWorker(
        string location, string device, ItemRef reference, AnalysisPrimaryReadItem item,
        ReviewedCopyResources resources, IReadOnlySet<string> protectedIds)
        => token => HoldCopySource(location, device, reference, item, resources.Folder, protectedIds, token);

    /// <summary>
    /// The predicate is true for any id that has no entry in the eligible dictionary.
    /// </summary>
    private static Func<ulong, bool> Ineligible(Dictionary<ulong, AnalysisRecipeCandidate> eligible)
        => id => !eligible.ContainsKey(id);

    private static Action<SessionIdentity, AnalysisPhase, AnalysisOrigin, AnalysisTaint> RequireCurrentPreview(AnalysisRecipePreview preview)
        => (identity, phase, origin, taint) =>
        {
            // All four must match: the same identity, a finished phase, a live origin and a clean
            // taint. Any difference throws.
            if (identity != preview.Identity || phase != AnalysisPhase.Finished || origin != AnalysisOrigin.Live || taint != AnalysisTaint.Clean)
                throw new InvalidOperationException("Open the recipe from the current finished live observation.");
        };

    private static Func<CancellationToken, CandidateCheck> CheckCandidateOnWorker(
        string location, CandidateBinding binding, IReadOnlySet<string> protectedIds)
        => token => CheckCandidate(location, binding, protectedIds, token);

    private static Func<RootBinding, bool> OwnsCandidate(AnalysisRecipeCandidate row)
        => item => item.Id == row.RootId;

    /// <summary>
    /// A path qualifies only if it is in this root, is not marked cloud (false or null both pass)
    /// and is included by policy. It also needs complete metadata, a non-empty observed identity,
    /// and a created time with positive precision.
    /// </summary>
    private static Func<AnalysisPathMetadata, bool> QualifiesInRoot(RootBinding root)
        => path => path.RootId == root.Id
            && path is
            {
                Cloud: not true,
                IncludedByPolicy: true,
                MetadataState: MeasurementState.Complete,
                ObservedIdentity: { Length: > 0 },
                Times: { CreatedUtc: not null, CreatedPrecisionTicks: > 0UL }
            };

    /// <summary>
    /// Reopens the root from its location and compares each bound property. The root must be
    /// FileUnique regardless of the binding. A mismatch records IdentityMismatch and returns false.
    /// </summary>
    private Func<CancellationToken, bool> VerifyRoot(RootBinding root, string location) => token =>
    {
        var source = PrepareRoot(location);
        try
        {
            // Cancellation is checked only after PrepareRoot, so a cancelled check still opens the
            // source, and the finally block closes it.
            token.ThrowIfCancellationRequested();
            if (source.Root.Scheme != root.Scheme || source.Root.Kind != root.Kind
                || source.Root.Assurance != IdentityAssurance.FileUnique || source.Root.NameRules != root.NameRules
                || source.Root.TraversalBoundary != root.TraversalBoundary || source.Root.CanonicalLocator != root.CanonicalLocator
                || source.Root.SourceIdentity != root.SourceIdentity || source.RootEntry.Identity != root.ObservedObjectIdentity)
            {
                _changeHints.Record(root.Label, AnalysisRootChangeHints.State.IdentityMismatch);
                return false;
            }
            // When the root entry is cloud, Watch is never called because of short-circuiting.
            // Either way, Unmonitored is recorded and the root still passes.
            if (source.RootEntry.Cloud == true || !_changeHints.Watch(location, root.Label))
                _changeHints.Record(root.Label, AnalysisRootChangeHints.State.Unmonitored);
            return true;
        }
        finally
        {
            // The prepared source is closed on every exit: success, mismatch, cancellation or
            // exception.
            AnalysisIo.CloseOnWorker(source);
        }
    };

    private async Task<AnalysisDuplicateReadPlan> BuildDuplicateReadPlanAsync(
        AnalysisSession session, AnalysisDuplicateEstimate preview, AnalysisSnapshot snapshot, CancellationToken cancellation)
    {
        // Collects the distinct object ids of eligible rows. OfType drops null ObjectIds, and
        // CandidateMetadata throws if a row's path is missing from the snapshot.
        var objectIds = preview.Rows.Where(row => row.State == AnalysisDuplicateCandidateState.Eligible)
            .Select(row => CandidateMetadata(snapshot, row.PathId).ObjectId).OfType<string>().ToHashSet(StringComparer.Ordinal);
        var objects = new Dictionary<string, AnalysisObjectMetadata>(StringComparer.Ordinal);
        foreach (var current in snapshot.Objects)
        {
            cancellation.ThrowIfCancellationRequested();
            if (objectIds.Contains(current.Id)) objects.Add(current.Id, AnalysisObjectMetadata.From(current));
            // The scan stops early once every wanted id is found. Ids never found stay absent, and
            // the object reader below then returns null for them.
            if (objects.Count == objectIds.Count) break;
        }
        // Both readers are synchronous snapshot lookups wrapped in completed tasks.
        return await BuildReadPlanAsync(session, preview, snapshot.Roots, (id, token) =>
        {
            token.ThrowIfCancellationRequested();
            return Task.FromResult(CandidateMetadata(snapshot, id));
        }, (id, token) =>
        {
            token.ThrowIfCancellationRequested();
            return Task.FromResult(objects.GetValueOrDefault(id));
        }, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Performs the same binary search over Nodes, but a missing id throws InvalidDataException.
    /// </summary>
    private static AnalysisPathMetadata CandidateMetadata(AnalysisSnapshot snapshot, ulong id)
    {
        var low = 0; var high = snapshot.Nodes.Length - 1;
        while (low <= high)
        {
            var middle = low + ((high - low) / 2);
            var node = snapshot.Nodes[middle];
            if (node.Id == id) return AnalysisPathMetadata.From(node);
            if (node.Id < id) low = middle + 1; else high = middle - 1;
        }
        throw new InvalidDataException("A captured duplicate path is missing from the live revision.");
    }

    private Func<AnalysisDuplicateReadScope?, CancellationToken, Task<AnalysisDuplicateReadResult>> DuplicateReader(
        AnalysisSession session, AnalysisDuplicateEstimate estimate)
        => (scope, token) => ExecuteDuplicateReadAsync(session, estimate.Identity, scope, token);

    /// <summary>
    /// Memoizes metadata in the caller's dictionary. A cache hit returns early without adding to
    /// the running size estimate.
    /// </summary>
    private static Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> CachedPathReader(
        Dictionary<ulong, AnalysisPathMetadata> cachedDirectories, Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> readPath)
    {
        // The captured counter only grows for the life of the returned reader.
        long retainedBytes = 0;
        return async (id, cancel) =>
        {
            if (cachedDirectories.TryGetValue(id, out var cached)) return cached;
            var metadata = await readPath(id, cancel).ConfigureAwait(false);
            // Each new entry is estimated as 512 plus 2 per Name character, plus the RawName
            // length, plus 2 per identity character. For example, a 10-character Name, a RawName
            // of length 20 and a 16-character identity add 512 + 20 + 20 + 32 = 584.
            retainedBytes += 512L + (metadata.Name.Length * 2L) + metadata.RawName.Length
                + ((metadata.ObservedIdentity?.Length ?? 0) * 2L);
            // The check runs before Add, so the read that crosses the limit throws and is not
            // cached.
            CheckRetainedBytes();
            cachedDirectories.Add(id, metadata);
            return metadata;
        };

        void CheckRetainedBytes()
        {
            // The limit is 32 MiB, which is 33,554,432 estimated bytes.
            if (retainedBytes > 32L * 1024 * 1024)
                throw new InvalidOperationException("Narrow the marked scope before reviewing content paths.");
        }
    }

    /// <summary>
    /// Opening is deferred until the function runs, and the token is ignored.
    /// </summary>
    private static Func<CancellationToken, WindowsAnalysisBackend> OpenPrimarySourceOnWorker(string location, RootBinding root)
        => _ => OpenPrimarySource(location, root);

    /// <summary>
    /// The worker's token is passed through to OpenPrimaryContent.
    /// </summary>
    private static Func<CancellationToken, IAnalysisBoundContent> OpenPrimaryContentOnWorker(
        WindowsAnalysisBackend source, AnalysisPrimaryContentTarget target)
        => token => source.OpenPrimaryContent(target, token);

    private static Func<SessionIdentity, AnalysisPhase, IReadOnlyList<RootBinding>, Func<ulong, CancellationToken, Task<AnalysisPathMetadata>>, Task<BranchSelection>> SelectBranch(
        SessionIdentity expected, ulong selected, bool includeFile, bool selectFolder, CancellationToken cancellation)
        => async (actual, phase, roots, read) =>
        {
            // Only the session id, epoch and revision are compared, along with a finished phase.
            if (phase != AnalysisPhase.Finished || actual.SessionId != expected.SessionId
                || actual.Epoch != expected.Epoch || actual.Revision != expected.Revision)
                throw new InvalidOperationException("Choose an entry in the finished observation revision.");
            // The read uses the cancellation captured at creation, not a per-call token.
            var leaf = await read(selected, cancellation).ConfigureAwait(false);
            return await GetBranchSelectionAsync(leaf, includeFile, selectFolder, roots, read, cancellation).ConfigureAwait(false);
        };

    /// <summary>
    /// A missing id here throws InvalidOperationException, and the token argument is discarded.
    /// </summary>
    private static Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> ReadCompletedPath(AnalysisSnapshot snapshot)
        => (id, _) =>
        {
            var low = 0;
            var high = snapshot.Nodes.Length - 1;
            while (low <= high)
            {
                var middle = low + ((high - low) / 2);
                var node = snapshot.Nodes[middle];
                if (node.Id == id) return Task.FromResult(AnalysisPathMetadata.From(node));
                if (node.Id < id) low = middle + 1; else high = middle - 1;
            }
            throw new InvalidOperationException("The captured entry is unavailable in the completed analysis.");
        };

    private Func<AnalysisExportDestination> OpenExportDestination(
        string folder, IReadOnlySet<string> protectedIds, CancellationToken cancellation)
    {
        return () =>
        {
            cancellation.ThrowIfCancellationRequested();
            // On non-Windows, the Unix destination receives OpenStaging as a callback to obtain
            // its staging directory. The Windows path takes no staging callback.
            if (!OperatingSystem.IsWindows())
                return UnixAnalysisPrivateDirectory.OpenExportDestination(folder, OpenStaging, protectedIds);
            return WindowsAnalysisPrivateDirectory.OpenExportDestination(folder, protectedIds);
        };

        // Opens private slot 1 after checking its preparation, then requires that it sits under
        // the same private root as the stored protection. A missing protection throws IOException.
        AnalysisPrivateDirectory OpenStaging()
        {
            CheckPreparation(1, cancellation);
            var directory = OpenDirectory(_privatePaths[1]);
            try
            {
                RequireSamePrivateRoot(directory, _protection[1] ?? throw new IOException("The private export staging boundary is unavailable."));
                return directory;
            }
            catch
            {
                // On any failure the directory is disposed before rethrowing. On success,
                // ownership passes to the caller.
                DisposePreparedOnWorker(directory);
                throw;
            }
        }
    }

    /// <summary>
    /// Single throws when zero roots, or more than one, match the path's RootId.
    /// </summary>
    private static string FindRoot(IEnumerable<RootBinding> roots, AnalysisPathMetadata path)
        => roots.Single(item => item.Id == path.RootId).CanonicalLocator;
}
