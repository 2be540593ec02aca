/*
 * Builds, saves, reopens and imports comparisons between a previous and a current captured
 * inventory, and reports how much of the displayed tree's scope was actually read. Comparison work
 * retains references to both snapshots and the result, then hands them to ComparisonInputs,
 * ComparisonCapture or a new view model, clearing its locals so the finally blocks release only
 * what was not handed over. Each private-store operation enters the shared _actualWork scope and
 * runs through RunPrivateIoAsync, with a store opened and disposed inside that single call. Saving
 * records the name, id and applied view, and ComparisonHasTemporaryWork compares against them
 * later. Restoring rebuilds the result, replays the saved query, and rejects focus or chart
 * settings that do not fit the captured inputs.
 */
using System.IO.Compression;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanteZo.App.Services;
using LanteZo.Core.Analysis;
using LanteZo.Platform.Windows;

namespace LanteZo.App.ViewModels;

public sealed partial class DiskSpaceViewModel : IDisposable, IAnalysisSavedReferenceTarget
{
    /// <summary>
    /// Keeps only facts on the entity's directory nodes or on objects those nodes carry, summarizes
    /// components over that filtered snapshot, and renders each one as component · basis · state
    /// counts ordered by state key, for example "…, 1,200 A, 3 B" (N0 uses the current culture's
    /// group separator).
    /// </summary>
    private static ImmutableArray<string> ComparisonBases(AnalysisSnapshot? snapshot, AnalysisComparisonEntity? entity)
    {
        // A missing snapshot or entity yields an empty list instead of throwing.
        if (snapshot is null || entity is null) return [];
        var nodes = entity.NodeIds.ToHashSet();
        // Nodes without an object id add nothing; object ids are matched ordinally.
        var objects = snapshot.Nodes.Where(n => nodes.Contains(n.Id) && n.ObjectId is not null)
            .Select(n => n.ObjectId!).ToHashSet(StringComparer.Ordinal);
        // && binds tighter than ||, so a fact qualifies through either its directory or its
        // object.
        var facts = snapshot.Facts.Where(f =>
            f.DirectoryId is { } directory && nodes.Contains(directory) ||
            f.ObjectId is { } objectId && objects.Contains(objectId)).ToImmutableArray();
        // The with-expression gives Summarize a snapshot whose facts are only this entity's,
        // leaving every other member as it was.
        var components = AnalysisComponents.Summarize(snapshot with { Facts = facts });
        return components.Select(c =>
            AnalysisNames.Display(c.ComponentId, 256, false) + " · " +
            AnalysisNames.Display(c.BasisId, 256, false) + " · " +
            string.Join(", ", c.States.OrderBy(p => p.Key).Select(p => p.Value.ToString("N0") + " " + p.Key)))
            .ToImmutableArray();
    }
    /// <summary>
    /// Compares against the revision currently displayed, using the current Metric and no catalog
    /// entry, so the previous inventory is loaded by name.
    /// </summary>
    public async Task<DiskSpaceViewModel> CompareSavedAsync(
        string name, CancellationToken cancellation = default)
    {
        // The captured revision is disposed once the comparison returns; PrepareComparisonAsync
        // retains its own reference before then.
        using var revision = CaptureDisplayedRevision();
        return await CompareSavedAsync(name, null, revision, Metric, cancellation).ConfigureAwait(true);
    }
    internal async Task<DiskSpaceViewModel> CompareSavedAsync(
        string name,
        AnalysisSavedEntry? entry,
        AnalysisSnapshotLease captured,
        AnalysisMetric metric,
        CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var work = _actualWork.Enter();
        // The work scope covers both preparation and build, and the inputs are disposed after
        // BuildAsync whether it succeeds or throws.
        ComparisonInputs inputs = await PrepareComparisonAsync(name, entry, captured, metric, cancellation).ConfigureAwait(true);
        using (inputs) return await inputs.BuildAsync(null, cancellation).ConfigureAwait(true);
    }

