/*
 * Sets out abstract directory and file contracts for a private analysis store, the fixed grammar
 * of generated metadata and maintenance file names, the stored profile identity, and a scratch
 * file backed by a native handle. The directory and file bases declare a required core and leave
 * optional capabilities throwing NotSupportedException, so a backend overrides only what it
 * supports. AnalysisPrivateNames builds each generated name from lowercase "N" GUIDs and parses a
 * name only when rebuilding it gives the identical string, which lets callers sort any entry into
 * metadata, maintenance state or an ordinary inventory name. AnalysisPrivateProfileState reads or
 * creates private-state.json through the store's metadata calls. The scratch file checks a
 * disposal flag and a supplied verification callback before it reports its length, reads or
 * writes.
 */
namespace LanteZo.Core.Analysis;

/// <summary>
/// The constructor is internal, so only this assembly can derive a directory type. Each virtual
/// capability throws NotSupportedException until a derived type overrides it, and MatchesRoot
/// answers false by default.
/// </summary>
public abstract class AnalysisPrivateDirectory : IDisposable
{
    internal abstract void Verify();
    internal abstract (UInt128 BudgetBytes, UInt128 AvailableBytes) Space();
    internal abstract AnalysisPrivateFile CreateStaging();
    internal abstract AnalysisPrivateFile OpenRead(string name);
    public abstract void Dispose();

    internal AnalysisPrivateDirectory() { }

    public virtual bool MatchesRoot(IAnalysisBackend root) => false;
    internal virtual AnalysisPrivateScratchFile CreateScratch() =>
        throw new NotSupportedException("Private analysis scratch is unavailable.");
    internal virtual AnalysisPrivateFile OpenPermissionJournal(string name) =>
        throw new NotSupportedException("Private permissions history is unavailable.");
    internal virtual AnalysisPrivateFile OpenPermissionJournalMaintenance(string name) =>
        throw new NotSupportedException("Private permissions retention is unavailable.");
    internal virtual AnalysisPrivateFile OpenMaintenance(string name) =>
        throw new NotSupportedException("Guarded private-store maintenance is unavailable.");
    internal virtual AnalysisPrivateFile OpenReplacementFile(string name) =>
        throw new NotSupportedException("Atomic private inventory replacement is unavailable.");
    internal virtual string[] Entries(CancellationToken cancellation) =>
        throw new NotSupportedException("Private catalog enumeration is unavailable.");
}

/// <summary>
/// Its optional members default to throwing NotSupportedException, or to null for MaintenanceName
/// and false for RemovalRequested, so a file type that adds no maintenance support reports no
/// pending name or removal.
/// </summary>
internal abstract class AnalysisPrivateFile : IDisposable
{
    public abstract Stream Stream { get; }
    internal virtual string Identity =>
        throw new NotSupportedException("Private file identity is unavailable.");
    internal virtual string PublishedIdentity =>
        throw new NotSupportedException("The published private file identity is unavailable.");
    internal virtual string? MaintenanceName => null;
    internal virtual bool RemovalRequested => false;
    public abstract void Verify();
    public abstract void Flush();
    public abstract void PublishNew(string name);
    internal virtual void MoveOwnedNew(string name) =>
        throw new NotSupportedException("Guarded private metadata movement is unavailable.");
    internal virtual void RemoveOwned() =>
        throw new NotSupportedException("Guarded private file removal is unavailable.");
    internal virtual void ReplaceOwned(AnalysisPrivateFile destination) =>
        throw new NotSupportedException("Atomic private inventory replacement is unavailable.");
    internal virtual bool TryLockCapacity() =>
        throw new NotSupportedException("Private profile capacity locks are unavailable.");
    public abstract void Dispose();
}

/// <summary>
/// It derives from IOException, so any catch for IOException must handle it first. LoadOrCreate
/// does this to keep it from being read as a lost creation race.
/// </summary>
public sealed class AnalysisPublicationUncertainException(
    string name,
    Exception inner) : IOException(
        "The new inventory name was published, but durability could not be confirmed. " +
        "Keep the existing file and inspect it before retrying.",
        inner)
{
    public string InventoryName { get; } = name;
}

