/*
 * Saves and loads analysis inventories, saved comparisons and small metadata files inside one
 * private directory. Every operation runs under a single lock and calls Guard first, which checks
 * disposal, admission refusal and the directory itself. Writes go to a staging file through a
 * guarded, buffered stream that re-checks cancellation, the guard and free space on each chunk.
 * The staged file is then flushed, verified again and published under its final name, and failures
 * after a publish attempt surface as AnalysisPublicationUncertainException. Reads wrap the opened
 * file in a guarded stream that repeats the same checks on every read. The static Begin*Write and
 * Begin*Read helpers build a private store that the returned DatasetWrite or DatasetRead owns and
 * disposes together with its file.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Owns the directory unless constructed with leaveOpen true; Dispose closes it in the owning case.
/// </summary>
public sealed class AnalysisPrivateInventoryStore : IDisposable
{
    /// <summary>
    /// The wrapped directory; each operation uses it only after Guard has re-verified it.
    /// </summary>
    private readonly AnalysisPrivateDirectory directory;
    /// <summary>
    /// When true, Dispose leaves the directory open for its owner; the Begin* helpers always pass
    /// false, so their store closes the directory.
    /// </summary>
    private readonly bool leaveOpen;
    /// <summary>
    /// Serialises every operation and Dispose. Monitor locks are re-entrant, which OpenCatalogLock
    /// relies on: it calls WriteMetadataNew, whose WriteNew takes the same lock again on the same
    /// thread.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Set once by Dispose under _gate; Guard turns it into ObjectDisposedException.
    /// </summary>
    private bool _disposed;

    public AnalysisPrivateInventoryStore(AnalysisPrivateDirectory directory, bool leaveOpen = false)
    {
        this.directory = directory ?? throw new ArgumentNullException(nameof(directory));
        this.leaveOpen = leaveOpen;
    }

    /// <summary>
    /// Returns a view whose every call first runs this store's Guard, so it stops working once the
    /// store is disposed; disposing the view does not close the underlying directory.
    /// </summary>
    internal AnalysisPrivateDirectory BorrowDirectory()
    {
        lock (_gate) { Guard(); return new BorrowedDirectory(this, directory); }
    }

    /// <summary>
    /// Opens the catalog lock file, creating it with a fixed ASCII header when absent. The file is
    /// returned only after its bytes match and TryLockCapacity succeeds, and the caller must
    /// dispose it to release it.
    /// </summary>
    internal AnalysisPrivateFile OpenCatalogLock(CancellationToken cancellation)
    {
        lock (_gate)
        {
            Guard(); cancellation.ThrowIfCancellationRequested();
            var expected = Encoding.ASCII.GetBytes("LanteZo catalog write lock v1\n");
            AnalysisPrivateFile file;
            // Try the existing lock file first; FileNotFoundException means it must be created.
            try { file = directory.OpenRead("write-lock.state"); }
            catch (FileNotFoundException)
            {
                // Creation goes through WriteNew, the same staged publish used for inventories.
                try { WriteMetadataNew("write-lock.state", expected, cancellation); }
                catch (AnalysisPublicationUncertainException ex) { throw new IOException("The private catalog lock durability is uncertain. No inventory was saved.", ex); }
                catch (IOException ex) when (!AnalysisCloseUnconfirmedException.IsPresent(ex))
                {
                    // An ordinary IOException here may mean a concurrent writer published the file
                    // first, so open it again. If it is still missing, the original creation error
                    // is rethrown with its stack trace kept.
                    try { file = directory.OpenRead("write-lock.state"); }
                    catch (FileNotFoundException) { ExceptionDispatchInfo.Capture(ex).Throw(); throw; }
                    return ValidateCatalogLock(file, expected);
                }
                // After a successful create, the file is reopened for reading so the same
                // validation applies as for an existing file.
                file = directory.OpenRead("write-lock.state");
            }
            return ValidateCatalogLock(file, expected);
        }
    }

    /// <summary>
    /// Checks the lock file byte for byte, with a Verify before and after the read, then takes the
    /// capacity lock. Any failure, including another active writer, closes the file via
    /// AnalysisIo.CloseOnWorker and rethrows.
    /// </summary>
    private static AnalysisPrivateFile ValidateCatalogLock(AnalysisPrivateFile file, byte[] expected)
    {
        try
        {
            file.Verify();
            // A length mismatch is rejected before anything is read, and the existing bytes are
            // left as they are.
            if (file.Stream.Length != expected.Length) throw new InvalidDataException("Unsupported private catalog lock. Existing bytes were preserved.");
            var actual = new byte[expected.Length];
            file.Stream.ReadExactly(actual);
            file.Verify();
            if (!actual.AsSpan().SequenceEqual(expected)) throw new InvalidDataException("Unsupported private catalog lock. Existing bytes were preserved.");
            if (!file.TryLockCapacity()) throw new IOException("Another saved-analysis writer is active. Keep existing files and try again when it finishes.");
            return file;
        }
        catch { AnalysisIo.CloseOnWorker(file); throw; }
    }

    /// <summary>
    /// Validates the name, then streams the snapshot through WriteNew. The receipt's byte count is
    /// what the format wrote to the guarded stream. Unlike SaveComparisonNew, it does not open the
    /// catalog lock.
    /// </summary>
    public AnalysisInventoryReceipt SaveNew(
        string name,
        AnalysisSnapshot snapshot,
        Guid inventoryId,
        CancellationToken cancellation = default)
    {
        ValidateName(name);
        long written = WriteNew(name, stream => AnalysisInventoryFormat.Write(stream, snapshot, inventoryId, cancellation), cancellation);
        return new AnalysisInventoryReceipt(inventoryId, name, written);
    }

    public AnalysisComparisonReceipt SaveComparisonNew(
        string name, Guid id, AnalysisSnapshot previous,
        AnalysisSnapshot current, AnalysisComparisonView view,
        IReadOnlyDictionary<string, string> structuralRoots,
        string previousLabel, CancellationToken cancellation = default,
        IReadOnlyDictionary<string, string>? previousRootDisplayIds = null,
        IReadOnlyDictionary<string, string>? currentRootDisplayIds = null)
    {
        ValidateComparisonName(name);
        // The id must be a generated value; Guid.Empty is rejected before any I/O.
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A generated comparison identity is required.", nameof(id));
        }

        lock (_gate)
        {
            Guard();
            cancellation.ThrowIfCancellationRequested();
            AnalysisComparisonReceipt? receipt = null;
            try
            {
                // The catalog lock stays open across both the name check and the write, and is
                // closed when the try block ends.
                using var catalogLock = new AnalysisWorkerClose(OpenCatalogLock(cancellation));
                var existing = ComparisonNames(cancellation);
                // Rejects the save when the catalog already holds 4096 comparisons or any name
                // equal ignoring case. For example, saving "Run.fcdsc" fails when "run.fcdsc"
                // exists.
                if (existing.Length >= 4096 || existing.Any(existing =>
                    existing.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new IOException("That comparison name exists. Keep the existing comparison and choose another name.");
                }

                long written = WriteNew(name, stream => AnalysisComparisonFormat.Write(
                    stream, id, previous, current, view, structuralRoots,
                    previousLabel, cancellation, previousRootDisplayIds, currentRootDisplayIds), cancellation);
                // receipt is set only after publishing. If closing the catalog lock at the end of
                // the try block then throws, the catch reports the save as uncertain, because the
                // file may already be published.
                receipt = new AnalysisComparisonReceipt(id, name, written);
                return receipt;
            }
            catch (Exception ex) when (receipt is not null && ex is not AnalysisPublicationUncertainException)
            {
                throw new AnalysisPublicationUncertainException(name, ex);
            }
        }
    }

    /// <summary>
    /// Opens the named comparison and requires a length from 1 byte to 8 GiB (8,589,934,592 bytes).
    /// It then parses through a guarded stream that re-checks cancellation, the store and the file
    /// on every read.
    /// </summary>
    public AnalysisSavedComparison LoadComparison(
        string name, CancellationToken cancellation = default)
    {
        ValidateComparisonName(name);
        lock (_gate)
        {
            Guard();
            cancellation.ThrowIfCancellationRequested();
            AnalysisSavedComparison? loaded = null;
            try
            {
                var file = directory.OpenRead(name);
                using var opened = new AnalysisWorkerClose(file);
                file.Verify();
                long length = file.Stream.Length;
                if (length < 1 || length > 8_589_934_592)
                {
                    throw new InvalidDataException("Saved comparison exceeds its size limit.");
                }

                using var guarded = new GuardedReadStream(file.Stream, () => { Guard(); file.Verify(); }, cancellation);
                loaded = AnalysisComparisonFormat.Read(guarded, cancellation);
                // A final Verify after parsing must also pass before the result is returned.
                file.Verify();
                return loaded;
            }
            catch
            {
                // If parsing succeeded but the final Verify or closing the streams throws, the
                // parsed comparison is disposed, so the caller never receives it.
                loaded?.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Lists entries ending in .fcdsc, compared case-sensitively, validates each one, and returns
    /// them sorted ordinally.
    /// </summary>
    public ImmutableArray<string> ComparisonNames(CancellationToken cancellation = default)
    {
        lock (_gate)
        {
            Guard(); cancellation.ThrowIfCancellationRequested();
            var names = ImmutableArray.CreateBuilder<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in directory.Entries(cancellation))
            {
                cancellation.ThrowIfCancellationRequested();
                if (!entry.EndsWith(".fcdsc", StringComparison.Ordinal)) continue;
                // A badly named .fcdsc entry makes the whole listing throw instead of being
                // skipped.
                ValidateComparisonName(entry);
                // Two entries equal ignoring case, or a 4097th comparison, make the catalog
                // invalid; up to 4096 names are accepted.
                if (names.Count >= 4096 || !seen.Add(entry)) throw new InvalidDataException("Saved comparison names conflict or exceed the catalog limit.");
                names.Add(entry);
            }
            return [.. names.OrderBy(name => name, StringComparer.Ordinal)];
        }
    }
    /// <summary>
    /// Comparison names follow the inventory rules: the .fcdsc suffix is swapped for .fcdsa and
    /// ValidateName runs, so "run.fcdsc" is checked as "run.fcdsa". Both suffixes are six
    /// characters, so the length limits carry over unchanged.
    /// </summary>
    public static void ValidateComparisonName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (!name.EndsWith(".fcdsc", StringComparison.Ordinal))
        {
            throw new ArgumentException("Choose a portable filename ending in .fcdsc.", nameof(name));
        }
        ValidateName(name[..^6] + ".fcdsa");
    }

    /// <summary>
    /// Loads an inventory by name through the same guarded read stream. No size check is applied
    /// before parsing.
    /// </summary>
    public AnalysisInventory Load(string name, CancellationToken cancellation = default)
    {
        ValidateName(name);
        lock (_gate)
        {
            Guard();
            cancellation.ThrowIfCancellationRequested();
            AnalysisInventory? loaded = null;
            try
            {
                var file = directory.OpenRead(name);
                using var opened = new AnalysisWorkerClose(file);
                file.Verify();
                using var guarded = new GuardedReadStream(
                    file.Stream, () => { Guard(); file.Verify(); }, cancellation);
                // loaded stays null unless Read returns, so the catch disposes a parsed inventory
                // only when closing the streams afterwards throws.
                return loaded = AnalysisInventoryFormat.Read(guarded, cancellation);
            }
            catch
            {
                loaded?.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Each helper fixes which name rule applies: ordinary .fcdsa names, bounded writes with a byte
    /// cap, generated replacement payload names, or .fcdsc comparison names.
    /// </summary>
    internal static DatasetWrite BeginDatasetWrite(
        AnalysisPrivateDirectory directory, string name, CancellationToken cancellation) =>
        BeginWrite(directory, name, false, cancellation);

    internal static DatasetWrite BeginBoundedDatasetWrite(
        AnalysisPrivateDirectory directory, string name,
        long maximumBytes, CancellationToken cancellation)
    {
        return BeginWrite(directory, name, false, cancellation, maximumBytes);
    }

    internal static DatasetWrite BeginReplacementWrite(
        AnalysisPrivateDirectory directory, string name, CancellationToken cancellation) =>
        BeginWrite(directory, name, true, cancellation);

    internal static DatasetWrite BeginComparisonWrite(AnalysisPrivateDirectory directory, string name, CancellationToken cancellation) =>
        BeginWrite(directory, name, false, cancellation, comparison: true);

    /// <summary>
    /// Builds a store that owns the directory (leaveOpen false) plus a staging file, and hands both
    /// to the DatasetWrite, so disposing that DatasetWrite also closes the directory. On a failure
    /// before that point, the staging file and then the store are closed via
    /// AnalysisIo.CloseOnWorker.
    /// </summary>
    private static DatasetWrite BeginWrite(
        AnalysisPrivateDirectory directory, string name, bool replacement, CancellationToken cancellation,
        long? maximumBytes = null, bool comparison = false)
    {
        ArgumentNullException.ThrowIfNull(directory);
        var store = new AnalysisPrivateInventoryStore(directory, leaveOpen: false);
        try
        {
            // A cap, when given, must be 1 byte to 8 GiB; null leaves the 8 GiB default in
            // GuardedWriteStream.
            if (maximumBytes is not null and (< 1 or > 8_589_934_592L)) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
            if (replacement)
            {
                if (!AnalysisPrivateNames.IsReplacementPayload(name))
                    throw new ArgumentException("A generated private replacement payload name is required.", nameof(name));
            }
            else if (comparison) ValidateComparisonName(name);
            else ValidateName(name);
            store.Guard(); cancellation.ThrowIfCancellationRequested();
            var file = directory.CreateStaging();
            try { return new DatasetWrite(store, file, name, cancellation, directory.Space, maximumBytes); }
            catch { AnalysisIo.CloseOnWorker(file); throw; }
        }
        catch { AnalysisIo.CloseOnWorker(store); throw; }
    }

    /// <summary>
    /// Publishes 1 byte to 8 MiB of metadata, using the same staged publish as inventories. The
    /// name is first passed through AnalysisPrivateNames.Metadata.
    /// </summary>
    internal long WriteMetadataNew(string name, byte[] bytes, CancellationToken cancellation)
    {
        AnalysisPrivateNames.Metadata(name);
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length is < 1 or > 8 * 1024 * 1024) throw new InvalidDataException("Private analysis metadata exceeds its size limit.");
        return WriteNew(name, stream => stream.Write(bytes), cancellation);
    }

    /// <summary>
    /// Reads a metadata file whole into memory. The caller's maximum must lie between 1 byte and 8
    /// MiB.
    /// </summary>
    internal byte[] ReadMetadata(string name, CancellationToken cancellation, int maximum = 8 * 1024 * 1024)
    {
        AnalysisPrivateNames.Metadata(name);
        if (maximum is < 1 or > 8 * 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(maximum));
        lock (_gate)
        {
            Guard(); cancellation.ThrowIfCancellationRequested();
            var file = directory.OpenRead(name);
            using var opened = new AnalysisWorkerClose(file);
            file.Verify();
            // The length reported on open must be within 1 and maximum.
            if (file.Stream.Length is < 1 || file.Stream.Length > maximum) throw new InvalidDataException("Private analysis metadata exceeds its size limit.");
            using var guarded = new GuardedReadStream(file.Stream, () => { Guard(); file.Verify(); }, cancellation);
            using var copy = new MemoryStream();
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = guarded.Read(buffer)) != 0)
            {
                // The running total is re-checked on every chunk, so a file yielding more bytes
                // than its reported length still stops at maximum. With maximum 100 and 90 bytes
                // copied, a 20-byte read throws because 20 > 10.
                if (read > maximum - copy.Length) throw new InvalidDataException("Private analysis metadata exceeds its size limit.");
                copy.Write(buffer, 0, read);
            }
            // One more guard and verify after the last read, before the bytes are returned.
            Guard(); file.Verify();
            return copy.ToArray();
        }
    }

    /// <summary>
    /// Raw directory listing taken under the lock after Guard, with no name filtering.
    /// </summary>
    internal string[] Entries(CancellationToken cancellation)
    {
        lock (_gate)
        {
            Guard(); cancellation.ThrowIfCancellationRequested();
            return directory.Entries(cancellation);
        }
    }

    /// <summary>
    /// Writes to a staging file and publishes it under name, returning the bytes written. The steps
    /// run in order: write through a 64 KiB buffer, flush the buffer, re-check and flush the file,
    /// re-check again, then call PublishNew.
    /// </summary>
    private long WriteNew(string name, Action<Stream> write, CancellationToken cancellation)
    {
        lock (_gate)
        {
            Guard();
            cancellation.ThrowIfCancellationRequested();
            // Separates two kinds of failure. Those before publishing are rethrown unchanged;
            // those after publishing was attempted are wrapped as
            // AnalysisPublicationUncertainException, because the named file may already exist.
            var publishAttempted = false;
            try
            {
                var file = directory.CreateStaging();
                using var opened = new AnalysisWorkerClose(file);
                using var guarded = new GuardedWriteStream(
                    file.Stream, () => { Guard(); file.Verify(); }, directory.Space, cancellation);
                // The inner block flushes and disposes the buffer before the file is flushed, so
                // every buffered byte has reached the staging file first.
                using (var buffered = new BufferedStream(guarded, 64 * 1024))
                {
                    write(buffered);
                    buffered.Flush();
                }
                cancellation.ThrowIfCancellationRequested();
                Guard();
                file.Verify();
                // file.Flush sits between two rounds of cancellation, guard and verify checks, so
                // a cancellation seen after flushing still stops before publishing.
                file.Flush();
                cancellation.ThrowIfCancellationRequested();
                Guard();
                file.Verify();
                try
                {
                    file.PublishNew(name);
                    publishAttempted = true;
                }
                catch (AnalysisPublicationUncertainException)
                {
                    publishAttempted = true;
                    throw;
                }
                // Written is read before the streams are disposed, and a throw during that
                // disposal still becomes an uncertain-publication error.
                return guarded.Written;
            }
            catch (AnalysisPublicationUncertainException) { throw; }
            catch (Exception ex) when (publishAttempted) { throw new AnalysisPublicationUncertainException(name, ex); }
        }
    }

    /// <summary>
    /// The name must meet all of these: 7 to 120 UTF-16 characters, ending in .fcdsa (so at least
    /// one character precedes the six-character suffix), accepted by AnalysisNames.IsOrdinaryChild,
    /// at most 240 bytes in UTF-8, and free of unpaired surrogates.
    /// </summary>
    public static void ValidateName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (name.Length is < 7 or > 120 || !name.EndsWith(".fcdsa", StringComparison.Ordinal) ||
            !AnalysisNames.IsOrdinaryChild(name) || Encoding.UTF8.GetByteCount(name) > 240 || !WellFormedText(name))
            throw new ArgumentException("Choose a portable filename of at most 120 characters ending in .fcdsa.", nameof(name));
    }

    /// <summary>
    /// Walks the string rune by rune. Rune.TryGetRuneAt fails on a lone high or low surrogate,
    /// which makes the text invalid, while a valid pair advances the index by two.
    /// </summary>
    internal static bool WellFormedText(string value)
    {
        int index = 0;
        while (index < value.Length)
        {
            if (!Rune.TryGetRuneAt(value, index, out var rune)) return false;
            index += rune.Utf16SequenceLength;
        }
        return true;
    }

    internal static DatasetRead BeginDatasetRead(
        AnalysisPrivateDirectory directory, string name, CancellationToken cancellation) =>
        BeginRead(directory, name, false, cancellation);

    internal static DatasetRead BeginReplacementRead(
        AnalysisPrivateDirectory directory, string name, CancellationToken cancellation) =>
        BeginRead(directory, name, true, cancellation);

    internal static DatasetRead BeginComparisonRead(AnalysisPrivateDirectory directory, string name, CancellationToken cancellation) =>
        BeginRead(directory, name, false, cancellation, comparison: true);

    /// <summary>
    /// Mirrors BeginWrite: it checks the name rule, opens the file, verifies it and requires at
    /// most 8 GiB. The returned DatasetRead owns both the store and the file.
    /// </summary>
    private static DatasetRead BeginRead(
        AnalysisPrivateDirectory directory, string name, bool replacement, CancellationToken cancellation, bool comparison = false)
    {
        ArgumentNullException.ThrowIfNull(directory);
        var store = new AnalysisPrivateInventoryStore(directory, leaveOpen: false);
        try
        {
            if (replacement)
            {
                if (!AnalysisPrivateNames.IsReplacementPayload(name)) throw new ArgumentException("A generated private replacement payload is required.", nameof(name));
            }
            else if (comparison) ValidateComparisonName(name);
            else ValidateName(name);
            store.Guard(); cancellation.ThrowIfCancellationRequested();
            var file = directory.OpenRead(name);
            try
            {
                file.Verify();
                if (file.Stream.Length is < 0 or > 8_589_934_592L) throw new InvalidDataException("Inventory exceeds 8 GiB.");
                return new DatasetRead(store, file, cancellation);
            }
            catch { AnalysisIo.CloseOnWorker(file); throw; }
        }
        catch { AnalysisIo.CloseOnWorker(store); throw; }
    }

    /// <summary>
    /// Called before store operations and on each guarded read, write chunk and flush. Disposal is
    /// checked first, then any admission refusal (its message becomes an
    /// InvalidOperationException), then the directory itself.
    /// </summary>
    private void Guard()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (AnalysisAdmission.Refusal() is { } refusal) throw new InvalidOperationException(refusal);
        directory.Verify();
    }

    /// <summary>
    /// Repeated calls do nothing. Taking _gate makes Dispose wait for any running operation, and
    /// the directory is closed only when the store owns it.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            if (!leaveOpen) AnalysisIo.CloseOnWorker(directory);
        }
    }

    /// <summary>
    /// Forwards every call to the store's directory after checking its own closed flag, the owner's
    /// Guard and the source's Verify. Dispose only sets the flag and never closes the source, which
    /// stays owned by the store.
    /// </summary>
    private sealed class BorrowedDirectory : AnalysisPrivateDirectory
    {
        private AnalysisPrivateInventoryStore? owner;
        private AnalysisPrivateDirectory? source;
        private bool _closed;
        public BorrowedDirectory(AnalysisPrivateInventoryStore owner,AnalysisPrivateDirectory source) { this.owner = owner; this.source = source; }
        internal override void Verify() { ObjectDisposedException.ThrowIf(_closed, this); owner!.Guard(); source!.Verify(); }
        internal override (UInt128 BudgetBytes, UInt128 AvailableBytes) Space() { Verify(); return source!.Space(); }
        internal override AnalysisPrivateFile CreateStaging() { Verify(); return source!.CreateStaging(); }
        internal override AnalysisPrivateScratchFile CreateScratch() { Verify(); return source!.CreateScratch(); }
        internal override AnalysisPrivateFile OpenRead(string name) { Verify(); return source!.OpenRead(name); }
        internal override AnalysisPrivateFile OpenMaintenance(string name) { Verify(); return source!.OpenMaintenance(name); }
        internal override AnalysisPrivateFile OpenReplacementFile(string name) { Verify(); return source!.OpenReplacementFile(name); }
        internal override string[] Entries(CancellationToken cancellation) { Verify(); return source!.Entries(cancellation); }
        public override bool MatchesRoot(IAnalysisBackend root) { Verify(); return source!.MatchesRoot(root); }
        public override void Dispose() { _closed = true; }
    }

    /// <summary>
    /// Base for the non-seekable wrappers. Check throws on cancellation and then runs the supplied
    /// verify callback, and Flush checks before flushing. Position can be read but not set.
    /// </summary>
    private abstract class GuardedStream(Stream inner, Action verify, CancellationToken cancellation)
        : Stream
    {
        protected readonly Stream Inner = inner;
        protected void Check()
        {
            cancellation.ThrowIfCancellationRequested();
            verify();
        }
        public override bool CanSeek => false;
        public override long Length => Inner.Length;
        public override long Position { get => Inner.Position; set => throw new NotSupportedException(); }
        public override void Flush() { Check(); Inner.Flush(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    private sealed class GuardedWriteStream(
        Stream inner,
        Action verify,
        Func<(UInt128 Capacity, UInt128 Free)> space,
        CancellationToken cancellation,
        long? maximumBytes = null) : GuardedStream(inner, verify, cancellation)
    {
        public long Written { get; private set; }
        public override bool CanRead => false;
        public override bool CanWrite => true;
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // The whole buffer is tested against the remaining budget before any byte is written,
            // so an oversized write fails with no partial output. The budget is maximumBytes, or 8
            // GiB when none is set, and an explicit cap raises
            // AnalysisInventoryWriteLimitException carrying that cap.
            if (buffer.Length > (maximumBytes ?? 8_589_934_592L) - Written)
            {
                if (maximumBytes is { } maximum) throw new AnalysisInventoryWriteLimitException(maximum);
                throw new IOException("The inventory file limit was reached.");
            }
            // Writes in chunks of at most 64 KiB, each after Check and a fresh space query;
            // 150,000 bytes become chunks of 65,536, 65,536 and 18,928. Written grows per chunk,
            // so a failure on a later chunk leaves the earlier chunks written and counted.
            while (!buffer.IsEmpty)
            {
                Check();
                var count = Math.Min(buffer.Length, 65_536);
                var value = space();
                // Refuses the chunk on zero capacity, on free space larger than capacity, or when
                // free space would fall below the reserve once this chunk is written.
                if (value.Capacity == 0 || value.Free > value.Capacity || value.Free < AnalysisPrivateInventoryStore.RequiredReserve(value.Capacity) + (uint)count)
                    throw new IOException("Not enough private destination space remains above the analysis reserve.");
                Inner.Write(buffer[..count]);
                Written += count;
                buffer = buffer[count..];
            }
        }
    }

    private sealed class GuardedReadStream(
        Stream inner,
        Action verify,
        CancellationToken cancellation) : GuardedStream(inner, verify, cancellation)
    {
        public override bool CanRead => true;
        public override bool CanWrite => false;
        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public override int Read(Span<byte> buffer)
        {
            // Each read checks first and asks the inner stream for at most 64 KiB, so callers may
            // receive fewer bytes than they requested.
            Check();
            return Inner.Read(buffer[..Math.Min(buffer.Length, 65_536)]);
        }
        public override void Write(byte[] buffer, int offset, int count)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Incremental write to a staging file. Callers write through Stream and FlushBatch; Prepare
    /// then flushes and rewinds the file so PreparedStream can read it back, and PublishPrepared
    /// publishes it once. It owns its store, hence its directory, and its file.
    /// </summary>
    internal sealed class DatasetWrite : IAnalysisScratchOwned, IDisposable, IAnalysisInventoryWriteSink
    {
        private readonly AnalysisPrivateInventoryStore _store;
        private AnalysisPrivateFile? _file;
        private readonly string _name;
        private readonly CancellationToken _cancel;
        private readonly GuardedWriteStream _guarded;
        private BufferedStream? _buffer;
        private bool _prepared;
        private bool _published;

        /// <summary>
        /// Stream is usable only before Prepare and before Dispose.
        /// </summary>
        internal Stream Stream => _prepared ? throw new InvalidOperationException("The prepared inventory is immutable.") : _buffer ?? throw new ObjectDisposedException(nameof(DatasetWrite));
        Stream IAnalysisInventoryWriteSink.Stream => Stream;
        void IAnalysisInventoryWriteSink.FlushBatch() => FlushBatch();
        internal Stream PreparedStream => _prepared ? (_file ?? throw new ObjectDisposedException(nameof(DatasetWrite))).Stream : throw new InvalidOperationException("Prepare the inventory before reading it.");
        internal long Bytes => _guarded.Written;
        internal string PublishedIdentity => _published ? (_file ?? throw new ObjectDisposedException(nameof(DatasetWrite))).PublishedIdentity : throw new InvalidOperationException("The prepared inventory has not been published.");

        internal void Verify()
        {
            _store.Guard(); (_file ?? throw new ObjectDisposedException(nameof(DatasetWrite))).Verify();
        }

        internal DatasetWrite(
            AnalysisPrivateInventoryStore store,
            AnalysisPrivateFile file,
            string name,
            CancellationToken cancellation,
            Func<(UInt128 Capacity, UInt128 Free)> space,
            long? maximumBytes = null)
        {
            _store = store;
            _file = file;
            _name = name;
            _cancel = cancellation;
            _guarded = new GuardedWriteStream(file.Stream, () => { store.Guard(); file.Verify(); }, space, cancellation, maximumBytes);
            _buffer = new BufferedStream(_guarded, 64 * 1024);
        }

        /// <summary>
        /// Pushes buffered bytes into the guarded stream, so the space and verify checks run here
        /// rather than on every small write.
        /// </summary>
        internal void FlushBatch() { _cancel.ThrowIfCancellationRequested(); _buffer!.Flush(); }

        internal AnalysisInventoryReceipt Commit(Guid inventoryId)
        {
            // Commit publishes with the cancellation token given at construction.
            Prepare();
            return PublishPrepared(inventoryId, _cancel);
        }

        internal void Prepare()
        {
            var file = _file ?? throw new ObjectDisposedException(nameof(DatasetWrite));
            // A second Prepare only re-verifies; it does not flush again.
            if (_prepared) { Verify(); return; }
            _cancel.ThrowIfCancellationRequested();
            _buffer!.Flush();
            _cancel.ThrowIfCancellationRequested();
            _store.Guard();
            file.Verify();
            file.Flush();
            _cancel.ThrowIfCancellationRequested();
            _store.Guard();
            file.Verify();
            // Rewinds the underlying file stream directly, because the guarded stream refuses to
            // set Position; this lets PreparedStream read from the start.
            file.Stream.Position = 0;
            _prepared = true;
        }

        internal AnalysisInventoryReceipt PublishPrepared(Guid inventoryId, CancellationToken cancellation)
        {
            // Publishing needs a prepared write that has never been published, and a non-empty id.
            if (!_prepared || _published || inventoryId == Guid.Empty)
                throw new InvalidOperationException("Only one prepared inventory can be published once.");
            var file = _file ?? throw new ObjectDisposedException(nameof(DatasetWrite));
            cancellation.ThrowIfCancellationRequested(); _store.Guard(); file.Verify();
            try { file.PublishNew(_name); _published = true; }
            catch (AnalysisPublicationUncertainException)
            {
                // An uncertain publication still counts as published, so a retry is refused and
                // PublishedIdentity becomes available.
                _published = true;
                throw;
            }
            return new AnalysisInventoryReceipt(inventoryId, _name, _guarded.Written);
        }

        public void Dispose()
        {
            // Dispose drops the buffer without flushing, so only bytes pushed by FlushBatch or
            // Prepare reach the file.
            _buffer = null;
            try
            {
                // The exchange lets only the first call dispose the file. The store is disposed on
                // every call, which its own Dispose tolerates.
                if (Interlocked.Exchange(ref _file, null) is not { } file) return;
                file.Dispose();
            }
            finally
            {
                _store.Dispose();
            }
        }
    }

    /// <summary>
    /// Read counterpart of DatasetWrite. It exposes the file through a GuardedReadStream and owns
    /// its store and file, releasing them the same way.
    /// </summary>
    internal sealed class DatasetRead : AnalysisInventoryInput
    {
        private readonly AnalysisPrivateInventoryStore _store;
        private AnalysisPrivateFile? _file;

        internal override Stream Stream { get; }

        internal DatasetRead(AnalysisPrivateInventoryStore store, AnalysisPrivateFile file, CancellationToken cancellation)
        {
            _store = store;
            _file = file;
            Stream = new GuardedReadStream(file.Stream, () => { store.Guard(); file.Verify(); }, cancellation);
        }

        internal override void Verify() { _store.Guard(); (_file ?? throw new ObjectDisposedException(nameof(DatasetRead))).Verify(); }
        internal override string Identity => (_file ?? throw new ObjectDisposedException(nameof(DatasetRead))).Identity;

        public override void Dispose()
        {
            try
            {
                if (Interlocked.Exchange(ref _file, null) is not { } file) return;
                file.Dispose();
            }
            finally
            {
                _store.Dispose();
            }
        }
    }

    /// <summary>
    /// The reserve is 1% of capacity rounded up, at least 256 MiB and at most 2 GiB. At 100 GiB
    /// capacity, 1% is exactly 1 GiB; at 10 GiB, 1% is about 102 MiB, so 256 MiB applies; at 1 TiB
    /// it would be about 10 GiB, so 2 GiB applies. Below 256 MiB capacity the reserve exceeds
    /// capacity, so every write chunk is refused.
    /// </summary>
    internal static UInt128 RequiredReserve(UInt128 capacity) =>
        UInt128.Min(2UL * 1024 * 1024 * 1024,
            UInt128.Max(256UL * 1024 * 1024, capacity / 100 +
                (capacity % 100 == 0 ? (UInt128)0 : 1)));
}
