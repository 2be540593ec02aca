using System.Collections.Immutable;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using LanteZo.Archives;
using LanteZo.App.Services;
using LanteZo.Core.Analysis;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows;
using Avalonia;
using Avalonia.Media;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.Versioning;

namespace LanteZo.App.ViewModels;

public sealed partial class DiskSpaceViewModel : IDisposable, IAnalysisSavedReferenceTarget
{
    // Construct and verify the complete candidate before the coordinator's single publication
    // critical section. A post-entry failure here cannot destroy the still-private source or
    // replace the owner chosen at entry.
    internal async Task<AnalysisOwnedReplacementCapture> PrepareSavedReplacementAsync(
        Guid previous, AnalysisSnapshotLease captured, CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!HasPrivateStorage || IsSaving || Tree?.Snapshot.Identity != captured.Snapshot.Identity ||
            _publishedView is not { } capture)
            throw new InvalidOperationException(
  "The displayed revision or private storage changed. Capture the view again before saving.");
        // The capture takes the chart, scope and color dimension shown now, not those shown when
        // the view was published.
        var current = capture with { Chart = Chart, Scope = Selection.Scope, ColorDimension = ColorDimension };
        // The flag is set before the first await, so a second call while this one is pending fails
        // the IsSaving check above.
        IsSaving = true;
        try
        {
            // ReleaseSavingState goes to the store so the save gate can be released once the
            // prepared replacement finishes, not here on success.
            return await AnalysisOwnedStoreAccess.PrepareReplacementAsync(
    _services!, previous, captured.Snapshot, current, _actualWork, ReleaseSavingState, cancellation);
        }
        catch
        {
            // No store transaction reached its worker guarantee, so the source save gate must not
            // survive a failed admission-side preparation.
            ReleaseSavingState();
            throw;
        }
    }

    internal Task<AnalysisSavedEntry> FindSavedReplacementAsync(string name, CancellationToken cancellation)
    {
        if (!HasPrivateStorage)
            throw new InvalidOperationException("Private inventory storage is unavailable.");
        return AnalysisOwnedStoreAccess.FindReplacementTargetAsync(_services!, name, cancellation);
    }

    internal Task<AnalysisOwnedRecoveryCapture> PrepareSavedRecoveryAsync(Guid operation, CancellationToken cancellation)
    {
        if (!HasPrivateStorage)
            throw new InvalidOperationException("Private inventory storage is unavailable.");
        return AnalysisOwnedStoreAccess.PrepareRecoveryAsync(_services!, operation, _actualWork, cancellation);
    }

    internal void RememberReplacement(AnalysisSnapshotLease captured, AnalysisInventoryReceipt receipt)
    {
        _savedRevision = captured.Snapshot.Identity;
        _savedInventoryId = receipt.InventoryId;
        SavedInventoryName = receipt.Name;
        _savedCopyLost = false;
        // The saved identity is recorded even after disposal; only the notification is skipped.
        if (!_disposed) Changed?.Invoke();
    }

    public bool IsRescanning {
        get;
        private set;
    }

    public string? RescanUnavailableReason {
        get {
            if (_disposed) return "This analysis is closed.";
            // The checks run in order and the first that applies is the reason shown.
            if (_services == null || _acquisition == null || _session == null ||
_runtimeRoots.IsEmpty || Comparison != null)
                return "Only an analysis started in this window can rescan its captured locations. Choose New analysis for offline observations.";
            if (_rescanIssued) return "This result already has a newer observation epoch. Rescan from its newer tab.";
            if (IsPreparing || Running || IsRescanning || !_session.Completion.IsCompletedSuccessfully)
                return "Wait for the current scan and its source handles to finish closing.";
            if (_session.SourceCloseFailures != 0 || _bindingCloseError != null || _actualWork.HasUnconfirmedClose)
                return "Source closure could not be confirmed. Keep this result and restart LanteZo before another scan.";
            return Tree == null ? "Wait for the captured result to be displayed." : AnalysisAdmission.Refusal();
        }
    }

    public bool CanRescan => RescanUnavailableReason == null;
    internal AnalysisIndexedAcquisition? BranchRuntime =>
        !_disposed && !IsPreparing && !IsRescanning && !Running && !IsIndexedRuntimePreview &&
        _bindingCloseError == null && !_actualWork.HasUnconfirmedClose && _acquisition is { HasRuntimeBranchContext: true }
            ? _acquisition : null;

    // Passive result-panel access only; it does not authorize scan, branch, save, or comparison.
    internal AnalysisIndexedAcquisition? PanelResultsRuntime
    {
        get
        {
            // This can escape while its source handles are requesting closure or after a failed,
            // therefore unconfirmed, close. Live panel results require a presently usable handle;
            // platform restart cannot prove those handles were reclaimed.
            if (_disposed || _bindingCloseError != null || _actualWork.HasUnconfirmedClose) return null;
            if (_acquisition != null) return _acquisition;
            // A transferred runtime is held by a weak reference and yields null once its target is
            // gone.
            return _transferredPanelRuntime?.TryGetTarget(out var runtime) == true ? runtime : null;
        }
    }

    internal string? RuntimeChangeHints(bool staleOnly = false) =>
        !_disposed ? _acquisition?.ReadRuntimeChangeHints(staleOnly) : null;
    private static string? RuntimeReopenLocator(IAnalysisBackend source) =>
        AnalysisIndexedAcquisition.RuntimeReopenLocator(source);

    private void StartScanProgress()
    {
        _scanStarted = true;
        _scanPaths = 0;
        _scanFiles = 0;
        _scanFolders = 0;
        _scanBytes = 0;
        _scanPercent = -1;
        _scanClock.Restart();
    }
    private void TrackScanProgress(AnalysisProgress progress)
    {
        if (!_scanStarted) return;
        _scanPaths = progress.ObservedPaths;
        // Bytes, files and folders keep their largest reported value; paths are taken as reported.
        _scanBytes = Math.Max(_scanBytes, progress.ObservedBytes);
        _scanFiles = Math.Max(_scanFiles, progress.ObservedFiles);
        _scanFolders = Math.Max(_scanFolders, progress.ObservedFolders);
        // The clock runs only while reading, so paused or stopped time is left out of elapsed.
        if (progress.Phase is AnalysisPhase.Running or AnalysisPhase.Rescanning) _scanClock.Start();
        else _scanClock.Stop();
    }

    internal (string Progress, int? Percent, string Accessibility)? ScanProgress {
        get {
            if (!_scanStarted || _disposed || IsRescanning) return null;
            var finishing = Phase == AnalysisPhase.Derived;
            int? percent = null;
            if (UsedSpace() is { } used && used > 0)
            {
                // Until the phase is Derived the value is held one below UnreadItemsShown, so the
                // full mark appears only when the scan has finished. The UInt128 product cannot
                // overflow for any long byte count.
                var value = finishing ? UnreadItemsShown
                    : (int)UInt128.Min(UnreadItemsShown - 1, (UInt128)_scanBytes * UnreadItemsShown / used);
                // Taking the maximum keeps the shown percent from moving backward if read bytes or
                // used space change between polls.
                _scanPercent = Math.Max(_scanPercent, value);
                percent = _scanPercent;
            }
            var freshFiles = Count(_scanFiles, "file");
            var elapsed = Elapsed(_scanClock.Elapsed);
            var progress = $"{(percent == null ? "" : percent + "% · ")}{freshFiles} · {Bytes(_scanBytes)} · {elapsed}";
            // Clamped at zero because paths are taken as reported while files and folders are
            // maxima and can exceed it.
            var other = Math.Max(0, _scanPaths - _scanFiles - _scanFolders);
            var accessibility = (Running ? "Read so far: " : "Read: ") + freshFiles + ", " +
                Count(_scanFolders, "folder") + (other == 0 ? "" : " and " + Count(other, "other entry", "other entries")) +
                " (" + Count(_scanPaths, "path") + "), " + Bytes(_scanBytes) + " allocated, in " + elapsed + "." +
                (percent == null ? "" : $" {percent}% of the used space of the scanned volumes.");
            return (progress, percent, accessibility);
        }
    }

    // Tests model complete capacity cheaply.
    internal Func<ImmutableDictionary<string, AnalysisVolumeCapacity>>? CapacitiesForTests { get; set; }

    private UInt128? UsedSpace()
    {
        if (Tree?.Snapshot.Roots is not { IsDefaultOrEmpty: false } roots) return null;
        var capacities = CapacitiesForTests?.Invoke() ?? VolumeCapacities;
        UInt128 used = 0;
        foreach (var root in roots)
        {
            // One root without a verified whole-volume figure, or one that may share capacity,
            // removes the percent entirely rather than give a partial or double-counted base.
            if (!capacities.TryGetValue(root.Id, out var value) || !value.WholeVolumeVerified || value.MayShareCapacity)
                return null;
            used += value.UsedBytes;
        }
        return used;
    }

    /// <summary>
    /// The many form defaults to adding "s", so 1 gives "1 file" and 2 gives "2 files"; irregular
    /// plurals pass many.
    /// </summary>
    private static string Count(long count, string one, string? many = null) =>
     count.ToString("N0", CultureInfo.CurrentCulture) + " " + (count == 1 ? one : many ?? one + "s");
    internal static string PhaseLabel(AnalysisPhase phase) => phase switch {
        AnalysisPhase.Ready => "Ready",
        AnalysisPhase.Running => "Scanning",
        AnalysisPhase.Pausing => "Pausing",
        AnalysisPhase.Paused => "Paused",
        AnalysisPhase.Rescanning => "Rescanning",
        AnalysisPhase.Derived => "Finished",
        AnalysisPhase.Cancelled => "Stopped",
        AnalysisPhase.Failed => "Failed",
        _ => "Unknown state"
    };
    /// <summary>
    /// Minutes are not padded below one hour: 75 seconds gives "1:15" and 3725 seconds gives
    /// "1:02:05".
    /// </summary>
    internal static string Elapsed(TimeSpan elapsed) =>
        elapsed.TotalHours < 1
            ? ((int)elapsed.TotalMinutes).ToString(CultureInfo.InvariantCulture) + ":" + elapsed.ToString("ss", CultureInfo.InvariantCulture)
            : ((int)elapsed.TotalHours).ToString(CultureInfo.InvariantCulture) + ":" + elapsed.ToString(@"mm\:ss", CultureInfo.InvariantCulture);

    public void SetTableAnchor(string? key)
    {
        _tableAnchor = key;
        _tableAnchorSession = Tree?.Snapshot.Identity.SessionId ?? Guid.Empty;
        _tableAnchorEpoch = Tree?.Snapshot.Identity.Epoch ?? 0;
        _tableAnchorScope = Selection.Scope;
        // Clearing range ownership makes the next Shift click use the current marks as its
        // baseline.
        _rangeOrderOwner = null;
        _rangeBaseline = _rangePublishedMarks = null;
    }

    private void RebindTableRangeOrder(AnalysisTree tree, TableTree next)
    {
        // Range ownership moves to the new table only when it has the same session and epoch and
        // the same keys and node ids in the same order. Otherwise the old owner stays, no longer
        // matches, and the next Shift click starts from the current marks.
        if (_rangeOrderOwner == null || !ReferenceEquals(_rangeOrderOwner, _orderedRows) ||
         Tree is not { } current || current.Snapshot.Identity.SessionId != tree.Snapshot.Identity.SessionId ||
         current.Snapshot.Identity.Epoch != tree.Snapshot.Identity.Epoch) return;
        var rows = next.Rows;
        if (Rows.Length != rows.Length) return;
        for (var i = 0; i < rows.Length; i++)
        {
            if (Rows[i].Key == rows[i].Key && Rows[i].NodeId == rows[i].NodeId) continue;
            return;
        }
        _rangeOrderOwner = next;
    }

    // A row range follows only its materialized display order.
    public bool FocusTableRange(string target, bool additive = false)
    {
        if (_disposed || Tree is not { } tree || _orderedRows is not { } ordered) return false;
        var rows = Rows;
        int targetIndex = -1, anchorIndex = -1;
        // A stored anchor counts only in the session, epoch and scope where it was set; elsewhere
        // the click starts a new range at the target.
        var sameAnchorView = _tableAnchorSession == tree.Snapshot.Identity.SessionId &&
_tableAnchorEpoch == tree.Snapshot.Identity.Epoch && _tableAnchorScope == Selection.Scope;
        for (var i = 0; i < rows.Length; i++)
        {
            if (rows[i].Key == target) targetIndex = i;
            if (sameAnchorView && rows[i].Key == _tableAnchor) anchorIndex = i;
        }
        if (targetIndex < 0) return false;
        // Shift must never mean "the whole visible list" merely because the
        // transient anchor is stale or a leaf was selected. Therefore an
        // anchorless or synthetic-boundary marker starts a prospective range
        // rather than selecting preceding rows as hidden side effects.
        if (anchorIndex < 0) anchorIndex = targetIndex;
        var first = Math.Min(anchorIndex, targetIndex);
        var last = Math.Max(anchorIndex, targetIndex);
        int marked = 0, synthetic = 0;
        // The added rows are relative to the boundary at click time, not to an
        // arbitrary current set. Unless this same click is additive, marks made
        // while that boundary is published are pruned before expansion.
        var baseline = !additive && ReferenceEquals(ordered, _rangeOrderOwner) && ReferenceEquals(Selection.Marks, _rangePublishedMarks)
            ? _rangeBaseline!
            : Selection.Marks;
        // Real rows of the range are marked; accounting groups are only counted.
        IEnumerable<ulong> RangeIds()
        {
            for (var i = first; i <= last; i++)
                if (rows[i] is { Synthetic: false, NodeId: { } id }) { marked++; yield return id; }
                else synthetic++;
        }
        try { Selection.MarkRangeCaptured(baseline, RangeIds()); }
        // A refused range keeps the previously published marks.
        catch (InvalidOperationException exception) { SetStatus(exception.Message); return false; }
        // The anchor and range state are stored only after MarkRangeCaptured succeeds, so a
        // refused range leaves them unchanged.
        _tableAnchor = rows[anchorIndex].Key;
        _tableAnchorSession = tree.Snapshot.Identity.SessionId;
        _tableAnchorEpoch = tree.Snapshot.Identity.Epoch;
        _tableAnchorScope = Selection.Scope;
        _rangeOrderOwner = ordered;
        _rangeBaseline = baseline;
        _rangePublishedMarks = Selection.Marks;
        Selection.SetFocus(target);
        SetStatus($"Marked rows: {marked:N0}. Existing marks outside this range are retained." +
      (synthetic == 0 ? "" : $" Accounting groups not expanded: {synthetic:N0}. Use Mark current members to include their observed files."));
        return true;
    }

    public string? PanelFolder { get; init; }

    internal Func<CancellationToken, Task<IReadOnlyList<LanteZo.Core.FileSystem.DriveTag>>>? DriveSource { get; set; }

    internal async Task<IReadOnlyList<AnalysisStartVolume>> StartVolumesAsync(CancellationToken cancellation)
    {
        var source = DriveSource;
        if (source == null &&
            _services?.Providers.For(new LanteZo.Core.Resources.Location(
                "computer", "")) is LanteZo.Core.FileSystem.ComputerProvider computer)
            source = token => computer.QueryDrivesAsync(StartViewBudget, token);
        if (source == null) return [];

        IReadOnlyList<LanteZo.Core.FileSystem.DriveTag> drives;
        try { drives = await source(cancellation); }
        // A drive query failure must not leave Analysis disabled.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return []; }
        // Computer reports a logical layout. A selectable start volume is recognized by its path and
        // must have positive, non-contradictory byte facts; never fabricate capacity from the root.
        return drives.Where(drive => drive.Ready && drive.TotalBytes > 0 && drive.FreeBytes >= 0 &&
                drive.DriveType != "Network" && Path.IsPathFullyQualified(drive.RootPath))
            .Select(drive => new AnalysisStartVolume(
        drive.RootPath, VolumeName(drive), drive.TotalBytes, Math.Min(drive.FreeBytes, drive.TotalBytes))).ToArray();
    }

    // The root path identifies the volume; the label or format only decorates it.
    private static string VolumeName(LanteZo.Core.FileSystem.DriveTag drive)
    {
        var root = AnalysisNames.Display(WithoutLongPathPrefix(drive.RootPath), 160, false);
        // A label equal to the root path adds nothing, so the format is shown instead.
        var volume = !string.IsNullOrWhiteSpace(drive.Label) && drive.Label != drive.RootPath
            ? drive.Label
            : drive.Format;
        return string.IsNullOrWhiteSpace(volume) ? root : root + " · " + AnalysisNames.Display(volume, 80, false);
    }

    internal async Task<IReadOnlyList<string>> RecentFoldersAsync(CancellationToken cancellation)
    {
        if (_services == null) return [];
        // Never scan the full history: stale network/removable entries must not delay the current
        // folder or another candidate. Take only the most recent enumerable, fully qualified paths.
        var candidates = new List<string>();
        // On Windows paths differing only in case count as one folder.
        var seen = new HashSet<string>(System.OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        // The panel's own folder is pre-seeded so it never appears among the recent entries.
        if (PanelFolder is { } panelFolder && LocalFolder(LanteZo.Core.Resources.Location.FileSystem(panelFolder)) is { } current) seen.Add(current);

        // Only live file-system entries can be analyzed here; never turn an archive/other provider URI into a path.
        foreach (var folder in _services.History.Folders.Where(entry => entry?.Location != null)
       .OrderByDescending(entry => entry.LastUsedUtc))
        {
            if (LocalFolder(folder.Location) is not { } value || !seen.Add(value)) continue;
            candidates.Add(value);
            // At most 32 of the newest entries are probed, however long the history is.
            if (candidates.Count == 32) break;
        }
        bool FolderExists(string value)
        {
            var directory = new DirectoryInfo(value);
            // Reparse points are skipped, so a link is not offered as a folder of its own.
            return (directory.Attributes & FileAttributes.ReparsePoint) == 0 && directory.Exists && !OnNetwork(value);
        }
        return await Task.Run(async () =>
        {
            var recent = new List<string>();
            foreach (var value in candidates)
            {
                // Cancellation returns the folders found so far.
                if (cancellation.IsCancellationRequested) break;
                // At most 12 existing folders are returned.
                try { if (await Task.Run(() => FolderExists(value)).WaitAsync(cancellation)) recent.Add(value); if (recent.Count == 12) break; }
                catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException or PathTooLongException) { }
            }
            return (IReadOnlyList<string>)recent.AsReadOnly();
        }, cancellation);
    }

    // Only local folders belong in Analysis: only a literal file-system location (not an archive member) can be enumerated, and a recent folder may be relative, empty, or on an unreachable/network share. Best-effort, bounded enumeration happens caller-side;
    // here we need only the normalized local folder locator, if any.
    internal static string? LocalFolder(LanteZo.Core.Resources.Location location) {
        if (!location.IsFileSystem || location.Container != null || string.IsNullOrWhiteSpace(location.Path)) return null;
        var path = WithoutLongPathPrefix(location.Path);
        // UNC paths are rejected even though they are fully qualified.
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        // Trimming makes "C:\a\" and "C:\a" equal in the seen set; a root such as "C:\" keeps its
        // separator.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    private static bool OnNetwork(string path)
    {
        try
        {
            if (System.OperatingSystem.IsWindows())
            {
                // Drive-letter roots need the drive's own kind: a CD, virtual, RAM, or unmapped
                // drive enumerates locally; only an actual Network drive is a recent-list hazard.
                var root = Path.GetPathRoot(path);
                // A path without a root is treated as network, which keeps it out of the list.
                return root is null || root.Length == 0 ||
                    new DriveInfo(root).DriveType == DriveType.Network;
            }

            return LanteZo.Core.FileSystem.UnixFiles.MountOf(path)?.DriveType == DriveType.Network;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException) { return true; }
    }

    public static string? AmountCell(AnalysisTreeItem item, AnalysisMetric metric) => HasAmount(item)
        ? metric == AnalysisMetric.Files ? item.Value.ToString("N0", CultureInfo.CurrentCulture) : Bytes(item.Value)
        : null;
    public static string? SizeCell(AnalysisTreeItem item) {
        if (!item.IncludedByPolicy || item.IsFilterContext || item.IsNonFileLeaf) return null;
        if (item.ReferenceLogical is { } totals)
            return totals.UnknownFiles != 0 && totals.KnownBytes == 0 ? null : Bytes(totals.KnownBytes);
        return item.LogicalUnknown && item.LogicalSize == 0 ? null : Bytes(item.LogicalSize);
    }
    public static string? FilesCell(AnalysisTreeItem item) => item.IncludedByPolicy && !item.IsNonFileLeaf
        ? (item.ReferenceLogical?.Files ?? item.Files).ToString("N0", CultureInfo.CurrentCulture)
        : null;
    /// <summary>
    /// Shared and unknown rows with zero value get their own badge; an "Observed" status shows no
    /// badge.
    /// </summary>
    public static string? StateBadge(AnalysisTreeItem item) => item.IncludedByPolicy && !item.IsFilterContext &&
        !item.IsNonFileLeaf && item.SharedElsewhere && item.Value == 0
            ? "Shared at ancestor"
            : item.IncludedByPolicy && !item.IsFilterContext && !item.IsNonFileLeaf && item.Unknown && item.Value == 0
                ? "Unknown" : StatusText(item) == "Observed" ? null : StatusText(item);
    internal static bool HasAmount(AnalysisTreeItem item) => item.IncludedByPolicy &&
    !item.IsFilterContext && !item.IsNonFileLeaf && !(item.SharedElsewhere && item.Value == 0) && !(item.Unknown && item.Value == 0);
    public static ImmutableDictionary<string, int> Shares(IReadOnlyList<AnalysisTreeItem> rows)
    {
        // Largest-remainder rounding keeps equal measured quantities on
        // equal labels while preserving a total that is exactly 100.0 %.
        var shares = ShareTenths(rows);
        var builder = ImmutableDictionary.CreateBuilder<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < shares.Length; i++)
            if (shares[i] >= 0) builder[rows[i].Key] = shares[i];
        return builder.ToImmutable();
    }

    // Common tenths assignment for table labels. `-1` means that the row has no
    // reliable quantity. Heavier remainders receive the leftover tenths first; ties follow the row index.
    internal static int[] ShareTenths(IReadOnlyList<AnalysisTreeItem> rows,
    bool lastFirst = false)
    {
        var tenths = new int[rows.Count]; Array.Fill(tenths, -1);
        UInt128 total = 0;
        int eligible = 0;
        // Only rows with a reliable amount count toward the total; a zero total leaves every entry
        // at -1. The checked sums throw OverflowException instead of wrapping.
        foreach (var row in rows) if (HasAmount(row)) { total = checked(total + row.Value); eligible++; }
        if (total == 0) return tenths;
        var order = new (UInt128 Remainder, int Index)[eligible];
        int assigned = 0, eligibleIndex = 0;
        for (var i = 0; i < rows.Count; i++) if (HasAmount(rows[i])) {
            var product = checked(rows[i].Value * 1000);
            tenths[i] = (int)(product / total);
            order[eligibleIndex++] = (product % total, i); assigned += tenths[i];
        }
        Array.Sort(order, (a, b) => a.Remainder != b.Remainder ? b.Remainder.CompareTo(a.Remainder)
        : lastFirst ? b.Index.CompareTo(a.Index) : a.Index.CompareTo(b.Index));
        // The leftover is always smaller than the eligible row count, because each floor loses
        // less than one tenth, so order[n] stays in range. With values 1, 1, 1 each row gets 333
        // with remainder 1; the single leftover tenth goes to index 0, or to index 2 when
        // lastFirst is set, giving 334, 333, 333.
        for (var n = 0; n < 1000 - assigned; n++) tenths[order[n].Index]++;
        return tenths;
    }
    public static string ShareText(int tenths) => (tenths / 10d).ToString("0.0", CultureInfo.CurrentCulture) + " %";

    internal TimeSpan LastTableJoin { get; private set; }

    public AnalysisTableRow? TableRow(AnalysisTreeItem item) => _orderedRows?.Row(item);
    public bool IsExpanded(string key) => _expanded.Contains(key);
    public AnalysisTreeItem? FirstTableChild(string key) => _orderedRows?.FirstChild(key);
    public AnalysisTreeItem? TableParent(AnalysisTreeItem item) => _orderedRows?.Parent(item);
    public void SetExpanded(string key, bool expanded) {
        // Nothing happens for an unknown key, a row that cannot expand, or a state that already
        // matches.
        if (_disposed || _orderedRows is not { } ordered || ordered.Tree.Items.GetValueOrDefault(key) is not { } item ||
            ordered.Row(item) is not { Expandable: true } || _expanded.Contains(key) == expanded) return;
        _expanded = expanded ? _expanded.Add(key) : WithoutBranch(ordered.Tree, _expanded, key);
        // Collapsing the marker's visible branch is itself an explicit ordinary
        // boundary click, matching folder-tree behavior. Keep its transient range
        // anchor valid instead of leaving a stale coordinate for the next Shift.
        if (!expanded && Selection.Focus is { } focus && focus != key &&
            IsWithin(ordered.Tree, focus, key))
        {
            SetTableAnchor(key);
            Selection.SetFocus(key);
        }
        ReshapeTable();
    }

    // Walk published parents only within the loaded display; an unseen ancestor
    // is no target merely because it is absent.
    public bool RevealInTable(string key) {
        if (_disposed || _orderedRows is not { } ordered || ordered.Tree is not { } tree ||
       !tree.Items.ContainsKey(key)) return false;
        var branches = new List<string>();
        for (var current = key; ; current = tree.ParentOf(current)!) {
            var parent = tree.ParentOf(current);
            // The walk ends successfully once the parent is the current scope.
            if (parent == ordered.Scope) break;
            if (parent is null or "scope" || !tree.Items.TryGetValue(parent, out var item) ||
            !OpensInTable(tree, item)) return false;
            branches.Add(parent);
            // A chain deeper than 257 branches is refused, which also ends a walk that never
            // reaches the scope.
            if (branches.Count > 257) return false;
        }
        // Never expose a row unless every expanded branch opens within the current scope.
        if (branches.Count > 0 && !OpensWithin(tree, ordered.Scope)) return false;
        var expanded = _expanded.Union(branches);
        // The table is reshaped only when a branch was newly expanded; focus moves in either case.
        var changed = expanded.Count != _expanded.Count;
        _expanded = expanded;
        Focus(key, false, false);
        if (changed) ReshapeTable();
        return true;
    }
}
