/*
 * Writes Windows origin evidence records while tracking the highest declared zone among them, and
 * can re-read such evidence to recompute the same required origin. An aggregation is single use:
 * add records, then complete it once. A failed Add or Complete, or a finished completion, makes
 * every later Add or Complete throw, and Dispose releases the writer.
 */
using System.IO;

namespace LanteZo.Core.Archives;

public sealed record ArchiveWindowsOriginAggregate(
    ArchiveOriginEvidenceScope Scope,
    ArchiveOriginSnapshot RequiredOrigin,
    ArchiveOriginEvidenceInfo Evidence);

public sealed class ArchiveWindowsOriginAggregation : IDisposable
{
    private readonly ArchiveOriginEvidenceWriter writer;
    private readonly State state = new();
    private bool failed;
    private bool completed;
    private bool disposed;

    public ArchiveOriginEvidenceScope Scope => writer.Scope;

    public ArchiveWindowsOriginAggregation(
        Stream ownedEvidenceOutput,
        ArchiveOriginEvidenceScope scope,
        CancellationToken cancellationToken = default)
    {
        writer = new ArchiveOriginEvidenceWriter(ownedEvidenceOutput, scope, cancellationToken);
    }

    /// <summary>
    /// The record is written before it is counted; if either step throws, the aggregation is marked
    /// failed.
    /// </summary>
    public void Add(ArchiveOriginEvidenceRecord record)
    {
        EnsureLive();
        try
        {
            writer.Append(record);
            state.Add(record);
        }
        catch
        {
            failed = true;
            throw;
        }
    }

    public ArchiveWindowsOriginAggregate Complete()
    {
        EnsureLive();
        try
        {
            // The required origin is computed before the writer is completed, so a failure here
            // leaves the evidence unfinished.
            ArchiveOriginSnapshot required = state.Result();
            ArchiveOriginEvidenceInfo evidence = writer.Complete();
            completed = true;
            return new ArchiveWindowsOriginAggregate(Scope, required, evidence);
        }
        catch
        {
            failed = true;
            throw;
        }
    }

    /// <summary>
    /// Reads the evidence back through a reader that must report completion with exactly the
    /// expected info, and returns the origin derived the same way as Complete.
    /// </summary>
    public static ArchiveWindowsOriginAggregate Review(
        Stream ownedEvidenceInput,
        ArchiveOriginEvidenceInfo expected,
        ArchiveOriginEvidenceScope scope,
        CancellationToken cancellationToken = default)
    {
        using ArchiveOriginEvidenceReader reader = new(
            ownedEvidenceInput,
            expected,
            scope,
            cancellationToken);
        State state = new();
        while (reader.ReadNext() is { } record)
        {
            state.Add(record);
        }
        if (!reader.IsComplete || reader.VerifiedInfo != expected)
        {
            throw ArchiveOriginEvidenceWriter.Invalid();
        }
        return new ArchiveWindowsOriginAggregate(scope, state.Result(), expected);
    }

    private void EnsureLive()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (failed || completed)
        {
            throw ArchiveOriginEvidenceWriter.Invalid();
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        writer.Dispose();
    }

    /// <summary>
    /// Keeps the parsed mark of the last Original-kind record and the highest zone declared by any
    /// record.
    /// </summary>
    private sealed class State
    {
        private ArchiveWindowsOriginZone? original;
        private int maximum;
        private bool marked;

        public void Add(ArchiveOriginEvidenceRecord record)
        {
            ArchiveWindowsOriginZone parsed = ArchiveWindowsOriginZone.Parse(record.Origin);
            if (record.Kind == ArchiveOriginSourceKind.Original)
            {
                original = parsed;
            }
            if (parsed.DeclaredZone is { } zone)
            {
                marked = true;
                maximum = Math.Max(maximum, zone);
            }
        }

        /// <summary>
        /// Example: an absent original plus inputs declaring zones 2 and 3 give a zone-only mark of
        /// 3; if no record declares a zone, the mark is absent.
        /// </summary>
        public ArchiveOriginSnapshot Result()
        {
            if (!marked)
            {
                return ArchiveOriginSnapshot.Absent(ArchiveOriginFormat.WindowsZoneIdentifier);
            }
            return original is null || original.IsAbsent
                ? ArchiveWindowsOriginZone.ZoneOnly(maximum)
                : original.RaiseTo(maximum);
        }
    }
}