    /// <summary>
    /// Pairs a freshly loaded previous inventory with a retained reference to the captured current
    /// one. The eligibility, admission and name checks all run before any I/O starts.
    /// </summary>
    internal async Task<ComparisonInputs> PrepareComparisonAsync(
        string name,
        AnalysisSavedEntry? entry,
        AnalysisSnapshotLease captured,
        AnalysisMetric metric,
        CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var work = _actualWork.Enter();
        if (!CanCompare) throw new InvalidOperationException("Choose a published inventory with private profile storage before comparing.");
        if (AnalysisAdmission.Refusal() is { } refusal) throw new InvalidOperationException(refusal);
        AnalysisPrivateInventoryStore.ValidateName(name);
        // Retaining lets the caller dispose its lease independently; previous stays null until the
        // load succeeds.
        var current = captured.Retain(); AnalysisInventory? previous = null; try
        {
            string path = _services.Paths.AnalysisSnapshotsDirectory;
            previous = await RunPrivateIoAsync(path, token =>
            {
                using var store = OpenPrivateStore(path);
                // A supplied catalog entry must carry the requested name; otherwise the load would
                // compare against the wrong file.
                if (entry is not null && entry.Name != name) throw new InvalidDataException("The selected comparison entry does not match its filename.");
                return entry is null ? store.Load(name, token) : new AnalysisSavedCatalog(store).Load(entry, token);
            }, cancellation).ConfigureAwait(true);
            // Checked after loading, so a canceled request never becomes inputs; the finally then
            // disposes the loaded inventory.
            cancellation.ThrowIfCancellationRequested();
            var inputs = new ComparisonInputs(_services, name, metric, current, previous);
            // Ownership passes to inputs, and clearing the locals keeps the finally from disposing
            // them; if the constructor throws, both are still released.
            current = null; previous = null; return inputs;
        }
        finally { previous?.Dispose(); current?.Dispose(); }
    }
    /// <summary>
    /// Not async, so the disposed and storage checks throw synchronously, before any task exists.
    /// </summary>
    internal Task<AnalysisOwnedComparisonMaintenanceCapture> PrepareSavedComparisonMaintenanceAsync(
        string name, CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!HasPrivateStorage) throw new InvalidOperationException("Private comparison storage is unavailable.");
        return AnalysisOwnedStoreAccess.PrepareComparisonAsync(_services, name, _actualWork, cancellation);
    }
    public string? SavedComparisonName { get; private set; }
    public bool CanSaveComparison => !_disposed && _comparisonReady && Comparison is not null && HasPrivateStorage && !IsSaving;
    /// <summary>
    /// Export does not need private storage, but it does need both captured snapshots, running I/O
    /// and no unconfirmed close.
    /// </summary>
    internal bool CanExportComparison => !_disposed && _comparisonReady && Comparison is not null && _comparisonPrevious is not null && _comparisonCurrent is not null && _services is not null && !_services.Io.IsStopped && !_actualWork.HasUnconfirmedClose && !IsSaving;
    internal bool ComparisonReady => !_disposed && _comparisonReady && Comparison is not null;
    /// <summary>
    /// Counts as temporary until a ready comparison has been saved under a name and neither the
    /// draft nor the view has changed since that save or restore.
    /// </summary>
    internal bool ComparisonHasTemporaryWork => !_comparisonReady || _comparisonDraftChanged || SavedComparisonName is null || ComparisonView != _savedComparisonView;
    internal void SetComparisonDraftChanged(bool changed)
    {
        // Ignored while no comparison is ready, so the flag cannot be set ahead of a result.
        if (ComparisonReady) _comparisonDraftChanged = changed;
    }
    internal void SetComparisonView(AnalysisComparisonView view)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The view must describe the metric of the comparison on display, not one that is still
        // being built.
        if (!_comparisonReady || Comparison?.Metric != view.Metric)
            throw new InvalidOperationException("Wait for the requested comparison metric before saving its display settings.");
        AnalysisComparisonView.Validate(view);
        ComparisonView = view;
    }
    internal AnalysisComparisonQueryResult? TakeRestoredComparisonQuery()
    {
        // One-shot handoff: the first call returns the restored query result and every later call
        // returns null.
        var result = _restoredComparisonQuery;
        _restoredComparisonQuery = null;
        return result;
    }
    /// <summary>
    /// forExport chooses which gate applies; the capture holds its own references to both snapshots
    /// and the result.
    /// </summary>
    internal ComparisonCapture CaptureComparison(bool forExport = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (forExport ? !CanExportComparison : !CanSaveComparison)
            throw new InvalidOperationException(forExport
                ? "Wait for an available captured comparison before exporting."
                : "Wait for an available comparison and private profile storage before saving.");
        AnalysisSnapshotLease? previous = null, current = null; AnalysisComparisonResult.ReadLease? result = null;
        try
        {
            // If any Retain or the constructor throws, the catch releases whatever was already
            // acquired, in reverse order, and rethrows.
            previous = _comparisonPrevious!.Retain(); current = _comparisonCurrent!.Retain();
            result = Comparison!.Retain();
            return new ComparisonCapture(previous, current, result, ComparisonView,
                _comparisonRootMapping!, ComparisonPreviousName ?? "", _comparisonPreviousRootIds!,
                _comparisonCurrentRootIds!);
        }
        catch { result?.Dispose(); current?.Dispose(); previous?.Dispose(); throw; }
    }
    public async Task<AnalysisComparisonReceipt?> SaveComparisonNewAsync(
        string name, CancellationToken cancellation = default)
    {
        using var captured = CaptureComparison();
        return await SaveComparisonNewAsync(name, captured, cancellation).ConfigureAwait(true);
    }
    /// <summary>
    /// Works from its own retained copy, so the caller may dispose the capture while the save is
    /// still running.
    /// </summary>
    internal async Task<AnalysisComparisonReceipt?> SaveComparisonNewAsync(
        string name, ComparisonCapture captured, CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var work = _actualWork.Enter();
        if (!HasPrivateStorage || IsSaving) throw new InvalidOperationException("Private comparison storage is unavailable or already saving.");
        AnalysisPrivateInventoryStore.ValidateComparisonName(name);
        using var copy = captured.Retain();
        string path = _services.Paths.AnalysisSnapshotsDirectory;
        // Setting IsSaving before the I/O turns CanSaveComparison and CanExportComparison false
        // for the whole save; the finally clears it and raises Changed unless the model was
        // disposed.
        IsSaving = true; SetStatus("Saving both captured inputs and the applied comparison view…");
        try
        {
            var receipt = await RunPrivateIoAsync(path, token =>
            {
                using var store = OpenPrivateStore(path);
                // A new Guid is generated on every save, and the receipt's comparison id is what
                // gets recorded afterward.
                return store.SaveComparisonNew(name, Guid.NewGuid(), copy.Previous.Snapshot,
                    copy.Current.Snapshot, copy.View, copy.Roots, copy.PreviousLabel, token,
                    copy.PreviousRootIds, copy.CurrentRootIds);
            }, cancellation).ConfigureAwait(true);
            // Recording the saved view clears ComparisonHasTemporaryWork until the view or draft
            // changes again.
            SavedComparisonName = receipt.Name; _savedComparisonView = copy.View;
            _savedComparisonId = receipt.ComparisonId;
            SetStatus("Saved " + AnalysisNames.Display(receipt.Name, 240, false) +
                ". Both captured inventories and the applied view are private; no source is connected.");
            return receipt;
        }
        catch (AnalysisPublicationUncertainException)
        {
            SetStatus("The comparison name was published, but durability is uncertain. Keep the file and inspect it before retrying."); throw;
        }
        catch (OperationCanceledException)
        {
            SetStatus("Comparison save canceled. No successful save is claimed."); throw;
        }
        catch
        {
            SetStatus("Comparison was not saved. Existing files are preserved; choose another name or retry."); throw;
        }
        finally
        {
            IsSaving = false; if (!_disposed) Changed?.Invoke();
        }
    }
    public async Task<ImmutableArray<string>> ReadSavedComparisonNamesAsync(CancellationToken cancellation = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var work = _actualWork.Enter();
        if (!HasPrivateStorage) throw new InvalidOperationException("Private comparison storage is unavailable.");
        string path = _services.Paths.AnalysisSnapshotsDirectory;
        return await RunPrivateIoAsync(path, token =>
        {
            using var store = OpenPrivateStore(path);
            return store.ComparisonNames(token);
        }, cancellation).ConfigureAwait(true);
    }
    /// <summary>
    /// The loaded comparison is disposed after restoring; the restore keeps what it needs by
    /// retaining its own references.
    /// </summary>
    public async Task<DiskSpaceViewModel> OpenSavedComparisonAsync(string name, CancellationToken cancellation = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var work = _actualWork.Enter();
        if (!HasPrivateStorage) throw new InvalidOperationException("Private comparison storage is unavailable.");
        AnalysisPrivateInventoryStore.ValidateComparisonName(name);
        string path = _services.Paths.AnalysisSnapshotsDirectory;
        var saved = await RunPrivateIoAsync(path, token =>
        {
            using var store = OpenPrivateStore(path);
            return store.LoadComparison(name, token);
        }, cancellation).ConfigureAwait(true);
        using (saved) return await RestoreComparisonAsync(_services, saved, name, cancellation).ConfigureAwait(true);
    }
    /// <summary>
    /// Restores with a null name, so the model gets no saved name or id, shows the imported status
    /// and reports temporary work.
    /// </summary>
    internal static async Task<DiskSpaceViewModel> ImportExternalComparisonAsync(
        AppServices services, string path, CancellationToken cancellation)
    {
        var saved = await AnalysisIndexedAcquisition.ReadExternalComparisonAsync(services, path, cancellation).ConfigureAwait(true);
        using (saved) return await RestoreComparisonAsync(services, saved, null, cancellation).ConfigureAwait(true);
    }
    /// <summary>
    /// Builds an independent view model from a saved comparison. Anything acquired is released if
    /// any later step fails.
    /// </summary>
    private static async Task<DiskSpaceViewModel> RestoreComparisonAsync(
        AppServices services, AnalysisSavedComparison saved, string? name, CancellationToken cancellation)
    {
        AnalysisSnapshotLease? before = null, now = null;
        AnalysisComparisonResult? result = null;
        DiskSpaceViewModel? model = null;
        try
        {
            // Retained so both snapshots outlive the saved comparison, which the caller disposes.
            before = saved.Previous.Retain(); now = saved.Current.Retain();
            var previous = before.Snapshot; var current = now.Snapshot;
            // The build runs on the thread pool; the token reaches Build, but it is not passed to
            // Task.Run itself.
            result = await Task.Run(() => AnalysisComparison.Build(previous, current, saved.View.Metric, saved.StructuralRoots, cancellation));
            cancellation.ThrowIfCancellationRequested();
            model = new DiskSpaceViewModel(services)
            {
                _comparisonPrevious = before,
                _comparisonCurrent = now,
                _comparisonRootMapping = saved.StructuralRoots,
                _comparisonPreviousRootIds = saved.PreviousRootDisplayIds,
                _comparisonCurrentRootIds = saved.CurrentRootDisplayIds,
                _comparisonReady = true,
                Comparison = result,
                ComparisonPreviousName = saved.PreviousLabel,
                ComparisonView = saved.View, _savedComparisonView = saved.View,
                SavedComparisonName = name, _savedComparisonId = name is null ? null : saved.ComparisonId,
                Metric = saved.View.Metric, Chart = "Table", Phase = AnalysisPhase.Offline,
                Status = name is null
                    ? "Imported comparison · offline observations. Sources are disconnected; differences are unverified metadata observations."
                    : "Saved offline comparison. Sources are disconnected; differences are metadata observations."
            };
            // The new model now holds these references, and clearing the locals keeps the finally
            // from disposing them a second time.
            now = null; before = null; result = null;
            if (!string.IsNullOrWhiteSpace(saved.View.Query))
            {
                // The saved query is replayed and its result is parked for
                // TakeRestoredComparisonQuery.
                model._restoredComparisonQuery = await model.QueryComparisonAsync(
                    saved.View.Query, saved.View.CaseSensitive, saved.View.QuerySide, cancellation).ConfigureAwait(true);
            }
            // A focus node of 0 means no focus; otherwise exactly one row on the chosen side must
            // contain it, and zero or several matches reject the file.
            if (saved.View.FocusNode is not 0 &&
                model.Comparison.Rows.Count(r => (saved.View.PreviousFocus ? r.Previous : r.Current)?.NodeIds
                    .Contains(saved.View.FocusNode) == true) != 1)
                throw new InvalidDataException("Saved comparison focus does not identify one accounting row.");
            if (saved.View.Chart != AnalysisComparisonChartMode.None)
            {
                using var chart = await model.BuildComparisonChartAsync(saved.View.PreviousChart, cancellation);
                // The scope must be explorable, and an "other:" scope must also have at least one
                // child in the rebuilt chart.
                if (!chart.CanExplore(saved.View.ChartScope) || saved.View.ChartScope.StartsWith("other:", StringComparison.Ordinal) && chart.ChildrenOf(saved.View.ChartScope).IsEmpty)
                    throw new InvalidDataException("Saved comparison chart scope is unavailable in its captured input.");
            }
            cancellation.ThrowIfCancellationRequested();
            // Clearing model before returning keeps the finally from disposing the instance handed
            // to the caller.
            var result_model = model; model = null; return result_model;
        }
        finally {
            model?.Dispose();
            result?.Dispose();
            before?.Dispose();
            now?.Dispose();
        }
    }
    /// <summary>
    /// Returns whether every folder in the selected scope was read, how many unread folders fall
    /// inside and outside that scope, and any whole-capture reason. With no tree it reports full
    /// coverage and zero counts.
    /// </summary>
    internal (bool AllFolders, int Visible, int Others, AnalysisPartialCapture? Capture) ScopeCoverage()
    {
        var tree = Tree;
        if (tree is null) return (true, 0, 0, null);
        string scope = Selection.Scope;
        var captured = WholeCapturePartial(tree.Snapshot);
        // Any whole-capture reason makes this false. For the root "scope" it depends on coverage
        // being None; otherwise the selected item must exist and not be namespace-incomplete.
        bool allFolders = captured is null && (
            scope == "scope"
                ? tree.Snapshot.Coverage == NamespaceCoverage.None
                : tree.Items.GetValueOrDefault(scope) is { NamespaceIncomplete: false });
        // Count the complete bounded issue projection, not the visible lazy rows.
        var unread = UnreadFolders(tree);
        int visible = unread.Count(folder => scope == "scope" ||
            IsWithin(tree, folder.ContextKey, scope));
        // For example, 5 unread folders with 2 inside the scope give Visible 2 and Others 3.
        return (allFolders, visible, unread.Length - visible, captured);
    }
    /// <summary>
    /// Returns the first reason that applies, in this priority order: none when coverage is None,
    /// then preview, failed, stopped, unknown enumeration, and finally unplaced issues.
    /// </summary>
    internal AnalysisPartialCapture? WholeCapturePartial(AnalysisSnapshot snapshot)
    {
        if (snapshot.Coverage == NamespaceCoverage.None)
            return null;
        if (_previewLimited && (IsIndexedRuntimePreview || _capturedPreviewNotice is not null))
            return AnalysisPartialCapture.Preview;
        if (snapshot.Phase == AnalysisPhase.Failed) return AnalysisPartialCapture.Failed;
        if (snapshot.Phase != AnalysisPhase.Completed) return AnalysisPartialCapture.Stopped;
        if (snapshot.CoverageDetails?.Qualification is { EnumerationKnown: false })
            return AnalysisPartialCapture.CoverageUnknown;
        // checked makes an overflowing total throw OverflowException instead of wrapping to a
        // small number.
        ulong modeled = snapshot.IssueTotals.Values.Aggregate(0UL, (sum, count) => checked(sum + count));
        // Unplaced when enumeration is still pending, the modeled totals exceed the listed issues,
        // or a node-less issue is anything other than Absent.
        if (snapshot.CoverageDetails is { EnumerationPending: > 0 } ||
            modeled > (ulong)snapshot.Issues.Length ||
                snapshot.Issues.Any(issue => issue.NodeId is null &&
                    issue.State != MeasurementState.Absent))
            return AnalysisPartialCapture.Unplaced;
        return null;
    }
    /// <summary>
    /// Cached by tree reference, so the list is rebuilt only when a different tree instance
    /// arrives. Collects each directory with a pending, non-boundary issue once, and only when the
    /// tree holds a directory item for its key.
    /// </summary>
    private ImmutableArray<(string ContextKey, ulong Directory)> UnreadFolders(AnalysisTree tree)
    {
        if (_unreadFolders is { Tree: var cached, Folders: var folders } && ReferenceEquals(cached, tree))
            return folders;
        var builder = ImmutableArray.CreateBuilder<(string ContextKey, ulong Directory)>();
        var seenDirectories = new HashSet<ulong>();
        foreach (var issue in tree.Snapshot.Issues)
        {
            // Short-circuiting means a directory is marked as seen only by a qualifying issue, so
            // an earlier non-pending issue does not hide a later pending one.
            if (issue.NodeId is not { } directoryId || issue.State != MeasurementState.Pending ||
                AnalysisCoverage.BoundaryKind(issue.Code) is not null || !seenDirectories.Add(directoryId))
                continue;
            string contextKey = AnalysisTree.Key(directoryId);
            if (tree.Items.GetValueOrDefault(contextKey) is { Kind: AnalysisKind.Directory })
                builder.Add((contextKey, directoryId));
        }
        _unreadFolders = (tree, builder.ToImmutable());
        return _unreadFolders.Value.Folders;
    }
    /// <summary>
    /// Invoked on the worker thread just before UnreadItems runs.
    /// </summary>
    internal Action? UnreadItemsProbe { get; set; }
    internal Task<(ImmutableArray<AnalysisUnreadItem> Visible, int More)> UnreadItemsAsync(
        CancellationToken cancellation = default)
    {
        var tree = Tree;
        // No tree gives an empty list and zero further items, without starting a task.
        if (tree is null) return Task.FromResult<(ImmutableArray<AnalysisUnreadItem>, int)>(([], 0));
        var probe = UnreadItemsProbe;
        // Tree and probe are read once on the calling thread, so the background work sees one
        // consistent tree; an already-canceled token keeps the task from starting.
        return Task.Run(() => { probe?.Invoke(); return UnreadItems(tree, cancellation); }, cancellation);
    }
}
