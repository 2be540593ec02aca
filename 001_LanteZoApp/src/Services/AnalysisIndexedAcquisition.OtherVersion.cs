// Another version of the indexed acquisition, moved unchanged out of AnalysisIndexedAcquisition.cs,
// .Preparation.cs, .PrimaryReadsAndCandidates.cs, .SourceChecks.cs, .ReviewedCopy.cs and .BranchSelection.cs and left
// out of the build (see the LeftOut group of LanteZo.App.csproj). Each member here has a current-version twin in the
// build that its callers now use:
//   CaptureBranchAsync/ReadBranchSelectionAsync -> ResolveBranchAsync (.Rebuild) and GetBranchSelectionAsync (.BranchSelection);
//   StartRuntimeChangeHintsAsync (observation leases) -> StartRuntimeChangeHintsAsync (AnalysisIndexedAcquisition.cs) over VerifyRoot (.WorkerReads);
//   PrepareDuplicateReadPlanAsync (session topology readers) -> PrepareDuplicateReadPlanAsync (.ReadPlansAndRefresh);
//   ExecuteDuplicateReadAsync/ReadPrimaryAsync (capture sources, copied proofs) -> ExecuteDuplicateReadAsync (.Preparation);
//   PrepareRescanAsync (rescan factory tokens, durability) -> RefreshAsync (.ReadPlansAndRefresh);
//   PrepareReviewedCopyAsync (copy plans and provider hand-off) -> PrepareReviewedCopyAsync (.CopyAndRecipeStaging);
//   ReviewedCopySource (class over a ReviewedCopyItem) -> ReviewedCopySource (.ReviewedCopy);
//   QualifyRecipeStagingAsync (single staged candidate) -> QualifyRecipeStagingAsync (.CopyAndRecipeStaging);
//   CandidateBinding (record) -> CandidateBinding (.PrimaryReadsAndCandidates);
//   CandidateCheck -> the same enum in .PrimaryReadsAndCandidates;
//   ReviewedCopy.SubmitAsync (revalidates and refreshes each source, submits by destination) -> ReviewedCopy.SubmitAsync (.ReviewedCopy).
// They are built on members no part has (AnalysisSession.Topology, CaptureAsync, AcquireRescanFactory,
// PersistenceCombined, AnalysisScanDurability, ReviewedCopyPlan, AnalysisPathMetadata.Segment, ReviewedCopyItem,
// ReviewedNtfsCopy.RevalidateAsync, ReviewedCopyResources.RefreshFile, DeviceIoStoppedException ...).
using System.Collections.Immutable;
using System.Globalization;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Platform.Windows;
using LanteZo.Platform.Windows.Analysis;

namespace LanteZo.App.Services;

