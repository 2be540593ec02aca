/*
 * Maps indexed file records back to live files and formats what is read from them.
 * ReadPrimaryTargetAsync and ReadCandidateBindingAsync each walk a record's parent chain upward
 * through a read delegate until they reach the root directory. Each parent is checked against the
 * root binding, and the branch is then rebuilt in root-to-leaf order. FormatPreview turns the
 * bytes read from a target into decoded text or a hex dump. Recipe reads and saves go through
 * RunRecipeStoreAsync, which claims the instance's single import slot under _gate and runs the
 * store work on an IO worker for the private profile's device. CheckCandidate reopens the root,
 * the branch and the file on disk, then sorts a recipe candidate into qualified, protected or
 * unavailable.
 */
using System.Globalization;
using System.Collections.Immutable;
using LanteZo.Core.Analysis;
using LanteZo.Core.Content;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows;
using LanteZo.Platform.Windows.Analysis;

namespace LanteZo.App.Services;

internal sealed partial class AnalysisIndexedAcquisition
{
    /// <summary>
    /// Every mismatch returns null instead of throwing. Only cancellation and exceptions from the
    /// two read delegates escape, so a null result means the record cannot be tied to its root.
    /// </summary>
    private static async Task<AnalysisPrimaryReadItem?> ReadPrimaryTargetAsync(
        RootBinding? root,
        AnalysisPathMetadata leaf,
        Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> readPath,
        Func<string, CancellationToken, Task<AnalysisObjectMetadata>> readObject,
        CancellationToken cancellation)
    {
        // The root must be a complete, required, file-scheme binding with Windows name rules and
        // both identities recorded. The leaf must be a file with an object id that exactly hits
        // this root and passes the UTF-16 name check.
        if (root is not
            {
                Scheme: "file",
                NameRules: AnalysisNameRules.WindowsFileSystem,
                Assurance: IdentityAssurance.Complete,
                Disposition: AnalysisRootDisposition.Required,
                ObservedObjectIdentity: not null,
                SourceIdentity: not null
            }
            || leaf is not
            {
                ObjectId: { } objectId,
                Kind: AnalysisKind.File
            }
            || !PanelTargetIsExactHit(leaf, root.Id)
            || !Utf16NameMatches(leaf))
        {
            return null;
        }

        // The object is reread by id and must report the leaf's identity, the same id, a known
        // length and version evidence the backend accepts as primary. Bounding the length by
        // long.MaxValue keeps the cast when building the target from overflowing.
        var object_ = await readObject(objectId, cancellation).ConfigureAwait(false);
        if (object_ is not
            {
                VerifiedIdentity: var verifiedIdentity,
                LogicalLength.Value: { } verifiedLength,
                VersionEvidence: { } verifiedVersion
            }
            || verifiedIdentity != leaf.ObservedIdentity
            || object_.Id != objectId
            || verifiedLength > (UInt128)long.MaxValue
            || !WindowsAnalysisBackend.HasPrimaryVersion(verifiedVersion))
        {
            return null;
        }

        var parents = new List<AnalysisBranchComponent>();
        AnalysisBranchComponent? directory = null;
        // ParentId 0 means the leaf has no parent record. That is only valid when the root binding
        // itself is this file, matched by identity.
        if (leaf.ParentId == 0)
        {
            if (root.Kind != AnalysisKind.File || root.ObservedObjectIdentity != leaf.ObservedIdentity)
            {
                return null;
            }
        }
        else
        {
            if (root.Kind != AnalysisKind.Directory)
            {
                return null;
            }

            var child = leaf;
            while (child.ParentId != 0)
            {
                cancellation.ThrowIfCancellationRequested();
                // Parent ids must strictly decrease, so the walk always terminates and cannot
                // cycle, and at most 47 intermediate parents are collected. Example: leaf 90 with
                // parent 40, 40 with parent 7, 7 with parent 0 gives parents [40] and directory 7.
                if (child.ParentId >= child.Id || parents.Count >= 47)
                {
                    return null;
                }
                var parent = await readPath(child.ParentId, cancellation).ConfigureAwait(false);
                if (parent.Id != child.ParentId
                    || parent.Kind != AnalysisKind.Directory
                    || !PanelTargetIsExactHit(parent, root.Id)
                    || (parent.ParentId != 0 && !Utf16NameMatches(parent)))
                {
                    return null;
                }
                // A parent without a creation time throws here rather than returning null. The
                // precision is fixed at 1 in this walk.
                var component = new AnalysisBranchComponent(
                    parent.Name,
                    parent.ObservedIdentity,
                    parent.Times.CreatedUtc!.Value,
                    1);
                // The topmost parent is the root directory. It is kept separately from the
                // intermediate parents, and its name is not checked by Utf16NameMatches.
                if (parent.ParentId == 0)
                {
                    if (parent.ObservedIdentity != root.ObservedObjectIdentity)
                    {
                        return null;
                    }
                    directory = component;
                }
                else
                {
                    parents.Add(component);
                }
                child = parent;
            }
            // Parents were collected leaf-upward, so reversing gives root-to-leaf order: collected
            // [c, b] becomes [b, c].
            parents.Reverse();
        }

        // Caps the relative path at 8192 characters: the leaf name plus each intermediate name and
        // one separator, with the root directory name not counted. Example: "a.txt" under "x" and
        // "yy" counts 5 + 2 + 3 = 10.
        if (leaf.Name.Length + parents.Sum(static part => part.Name.Length + 1) > 8192)
        {
            return null;
        }

        var target = new AnalysisPrimaryContentTarget(
            leaf.Id,
            directory,
            [.. parents],
            leaf.Name,
            leaf.ObservedIdentity,
            verifiedVersion,
            leaf.Times.CreatedUtc!.Value,
            1,
            (long)verifiedLength);
        // The display path joins intermediates and leaf with backslashes and excludes the root
        // directory, e.g. "x\yy\a.txt". A root-file leaf yields just its own name.
        return new AnalysisPrimaryReadItem(
            root,
            target,
            string.Join("\\", parents.Select(part => part.Name).Concat([leaf.Name])));
    }

