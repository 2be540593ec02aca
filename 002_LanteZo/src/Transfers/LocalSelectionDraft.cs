using LanteZo.Core.FileSystem;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;

namespace LanteZo.Transfers;

/// <summary>
/// What <see cref="LocalDeleteDraft"/> and <see cref="LocalCopyDraft"/> share: the captured roots and
/// the model state they were captured against, the owning loop, the preparation revision with its
/// progress, and the probe of the running preparation.
/// </summary>
public abstract class LocalSelectionDraft : IDisposable
{
    private protected readonly ListingModel _source;
    private protected readonly Location _sourceLocation;
    private protected readonly SelectionSnapshot _roots;
    private readonly int _visibleCount;
    private readonly int _generation;
    private readonly int _view;
    private readonly int _focus;
    private readonly long _markRevision;
    private protected readonly IUiDispatcher _owner;
    private protected readonly DeviceIoScheduler _io;
    private protected readonly IFileSystemOperations _files;
    private protected readonly Func<string, string?>? _pathRefusal;
    private readonly string _ownerRefusal;
    private protected CancellationTokenSource? _probe;
    private protected int _revision;
    private long _preparationState;   // Worker progress: [63:32] revision, [31:0] prepared roots.
    private protected bool _submitted;
    private protected bool _disposed;

    /// <param name="name">What the draft is called in its refusal off the owning loop ("deletion", "transfer").</param>
    private protected LocalSelectionDraft(ListingModel source, Location sourceLocation, SelectionSnapshot roots, int visibleCount,
        IUiDispatcher owner, DeviceIoScheduler io, IFileSystemOperations files, Func<string, string?>? pathRefusal,
        int generation, long markRevision, int appliedView, int focusedStore, string name)
    {
        _source = source;
        _sourceLocation = sourceLocation;
        _roots = roots;
        _visibleCount = visibleCount;
        _owner = owner;
        _io = io;
        _files = files;
        _pathRefusal = pathRefusal;
        _generation = generation;
        _markRevision = markRevision;
        _view = appliedView;
        _focus = focusedStore;
        _ownerRefusal = "Use the " + name + " draft on its owning loop.";
    }

