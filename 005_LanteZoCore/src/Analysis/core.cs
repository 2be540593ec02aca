/*
 * Provides a sorted row index over published scratch storage, plus a per-profile capacity owner
 * built from numbered token files. AnalysisSortedIndex hands out readers, and each reader owns a
 * lease and an open row vector that it binary-searches for exact-key or prefix ranges.
 * AnalysisFileProfileCapacity grows or shrinks its held units by opening, verifying and locking
 * token files in a private directory. Close failures are sticky: they are recorded, the owner is
 * held by a quarantine, and later calls report them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace LanteZo.Core.Analysis;

internal sealed class AnalysisSortedIndex : IAnalysisScratchOwned, IDisposable
{
    /// <summary>
    /// The arena is disposed with this index; end is the position passed to the arena whenever a
    /// reader's lease is captured.
    /// </summary>
    AnalysisScratchArena arena; AnalysisScratchVectorPublication publication; long end; readonly object _gate;
    bool _disposed;
    public AnalysisSortedIndex(AnalysisScratchArena arena, AnalysisScratchVectorPublication publication, long end)
    { this.arena = arena; this.publication = publication; this.end = end; _gate = new(); }
    internal ulong Count => publication.Count;
    /// <summary>
    /// Holding the gate keeps a reader from being opened during or after Dispose; the caller owns
    /// and must dispose the returned reader.
    /// </summary>
    internal AnalysisSortedIndexReader Acquire() { lock (_gate) { ObjectDisposedException.ThrowIf(_disposed, this); return AnalysisSortedIndexReader.Open(publication, arena.CapturePublished(end)); } }
    /// <summary>
    /// A second call returns without doing anything.
    /// </summary>
    public void Dispose() { lock (_gate) { if (_disposed) return; _disposed = true; arena.Dispose(); } }
}
/// <summary>
/// Owns a checked lease and exactly one open vector reader. Row 0 remains invalid.
/// </summary>
internal sealed class AnalysisSortedIndexReader : IAnalysisScratchOwned, IDisposable
{
    readonly AnalysisScratchVectorPublication _publication;
    readonly AnalysisScratchCheckpoint _lease;
    readonly AnalysisScratchVectorCheckpoint _rows;
    readonly object _gate = new();
    bool _disposed;
    internal ulong Count => _rows.Count;
    AnalysisSortedIndexReader(AnalysisScratchVectorPublication publication, AnalysisScratchCheckpoint lease, AnalysisScratchVectorCheckpoint rows)
    { _publication = publication; _lease = lease; _rows = rows; }
    /// <summary>
    /// Open takes ownership of the lease: if opening the rows or building the reader fails, the
    /// partial rows and the lease are both disposed before rethrowing.
    /// </summary>
    internal static AnalysisSortedIndexReader Open(AnalysisScratchVectorPublication publication, AnalysisScratchCheckpoint lease)
    {
        AnalysisScratchVectorCheckpoint? rows = null;
        try { rows = publication.Open(lease); return new(publication, lease, rows); }
        catch { rows?.Dispose(); lease.Dispose(); throw; }
    }
    internal AnalysisSortEntry Read(ulong id, CancellationToken cancellation = default)
    { lock (_gate) { Guard(); return AnalysisExternalSort.Decode(_rows.Read(id, cancellation)); } }
    /// <summary>
    /// Builds a separate reader over the same publication with a lease from RetainReader; each
    /// reader must be disposed on its own.
    /// </summary>
    internal AnalysisSortedIndexReader Retain() { lock (_gate) { Guard(); return Open(_publication, _lease.RetainReader()); } }
    internal AnalysisIndexRange FindRange(ReadOnlySpan<byte> key, CancellationToken cancellation = default) => Range(key, false, cancellation);
    internal AnalysisIndexRange PrefixRange(ReadOnlySpan<byte> key, CancellationToken cancellation = default) => Range(key, true, cancellation);
    AnalysisIndexRange Range(ReadOnlySpan<byte> key, bool prefix, CancellationToken cancellation)
    {
        // Keys over this length are rejected, and an exact search needs a non-empty key. An empty
        // prefix truncates every entry to zero bytes, so all rows compare equal and the range is
        // (1, Count).
        if (key.Length > 131136 || (!prefix && key.IsEmpty)) throw new ArgumentOutOfRangeException(nameof(key));
        lock (_gate)
        {
            Guard();
            // The range is a start row and a count: the lower bound is the first key not below the
            // search key, the upper bound the first key above it. With rows 1..4 holding
            // "a","b","b","c" and key "b", first is 2, last is 4, giving (2, 2); an absent key
            // gives count 0 at its insertion point.
            ulong first = Bound(key, prefix, false, cancellation), last = Bound(key, prefix, true, cancellation);
            return new(first, last - first);
        }
    }
    ulong Bound(ReadOnlySpan<byte> key, bool prefix, bool upper, CancellationToken cancellation)
    {
        // Searches the half-open span [1, Count+1) because row 0 is invalid; returning Count+1
        // means every row sorts before the key. Rows must be in ascending byte order of key.
        ulong low = 1, high = Count + 1;
        while (low < high)
        {
            cancellation.ThrowIfCancellationRequested(); ulong mid = low + (high - low) / 2;
            var entry = AnalysisExternalSort.Decode(_rows.Read(mid, cancellation));
            // For a prefix, the entry key is cut to the search key's length, so "abc" against "ab"
            // gives 0 and counts as a match, while a shorter "a" sorts below "ab".
            int diff = (prefix ? entry.Key.AsSpan(0, Math.Min(entry.Key.Length, key.Length)) : entry.Key.AsSpan()).SequenceCompareTo(key);
            // For the upper bound, equal entries are also skipped, so the search lands just past
            // the last match.
            if (diff < 0 || (upper && diff == 0)) low = mid + 1; else high = mid;
        }
        return low;
    }
    void Guard() => ObjectDisposedException.ThrowIf(_disposed, this);
    /// <summary>
    /// Rows are closed before the lease, and the lease is disposed even if closing the rows throws.
    /// </summary>
    public void Dispose() { lock (_gate) { if (_disposed) return; _disposed = true; try { _rows.Dispose(); } finally { _lease.Dispose(); } } }
}
/// <summary>Exclusive per-profile owner.</summary>
internal sealed class AnalysisFileProfileCapacity : IDisposable
{
    const int Slots = 32; AnalysisPrivateDirectory _directory; AnalysisPrivateInventoryStore _store;
    /// <summary>
    /// _failure keeps the first close or unconfirmed failure; once it is set, SetUnits and repeated
    /// Dispose throw it. _rejectedOwner keeps a token whose close failed reachable.
    /// </summary>
    Guid _profile; AnalysisResourceQuarantine _quarantine; AnalysisPrivateFile? _rejectedOwner;
    Exception? _failure; bool _disposed;
    internal int Units { get; private set; }
    /// <summary>
    /// A non-null slot is counted in Units; a slot stays held when its close fails.
    /// </summary>
    readonly AnalysisPrivateFile?[] _held = new AnalysisPrivateFile?[Slots];
    readonly Exception?[] _closeFailures = new Exception?[Slots];
    internal AnalysisFileProfileCapacity(AnalysisPrivateDirectory directory, Guid profile, AnalysisResourceQuarantine? quarantine = null)
    { _directory = directory; _profile = profile; _store = new(directory, true); _quarantine = quarantine ?? AnalysisResourceQuarantine.Shared;
      // Admission is refused when the stored profile identity differs from the one given.
      if (new AnalysisPrivateProfileState(_store).ReadExisting(default) != profile) throw new IOException("The retained private profile identity changed before capacity admission."); }
    internal bool SetUnits(int required)
    {
        ObjectDisposedException.ThrowIf(_disposed, this); if (required < 0 || required > Slots) throw new ArgumentOutOfRangeException(nameof(required));
        var failure = _failure; if (failure is not null) throw AnalysisCloseUnconfirmedException.From(failure);
        // Shrinking retires the highest occupied slots first and continues past failures, then
        // rethrows the first failure with its original stack. Asking for the current Units returns
        // true without change.
        if (required <= Units)
        {
            Exception? release = null;
            for (int slot = Slots - 1; slot >= 0 && Units > required; slot--)
                if (_held[slot] is not null) try { Retire(slot); } catch (Exception error) { release ??= error; }
            if (release is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(release).Throw();
            return true;
        }
        // Only slots gained in this call are tracked, so rollback never touches units held before
        // it.
        var optimistic = new List<int>(required - Units);
        try
        {
            for (int slot = 0; slot < Slots && Units < required; slot++)
                if (_held[slot] is null) {
                    // Units is raised before locking so that Retire's decrement balances it
                    // whether or not the lock succeeds.
                    var token = OpenToken(slot); _held[slot] = token; Units++;
                    bool locked;
                    try { locked = token.TryLockCapacity(); }
                    catch (Exception error) { try { Retire(slot); } catch (Exception rollback) { throw new AggregateException(error, rollback); } throw; }
                    // A slot that cannot be locked is closed at once and the scan moves on.
                    // Example: one unit held in slot 0 and required 3 tries slots 1, 2, 3 and
                    // onward, keeping locked ones until Units reaches 3.
                    if (locked) optimistic.Add(slot); else Retire(slot);
                }
            if (Units == required) return true;
        }
        catch (Exception failureDuringGrowth)
        {
            // Unconfirmed close failures are made sticky before the rollback runs.
            if (AnalysisCloseUnconfirmedException.IsPresent(failureDuringGrowth)) RetainFailure(failureDuringGrowth);
            List<Exception>? rollbackFailures = null;
            foreach (int slot in optimistic) try { Retire(slot); } catch (Exception e) { (rollbackFailures ??= [failureDuringGrowth]).Add(e); }
                // Rollback failures are reported together with the growth failure; otherwise the
                // growth failure is rethrown as is.
                if (rollbackFailures is not null) throw new AggregateException(rollbackFailures); throw;
        }
        // Too few lockable slots: every slot gained in this call is released and false is
        // returned, leaving Units where it started unless a release fails.
        Exception? releaseFailure = null; foreach (int slot in optimistic) { try { Retire(slot); } catch (Exception error) { releaseFailure ??= error; } }
        if (releaseFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(releaseFailure).Throw();
        return false;
    }
    AnalysisPrivateFile OpenToken(int slot)
    {
        string name = AnalysisPrivateNames.CapacityToken(slot);
        // The expected bytes bind the token to this profile and slot, with the slot in two digits,
        // so slot 7 gives "07".
        byte[] expected = Encoding.ASCII.GetBytes("LanteZo profile capacity v1\n" + _profile.ToString("N") + "\n" + slot.ToString("D2", CultureInfo.InvariantCulture) + "\n");
        AnalysisPrivateFile token;
        try { token = _directory.OpenRead(name); }
        catch (FileNotFoundException)
        {
            // A missing token is created. An IOException that is not close-unconfirmed is ignored
            // because the file is opened and verified next anyway; uncertain publication
            // propagates.
            try { _store.WriteMetadataNew(name, expected, CancellationToken.None); }
            catch (AnalysisPublicationUncertainException) { throw; }
            catch (IOException error) when (!AnalysisCloseUnconfirmedException.IsPresent(error)) { }
            token = _directory.OpenRead(name);
        }
        try
        {
            // Directory and token are verified before and after reading; a length or byte mismatch
            // rejects the token without changing the file.
            _directory.Verify(); token.Verify(); if (token.Stream.Length != expected.Length) throw Invalid();
            var data = new byte[expected.Length]; token.Stream.ReadExactly(data); _directory.Verify(); token.Verify();
            if (!data.AsSpan().SequenceEqual(expected)) throw Invalid();
            return token;
        }
        catch (Exception error)
        {
            // A rejected token is closed. If that close fails, the token is kept in _rejectedOwner
            // and the failure becomes sticky.
            try { AnalysisIo.CloseOnWorker(token); }
            catch (Exception closeFailure) { _rejectedOwner = token; RetainFailure(closeFailure); throw new AggregateException(error, closeFailure); }
            throw;
        }
    }
    static IOException Invalid() => new("The private profile capacity token is unsupported or invalid. Existing bytes were preserved.");
    void Retire(int slot)
    {
        // A slot whose close already failed is not retried and reports the recorded failure as
        // unconfirmed.
        var failure = _closeFailures[slot]; if (failure is not null) throw AnalysisCloseUnconfirmedException.From(failure);
        try { AnalysisIo.CloseOnWorker(_held[slot]); }
        catch (Exception error) { _closeFailures[slot] = error; RetainFailure(error); throw; }
        // The slot is freed and Units lowered only after a confirmed close.
        _held[slot] = null; Units--;
    }
    /// <summary>
    /// Only the first failure is kept, but each failure puts this owner on the quarantine.
    /// </summary>
    void RetainFailure(Exception error) { _failure ??= error; _quarantine.Hold(this); }
    public void Dispose()
    {
        // Each repeated Dispose rethrows the recorded failure.
        if (_disposed) { var f = _failure; if (f is not null) throw AnalysisCloseUnconfirmedException.From(f); return; }
        _disposed = true; List<Exception>? failures = null;
        // Slots with a recorded close failure are skipped; their failure arrives through _failure.
        for (int slot = Slots - 1; slot >= 0; slot--) if (_held[slot] is not null && _closeFailures[slot] is null)
                try { Retire(slot); } catch (Exception error) { (failures ??= []).Add(error); }
        try { _store.Dispose(); }
        catch (Exception error) { RetainFailure(error); (failures ??= []).Add(error); }
            GC.KeepAlive(_rejectedOwner);
            var failure = _failure;
            // The sticky failure is added only if it was not already collected, so it is reported
            // once.
            if (failure is not null && failures?.Contains(failure) != true) (failures ??= []).Add(failure);
            if (failures is not null) throw AnalysisCloseUnconfirmedException.From(failures.Count == 1 ? failures[0] : new AggregateException(failures));
    }
}
/// <summary>
/// Pairs a node and object with their relative path and allocation measurement; the remaining
/// parameters are optional, and RootMembership can only be set internally.
/// </summary>
public sealed record AnalysisFilterItem(AnalysisNode Node, AnalysisObject Object, string RelativePath, AnalysisMeasurement Allocation, Int128? Delta = null, string? Change = null, bool Stale = false, bool Unreadable = false, MeasurementState? ActiveState = null, bool? RelativePathTextAvailable = null, AnalysisDelta? ExactDelta = null)
{ internal IAnalysisRootMembership? RootMembership { get; init; } }
