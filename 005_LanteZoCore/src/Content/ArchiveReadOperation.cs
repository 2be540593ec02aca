using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Content;

/// <summary>
/// Describes one cancellable operation in which several archive-backed reads should share cabinet reconstruction state.
/// </summary>
internal sealed class ArchiveReadOperation {
    /// <summary>A CAB folder is addressed by its folder index beside the exact identity of its cabinet, because index zero can name unrelated cabinets in one operation.</summary>
    private readonly record struct FolderKey(object Revision, int Folder);
    /// <summary>
    /// Bytes the operation may replay beyond those it decoded for the first time.
    /// </summary>
    internal const long CabReplaySlackBytes = 64L << 20;
    /// <summary>
    /// Default and largest number of folder identities one operation may hold resident. Past it the operation stops rather than grow without bound, the way it stops on its bytes budget.
    /// </summary>
    internal const int MaxCabFolderKeys = 1024 * 1024;

    /// <summary>
    /// Guards the folder map and both accounts, which change together.
    /// </summary>
    private readonly object gate = new();
    private readonly int ceiling;
    private Dictionary<FolderKey, HighWater>? folders;
    private Account decoded;
    private Account physical;
    /// <summary>
    /// Volatile so that Ended can be read without taking the gate.
    /// </summary>
    private volatile bool ended;

    public ArchiveReadOperation(CancellationToken cancellationToken, int maxCabFolderKeys = MaxCabFolderKeys) {
        // Values above MaxCabFolderKeys are capped where used; zero or less refuses every new
        // folder.
        ceiling = maxCabFolderKeys;
        CancellationToken = cancellationToken;
        ScopeKey = Guid.NewGuid().ToString("N");
    }

    /// <summary>Stops an unbounded archive read when a caller cancels its Task.</summary>
    public CancellationToken CancellationToken { get; }

    /// <summary>Identifies the scope that owns this operation's resource cleanup.</summary>
    internal string ScopeKey { get; }
    /// <summary>Whether archive state owned by this operation should outlive one poll.</summary>
    internal bool Lasting { get; init; }

    internal void End() => ended = true;
    internal bool Ended => ended;

    /// <summary>Charges one encoded replay to the folder's largest prior logical high-water mark, then to the whole-operation byte budget.</summary>
    internal void ChargeCabRecord(object revision, int folder, long decodedOffset, int decodedBytes, long physicalOffset, int physicalBytes) {
        lock (gate) {
            folders ??= [];
            FolderKey key = new(revision, folder);
            // An unseen folder reads as high water zero, so its whole first read counts as
            // first-time bytes.
            bool known = folders.TryGetValue(key, out HighWater previous);
            // Only a new folder is refused at the ceiling; known folders keep charging.
            if (!known && folders.Count >= Math.Min(ceiling, MaxCabFolderKeys)) { throw new IOException("LanteZo stopped because these files require too many repeated reads of cabinet data. Try reading a smaller selection."); }
            try {
                // Both accounts and the high-water mark are computed before any is stored, so a
                // throw leaves the ledger unchanged.
                Account nextDecoded = decoded.Add(previous.Decoded, decodedOffset, decodedBytes);
                Account nextPhysical = physical.Add(previous.Physical, physicalOffset, physicalBytes);
                // An end offset past long.MaxValue overflows here and stops with the same message.
                folders[key] = checked(new HighWater(Math.Max(previous.Decoded, decodedOffset + decodedBytes), Math.Max(previous.Physical, physicalOffset + physicalBytes)));
                decoded = nextDecoded;
                physical = nextPhysical;
            } catch (OverflowException error) { throw new IOException("LanteZo stopped because these files require too many repeated reads of cabinet data. Try reading a smaller selection.", error); }
        }
    }

    public static IContentSource OpenContent(ResourceProvider provider, ItemRef item, ArchiveReadOperation? operation, ContentOutputKind? output, out OutputEfsObservation? provenance) {
        // Archive-aware providers receive the operation, then output-kind providers are tried, and
        // otherwise a plain open reports no provenance.
        if (provider is IArchiveOperationContent archive) { return archive.OpenForOperation(item, operation, output, out provenance); }
        if (output is { } kind && provider is IUnprotectedContentOutput exceptional) { return exceptional.OpenUnprotectedOutput(item, kind, out provenance); }
        provenance = null;
        return provider.OpenContent(item);
    }

    /// <summary>Monotonic maximum of the two encoded-offset coordinates a retained folder has already paid.</summary>
    private readonly record struct HighWater(long Decoded, long Physical);

    /// <summary>Cumulative cabinet replay accepted by this operation.</summary>
    private readonly record struct Account(long First, long Repeated) {
        /// <summary>Charges non-negative encoded cost before mutating the operation ledger.</summary>
        internal Account Add(long highWater, long start, int bytes) {
            // Bytes below the folder's high water were already paid. High water 100, start 60 and
            // 50 bytes give 10 first and 40 repeated.
            long beyond = Math.Clamp(highWater - start, 0, bytes);
            long first = checked(First + bytes - beyond), repeated = checked(Repeated + beyond);
            // Repeated bytes may exceed first-time bytes by at most 64 MiB (67,108,864).
            if (repeated > checked(CabReplaySlackBytes + first)) { throw new IOException("LanteZo stopped because these files require too many repeated reads of cabinet data. Try reading a smaller selection."); }
            return new(first, repeated);
        }
    }
}
