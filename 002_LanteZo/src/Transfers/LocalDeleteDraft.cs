using System.Diagnostics;
using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;

namespace LanteZo.Transfers;

/// <summary>
/// A local deletion draft. The panel's <see cref="SelectionSnapshot"/> retains exact item references, and
/// the visible count separates the complete marked set from the part that is effective when hidden marks
/// are excluded.
/// </summary>
public sealed class LocalDeleteDraft : LocalSelectionDraft
{
    /// <summary>
    /// This cap applies to the total number of entries across all roots of one preparation.
    /// </summary>
    internal const long ScanEntryLimit = 2_000_000;
    internal static readonly TimeSpan ScanTimeLimit = TimeSpan.FromSeconds(4);

    private long _scanEntries;        // Monotonic, per revision, and deliberately never cleared.
    private string? _scanFolder;
    private long _scanToldAt;

    /// <summary>Test hook: invoked with each folder a scan enters.</summary>
    internal static Action<string>? ScanFolderForTests { get; set; }

    /// <summary>The latest scan progress of the current preparation: the entries counted so far and the
    /// folder being scanned; (0, null) while no report belongs to the current revision.</summary>
    public (long Entries, string? Folder) ScanProgress
    {
        get
        {
            return Volatile.Read(ref _scanRevision) != _revision ? (0, null)
                : (Interlocked.Read(ref _scanEntries), Volatile.Read(ref _scanFolder));
        }
    }

    // Records scan progress for a revision and, at most once per 100 ms, tells the owner to repaint.
    private void ReportScan(int revision, long entries, string? folder, bool entered)
    {
        Interlocked.Exchange(ref _scanEntries, entries);
        Volatile.Write(ref _scanFolder, folder);
        // The revision is written after the entries and folder it labels; ScanProgress compares it
        // with the current revision before reading them.
        Volatile.Write(ref _scanRevision, revision);
        if (entered) ScanFolderForTests?.Invoke(folder!);
        var now = Environment.TickCount64;
        var prior = Interlocked.Read(ref _scanToldAt);
        // At most one report per 100 ms posts a repaint. For example, if the last post was at tick
        // 1000, a report at 1050 returns and one at 1100 posts. The compare-exchange lets only one
        // of several concurrent reporters win a window.
        if (now - prior < 100 || Interlocked.CompareExchange(ref _scanToldAt, now, prior) != prior) return;
        // The state is re-checked on the owner loop because the draft may have been disposed,
        // submitted or re-prepared after the post.
        PostPreparationChanged(revision);
    }

    /// <summary>The revision the last scan report belongs to; -1 until one arrives.</summary>
    private int _scanRevision = -1;
    public Guid CaptureId { get; } = Guid.NewGuid();

    private LocalDeleteDraft(ListingModel source, Location sourceLocation, SelectionSnapshot roots, int visibleCount,
        IUiDispatcher owner, DeviceIoScheduler io, IFileSystemOperations files, Func<string, string?>? pathRefusal,
        int generation, long markRevision, int appliedView, int focusedStore)
        : base(source, sourceLocation, roots, visibleCount, owner, io, files, pathRefusal, generation, markRevision,
            appliedView, focusedStore, "deletion")
    {
    }

    /// <summary>Captures the marked roots, or the focused one, synchronously. A large marked set goes
    /// through <see cref="CaptureAsync"/>.</summary>
    /// <param name="focusedOnly">Capture only the focused row, regardless of what else is marked.</param>
    public static LocalDeleteDraft? Capture(ListingModel source, IUiDispatcher owner, DeviceIoScheduler io,
        IFileSystemOperations files, Func<string, string?>? pathRefusal = null, bool focusedOnly = false)
    {
        if (!owner.CheckAccess()) throw new InvalidOperationException("Capture the listing on its owning loop.");
        var sourceLocation = source.Location;
        if (sourceLocation is not { IsFileSystem: true }) return null;
        if ((focusedOnly ? source.CaptureFocusedRoot() : source.CaptureTransferRoots()) is not { } capturedRoots) return null;
        var (set, visible) = capturedRoots;
        // Lifetime is anchored to the model's generation, mark revision and applied view; a focused
        // capture also to the focused row.
        return new LocalDeleteDraft(source, sourceLocation, set, visible, owner, io, files, pathRefusal,
            source.Generation,
            source.MarkRevision, source.AppliedViewSpecVersion, source.HasMarks && !focusedOnly ? -1 : source.FocusedStoreIndex);
    }

