/*
 * The code exposes an indexed graph revision as read-only metadata records and a disposable
 * dataset. The two metadata records copy their fields straight from a node or object. The page
 * record describes a slice of rows by offset and total. The dataset builds its descriptor once
 * from the revision header and counts, then sends lease acquisition and disposal through one owned
 * I/O wrapper.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public sealed record AnalysisPathMetadata(
    ulong Id,
    string RootId,
    ulong ParentId,
    string Name,
    AnalysisKind Kind,
    string ObjectId,
    bool? Sparse,
    bool? Compressed,
    bool? Cloud,
    MeasurementState MetadataState,
    bool IncludedByPolicy,
    string NameEncoding,
    ImmutableArray<byte> RawName,
    AnalysisObservationTimes Times,
    string ObservedIdentity)
{
    internal static AnalysisPathMetadata From(AnalysisNode n) =>
        new(n.Id, n.RootId, n.ParentId, n.Name, n.Kind, n.ObjectId, n.Sparse,
            n.Compressed, n.Cloud, n.MetadataState, n.IncludedByPolicy,
            n.NameEncoding, n.RawName, n.Times, n.ObservedIdentity);
}

public sealed record AnalysisObjectMetadata(string Id, string VerifiedIdentity,
    AnalysisMeasurement LogicalLength, AnalysisMeasurement LinkCount,
    DateTimeOffset? ModifiedUtc, string VersionEvidence, ulong ModifiedPrecisionTicks)
{
    internal static AnalysisObjectMetadata From(AnalysisObject o) =>
        new(o.Id, o.VerifiedIdentity, o.LogicalLength, o.LinkCount, o.ModifiedUtc,
            o.VersionEvidence, o.ModifiedPrecisionTicks);
}

public sealed record AnalysisDatasetPage<T>(ulong Offset, ulong Total, ImmutableArray<T> Rows)
{
    /// <summary>
    /// The checked addition throws OverflowException rather than wrapping; for example, Offset 10
    /// with 5 rows gives 15.
    /// </summary>
    public ulong NextOffset => checked(Offset + (ulong)Rows.Length);
    /// <summary>
    /// With Total 15 and NextOffset 15 this is false, so the caller stops paging.
    /// </summary>
    public bool HasMore => NextOffset < Total;
}

public sealed class AnalysisDataset : IAsyncDisposable
{
    private readonly AnalysisOwnedDatasetIo<AnalysisIndexedGraphRevision> _owned;
    private readonly DeviceIoScheduler _io;
    private readonly AnalysisIoDevices _device;
    private readonly AnalysisScratchBudget _scratchReservations;
    public AnalysisDatasetDescriptor Descriptor { get; }
    /// <summary>
    /// The budget object is taken from the revision, so this reflects reservations made against
    /// that revision.
    /// </summary>
    internal long ScratchReservedBytes => _scratchReservations.ReservedBytes;

    internal AnalysisDataset(AnalysisIndexedGraphRevision revision, DeviceIoScheduler io,
        AnalysisIoDevices device)
    {
        ArgumentNullException.ThrowIfNull(revision);
        ArgumentNullException.ThrowIfNull(io);
        ArgumentNullException.ThrowIfNull(device);
        var header = revision.Header;
        _io = io;
        _device = device;
        // The descriptor is fixed at construction, and the four counts come from revision.Count
        // with indices 0 to 3. Missing coverage details throw InvalidDataException, so no dataset
        // is built without them.
        Descriptor = new AnalysisDatasetDescriptor(
            header.Identity,
            header.Roots,
            header.Policy,
            header.Phase,
            header.Coverage,
            header.Freshness,
            header.Origin,
            header.Taint,
            header.Persistence,
            revision.Count(0),
            revision.Count(1),
            revision.Count(2),
            revision.Count(3),
            header.IssueTotals,
            header.BoundaryTotals,
            header.CoverageDetails ?? throw new InvalidDataException(
                "Indexed coverage was not validated."));
        _owned = new AnalysisOwnedDatasetIo<AnalysisIndexedGraphRevision>(revision, io, device);
        _scratchReservations = revision.ScratchReservations;
    }

    /// <summary>
    /// Each call runs revision.Acquire inside the wrapper's RunAsync and pairs the result with the
    /// cached Descriptor, scheduler and devices.
    /// </summary>
    public Task<AnalysisDatasetLease> AcquireAsync(CancellationToken cancellation = default)
        => _owned.RunAsync((revision, _) =>
            new AnalysisDatasetLease(revision.Acquire(), Descriptor, _io, _device),
            cancellation);

    /// <summary>
    /// Disposal is handed to the same wrapper that runs acquisitions.
    /// </summary>
    public ValueTask DisposeAsync() => _owned.DisposeAsync();
}