public sealed record AnalysisInventoryReceipt(
    Guid InventoryId,
    string Name,
    long Bytes);

internal static class AnalysisPrivateNames
{
    /// <summary>
    /// This is 8 MiB, 8,388,608 bytes. DirectoryNameBytes reuses the same value.
    /// </summary>
    internal const int MetadataBytes = 8 * 1024 * 1024;
    internal const int DirectoryEntries = 20_036;
    internal const int DirectoryNameBytes = MetadataBytes;
    internal const string Catalog = "catalog.json";
    internal const string PrivateState = "private-state.json";
    internal const string CatalogWriteLock = "write-lock.state";

    /// <summary>
    /// Accepts slots 0 to 31 and pads to two digits, so slot 7 gives "capacity-07.state", which is
    /// 17 characters long.
    /// </summary>
    internal static string CapacityToken(int slot)
    {
        if (slot < 0 || slot >= 32)
            throw new ArgumentOutOfRangeException(nameof(slot));
        return "capacity-" + slot.ToString("D2", System.Globalization.CultureInfo.InvariantCulture) +
            ".state";
    }

    /// <summary>
    /// This is the parsing side of CapacityToken. The first digit is limited to 0 to 3 and the full
    /// value to below 32, so "capacity-31.state" passes and "capacity-32.state" and
    /// "capacity-7.state" fail.
    /// </summary>
    internal static bool IsCapacityToken(string name) =>
        name.Length == 17 &&
        name.StartsWith("capacity-", StringComparison.Ordinal) &&
        name.EndsWith(".state", StringComparison.Ordinal) &&
        name[9] is >= '0' and <= '3' &&
        name[10] is >= '0' and <= '9' &&
        (name[9] - '0') * 10 + name[10] - '0' < 32;

    /// <summary>
    /// The result is "catalog-" (8), 32 hex characters, "-", 32 hex characters and ".json": 78
    /// characters, with the separator at index 40. IsCatalogEntry relies on these offsets.
    /// </summary>
    internal static string CatalogEntry(Guid catalog, Guid inventory)
    {
        if (catalog == Guid.Empty || inventory == Guid.Empty)
            throw new ArgumentException("Generated catalog and inventory IDs are required.");
        return "catalog-" + catalog.ToString("N") + "-" + inventory.ToString("N") + ".json";
    }

    internal static string PendingDeletion(Guid catalog, Guid inventory, Guid operation)
    {
        if (catalog == Guid.Empty || inventory == Guid.Empty || operation == Guid.Empty)
            throw new ArgumentException("Generated maintenance identities are required.");
        return "delete-" + catalog.ToString("N") + "-" + inventory.ToString("N") + "-" +
            operation.ToString("N") + ".json";
    }

    /// <summary>
    /// Layout is "delete-" (7) plus three 32-character GUIDs split by dashes at 39 and 72, then
    /// ".json", for 110 characters. The empty-GUID checks come before the rebuilding call, so
    /// PendingDeletion never throws here. The final equality rejects uppercase hex that
    /// TryParseExact accepts, because ToString("N") writes lowercase. On a false result the out
    /// values may hold partly parsed GUIDs.
    /// </summary>
    internal static bool TryPendingDeletion(
        string name,
        out Guid catalog,
        out Guid inventory,
        out Guid operation)
    {
        catalog = inventory = operation = Guid.Empty;
        return name.Length == 110 &&
            name.StartsWith("delete-", StringComparison.Ordinal) &&
            name[39] == '-' &&
            name[72] == '-' &&
            name.EndsWith(".json", StringComparison.Ordinal) &&
            Guid.TryParseExact(name.AsSpan(7, 32), "N", out catalog) &&
            Guid.TryParseExact(name.AsSpan(40, 32), "N", out inventory) &&
            Guid.TryParseExact(name.AsSpan(73, 32), "N", out operation) &&
            catalog != Guid.Empty && inventory != Guid.Empty && operation != Guid.Empty &&
            name == PendingDeletion(catalog, inventory, operation);
    }

