using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Platform.Windows;
using LanteZo.Platform.Windows.Analysis;

namespace LanteZo.App.Services;

internal sealed partial class AnalysisIndexedAcquisition
{
    internal async Task<ReviewedCopy> PrepareReviewedCopyAsync(
        SessionIdentity identity,
        ImmutableHashSet<ulong> paths, string folder, CancellationToken cancellation)
    {
        // Allows 1 to 16 entries. An empty set is rejected.
        if (paths.Count is < 1 or > 16)
        {
            throw new ArgumentException("Review between 1 and 16 captured entries.");
        }

        AnalysisExportDestination.ValidateFolder(folder);
        if (AnalysisProtectedObjects.IsSystemManagedLocation(folder))
        {
            throw new NotSupportedException("Choose an output folder outside system locations.");
        }

        AnalysisSession session;
        string[] locations;
        IDisposable entry;
        lock (_gate)
        {
            if (!CanReviewContentReads) throw new NotSupportedException("Reviewed copy requires a finished live analysis on local NTFS.");
            session = _session;
            // Cloning keeps this review on the locations seen under the lock even if the field
            // changes during the awaits.
            locations = (string[])_runtimeLocations.Clone();
            // Held for the whole review and released in the outer finally, even when disposing
            // resources throws.
            entry = _imports.Enter();
        }

        try
        {
            var resources = new ReviewedCopyResources(_services, folder);
            // Until the ReviewedCopy is returned, this method owns the resources. After that it is
            // the copy's job to dispose them.
            var handedOff = false;
            try
            {
                var protectedIds = await _services.AnalysisProtection.CaptureDirectoryIdentitiesAsync(cancellation).ConfigureAwait(false);
                resources.Folder = await _services.Io.Run(
                    resources.OutputDevice,
                    _ => WindowsAnalysisPrivateDirectory.OpenReviewedOutputFolder(folder, protectedIds),
                    cancellation).ConfigureAwait(false);

                // Capacity equals paths.Count, and each loop pass adds exactly one row or throws,
                // so MoveToImmutable below finds the builder full.
                var builder = ImmutableArray.CreateBuilder<AnalysisReviewedCopyRow>(paths.Count);
                // Ascending order keeps the row order stable for the same selection.
                foreach (var pathId in paths.Order())
                {
                    cancellation.ThrowIfCancellationRequested();
                    // The gate is released across awaits, so the runtime is checked again before
                    // each entry.
                    lock (_gate) RequirePrimaryReadRuntime(session);
                    // This fallback name labels refusal rows for entries that fail before their
                    // path is resolved.
                    var displayName = $"Captured entry {pathId:N0}";
                    try
                    {
                        var prepared = await PreparePrimaryReadTargetAsync(session, identity, pathId, cancellation).ConfigureAwait(false);
                        var location = Path.TrimEndingDirectorySeparator(Path.GetFullPath(PrimaryRuntimeLocation(prepared.Root, locations)));
                        // The locator must be the \\?\ form of the runtime location itself. For
                        // example, @"\\?\D:\Cases\" minus its 4-character prefix and trailing
                        // separator must equal "D:\Cases", ignoring case.
                        if (!prepared.Root.CanonicalLocator.StartsWith(@"\\?\", StringComparison.Ordinal)
                            || !location.Equals(Path.TrimEndingDirectorySeparator(prepared.Root.CanonicalLocator[4..]), StringComparison.OrdinalIgnoreCase))
                        {
                            throw new NotSupportedException("Choose a source with a directly bound local NTFS path.");
                        }

                        // File roots add the relative path. Other roots use the location itself as
                        // the source.
                        var fullPath = prepared.Root.Kind == AnalysisKind.File
                            ? Path.Join(location, prepared.RelativePath)
                            : location;
                        displayName = AnalysisNames.Display(fullPath, 4096, false);
                        if (AnalysisProtectedObjects.IsSystemManagedLocation(fullPath))
                        {
                            throw new NotSupportedException("The source is within a protected system location.");
                        }

                        var reference = new LanteZo.Core.Resources.ItemRef(
                            LanteZo.Core.Resources.Location.FileSystem(Path.GetDirectoryName(fullPath)),
                            prepared.Target.Name, LanteZo.Core.Resources.EntryKind.File,
                            prepared.Target.Bytes);
                        // ItemRef rebuilds the path from directory and name. The result must match
                        // ordinally, or the job would address a differently spelled file.
                        if (!fullPath.Equals(reference.FileSystemPath, StringComparison.Ordinal))
                        {
                            throw new NotSupportedException("The captured source spelling cannot be used as an exact job locator.");
                        }

                        var device = PathUtil.GetDeviceKey(location);
                        var source = await _services.Io.Run(
                            new AnalysisIoDevices(device, resources.OutputDevice),
                            HoldCopySourceOnWorker(location, device, reference, prepared, resources, protectedIds),
                            cancellation).ConfigureAwait(false);
                        resources.Sources.Add(pathId, source);
                        builder.Add(new AnalysisReviewedCopyRow(
                            pathId, displayName, reference.Name,
                            source.Binding.TotalBytes, source.Binding.Streams.Length, null));
                    }
                    catch (AnalysisExportTargetExistsException)
                    {
                        builder.Add(new AnalysisReviewedCopyRow(pathId, displayName, null, 0, 0,
                            "A file with this output name already exists and will be kept."));
                    }
                    catch (Exception exception) when (IsCopyReviewRefusal(exception) && !AnalysisCloseUnconfirmedException.IsPresent(exception))
                    {
                        builder.Add(new AnalysisReviewedCopyRow(pathId, displayName, null, 0, 0,
                            AnalysisNames.Display(exception.Message, 320, false)));
                    }
                }

                // This is the final check before the resources pass to the ReviewedCopy.
                cancellation.ThrowIfCancellationRequested();
                lock (_gate) RequirePrimaryReadRuntime(session);
                var result = new ReviewedCopy(this, session, identity, resources, builder.MoveToImmutable());
                handedOff = true;
                return result;
            }
            finally
            {
                if (!handedOff)
                {
                    await resources.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        finally
        {
            entry.Dispose();
        }
    }

    internal async Task<AnalysisRecipeStaging> QualifyRecipeStagingAsync(
        AnalysisRecipePreview preview, ImmutableArray<ulong> selected,
        Func<ulong, CancellationToken, Task<AnalysisPathMetadata>>? read,
        CancellationToken cancellation)
    {
        // Allows up to 128 entries, which must be distinct and non-empty.
        if (!preview.SupportsStaging
            || selected.IsDefaultOrEmpty
            || selected.Length > 128
            || selected.Length != selected.Distinct().Count())
            throw new ArgumentException("Choose distinct file candidates from the current preview.", nameof(selected));
        var eligible = preview.Rows
            .Where(preview.CanInclude)
            .ToDictionary(row => row.PathId);
        if (selected.Any(pathId => !eligible.ContainsKey(pathId))) throw new ArgumentException("An included entry is outside the current preview.", nameof(selected));
        AnalysisSession session;
        string[] locations;
        IDisposable entry;
        lock (_gate)
        {
            if (!CanStageRecipe) throw new InvalidOperationException("Staging needs a finished live analysis.");
            session = _session;
            locations = (string[])_runtimeLocations.Clone();
            entry = _imports.Enter();
        }
        var Verify = RequireCurrentPreview(preview);
        try
        {
            var descriptor = session.DatasetDescriptor;
            // A dataset descriptor takes precedence. Otherwise a snapshot lease is held until
            // staging completes.
            if (descriptor is not null)
            {
                Verify(descriptor.Identity, descriptor.Phase, descriptor.Origin, descriptor.Taint);
                return await Stage(descriptor.Roots).ConfigureAwait(false);
            }
            using var lease = session.AcquireSnapshot();
            var snapshot = lease.Snapshot;
            Verify(snapshot.Identity, snapshot.Phase, snapshot.Origin, snapshot.Taint);
            read ??= ReadCompletedPath(snapshot);
            return await Stage(snapshot.Roots).ConfigureAwait(false);
        }
        catch (Exception exception) when (AnalysisCloseUnconfirmedException.IsPresent(exception))
        {
            _imports.RecordUnconfirmedClose(exception);
            throw;
        }
        finally
        {
            entry.Dispose();
        }

        // Each selected candidate is bound to its recorded root and folders, then checked on the
        // worker against the reopened source: qualified ones are staged, protected and changed or
        // unverifiable ones are only counted.
        async Task<AnalysisRecipeStaging> Stage(ImmutableArray<RootBinding> roots)
        {
            var reader = read ?? throw new ArgumentNullException(nameof(read));
            var protectedIds = await _services.AnalysisProtection.CaptureDirectoryIdentitiesAsync(cancellation).ConfigureAwait(false);
            var staged = ImmutableArray.CreateBuilder<ulong>(selected.Length);
            int protectedCount = 0, unavailable = 0;
            foreach (var pathId in selected)
            {
                cancellation.ThrowIfCancellationRequested();
                lock (_gate)
                    if (_close is not null || !ReferenceEquals(_session, session) || !CanStageRecipe)
                        throw new InvalidOperationException("The live analysis changed. Stage from the current result.");
                var check = CandidateCheck.Unavailable;
                try
                {
                    if (await ReadCandidateBindingAsync(eligible[pathId], roots, reader, cancellation).ConfigureAwait(false) is { } binding)
                    {
                        var location = PrimaryRuntimeLocation(binding.Root, locations);
                        check = await AnalysisIo.Run(_services.Io, PathUtil.GetDeviceKey(location),
                            CheckCandidateOnWorker(location, binding, protectedIds), cancellation).ConfigureAwait(false);
                    }
                }
                catch (Exception error) when (UnavailablePanelTarget(error) || error is InvalidDataException)
                { }
                if (check == CandidateCheck.Qualified) staged.Add(pathId);
                else if (check == CandidateCheck.Protected) protectedCount++;
                else unavailable++;
            }
            return new AnalysisRecipeStaging(staged.ToImmutable(), protectedCount, unavailable);
        }
    }
}