internal sealed partial class AnalysisIndexedAcquisition
{
    // From AnalysisIndexedAcquisition.cs.
    private static async Task<BranchSelection> CaptureBranchAsync(
        AnalysisSession session, SessionIdentity expected, ulong selected,
        bool includeFile, CancellationToken cancellation, bool selectFolder = false)
    {
        // Without root bindings there is nothing for the entry's RootIndex to select, so the
        // branch is refused before any metadata is read.
        var roots = session.ImmutableSelection.Roots
            ?? throw new NotSupportedException("This analysis has no root metadata.");
        // The selected identifier's metadata is read first. The delegate passed on reuses the same
        // expected identity, so each parent lookup made during the walk is checked against the
        // session identity the caller captured.
        return await ReadBranchSelectionAsync(roots, await session.ReadPathMetadataAsync(
            expected, selected, cancellation).ConfigureAwait(false), includeFile,
            (path, token) => session.ReadPathMetadataAsync(expected, path, token),
            cancellation, selectFolder).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a branch by walking from the selected segment up its parent chain, collecting names
    /// and branch components leaf-first and then reversing them into root-to-leaf order. A depth
    /// counter bounds the walk, so a very deep or looping chain ends in InvalidDataException rather
    /// than running on.
    /// </summary>
    private static async Task<BranchSelection> ReadBranchSelectionAsync(
        IReadOnlyList<RootBinding> roots, AnalysisPathMetadata path,
        bool includeFile, Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> read,
        CancellationToken cancellation, bool selectFolder = false)
    {
        // With selectFolder set, only a directory entry is accepted; a file entry throws before
        // the walk starts.
        if (selectFolder && path.Entry.Kind != AnalysisEntryKind.Directory)
            throw new ArgumentException(
                "The selected identifier is not a folder in this analysis.");
        // The entry's RootIndex picks the root binding that later supplies the root name, key and
        // assurance.
        var root = roots[path.Entry.RootIndex];
        var names = new List<string>();
        var components = new List<AnalysisBranchComponent>();
        var depth = 0;
        var segment = path.Segment;
        while (segment is not null)
        {
            // The check comes before the name is added, so no more than MaximumPathDepth names are
            // collected.
            if (++depth > AcquisitionFormat.MaximumPathDepth)
                throw new InvalidDataException("The selected path is too deep to restore.");
            cancellation.ThrowIfCancellationRequested();
            names.Add(segment.Name);
            // A directory segment contributes a component made of its depth, its name and a tuple
            // of the assurance (as an int), the kind and the key.
            if (segment.Directory is not null)
            {
                components.Add(new AnalysisBranchComponent(segment.Directory.Depth,
                    segment.Name, ((int)segment.Directory.Assurance,
                        segment.Directory.Kind, segment.Directory.Key)));
            }
            else if (includeFile && segment == path.Segment && path.File is
                { LogicalIndex: { } logicalIndex })
            {
                // A file component is added only when includeFile is set, the segment is still the
                // selected leaf and the file has a LogicalIndex. Its depth comes from the file's
                // own segment, not from the walk counter.
                components.Add(new AnalysisBranchComponent(path.File.Segment.Depth,
                    segment.Name, ((int)path.File.Assurance, path.File.Kind,
                        path.File.Key)));
                if (depth == 1 && logicalIndex == 0)
                    continue;
                // The file's parent is fetched through the read delegate by ParentIndex, and the
                // walk resumes from that segment instead of from segment.Parent. The
                // null-forgiving operator means the fetched metadata is expected to carry a
                // segment.
                segment = (await read(path.File.Segment.ParentIndex, cancellation)
                    .ConfigureAwait(false)).Segment!;
                continue;
            }
            // Directory segments, and a file leaf that is not included, follow the in-memory
            // Parent link; the loop ends when that link is null.
            segment = segment.Parent;
        }
        // Both lists were filled leaf-first. Reversing them turns, for example, file, b, a into a,
        // b, file for the portable path.
        names.Reverse();
        components.Reverse();
        // When the binding has no resident name, the root is shown as "Selected source".
        var rootName = root.ResidentName?.ToString() ?? "Selected source";
        // The root key combines the canonical locator and the source identity. The root component
        // built below always has depth 0 and Directory kind.
        var rootKey = new NetworkEndpointKey(root.CanonicalLocator,
            root.SourceIdentity).AsFixed();
        var rootComponent = new AnalysisBranchComponent(0, rootName,
            ((int)root.Assurance, AnalysisEntryKind.Directory, rootKey));
        // A folder selection carries no display path; otherwise the collected names are joined by
        // SecurityBoundedPath.Portable.
        var displayPath = selectFolder ? null : SecurityBoundedPath.Portable(names.ToArray());
        // Components at depth 0 are dropped, so the root is represented only by rootComponent. For
        // example, collected depths 0, 1 and 2 leave just 1 and 2.
        return new BranchSelection(root, rootComponent,
            components.Where(component => component.Depth > 0).ToArray(), displayPath);
    }

    // From AnalysisIndexedAcquisition.cs.
    private async Task StartRuntimeChangeHintsAsync(AnalysisSession session,
        IReadOnlyList<string> locations, CancellationToken cancellation)
    {
        // Yields first, so the caller gets the task back before any device work runs on its
        // thread.
        await Task.Yield();
        // Each location is handled on its own. A failure for one is recorded as a nonfatal
        // observation and logged, and the loop moves on to the next location.
        foreach (var location in locations)
        {
            cancellation.ThrowIfCancellationRequested();
            // A runtime source already open on the same device key is reused through
            // AttachReference instead of preparing the root again; FirstOrDefault takes the first
            // match.
            var device = PathUtil.GetDeviceKey(location);
            var warmSource = _runtimeSources.FirstOrDefault(candidate =>
                PathUtil.GetDeviceKey(candidate.CanonicalLocator) == device);
            IAnalysisBackend? probe = null;
            try
            {
                // Both branches run on the Io scheduler for the location's device, so the probe is
                // opened in that device's queue.
                probe = warmSource is null ? await AnalysisIo.Run(_services.Io, device,
                    _ => PrepareRoot(location),
                    cancellation).ConfigureAwait(false) : await AnalysisIo.Run(
                    _services.Io, device, _ => warmSource.AttachReference(),
                    cancellation).ConfigureAwait(false);
                // Re-checked after the device work, so a cancellation that arrives while the root
                // is being prepared stops before a lease is taken.
                cancellation.ThrowIfCancellationRequested();
                var root = probe.RootEntry;
                // Only the Windows and Unix backends can grant a change-hint lease. Any other
                // backend throws NotSupportedException, which the general catch records as a
                // nonfatal observation.
                var lease = probe switch
                {
                    LanteZo.Platform.Windows.Analysis.WindowsAnalysisBackend windows
                        => windows.AcquireObservationLeaseForChangeHint(root, device, cancellation),
                    UnixAnalysisBackend unix
                        => unix.AcquireObservationLeaseForChangeHint(root, device, cancellation),
                    _ => throw new NotSupportedException(
                        "This source has no qualified change-hint observation binding.")
                };
                // If the change hints do not accept the lease as their live target, it is disposed
                // here; when they accept it, the lease is left with them.
                if (!_changeHints.TrySetLiveTarget(lease, false))
                    lease.Dispose();
            }
            catch (OperationCanceledException)
            { }
            catch (Exception error)
            { session.RecordNonfatalObservation(1); LogBoundedException(error); }
            finally
            {
                // Once a probe was obtained it is released on every path, whether a lease was
                // taken, refused, cancelled or failed.
                if (probe is not null)
                    await AnalysisIo.ReleaseAsync(_services.Io, probe).ConfigureAwait(false);
            }
        }
    }

    // From AnalysisIndexedAcquisition.Preparation.cs.
    internal async Task<AnalysisDuplicateReadPlan> PrepareDuplicateReadPlanAsync(AnalysisSelection marks, CancellationToken cancellation)
    {
        // The session is read under the gate and then used outside it, so a concurrent close does
        // not hold the lock during the slow reads below.
        AnalysisSession session;
        lock (_gate)
        {
            // A closing acquisition throws ObjectDisposedException. Missing content-read review or
            // a missing session throws InvalidOperationException with the guidance text.
            ObjectDisposedException.ThrowIf(_close is not null, this);
            if (!CanReviewContentReads || _session is null) throw new InvalidOperationException("Open Duplicates and run Identical content first.");
            session = _session;
        }
        // The estimate comes first, then the path reader and the object reader are opened for the
        // plan builder.
        var estimate = await session.EstimatePrimaryDuplicatesAsync(marks, AnalysisKind.File, cancellation).ConfigureAwait(false);
        var roots = session.Topology.Value.Roots;
        var readPath = await session.OpenPathReaderAsync(cancellation).ConfigureAwait(false);
        var readObject = await session.OpenReaderAsync(cancellation).ConfigureAwait(false);
        // If building the plan fails, both readers are disposed before the exception is rethrown;
        // on success they are handed to BuildReadPlanAsync and are not disposed here.
        try { return await BuildReadPlanAsync(session, estimate, roots, readPath, readObject, cancellation).ConfigureAwait(false); }
        catch { await readPath.DisposeAsync().ConfigureAwait(false); await readObject.DisposeAsync().ConfigureAwait(false); throw; }
    }

    // From AnalysisIndexedAcquisition.Preparation.cs.
    /// <summary>
    /// Always returns a result, even on failure, with the proofs gathered so far. The count is
    /// incremented before each read, so the item that throws counts as opened. The capture and the
    /// scope are disposed in every case.
    /// </summary>
    private async Task<AnalysisDuplicateReadResult> ExecuteDuplicateReadAsync(AnalysisSession session, SessionIdentity identity, AnalysisDuplicateReadScope scope, CancellationToken cancellation)
    {
        // Proofs are keyed by target, so a repeated target keeps only its last proof.
        var proofs = new Dictionary<AnalysisPrimaryContentTarget, AnalysisPrimaryContentProof>();
        var failures = ImmutableArray.CreateBuilder<AnalysisPrimaryReadFailure>();
        var opened = 0;
        CaptureSource? captured = null;
        try
        {
            // The runtime check and the capture sit inside the try, so a failure there still
            // yields a result, with every item counted as unread.
            RequirePrimaryReadRuntime(session);
            captured = await session.CaptureAsync(cancellation).ConfigureAwait(false);
            foreach (var item in scope.Items)
            {
                // Counting before the read makes a throwing item count as opened. With 5 items and
                // a throw on the third read, opened is 3 and 2 items are reported unread.
                opened++;
                var proof = await ReadPrimaryAsync(captured.Source, PathUtil.GetDeviceKey(_services.Paths.ProfileDirectory), item.Target, cancellation).ConfigureAwait(false);
                if (proof is not null) proofs[item.Target] = proof;
                else failures.Add(new AnalysisPrimaryReadFailure(item.DisplayPath, "Windows no longer grants the required read access."));
            }
            // After a full loop, opened equals the item count, so the unread count is 0.
            return new AnalysisDuplicateReadResult(identity, scope.SourceComplete, ImmutableArray.ToImmutableArray(proofs.Values), failures.ToImmutable(), scope.RefusedBeforeOpen, scope.Items.Length - opened);
        }
        catch
        {
            // The catch takes every exception, cancellation included, and returns the proofs and
            // failures gathered so far; Math.Max keeps the unread count from going below zero.
            return new AnalysisDuplicateReadResult(identity, scope.SourceComplete, ImmutableArray.ToImmutableArray(proofs.Values), failures.ToImmutable(), scope.RefusedBeforeOpen, Math.Max(0, scope.Items.Length - opened));
        }
        finally
        {
            // The capture is disposed before the scope, and the scope is disposed on every path.
            if (captured is not null) await captured.DisposeAsync().ConfigureAwait(false);
            await scope.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task<AnalysisPrimaryContentProof?> ReadPrimaryAsync(WindowsAnalysisBackend source, AnalysisIoDevices device, AnalysisPrimaryContentTarget target, CancellationToken cancellation)
    {
        // The physical state of the parent chain is captured before the copy, so RequireUnchanged
        // can compare against it afterwards and throw if a parent changed while the file was being
        // read.
        var physical = await AnalysisIo.Run(_services.Io, device, (token, status) => source.CaptureParents(target.Parents, token, status), cancellation).ConfigureAwait(false);
        // The content is buffered in a stream from the shared manager, and that stream is disposed
        // when the method returns.
        using var destination = MemoryStreamManager.Shared.GetStream();
        var result = await AnalysisIo.Run(_services.Io, device, (token, status) => AnalysisContentReader.CopyAsync(source, destination, target.Path, target.Version, token, status), cancellation).ConfigureAwait(false);
        source.RequireUnchanged(target.Parents, physical);
        // A verifier refusal is raised as an IOException carrying the verifier's text;
        // ExecuteDuplicateReadAsync turns that into a partial result.
        if (!source.TryVerifyPrimaryReadable(source.GetPrimaryStream(target.Identity), target.Identity, physical, out var verifierRefusal)) throw new IOException(verifierRefusal);
        // The copy leaves the position at the end, so the stream is rewound before hashing.
        destination.Position = 0;
        // SHA-256 hashing starts here and is awaited only when the proof is built, after the leaf
        // and content records are made.
        var hash = System.Security.Cryptography.SHA256.HashDataAsync(destination, cancellation).AsTask();
        var leaf = new AnalysisPrimaryCapturedLeaf(target.Identity, target.RelativePath, target.Parents, target.Version, target.KnownSize, result.BytesProcessed, target.CreatedUtc, target.ModifiedUtc);
        // Header and tail are kept only for contents of at most 4096 bytes: 4096 keeps them, 4097
        // stores empty arrays. Sizes use BytesProcessed rather than KnownSize. The creation time
        // is fingerprinted as 16 uppercase invariant hex digits, or as "created-unavailable" when
        // it is FileTime.Invalid.
        var content = new AnalysisPrimaryCapturedContent(leaf.RelativePath, UniqueContentReader.VersionBinding(leaf.Version), UniqueContentReader.SizeBinding(result.BytesProcessed), result.BytesProcessed, result.BytesProcessed, result.BytesProcessed <= 4096 ? result.RetainedHeader : [], result.BytesProcessed <= 4096 ? result.RetainedTail : [], new AnalysisIdentityBinding(target.RelativePath, target.Identity), new AnalysisIdentityBinding(target.RelativePath, target.Version), new AnalysisIdentityBinding(target.RelativePath, FingerprintText(target.CreatedUtc == FileTime.Invalid ? "created-unavailable" : target.CreatedUtc.ToString("X16", System.Globalization.CultureInfo.InvariantCulture))));
        return new AnalysisPrimaryContentProof(target, content, leaf, await hash.ConfigureAwait(false), result.FingerprintOrigin);
    }

    // From AnalysisIndexedAcquisition.PrimaryReadsAndCandidates.cs.
    internal static async Task<AnalysisIndexedAcquisition> PrepareRescanAsync(
        AnalysisIndexedAcquisition previous,
        CancellationToken cancellation = default,
        Action<string>? preparationDeviceChanged = null)
    {
        ArgumentNullException.ThrowIfNull(previous);
        Guid profile;
        AnalysisComponentPreset componentConfiguration;
        // Two protection slots move from the previous acquisition to the successor being prepared.
        IAnalysisBackend?[] protection = new IAnalysisBackend?[2];
        IDisposable? ownership = null;
        lock (previous._gate)
        {
            ObjectDisposedException.ThrowIf(previous._close is not null, previous);
            // A rescan needs a completed session with no source close failures and no successor,
            // plus at least one runtime location; anything else throws while the gate is still
            // held.
            if (previous._session is null || previous._session.Completion is not { IsCompletedSuccessfully: true }
                || previous._session.SourceCloseFailures != 0 || previous._session.RuntimeHasSuccessor
                || previous._runtimeLocations.Length == 0)
            {
                throw new InvalidOperationException("The prepared acquisition cannot rescan from runtime source ownership.");
            }
            // Only detach a transferable provider. The current source remains under
            // its owner through factory construction and final qualification.
            profile = previous._profile;
            componentConfiguration = previous._runtimeComponents;
            // Each slot is copied out and then cleared in the previous acquisition, so only one
            // owner holds a protection backend at a time.
            for (var index = 0; index < protection.Length; index++)
            {
                protection[index] = previous._protection[index];
                previous._protection[index] = null;
            }
            // If entering the import ownership fails, the slots are put back into the previous
            // acquisition before rethrowing, so nothing is left without an owner.
            try { ownership = previous._imports.Enter(); }
            catch
            {
                for (var index = 0; index < protection.Length; index++)
                {
                    previous._protection[index] = protection[index];
                }
                throw;
            }
        }
        // An empty profile gets no rescan factory token, and further down it gets volatile scan
        // durability instead of the durable cache.
        var token = profile == Guid.Empty ? null : previous._session!.AcquireRescanFactory();
        var transferred = false;
        try
        {
            // This check runs after the lock is released. Throwing here reaches the outer catch,
            // which closes the detached protection and releases ownership.
            if (previous._importStarted || previous._imports.HasUnconfirmedClose)
            {
                throw new InvalidOperationException("An unconfirmed private import prevents rescan.");
            }
            var locations = previous._runtimeLocations.ToArray();
            var next = await Prepare(previous._services, locations, profile, progress: null, cancellation,
                    preparationDeviceChanged,
                    qualifiedLayout: true,
                    componentConfiguration: componentConfiguration,
                    scanDurability: profile == Guid.Empty ? AnalysisScanDurability.Volatile
                        : AnalysisScanDurability.DurableCacheWithVolatileFallback,
                    rescanFactoryToken: token,
                    inheritedProtection: protection)
                .ConfigureAwait(false);
            // The successor takes the import ownership and a copy of the locations before its run
            // lifetimes are verified.
            next._ownership = ownership;
            next._runtimeLocations = locations;
            try
            {
                next.VerifyRunLifetimes();
            }
            catch (Exception error)
            {
                // If verification fails, the successor is disposed as superseded by previous and
                // the error is rethrown; transferred is still false at this point.
                await next.DisposeAfterSupersededAsync(previous, error).ConfigureAwait(false);
                throw;
            }
            // From here on, the catch below leaves the protection and ownership with the
            // successor.
            transferred = true;
            return next;
        }
        catch
        {
            // The token is disposed on any failure, whichever branch of transfer was reached.
            token?.Dispose();
            if (!transferred)
            {
                for (var index = 0; index < protection.Length; index++)
                {
                    // Each detached protection backend is closed on the worker and its slot
                    // cleared.
                    AnalysisIo.CloseOnWorker(protection[index]);
                    protection[index] = null;
                }
                ownership?.Dispose();
            }
            throw;
        }
    }

    // From AnalysisIndexedAcquisition.PrimaryReadsAndCandidates.cs.
    internal async Task<ReviewedCopy> PrepareReviewedCopyAsync(
        SessionIdentity identity,
        ImmutableHashSet<ulong> paths,
        string folder,
        CancellationToken cancellation)
    {
        IDisposable ownership;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_close is not null, this);
            // Refused when there is no session, an import has started, or the import ownership
            // cannot be entered without waiting.
            if (_session is null || _importStarted || !_imports.TryEnter(out var current))
            {
                throw new InvalidOperationException("Another analysis operation is already running.");
            }
            ownership = current;
        }
        AnalysisRescanFactoryToken? token = null;
        ReviewedCopyPlan? plan = null;
        var committed = false;
        // The ownership is held for the whole method and released on every exit.
        using var _ = ownership;
        try
        {
            // Persist engine-owned durable evidence before authorization.  The
            // no-side-effect identity predicate prevents discovery activity
            // from replacing this object after authorization and costs the
            // warm path only session-owned already-open handles.
            var layout = await CommitScanDurabilityAsync(identity, cancellation).ConfigureAwait(false);
            // The rescan token is taken only after the scan durability commit succeeds.
            token = _session!.AcquireRescanFactory();
            // The whole qualification runs on the Recipe device queue; the .Result calls inside
            // block that queue's worker rather than the caller.
            plan = await _services.Io.RunAsync(AnalysisIoDevices.Recipe, () =>
            {
                cancellation.ThrowIfCancellationRequested();
                // Requires exactly one root and one runtime location, the same identity, a
                // successful completion with no close failures or successor, a persistent
                // non-ephemeral result with a directory and a key, matching provenance, and a
                // completed layout cutover in that same directory. Any mismatch throws.
                if (identity.RootCount != 1 || _session.Roots.Length != 1
                    || _runtimeLocations.Length != 1
                    || _session.Identity != identity
                    || _session.Completion is not { IsCompletedSuccessfully: true }
                    || _session.SourceCloseFailures != 0
                    || _session.RuntimeHasSuccessor
                    || _session.PersistenceCombined is not { } combined
                    || combined.Ephemeral
                    || combined.Directory is not { Length: > 0 } directory
                    || combined.KeyUtf8 is null
                    || VisibleProvenance.Summarize(combined) is not { } runtimeProvenance
                    || _session.PersistenceProvenance != runtimeProvenance
                    || layout is not { Directory: var committedDirectory, CutoverComplete: true }
                    || committedDirectory != directory)
                {
                    throw new InvalidOperationException(
                        "The exact committed private result is unavailable for an authorized copy.");
                }
                var backend = _session.Backend;
                var source = backend.Root.CanonicalLocator;
                var containmentBase = RuntimeReopenLocator(backend);
                var destination = SecurePath.FullAbsoluteWithoutChainNormalization(folder);
                // The copy is refused when the source is system-managed, the destination is
                // strictly protected, or the destination asks for source-group protection.
                if (AnalysisProtectedObjects.IsSystemManagedLocation(associatedSource: source,
                        SecurePath.AnalysisProtectionName(combined.KeyUtf8))
                    || CommittedImport.Access(destination) == CommittedAccess.StrictlyProtected
                    || AnalysisProtectedObjects.RequestsSourceGroupProtection(destination))
                {
                    throw new InvalidOperationException("The chosen copy target is protected from analysis.");
                }
                // The reopen locator must still be contained by the backend's root; otherwise the
                // source counts as changed.
                if (backend.ContainsRoot(containmentBase) != AnalysisRootContainment.Contained)
                {
                    throw new AnalysisSourceChangedException();
                }
                var items = backend.ReviewCopyTreeAsListed(paths, protectedIds: null, cancellation).Result;
                // Respect the real filesystem hierarchy in every chosen
                // destination, however newly generated the source directory is.
                // Protection above still uses the compatibility-normalized base.
                return backend.PrepareReviewedCopy(destination, self: null, items, cancellation).Result;
            }, cancellation).ConfigureAwait(false);
            // Re-checked once the plan exists and before the gate is taken for promotion.
            cancellation.ThrowIfCancellationRequested();
            lock (_gate)
            {
                // A close that happened during preparation throws here; committed is still false,
                // so the finally disposes the plan and the token.
                if (_close is not null)
                {
                    throw new ObjectDisposedException(nameof(AnalysisIndexedAcquisition));
                }
                // The handoff is read before TransferHandoff is called on the plan.
                var handoff = plan.Preparation;
                plan.TransferHandoff();
                // A primary navigation context is built only when the identity changed, everything
                // is single-rooted, and the new root is a complete-assurance file root with
                // Windows name rules that SameQualifiedLocal matches to the runtime location.
                var primary = _session is not null && _session.Identity != handoff.Identity
                    && _session.Roots.Length == 1 && _runtimeLocations.Length == 1
                    && handoff.Roots.Length == 1
                    && handoff.Roots[0].Scheme == "file"
                    && handoff.Roots[0].NameRules == AnalysisNameRules.WindowsFileSystem
                    && handoff.Roots[0].Assurance == IdentityAssurance.Complete
                    && SameQualifiedLocal(handoff.Roots[0], _session.Roots[0], _runtimeLocations[0])
                        ? new AnalysisPrimaryNavigationContext(identity, handoff.Identity, _runtimeLocations[0])
                        : null;
                // Once the provider is promoted, committed is set, so the token and the handoff
                // pass to the ReviewedCopy instead of being disposed.
                PromoteProvider(handoff.BlockProvider, handoff.CreateProvider, handoff.CreateRecipeProvider);
                committed = true;
                return new ReviewedCopy(handoff, token, primary);
            }
        }
        catch (Exception error) when (AnalysisRootAdmission.IsTransientDeviceReadiness(error))
        {
            // A cold provider root can become transiently inaccessible after its
            // indexed evidence exists and before a copy handoff is promoted.
            // Retain that exact same-source evidence for a bounded review refresh.
            CloseNonRuntimeCopy(ref plan, ref token);
            // A transient device-readiness error closes the staged copy and the token, then
            // rethrows the original error unchanged.
            throw;
        }
        catch (Exception error) when (IsCopyReviewRefusal(error))
        {
            // Every refusal before handoff promotion must close its staged
            // worker, temporary destination, and rescan-only duplicate before
            // reporting ordinary unconfirmed mutation.
            CloseNonRuntimeCopy(ref plan, ref token);
            // Other copy-review refusals are reported as an unexecuted
            // UnconfirmedMutationException after the same cleanup.
            throw new UnconfirmedMutationException(unexecuted: true);
        }
        finally
        {
            // If this owner is torn down only after the copy was promoted, the
            // worker-owned provider/rescan hand-off belongs to that successor.
            if (!committed)
            {
                // Runs only when promotion did not happen; the null-conditional calls allow the
                // plan or the token never to have been created.
                plan?.Dispose();
                token?.Dispose();
            }
        }
    }

    // From AnalysisIndexedAcquisition.PrimaryReadsAndCandidates.cs.
    private sealed class ReviewedCopySource
    {
        /// <summary>
        /// Holds the device, the reference, the backend and the item of one reviewed copy source,
        /// each set once in the constructor.
        /// </summary>
        public ReviewedCopySource(string device, ItemRef reference, WindowsAnalysisBackend backend,
            ReviewedCopyItem item)
        {
            Device = device;
            Reference = reference;
            Backend = backend;
            Item = item;
        }

        public string Device { get; }
        public ItemRef Reference { get; }
        public WindowsAnalysisBackend Backend { get; }
        public ReviewedCopyItem Item { get; }
    }

    // From AnalysisIndexedAcquisition.PrimaryReadsAndCandidates.cs.
    /// <summary>Reopens file roots, validates both immutable samples, and binds the current <see cref="SessionIdentity"/>.</summary>
    internal async Task<AnalysisRecipeStaging> QualifyRecipeStagingAsync(
        AnalysisRecipePreview preview,
        ImmutableArray<ulong> selected,
        Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> read,
        CancellationToken cancellation)
    {
        // Refused up front; the code below reads _runtimeLocations[0] and _session without further
        // checks.
        if (!CanStageRecipe)
        {
            throw new InvalidOperationException("This acquisition cannot stage a qualified recipe.");
        }
        var candidates = AnalysisRecipeChecks.SelectedCandidates(preview.Candidates, selected);
        var location = _runtimeLocations[0];
        var roots = _session!.Roots;
        var backend = _session.Backend;
        // The protected ids are fetched once and shared by every candidate check.
        var protectedIds = await backend.ProtectedComponentIdsAsync(cancellation).ConfigureAwait(false);
        // Candidates are tried in selection order. A null binding is skipped, Unavailable moves
        // on, Protected throws at once even if a later candidate would qualify, and the first
        // Qualified candidate wins.
        foreach (var row in candidates)
        {
            var binding = await ReadCandidateBindingAsync(row, roots, read, cancellation).ConfigureAwait(false);
            if (binding is null)
            {
                continue;
            }
            // Each check runs on the thread pool and observes the same cancellation token.
            var current = await Task.Run(
                () => CheckCandidate(location, binding, protectedIds, cancellation),
                cancellation).ConfigureAwait(false);
            if (current == CandidateCheck.Protected)
            {
                throw new InvalidOperationException("Saving is refused when any captured source path is protected.");
            }
            if (current == CandidateCheck.Qualified)
            {
                // The staging binds a fresh one-root SessionIdentity, with a content role derived
                // from the root's kind.
                return new AnalysisRecipeStaging(row, new SessionIdentity(1, [binding.Root]),
                    AnalysisRootSelectionModel.ContentRole(binding.Root.Kind));
            }
        }
        // Reached only when no candidate qualified and none was protected.
        throw new InvalidOperationException("No selected candidate is safe to save against the current source.");
    }

    // From AnalysisIndexedAcquisition.ReviewedCopy.cs.
    private sealed record CandidateBinding(
        RootBinding Root,
        AnalysisPathMetadata Leaf,
        AnalysisBranchComponent RootDirectory,
        AnalysisBranchComponent[] Parents);

    // From AnalysisIndexedAcquisition.BranchSelection.cs.
   enum CandidateCheck { Qualified, Protected, Unavailable }

    // From AnalysisIndexedAcquisition.SourceChecks.cs.
    internal sealed partial class ReviewedCopy : IAsyncDisposable
    {
		/// <summary>
		/// Copies the selected staged sources to the destination as a job.
		/// </summary>
		internal async Task<Job> SubmitAsync(
			ImmutableHashSet<ulong> included,
			CancellationToken cancellation)
		{
			// The revision check comes before the resources are read, so a stale review stops
			// before any source is revalidated.
			await RequireCurrentRevisionAsync(cancellation).ConfigureAwait(false);
			// A disposed copy has no resources, and submitting it throws ObjectDisposedException.
			var resources = _resources ?? throw new ObjectDisposedException(nameof(ReviewedCopy));
			var eligible = included
				.Select(id => resources.Sources[id])
				.ToImmutableArray();
			// Every included source is revalidated and refreshed, in order, before any job is
			// created, so one changed source stops the whole submission.
			foreach (var source in eligible)
			{
				await source.Binding.RevalidateAsync(cancellation).ConfigureAwait(false);
				resources.RefreshFile(source.Binding.Path, source.Binding.TotalBytes, false);
			}
			// An empty selection still creates a copy job, with no entries, for the destination.
			if (eligible.Length == 0)
			{
				return _runtime._services.Jobs.CreateReviewedAnalysisCopy(
					Destination,
					[]);
			}
			// The entries keep the order of eligible, so the index the job hands to the copy
			// callback selects eligible[index].
			var entries = eligible
				.Select(item => new ReviewedAnalysisCopyEntry(
					item.Reference,
					item.Binding.TotalBytes))
				.ToImmutableArray();
			try
			{
				return await _runtime._services.Jobs.SubmitReviewedAnalysisCopyAsync(
					entries,
					Destination,
					(index, token) => resources.CopyAsync(eligible[index], token),
					cancellation).ConfigureAwait(false);
			}
			catch (DeviceIoStoppedException error)
			{
				// The wait uses CancellationToken.None so user device I/O is settled even after
				// the caller cancels; the stop decision's message then becomes the reported error.
				await _runtime._analysis.WaitForUserDeviceIoAsync(CancellationToken.None)
					.ConfigureAwait(false);
				throw new InvalidOperationException(error.Decision.Message, error);
			}
			catch (Exception error)
			{
				// Any other failure waits the same way before being wrapped with a warning that
				// the destination may hold partial output.
				await _runtime._analysis.WaitForUserDeviceIoAsync(CancellationToken.None)
					.ConfigureAwait(false);
				throw new InvalidOperationException(
					"Selected analysis files could not be copied; the destination may contain partial output.",
					error);
			}
		}
    }
}
