/*
 * Maintains a catalog of named analysis inventories as small JSON metadata files in a private
 * store: a header that carries the catalog GUID, one record per entry, and pending-deletion and
 * pending-replacement records. Read lists the store and decodes every record strictly. It checks
 * each record against the header, the size limits and the identities, then returns a snapshot that
 * holds a slot in a process-wide memory budget until it is disposed. Saving goes through
 * NamedWrite. BeginNamedWrite or BeginPublishedWriteUnderLock checks the view, the capacity and
 * the byte budget against a snapshot taken while the catalog lock is held, and creates the header
 * if it is missing. Complete then writes the entry once the inventory has been published.
 * ViewForInventory rewrites a view's root references into the positional "1".."n" ids that are
 * stored on disk.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace LanteZo.Core.Analysis;

/// <summary>Catalog of saved analysis inventories and their views.</summary>
public sealed partial class AnalysisSavedCatalog
{
    /// <summary>
    /// Backing store used to list names, read and write metadata files, and save or load
    /// inventories; NamedWrite reaches it through its outer catalog.
    /// </summary>
    private readonly AnalysisPrivateInventoryStore store;
    /// <summary>
    /// Caps the entry and deletion records loaded by Read and the visible entries including
    /// unresolved replacements; ViewForInventory also uses it as the maximum raw scope length in
    /// characters.
    /// </summary>
    public const int EntryLimit = 4096;
    /// <summary>
    /// Per-file limit of 131,072 bytes for entry and replacement records, also applied to every
    /// JSON object this class encodes, header included.
    /// </summary>
    internal const int EntryBytes = 131_072;
    /// <summary>
    /// 2 MiB budget summed over entry, deletion and replacement records in one Read; the header's
    /// bytes are not added.
    /// </summary>
    private const int TotalBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Amount each live snapshot charges to the shared counter.
    /// </summary>
    private const long Reservation = 32L * 1024 * 1024;
    /// <summary>
    /// Process-wide counter shared by every catalog instance, changed only through Interlocked
    /// calls.
    /// </summary>
    private static long s_reserved;

    public AnalysisSavedCatalog(AnalysisPrivateInventoryStore store)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// Claims one Reservation with a compare-and-swap loop that retries if another thread changed
    /// the counter between read and swap. It rejects only when the counter is already above one
    /// Reservation, so two leases can coexist: 0 becomes 32 MiB, 32 MiB becomes 64 MiB, and a third
    /// attempt at 64 MiB throws. That second slot lets CreateHeader call Read while BeginNamedWrite
    /// still holds its own snapshot.
    /// </summary>
    private static IDisposable Reserve()
    {
        long current;
        do
        {
            current = Volatile.Read(ref s_reserved);
            if (current > Reservation) throw new InvalidOperationException("The shared private catalog memory budget is in use. Close another catalog and try again.");
        } while (Interlocked.CompareExchange(ref s_reserved, current + Reservation, current) != current);
        return new MemoryLease();
    }

    /// <summary>
    /// Gives one Reservation back to the shared counter when disposed.
    /// </summary>
    private sealed class MemoryLease : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // The exchange lets the release happen at most once, even when Dispose is repeated or
            // runs concurrently.
            if (Interlocked.Exchange(ref _released, 1) == 0)
                Interlocked.Add(ref s_reserved, -Reservation);
        }
    }

    /// <summary>
    /// Builds a snapshot and throws InvalidDataException on the first inconsistency; nothing is
    /// repaired. The lease taken here belongs to the returned snapshot.
    /// </summary>
    public AnalysisCatalogSnapshot Read(CancellationToken cancellation = default)
    {
        IDisposable? reservation = Reserve();
        try
        {
            string[] names = store.Entries(cancellation);
            var present = names.ToHashSet(StringComparer.Ordinal);
            // A name that appears twice under ordinal comparison means the listing was not stable,
            // so the read is abandoned.
            if (present.Count != names.Length) throw Invalid("The private catalog changed during enumeration. Try again.");
            Guid? catalog = null;
            var entries = ImmutableArray.CreateBuilder<AnalysisSavedEntry>();
            var deletions = ImmutableArray.CreateBuilder<AnalysisPendingDeletion>();
            int total = 0;
            // The header read is capped at 512 bytes. Without a header, catalog stays null and any
            // entry, deletion or replacement record found later throws.
            if (present.Contains("catalog.json"))
            {
                var room = store.ReadMetadata("catalog.json", cancellation, 512);
                using var document = Document(room, 512);
                var root = document.RootElement;
                Fields(root, "schema", "kind", "catalog");
                Schema(root, "catalog");
                catalog = Id(root.GetProperty("catalog"));
            }
            var identities = new HashSet<Guid>();
            var indexed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Replacement records are decoded before entries so that an entry whose inventory file
            // is missing can still be accepted when a replacement covers it; their bytes go into
            // the same total.
            var replacements = ReadReplacements(names, present, catalog, ref total, cancellation);
            foreach (string name in names)
            {
                cancellation.ThrowIfCancellationRequested();
                // Pending-deletion names encode catalog, inventory and generation ids. Names that
                // are neither deletions nor catalog entry names are skipped here.
                bool pending = AnalysisPrivateNames.TryPendingDeletion(name, out Guid deletionCatalog, out Guid deletionInventory, out Guid generation);
                if (!pending && !AnalysisPrivateNames.IsCatalogEntry(name)) continue;
                // For an ordinary entry, characters 8 through 39 of its name must equal the header
                // GUID in 32-digit "N" form; a deletion compares its parsed catalog id instead.
                if (catalog is null || (pending ? deletionCatalog != catalog : name.AsSpan(8, 32).ToString() != catalog.Value.ToString("N")))
                    throw Invalid("A catalog entry has no matching supported catalog header.");
                // Checked before reading, so at most EntryLimit entry and deletion records are
                // ever loaded.
                if (entries.Count + deletions.Count >= EntryLimit) throw Invalid("The saved analysis catalog entry limit was reached.");
                byte[] data = store.ReadMetadata(name, cancellation, EntryBytes);
                // checked makes an overflow throw rather than wrap; the total already includes the
                // replacement bytes.
                total = checked(total + data.Length);
                if (total > TotalBytes) throw Invalid("The saved analysis catalog exceeds its metadata budget.");
                var entry = DecodeEntry(data, catalog.Value);
                // The file name must be the one derived from catalog and inventory ids, or carry
                // that inventory id for a deletion. Inventory ids must be unique, and names must
                // be unique ignoring case.
                if ((pending ? deletionInventory != entry.InventoryId : name != AnalysisPrivateNames.CatalogEntry(catalog.Value, entry.InventoryId))
                    || !identities.Add(entry.InventoryId) || !indexed.Add(entry.Name))
                    throw Invalid("The saved analysis catalog has conflicting generated identities or names.");
                if (pending)
                    deletions.Add(new AnalysisPendingDeletion(generation, entry, present.Contains(entry.Name)));
                else
                {
                    // A missing inventory file is tolerated only when a pending replacement brings
                    // in this entry's id under the same name.
                    if (!present.Contains(entry.Name) && !replacements.Any(p => p.IncomingId == entry.InventoryId && p.Previous.Name == entry.Name))
                        throw Invalid("A cataloged inventory is missing. Open remaining files by filename; no catalog repair was performed.");
                    entries.Add(entry);
                }
            }
            // Adds replacement ids and names to the same sets, and links each replacement to its
            // incoming entry if that entry has already been written.
            CompleteReplacements(replacements, entries, deletions, identities, indexed);
            var unindexed = ImmutableArray.CreateBuilder<string>();
            // Second pass: each ".fcdsa" file that no entry, deletion or unresolved replacement
            // names, and that passes ValidateName, is reported as unindexed; names that fail
            // validation are skipped silently.
            foreach (string name in names)
            {
                cancellation.ThrowIfCancellationRequested();
                if (name.EndsWith(".fcdsa", StringComparison.Ordinal) && !indexed.Contains(name))
                {
                    try { AnalysisPrivateInventoryStore.ValidateName(name); }
                    catch (ArgumentException) { continue; }
                    unindexed.Add(name);
                }
            }
            // The profile state is read only when deletions or replacements are pending; any
            // exception it raises aborts Read.
            if (deletions.Count != 0 || replacements.Count != 0)
                new AnalysisPrivateProfileState(store).ReadExisting(cancellation);
            // Entries are listed newest first, with ties broken by ordinal name; the other lists
            // are sorted by name. The lease is passed into the snapshot.
            var snapshot = new AnalysisCatalogSnapshot(catalog, entries.ToImmutableArray()
                    .OrderByDescending(entry => entry.SavedUtc).ThenBy(entry => entry.Name, StringComparer.Ordinal).ToImmutableArray(),
                unindexed.ToImmutableArray().OrderBy(name => name, StringComparer.Ordinal).ToImmutableArray(), total, reservation,
                deletions.ToImmutableArray().OrderBy(p => p.Entry.Name, StringComparer.Ordinal).ToImmutableArray(),
                replacements.ToImmutableArray().OrderBy(p => p.Previous.Name, StringComparer.Ordinal).ToImmutableArray());
            // Clearing the local transfers ownership of the lease to the snapshot, so the finally
            // block releases it only if something threw before this point.
            reservation = null;
            return snapshot;
        }
        finally
        {
            reservation?.Dispose();
        }
    }

    /// <summary>
    /// Plans the entry under the catalog lock, publishes the inventory, then writes the entry;
    /// disposing the write releases the lock.
    /// </summary>
    public AnalysisInventoryReceipt SaveNew(string name, AnalysisSnapshot snapshot, Guid inventoryId,
        AnalysisSavedView view, CancellationToken cancellation = default)
    {
        AnalysisInventoryReceipt? receipt = null;
        try
        {
            using var write = BeginNamedWrite(name, inventoryId, snapshot.Coverage, snapshot.Taint, view, cancellation);
            receipt = this.store.SaveNew(name, snapshot, inventoryId, cancellation);
            write.Complete(receipt, cancellation);
            return receipt;
        }
        catch (Exception error) when (receipt is not null && error is not AnalysisCatalogUpdateException
            && error is not AnalysisPublicationUncertainException)
        {
            throw new AnalysisPublicationUncertainException(name, error);
        }
    }

    /// <summary>
    /// Publishes catalog.json with a fresh GUID through a create-new write and returns the id that
    /// ends up in effect.
    /// </summary>
    private Guid CreateHeader(CancellationToken cancellation)
    {
        var identity = Guid.NewGuid();
        var data = Encode(w => { w.WriteString("schema", "1"); w.WriteString("kind", "catalog"); w.WriteString("catalog", identity.ToString("D")); });
        try { this.store.WriteMetadataNew("catalog.json", data, cancellation); return identity; }
        catch (AnalysisPublicationUncertainException error)
        {
            throw new IOException("Private catalog initialization durability is uncertain. No new inventory was saved; keep the existing catalog header.", error);
        }
        catch (IOException error) when (!AnalysisCloseUnconfirmedException.IsPresent(error))
        {
            // This nested Read uses the second budget slot while the caller's snapshot is still
            // open.
            using var current = Read(cancellation);
            if (current.CatalogId is { } advanced) return advanced;
            // Capture().Throw() rethrows the original error with its stack trace; the throw after
            // it only satisfies the compiler's return analysis.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            throw Invalid("The private catalog header could not be published.");
        }
    }

    /// <summary>
    /// Re-reads and checks only the header, with the same rules as Read and without taking a budget
    /// slot. Callers compare the result with the identity they planned against.
    /// </summary>
    internal Guid ReadIdentity(CancellationToken cancellation)
    {
        var room = store.ReadMetadata("catalog.json", cancellation, 512);
        using var document = Document(room, 512);
        var root = document.RootElement;
        Fields(root, "schema", "kind", "catalog");
        Schema(root, "catalog");
        return Id(root.GetProperty("catalog"));
    }

    /// <summary>
    /// Accepts the loaded inventory only if its own id matches the entry; otherwise it disposes the
    /// inventory before throwing.
    /// </summary>
    public AnalysisInventory Load(AnalysisSavedEntry entry, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var inventory = this.store.Load(entry.Name, cancellation);
        if (inventory.InventoryId == entry.InventoryId) return inventory;
        inventory.Dispose();
        throw Invalid("The saved inventory identity does not match its catalog entry. No source was connected.");
    }

    /// <summary>
    /// Accepts one view shape only. Rule versions must be 1 and the chart must be one of three
    /// names. Enum values must be defined, and Growth is not allowed as the color. Query and scope
    /// must be non-null, with UTF-8 limits of 8,192 bytes for query and 256 for scope and root, and
    /// all text must be well-formed.
    /// </summary>
    public static void ValidateView(AnalysisSavedView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        if (!Enum.IsDefined(view.Grouping) || view.GroupRuleVersion != 1 || view.Chart is not ("Treemap" or "Sunburst" or "Table") ||
            !Enum.IsDefined(view.ColorDimension) || view.ColorDimension == AnalysisColorDimension.Growth || view.ColorRuleVersion != 1 || !Enum.IsDefined(view.Metric) || !Enum.IsDefined(view.Sort) ||
            view.Query is null || view.Scope is null || (view.Root is not null && Encoding.UTF8.GetByteCount(view.Root) > 256) ||
            Encoding.UTF8.GetByteCount(view.Query) > 8_192 || Encoding.UTF8.GetByteCount(view.Scope) > 256 ||
            !AnalysisPrivateInventoryStore.WellFormedText(view.Query) || !AnalysisPrivateInventoryStore.WellFormedText(view.Scope) ||
            view.Root is not null && !AnalysisPrivateInventoryStore.WellFormedText(view.Root)) throw Invalid("Unsupported saved analysis view state.");
        // A panel filter is passed to AnalysisPanelFilter.Restore, and the result is discarded.
        if (view.PanelFilter is not null) AnalysisPanelFilter.Restore(view.PanelFilter);
        // For a grouping without namespace projection, the scope stripped of its Other wrappers
        // must be the literal "scope" or a group scope key.
        if (!AnalysisGroupingRules.UsesNamespaceProjection(view.Grouping)) { string retained = SplitAggregationScope(view.Scope).Key; if (retained != "scope" && !IsGroupScope(retained)) throw Invalid("Unsupported saved grouping scope."); }
    }

    /// <summary>
    /// The schema version comes from the view: a panel filter gives "6"; otherwise root display ids
    /// give "5", and none gives "4". DecodeEntry demands exactly the fields each version implies.
    /// Numbers, times and enums are all written as canonical strings.
    /// </summary>
    private static byte[] EncodeEntry(Guid catalog, AnalysisSavedEntry e) => Encode(w =>
    {
        w.WriteString("schema", e.View.PanelFilter is not null ? "6" : e.View.RootDisplayIds is null ? "4" : "5");
        w.WriteString("kind", "named");
        w.WriteString("catalog", catalog.ToString("D"));
        w.WriteString("inventory", e.InventoryId.ToString("D"));
        w.WriteString("name", e.Name);
        w.WriteString("bytes", e.Bytes.ToString(CultureInfo.InvariantCulture));
        // Written in UTC as round-trip "O" text, which is the form DecodeEntry's exact-text check
        // accepts.
        w.WriteString("saved", e.SavedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        w.WriteString("coverage", e.Coverage.ToString());
        w.WriteString("taint", ((int)e.Taint).ToString(CultureInfo.InvariantCulture));
        w.WriteStartObject("view");
        w.WriteString("metric", e.View.Metric.ToString());
        w.WriteString("chart", e.View.Chart);
        w.WriteString("query", e.View.Query);
        // A null root is written as JSON null, which DecodeEntry maps back to null.
        w.WriteString("root", e.View.Root);
        w.WriteString("scope", e.View.Scope);
        w.WriteBoolean("caseSensitive", e.View.CaseSensitive);
        w.WriteBoolean("showUnknown", e.View.ShowUnknown);
        w.WriteString("sort", e.View.Sort.ToString());
        w.WriteBoolean("sortDescending", e.View.SortDescending);
        w.WriteString("color", e.View.ColorDimension.ToString());
        w.WriteString("colorRule", e.View.ColorRuleVersion.ToString(CultureInfo.InvariantCulture));
        w.WriteString("grouping", e.View.Grouping.ToString());
        w.WriteString("groupRule", e.View.GroupRuleVersion.ToString(CultureInfo.InvariantCulture));
        if (e.View.RootDisplayIds is { } ids)
        {
            w.WriteStartObject("rootIds");
            // Writes keys "1" through Count and throws if any key is absent, so only maps keyed
            // exactly 1..n can be saved; a map {"1":a,"3":b} fails at "2".
            for (int i = 1; i <= ids.Count; i++)
            {
                string id = i.ToString(CultureInfo.InvariantCulture);
                if (!ids.TryGetValue(id, out var label)) throw Invalid("Saved root identifiers must use the inventory namespace.");
                w.WriteString(id, label);
            }
            w.WriteEndObject();
        }
        else if (e.View.PanelFilter is not null) w.WriteNull("rootIds");
        if (e.View.PanelFilter is { } panelFilter) w.WriteString("panelFilter", panelFilter);
        w.WriteEndObject();
    });

    /// <summary>
    /// Reads one named entry exactly as EncodeEntry writes it: schema 4, 5 or 6, every field
    /// present once, the catalog id matching, and a view that passes ValidateView.
    /// </summary>
    private static AnalysisSavedEntry DecodeEntry(byte[] data, Guid catalog)
    {
        using var document = Document(data, EntryBytes);
        var r = document.RootElement;
        Fields(r, "schema", "kind", "catalog", "inventory", "name", "bytes", "saved", "coverage", "taint", "view");
        string schema = Text(r.GetProperty("schema"), 16);
        if (schema is not ("4" or "5" or "6") || Text(r.GetProperty("kind"), 16) != "named")
            throw Invalid("Unsupported saved analysis catalog schema. No overwrite or downgrade was attempted.");
        if (Id(r.GetProperty("catalog")) != catalog) throw Invalid("The saved analysis entry belongs to another catalog.");
        var inventory = Id(r.GetProperty("inventory"));
        string name = Text(r.GetProperty("name"), 1024);
        // The byte count may be any canonical non-negative long.
        long bytes = Number(r.GetProperty("bytes"), long.MaxValue);
        string savedText = Text(r.GetProperty("saved"), 64);
        // The timestamp must parse with "O", have a zero offset and reformat to the identical
        // text, so non-UTC offsets and any non-canonical spelling are rejected.
        if (!DateTimeOffset.TryParseExact(savedText, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var saved)
            || saved.Offset != TimeSpan.Zero || saved.ToString("O", CultureInfo.InvariantCulture) != savedText)
            throw Invalid("Invalid saved analysis metadata.");
        var coverage = Enumeration<NamespaceCoverage>(r.GetProperty("coverage"));
        // checked keeps the cast within int range.
        var taint = (AnalysisTaint)checked((int)Number(r.GetProperty("taint"), int.MaxValue));
        var v = r.GetProperty("view");
        string[] fields = ["metric", "chart", "query", "root", "scope", "caseSensitive", "showUnknown", "sort", "sortDescending",
            "color", "colorRule", "grouping", "groupRule"];
        // Schema 5 adds rootIds, and schema 6 adds rootIds and panelFilter; Fields then requires
        // exactly that set.
        Fields(v, schema switch { "4" => fields, "5" => [.. fields, "rootIds"], _ => [.. fields, "rootIds", "panelFilter"] });
        // Only the JSON literals true and false count; a string such as "true" is rejected.
        static bool Flag(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw Invalid("Invalid saved analysis metadata.")
        };
        var rootElement = v.GetProperty("root");
        var view = new AnalysisSavedView(Enumeration<AnalysisMetric>(v.GetProperty("metric")), Text(v.GetProperty("chart"), EntryBytes),
            Text(v.GetProperty("query"), EntryBytes), rootElement.ValueKind == JsonValueKind.Null ? null : Text(rootElement, EntryBytes),
            Text(v.GetProperty("scope"), EntryBytes), Flag(v.GetProperty("caseSensitive")), Flag(v.GetProperty("showUnknown")),
            Enumeration<AnalysisTableSort>(v.GetProperty("sort")), Flag(v.GetProperty("sortDescending")))
        {
            ColorDimension = Enumeration<AnalysisColorDimension>(v.GetProperty("color")),
            ColorRuleVersion = checked((int)Number(v.GetProperty("colorRule"), int.MaxValue)),
            Grouping = Enumeration<AnalysisGroupingDimension>(v.GetProperty("grouping")),
            GroupRuleVersion = checked((int)Number(v.GetProperty("groupRule"), int.MaxValue)),
            RootDisplayIds = schema == "4" || v.GetProperty("rootIds").ValueKind == JsonValueKind.Null ? null : ReadRootDisplayIds(v.GetProperty("rootIds")),
            PanelFilter = schema == "6" ? Text(v.GetProperty("panelFilter"), EntryBytes) : null
        };
        // A decoded view must pass the same checks as a view that is about to be saved.
        ValidateView(view);
        return new AnalysisSavedEntry(inventory, name, bytes, saved, coverage, taint, view);
    }

    /// <summary>
    /// The writer is disposed, which flushes its buffered output into the stream, before Length is
    /// read. Every object encoded here, including header and size estimates, is capped at
    /// EntryBytes.
    /// </summary>
    private static byte[] Encode(Action<Utf8JsonWriter> fields)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            fields(w);
            w.WriteEndObject();
        }
        if (stream.Length > EntryBytes) throw Invalid("The saved analysis catalog entry exceeds its size limit.");
        return stream.ToArray();
    }

    /// <summary>
    /// Rejects empty input and input above maximum before parsing. A depth of 4 covers the root,
    /// view and rootIds objects. JSON errors are turned into InvalidDataException.
    /// </summary>
    private static JsonDocument Document(byte[] data, int maximum)
    {
        if (data.Length < 1 || data.Length > maximum) throw Invalid("The saved analysis metadata exceeds its size limit.");
        try { return JsonDocument.Parse(data, new JsonDocumentOptions { MaxDepth = 4 }); }
        catch (JsonException) { throw Invalid("Invalid saved analysis metadata encoding."); }
    }

    /// <summary>
    /// The object must have exactly the listed properties. Unknown or repeated names throw during
    /// enumeration, and the final count check catches any property that is missing.
    /// </summary>
    private static void Fields(JsonElement value, params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid("Invalid saved analysis metadata.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in value.EnumerateObject())
            if (!fields.Contains(p.Name, StringComparer.Ordinal) || !seen.Add(p.Name))
                throw Invalid("Unknown or duplicate saved analysis metadata property.");
        if (seen.Count != fields.Length) throw Invalid("Incomplete saved analysis metadata.");
    }

    /// <summary>
    /// Header check: schema must be "1" and kind must equal the expected kind.
    /// </summary>
    private static void Schema(JsonElement r, string kind)
    {
        if (Text(r.GetProperty("schema"), 16) != "1" || Text(r.GetProperty("kind"), 16) != kind)
            throw Invalid("Unsupported saved analysis catalog schema. No overwrite or downgrade was attempted.");
    }

    /// <summary>
    /// The element must be a JSON string that is well-formed under the store's rule and at most max
    /// bytes in UTF-8.
    /// </summary>
    private static string Text(JsonElement e, int max)
    {
        if (e.ValueKind != JsonValueKind.String) throw Invalid("Invalid saved analysis metadata.");
        string value = e.GetString()!;
        if (!AnalysisPrivateInventoryStore.WellFormedText(value) || Encoding.UTF8.GetByteCount(value) > max) throw Invalid("Invalid saved analysis metadata.");
        return value;
    }

    /// <summary>
    /// Only canonical lowercase hyphenated GUIDs pass, because the text must reformat identically
    /// and uppercase text does not. The empty GUID is refused.
    /// </summary>
    private static Guid Id(JsonElement e)
    {
        string text = Text(e, 36);
        if (!Guid.TryParseExact(text, "D", out var result) || result == Guid.Empty || result.ToString("D") != text)
            throw Invalid("Invalid saved analysis metadata.");
        return result;
    }

    /// <summary>
    /// Digits only, since NumberStyles.None forbids sign, spaces and separators. The value must be
    /// at most max and canonical: "007" parses to 7, reformats as "7" and is rejected.
    /// </summary>
    private static long Number(JsonElement e, long max)
    {
        string text = Text(e, 24);
        if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var result) || result < 0
            || result > max || text != result.ToString(CultureInfo.InvariantCulture)) throw Invalid("Invalid saved analysis metadata.");
        return result;
    }

    /// <summary>
    /// The name must match case-sensitively, the value must be defined, and the text must be the
    /// member name. Enum.TryParse also accepts numeric text such as "1", but ToString returns the
    /// name, so the comparison rejects it.
    /// </summary>
    private static T Enumeration<T>(JsonElement e) where T : struct, Enum
    {
        string text = Text(e, 64);
        if (!Enum.TryParse<T>(text, false, out T value) || !Enum.IsDefined(value) || value.ToString() != text)
            throw Invalid("Invalid saved analysis metadata.");
        return value;
    }

    /// <summary>
    /// Every metadata validation failure surfaces as InvalidDataException, with a generic message
    /// by default.
    /// </summary>
    private static InvalidDataException Invalid(string message = "Invalid saved analysis metadata.") => new(message);

    /// <summary>
    /// Translates the view into the positional namespace of the snapshot's roots.
    /// </summary>
    public static AnalysisSavedView ViewForInventory(AnalysisSnapshot snapshot, AnalysisSavedView view)
    {
        ArgumentNullException.ThrowIfNull(snapshot); ArgumentNullException.ThrowIfNull(view);
        return ViewForInventory(snapshot.Roots, view);
    }

    /// <summary>
    /// Same translation, using the dataset descriptor's roots.
    /// </summary>
    public static AnalysisSavedView ViewForInventory(AnalysisDatasetDescriptor dataset, AnalysisSavedView view)
    {
        ArgumentNullException.ThrowIfNull(dataset); ArgumentNullException.ThrowIfNull(view);
        return ViewForInventory(dataset.Roots, view);
    }

    private static AnalysisSavedView ViewForInventory(ImmutableArray<RootBinding> roots, AnalysisSavedView view)
    {
        // The raw scope, before unwrapping, is capped at EntryLimit characters.
        if (view.Scope is null || view.Scope.Length > EntryLimit) throw Invalid("The runtime aggregation scope is too long.");
        var parts = SplitAggregationScope(view.Scope);
        // Nested Other wrappers are collapsed into one wrapper carrying their summed depth before
        // validation.
        view = view with { Scope = parts.Depth == 0 ? parts.Key : AnalysisTree.OtherKey(parts.Key, parts.Depth) };
        ValidateView(view);
        var existing = view.RootDisplayIds;
        // Existing display ids, keyed here by internal root id, must cover exactly the current
        // roots.
        if (existing is not null && (existing.Count != roots.Length || roots.Any(r => !existing.ContainsKey(r.Id))))
            throw Invalid("The saved root identifiers do not match the captured locations.");
        var builder = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        string? root = view.Root;
        string scope = parts.Key;
        // Root i receives external id i+1. With roots [A, B], Root = B and no existing ids, Root
        // becomes "2" and the map becomes {"1":"A","2":"B"}; when ids already exist, the labels
        // are taken from them.
        for (int i = 0; i < roots.Length; i++)
        {
            string internalRoot = roots[i].Id, externalRoot = (i + 1).ToString(CultureInfo.InvariantCulture);
            builder.Add(externalRoot, existing?.GetValueOrDefault(internalRoot) ?? internalRoot);
            if (view.Root == internalRoot) root = externalRoot;
            // Under captured-location grouping, a scope that points at an internal root's location
            // key is rewritten to the external root's key.
            if (view.Grouping == AnalysisGroupingDimension.CapturedLocation && parts.Key == LocationKey(internalRoot)) scope = LocationKey(externalRoot);
        }
        // The rewritten scope is wrapped again to the same depth, and the result is validated once
        // more.
        var result = view with { Root = root, Scope = parts.Depth == 0 ? scope : AnalysisTree.OtherKey(scope, parts.Depth),
            RootDisplayIds = new AnalysisRootDisplayIds(builder) };
        ValidateView(result);
        return result;
    }

    /// <summary>
    /// Location grouping key for a root, built from "location:" plus the root id.
    /// </summary>
    private static string LocationKey(string root) => AnalysisGroupingRules.Create("location:" + root, "", "folder").Key;

    /// <summary>
    /// True only for exactly 72 characters: "group:1:" followed by 64 lowercase hexadecimal digits.
    /// </summary>
    public static bool IsGroupScope(string scope) => scope.Length == 72 && scope.StartsWith("group:1:", StringComparison.Ordinal)
        && scope.AsSpan(8).IndexOfAnyExcept("0123456789abcdef") < 0;

    /// <summary>
    /// Peels Other wrappers until none remain, summing each wrapper's retained count; wrappers
    /// retaining 3 and 2 give (inner key, 5). More than 128 levels, or a sum that overflows int,
    /// throws.
    /// </summary>
    public static (string Key, int Depth) SplitAggregationScope(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        int wrappers = 0, depth = 0;
        while (AnalysisTree.Other(key, out int retained, out string inner)) { if (++depth > 128) throw Invalid("The saved aggregation scope is too deep."); wrappers = checked(wrappers + retained); key = inner; }
        return (key, wrappers);
    }

    /// <summary>
    /// Decodes each pending-replacement record into a replacement with no Current yet, charging its
    /// bytes to the caller's running total.
    /// </summary>
    private ImmutableArray<AnalysisPendingReplacement>.Builder ReadReplacements(string[] names, HashSet<string> present, Guid? catalog, ref int bytes, CancellationToken cancellation)
    {
        var result = ImmutableArray.CreateBuilder<AnalysisPendingReplacement>();
        var identities = new HashSet<Guid>(); var generations = new HashSet<Guid>();
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in names)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!AnalysisPrivateNames.TryPendingReplacement(name, out Guid cat, out Guid previous, out Guid incoming, out Guid generation)) continue;
            // A replacement record requires the header to exist and to carry the same catalog id.
            if (catalog is null || catalog != cat) throw Invalid("A replacement record has no matching supported catalog header.");
            if (result.Count >= EntryLimit) throw Invalid("The saved replacement record limit was reached.");
            byte[] room = store.ReadMetadata(name, cancellation, EntryBytes); bytes = checked(bytes + room.Length);
            if (bytes > TotalBytes) throw Invalid("The saved analysis catalog exceeds its metadata budget.");
            AnalysisSavedEntry entry = DecodeEntry(room, cat);
            // The record must describe its previous inventory. Previous and incoming ids share one
            // set, so no id appears twice across records in either role. Generations, and names
            // ignoring case, must also be unique.
            if (entry.InventoryId != previous || !identities.Add(previous) || !identities.Add(incoming) || !generations.Add(generation) || !seenNames.Add(entry.Name)) throw Invalid("Saved replacement records have conflicting generated identities or names.");
            // The flags record whether the entry's name, and the files named for the incoming and
            // previous ids under this generation, are present.
            result.Add(new AnalysisPendingReplacement(generation, incoming, entry, null, present.Contains(entry.Name), present.Contains(AnalysisPrivateNames.ReplacementIncoming(incoming, generation)), present.Contains(AnalysisPrivateNames.ReplacementPrevious(previous, generation))));
        }
        return result;
    }

    private static void CompleteReplacements(ImmutableArray<AnalysisPendingReplacement>.Builder replacements,
        ImmutableArray<AnalysisSavedEntry>.Builder entries, ImmutableArray<AnalysisPendingDeletion>.Builder deletions,
        HashSet<Guid> ids, HashSet<string> indexed)
    {
        // Starts from entries plus deletions; unresolved replacements are added below.
        int visible = entries.Count + deletions.Count;
        for (int i = 0; i < replacements.Count; i++)
        {
            var replacement = replacements[i]; var previous = replacement.Previous;
            // ids already holds every entry and deletion id, so a previous id found there is
            // cataloged twice.
            if (!ids.Add(previous.InventoryId)) throw Invalid("A previous replacement identity is also cataloged independently.");
            var current = entries.SingleOrDefault(entry => entry.InventoryId == replacement.IncomingId);
            // When no entry exists for the incoming id yet, the replacement itself claims that id
            // and the name, and it counts toward the limit.
            if (current is null)
            {
                if (!ids.Add(replacement.IncomingId) || !indexed.Add(previous.Name)) throw Invalid("A pending replacement conflicts with another saved analysis.");
                ++visible;
            }
            else
            {
                // An incoming entry that has already been written must keep the previous name and
                // must not be pending deletion; it is then attached as Current.
                if (current.Name != previous.Name || deletions.Any(deletion => deletion.Entry.InventoryId == replacement.IncomingId))
                    throw Invalid("The current replacement record does not match its pending previous version.");
                replacements[i] = replacement with { Current = current };
            }
        }
        if (visible > EntryLimit) throw Invalid("The saved analysis catalog entry limit was reached.");
    }

    /// <summary>
    /// Against a fresh snapshot, confirms that previous is still cataloged unchanged, that no
    /// replacement is pending for its name and that the incoming id is unused everywhere. It then
    /// checks the budget for the successor entry.
    /// </summary>
    internal void ValidateReplacementBudget(AnalysisSavedEntry previous, Guid incoming, long bytes,
        NamespaceCoverage coverage, AnalysisTaint taint, AnalysisSavedView view, CancellationToken cancellation)
    {
        ValidateView(view);
        using var current = Read(cancellation);
        if (!current.Entries.Contains(previous) || current.PendingReplacements.Any(p => p.Previous.Name.Equals(previous.Name, StringComparison.OrdinalIgnoreCase))
            || current.Entries.Any(e => e.InventoryId == incoming) || current.PendingDeletions.Any(p => p.Entry.InventoryId == incoming)
            || current.PendingReplacements.Any(p => p.Previous.InventoryId == incoming || p.IncomingId == incoming))
            throw Invalid("The named analysis is no longer available for this replacement.");
        var entry = new AnalysisSavedEntry(incoming, previous.Name, bytes, DateTimeOffset.UtcNow, coverage, taint, view);
        // CatalogId is non-null here because previous is among the entries, and Read throws on
        // entries without a header.
        RequireBytes(current, current.CatalogId!.Value, entry);
    }

    /// <summary>
    /// Writes the incoming entry with a create-new write after confirming that the header id is
    /// unchanged.
    /// </summary>
    internal void CompleteReplacement(Guid catalog, AnalysisSavedEntry entry, CancellationToken cancellation)
    {
        if (ReadIdentity(cancellation) != catalog) throw Invalid("The replacement catalog identity changed.");
        ValidateView(entry.View); this.store.WriteMetadataNew(AnalysisPrivateNames.CatalogEntry(catalog, entry.InventoryId), EncodeEntry(catalog, entry), cancellation);
    }

    /// <summary>
    /// The budget is checked only while the incoming entry is unwritten, using the default view for
    /// the size estimate.
    /// </summary>
    internal void ValidateRecoveryBudget(Guid catalog, AnalysisPendingReplacement pending, long bytes, NamespaceCoverage coverage, AnalysisTaint taint, CancellationToken cancellation)
    {
        using var current = Read(cancellation);
        if (current.CatalogId != catalog || !current.PendingReplacements.Contains(pending)) throw Invalid("The pending replacement changed before recovery.");
        if (pending.Current is null) RequireBytes(current, catalog, new AnalysisSavedEntry(pending.IncomingId, pending.Previous.Name, bytes, DateTimeOffset.UtcNow, coverage, taint, AnalysisSavedView.Default));
    }

    /// <summary>
    /// Allows at most 32 ids with labels of at most 256 bytes. Keys are unique and each of "1"
    /// through Count must exist, so the keys are exactly 1..n; {"1":…,"3":…} fails at "2".
    /// </summary>
    private static AnalysisRootDisplayIds ReadRootDisplayIds(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid("Invalid saved root identifiers.");
        var values = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        foreach (JsonProperty property in value.EnumerateObject())
            if (values.Count >= 32 || !values.TryAdd(property.Name, Text(property.Value, 256)))
                throw Invalid("Duplicate or excessive saved root identifiers.");
        for (int i = 1; i <= values.Count; i++) if (!values.ContainsKey(i.ToString(CultureInfo.InvariantCulture))) throw Invalid("Invalid saved root namespace.");
        return new AnalysisRootDisplayIds(values);
    }
    /// <summary>
    /// Plans a new named entry and returns a NamedWrite that owns the catalog lock until it is
    /// disposed.
    /// </summary>
    internal NamedWrite BeginNamedWrite(string name, Guid inventory, NamespaceCoverage coverage, AnalysisTaint taint, AnalysisSavedView view, CancellationToken cancellation)
    {
        AnalysisPrivateInventoryStore.ValidateName(name); ValidateView(view);
        if (inventory == Guid.Empty) throw new ArgumentException("A generated inventory identity is required.", nameof(inventory));
        // A first snapshot, disposed at once, makes an invalid catalog fail before the lock file
        // is opened.
        using (Read(cancellation)) { }
        AnalysisPrivateFile held = this.store.OpenCatalogLock(cancellation);
        try
        {
            // The capacity and budget checks that decide the outcome use a snapshot taken while
            // the lock is held.
            using var current = Read(cancellation);
            RequireCapacity(current, inventory, name);
            Guid catalog = current.CatalogId ?? CreateHeader(cancellation);
            // A Bytes value of 1 is a placeholder: Complete replaces it with the published size,
            // and RequireBytes ignores it.
            var entry = new AnalysisSavedEntry(inventory, name, 1, DateTimeOffset.UtcNow, coverage, taint, view);
            RequireBytes(current, catalog, entry);
            return new NamedWrite(this, held, catalog, entry);
        }
        catch { AnalysisIo.CloseOnWorker(held); throw; }
    }

    /// <summary>
    /// Replacements already linked to a Current entry are counted with the entries, so only
    /// unresolved ones are added. Ids must be unused, and names must be unused ignoring case,
    /// across entries, deletions and replacements. Conflicts raise IOException.
    /// </summary>
    private static void RequireCapacity(AnalysisCatalogSnapshot current, Guid inventory, string name, bool published = false)
    {
        if (current.Entries.Length + current.PendingDeletions.Length + current.PendingReplacements.Count(p => p.Current is null) >= EntryLimit || current.Entries.Any(entry => entry.InventoryId == inventory || entry.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            || current.PendingDeletions.Any(p => p.Entry.InventoryId == inventory || p.Entry.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
             || current.PendingReplacements.Any(p => p.Previous.InventoryId == inventory || p.IncomingId == inventory || p.Previous.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
             || !published && current.UnindexedNames.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase))) throw new IOException("That inventory name or identity already exists, or the catalog is full. Keep existing files and choose another name.");
        // In published mode the inventory file must already be present, listed as unindexed under
        // its exact name, because no entry names it yet.
        if (published && !current.UnindexedNames.Contains(name, StringComparer.Ordinal))
            throw Invalid("The newly published inventory is absent from the private directory.");
    }

    /// <summary>
    /// Estimates the entry with Bytes fixed at 8 GiB, ten digits, so a placeholder size cannot
    /// shrink the estimate. With 2,000,000 bytes in use and a 100,000-byte estimate, 2,097,152 −
    /// 100,000 = 1,997,152 is below usage, so it throws.
    /// </summary>
    private static void RequireBytes(AnalysisCatalogSnapshot current, Guid catalog, AnalysisSavedEntry entry)
    {
        byte[] data = EncodeEntry(catalog, entry with { Bytes = 8L * 1024 * 1024 * 1024 });
        if (current.MetadataBytes > TotalBytes - data.Length) throw Invalid("The saved analysis catalog metadata budget is full.");
    }

    /// <summary>
    /// Plans the entry for an inventory already published under a lock held by the caller; the
    /// returned write does not release that lock.
    /// </summary>
    internal NamedWrite BeginPublishedWriteUnderLock(AnalysisPrivateFile held, AnalysisInventoryReceipt receipt,
        NamespaceCoverage coverage, AnalysisTaint taint, AnalysisSavedView view, CancellationToken cancellation)
    {
        ValidateView(view);
        AnalysisPrivateInventoryStore.ValidateName(receipt.Name);
        held.Verify();
        using var current = Read(cancellation);
        RequireCapacity(current, receipt.InventoryId, receipt.Name, true);
        Guid catalog = current.CatalogId ?? CreateHeader(cancellation);
        // Uses the receipt's real size instead of a placeholder.
        var entry = new AnalysisSavedEntry(receipt.InventoryId, receipt.Name, receipt.Bytes, DateTimeOffset.UtcNow, coverage, taint, view);
        RequireBytes(current, catalog, entry);
        return new NamedWrite(this, held, catalog, entry, false);
    }

    internal sealed partial class NamedWrite : IDisposable
    {
        /// <summary>
        /// Owning catalog, used for its store and for re-reading the header.
        /// </summary>
        private readonly AnalysisSavedCatalog catalog;
        /// <summary>
        /// Catalog lock file, verified before each write.
        /// </summary>
        private readonly AnalysisPrivateFile held;
        /// <summary>
        /// Header id captured at planning; Complete refuses to write if the header now differs.
        /// </summary>
        private readonly Guid identity;
        private readonly AnalysisSavedEntry planned;
        /// <summary>
        /// Whether Dispose closes the lock.
        /// </summary>
        private readonly bool ownsLock;
        private bool _closed, _completed;
        public NamedWrite(AnalysisSavedCatalog catalog, AnalysisPrivateFile held,
            Guid identity, AnalysisSavedEntry planned, bool ownsLock = true) { this.catalog = catalog; this.held = held; this.identity = identity; this.planned = planned; this.ownsLock = ownsLock; }
        /// <summary>
        /// Hands out the store's directory only while this write is open and its lock still
        /// verifies.
        /// </summary>
        internal AnalysisPrivateDirectory BorrowDirectory()
        {
            Guard();
            held.Verify();
            return catalog.store.BorrowDirectory();
        }
        private void Guard() => ObjectDisposedException.ThrowIf(_closed, this);
        /// <summary>
        /// Writes the planned entry with the published size, once, under the held catalog lock and
        /// only while the catalog still has the identity the write started with.
        /// </summary>
        internal void Complete(AnalysisInventoryReceipt receipt, CancellationToken cancellation)
        {
            Guard();
            ArgumentNullException.ThrowIfNull(receipt);
            // The entry is written at most once per planned write.
            if (_completed) throw new InvalidOperationException("This catalog entry was already written.");
            // The name is compared ordinally, so a receipt that differs only in letter case is
            // refused.
            if (receipt.InventoryId != planned.InventoryId || receipt.Name != planned.Name || receipt.Bytes < 0)
                throw Invalid("The published inventory does not match its planned catalog entry.");
            held.Verify();
            if (catalog.ReadIdentity(cancellation) != identity) throw Invalid("The private catalog identity changed during the save.");
            // SavedUtc remains the time at which the write was planned.
            var entry = planned with { Bytes = receipt.Bytes };
            ValidateView(entry.View);
            catalog.store.WriteMetadataNew(AnalysisPrivateNames.CatalogEntry(identity, entry.InventoryId), EncodeEntry(identity, entry), cancellation);
            // Set only after the write returns, so a failed write leaves it false.
            _completed = true;
        }
        /// <summary>
        /// Safe to call more than once. It closes the lock only if this write owns it, and it never
        /// writes, so an uncompleted write leaves no entry.
        /// </summary>
        public void Dispose()
        {
            if (_closed) return;
            _closed = true;
            if (ownsLock) AnalysisIo.CloseOnWorker(held);
        }
    }

}
