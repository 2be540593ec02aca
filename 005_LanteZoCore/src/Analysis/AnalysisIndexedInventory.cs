/*
 * Public handle to a loaded indexed inventory, exposing its id, source size and hash, and handing
 * out dataset leases; disposing it disposes the dataset. The two static loaders share one
 * sequence. They check admission, validate inputs and take one of two process-wide load slots.
 * Then, on an I/O worker, they build a scratch workspace capped at 4 GiB, pass it to the format
 * loader, and release the scratch and the slot whatever the outcome. The private loader also
 * validates a reviewed selection, and the external loader reads an AnalysisInventoryInput instead
 * of a private directory.
 */
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public sealed class AnalysisIndexedInventory : IAsyncDisposable
{
    /// <summary>
    /// Static and shared by both loaders, so at most two loads run at once across the process.
    /// </summary>
    private static readonly SemaphoreSlim Loads = new(2, 2);
    private readonly AnalysisDataset _dataset;

    internal AnalysisIndexedInventory(
        Guid inventoryId,
        long sourceBytes,
        string sourceSha256,
        AnalysisDataset dataset)
    {
        InventoryId = inventoryId;
        SourceBytes = sourceBytes;
        SourceSha256 = sourceSha256;
        _dataset = dataset;
    }

    public Guid InventoryId { get; }

    public long SourceBytes { get; }

    internal string SourceSha256 { get; }

    public AnalysisDatasetDescriptor Descriptor => _dataset.Descriptor;

    /// <summary>
    /// Leases come straight from the wrapped dataset; this handle adds no tracking of its own.
    /// </summary>
    public Task<AnalysisDatasetLease> AcquireAsync(
        CancellationToken cancellation = default)
        => _dataset.AcquireAsync(cancellation);

    public ValueTask DisposeAsync() => _dataset.DisposeAsync();

    public static async Task<AnalysisIndexedInventory> LoadPrivateAsync(
        DeviceIoScheduler io,
        AnalysisIoDevices storageDevices,
        string? inputDevice,
        string? name,
        Func<AnalysisPrivateDirectory> createScratch,
        Func<AnalysisProfileQuota> createProfileQuota,
        Func<AnalysisPrivateDirectory> openInput,
        AnalysisSavedEntry? reviewedEntry = null,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(io);
        ArgumentNullException.ThrowIfNull(storageDevices);
        ArgumentNullException.ThrowIfNull(createScratch);
        ArgumentNullException.ThrowIfNull(createProfileQuota);
        ArgumentNullException.ThrowIfNull(openInput);
        // An admission refusal throws with the refusal text before any slot is taken or any I/O is
        // started.
        if (AnalysisAdmission.Refusal() is { } refusal)
        {
            throw new InvalidOperationException(refusal);
        }

        // Validated before waiting for a slot, so a bad selection never holds one.
        AnalysisInventoryFormat.ValidateReviewedSelection(name, reviewedEntry);
        AnalysisIoDevices devices = storageDevices.Include(inputDevice);
        // A cancelled wait throws here, before the try, so the finally never releases a slot that
        // was not acquired.
        await Loads.WaitAsync(cancellation).ConfigureAwait(false);
        AnalysisScratchWorkspace? workspace = null;
        AnalysisIndexedInventory? result = null;
        try
        {
            await AnalysisIo.Run(io, devices, _ =>
            {
                AnalysisPrivateDirectory? scratch = createScratch();
                AnalysisProfileQuota? quota = null;
                try
                {
                    quota = createProfileQuota()
                        ?? throw new InvalidOperationException(
                        "Private profile capacity ownership is required for an"
                        + " indexed inventory load.");
                    workspace = new(
                        scratch,
                        4_294_967_296L,
                        AnalysisScratchBudget.Shared,
                        quota);
                    // Ownership of the scratch directory passes to the workspace; nulling it stops
                    // the finally from closing it, while a failure in creating the quota or the
                    // workspace still closes it.
                    scratch = null;
                }
                finally
                {
                    // Nested finally blocks still close the scratch directory even when closing
                    // the quota throws.
                    try
                    {
                        if (quota is not null) AnalysisIo.CloseOnWorker(quota);
                    }
                    finally
                    {
                        if (scratch is not null) AnalysisIo.CloseOnWorker(scratch);
                    }
                }
                return true;
            }, cancellation).ConfigureAwait(false);
            // The format loader gets the plain storage devices, while Run and the scratch release
            // use the set that includes the input device.
            result = await AnalysisInventoryFormat.LoadPrivateIndexedAsync(
                workspace, io, storageDevices, inputDevice, name, openInput,
                reviewedEntry, cancellation).ConfigureAwait(false);
            return result;
        }
        finally
        {
            // The scratch workspace is released after both success and failure. If that release
            // throws after a successful load, the loaded inventory is disposed before the
            // exception propagates, so it is never returned.
            try
            {
                if (workspace is not null)
                {
                    await AnalysisIo.ReleaseScratchAsync(io, devices, workspace)
                        .ConfigureAwait(false);
                }
            }
            catch
            {
                if (result is not null) await result.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            finally
            {
                // Always runs, even when the release or the dispose throws, so the load slot is
                // never leaked.
                Loads.Release();
            }
        }
    }

    /// <summary>
    /// Same sequence as LoadPrivateAsync without the reviewed-selection check, opening the input
    /// through AnalysisInventoryInput.
    /// </summary>
    public static async Task<AnalysisIndexedInventory> LoadExternalAsync(
        DeviceIoScheduler io,
        AnalysisIoDevices storageDevices,
        string? inputDevice,
        Func<AnalysisPrivateDirectory> createScratch,
        Func<AnalysisProfileQuota> createProfileQuota,
        Func<AnalysisInventoryInput> openInput,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(io);
        ArgumentNullException.ThrowIfNull(storageDevices);
        ArgumentNullException.ThrowIfNull(createScratch);
        ArgumentNullException.ThrowIfNull(createProfileQuota);
        ArgumentNullException.ThrowIfNull(openInput);
        if (AnalysisAdmission.Refusal() is { } refusal)
        {
            throw new InvalidOperationException(refusal);
        }

        AnalysisIoDevices devices = storageDevices.Include(inputDevice);
        await Loads.WaitAsync(cancellation).ConfigureAwait(false);
        AnalysisScratchWorkspace? workspace = null;
        AnalysisIndexedInventory? result = null;
        try
        {
            await AnalysisIo.Run(io, devices, _ =>
            {
                AnalysisPrivateDirectory? scratch = createScratch();
                AnalysisProfileQuota? quota = null;
                try
                {
                    quota = createProfileQuota()
                        ?? throw new InvalidOperationException(
                        "Private profile capacity is required for an inventory import.");
                    workspace = new(
                        scratch,
                        4_294_967_296L,
                        AnalysisScratchBudget.Shared,
                        quota);
                    scratch = null;
                }
                finally
                {
                    try
                    {
                        if (quota is not null) AnalysisIo.CloseOnWorker(quota);
                    }
                    finally
                    {
                        if (scratch is not null) AnalysisIo.CloseOnWorker(scratch);
                    }
                }
                return true;
            }, cancellation).ConfigureAwait(false);
            result = await AnalysisInventoryFormat.LoadExternalIndexedAsync(
                workspace, io, storageDevices, inputDevice, openInput,
                cancellation).ConfigureAwait(false);
            return result;
        }
        finally
        {
            try
            {
                if (workspace is not null)
                {
                    await AnalysisIo.ReleaseScratchAsync(io, devices, workspace)
                        .ConfigureAwait(false);
                }
            }
            catch
            {
                if (result is not null) await result.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            finally
            {
                Loads.Release();
            }
        }
    }
}
