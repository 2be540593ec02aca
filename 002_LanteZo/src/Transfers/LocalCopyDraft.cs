using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Core.Threading;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Transfers;

/// <summary>
/// A local copy or move draft (F5/F6, duplicate and rename). The panel's <see cref="SelectionSnapshot"/>
/// retains exact item references from a folder or a result set; each preparation resolves the typed
/// destination against the file system, reviews every root's identity and mapping, and the reviewed
/// answer alone can be submitted as a job.
/// </summary>
public sealed class LocalCopyDraft : LocalSelectionDraft
{
    private readonly Location? _suggestion;
    private readonly Func<bool> _current;

    private LocalCopyDraft(ListingModel source, Location sourceLocation, SelectionSnapshot roots, int visibleCount,
        Location? suggestion, Func<bool> current, IUiDispatcher owner, DeviceIoScheduler io, IFileSystemOperations files,
        Func<string, string?>? pathRefusal, int generation, long markRevision, int appliedView, int focusedStore)
        : base(source, sourceLocation, roots, visibleCount, owner, io, files, pathRefusal, generation, markRevision,
            appliedView, focusedStore, "transfer")
    {
        _suggestion = suggestion;
        _current = current;
    }

    /// <summary>A folder on disk, or a result set whose references name local items.</summary>
    private static bool CanCapture(Location? location)
        => location is { IsFileSystem: true } || ResultSetProvider.IsResultSet(location);

    /// <summary>Captures the marked roots, or the focused one, synchronously. A large marked set goes
    /// through <see cref="CaptureAsync"/>.</summary>
    /// <param name="suggestion">The destination panel's folder when the review opened.</param>
    /// <param name="current">Whether that panel is still the destination and still shows the suggestion.</param>
    public static LocalCopyDraft? Capture(ListingModel source, Location? suggestion, Func<bool> current,
        IUiDispatcher owner, DeviceIoScheduler io, IFileSystemOperations files, Func<string, string?>? pathRefusal = null)
    {
        if (!owner.CheckAccess()) throw new InvalidOperationException("Capture the listing on its owning loop.");
        var sourceLocation = source.Location;
        if (!CanCapture(sourceLocation)) return null;
        if (source.CaptureTransferRoots() is not { } capturedRoots) return null;
        var (set, visible) = capturedRoots;
        // Lifetime is anchored to the model's generation, mark revision and applied view; a focused
        // capture also to the focused row.
        return new LocalCopyDraft(source, sourceLocation!, set, visible, suggestion, current, owner, io, files, pathRefusal,
            source.Generation, source.MarkRevision, source.AppliedViewSpecVersion,
            source.HasMarks ? -1 : source.FocusedStoreIndex);
    }

    /// <summary>
    /// A draft over roots captured earlier (the internal clipboard's) from <paramref name="source"/>
    /// at <paramref name="origin"/>. The caller hands over a snapshot of its own, which the draft
    /// owns; it is released at once when the source no longer lists the items it came from.
    /// </summary>
    public static LocalCopyDraft? CaptureRoots(ListingModel source, Location origin, SelectionSnapshot roots, int visibleRoots,
        Location? suggestion, Func<bool> current, IUiDispatcher owner, DeviceIoScheduler io, IFileSystemOperations files,
        Func<string, string?>? pathRefusal = null)
    {
        if (!owner.CheckAccess()) throw new InvalidOperationException("Capture the listing on its owning loop.");
        if (source.IsDisposed || source.Location != origin || !CanCapture(origin) || roots.Count == 0
            || !ReferenceEquals(source.Store, roots.Store) && roots.Any(root => source.FindStoreIndex(root.Name) < 0))
        {
            roots.Release();
            return null;
        }
        // A refresh since the capture (a finished copy reloads its source) lists the roots anew: they
        // are taken against the store that lists them now, and each preparation reviews them again.
        if (!ReferenceEquals(source.Store, roots.Store))
        {
            var listed = new SelectionSnapshot(roots, source.Store);
            roots.Release();
            roots = listed;
        }
        // Lifetime is anchored to the model as it stands now: marked roots, not the focused row.
        try
        {
            return new LocalCopyDraft(source, origin, roots, Math.Min(visibleRoots, roots.Count), suggestion, current,
                owner, io, files, pathRefusal, source.Generation, source.MarkRevision, source.AppliedViewSpecVersion, -1);
        }
        catch { roots.Release(); throw; }
    }