    internal static bool IsPendingDeletion(string name) =>
        TryPendingDeletion(name, out _, out _, out _);

    /// <summary>
    /// Same canonical check as TryPendingDeletion. Only a name that CatalogEntry would produce
    /// passes, so uppercase or braced GUID text is refused.
    /// </summary>
    internal static bool IsCatalogEntry(string name) =>
        name.Length == 78 &&
        name.StartsWith("catalog-", StringComparison.Ordinal) &&
        name[40] == '-' &&
        name.EndsWith(".json", StringComparison.Ordinal) &&
        Guid.TryParseExact(name.AsSpan(8, 32), "N", out var catalog) &&
        catalog != Guid.Empty &&
        Guid.TryParseExact(name.AsSpan(41, 32), "N", out var inventory) &&
        inventory != Guid.Empty &&
        name == CatalogEntry(catalog, inventory);

    internal static string Recipe(Guid id)
    {
        if (id == Guid.Empty)
            throw new ArgumentException("A generated recipe ID is required.", nameof(id));
        return "recipe-" + id.ToString("N") + ".json";
    }

    internal static bool TryRecipe(string name, out Guid id)
    {
        id = Guid.Empty;
        // 7 + 32 + 5 = 44 characters. The equality with Recipe(id) enforces lowercase hex.
        return name.Length == 44 &&
            name.StartsWith("recipe-", StringComparison.Ordinal) &&
            name.EndsWith(".json", StringComparison.Ordinal) &&
            Guid.TryParseExact(name.AsSpan(7, 32), "N", out id) &&
            id != Guid.Empty &&
            name == Recipe(id);
    }

    /// <summary>
    /// Answers true for ordinary inventory names, catalog entries and pending deletions or
    /// replacements. It answers false for catalog.json, private-state.json, write-lock.state,
    /// capacity tokens and recipes.
    /// </summary>
    internal static bool NeedsReadLease(string name) =>
        !IsMetadata(name) ||
        IsCatalogEntry(name) ||
        IsPendingDeletion(name) ||
        IsPendingReplacement(name);

    /// <summary>
    /// Generated catalog, deletion, replacement and payload names pass without further checks. Any
    /// other name goes to the store's comparison-name validator when it ends in ".fcdsc", and to
    /// its ordinary name validator otherwise.
    /// </summary>
    internal static void Maintenance(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (IsCatalogEntry(name) || IsPendingDeletion(name) || IsPendingReplacement(name) ||
            IsReplacementPayload(name)) return;
        if (name.EndsWith(".fcdsc", StringComparison.Ordinal))
            AnalysisPrivateInventoryStore.ValidateComparisonName(name);
        else
            AnalysisPrivateInventoryStore.ValidateName(name);
    }

    internal static void MaintenanceMove(string source, string destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        // && binds tighter than ||, so each pair is one test. A catalog entry may move to or from
        // a pending-replacement name only when that name carries the same catalog and previous
        // inventory IDs.
        if (TryPendingReplacement(destination, out var catalog, out var previous, out _, out _) &&
            source == CatalogEntry(catalog, previous) ||
            TryPendingReplacement(source, out catalog, out previous, out _, out _) &&
            destination == CatalogEntry(catalog, previous)) return;
        // The second allowed move is the deletion pairing. The catalog and inventory IDs in the
        // pending-deletion name must rebuild the other argument exactly. Any operation ID is
        // accepted.
        if (TryPendingDeletion(destination, out catalog, out var inventory, out _) &&
            source == CatalogEntry(catalog, inventory) ||
            TryPendingDeletion(source, out catalog, out inventory, out _) &&
            destination == CatalogEntry(catalog, inventory)) return;
        throw new ArgumentException("Only one generated catalog entry can move to or from its pending-deletion name.");
    }

