/*
 * Tests the reviewed local delete on a real temp folder, with a ListingModel owned by a private
 * one-thread loop that stands in for the terminal's UI thread. Each test loads the panel folder
 * and waits for the listing. It then marks names and captures a LocalDeleteDraft on the loop,
 * awaits PrepareAsync for a review, submits the review to a JobManager and polls the job until it
 * finishes. Every listing and draft call goes through _loop.Invoke, because CheckAccess reports
 * true only on the loop's thread. Dispose tears everything down in reverse order.
 */
using System.Collections.Concurrent;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Platform;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Transfers;
using Xunit;

namespace LanteZo.Tests.Transfers;

/// <summary>The reviewed local delete as the terminal runs it: capture on the panel's loop, prepare, submit.</summary>
public class LocalDeleteTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-delete-").FullName;
    private readonly Loop _loop = new();
    private readonly JobManager _jobs;
    private readonly DeviceIoScheduler _io;
    private readonly ListingModel _listing;

    public LocalDeleteTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "panel"));
        // Journals go under the temp root, so Dispose removes them along with the panel.
        _jobs = new JobManager(new PortablePlatform().FileOperations, new ProviderRegistry(new LocalFileSystemProvider()),
            Path.Combine(_root, "journals"), ArchiveJobBackends.Empty, new NoStorageTransforms());
        _io = new DeviceIoScheduler(_loop);
        // The listing is built on the loop, as all its later calls are. Both size arguments are 16
        // << 20, that is 16 × 1,048,576 = 16,777,216 bytes.
        _listing = _loop.Invoke(() => new ListingModel(new ProviderRegistry(new LocalFileSystemProvider()), _io, _loop,
            Path.Combine(_root, "scratch"), 16 << 20, new IndexMemoryBudget(16 << 20)));
    }

    public void Dispose()
    {
        // Invoke needs a Func, hence the return 0. The listing is disposed first, on its own loop,
        // because once the loop is disposed no more work can be posted to it.
        _loop.Invoke(() => { _listing.Dispose(); return 0; });
        _io.Dispose();
        _loop.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task AReviewedPermanentDeleteCountsTheFolderAndRemovesOnlyIt()
    {
        var panel = Path.Combine(_root, "panel");
        Directory.CreateDirectory(Path.Combine(panel, "doomed", "inner"));
        File.WriteAllText(Path.Combine(panel, "doomed", "a.txt"), "12345");
        File.WriteAllText(Path.Combine(panel, "doomed", "inner", "b.txt"), "123");
        File.WriteAllText(Path.Combine(panel, "kept.txt"), "kept");
        Show(panel);

        // Marking and capture run in one Invoke, so nothing else on the loop falls between them.
        var draft = _loop.Invoke(() => { _listing.MarkNames(["doomed"], true); return Capture(); });
        // PrepareAsync is started on the loop, and its Task is returned out of Invoke and awaited
        // here, off the loop.
        var review = await _loop.Invoke(() => draft.PrepareAsync(new LocalDeleteInput(Permanent: true)));

        Assert.True(review.IsPrepared, review.Problem);
        var root = Assert.Single(review.Roots);
        Assert.Equal(LocalDeleteRootKind.Folder, root.Kind);
        // Two files of 5 and 3 bytes give 8 bytes, plus one folder.
        Assert.Equal((2L, 1L, 8L), (review.Files, review.Folders, review.Bytes));
        // Submit also runs on the loop. The callback does nothing here, and Finish waits for the
        // job to succeed.
        Finish(_loop.Invoke(() => draft.Submit(review, _jobs, _ => { })));
        Assert.False(Directory.Exists(Path.Combine(panel, "doomed")));
        Assert.True(File.Exists(Path.Combine(panel, "kept.txt")));
    }

    [Fact]
    public async Task ALinkToAFolderIsDeletedByNameAndItsTargetStays()
    {
        var target = Directory.CreateDirectory(Path.Combine(_root, "target")).FullName;
        File.WriteAllText(Path.Combine(target, "precious.txt"), "keep me");
        var panel = Path.Combine(_root, "panel");
        Directory.CreateSymbolicLink(Path.Combine(panel, "link"), target);
        Show(panel);

        var draft = _loop.Invoke(() => { _listing.MarkNames(["link"], true); return Capture(); });
        var review = await _loop.Invoke(() => draft.PrepareAsync(new LocalDeleteInput(Permanent: true)));

        Assert.True(review.IsPrepared, review.Problem);
        var root = Assert.Single(review.Roots);
        Assert.Equal(LocalDeleteRootKind.NameOnly, root.Kind);
        // The link is deleted by name and counts no files, so precious.txt behind it is not in the
        // review and stays on disk.
        Assert.Equal(0, review.Files);
        Finish(_loop.Invoke(() => draft.Submit(review, _jobs, _ => { })));
        Assert.False(Path.Exists(Path.Combine(panel, "link")));
        Assert.Equal("keep me", File.ReadAllText(Path.Combine(target, "precious.txt")));
    }

    [Fact]
    public async Task AReviewIsVoidOnceTheMarksChange()
    {
        var panel = Path.Combine(_root, "panel");
        File.WriteAllText(Path.Combine(panel, "a.txt"), "a");
        File.WriteAllText(Path.Combine(panel, "b.txt"), "b");
        Show(panel);

        var draft = _loop.Invoke(() => { _listing.MarkNames(["a.txt"], true); return Capture(); });
        var review = await _loop.Invoke(() => draft.PrepareAsync(new LocalDeleteInput(Permanent: true)));
        Assert.True(review.IsPrepared, review.Problem);
        // Marking b.txt after the prepare changes the marks the review was made from.
        _loop.Invoke(() => _listing.MarkNames(["b.txt"], true));

        Assert.False(_loop.Invoke(() => draft.IsCurrent(review)));
        // Submit throws InvalidOperationException on the loop, and Invoke carries it back through
        // its task to this thread. Preparing the same draft again is refused as well, and a.txt is
        // still on disk.
        Assert.Throws<InvalidOperationException>(() => _loop.Invoke(() => draft.Submit(review, _jobs, _ => { })));
        var again = await _loop.Invoke(() => draft.PrepareAsync(new LocalDeleteInput(Permanent: true)));
        Assert.False(again.IsPrepared);
        Assert.True(File.Exists(Path.Combine(panel, "a.txt")));
    }

    /// <summary>
    /// A null capture becomes an exception, so a test never works on a missing draft.
    /// </summary>
    private LocalDeleteDraft Capture() =>
        LocalDeleteDraft.Capture(_listing, _loop, _io, _jobs.FileOperations) ?? throw new InvalidOperationException("Nothing was captured.");

    private void Show(string folder)
    {
        _loop.Invoke(() => { _listing.Load(Location.FileSystem(folder)); return 0; });
        // The state is read through the loop every 10 ms for up to 20 s, and the Assert afterward
        // turns a timeout into a failure.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (_loop.Invoke(() => _listing.State) is not ListingState.Loaded && DateTime.UtcNow < deadline) Thread.Sleep(10);
        Assert.Equal(ListingState.Loaded, _loop.Invoke(() => _listing.State));
    }

    private static void Finish(Job job)
    {
        // Polls for up to 30 s. On failure the message gives the job's title, its state and the
        // text of every issue.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!job.State.IsFinished() && DateTime.UtcNow < deadline) Thread.Sleep(20);
        Assert.True(job.State == JobState.Succeeded, job.Title + ": " + job.State + " " + string.Join("; ", job.Issues.Select(i => i.Message)));
    }

    /// <summary>The panel's owning loop: one thread that runs what is posted to it in order.</summary>
    private sealed class Loop : IUiDispatcher, IDisposable
    {
        /// <summary>
        /// A default BlockingCollection is backed by a queue, so actions run first in, first out on
        /// the one thread.
        /// </summary>
        private readonly BlockingCollection<Action> _work = [];
        private readonly Thread _thread;

        public Loop()
        {
            // A background thread does not keep the test process alive. The loop ends once adding
            // is completed and the queue is drained.
            _thread = new Thread(() => { foreach (var action in _work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            _thread.Start();
        }

        public bool CheckAccess() => Thread.CurrentThread == _thread;

        public void Post(Action action) => _work.Add(action);

        public T Invoke<T>(Func<T> func)
        {
            // RunContinuationsAsynchronously keeps a waiter's continuation off the loop thread
            // when the result is set.
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception error) { done.SetException(error); }
            });
            // Blocks the caller until the loop has run func. Called from the loop thread itself,
            // it would wait on work queued behind itself, so callers must be other threads.
            return done.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// After CompleteAdding the thread finishes the queued actions and exits, and any later
        /// Post throws.
        /// </summary>
        public void Dispose() => _work.CompleteAdding();
    }
}
