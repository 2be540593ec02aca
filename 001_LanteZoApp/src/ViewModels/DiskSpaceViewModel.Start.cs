using System.Collections.Immutable;
using LanteZo.App.Services;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Platform.Windows.Analysis;

namespace LanteZo.App.ViewModels;

// Starting a scan: the typed locations are opened as sources, a location that resolves elsewhere
// is shown for review first, then the acquisition starts the session, its progress is tracked and
// the result is published when the session completes.
public sealed partial class DiskSpaceViewModel
{
    private readonly Func<string, IAnalysisBackend>? _prepareSource;
    private ImmutableArray<string> _reviewedTargets = ImmutableArray<string>.Empty;

    /// <summary>A model whose single location is opened by <paramref name="prepare"/> instead of the default source.</summary>
    internal DiskSpaceViewModel(AppServices services, Func<string, IAnalysisBackend> prepare, bool indexedStorage)
        : this(services, indexedStorage) => _prepareSource = prepare;

    /// <summary>Where the prepared locations resolve to; null when nothing is prepared.</summary>
    internal string? ResolvedTargets { get; private set; }

    /// <summary>Completes once the rolling history of the finished session has been recorded.</summary>
    internal Task HistoryObservation { get; private set; } = Task.CompletedTask;

    /// <summary>Opens one location as the analysis source of this platform.</summary>
    private static IAnalysisBackend Prepare(string path) =>
        OperatingSystem.IsWindows() ? new WindowsAnalysisBackend(path) : new UnixAnalysisBackend(path);