    private static string PrimaryRuntimeLocation(RootBinding root, string[] locations)
    {
        // root.Id must be the canonical 1-based decimal index into locations. NumberStyles.None
        // rejects signs and spaces, and the round-trip comparison rejects forms like "01". Id "2"
        // with three locations returns locations[1], while "0" or "4" throws.
        if (!int.TryParse(root.Id, NumberStyles.None, CultureInfo.InvariantCulture, out var index)
            || index is < 1 || index > locations.Length
            || index.ToString(CultureInfo.InvariantCulture) != root.Id)
        {
            throw new InvalidDataException("The reviewed location has no matching runtime binding.");
        }
        return locations[index - 1];
    }

    private static WindowsAnalysisBackend OpenPrimarySource(string location, RootBinding root)
    {
        // A throw from the constructor leaves nothing to close. After it succeeds, every failure
        // closes the backend on the worker, and a successful return passes ownership to the
        // caller.
        var source = new WindowsAnalysisBackend(location);
        try
        {
            var current = source.Root;
            // The live root must agree with the reviewed binding in every recorded property and in
            // the root entry's identity; otherwise the source is treated as changed.
            if (current.Assurance != IdentityAssurance.Complete
                || current.Scheme != root.Scheme
                || current.Kind != root.Kind
                || current.CanonicalLocator != root.CanonicalLocator
                || current.SourceIdentity != root.SourceIdentity
                || current.NameRules != root.NameRules
                || current.TraversalBoundary != root.TraversalBoundary
                || source.RootEntry.Identity != root.ObservedObjectIdentity)
            {
                throw new AnalysisSourceChangedException();
            }
            return source;
        }
        catch
        {
            AnalysisIo.CloseOnWorker(source);
            throw;
        }
    }

