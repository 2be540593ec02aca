/*
 * Saves, lists, inspects and opens analysis inventories in the profile's private storage, and
 * hands a finished recorded scan result to another owner. Saving retains an extra reference on the
 * displayed snapshot's lease, so the live scan can keep publishing while the captured revision is
 * written. The Refusal and Can properties check the same conditions that the async methods check
 * again when they start: disposal, stopped storage, unconfirmed source closes, a published tree
 * with its lease, and a running save. All disk work goes through RunPrivateIoAsync. It cancels the
 * work when the storage device reports NotResponding, and it records every failure as an
 * unconfirmed close. Opening builds a new view model from the loaded inventory and reapplies the
 * saved view. When a saved root, folder, group or page is missing, it falls back and sets a status
 * notice.
 */
using System.Collections.Immutable;
using LanteZo.App.Services;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Threading;
namespace LanteZo.App.ViewModels;

/// <summary>A live session with two publication gates: status and an immutable snapshot.</summary>
public sealed partial class DiskSpaceViewModel : IDisposable, IAnalysisSavedReferenceTarget
{
    /// <summary>Selects the expected item and its containing, scanned folder. Replaces the scope that cannot contain it.</summary>
    internal bool GoToTypedLocation(string typed)
    {
        // Returns false and changes nothing when the model is closed, no tree is published, or the
        // typed text resolves to no item.
        if (_disposed || Tree is not { } tree || ResolveTypedLocation(typed) is not { } item) return false;
        // Only a folder the tree can explore becomes the scope itself; a file, or a folder that
        // can't be explored, is shown inside its parent instead.
        if (item.Kind == AnalysisKind.Folder && tree.CanExplore(item.Key))
        {
            // When the folder is already the scope nothing is navigated, yet the method still
            // reports success.
            if (item.Key != Selection.Scope) NavigateRows(item.Key, () => Selection.Navigate(item.Key));
        }
        else
        {
            string containing = item.ParentKey;
            // Inside the same parent only the focus moves; otherwise the anchor and focus are set
            // in the NavigateRows callback, after the navigation to the parent.
            if (containing == Selection.Scope) Focus(item.Key);
            else NavigateRows(containing, () => { Selection.Navigate(containing); SetTableAnchor(item.Key); Selection.SetFocus(item.Key); });
        }
        return true;
    }

    /// <summary>
    /// True only while SaveNewAsync is past its validation; it blocks a second save and any export.
    /// </summary>
    public bool IsSaving { get; private set; }
    /// <summary>
    /// Also feeds PrivateStorageRefusal. Once an unconfirmed close is recorded, private storage
    /// stays unavailable here.
    /// </summary>
    public bool HasPrivateStorage => _services is { Io.IsStopped: false }
        && !_privateStorageUnavailable && !_actualWork.HasUnconfirmedClose;
    public bool CanSave => !_disposed && HasPrivateStorage && Tree is not null && _lease is not null && !IsSaving;
    /// <summary>
    /// Unlike CanSave, export does not need prepared private storage, only running storage work, a
    /// published result and no running save.
    /// </summary>
    public bool CanExport => !_disposed && _services is { Io.IsStopped: false }
        && !_actualWork.HasUnconfirmedClose && Tree is not null && _lease is not null && !IsSaving;

    /// <summary>
    /// The checks run in order and only the first reason is returned. The result is null exactly
    /// when the model is open and HasPrivateStorage holds.
    /// </summary>
    internal string? PrivateStorageRefusal => _disposed ? "This analysis is closed."
        : _services is null ? "This window has no LanteZo profile to keep analyses in."
        : _services.Io.IsStopped ? "LanteZo is stopping its storage work."
        : _privateStorageUnavailable ? "This profile's private analysis storage could not be prepared, so this result stays in memory only."
        : _actualWork.HasUnconfirmedClose ? "Closing a source could not be confirmed. Keep these observations and restart LanteZo." : null;

    /// <summary>
    /// A missing tree or lease is reported first; only when both are present can a running save be
    /// the reason.
    /// </summary>
    private string? ResultRefusal => Tree is not null && _lease is not null
        ? (IsSaving ? "A save of this analysis is running." : null) : "Wait until the first results are shown.";

