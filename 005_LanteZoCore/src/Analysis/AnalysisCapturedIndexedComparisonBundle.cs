/*
 * Captures a comparison of two indexed inventories, together with its view, name mapping, previous
 * label and both root id tables, and exports it as a bundle. The read lease in _inputs keeps both
 * graphs readable until ReleaseAsync disposes it, and every export writes the bundle from inside
 * that lease. SaveNamedNewAsync sends the export to a NamedDestination. That destination takes the
 * catalog lock, rejects a duplicate or over-limit name, and opens a comparison write. It publishes
 * the prepared write under the bundle's id.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using LanteZo.Core.Threading;
using static LanteZo.Core.Analysis.AnalysisInventoryFormat;

namespace LanteZo.Core.Analysis;

/// <summary>Immutable output whose reusable indexed graph is captured under one reader lock.</summary>
internal sealed class AnalysisCapturedIndexedComparisonBundle : AnalysisCapturedOutput
{
    /// <summary>
    /// Generated once per instance; the same value goes into the written bundle, the published
    /// write and the returned receipt.
    /// </summary>
    private readonly Guid _id = Guid.NewGuid();
    /// <summary>
    /// Not readonly because ReleaseAsync clears it; a null lease makes later exports throw
    /// ObjectDisposedException.
    /// </summary>
    private AnalysisIndexedComparison.ReadLease _inputs;
    private readonly AnalysisIoDevices _devices;
    private readonly AnalysisComparisonView _view;
    private readonly ImmutableDictionary<string, string> _mapping;
    private readonly ImmutableDictionary<string, string> _previousRootIds;
    private readonly ImmutableDictionary<string, string> _currentRootIds;
    private readonly string _previousLabel;

    internal AnalysisCapturedIndexedComparisonBundle(
        AnalysisIndexedComparison.ReadLease inputs, DeviceIoScheduler io,
        AnalysisIoDevices devices, AnalysisComparisonView view,
        ImmutableDictionary<string, string> mapping, string previousLabel,
        ImmutableDictionary<string, string> previousRootIds,
        ImmutableDictionary<string, string> currentRootIds) : base(io, devices)
    {
        _inputs = inputs;
        _devices = devices;
        _view = view;
        _mapping = mapping;
        _previousLabel = previousLabel;
        _previousRootIds = previousRootIds;
        _currentRootIds = currentRootIds;
        // Computed once from Descriptor(true) and Descriptor(false), the same pair the writer
        // later receives for the previous and current graphs.
        Taint = AnalysisPrivacy.Join(inputs.Descriptor(true).Taint, inputs.Descriptor(false).Taint);
    }

    internal AnalysisTaint Taint { get; }

    protected override Task<AnalysisExportReceipt> ExportCoreAsync(
        string name, AnalysisIoDevices devices,
        Func<AnalysisExportDestination> createDestination, bool redactPaths,
        CancellationToken cancellation)
    {
        // The name is checked before any device, lock or stream is touched.
        AnalysisPrivateInventoryStore.ValidateComparisonName(name);
        // Redaction is refused outright rather than applied in part, so a redacting request never
        // yields a bundle.
        if (redactPaths)
        {
            throw new ArgumentException("A comparison bundle contains both entire inventories and exact names. Choose a human report to omit paths.", nameof(redactPaths));
        }
        // Copying the lease to a local lets the nested callbacks keep this lease even though
        // ReleaseAsync may clear the field.
        AnalysisIndexedComparison.ReadLease inputs = _inputs
            ?? throw new ObjectDisposedException(nameof(AnalysisCapturedIndexedComparisonBundle));
        // Starts from the caller's devices and includes each captured device key; for captured
        // keys A and B and caller devices C the result is C.Include(A).Include(B).
        AnalysisIoDevices allDevices = _devices.Keys.Aggregate(devices, (current, device) => current.Include(device));
        // Three nested layers: ExportNewAsync creates the destination, WritePreparedPipeAsync
        // supplies the stream, and UseAsync exposes the graph state under the lease.
        return AnalysisInventoryFormat.ExportNewAsync(Io, allDevices, name, createDestination,
            (sink, token) => AnalysisInventoryFormat.WritePreparedPipeAsync(sink, Io, allDevices,
                (stream, stop) => inputs.UseAsync(async state => {
                    await AnalysisComparisonFormat.WriteIndexedAsync(stream, _id!, state.Previous.Graph,
                        state.Current.Graph, inputs.Descriptor(true), inputs.Descriptor(false),
                        _view!, _mapping!, _previousLabel!, _previousRootIds!, _currentRootIds!, Io, allDevices!, stop).ConfigureAwait(false);
                    return true;
                }), token), cancellation);
    }

    protected override async ValueTask ReleaseAsync()
    {
        // Reading and nulling the field before awaiting disposal means a repeated release finds
        // null and skips disposal.
        AnalysisIndexedComparison.ReadLease inputs = _inputs;
        _inputs = null!;
        if (inputs is not null) { await inputs.DisposeAsync().ConfigureAwait(false); }
    }

    /// <summary>Reserves one comparison name; failure and interruption publish nothing.</summary>
    internal async Task<AnalysisComparisonReceipt> SaveNamedNewAsync(
        string name, string destinationDevice, Func<AnalysisPrivateDirectory> createDirectory,
        CancellationToken cancellation = default)
    {
        AnalysisPrivateInventoryStore.ValidateComparisonName(name);
        ArgumentNullException.ThrowIfNull(createDirectory);
        try
        {
            // The destination factory runs only when the export asks for it; false means paths are
            // never redacted here.
            AnalysisExportReceipt receipt = await ExportNewAsync(name, destinationDevice,
                () => NamedDestination.Create(createDirectory(), name, _id, cancellation),
                false, cancellation).ConfigureAwait(false);
            return new AnalysisComparisonReceipt(_id, name, receipt.Bytes);
        }
        catch (AnalysisExportUncertainException error)
        {
            // An uncertain export is rethrown with the comparison name, since it cannot be known
            // whether the name was published.
            throw new AnalysisPublicationUncertainException(name, error);
        }
    }

    /// <summary>
    /// Holds, for one named save, the store, the catalog lock file and the open comparison write;
    /// Dispose closes all three.
    /// </summary>
    private sealed class NamedDestination : AnalysisExportDestination
    {
        private AnalysisPrivateInventoryStore _store;
        private AnalysisPrivateDirectory _directory;
        private Guid _id;
        private CancellationToken _cancellation;
        private AnalysisPrivateFile _held;
        private AnalysisPrivateInventoryStore.DatasetWrite _writing;
        private string _name;

        public NamedDestination(
            AnalysisPrivateInventoryStore store, AnalysisPrivateDirectory directory,
            AnalysisPrivateFile held, AnalysisPrivateInventoryStore.DatasetWrite writing,
            string name, Guid id, CancellationToken cancellation)
        {
            _store = store;
            _directory = directory;
            _held = held;
            _writing = writing;
            _name = name;
            _id = id;
            _cancellation = cancellation;
        }

        /// <summary>
        /// Order matters: the catalog lock is taken before the name list is read, and the write
        /// begins only after both checks pass.
        /// </summary>
        internal static NamedDestination Create(
            AnalysisPrivateDirectory directory, string name, Guid id, CancellationToken cancellation)
        {
            AnalysisPrivateInventoryStore store = new(directory);
            AnalysisPrivateFile held = null;
            AnalysisPrivateInventoryStore.DatasetWrite writing = null;
            try
            {
                held = store.OpenCatalogLock(cancellation);
                ImmutableArray<string> names = store.ComparisonNames(cancellation);
                // Case-insensitive, so "Report" and "report" collide.
                if (names.Any(existing => existing.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new AnalysisExportTargetExistsException(name, new IOException("That saved comparison already exists. Keep it and choose another name."));
                }
                // With 4095 names saved one more is allowed; at 4096 the save is refused.
                if (names.Length >= 4096)
                {
                    throw new IOException("The saved comparison count limit has been reached. Keep existing comparisons and review storage first.");
                }
                writing = AnalysisPrivateInventoryStore.BeginComparisonWrite(
                    store.BorrowDirectory(), name, cancellation);
                return new NamedDestination(store, directory, held, writing, name, id, cancellation);
            }
            catch
            {
                // Closes in reverse order of acquisition; the nested finally blocks run every
                // close even when an earlier one throws, and then the original error is rethrown.
                try { if (writing is not null) { AnalysisIo.CloseOnWorker(writing); } }
                finally { try { if (held is not null) { AnalysisIo.CloseOnWorker(held); } } finally { AnalysisIo.CloseOnWorker(store); } }
                throw;
            }
        }

        internal override Stream Stream => _writing.Stream;
        /// <summary>
        /// Checks the directory, the held lock and the write, in that order.
        /// </summary>
        internal override void Verify() { _directory.Verify(); _held.Verify(); _writing.Verify(); }
        internal override (UInt128 Capacity, UInt128 Available) Space()
        {
            // Verifying first makes a stale handle fail before any space figure is reported.
            Verify();
            return _directory.Space();
        }
        internal override void FlushDurable() => _writing.Prepare();
        internal override void PublishNew(string selectedName)
        {
            // Ordinal comparison: the published name must match, character for character, the one
            // checked under the lock.
            if (!string.Equals(_name, selectedName, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The captured comparison filename changed.");
            }
            _writing.PublishPrepared(_id, _cancellation);
        }
        public override void Dispose()
        {
            // Same reverse order as the failure path in Create: write first, then lock, then
            // store.
            try { AnalysisIo.CloseOnWorker(_writing); }
            finally {
                try { AnalysisIo.CloseOnWorker(_held); }
                finally {
                    AnalysisIo.CloseOnWorker(_store);
                }
            }
        }
    }
}
