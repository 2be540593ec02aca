/*
 * Totals one analysis metric over an indexed graph by running a resumable state machine in small
 * batches on a device I/O scheduler, so one summary never holds the device for long. The path pass
 * counts included files and settles the Files and FileSize metrics on its own. The other metrics
 * also walk object cohorts in key order, group consecutive cohorts that share a key, and count
 * each included file alias. OnDisk then collects storage-component facts per object group and per
 * directory before totalling them. All progress lives in instance fields, so Step must be called
 * repeatedly until the stage reaches Done.
 */
namespace LanteZo.Core.Analysis;

using System.Collections.Immutable;
using System.Diagnostics;
using LanteZo.Core.Threading;

/// <summary>
/// The identity and taint are copied from the reader header, so the summary names the session it
/// was computed from.
/// </summary>
public sealed record AnalysisDatasetSummary(
    SessionIdentity Identity,
    AnalysisMetric Metric,
    AnalysisTotals Totals,
    AnalysisTaint Taint);

internal sealed class AnalysisDatasetSummarizer
{
    /// <summary>
    /// Order of stages: Paths, then Done for Files and FileSize; otherwise Objects, Aliases and
    /// Facts repeat per object, and only OnDisk goes on to Directories and DirectoryOwner.
    /// </summary>
    private enum Stage { Paths, Objects, Aliases, Facts, Directories, DirectoryOwner, Done }

    private const int PathIndex = 0, ObjectIdentityIndex = 1, ObjectAliasIndex = 2, FactIndex = 3;

    // At most two summaries compute at once, which bounds the scheduler queue.
    private static readonly SemaphoreSlim Summaries = new(2, 2);
    private readonly AnalysisIndexedGraphReader _reader;
    private readonly AnalysisMetric _metric;
    private Stage _stage;
    /// <summary>
    /// _path and _object are 1-based row numbers; _alias, _fact and _directoryAt are 0-based
    /// positions inside the ranges held in _aliases, _facts and _directories.
    /// </summary>
    private ulong _path = 1, _object = 1, _alias, _fact, _directoryAt;
    private AnalysisIndexRange _aliases, _facts, _directories;
    /// <summary>
    /// _first is the first object in the current group that has an included file path, and the
    /// others are compared against it for length changes.
    /// </summary>
    private AnalysisObject? _current, _first;
    private byte[]? _identity;
    private string? _version;
    /// <summary>
    /// The current fields cover one object's included file aliases; the group fields add them up
    /// across every object that shares a cohort key.
    /// </summary>
    private ulong _currentPaths, _groupPaths;
    private uint _currentRoots, _groupRoots;
    private bool _changed, _conflictingComponents;
    private AnalysisNode? _directory;
    private StorageFact? _pendingDirectoryFact;
    private readonly Dictionary<string, StorageFact> _components = new(
        StringComparer.Ordinal);
    private readonly Dictionary<MeasurementState, ulong> _missing = [];
    /// <summary>
    /// Holds one set of basis ids per header root, in the same order as Header.Roots, and is used
    /// to check storage completeness.
    /// </summary>
    private readonly HashSet<string>[] _bases;
    private int _basisEntries;
    /// <summary>
    /// Verified-identity sizes go into _known and unverified ones into _unverified; the two are
    /// kept apart until the result is built.
    /// </summary>
    private UInt128 _known, _unverified;
    private ulong _count;

    private AnalysisDatasetSummarizer(AnalysisIndexedGraphReader reader, AnalysisMetric metric)
    {
        _reader = reader;
        _metric = metric;
        _bases = [.. reader.Header.Roots.Select(_ => new HashSet<string>(StringComparer.Ordinal))];
    }