    public static async Task<LocalCopyDraft?> CaptureAsync(ListingModel source, Location? suggestion, Func<bool> current,
        IUiDispatcher owner, DeviceIoScheduler io, IFileSystemOperations files, Func<string, string?>? pathRefusal = null,
        CancellationToken ct = default)
    {
        if (!owner.CheckAccess())
            throw new InvalidOperationException("Capture the listing on its owning loop.");
        // Small marked sets take the synchronous path; only a large accumulated mark set is deferred.
        if (source.MarkedCount <= 64)
            return Capture(source, suggestion, current, owner, io, files, pathRefusal);
        return await CaptureDeferredAsync(source, owner, CanCapture,
            (captured, roots) => new LocalCopyDraft(source, captured.Location, roots, captured.VisibleRoots,
                suggestion, current, owner, io, files, pathRefusal, captured.Generation,
                captured.MarkRevision, captured.AppliedView, captured.FocusedStore), ct).ConfigureAwait(false);
    }

    public Task<LocalCopyReview> PrepareAsync(LocalCopyInput input)
    {
        var revision = BeginPreparation();
        var count = EffectiveCount(input.IncludeHidden);
        if (_submitted || !SelectionIsCurrent())
            return Task.FromResult(new LocalCopyReview(this, revision, input, count,
                "The panel or selection changed. Open a new transfer review."));
        if (input.Kind is not (JobKind.Copy or JobKind.Move))
            return Task.FromResult(new LocalCopyReview(this, revision, input, count,
                "Only a copy or a move can be reviewed here."));
        if (input.UsePanelSuggestion && !_current())
            return Task.FromResult(new LocalCopyReview(this, revision, input, count,
                "The target panel changed. Type the destination or open a new transfer review."));
        // This happens when every marked item is hidden and hidden marks are excluded.
        if (count == 0)
            return Task.FromResult(new LocalCopyReview(this, revision, input, count,
                "No marked items are visible. Include hidden marks or cancel and change the selection."));
        var probe = _probe = new CancellationTokenSource();
        // The worker gets its own retained view of the effective roots.
        var items = _roots.Retain(count);
        return PrepareOwnedAsync(items, input, revision, probe.Token);
    }

    private async Task<LocalCopyReview> PrepareOwnedAsync(SelectionSnapshot items, LocalCopyInput input,
        int revision, CancellationToken cancellation)
    {
        try
        {
            var device = PathUtil.GetDeviceKey(items[0].FileSystemPath ?? _sourceLocation.Path);
            return await _io.RunOwned(device, IoPriority.Interactive, ct =>
            {
                var (path, endsInSeparator) = LocalCopyDestination.Parse(_sourceLocation, input, _suggestion);
                var target = LocalCopyDestination.Resolve(path, endsInSeparator, input.Mode, items.Count, _files, ct);
                if (_pathRefusal?.Invoke(target.Location.Path) is { } destinationRefusal)
                    throw new IOException(destinationRefusal);
                // A rename keeps the one item in its own folder and changes only its name.
                if (input.Rename && (items.Count != 1 || target.NewName is null
                    || items[0].FileSystemPath is not { } renamed
                    || !PathUtil.SafetyComparer.Equals(ParentOf(renamed), Path.TrimEndingDirectorySeparator(target.Location.Path))))
                    throw new IOException("A rename keeps the item in its folder. Change only the name.");
                var flatten = input.Options.Flatten;
                var sources = new Dictionary<ItemRef, SourcePathReview>(items.Count);
                var mappings = new List<LocalCopyMapping>(items.Count);
                var folders = new HashSet<string>(PathUtil.SafetyComparer);
                var skippedLinks = 0;
                var unreadable = 0;
                string? firstUnreadable = null;
                // Prepared-root repaints are posted at most about 64 times per preparation.
                var batch = 1 + (items.Count - 1) / 64;
                for (var m = 0; m < items.Count; m++)
                {
                    ct.ThrowIfCancellationRequested();
                    var item = items[m];
                    // One unusable item refuses the whole preparation through the catch below.
                    var source = item.FileSystemPath
                        ?? throw new IOException("A selected item is not a local file. Copy it from its own folder.");
                    var parentRefusal = _pathRefusal?.Invoke(ParentOf(source));
                    if (parentRefusal is not null) throw new IOException(parentRefusal);
                    var review = SourcePathReview.Capture(source, _files, ct.ThrowIfCancellationRequested)
                        ?? throw new IOException("A selected item is missing. Refresh the panel and select it again.");
                    if (!SourcePathReview.MatchesSelectionMetadata(item, _files))
                        throw new IOException("A selected item changed since it was listed. Refresh the panel and select it again.");
                    var destination = target.PathFor(item, flatten);
                    LocalCopyDestination.CheckMapping(source, destination, review, target.Evidence, _files);
                    var existing = _files.TryGetInfo(destination);
                    var folder = review.Info is { IsDirectory: true, IsLink: false };
                    mappings.Add(new LocalCopyMapping(source, destination, existing is not null,
                        folder && existing is { IsDirectory: true, IsLink: false }));
                    // Every folder level between the destination and a root's relative folder counts once.
                    if (!flatten && !string.IsNullOrEmpty(item.RelativeFolder))
                        for (var level = Path.GetDirectoryName(destination);
                             level is not null && PathUtil.IsSameOrUnder(level, target.Location.Path)
                             && !PathUtil.SafetyComparer.Equals(Path.TrimEndingDirectorySeparator(level),
                                 Path.TrimEndingDirectorySeparator(target.Location.Path));
                             level = Path.GetDirectoryName(level))
                            folders.Add(level);
                    // A reviewed Linux copy binds each source by identity, which a link does not
                    // have, so a link root stays where it is and the others go.
                    if (review.Info.IsLink && input.Kind == JobKind.Copy && OperatingSystem.IsLinux()) skippedLinks++;
                    else sources.Add(item, review);
                    if (!review.Info.IsLink && !CanRead(source, folder))
                    {
                        unreadable++;
                        firstUnreadable ??= source;
                    }
                    ReportPrepared(revision, m + 1, items.Count, batch);
                }
                ct.ThrowIfCancellationRequested();
                var existingFolders = folders.Count(level => _files.TryGetInfo(level) is { IsDirectory: true });
                var problem = sources.Count == 0
                    ? "Only links are selected, and a reviewed Linux copy cannot yet create a link it can prove it made."
                    : null;
                return new LocalCopyReview(this, revision, input, items.Count, problem, target, mappings, sources)
                {
                    ExistingRelativeFolderCount = existingFolders,
                    NewRelativeFolderCount = folders.Count - existingFolders,
                    SkippedLinkCount = skippedLinks,
                    UnreadableCount = unreadable,
                    FirstUnreadable = firstUnreadable,
                };
            }, cancellation).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A cancelled preparation surfaces as cancellation, not as a refused review; any
            // other listed failure becomes the review's refusal text.
            cancellation.ThrowIfCancellationRequested();
            return new LocalCopyReview(this, revision, input, items.Count, ex.Message);
        }
        finally { items.Release(); }
    }