    private static AnalysisPrimaryPreview FormatPreview(AnalysisPrimaryReadItem item, byte[] bytes)
    {
        // An empty file yields a zero-length preview with empty encoding name and text, without
        // running detection.
        if (bytes.Length == 0)
        {
            return new AnalysisPrimaryPreview(item, 0, "", "");
        }

        var guess = TextDecoding.Detect(bytes);
        if (!guess.LooksBinary)
        {
            // Decoding skips the detected preamble, normalizes line endings to "\n" and expands
            // tabs to four spaces. Each line is then passed through AnalysisNames.Display with a
            // 65,536 limit.
            var text = guess.Encoding.GetString(
                    bytes,
                    guess.PreambleLength,
                    bytes.Length - guess.PreambleLength)
                .ReplaceLineEndings("\n")
                .Replace("\t", "    ", StringComparison.Ordinal);
            var display = string.Join(
                '\n',
                text.Split('\n').Select(line => AnalysisNames.Display(line, 65_536, false)));
            return new AnalysisPrimaryPreview(item, bytes.Length, guess.Encoding.WebName, display);
        }

        var hex = new System.Text.StringBuilder();
        // Binary content becomes rows of 16 bytes, each prefixed by a hex offset of at least four
        // digits. Twenty bytes give a "0000" row with 16 values and a "0010" row with 4.
        for (var offset = 0; offset < bytes.Length; offset += 16)
        {
            hex.Append(offset.ToString("X4", CultureInfo.InvariantCulture)).Append("  ");
            var count = Math.Min(16, bytes.Length - offset);
            for (var index = 0; index < count; index++)
            {
                hex.Append(bytes[offset + index].ToString("X2", CultureInfo.InvariantCulture)).Append(' ');
            }
            hex.AppendLine();
        }
        return new AnalysisPrimaryPreview(item, bytes.Length, "Hexadecimal", hex.ToString());
    }

    internal Task<ImmutableArray<AnalysisSavedRecipe>> ReadRecipesAsync(
        SessionIdentity identity,
        ImmutableArray<RootBinding> roots,
        CancellationToken cancellation)
    {
        return RunRecipeStoreAsync(
            (store, token) => store.ReadFor(identity, roots, token),
            cancellation);
    }

    internal Task SaveRecipeAsync(
        AnalysisSavedRecipe recipe,
        SessionIdentity identity,
        ImmutableArray<RootBinding> roots,
        CancellationToken cancellation)
    {
        // The store save returns nothing, so a dummy true fills the generic result of
        // RunRecipeStoreAsync.
        return RunRecipeStoreAsync<bool>((store, token) =>
        {
            store.SaveNew(recipe, identity, roots, token);
            return true;
        }, cancellation);
    }