    /// <summary>
    /// Replacement payload names are not metadata here. Entry and Maintenance accept them
    /// separately.
    /// </summary>
    internal static bool IsMetadata(string name) =>
        name is Catalog or PrivateState or CatalogWriteLock ||
        IsCapacityToken(name) || IsCatalogEntry(name) || IsPendingDeletion(name) ||
        IsPendingReplacement(name) || TryRecipe(name, out _);

    internal static void Metadata(string name)
    {
        if (name is null || !IsMetadata(name)) throw new ArgumentException(
            "A reserved generated analysis metadata name is required.", nameof(name));
    }

    /// <summary>
    /// Any name that is neither a payload nor metadata must pass the store's comparison-name or
    /// ordinary name validation, which is chosen by the ".fcdsc" suffix as in Maintenance.
    /// </summary>
    internal static void Entry(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (IsReplacementPayload(name)) return;
        if (IsMetadata(name)) return;
        if (name.EndsWith(".fcdsc", StringComparison.Ordinal))
            AnalysisPrivateInventoryStore.ValidateComparisonName(name);
        else AnalysisPrivateInventoryStore.ValidateName(name);
    }

    internal static string PendingReplacement(
        Guid catalog,
        Guid previous,
        Guid incoming,
        Guid operation)
    {
        // Incoming must differ from previous, so a replacement name always records two distinct
        // inventories.
        if (catalog == Guid.Empty || previous == Guid.Empty || incoming == Guid.Empty ||
            incoming == previous || operation == Guid.Empty)
            throw new ArgumentException("Distinct generated replacement identities are required.");
        return "replace-" + catalog.ToString("N") + "-" + previous.ToString("N") + "-" +
            incoming.ToString("N") + "-" + operation.ToString("N") + ".json";
    }

    internal static bool TryPendingReplacement(
        string name,
        out Guid catalog,
        out Guid previous,
        out Guid incoming,
        out Guid operation)
    {
        catalog = previous = incoming = operation = Guid.Empty;
        // 8 + 4 × 32 + 3 + 5 = 144 characters, with dashes at 40, 73 and 106. As with the other
        // parsers, the final equality accepts only lowercase canonical text.
        return name.Length == 144 && name.StartsWith("replace-", StringComparison.Ordinal) &&
            name[40] == '-' && name[73] == '-' && name[106] == '-' &&
            name.EndsWith(".json", StringComparison.Ordinal) &&
            Guid.TryParseExact(name.AsSpan(8, 32), "N", out catalog) &&
            Guid.TryParseExact(name.AsSpan(41, 32), "N", out previous) &&
            Guid.TryParseExact(name.AsSpan(74, 32), "N", out incoming) &&
            Guid.TryParseExact(name.AsSpan(107, 32), "N", out operation) &&
            catalog != Guid.Empty && previous != Guid.Empty && incoming != Guid.Empty &&
            incoming != previous && operation != Guid.Empty &&
            name == PendingReplacement(catalog, previous, incoming, operation);
    }

    internal static bool IsPendingReplacement(string name) =>
        TryPendingReplacement(name, out _, out _, out _, out _);

    internal static string ReplacementIncoming(Guid incoming, Guid operation) =>
        ReplacementPayload("incoming-", incoming, operation);
    internal static string ReplacementPrevious(Guid previous, Guid operation) =>
        ReplacementPayload("previous-", previous, operation);

    /// <summary>
    /// "incoming-" and "previous-" are both 9 characters long, so both payload kinds share one
    /// layout: 9 + 32 + 1 + 32 + 8 = 82 characters.
    /// </summary>
    private static string ReplacementPayload(string prefix, Guid inventory, Guid operation)
    {
        if (inventory == Guid.Empty || operation == Guid.Empty)
            throw new ArgumentException("Generated inventory and operation identities are required.");
        return prefix + inventory.ToString("N") + "-" + operation.ToString("N") + ".payload";
    }