    /// <summary>
    /// Null exactly when CanSave is true: the storage reasons cover disposal and HasPrivateStorage,
    /// and the result reasons cover tree, lease and IsSaving.
    /// </summary>
    internal string? SaveRefusal => (PrivateStorageRefusal ?? ResultRefusal);
    /// <summary>
    /// Same order as PrivateStorageRefusal, minus the unprepared-storage case, so its null result
    /// matches CanExport.
    /// </summary>
    internal string? ExportRefusal => _disposed ? "This analysis is closed."
        : _services is null ? "This window has no LanteZo profile to export from."
        : _services.Io.IsStopped ? "LanteZo is stopping its storage work."
        : _actualWork.HasUnconfirmedClose ? "Closing a source could not be confirmed. Keep these observations and restart LanteZo."
        : ResultRefusal;
    public string? SavedInventoryName { get; private set; }
    public string? SavedDirectory => _services?.Paths.AnalysisSnapshotsDirectory;
    /// <summary>
    /// Falls back to the raw id when there is no display map or the map lacks that id.
    /// </summary>
    public string RootDisplayId(string rootId) => _rootDisplayIds?.GetValueOrDefault(rootId) ?? rootId;
    /// <summary>
    /// True only when the session id, epoch and revision of the displayed snapshot all equal those
    /// of the last saved copy.
    /// </summary>
    private bool DisplayedRevisionSaved => Tree is { } tree && _savedRevision is { } saved
        && tree.Snapshot.Identity.SessionId == saved.SessionId && tree.Snapshot.Identity.Epoch == saved.Epoch
        && tree.Snapshot.Identity.Revision == saved.Revision;

    /// <summary>
    /// Registers with the saved-reference tracker so that ForgetSavedReference can later clear this
    /// model's references.
    /// </summary>
    public DiskSpaceViewModel(AppServices services, AnalysisInventory inventory) : this(inventory.Snapshot)
    { _services = services; services.AnalysisSavedReferences.Track(this); _inventory = inventory; }

    /// <summary>
    /// A notice changes nothing unless both the id and the name match (names compared
    /// case-insensitively), so notices about other copies are ignored.
    /// </summary>
    void IAnalysisSavedReferenceTarget.ForgetSavedReference(Guid id, string name, bool comparison)
    {
        if (_disposed) return;
        if (comparison)
        {
            if (_savedComparisonId != id || !string.Equals(SavedComparisonName, name,
                StringComparison.OrdinalIgnoreCase)) return;
            _savedComparisonId = null; SavedComparisonName = null; _savedComparisonView = null;
        }
        else
        {
            if (_savedInventoryId != id || !string.Equals(SavedInventoryName, name,
                StringComparison.OrdinalIgnoreCase)) return;
            _savedInventoryId = null; SavedInventoryName = null; _savedRevision = null;
            // Only losing the inventory copy sets this flag; losing a comparison reference only
            // clears the comparison fields.
            _savedCopyLost = true;
        }
        SetStatus("These observations no longer have a confirmed saved copy. Save a new copy to keep them.");
    }