    public static async Task<LocalDeleteDraft?> CaptureAsync(ListingModel source, IUiDispatcher owner,
        DeviceIoScheduler io, IFileSystemOperations files, Func<string, string?>? pathRefusal = null,
        CancellationToken ct = default)
    {
        if (!owner.CheckAccess())
            throw new InvalidOperationException("Capture the listing on its owning loop.");
        // Small marked sets take the synchronous path; only a large accumulated mark set is deferred.
        if (source.MarkedCount <= 64)
            return Capture(source, owner, io, files, pathRefusal);

        return await CaptureDeferredAsync(source, owner, location => location is { IsFileSystem: true },
            (captured, roots) => new LocalDeleteDraft(source, captured.Location, roots, captured.VisibleRoots,
                owner, io, files, pathRefusal, captured.Generation, captured.MarkRevision,
                captured.AppliedView, captured.FocusedStore), ct).ConfigureAwait(false);
    }

    public Task<LocalDeleteReview> PrepareAsync(LocalDeleteInput input)
    {
        var revision = BeginPreparation();
        var current = EffectiveCount(input.IncludeHidden);
        if (_submitted || !SelectionIsCurrent())
        {
            return Task.FromResult(new LocalDeleteReview(this, revision, input, current,
                "The panel or selection changed. Open a new deletion review.", null, null));
        }
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS() && !OperatingSystem.IsWindows())
        {
            return Task.FromResult(new LocalDeleteReview(this, revision, input, current,
                "Reviewed deletion is available on Linux, macOS and Windows in this build.", null, null));
        }
        // This happens when every marked item is hidden and hidden marks are excluded.
        if (current == 0)
        {
            return Task.FromResult(new LocalDeleteReview(this, revision, input, current,
                "No marked items are visible. Include hidden marks or cancel and change the selection.", null, null));
        }
        var probe = _probe = new CancellationTokenSource();
        // The worker gets its own retained view of the effective roots.
        var items = _roots.Retain(current);
        return PrepareOwnedAsync(items, input, revision, probe.Token);
    }

    private async Task<LocalDeleteReview> PrepareOwnedAsync(SelectionSnapshot items, LocalDeleteInput input,
        int revision, CancellationToken cancellation)
    {
            try
            {
                return await _io.RunOwned(PathUtil.GetDeviceKey(_sourceLocation.Path), IoPriority.Interactive, ct =>
                {
                    var sources = new Dictionary<ItemRef, SourcePathReview>(items.Count);
                    var roots = new List<LocalDeleteRoot>(items.Count);
                    var walk = System.Diagnostics.Stopwatch.StartNew();
                    var scanned = 0L;
                    // Scan feedback is throttled inside ReportScan; prepared-root repaints are posted at most
                    // about 64 times per preparation, however many roots there are.
                    var batch = 1 + (items.Count - 1) / 64;
                    Action<long, string?, bool> scan = (entries, folder, entered) => ReportScan(revision, entries, folder, entered);
                    for (var m = 0; m < items.Count; m++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var item = items[m];
                        // One unusable item refuses the whole preparation through the catch below.
                        var path = item.FileSystemPath ?? throw new IOException("The selected item is not a local file.");
                        // The refusal check is applied to the item's parent folder, not to the
                        // item.
                        var parentRefusal = _pathRefusal?.Invoke(ParentOf(path));
                        if (parentRefusal is not null) throw new IOException(parentRefusal);
                        var review = SourcePathReview.Capture(path, _files, ct.ThrowIfCancellationRequested)
                            ?? throw new IOException("A selected item is missing. Refresh the panel and select it again.");
                        // The deletion is bound to the item's identity and, on Linux, to its mount.
                        if (review.Identity is null || OperatingSystem.IsLinux() && review.MountId is null)
                            throw new IOException("A selected item's identity is unavailable, so its deletion cannot be bound to it.");
                        if (!SourcePathReview.MatchesSelectionMetadata(item, _files))
                            throw new IOException("A selected item changed since it was listed. Refresh the panel and select it again.");
                        if (OperatingSystem.IsWindows())
                        {
                            roots.Add(PrepareWindowsRoot(path, input, walk, ref scanned, scan, ct));
                            sources.Add(item, review);
                            ReportPrepared(revision, m + 1, items.Count, batch);
                            continue;
                        }
                        var stat = UnixFiles.Stat(path, followLinks: false)
                            ?? throw new IOException("A selected item is missing.");
                        // The link test comes first: the stat does not follow links, so a link to
                        // a folder is removed by name and never counted as a folder.
                        var kind = stat.IsLink ? LocalDeleteRootKind.NameOnly
                            : stat.IsDirectory ? LocalDeleteRootKind.Folder
                            : stat.IsRegular ? LocalDeleteRootKind.File
                            : LocalDeleteRootKind.Unsupported;
                        if (kind == LocalDeleteRootKind.Folder)
                        {
                            // The parent is stat'ed following links. A folder whose device or
                            // mount id differs from its parent's is a mount point and refuses the
                            // whole preparation.
                            var parent = UnixFiles.Stat(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path))!, followLinks: true);
                            if (parent is not { } p || p.Device != stat.Device || UnixFiles.LinuxMountId(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path))!) != review.MountId)
                                throw new IOException(TerminalSafeName(item.Name) + " is where another file system is mounted. LanteZo does not delete a mount point or move it to the Trash.");
                        }
                        var refusal = ReviewedRemovalRoute.Refusal(path);
                        // A route refusal stops a permanent deletion outright, but for the Trash
                        // it only marks that row.
                        if (refusal is not null && input.Permanent) throw new IOException(refusal);
                        var trashProblem = refusal;
                        if (!input.Permanent && trashProblem is null)
                        {
                            // Classifying the Trash route now lets the review say which items cannot go to the
                            // Trash, instead of each of them failing at execution. A file is sized from its own stat.
                            var classification = _files.ClassifyRecycle(path,
                                stat.IsDirectory && !stat.IsLink ? -1L : stat.Size);
                            if (classification is not (RecycleClassification.Native or RecycleClassification.Sidecar))
                                // The same wording the job itself reports.
                                trashProblem = RecycleText.Explain(classification);
                        }
                        var counts = new Counts();
                        // Folder contents are counted only for a permanent deletion; a Trash move
                        // is not scanned.
                        if (kind == LocalDeleteRootKind.Folder && input.Permanent)
                            Scan(path, stat.Device, review.MountId, counts, walk, ref scanned, scan, ct);
                        else if (kind == LocalDeleteRootKind.File) counts.Bytes = stat.Size;
                        roots.Add(new(path, kind, counts.Bytes, counts.Files, counts.Folders, counts.Links,
                            counts.Other, counts.Partial, counts.Mounts, counts.Unreadable, trashProblem)
                        { Unaddressable = counts.Unaddressable });
                        sources.Add(item, review);
                        ReportPrepared(revision, m + 1, items.Count, batch);
                    }
                    ct.ThrowIfCancellationRequested();
                    // A selection none of which can go to the Trash is refused as a whole. A mixed selection
                    // stays submittable and each row carries its own reason.
                    var wholly = input.Permanent || !roots.All(root => root.TrashProblem is not null)
                        ? null
                        : "None of these items can go to the Trash here: " + roots[0].TrashProblem
                          + " A permanent deletion needs its own review.";
                    return new LocalDeleteReview(this, revision, input, items.Count, wholly, roots, sources);
                }, cancellation).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // A cancelled preparation surfaces as cancellation, not as a refused review; any
                // other listed failure becomes the review's refusal text.
                cancellation.ThrowIfCancellationRequested();
                return new LocalDeleteReview(this, revision, input, items.Count, ex.Message, null, null);
            }
            finally { items.Release(); }
    }

    private static void Scan(string root, ulong device, ulong? mount, Counts counts, System.Diagnostics.Stopwatch clock,
        ref long scanned, Action<long, string?, bool> progress, CancellationToken ct)
    {
        // An explicit stack walks the tree depth-first without recursion, so a deeply nested
        // folder cannot exhaust the call stack.
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            progress(scanned, directory, true);
            IEnumerator<string> entries;
            try { entries = Directory.EnumerateFileSystemEntries(directory).GetEnumerator(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { counts.Unreadable++; continue; }
            using (entries)
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // The limits are checked before every entry. The entry count and the stopwatch are
                // shared across all roots of one preparation, so once 2,000,000 entries have been
                // counted in total, every later folder is marked Partial at once. Returning also
                // abandons the folders still pending.
                if (scanned >= ScanEntryLimit || clock.Elapsed >= ScanTimeLimit) { counts.Partial = true; return; }
                try { if (!entries.MoveNext()) break; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { counts.Unreadable++; break; }
                // Progress is reported every 1024 entries, besides once on entering each folder.
                if (++scanned % 1024 == 0) progress(scanned, directory, false);
                var path = entries.Current;
                // A name that cannot be addressed unambiguously is counted, not thrown: it is reported and
                // left to a manual removal rather than refusing the plan.
                if (PathUtil.HasAmbiguousUnixName(path)) { counts.Unaddressable++; continue; }
                // An entry that vanished between listing and stat is skipped without being
                // counted.
                if (UnixFiles.Stat(path, followLinks: false) is not { } e) continue;
                if (e.IsLink) counts.Links++;
                else if (e.IsDirectory)
                {
                    // A directory on another device or mount is a mount point: counted, never entered.
                    if (e.Device != device || UnixFiles.LinuxMountId(path) != mount) { counts.Mounts++; continue; }
                    counts.Folders++;
                    pending.Push(path);
                }
                else if (e.IsRegular) { counts.Files++; counts.Bytes += e.Size; }
                else counts.Other++;
            }
        }
    }

    private LocalDeleteRoot PrepareWindowsRoot(string path, LocalDeleteInput input, Stopwatch clock,
        ref long scanned, Action<long, string?, bool> progress, CancellationToken ct)
    {
        var attributes = File.GetAttributes(path);
        var folder = (attributes & FileAttributes.Directory) != 0;
        // A root that is itself a junction or link is removed by name, not enumerated and counted
        // (the scan below already refuses reparse points inside a folder).
        var kind = ReparseLinks.IsLink(path) ? LocalDeleteRootKind.NameOnly
            : folder ? LocalDeleteRootKind.Folder
            : (attributes & FileAttributes.Device) != 0 ? LocalDeleteRootKind.Unsupported : LocalDeleteRootKind.File;
        var length = kind == LocalDeleteRootKind.File ? new FileInfo(path).Length : -1L;
        var refusal = ReviewedRemovalRoute.Refusal(path);
        if (refusal is not null && input.Permanent) throw new IOException(refusal);
        var trashProblem = refusal;
        if (!input.Permanent && trashProblem is null)
        {
            // Folders are classified with -1; a non-file length of -1 is clamped to 0.
            var basis = kind == LocalDeleteRootKind.Folder ? -1L : Math.Max(0L, length);
            var classification = _files.ClassifyRecycle(path, basis);
            if (classification is not (RecycleClassification.Native or RecycleClassification.Sidecar))
                trashProblem = RecycleText.Explain(classification);
        }
        var counts = new Counts();
        if (kind == LocalDeleteRootKind.Folder && input.Permanent)
            ScanWindows(path, counts, clock, ref scanned, progress, ct);
        else if (kind == LocalDeleteRootKind.File) counts.Bytes = length;
        return new(path, kind, counts.Bytes, counts.Files, counts.Folders, counts.Links,
            counts.Other, counts.Partial, counts.Mounts, counts.Unreadable, trashProblem);
    }

    private static void ScanWindows(string root, Counts counts, Stopwatch clock, ref long scanned,
        Action<long, string?, bool> progress, CancellationToken ct)
    {
        // No attributes are skipped, so hidden and system entries are counted. Inaccessible
        // entries throw, and they are counted as unreadable instead of being passed over silently.
        var options = new EnumerationOptions { RecurseSubdirectories = false, AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false };
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            progress(scanned, directory, true);
            IEnumerator<FileSystemInfo> entries;
            try { entries = new DirectoryInfo(directory).EnumerateFileSystemInfos("*", options).GetEnumerator(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { counts.Unreadable++; continue; }
            using (entries)
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                if (scanned >= ScanEntryLimit || clock.Elapsed >= ScanTimeLimit) { counts.Partial = true; return; }
                try { if (!entries.MoveNext()) break; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { counts.Unreadable++; break; }
                if (++scanned % 1024 == 0) progress(scanned, directory, false);
                var item = entries.Current;
                // A reparse point that is a link is counted as one and never recursed into.
                bool link;
                // IsLink is consulted only for entries that carry the reparse-point attribute.
                try { link = (item.Attributes & FileAttributes.ReparsePoint) != 0 && ReparseLinks.IsLink(item.FullName); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { counts.Unreadable++; continue; }
                if (link) counts.Links++;
                else if (item is DirectoryInfo d) { counts.Folders++; pending.Push(d.FullName); }
                else if (item is FileInfo f) { counts.Files++; counts.Bytes += f.Length; }
                else counts.Other++;
            }
        }
    }

    public bool IsCurrent(LocalDeleteReview review) => ReviewIsCurrent(review.Draft, review.Revision);

    public Job Submit(LocalDeleteReview review, JobManager jobs, Action<Job> register)
    {
        ArgumentNullException.ThrowIfNull(register);
        if (!IsCurrent(review) || !review.IsPrepared || review.Sources is null)
            throw new InvalidOperationException("The deletion review is no longer current. Review it again.");
        // The flag is set before the job is submitted, so repaints and IsCurrent see the draft as
        // spent from here on.
        _submitted = true;
        // The job gets its own retained view; it is released here only when submission throws.
        var roots = _roots.Retain(review.RootCount);
        try
        {
            return jobs.SubmitWithRegistration(new JobRequest
            {
                Kind = review.Input.Permanent ? JobKind.PermanentDelete : JobKind.RecycleBin,
                Sources = roots,
                ExpectedSources = review.Sources,
                Mode = QueueMode.Auto,
                // Items the Trash refuses are never deleted permanently instead.
                Options = new TransferOptions { PermanentlyDeleteUnrecyclable = false },
            }, register);
        }
        catch { roots.Release(); throw; }
    }

    /// <summary>
    /// Control characters become '?', so "a\nb" is shown as "a?b" in quotes.
    /// </summary>
    private static string TerminalSafeName(string name) => "\"" + new string(name.Select(c => char.IsControl(c) ? '?' : c).ToArray()) + "\"";

    /// <summary>
    /// A class, so the scans add into the caller's instance.
    /// </summary>
    private sealed class Counts { internal long Bytes; internal long Files, Folders, Links, Other; internal int Mounts; internal int Unreadable; internal int Unaddressable;
        internal bool Partial; }
}