    /// <summary>
    /// The deferred half of a large capture: the roots are captured off the owning loop, re-checked on it,
    /// and handed to the draft that <paramref name="create"/> makes there.
    /// </summary>
    private protected static async Task<TDraft?> CaptureDeferredAsync<TDraft>(ListingModel source, IUiDispatcher owner,
        Func<Location?, bool> canCapture, Func<ListingModel.TransferRootCapture, SelectionSnapshot, TDraft> create,
        CancellationToken ct) where TDraft : LocalSelectionDraft
    {
        if (!canCapture(source.Location)) return null;

        using var captured = await source.CaptureTransferRootsAsync(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (captured is null) return null;
        if (!captured.IsCurrent || !canCapture(captured.Location)) return null;

        var completion = new TaskCompletionSource<TDraft?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // On cancellation the capture is released and the task is completed as cancelled, even if
        // the posted callback has not run yet.
        using var registration = ct.Register(() => { captured.Dispose(); completion.TrySetCanceled(ct); });
        owner.Post(() =>
        {
            using (captured)
            {
                try
                {
                    if (ct.IsCancellationRequested)
                    {
                        completion.TrySetCanceled(ct);
                        return;
                    }
                    // Re-checked on the owning loop: a model change since the capture voids it.
                    if (!captured.IsCurrent || !canCapture(captured.Location))
                    {
                        completion.TrySetResult(null);
                        return;
                    }
                    // The roots are taken out of the capture, so from here this method must
                    // release them until a draft owns them.
                    var roots = captured.TakeRoots();
                    if (roots is null)
                    {
                        completion.TrySetResult(null);
                        return;
                    }
                    try
                    {
                        var draft = create(captured, roots);
                        // If cancellation already completed the task, the new draft is disposed at
                        // once so its retained roots are not leaked.
                        if (!completion.TrySetResult(draft)) draft.Dispose();
                    }
                    catch
                    {
                        roots.Release();
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure on the owner loop is delivered through the task rather than
                    // escaping the posted callback.
                    completion.TrySetException(ex);
                }
            }
        });
        return await completion.Task.ConfigureAwait(false);
    }

    /// <summary>The draft's owner-side preparation/probe completion is advisory state, not freshness authority.</summary>
    public event Action? PreparationChanged;

    public int RootCount => _roots.Count;
    public int HiddenRootCount => _roots.Count - _visibleCount;
    public long MarkRevision => _markRevision;
    public Location SourceLocation => _sourceLocation;

    /// <summary>The count a review shows for a boundary choice made with <paramref name="includeHidden"/>.</summary>
    public int EffectiveCount(bool includeHidden) => includeHidden ? RootCount : _visibleCount;

    public int PreparedRootCount
    {
        get
        {
            var state = Interlocked.Read(ref _preparationState);
            // Progress is packed as revision in the high 32 bits and prepared roots in the low 32;
            // revision 3 with 5 roots is (3 << 32) | 5 = 12884901893. A value left by an older
            // revision reads as 0 prepared.
            return (int)(state >> 32) == _revision ? (int)state : 0;
        }
    }

    public void Invalidate()
    {
        RequireOwner();
        // Bumping the revision makes earlier reviews fail IsCurrent and makes already posted
        // repaints drop themselves.
        _revision++;
        var probe = _probe;
        if (probe is null) return;
        _probe = null;
        probe.Cancel();
        probe.Dispose();
    }

    /// <summary>Starts a preparation on the owning loop and returns its revision.</summary>
    private protected int BeginPreparation()
    {
        RequireOwner();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A new preparation first cancels any probe still running for the previous one.
        Invalidate();
        var revision = _revision;
        // Publish the revision before any worker can report progress for it.
        Interlocked.Exchange(ref _preparationState, (long)revision << 32);
        return revision;
    }

    /// <summary>Tells the owner to repaint, unless the draft has since been disposed, submitted or re-prepared.</summary>
    private protected void PostPreparationChanged(int revision)
        => _owner.Post(() => { if (!_disposed && !_submitted && _revision == revision) PreparationChanged?.Invoke(); });

    /// <summary>Records <paramref name="count"/> prepared roots and, every <paramref name="batch"/> roots and at
    /// the last of <paramref name="total"/>, tells the owner to repaint.</summary>
    private protected void ReportPrepared(int revision, int count, int total, int batch)
    {
        ReportPrepared(revision, count);
        if (count == total || count % batch == 0) PostPreparationChanged(revision);
    }

    private void ReportPrepared(int revision, int count)
    {
        long observed, desired;
        do
        {
            observed = Interlocked.Read(ref _preparationState);
            // Once Invalidate and PrepareAsync have published a newer revision, a late report from
            // an older worker is dropped here instead of overwriting the new progress.
            if ((int)(observed >> 32) != revision) return;
            // The uint cast keeps the count from sign-extending into the revision half of the
            // packed value.
            desired = ((long)revision << 32) | (uint)count;
        }
        while (Interlocked.CompareExchange(ref _preparationState, desired, observed) != observed);
    }

    /// <summary>Whether a review of <paramref name="draft"/> at <paramref name="revision"/> may still be acted on.</summary>
    private protected bool ReviewIsCurrent(LocalSelectionDraft draft, int revision)
    {
        RequireOwner();
        return !_disposed && !_submitted && ReferenceEquals(draft, this)
               && revision == _revision && SelectionIsCurrent();
    }

    private protected bool SelectionIsCurrent()
    {
        // The requested and the applied view versions must both equal the captured one, so a view
        // change still waiting to be applied also voids the selection.
        return !_source.IsDisposed && _source.Location == _sourceLocation &&
               ReferenceEquals(_source.Store, _roots.Store) && _source.Generation == _generation &&
               _source.MarkRevision == _markRevision &&
               _source.ViewSpecVersion == _view && _source.AppliedViewSpecVersion == _view &&
               (_focus < 0 || _source.FocusedStoreIndex == _focus);
    }

    /// <summary>The item's own parent; falls back to the item when it has none.</summary>
    private protected static string ParentOf(string path) => Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path)) ?? path;

    private void RequireOwner()
    {
        if (!_owner.CheckAccess()) throw new InvalidOperationException(_ownerRefusal);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Invalidate runs before the roots are released, so a running probe is cancelled first. It
        // also requires the owning loop, so Dispose throws anywhere else.
        Invalidate();
        _disposed = true;
        _roots.Release();
    }
}