    internal static async Task<AnalysisDatasetSummary> RunAsync(
        AnalysisIndexedGraphReader reader,
        AnalysisMetric metric,
        DeviceIoScheduler io,
        AnalysisIoDevices device,
        CancellationToken cancellation)
    {
        // The slot is released in finally, so a cancelled or failing summary still frees it.
        await Summaries.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            return await ComputeAsync(reader, metric, io, device, cancellation)
                .ConfigureAwait(false);
        }
        finally { Summaries.Release(); }
    }

    private static async Task<AnalysisDatasetSummary> ComputeAsync(
        AnalysisIndexedGraphReader reader,
        AnalysisMetric metric,
        DeviceIoScheduler io,
        AnalysisIoDevices device,
        CancellationToken cancellation)
    {
        var state = new AnalysisDatasetSummarizer(reader, metric);
        while (state._stage != Stage.Done)
        {
            // Each Run executes one batch: at most 512 steps, stopping early once the estimated
            // cost reaches 262144 bytes or 20 ms pass, for example after 256 path rows of 1024
            // bytes each.
            await AnalysisIo.Run(io, device, token =>
            {
                int steps = 0;
                long bytes = 0;
                var timer = Stopwatch.StartNew();
                while (state._stage != Stage.Done && steps++ < 512 &&
                    bytes < 262144L)
                {
                    token.ThrowIfCancellationRequested();
                    bytes += state.Step(token);
                    if (timer.ElapsedMilliseconds >= 20)
                        break;
                }
                return true;
            }, cancellation).ConfigureAwait(false);
        }
        cancellation.ThrowIfCancellationRequested();
        // Roots whose basis sets are empty are ignored, so with sets {a}, {} and {a} the storage
        // is complete, and with {a} and {b} it isn't.
        var populated = state._bases.Where(basis => basis.Count != 0).ToArray();
        bool storageComplete = metric != AnalysisMetric.OnDisk || populated.Length < 2 ||
            populated.Skip(1).All(basis => basis.SetEquals(populated[0]));
        // When storage is incomplete both byte totals are reported as 0, but the file count and
        // missing counts are kept.
        return new(reader.Header.Identity, metric, new(
            storageComplete ? state._known : 0,
            storageComplete ? state._unverified : 0,
            state._count,
            state._missing.ToImmutableDictionary(),
            storageComplete),
            reader.Header.Taint);
    }

    // Each call advances by one record and returns its estimated byte cost.
    private long Step(CancellationToken token)
    {
        switch (_stage)
        {
            case Stage.Paths:
                // The bound is inclusive because path rows are numbered from 1.
                if (_path > _reader.Count(PathIndex))
                {
                    // Files and FileSize are fully answered by the path rows, so the object stages
                    // are skipped.
                    _stage = _metric == AnalysisMetric.FileSize || _metric == AnalysisMetric.Files
                        ? Stage.Done : Stage.Objects;
                    return 1;
                }
                var path = _reader.ReadPathRow(_path++, token);
                if (path.Kind == AnalysisKind.File && path.IncludedByPolicy)
                {
                    // Every included file is counted, whatever the metric.
                    _count = checked(_count + 1);
                    if (_metric == AnalysisMetric.Files) Add(1, 1, false);
                    else if (_metric == AnalysisMetric.FileSize)
                    {
                        // A missing object is an unsupported measurement, never a zero.
                        var logical = path.ObjectId is null ? null : Object(path.ObjectId, token);
                        Measure(logical?.LogicalLength
                            ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported), 1, false);
                    }
                    else if (path.ObjectId is null)
                        Missing(MeasurementState.Unsupported, 1);
                }
                // The cost estimate counts the name at two bytes per character plus the raw name
                // bytes.
                return 1024L + path.Name.Length * 2L +
                    path.RawName.Length;

            case Stage.Objects:
                if (_object > _reader.ObjectCohortCount)
                {
                    // The last group has no following key to end it, so it is flushed here.
                    FinishGroup();
                    if (_metric == AnalysisMetric.OnDisk)
                    {
                        // The directory facts come back in one range, and consecutive facts with
                        // the same DirectoryId are treated as one directory.
                        _directories = _reader.Find(
                            FactIndex, [1], true, token);
                        _directoryAt = 0;
                        _stage = Stage.Directories;
                    }
                    else _stage = Stage.Done;
                    return 1;
                }
                var cohort = _reader.ReadObjectCohort(_object++, token);
                // A group lasts as long as consecutive cohorts carry byte-equal keys; the previous
                // group is finished when the key changes.
                if (_identity is null || !_identity.AsSpan().SequenceEqual(cohort.Key))
                {
                    FinishGroup(); _identity = cohort.Key;
                }
                _current = _reader.ReadObject(cohort.Value, token);
                _currentPaths = 0; _currentRoots = 0;
                _aliases = _reader.Aliases(_current.Id, token); _alias = 0;
                _stage = Stage.Aliases;
                return 1024L + cohort.Key.Length +
                    (_current.VersionEvidence?.Length ?? 0) * 2L;

            case Stage.Aliases:
                if (_alias < _aliases.Count)
                {
                    var entry = _reader.ReadIndex(
                        ObjectAliasIndex, _aliases.First + _alias++, token);
                    var p = _reader.ReadPathRowRecord(entry.Value, token);
                    if (p.Node.Kind == AnalysisKind.File && p.Node.IncludedByPolicy)
                    {
                        _currentPaths = checked(_currentPaths + 1);
                        // Each root contributes one bit, so an alias under root 2 sets 0b100.
                        _currentRoots |= 1u << p.RootIndex;
                    }
                    return 1024L +
                        p.Node.Name.Length * 2L + p.Node.RawName.Length;
                }
                // An object with no included file alias does not enter the group and does not
                // affect change detection.
                if (_currentPaths == 0) { _stage = Stage.Objects; return 1; }
                if (_first is null) _first = _current;
                else _changed |= _first.LogicalLength != _current!.LogicalLength;
                if (_current!.VersionEvidence is { } version)
                {
                    if (_version is null) _version = version;
                    else _changed |= _version != version;
                }
                _groupPaths = checked(_groupPaths + _currentPaths); _groupRoots |= _currentRoots;
                // Only OnDisk needs per-object storage facts; the other metrics go straight to the
                // next cohort.
                if (_metric != AnalysisMetric.OnDisk) { _stage = Stage.Objects; return 1; }
                _facts = _reader.Find(FactIndex, AnalysisGraphKeys.FactOwner(_current.Id, null), false, token);
                _fact = 0; _stage = Stage.Facts;
                return 1;

            case Stage.Facts:
                // Finishing an object's facts does not finish the group, because the next cohort
                // may share its key.
                if (_fact == _facts.Count) { _stage = Stage.Objects; return 1; }
                var fact = _reader.ReadFact(
                    _reader.ReadIndex(FactIndex, _facts.First + _fact++, token).Value, token);
                Component(fact);
                return FactBytes(fact);

            case Stage.Directories:
                if (_directoryAt == _directories.Count)
                {
                    FinishDirectory(); _stage = Stage.Done; return 1;
                }
                var df = _reader.ReadFact(
                    _reader.ReadIndex(FactIndex, _directories.First + _directoryAt++, token).Value, token);
                long cost = FactBytes(df);
                // This is also true for the first directory fact, when no directory has been
                // loaded yet.
                if (_directory?.Id != df.DirectoryId)
                {
                    FinishDirectory();
                    // The owning directory is read in its own step.
                    _pendingDirectoryFact = df;
                    _stage = Stage.DirectoryOwner;
                    return cost;
                }
                if (_directory.IncludedByPolicy) Component(df);
                return cost;

            case Stage.DirectoryOwner:
                // DirectoryOwner is only entered with a pending fact; reaching it without one
                // means the graph is invalid.
                var directoryFact = _pendingDirectoryFact ?? throw AnalysisIndexedGraph.Invalid();
                _directory = _reader.ReadPath(directoryFact.DirectoryId!.Value, token);
                if (_directory.IncludedByPolicy) Component(directoryFact);
                _pendingDirectoryFact = null;
                _stage = Stage.Directories;
                return 1024L + _directory.Name.Length * 2L +
                    _directory.RawName.Length;
            default:
                throw new InvalidOperationException("Unknown analysis summary stage.");
        }
    }

    private AnalysisObject? Object(string id, CancellationToken token)
    {
        var r = _reader.Find(ObjectIdentityIndex, AnalysisGraphKeys.Text(id), false, token);
        if (r.Count == 0) return null;
        // An object identity must map to at most one object row; duplicates make the graph
        // invalid.
        if (r.Count != 1) throw AnalysisIndexedGraph.Invalid();
        return _reader.ReadObject(_reader.ReadIndex(ObjectIdentityIndex,
            r.First, token).Value, token);
    }

    private void Component(StorageFact fact)
    {
        // A repeated component id is not added again, but any difference in basis, measurement,
        // method or include set (compared in ordinal order) marks the group as conflicting.
        if (_components.TryGetValue(fact.ComponentId, out var existing))
        {
            _conflictingComponents |= existing.BasisId != fact.BasisId ||
                existing.Measurement != fact.Measurement || existing.Method != fact.Method ||
                !existing.Includes.Order(StringComparer.Ordinal).SequenceEqual(
                    fact.Includes.Order(StringComparer.Ordinal));
            return;
        }
        // Distinct components per group or directory are capped at 256.
        if (_components.Count >= 256)
            throw new IOException("The analysis summary component limit was reached.");
        _components.Add(fact.ComponentId, fact);
    }

    private void FinishGroup()
    {
        if (_first is not null)
        {
            bool uncertain = _first.VerifiedIdentity is null;
            // A verified identity is counted once, and an unverified group is counted once per
            // path: for 3 paths of 100 bytes that is 300 unverified bytes, against 100 known bytes
            // if verified.
            ulong factor = uncertain ? _groupPaths : 1;
            if (_changed) Missing(MeasurementState.Changed, factor);
            else if (_metric == AnalysisMetric.UniqueFileSize)
                Measure(_first.LogicalLength, factor, uncertain);
            else Components(factor, uncertain, _groupRoots);
        }
        // Per-group state is cleared even when no object was counted, so the next key starts
        // fresh.
        _first = null; _version = null; _components.Clear();
        _groupPaths = 0; _groupRoots = 0; _changed = _conflictingComponents = false;
    }

    private void FinishDirectory()
    {
        var d = _directory;
        if (d is not null && d.IncludedByPolicy)
        {
            // The directory's root id is turned into its header index, which gives the bit passed
            // to Components.
            int index = -1;
            for (int i = 0; i < _reader.Header.Roots.Length; i++)
                if (_reader.Header.Roots[i].Id == d.RootId) { index = i; break; }
            if (index < 0) throw AnalysisIndexedGraph.Invalid();
            // A directory counts once, and it is uncertain when it has no observed identity.
            Components(1, d.ObservedIdentity is null, 1u << index);
        }
        _directory = null; _components.Clear(); _conflictingComponents = false;
    }

    private void Components(ulong factor, bool uncertain, uint roots)
    {
        // Conflicting observations stop the summary instead of picking one of them.
        if (_conflictingComponents) throw new InvalidDataException("Conflicting component observations.");
        var selected = AnalysisAggregate.SelectComponents([.. _components.Values]);
        // If no component is selected, the owner is recorded as unsupported, weighted by the same
        // factor.
        if (selected.Count == 0) Missing(MeasurementState.Unsupported, factor);
        foreach (var fact in selected)
        {
            // The basis id is recorded under every root bit set in roots, and the 8192 cap covers
            // all roots together.
            for (int i = 0; i < _bases.Length; i++)
                if ((roots & 1u << i) != 0 && !_bases[i].Contains(fact.BasisId))
                {
                    if (_basisEntries >= 8192)
                        throw new IOException("The analysis summary measurement-basis limit was reached.");
                    _bases[i].Add(fact.BasisId);
                    _basisEntries++;
                }
            Measure(fact.Measurement, factor, uncertain);
        }
    }

    private void Measure(AnalysisMeasurement measurement, ulong factor, bool uncertain)
    {
        if (measurement.IsKnown) Add(measurement.Value!.Value, factor, uncertain);
        else Missing(measurement.State, factor);
    }

    private void Missing(MeasurementState state, ulong count)
    {
        // Missing counts are weighted by the factor and checked, so an overflow throws instead of
        // wrapping.
        _missing[state] = checked(_missing.GetValueOrDefault(state) + count);
    }

    private void Add(UInt128 value, ulong factor, bool uncertain)
    {
        // Both the product and the running totals use checked arithmetic, so an overflow throws.
        var term = checked(value * factor);
        if (uncertain) _unverified = checked(_unverified + term);
        else _known = checked(_known + term);
        // The combined total must also fit in UInt128, even though the result stores the two parts
        // separately.
        _ = checked(_known + _unverified);
    }

    private static long FactBytes(StorageFact fact) =>
        1024L + fact.Includes.Sum(s => 32L + s.Length * 2L);
}