    /// <summary>Whether this account may read a root: open a file for reading, or list a folder.
    /// Anything that is no ordinary file or folder is left to the job.</summary>
    private static bool CanRead(string path, bool folder)
    {
        try
        {
            if (folder)
            {
                using var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
                entries.MoveNext();
            }
            else
            {
                using SafeFileHandle handle = OperatingSystem.IsWindows()
                    ? File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)
                    : UnixFiles.OpenRegularFileForRead(path, followFinalSymlink: false);
            }
            return true;
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException) { return true; }
    }

    /// <summary>The item's mapping for the review's root at <paramref name="index"/>, clamped to the roots.</summary>
    public LocalCopyMapping MappingAt(LocalCopyReview review, int index)
    {
        if (!ReferenceEquals(review.Draft, this) || review.Mappings.Count == 0)
            throw new InvalidOperationException("This review holds no mapping of this draft.");
        return review.Mappings[Math.Clamp(index, 0, review.Mappings.Count - 1)];
    }

    public bool IsCurrent(LocalCopyReview review)
    {
        // A review of the target panel's folder also needs that panel to still show it.
        return ReviewIsCurrent(review.Draft, review.Revision) && (!review.Input.UsePanelSuggestion || _current());
    }

    /// <summary>Submits the reviewed copy or move; <paramref name="register"/> sees the job before it can start.</summary>
    public Job Submit(LocalCopyReview review, QueueMode mode, JobManager jobs, Action<Job> register)
    {
        ArgumentNullException.ThrowIfNull(register);
        if (!IsCurrent(review) || !review.IsPrepared || review.Sources is not { } sources || review.Target is not { } target)
            throw new InvalidOperationException("The transfer review is no longer current. Review it again.");
        // The flag is set before the job is submitted, so repaints and IsCurrent see the draft as
        // spent from here on.
        _submitted = true;
        var options = review.Input.Options;
        // The job takes the reviewed roots in their captured order, without the skipped links.
        var roots = new SelectionSnapshot(_roots.Take(review.RootCount).Where(sources.ContainsKey), _roots.Store);
        try
        {
            return jobs.SubmitWithRegistration(new JobRequest
            {
                Kind = review.Input.Kind,
                Sources = roots,
                Destination = target.Location,
                NewName = target.NewName,
                ExpectedSources = sources,
                ExpectedDestinationPath = target.Evidence,
                Mode = mode,
                Options = new TransferOptions
                {
                    Conflicts = options.Conflicts,
                    Verify = options.Verify,
                    Filter = options.Filter,
                    RateLimit = options.RateLimit,
                    Flatten = options.Flatten,
                },
            }, register);
        }
        catch { roots.Release(); throw; }
    }
}
