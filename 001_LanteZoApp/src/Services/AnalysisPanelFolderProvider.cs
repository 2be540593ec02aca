/*
 * Keeps published Disk Usage results in a locked dictionary under random locations and hands out
 * reference-counted leases; a folder is removed when its last lease is disposed. Publish registers
 * a folder with one owner, held by the returned lease, while navigation and enumeration each take
 * a further lease through Retain. Enumeration re-verifies entries that carry a panel target,
 * records each verified item in a weak table, and stores the verified count that the banner reads.
 * IsCurrentAsync later checks an item against that table by running its proof again. Listings only
 * offer listing, and write requests get a fixed refusal.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using LanteZo.Core.Analysis;
using LanteZo.Core.Resources;

namespace LanteZo.App.Services;

/// <summary>Serves published Disk Usage results as read-only listings.</summary>
internal sealed class AnalysisPanelFolderProvider : ResourceProvider
{
    private readonly object _gate = new();
    /// <summary>
    /// Guarded by _gate; an entry leaves only when its owner count drops to zero in Release.
    /// </summary>
    private readonly Dictionary<Location, PublishedFolder> _folders = new();
    /// <summary>
    /// Maps each verified live item to the listing and proof that produced it; AddOrUpdate replaces
    /// an earlier row for an equal key.
    /// </summary>
    private readonly ConditionalWeakTable<ItemRef, VerifiedRow> _verified = new();
    internal const string WorkingSetRefusal =
        "Open the current folder to add its files to a working set.";
    internal const string BookmarkRefusal =
        "Open a current folder to bookmark it. This read-only analysis listing is temporary.";
    internal const string OfflineRefusal =
        "This analysis entry has no verified live file or folder.";
    internal const string WriteRefusal =
        "Open the current folder to change items from Disk Usage results.";
    /// <inheritdoc />
    public override string Scheme => "analysis-folder";
    /// <inheritdoc />
    public override bool ItemsShareListingParent => false;

    /// <summary>Publishes an analysis panel under an unguessable immutable location.</summary>
    internal PreparedLocation Publish(AnalysisPanelFolder folder)
    {
        // More than 4,096 entries are refused before anything is registered.
        if (folder.Entries.Length > 4096)
        {
            throw new NotSupportedException(
                "Select up to 4,096 observed entries and 2 MiB of displayed paths to open them in the workspace.");
        }
        // The "N" format gives 32 hex digits with no hyphens, so one listing's location reveals
        // nothing about another's.
        var location = new Location(Scheme, Guid.NewGuid().ToString("N"));
        lock (_gate)
        {
            // At most eight folders are published at once; a ninth Publish throws until a lease
            // release removes one.
            if (_folders.Count >= 8)
            {
                throw new InvalidOperationException("Close a Disk Usage results tab before opening another.");
            }
            // The new PublishedFolder starts with one owner, which matches the lease returned
            // below.
            _folders.Add(location, new PublishedFolder(folder));
        }
        return new PreparedLocation(location, new ReadLease(this, location));
    }
    /// <inheritdoc />
    public override Task<PreparedLocation> PrepareNavigationAsync(Location location, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Each navigation takes an extra lease that the caller must dispose; a closed location
        // throws here.
        return Task.FromResult(new PreparedLocation(location, Retain(location, out _)));
    }
    /// <inheritdoc />
    public override string GetDisplayPath(Location location) =>
        Find(location)?.Folder.DisplayPath ?? "Analysis listing closed";
    /// <inheritdoc />
    public override string GetDisplayName(Location location) => "Disk Usage results";
    internal string GetBanner(Location location)
    {
        var published = Find(location);
        if (published is null)
        {
            return "The Disk Usage results are closed.";
        }
        var folder = published.Folder;
        var importedWarning = folder.Taint.HasFlag(AnalysisTaint.Imported)
            ? " Imported observations are unverified."
            : "";
        var privilegedWarning = folder.Taint.HasFlag(AnalysisTaint.Privileged)
            ? " Contains privileged-derived metadata."
            : "";
        // A value of -1 means no enumeration has finished yet.
        var verified = Volatile.Read(in published.Verified);
        // Folders without any panel target skip the checking message, because nothing would ever
        // be verified.
        if (verified < 0 && published.CanVerify)
        {
            return "Checking the recorded files and folders…";
        }
        // Example: 10 entries with 7 verified give 3 unavailable, so the text reads "File commands
        // are available…" plus " 3 recorded locations are offline." Before any enumeration, -1
        // clamps to 0, so every entry counts as unavailable.
        var unavailable = folder.Entries.Length - Math.Max(0, verified);
        var unavailableText = unavailable == folder.Entries.Length
            ? published.CanVerify
                ? "No live entries could be verified. Refresh to check again."
                : "The recorded locations stay offline."
            : "File commands are available for verified entries.";
        if (unavailable > 0 && unavailable < folder.Entries.Length)
        {
            unavailableText += unavailable == 1
                ? " One recorded location is offline."
                : $" {unavailable:N0} recorded locations are offline.";
        }
        return $"{unavailableText}{importedWarning}{privilegedWarning}";
    }

    private PublishedFolder? Find(Location location)
    {
        lock (_gate)
        {
            return _folders.GetValueOrDefault(location);
        }
    }
    /// <summary>
    /// Lists the published entries. An entry that carries a panel target is verified again
    /// against the live file system: a verified one is listed as its current item, which file
    /// commands may act on, and the count of verified entries feeds the banner. Any other entry is
    /// listed as recorded.
    /// </summary>
    public override async Task EnumerateAsync(Location location, IEnumerationSink sink, CancellationToken ct)
    {
        // The lease keeps the folder registered across the awaited verifications, so a concurrent
        // release cannot remove it mid-listing.
        using var lease = Retain(location, out var published);
        var rows = new EntryData[published.Folder.Entries.Length];
        int verified = 0;
        for (int index = 0; index < rows.Length; index++)
        {
            ct.ThrowIfCancellationRequested();
            EntryData entry = published.Folder.Entries[index];
            if (entry.Tag is AnalysisIndexedAcquisition.PanelTarget proof
                && await proof.TryVerifyAsync(ct).ConfigureAwait(false) is { } current)
            {
                // Keyed by the live item, so IsCurrentAsync can find the proof from the item a
                // command hands back.
                _verified.AddOrUpdate(current, new VerifiedRow(location, proof));
                // The recorded name is kept, while kind, size, time and flags come from the live
                // item; Tag becomes the ItemRef read by GetChildLocation and GetItemRef.
                entry = new EntryData(entry.Name, current.Kind, current.Size, current.Modified)
                {
                    Flags = current.Flags,
                    Attributes = current.NativeAttributes,
                    NativeReparseTag = current.NativeReparseTag,
                    Tag = current,
                };
                verified++;
            }
            rows[index] = entry;
        }
        // Written only after the whole loop, so a cancelled enumeration leaves the earlier count
        // in place.
        Volatile.Write(ref published.Verified, verified);
        // Rows reach the sink in one batch, only after every entry has been checked.
        sink.AddBatch(rows);
    }
    /// <inheritdoc />
    public override Location? GetParent(Location location) => null;
    /// <inheritdoc />
    public override Location? GetChildLocation(Location parent, in EntryData entry) =>
        entry.Tag is ItemRef { Kind: EntryKind.FileSystem, FileSystemPath: { } path }
            ? Location.FileSystem(path)
            : null;
    /// <inheritdoc />
    public override ItemRef GetItemRef(Location listing, in EntryData entry) =>
        entry.Tag as ItemRef ?? base.GetItemRef(listing, entry);
    /// <inheritdoc />
    public override LocationCapabilities GetCapabilities(Location location) => LocationCapabilities.List;
    /// <inheritdoc />
    public override string ExplainUnavailable(Location location, LocationCapabilities capability) =>
        WriteRefusal;

    /// <summary>
    /// True only when the item was verified by this same listing and its proof still resolves to an
    /// equal item; an item from another listing, or one whose proof now fails or differs, gives
    /// false.
    /// </summary>
    internal async Task<bool> IsCurrentAsync(
        Location listing, ItemRef item, CancellationToken cancellation)
    {
        if (_verified.TryGetValue(item, out var row)
            && row.Listing == listing
            && await row.Proof.TryVerifyAsync(cancellation).ConfigureAwait(false) is { } current
            && current.Equals(item))
        {
            return true;
        }
        return false;
    }
    private sealed record VerifiedRow(Location Listing, AnalysisIndexedAcquisition.PanelTarget Proof);
    private sealed class PublishedFolder
    {
        internal int Owners;
        /// <summary>
        /// Starts at -1 until the first enumeration publishes a count.
        /// </summary>
        internal int Verified = -1;
        public PublishedFolder(AnalysisPanelFolder folder)
        {
            Folder = folder;
            // Computed once, when the folder is published.
            CanVerify = folder.Entries.Any(row => row.Tag is AnalysisIndexedAcquisition.PanelTarget);
            Owners = 1;
        }
        internal AnalysisPanelFolder Folder { get; }
        internal bool CanVerify { get; }
    }
    private ReadLease Retain(Location location, out PublishedFolder folder)
    {
        lock (_gate)
        {
            // An unknown or already removed location throws instead of creating a lease.
            if (!_folders.TryGetValue(location, out folder!))
            {
                throw new DirectoryNotFoundException("The read-only analysis folder is no longer open.");
            }
            folder.Owners++;
            return new ReadLease(this, location);
        }
    }

    private void Release(Location location)
    {
        lock (_gate)
        {
            // Each lease releases at most once, so the count matches Retain and Publish calls.
            var folder = _folders[location];
            if (--folder.Owners == 0)
            {
                _folders.Remove(location);
            }
        }
    }

    private sealed class ReadLease(AnalysisPanelFolderProvider owner, Location location) : IDisposable
    {
        /// <summary>
        /// Exchange clears the owner, so a second Dispose releases nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref owner, null)?.Release(location);
    }
}