    internal static bool IsReplacementPayload(string name)
    {
        if (name.Length != 9 + 32 + 1 + 32 + ".payload".Length ||
            !(name.StartsWith("incoming-", StringComparison.Ordinal) ||
                name.StartsWith("previous-", StringComparison.Ordinal)) ||
            name[41] != '-' || !name.EndsWith(".payload", StringComparison.Ordinal)) return false;
        // Passing name[..9] as the prefix rebuilds the name with whichever prefix it had. The
        // equality then rejects uppercase hex.
        return Guid.TryParseExact(name.AsSpan(9, 32), "N", out var inventory) &&
            inventory != Guid.Empty &&
            Guid.TryParseExact(name.AsSpan(42, 32), "N", out var operation) &&
            operation != Guid.Empty &&
            name == ReplacementPayload(name[..9], inventory, operation);
    }

    internal static void ReplacementData(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (!IsReplacementPayload(name)) AnalysisPrivateInventoryStore.ValidateName(name);
    }

    /// <summary>
    /// The source must be a generated payload name. The destination must be an ordinary inventory
    /// name, never a metadata or payload name.
    /// </summary>
    internal static void ReplacementTarget(string source, string destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        if (!IsReplacementPayload(source)) throw new ArgumentException(
            "The incoming object must have a generated private replacement name.");
        AnalysisPrivateInventoryStore.ValidateName(destination);
    }
}

public sealed class AnalysisPrivateProfileState(AnalysisPrivateInventoryStore store)
{
    private readonly AnalysisPrivateInventoryStore _store = store;
    private const int MaximumBytes = 512;

    internal Guid ReadExisting(CancellationToken cancellation = default) => Read(cancellation);

    /// <summary>
    /// A missing file leads to creating a new random profile. If the create-new write fails with a
    /// plain IOException, the method reads again, so a racing writer's profile wins. If the file is
    /// still missing, the original write error is rethrown with its stack trace. The trailing throw
    /// only completes the catch block for the language's flow rules and is never reached. A
    /// publication-uncertain or close-unconfirmed failure propagates without that re-read.
    /// </summary>
    public Guid LoadOrCreate(CancellationToken cancellation = default)
    {
        try { return Read(cancellation); }
        catch (FileNotFoundException) { }
        cancellation.ThrowIfCancellationRequested();
        var profile = Guid.NewGuid();
        using var mutable = new MemoryStream(128);
        using (var writer = new System.Text.Json.Utf8JsonWriter(mutable))
        {
            writer.WriteStartObject();
            writer.WriteString("schema", "1");
            writer.WriteString("kind", "analysis-private-state");
            writer.WriteString("profile", profile.ToString("D"));
            writer.WriteEndObject();
        }
        var bytes = mutable.ToArray();
        try
        {
            _store.WriteMetadataNew(AnalysisPrivateNames.PrivateState, bytes, cancellation);
            return profile;
        }
        catch (AnalysisPublicationUncertainException) { throw; }
        catch (IOException exception) when (!AnalysisCloseUnconfirmedException.IsPresent(exception))
        {
            try { return Read(cancellation); }
            catch (FileNotFoundException)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
                throw;
            }
        }
    }

    private Guid Read(CancellationToken cancellation)
    {
        // Reads at most 512 bytes. A FileNotFoundException from this call is outside the try, so
        // it reaches LoadOrCreate unchanged.
        var bytes = _store.ReadMetadata(
            AnalysisPrivateNames.PrivateState, cancellation, MaximumBytes);
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(
                bytes, new System.Text.Json.JsonDocumentOptions { MaxDepth = 2 });
            var root = document.RootElement;
            var names = new HashSet<string>(StringComparer.Ordinal);
            // Any stops at the first unexpected or repeated property name, because names.Add
            // returns false for a duplicate. The Count test then requires all three names.
            // GetString throws InvalidOperationException for a non-string value, which the catch
            // below turns into Invalid().
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object ||
                root.EnumerateObject().Any(p =>
                    p.Name is not ("schema" or "kind" or "profile") || !names.Add(p.Name)) ||
                names.Count != 3 || root.GetProperty("schema").GetString() != "1" ||
                root.GetProperty("kind").GetString() != "analysis-private-state") throw Invalid();
            var text = root.GetProperty("profile").GetString()!;
            // The text must be the lowercase hyphenated form, so "{…}" or uppercase GUIDs are
            // rejected even though they parse. A null value fails TryParseExact.
            if (!Guid.TryParseExact(text, "D", out var profile) || profile == Guid.Empty || text != profile.ToString("D"))
                throw Invalid();
            cancellation.ThrowIfCancellationRequested();
            return profile;
        }
        catch (Exception exception) when (
            exception is System.Text.Json.JsonException or InvalidOperationException or
            KeyNotFoundException)
        {
            throw Invalid();
        }
    }

    private static InvalidDataException Invalid() =>
        new InvalidDataException(
            "The private analysis profile identity has an unsupported or invalid format. " +
            "Existing state was preserved.");
}