    private async Task<T> RunRecipeStoreAsync<T>(
        Func<AnalysisSavedRecipes, CancellationToken, T> run,
        CancellationToken cancellation)
    {
        IDisposable ownership;
        // The check and the claim happen under one lock, so an analysis session and a store
        // operation cannot both start. Once _importStarted is set, later calls throw while it
        // stays set.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_close is not null, this);
            if (_session is not null || _importStarted)
            {
                throw new InvalidOperationException("This preparation already owns an analysis or private-store operation.");
            }
            ownership = _imports.Enter();
            _importStarted = true;
        }
        // The import ownership is released when the method ends, including when the profile check
        // below throws.
        using var _ = ownership;
        if (MemoryPreparationNotice is not null || _profile == Guid.Empty || Profile is null)
        {
            throw new NotSupportedException("Secure private profile storage is required for saved recipes.");
        }
        // The work runs on the IO device that holds the first private path.
        return await AnalysisIo.Run(
            _services.Io,
            (AnalysisIoDevices)PathUtil.GetDeviceKey(_privatePaths[0]),
            token =>
            {
                CheckPreparation(0, token);
                // The private directory is reopened on the worker and must be the same root
                // recorded in the protection data. If that check fails, the handle is disposed on
                // the worker before rethrowing; otherwise the store owns it until run returns.
                var currentOwner = OpenDirectory(_privatePaths[0]);
                try
                {
                    RequireSamePrivateRoot(
                        currentOwner,
                        _protection[0] ?? throw new IOException("The prepared private profile is unavailable."));
                }
                catch
                {
                    DisposePreparedOnWorker(currentOwner);
                    throw;
                }
                using var store = new AnalysisPrivateInventoryStore(currentOwner, false);
                return run(new AnalysisSavedRecipes(store), token);
            },
            cancellation).ConfigureAwait(false);
    }

    internal AnalysisSession RuntimeSession
    {
        get
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_close is not null, this);
                // Throws both after close and before a session exists.
                return _session ?? throw new InvalidOperationException("No runtime acquisition was started.");
            }
        }
    }

    internal bool HasRuntimeRescanContext
    {
        get
        {
            lock (_gate)
            {
                // Unlike the other accessors, this returns false after close instead of throwing.
                // It needs a successfully completed session with no source close failures, no
                // successor and at least one runtime location.
                return _close is null && _session is { Completion.IsCompletedSuccessfully: true } session
                    && session.SourceCloseFailures == 0
                    && !session.RuntimeHasSuccessor
                    && _runtimeLocations.Length != 0;
            }
        }
    }

    internal bool RuntimeHasSuccessor
    {
        get
        {
            lock (_gate) { return _session?.RuntimeHasSuccessor == true; }
        }
    }

    /// <summary>The exact evidence-qualified settings and source for a single source without reselection.</summary>
    internal (string[] Locations, AnalysisComponentPreset Components) RuntimeSettings
    {
        get
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_close is not null, this);
                // The spread copies the locations array, so callers cannot change the stored
                // runtime locations.
                return ([.. _runtimeLocations], _runtimeComponents);
            }
        }
    }

    internal static string RuntimeReopenLocator(IAnalysisBackend source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Root.Scheme != "file")
        {
            throw new NotSupportedException("This acquisition has no qualified local rescan factory.");
        }
        var locator = source.Root.CanonicalLocator;
        // On Windows a "\\?\" prefix is stripped and the remainder must be a drive path:
        // "\\?\D:\data" becomes "D:\data", while "\\?\UNC\..." throws. Other locators are returned
        // unchanged.
        if (OperatingSystem.IsWindows() && locator.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            locator = locator[4..];
            if (locator.Length < 3 || !char.IsAsciiLetter(locator[0]) || locator[1] != ':' || locator[2] != '\\')
            {
                throw new NotSupportedException("The captured source has no qualified local drive spelling for rescan.");
            }
        }
        return locator;
    }

    internal async Task<AnalysisIndexedAcquisition> BeginRescanAsync(
        IProgress<AnalysisProgress>? progress = null,
        CancellationToken cancellation = default,
        Action<string>? preparationDeviceChanged = null)
    {
        // Delegates to RefreshAsync with this instance as the acquisition to rescan.
        return await RefreshAsync(
                this,
                cancellation,
                preparationDeviceChanged)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Only these exception types count as copy refusals; a refused entry becomes a refusal row
    /// of the review. Any other failure propagates unchanged.
    /// </summary>
    private static bool IsCopyReviewRefusal(Exception error) => error is IOException
        or NotSupportedException or UnauthorizedAccessException or ArgumentException;

    private static ReviewedCopySource HoldCopySource(string location, string device, ItemRef reference,
        AnalysisPrimaryReadItem item, WindowsAnalysisPrivateDirectory.ReviewedOutputFolder destination,
        IReadOnlySet<string> protectedIds, CancellationToken cancellation)
    {
        // Consume local capacity before staging the admission‑time content digest.
        destination.RequireNewCopyName(reference.Name);
        // OpenPrimarySource throws if the root changed. From here on, the backend is closed on the
        // worker if ReviewCopy fails; otherwise the returned ReviewedCopySource holds it.
        var backend = OpenPrimarySource(location, item.Root);
        try
        {
            // Revalidate and digest this same already-open source object.
            return new ReviewedCopySource(device, reference, backend,
                backend.ReviewCopy(item.Target, protectedIds, cancellation));
        }
        catch
        {
            AnalysisIo.CloseOnWorker(backend);
            throw;
        }
    }

    /// <summary>
    /// Holds the result of a candidate walk. RootDirectory is null when the root binding is the
    /// file itself, and Parents is ordered from root to leaf.
    /// </summary>
    internal sealed class CandidateBinding
    {
        public CandidateBinding(
            RootBinding root,
            AnalysisPathMetadata leaf,
            AnalysisBranchComponent? rootDirectory,
            AnalysisBranchComponent[] parents)
        {
            Root = root;
            Leaf = leaf;
            RootDirectory = rootDirectory;
            Parents = parents;
        }

        public RootBinding Root { get; }
        public AnalysisPathMetadata Leaf { get; }
        public AnalysisBranchComponent? RootDirectory { get; }
        public AnalysisBranchComponent[] Parents { get; }
    }

    /// <summary>
    /// Recipe staging additionally requires that no import close is still unconfirmed.
    /// </summary>
    internal bool CanStageRecipe =>
        HasRuntimeRescanContext && !_imports.HasUnconfirmedClose;

    private static async Task<CandidateBinding?> ReadCandidateBindingAsync(
        AnalysisRecipeCandidate row,
        ImmutableArray<RootBinding> roots,
        Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> read,
        CancellationToken cancellation)
    {
        // The root is found by the first binding whose Id matches the row. Unlike the primary
        // read, it may be a file or a directory.
        var root = roots.FirstOrDefault(candidate => candidate.Id == row.RootId);
        if (root is not { Scheme: "file", Kind: AnalysisKind.File or AnalysisKind.Directory,
            Assurance: IdentityAssurance.Complete, Disposition: AnalysisRootDisposition.Required,
            ObservedObjectIdentity: not null, SourceIdentity: not null })
        {
            return null;
        }
        var leaf = await read(row.PathId, cancellation).ConfigureAwait(false);
        // The leaf also needs a recorded change time, because MatchesFile later compares it with
        // the live entry.
        if (leaf.Id != row.PathId || leaf.Kind != AnalysisKind.File || !PanelTargetIsExactHit(leaf, root.Id)
            || leaf.Times?.ChangedUtc is null)
        {
            return null;
        }
        if (leaf.ParentId == 0)
        {
            return root.Kind == AnalysisKind.File && leaf.ObservedIdentity == root.ObservedObjectIdentity
                ? new CandidateBinding(root, leaf, null, [])
                : null;
        }
        if (root.Kind != AnalysisKind.Directory || !OnDiskNameMatches(leaf))
        {
            return null;
        }
        var walk = leaf;
        var intermediates = new List<AnalysisBranchComponent>();
        // At most 48 parent reads are made. If ParentId 0 has not been reached by then, the
        // candidate is rejected, which allows at most 47 intermediates.
        for (var depth = 0; depth < 48; depth++)
        {
            cancellation.ThrowIfCancellationRequested();
            if (walk.ParentId >= walk.Id)
            {
                return null;
            }
            var parent = await read(walk.ParentId, cancellation).ConfigureAwait(false);
            if (parent.Id != walk.ParentId || parent.Kind != AnalysisKind.Directory
                || !PanelTargetIsExactHit(parent, root.Id))
            {
                return null;
            }
            // Here the recorded creation precision is kept, so later matching compares it exactly.
            var component = new AnalysisBranchComponent(parent.Name, parent.ObservedIdentity,
                parent.Times.CreatedUtc!.Value, parent.Times.CreatedPrecisionTicks!.Value);
            if (parent.ParentId == 0)
            {
                if (parent.ObservedIdentity != root.ObservedObjectIdentity)
                {
                    return null;
                }
                // Intermediates were gathered leaf-upward and are reversed into root-to-leaf order
                // before they are stored.
                intermediates.Reverse();
                return new CandidateBinding(root, leaf, component, [.. intermediates]);
            }
            if (!OnDiskNameMatches(parent))
            {
                return null;
            }
            intermediates.Add(component);
            walk = parent;
        }
        return null;
    }

    /// <summary>
    /// Checks run in a fixed order: root agreement, protected ancestors of the root, the file-root
    /// case, the root directory, protected branch identities, then the reopened file. The first
    /// failing stage decides the result, and the reopened root is closed on the worker when the
    /// method returns.
    /// </summary>
    private static CandidateCheck CheckCandidate(
        string location,
        CandidateBinding binding,
        IReadOnlySet<string> protectedIds,
        CancellationToken cancellation)
    {
        var nested = PrepareRoot(location);
        using var _ = new AnalysisWorkerClose(nested);
        var root = binding.Root;
        // Must exactly agree with the current root.
        if (nested.Root.Assurance != IdentityAssurance.Complete
            || nested.Root.SourceIdentity != root.SourceIdentity
            || nested.Root.CanonicalLocator != root.CanonicalLocator
            || nested.Root.NameRules != root.NameRules
            || nested.Root.TraversalBoundary != root.TraversalBoundary
            || (nested is UnixAnalysisBackend unixSource && !unixSource.HasWholeCandidateMount()))
        {
            return CandidateCheck.Unavailable;
        }
        // A protected ancestor of the root locator marks the whole candidate protected before any
        // file is examined.
        if (HasProtectedAncestor(RuntimeReopenLocator(nested), protectedIds, cancellation))
        {
            return CandidateCheck.Protected;
        }
        var directory = binding.RootDirectory;
        // With no root directory the root itself is the file, so it must match the captured
        // metadata and contain itself.
        if (directory is null)
        {
            return MatchesFile(nested, binding.Leaf)
                && nested.ContainsRoot(nested) == AnalysisRootContainment.Contained
                    ? CandidateCheck.Qualified : CandidateCheck.Unavailable;
        }
        // Revalidate the complete already-held root->directory path in its own pinned device epoch.
        directory.RequireMatch(nested.RootEntry);
        // A protected root directory or any protected intermediate identity makes the candidate
        // protected.
        if (protectedIds.Contains(directory.Identity)
            || binding.Parents.Any(part => protectedIds.Contains(part.Identity)))
        {
            return CandidateCheck.Protected;
        }
        // A branch is opened only when intermediates exist. Otherwise the file is looked up
        // directly under the reopened root.
        IAnalysisBackend? branchSource = binding.Parents.Length == 0
            ? null
            : nested switch
            {
                WindowsAnalysisBackend windows => windows.OpenBranch(binding.Parents, cancellation),
                UnixAnalysisBackend unix => unix.OpenBranch(binding.Parents, cancellation),
                _ => throw new NotSupportedException("This source cannot bind the recorded folder.")
            };
        try
        {
            var protectionSource = branchSource ?? nested;
            // The file is opened as its own root by joining the branch (or root) locator with the
            // recorded leaf name.
            var file = PrepareRoot(Path.Combine(RuntimeReopenLocator(protectionSource),
                binding.Leaf.Name));
            using var __ = new AnalysisWorkerClose(file);
            if (AnalysisProtectedObjects.IsSystemManagedLocation(RuntimeReopenLocator(file)))
            {
                return CandidateCheck.Protected;
            }
            // Qualification requires an exact match with the captured file and an ordinal relative
            // path equal to the leaf name alone. The file must also be contained in the root and,
            // when a branch was opened, in the branch.
            return MatchesFile(file, binding.Leaf)
                && AnalysisRootPaths.TryRelative(protectionSource.Root, file.Root,
                    StringComparison.Ordinal, out var suffix)
                && suffix == binding.Leaf.Name
                && nested.ContainsRoot(file) == AnalysisRootContainment.Contained
                && (branchSource is null
                    || branchSource.ContainsRoot(file) == AnalysisRootContainment.Contained)
                    ? CandidateCheck.Qualified : CandidateCheck.Unavailable;
        }
        finally
        {
            // The branch is closed on the worker on every path, including the protected and
            // unavailable returns.
            if (branchSource is not null)
            {
                AnalysisIo.CloseOnWorker(branchSource);
            }
        }
    }

    private enum CandidateCheck { Qualified, Protected, Unavailable }

    private static bool MatchesFile(IAnalysisBackend current, AnalysisPathMetadata captured)
    {
        var entry = current.RootEntry;
        var times = captured.Times;
        // The live entry must be a file not flagged as cloud (false or unknown) with the captured
        // identity. Its creation and change times and their precisions must equal the captured
        // ones, and it must have exactly one link.
        return current.Root.Assurance == IdentityAssurance.Complete
            && entry is { Kind: AnalysisKind.File, Cloud: false or null }
            && entry.Identity == captured.ObservedIdentity
            && entry.CreatedUtc == times.CreatedUtc && entry.ChangedUtc == times.ChangedUtc
            && entry.CreatedPrecisionTicks == times.CreatedPrecisionTicks
            && entry.ChangedPrecisionTicks == times.ChangedPrecisionTicks
            && entry.Links.Value == UInt128.One;
    }
}