    /// <summary>
    /// Returns an extra retained reference to the current lease, which the caller must dispose; it
    /// throws before any revision is published.
    /// </summary>
    internal AnalysisSnapshotLease CaptureDisplayedRevision()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (Tree is null || _lease is null)
            throw new InvalidOperationException("Wait for a published analysis revision before saving.");
        return _lease.Retain();
    }

    /// <summary>Immutable filter/sort/group state for the displayed revision; not current mutable editor state.</summary>
    internal AnalysisSavedView PublishedReportView => _publishedView ?? throw new InvalidOperationException("Wait for a published report view.");

    public async Task<AnalysisInventoryReceipt> SaveNewAsync(string name, CancellationToken cancellation = default)
    {
        // The wrapper's lease is released after the inner save, which retains its own reference.
        using var revision = CaptureDisplayedRevision();
        return await SaveNewAsync(name, revision, cancellation);
    }

    internal async Task<AnalysisInventoryReceipt> SaveNewAsync(string name, AnalysisSnapshotLease captured, CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Entered before any check and held through the await until the method returns.
        using var actualWork = _actualWork.Enter();
        if (!HasPrivateStorage || IsSaving)
            throw new InvalidOperationException("Private inventory storage is unavailable or already saving.");
        if (AnalysisAdmission.Refusal() is { } profileRefusal)
            throw new InvalidOperationException(profileRefusal);
        AnalysisPrivateInventoryStore.ValidateName(name);
        // This reference keeps the snapshot alive for the background write even if the caller
        // releases its capture early.
        using var revision = captured.Retain();
        var snapshot = revision.Snapshot;
        // The published view settings belong to one revision, so the save refuses if the tree has
        // moved past the captured snapshot.
        if (Tree?.Snapshot.Identity != snapshot.Identity || _publishedView is not { } published)
            throw new InvalidOperationException("The displayed revision has changed. Capture it again before saving its view settings.");
        // The current chart, scope and colour dimension replace those in the published view; the
        // filter and sort come from the published view.
        var view = AnalysisSavedCatalog.ViewForInventory(snapshot, published with
        {
            Chart = Chart, Scope = Selection.Scope,
            ColorDimension = ColorDimension,
        });
        string path = _services.Paths.AnalysisSnapshotsDirectory;
        // Set only after every validation, so a refused save never touches IsSaving.
        IsSaving = true;
        SetStatus("Saving the captured inventory revision. The live scan can continue.");
        try
        {
            // Each call opens and disposes its own store inside the I/O work; a fresh Guid is
            // passed as the new inventory id.
            var receipt = await RunPrivateIoAsync(path, token =>
            {
                using var store = OpenPrivateStore(path);
                return new AnalysisSavedCatalog(store).SaveNew(name, snapshot, Guid.NewGuid(), view, token);
            }, cancellation);
            // The captured snapshot's identity is recorded, not the current tree's, because the
            // live scan may have advanced during the await.
            _savedRevision = snapshot.Identity; SavedInventoryName = receipt.Name;
            _savedInventoryId = receipt.InventoryId; _savedCopyLost = false;
            SetStatus(
                "Saved " + AnalysisNames.Display(name, 240, false)
                + (snapshot.Coverage == NamespaceCoverage.Completed ? "." : " · partial observations."));
            return receipt;
        }
        catch (AnalysisPublicationUncertainException)
        { SetStatus("The inventory name was published, but durability is uncertain. Keep the file and inspect it before retrying."); throw; }
        catch (AnalysisCatalogUpdateException exception)
        {
            // The file was written even though indexing failed, so the receipt is recorded as a
            // saved copy before the exception is rethrown.
            _savedRevision = snapshot.Identity; SavedInventoryName = exception.Receipt.Name;
            _savedInventoryId = exception.Receipt.InventoryId; _savedCopyLost = false;
            SetStatus("The inventory was saved, but indexing is incomplete. Keep it and open it by filename.");
            throw;
        }
        catch (OperationCanceledException)
        { SetStatus("Inventory save canceled. No successful save is claimed."); throw; }
        catch (Exception)
        { SetStatus("Inventory save failed. The existing destination is preserved; no successful save is claimed."); throw; }
        finally
        {
            // Runs on every outcome; Changed is raised only while the model is still open.
            IsSaving = false;
            if (!_disposed) Changed?.Invoke();
        }
    }

    /// <summary>
    /// Without a catalog entry no saved view settings are applied; the inventory opens with default
    /// view settings.
    /// </summary>
    public Task<DiskSpaceViewModel> OpenSavedAsync(string name, CancellationToken cancellation = default)
        => OpenSavedAsync(name, null, cancellation);

    public async Task<AnalysisCatalogSnapshot> ReadSavedCatalogAsync(CancellationToken cancellation = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var actualWork = _actualWork.Enter();
        if (!HasPrivateStorage)
            throw new InvalidOperationException("Private inventory storage is unavailable.");
        // HasPrivateStorage has just confirmed that services are present.
        string path = _services!.Paths.AnalysisSnapshotsDirectory;
        return await RunPrivateIoAsync(path, token =>
        {
            using var store = OpenPrivateStore(path);
            return new AnalysisSavedCatalog(store).Read(token);
        }, cancellation);
    }

    public async Task<OwnedAnalysisInventoryDetails> InspectSavedAsync(Guid inventoryId, CancellationToken cancellation = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var actualWork = _actualWork.Enter();
        if (!HasPrivateStorage)
            throw new InvalidOperationException("Private inventory storage is unavailable.");
        // Any failure, including cancellation, is recorded as an unconfirmed close, which turns
        // HasPrivateStorage false.
        try { return await AnalysisOwnedStoreAccess.InspectAsync(_services, inventoryId, cancellation); }
        catch (Exception exception) { _actualWork.RecordUnconfirmedClose(exception); throw; }
    }

    internal Task<AnalysisOwnedMaintenanceCapture> PrepareSavedMaintenanceAsync(Guid inventoryId, CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Unlike the other methods, this one does not enter the work tracker; it passes the
        // tracker to the store access instead.
        return !HasPrivateStorage
            ? throw new InvalidOperationException("Private inventory storage is unavailable.")
            : AnalysisOwnedStoreAccess.PrepareAsync(_services, inventoryId, _actualWork, cancellation);
    }

    /// <summary>Opens only the exact catalog entry reviewed by the user; storage rereads and revalidates it.</summary>
    public async Task<DiskSpaceViewModel> OpenSavedAsync(string name, AnalysisSavedEntry? entry, CancellationToken cancellation = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var actualWork = _actualWork.Enter();
        if (!HasPrivateStorage)
            throw new InvalidOperationException("Private inventory storage is unavailable.");
        if (AnalysisAdmission.Refusal() is { } profileRefusal)
            throw new InvalidOperationException(profileRefusal);
        AnalysisPrivateInventoryStore.ValidateName(name);
        string path = _services.Paths.AnalysisSnapshotsDirectory;
        var inventory = await RunPrivateIoAsync(path, token =>
        {
            using var store = OpenPrivateStore(path);
            // Checked on the I/O path after the store opens; the comparison is ordinal, so a name
            // that differs only in case is refused.
            if (entry is not null && entry.Name != name)
                throw new InvalidDataException("The selected catalog entry does not match the reviewed filename.");
            // A bare filename is loaded directly from the store; an entry is loaded through the
            // catalog, which rereads that exact entry.
            return entry is null ? store.Load(name, token)
                : new AnalysisSavedCatalog(store).Load(entry, token);
        }, cancellation);
        // Kept outside the try so the catch can tell whether the inventory already belongs to a
        // model.
        DiskSpaceViewModel? model = null;
        try
        {
        model = new(_services, inventory);
        string? notice = null;
        if (entry is not null)
        {
            // The whole saved view is validated before any setting is applied to the new model.
            AnalysisSavedCatalog.ValidateView(entry.View);
            model._rootDisplayIds = entry.View.RootDisplayIds;
            model.Metric = entry.View.Metric;
            model.Chart = entry.View.Chart;
            model.Query = entry.View.Query;
            model.ColorDimension = entry.View.ColorDimension;
            model.PanelFilter = entry.View.PanelFilter;
            model.CaseSensitive = entry.View.CaseSensitive;
            model.ShowUnknownFilterResults = entry.View.ShowUnknown;
            model.Sort = entry.View.Sort;
            model.SortDescending = entry.View.SortDescending;
            model.Grouping = entry.View.Grouping;
            // The root filter is kept only when the saved root id is still among the snapshot's
            // roots; otherwise all roots are shown.
            model.RootFilter = inventory.Snapshot.Roots.Any(r => r.Id == entry.View.Root) ? entry.View.Root : null;
            if (entry.View.Root is not null && model.RootFilter is null)
                notice = "The saved location is absent. Showing all captured locations.";
            try
            {
                (string scopeKey, int scopePage) = AnalysisSavedCatalog.SplitAggregationScope(entry.View.Scope);
                // Namespace groupings navigate only to the literal "scope" key or an existing
                // folder key. Other groupings navigate unconditionally and are checked after the
                // rebuild. A scope string that can't be parsed gives the top-level notice.
                if (!AnalysisGroupingRules.UsesNamespaceProjection(entry.View.Grouping)
                    || scopeKey == "scope"
                    || inventory.Snapshot.Nodes.Any(n => n.Kind == AnalysisKind.Folder && AnalysisTree.Key(n.Id) == scopeKey))
                    model.Selection.Navigate(entry.View.Scope);
                else notice = "The saved folder is absent or unavailable. Showing the captured top level.";
            }
            catch (Exception exception) when (exception is InvalidDataException or OverflowException)
            { notice = "The saved display scope is unavailable. Showing the captured top level."; }
        }
        // The forced rebuild applies the restored settings; no tree afterwards means the saved
        // filter could not be rebuilt.
        await model.RebuildAsync(force: true, cancellation);
        cancellation.ThrowIfCancellationRequested();
        if (model.Tree is null)
            throw new InvalidDataException("The saved filter cannot be restored. Open the inventory by filename to use default view settings.");
        if (entry is not null)
        {
            // In a group view, a scope that differs from the saved one after the rebuild means
            // that group has no bucket among the matches.
            if (model.Selection.Scope != entry.View.Scope
                && !AnalysisGroupingRules.UsesNamespaceProjection(entry.View.Grouping))
                // An empty group has no bucket and therefore no retained scope.
                notice = "The saved group is absent from these matching observations. Showing all groups.";
            (string _restoredScope, int restoredPage) = AnalysisSavedCatalog.SplitAggregationScope(model.Selection.Scope);
            // For example, a saved scope on small-item page 3 that now lists no children is reset
            // to the scope key without the page, then rebuilt again.
            if (restoredPage != 0 && model.Tree.ChildrenOf(model.Selection.Scope).IsEmpty)
            {
                model.Selection.ResetNavigation(_restoredScope);
                await model.RebuildAsync(force: true, cancellation);
                cancellation.ThrowIfCancellationRequested();
                notice = "The saved small-item page is absent. Showing its captured folder or group.";
            }
        }
        // Each later fallback overwrites the notice, so only the last one found is shown.
        if (notice is not null) model.SetStatus(notice);
        // The opened model counts as saved at this exact revision, so DisplayedRevisionSaved
        // starts true.
        model._savedRevision = inventory.Snapshot.Identity;
        model._savedInventoryId = inventory.InventoryId;
        model.SavedInventoryName = name;
        return model;
        }
        catch
        {
            // Before the model exists the inventory is disposed directly; afterwards the model
            // owns it, and disposal waits for the model to finish closing.
            if (model is null) inventory.Dispose();
            else
            {
                model.Dispose();
                await model.CloseCompletion;
            }
            throw;
        }
    }

    internal async Task<T> RunPrivateIoAsync<T>(string path, Func<CancellationToken, T> work, CancellationToken cancellation)
    {
        var services = _services ?? throw new InvalidOperationException("Private inventory storage is unavailable.");
        // The device of the storage path is what the health observer watches.
        var device = PathUtil.GetDeviceKey(path);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var sync = new object(); bool finished = false;
        Action<string, DeviceHealth> observer = (key, health) =>
        {
            // Cancels at most once, only when this device reports NotResponding, and never after
            // the work has finished; the flag is set under the lock.
            lock (sync) { if (finished || key != device || health != DeviceHealth.NotResponding) return; finished = true; }
            stop.Cancel();
        };
        services.Io.HealthChanged += observer;
        // Any exception, cancellation included, is recorded as an unconfirmed close before it is
        // rethrown.
        try { return await AnalysisIo.Run(services.Io, device, work, stop.Token); }
        catch (Exception exception) { _actualWork.RecordUnconfirmedClose(exception); throw; }
        finally
        {
            // Unsubscribes first, then marks the work finished so that a health event already in
            // flight does nothing.
            services.Io.HealthChanged -= observer;
            lock (sync) finished = true;
        }
    }

    /// <summary>
    /// Splits the snapshots path into parent and leaf and uses the directory type for the current
    /// platform. With leaveOpen false, disposing the store releases the directory too.
    /// </summary>
    private static AnalysisPrivateInventoryStore OpenPrivateStore(string path)
    {
        string parent = Path.GetDirectoryName(path) ?? throw new IOException("The private profile parent is unavailable.");
        string leaf = Path.GetFileName(path);
        AnalysisPrivateDirectory directory = OperatingSystem.IsWindows()
            ? new LanteZo.Platform.Windows.WindowsAnalysisPrivateDirectory(parent, leaf)
            : new UnixAnalysisPrivateDirectory(parent, leaf);
        return new(directory, leaveOpen: false);
    }

    public string? ContinuityNotice { get; private set; }
    /// <summary>
    /// A null identity means continuity could not be set up; an identity without host context gives
    /// a partial notice; otherwise the notice is cleared.
    /// </summary>
    private void SetContinuityNotice(AnalysisHostProfileIdentity? identity) => ContinuityNotice = identity switch
    {
        null => "Private profile continuity could not be loaded or created. Existing state was preserved. Metadata analysis can continue with recorded-path comparison.",
        { HasHostContext: false } => "Host context is unavailable. Comparison can use recorded paths; host/profile identity continuity is unknown.",
        _ => null,
    };

    /// <summary>
    /// Builds a tree from a snapshot using only the settings of a saved view, with no live editor
    /// state. It applies the view's filter and grouping.
    /// </summary>
    private static AnalysisTree BuildCapturedTree(AnalysisSnapshot s, AnalysisSavedView view, TimeZoneInfo? zone, CancellationToken token)
    {
        string query = view.Query;
        string? root = view.Root;
        var metric = view.Metric;
        var grouping = view.Grouping;
        bool caseSensitive = view.CaseSensitive;
        bool showUnknown = view.ShowUnknown;
        var rootScopes = new AnalysisRootScopeIndex(s, token);
        // Uses UTC when no zone is given; the view's panel filter is added on top of the parsed
        // query.
        var filter = AnalysisFilter.Parse(query, zone ?? TimeZoneInfo.Utc, caseSensitive, false, s.Roots, rootScopes, zone is not null,
            view.RootDisplayIds).WithPanelFilter(view.PanelFilter);
        var nodes = s.Nodes.ToDictionary(n => n.Id);
        var pathTextAvailable = new Dictionary<ulong, bool>();
        // Relies on each parent appearing before its children in the node list, since the parent
        // lookup reads an entry already added. Root nodes (parent 0) always count as available.
        foreach (var node in s.Nodes)
        {
            token.ThrowIfCancellationRequested();
            pathTextAvailable.Add(node.Id, node.ParentId == 0
                || (pathTextAvailable[node.ParentId] && AnalysisRawNames.HasLosslessText(node)));
        }
        var all = AnalysisAggregate.Project(s, metric, cancellation: token);
        // Facts without an object id are dropped; the rest are grouped by object id using ordinal
        // comparison.
        var allocation = s.Facts.Where(f => f.ObjectId is not null).ToLookup(f => f.ObjectId!, StringComparer.Ordinal);
        var unknown = ImmutableHashSet.CreateBuilder<ulong>();
        // Any non-blank query, a chosen root or a panel filter turns filtering on; otherwise the
        // unfiltered projection is reused.
        bool filtered = !string.IsNullOrWhiteSpace(query) || root is not null || view.PanelFilter is not null;
        // The root-relative path of a node, root name left out (a/b/c.txt); "" when its text is
        // not lossless all the way up.
        string RelativePath(AnalysisNode node)
        {
            if (!pathTextAvailable[node.Id]) return "";
            var parts = new Stack<string>();
            // For c.txt under b under a under a root, the loop pushes "c.txt", "b", "a" and stops
            // at the root, so the join gives "a/b/c.txt".
            for (var current = node; current.ParentId != 0; current = nodes[current.ParentId]) parts.Push(current.Name);
            return string.Join('/', parts);
        }
        // Namespace-only filters hiding unknowns skip lease-synthetic nodes. Each node is tested
        // with the compatible allocation of the facts of its object; an unknown answer is kept in
        // the unknown set and shown only when unknown results are asked for.
        var projected = filtered
            ? AnalysisAggregate.Project(s, metric, (node, obj) =>
                {
                    // A node without an object id is tested with an empty fact group.
                    var truth = filter.Evaluate(new AnalysisFilterItem(node, obj!, RelativePath(node),
                        AnalysisAggregate.CompatibleAllocation(node.ObjectId is { } id ? allocation[id] : []),
                        RelativePathTextAvailable: pathTextAvailable[node.Id]));
                    // Unknown answers are recorded even when they are hidden.
                    if (truth == AnalysisTruth.Unknown) unknown.Add(node.Id);
                    return truth == AnalysisTruth.True || truth == AnalysisTruth.Unknown && showUnknown;
                },
                token, filter.IsNamespaceOnly && !showUnknown ? node => !IsLeaseSynthetic(node) : null)
            : all;
        // The unknown set, the filter text and the filter flags travel with the projection so the
        // tree can report them.
        projected = projected with
        {
            UnknownFilterNodes = unknown.ToImmutable(),
            IncludesUnknownFilterResults = filtered && showUnknown,
            FilterText = query,
            UsesPanelFilter = view.PanelFilter is not null,
        };
        // Both builds receive the same filter flag and the same exclusion of lease-synthetic
        // nodes.
        return grouping is AnalysisGroupingDimension.None
            ? AnalysisTree.Build(s, projected, filtered, token, filtered && filter.IsNamespaceOnly && !showUnknown
                ? (n => !IsLeaseSynthetic(n)) : null)
            : AnalysisTree.BuildGrouped(s, projected, grouping, filtered, token, filtered && filter.IsNamespaceOnly && !showUnknown
                ? (n => !IsLeaseSynthetic(n)) : null, false);
    }

    internal bool IsIndexedRuntimePreview => !_disposed && _acquisition?.IndexedStorage == true
        && _session is { UsesMemoryFallback: false };
    /// <summary>
    /// A scan that completed successfully without producing a dataset descriptor.
    /// </summary>
    private bool FinishedWithoutRecordedResult => _session is { Completion.IsCompletedSuccessfully: true, DatasetDescriptor: null };
    /// <summary>
    /// The reason depends on which scratch limit was hit; other cases get the generic message.
    /// </summary>
    private string RecordedResultFailure => (_session?.ScratchLimitReached switch
    {
        AnalysisScratchLimit.Bytes => "The private scratch budget was reached before the recorded result was ready.",
        AnalysisScratchLimit.FreeSpaceReserve => "Private scratch reached its free-space reserve before the recorded result was ready.",
        _ => "The recorded result could not be prepared.",
    }) + " The bounded preview remains available.";
    /// <summary>
    /// A notice captured earlier takes precedence over the one computed from the live session.
    /// </summary>
    internal string? RuntimePreviewNotice => _capturedPreviewNotice ?? (!IsIndexedRuntimePreview ? null
        : FinishedWithoutRecordedResult ? RecordedResultFailure + " Try a narrower scan to record more of the selected scope."
        : "Live preview of a bounded subset. Marks and selection apply to this displayed revision. Open the recorded result after scanning to explore every recorded entry.");

    internal bool CanOpenRecordedResult => RecordedResultUnavailableReason is null;

    internal string? RecordedResultUnavailableReason => RecordedResultUnavailableReasonFor();
    /// <summary>
    /// The checks run in order and the first reason wins. Passing a reviewed request id allows one
    /// pending deferred selection, but only if its request matches, and tolerates an interaction
    /// count of exactly one.
    /// </summary>
    private string? RecordedResultUnavailableReasonFor(Guid? reviewedRequest = null)
    {
        if (_disposed) return "This analysis is closed.";
        if (!IsIndexedRuntimePreview || _acquisition is null)
            return "This view has no pending full recorded result.";
        if (reviewedRequest is not null && _deferredIndexedReady?.Request != reviewedRequest.Value)
            return "The deferred selection was canceled or replaced. No reviewed matches were opened.";
        if (HasDeferredSelection && (reviewedRequest is null || _deferredIndexedReady?.Request != reviewedRequest.Value))
            return "Review or cancel the pending after-scan selection first. This keeps its captured matches with the recorded scan.";
        if (_actualWork.HasUnconfirmedClose || _bindingCloseError is not null || _session.SourceCloseFailures != 0)
            return "Source cleanup could not be confirmed. Preserve this result before restarting LanteZo.";
        if (IsPreparing || IsRescanning || !_session.Completion.IsCompletedSuccessfully)
            return "Wait for the scan and its source handles to finish closing.";
        if (_session.DatasetDescriptor is null) return RecordedResultFailure;
        if (_building || (_interaction != 0 && (reviewedRequest is null || _interaction != 1)))
            return "Finish the current view update or chart interaction first.";
        return (Tree is null || _publishedView is null) ? "Wait for the preview revision to be displayed." : null;
    }

    internal async Task<AnalysisDatasetLease> AcquireRecordedDatasetAsync(CancellationToken cancellation)
    {
        // Uses the check without a reviewed request, so any pending deferred selection blocks it.
        if (RecordedResultUnavailableReason is { } reason)
            throw new InvalidOperationException(reason);
        // A null lease from the session becomes an exception rather than a null result.
        return await _session!.AcquireDatasetAsync(cancellation)
            ?? throw new InvalidOperationException("The full recorded result is unavailable.");
    }

    internal RecordedResultHandoff DetachRecordedResultOwner(Guid? reviewedRequest = null)
    {
        if (RecordedResultUnavailableReasonFor(reviewedRequest) is { } reason)
            throw new InvalidOperationException(reason);
        // The handoff receives its own retained revision; if building the handoff throws, that
        // retained reference is released.
        var revision = CaptureDisplayedRevision();
        try { return new(this, revision); }
        catch { revision.Dispose(); throw; }
    }

    internal void RecordedResultPublished()
    {
        // Only updates the status; this model, its marks and its review basket are left as they
        // are.
        SetStatus("The recorded result opened in another tab. This captured preview, its marks and review basket were kept.");
    }
}
