/*
 * Prepares a reviewed copy of analysis sources into an output folder and submits it as a job.
 * ReviewedCopyResources holds one binding per eligible source, keyed by a ulong id, plus the
 * output folder, and runs each step on the device or devices it touches through AnalysisIo.
 * SubmitAsync takes those resources exactly once, releases the sources left out, and builds a copy
 * operation whose per-entry callback calls CopyAsync. It then checks revision, protection and
 * runtime state before passing the resources to the job. If anything fails before that handover,
 * the resources are disposed and the original exception is rethrown.
 */
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using LanteZo.Core;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows;
using LanteZo.Platform.Windows.Analysis;

namespace LanteZo.App.Services;

internal sealed partial class AnalysisIndexedAcquisition : IAsyncDisposable
{
    internal sealed record ReviewedCopySource(
        string Device, ItemRef Reference, WindowsAnalysisBackend Source,
        WindowsAnalysisBackend.ReviewedNtfsCopy Binding);

    /// <summary>
    /// Owns the source bindings and output folder for one review. Folder must be set before
    /// VerifyProtectionAsync or CopyAsync run.
    /// </summary>
    internal sealed class ReviewedCopyResources(AppServices services, string outputPath) : IAsyncDisposable
    {
        private AppServices services = services;
        internal string OutputPath { get; } = outputPath;
        internal string OutputDevice { get; } = PathUtil.GetDeviceKey(outputPath);
        /// <summary>
        /// Keys are the ids that SubmitAsync's included set must be a subset of.
        /// </summary>
        internal Dictionary<ulong, ReviewedCopySource> Sources { get; } = [];
        internal WindowsAnalysisPrivateDirectory.ReviewedOutputFolder? Folder { get; set; }

        /// <summary>
        /// Captures directory identities once, then checks the output folder on its own device and
        /// each included source on its device, one after another.
        /// </summary>
        internal async Task VerifyProtectionAsync(ImmutableArray<ReviewedCopySource> included, CancellationToken cancellation)
        {
            var ids = await services.AnalysisProtection.CaptureDirectoryIdentitiesAsync(cancellation).ConfigureAwait(false);
            await AnalysisIo.Run(services.Io,
                (AnalysisIoDevices)OutputDevice,
                _ => { Folder!.VerifyProtection(ids); return true; },
                cancellation).ConfigureAwait(false);
            foreach (var item in included)
                await AnalysisIo.Run(services.Io,
                    (AnalysisIoDevices)item.Device,
                    _ => { item.Binding.VerifySourceProtection(ids); return true; },
                    cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// Identities are captured again for each copy, so every entry is checked against current
        /// state. The work is run under both the source and output devices.
        /// </summary>
        internal async Task CopyAsync(ReviewedCopySource item, CancellationToken cancellation)
        {
            var ids = await services.AnalysisProtection.CaptureDirectoryIdentitiesAsync(cancellation).ConfigureAwait(false);
            await AnalysisIo.Run(services.Io,
                new AnalysisIoDevices(item.Device, OutputDevice),
                token => item.Binding.CopyTo(Folder!, item.Reference.Name, ids, token),
                cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// The finally makes sure the backend source is released even when releasing its scratch
        /// binding throws.
        /// </summary>
        internal async Task ReleaseSourceAsync(ReviewedCopySource item)
        {
            try
            {
                await AnalysisIo.ReleaseScratchAsync(services.Io,
                    (AnalysisIoDevices)item.Device, item.Binding).ConfigureAwait(false);
            }
            finally
            {
                await AnalysisIo.ReleaseAsync(services.Io, item.Source).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Collects failures instead of stopping at the first one, so every source and the folder
        /// get a release attempt. All failures are then raised together as one exception.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            List<Exception> failures = [];
            foreach (var item in Sources.Values)
            {
                try { await ReleaseSourceAsync(item).ConfigureAwait(false); }
                catch (Exception exception) { failures.Add(exception); }
            }
            Sources.Clear();
            var folder = Folder;
            if (folder is not null)
            {
                // Cleared before release, so a repeated dispose skips the folder.
                Folder = null;
                try
                {
                    await AnalysisIo.ReleaseScratchAsync(services.Io,
                        (AnalysisIoDevices)OutputDevice, folder).ConfigureAwait(false);
                }
                catch (Exception exception) { failures.Add(exception); }
            }
            if (failures.Count > 0)
                throw AnalysisCloseUnconfirmedException.From(new AggregateException(failures));
        }
    }

    internal sealed partial class ReviewedCopy : IAsyncDisposable
    {
        internal async Task<Job> SubmitAsync(
            ImmutableHashSet<ulong> included, CancellationToken cancellation)
        {
            // The exchange makes submission single-use: a second call finds null and throws.
            var resources = Interlocked.Exchange(ref _resources, null)
                ?? throw new InvalidOperationException("This copy review has ended.");
            var owned = false;
            Exception? failure = null;
            Job? job = null;
            try
            {
                // An empty set or an unknown id is rejected; the resources are still disposed
                // below.
                if (included.Count == 0 || !included.IsSubsetOf(resources.Sources.Keys))
                    throw new ArgumentException("Include only files eligible in this review.");
                // The keys are copied into an array first because the loop removes entries from
                // the dictionary.
                foreach (var path in resources.Sources.Keys.Except(included).ToArray())
                {
                    var item = resources.Sources[path];
                    resources.Sources.Remove(path);
                    await resources.ReleaseSourceAsync(item).ConfigureAwait(false);
                }
                cancellation.ThrowIfCancellationRequested();
                // Sorting fixes the order of the entries. For included {7, 3}, eligible is [source
                // 3, source 7], so callback index 1 copies source 7.
                var eligible = included.Order().Select(path => resources.Sources[path])
                    .ToImmutableArray();
                var copyOperation = new ReviewedAnalysisCopyOperation(
                    Location.FileSystem(resources.OutputPath),
                    eligible.Select(item => new ReviewedAnalysisCopyEntry(
                        item.Reference, item.Binding.TotalBytes)).ToImmutableArray(),
                    (index, token) => resources.CopyAsync(eligible[index], token),
                    resources);
                await RequireCurrentRevisionAsync(cancellation).ConfigureAwait(false);
                await resources.VerifyProtectionAsync(eligible, cancellation).ConfigureAwait(false);
                lock (_runtime._gate)
                    _runtime.RequirePrimaryReadRuntime(_session);
                // Ownership passes to the copy operation here, so from this point the resources
                // are not disposed by this method.
                owned = true;
                job = await _runtime._services.Jobs.SubmitReviewedAnalysisCopyAsync(
                    copyOperation, cancellation).ConfigureAwait(false);
            }
            catch (Exception exception) { failure = exception; }
            if (!owned)
                await resources.DisposeAsync().ConfigureAwait(false);
            if (failure is not null)
                ExceptionDispatchInfo.Capture(failure).Throw();
            // Reached without a failure only after submission returned, so job is set.
            return job!;
        }
    }
}