    /// <summary>
    /// Opens the locations and starts the scan. A location that resolves elsewhere than typed stops
    /// the start until the same locations are started again with the same resolution; a reviewed
    /// current source starts only when <paramref name="reviewCurrentSource"/> accepts it.
    /// </summary>
    private async Task StartAnalysisAsync(IReadOnlyList<string> roots, FastNtfsRequest? fast,
        ImmutableArray<AnalysisFolderExclusion> exclusions, bool usePanelFilter, bool usePrivateIndex = false,
        Func<string, CancellationToken, Task<bool>>? reviewCurrentSource = null, CancellationToken cancellation = default)
    {
        if (_disposed || IsPreparing || _session is not null) return;
        if (_services is null) throw new InvalidOperationException("A scan requires its owning I/O scheduler.");
        if (LocationCountProblem(roots) is { } countProblem) { SetStatus(countProblem); return; }
        exclusions = exclusions.IsDefault ? ImmutableArray<AnalysisFolderExclusion>.Empty : exclusions;
        if (fast is not null)
        {
            var refusal = FastNtfsUnavailableReason
                ?? (exclusions.Length != 0 ? FastNtfsFolderExclusionsReason
                : roots.Count != 1 ? "Fast NTFS reads one volume location at a time. " + StandardOnly : null);
            if (refusal is not null) { SetStatus(refusal); return; }
        }
        var input = roots.Select(root => TypedRoot(root.Trim())).ToImmutableArray();
        // A second start of the locations under review re-opens them and proceeds only when they
        // still resolve as reviewed.
        var reviewed = _session is null && input.SequenceEqual(_preparedInput) ? _reviewedTargets : ImmutableArray<string>.Empty;
        await ReleaseUnstartedAsync();
        _reviewedTargets = ImmutableArray<string>.Empty;
        _preparationCancel = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _selectionLifetime.Token);
        var token = _preparationCancel.Token;
        PanelFilter = usePanelFilter ? OfferedPanelFilter : null;
        SetStatus("Opening the locations…");
        AnalysisSession? session = null;
        try
        {
            foreach (var root in input)
            {
                RememberPreparationDevice(PathUtil.GetDeviceKey(root));
                var prepare = _prepareSource ?? Prepare;
                _prepared.Add(await AnalysisIo.Run(_services.Io, PathUtil.GetDeviceKey(root), _ => prepare(root), token));
            }
            _preparedInput = input;
            var resolved = _prepared.Select(source => source.Root.CanonicalLocator).ToImmutableArray();
            ResolvedTargets = string.Join(Environment.NewLine, _prepared.Select(source => "Resolved: " + source.Root.DisplayLocator));
            if (reviewCurrentSource is not null)
            {
                if (!await reviewCurrentSource(resolved[0], token)) { await ReleaseUnstartedAsync(); SetStatus("The current item was not scanned."); return; }
            }
            else if (!reviewed.SequenceEqual(resolved, PathUtil.SafetyComparer)
                && input.Where((root, index) => !PathUtil.SafetyComparer.Equals(PathUtil.NormalizeForCompare(Path.GetFullPath(root)), PathUtil.NormalizeForCompare(resolved[index]))).Any())
            {
                // The sources stay prepared for review; starting the same locations again scans them.
                _reviewedTargets = resolved;
                SetStatus("A location resolves to another place. Review the resolved locations, then start again to scan them.");
                return;
            }
            _acquisition = await AnalysisIndexedAcquisition.PrepareAsync(_services, token, _indexedStorage || usePrivateIndex, RememberPreparationDevice);
            _privateStorageUnavailable = _acquisition.MemoryPreparationNotice is not null;
            var progress = new LatestProgress(_services.Ui, OnScanProgress);
            StartScanProgress();
            if (fast is not null)
            {
                var scan = await _acquisition.PrepareNtfsAsync(resolved[0], fast.Owner, token);
                if (!await fast.Confirm(new FastNtfsScopeReview(input[0], scan.Source.Root.DisplayLocator, Components), token))
                {
                    await AnalysisIo.ReleaseAsync(_services.Io, scan.Source);
                    await ReleaseUnstartedAsync();
                    _scanStarted = false;
                    SetStatus("Fast NTFS analysis was not started.");
                    return;
                }
                await ReleaseUnstartedSourcesAsync();
                session = _acquisition.StartNtfs(scan, progress, Components);
                _fastNtfs = true;
            }
            else
            {
                session = _acquisition.Start(_prepared.ToArray(), progress, Components, exclusions);
                // The session owns the sources from here.
                _prepared.Clear();
            }
        }
        catch (Exception error) when (error is OperationCanceledException && token.IsCancellationRequested
            || error is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException or ArgumentException)
        {
            _scanStarted = false;
            // A release failure is kept in _bindingCloseError, which closing the tab reports.
            try { await ReleaseUnstartedAsync(); } catch (Exception release) when (ReferenceEquals(release, _bindingCloseError)) { }
            if (!_disposed) SetStatus(error is OperationCanceledException ? "Stopped before the scan started." : error.Message);
            return;
        }
        finally
        {
            _preparationCancel?.Dispose();
            _preparationCancel = null;
            _preparationDevice = null;
        }
        _preparedInput = ImmutableArray<string>.Empty;
        ResolvedTargets = null;
        await FollowScanAsync(_acquisition, session, input, "Scanning…");
    }

    /// <summary>
    /// Takes a started session of the acquisition as this model's scan, and publishes its result
    /// once it completes.
    /// </summary>
    private async Task FollowScanAsync(AnalysisIndexedAcquisition acquisition, AnalysisSession session,
        ImmutableArray<string> roots, string status)
    {
        _session = session;
        _runtimeRoots = roots;
        _runtimeComponents = Components;
        Phase = AnalysisPhase.Running;
        SetContinuityNotice(acquisition.Profile);
        SetStatus(status);
        using (_actualWork.Enter())
        {
            try { await session.Completion; }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                if (!_disposed) SetStatus(error is OperationCanceledException ? "The scan stopped." : "The scan failed: " + error.Message);
            }
        }
        if (_disposed) return;
        Phase = session.Snapshot().Phase;
        SourceCloseFailures = session.SourceCloseFailures;
        _scanClock.Stop();
        HistoryObservation = ObserveHistoryAsync(acquisition);
        Dirty = true;
        await RebuildAsync(true);
        if (session.Completion.IsCompletedSuccessfully) SetStatus(PhaseLabel(Phase) + ".");
    }

    /// <summary>Releases the prepared sources the fast scan does not read, which hold its volume's own handle.</summary>
    private async Task ReleaseUnstartedSourcesAsync()
    {
        var prepared = _prepared.ToArray();
        _prepared.Clear();
        await Task.WhenAll(prepared.Select(ReleasePreparedSourceAsync));
    }

    /// <summary>Shows the newest progress of the first scan; the poll rebuilds its live result.</summary>
    private void OnScanProgress(AnalysisProgress progress)
    {
        if (_disposed || IsRescanning) return;
        TrackScanProgress(progress);
        Phase = progress.Phase;
        _previewLimited = progress.PreviewLimited;
        SourceCloseFailures = progress.SourceCloseFailures;
        Dirty = true;
        Changed?.Invoke();
    }
}