internal abstract class AnalysisPrivateScratchFile : IDisposable
{
    public abstract long Length { get; }
    public abstract void Verify();
    public abstract int ReadAt(Span<byte> buffer, long offset);
    public abstract void WriteAt(ReadOnlySpan<byte> buffer, long offset);
    public abstract void Dispose();
    protected static void CheckExtent(long offset, int count)
    {
        // Each access must stay within the first 4 GiB. Writing the check as count > limit -
        // offset avoids overflow. For example, offset 4 GiB - 10 with count 16 is rejected.
        if (offset < 0 || offset > 4L * 1024 * 1024 * 1024 || count > 4L * 1024 * 1024 * 1024 - offset)
            throw new ArgumentOutOfRangeException(nameof(offset));
    }
}

/// <summary>
/// Concurrent Dispose calls run close exactly once, because _disposed changes from 0 to 1 through
/// Interlocked.Exchange. Later Verify, Length, ReadAt and WriteAt calls throw
/// ObjectDisposedException.
/// </summary>
internal sealed class AnalysisHandleScratchFile(
    AnalysisNativeHandle handle,
    Action verify,
    Action close) : AnalysisPrivateScratchFile
{
    private readonly AnalysisNativeHandle _handle = handle;
    private readonly Action _verify = verify;
    private readonly Action _close = close;
    private int _disposed;
    public override void Verify()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        _verify();
    }
    public override long Length
    {
        get
        {
            // The handle is borrowed only for the duration of this call.
            Verify(); using var pin = _handle.BorrowFile();
            return RandomAccess.GetLength(pin.View);
        }
    }
    private void Extent(long offset, int count)
    {
        // The range is checked before disposal.
        CheckExtent(offset, count);
        Verify();
    }
    /// <summary>
    /// RandomAccess.Read may return fewer bytes than the buffer holds, and returns 0 at or past the
    /// end of the file, so callers must use the returned count.
    /// </summary>
    public override int ReadAt(Span<byte> buffer, long offset)
    {
        Extent(offset, buffer.Length); using var pin = _handle.BorrowFile();
        return RandomAccess.Read(pin.View, buffer, offset);
    }
    public override void WriteAt(ReadOnlySpan<byte> buffer, long offset)
    {
        Extent(offset, buffer.Length); using var pin = _handle.BorrowFile();
        RandomAccess.Write(pin.View, buffer, offset);
    }
    /// <summary>
    /// Gives a range's disk space back where the filesystem can (a punched hole on Linux reads as
    /// zeros); the length stays. Where it cannot, the range keeps its bytes.
    /// </summary>
    internal void Punch(long offset, int count)
    {
        // On other platforms the method returns before the range check, so arguments outside the
        // range are not rejected there.
        if (!OperatingSystem.IsLinux()) return;
        CheckExtent(offset, count); using var pin = _handle.BorrowFile();
        // 3 is FALLOC_FL_PUNCH_HOLE | FALLOC_FL_KEEP_SIZE.
        _ = AnalysisScratchPool.Fallocate(pin.View, 3, offset, count);
    }
    public override void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0) _close();
    }
}
