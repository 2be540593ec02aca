/*
 * Drives Core's storage-transform chain end to end with in-memory adapters and a headless desktop
 * window. Each StorageTests case builds a JobManager over a fresh temporary root and opens a
 * review of refs under C:\data. It then requests an action and scope, inspects, freezes the
 * revision into roots, approves, submits and waits on JobFinished. FakeTransforms hands out Pin
 * leases during inspection and Traversal and Lease objects during the run, all over the same
 * FakeObject instances, so the test reads the final compression state and pin liveness straight
 * off the adapter. StorageCommandTests runs three menu commands against NoStorageTransforms and
 * checks that each shows its refusal and changes nothing.
 */
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using Xunit;

namespace LanteZo.Tests.Jobs;

/// <summary>
/// The storage chain of Core (review, approval, job, executor, journal) on this system: without a
/// qualified adapter the review ends in NoStorageTransforms' own refusal; with an adapter, an
/// approved change runs as a job through the adapter's leases.
/// </summary>
public sealed class StorageTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, so journals written by one test never
    /// reach another's file count.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-storage-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Builds a JobManager whose journals go under the test root; each test passes the adapter the
    /// storage chain must use, and archive backends stay empty.
    /// </summary>
    private JobManager Jobs(IStorageTransforms adapter) =>
        new(new PortableFileOperations(), new ProviderRegistry(new LocalFileSystemProvider()),
            Path.Combine(_root, "journals"), ArchiveJobBackends.Empty, adapter);

    /// <summary>
    /// A file ref under a fixed Windows folder with size 10, the kind of source the review accepts.
    /// </summary>
    private static ItemRef WindowsFile(string name) =>
        new(Location.FileSystem(@"C:\data"), name, EntryKind.File, 10, 0);

    [Fact]
    public void WithoutQualifiedTransformsTheReviewEndsInTheProgramsOwnRefusal()
    {
        Directory.CreateDirectory(Path.Combine(_root, "journals"));
        var none = new NoStorageTransforms();
        var jobs = Jobs(none);
        using var review = jobs.ReviewStorage([WindowsFile("a.txt")]);
        // With NoStorageTransforms the request itself throws NotSupportedException, and its
        // message must be exactly the text Unavailable gives for Compress.
        var refused = Assert.Throws<NotSupportedException>(() => review.Request(StorageAction.Compress, StorageScope.SelectedObjects));
        Assert.Equal(none.Unavailable(StorageAction.Compress).Message, refused.Message);
        // The adapter's word for EFS encryption is Core's EFS action, so it is refused as EFS, not as compression.
        Assert.Equal(StorageAction.EncryptEfs, StorageAction.Encrypt);
        // Refusal happens at Request, before any job exists, which the next assertion confirms by
        // finding the job list empty.
        Assert.Throws<NotSupportedException>(() => review.Request(StorageAction.Encrypt, StorageScope.SelectedObjects));
        Assert.Empty(jobs.Jobs);
    }

    [Fact]
    public void TheReviewRefusesWhatIsNoOrdinaryLocalWindowsOriginal()
    {
        var jobs = Jobs(new NoStorageTransforms());
        // A file in the test's own temporary folder; the test expects StoragePaths.SourceProblem
        // to name a problem with it and ReviewStorage to reject it.
        var local = new ItemRef(Location.FileSystem(_root), "a.txt", EntryKind.File, 1, 0);
        Assert.NotNull(StoragePaths.SourceProblem(local));
        Assert.Throws<ArgumentException>(() => jobs.ReviewStorage([local]));
        // A name holding a colon is rejected too, even though its folder is the one the accepted
        // WindowsFile refs use.
        Assert.Throws<ArgumentException>(() => jobs.ReviewStorage([WindowsFile("a:stream")]));
    }

    [Fact]
    public async Task AnApprovedCompressionRunsAsAJobThroughTheAdaptersLeases()
    {
        Directory.CreateDirectory(Path.Combine(_root, "journals"));
        // The fake records every object and pin it creates, so the assertions can inspect them
        // after the job ends.
        var adapter = new FakeTransforms();
        var jobs = Jobs(adapter);
        var review = jobs.ReviewStorage([WindowsFile("a.txt"), WindowsFile("b.txt")]);
        // The request names CompressNtfs, while the approval below names Compress and is accepted;
        // Decompress is the mismatch that gets refused.
        var revision = review.Request(StorageAction.CompressNtfs, StorageScope.SelectedObjects);
        // Inspection calls InspectRoot on the fake once per root, creating the objects and pins;
        // only after it may the state allow approval.
        await review.InspectAsync(new DeviceIoScheduler(), "C:", revision, CancellationToken.None);
        Assert.True(review.State.CanApprove);
        // Freezing the inspected revision yields the roots holding the pins; the using disposes
        // them should the test fail before submission takes them over.
        using var roots = review.Freeze(revision);
        // An approval for another action than the one inspected is refused.
        Assert.Throws<InvalidOperationException>(() => roots.Approve(StorageAction.Decompress, StorageScope.SelectedObjects));
        var approval = roots.Approve(StorageAction.Compress, StorageScope.SelectedObjects);

        // The handler is attached before SubmitStorage so a job that finishes at once is still
        // caught; TrySetResult ignores any later finish.
        var finished = new TaskCompletionSource<Job>();
        jobs.JobFinished += job => finished.TrySetResult(job);
        var submitted = jobs.SubmitStorage(roots, approval, QueueMode.Automatic);
        // Submission moves the pins out of the frozen roots into the job, so disposing roots at
        // the end of the test does not release them.
        Assert.False(roots.OwnsPins);
        // Bounded so a stuck executor fails the test after 30 seconds instead of hanging it.
        var done = await finished.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Same(submitted, done);
        Assert.Equal(JobState.Succeeded, done.State);
        // Two roots, each changed once by ApplyAdmitted, give a count of 2.
        Assert.Equal(2, done.StorageResult!.Counts.Changed);
        Assert.All(adapter.Objects, o => Assert.Equal(StorageObservationState.Enabled, o.Compression));
        // The job released the reviewed pins, and its storage journal stands beside the job journal.
        Assert.All(adapter.Pins, pin => Assert.False(pin.IsAlive));
        // Exactly one storage journal file is expected for this one job.
        Assert.Single(Directory.GetFiles(Path.Combine(_root, "journals"), "job-storage-*.fcj"));
    }

    [Fact]
    public async Task ExistingDescendantsReachesTheContentsOfASelectedFolder()
    {
        Directory.CreateDirectory(Path.Combine(_root, "journals"));
        var adapter = new FakeTransforms();
        var jobs = Jobs(adapter);
        // A directory ref with size -1; InspectRoot sees its Directory kind and gives it two
        // children.
        var folder = new ItemRef(Location.FileSystem(@"C:\data"), "folder", EntryKind.Directory, -1, 0);
        var review = jobs.ReviewStorage([folder]);
        // The adapter's word for "the selected items and everything inside them" is the executor's.
        Assert.Equal(StorageScope.ExistingDescendants, StorageScope.WholeSelected);
        // With this scope the executor walks the traversal's Children as well as the root.
        var revision = review.Request(StorageAction.Compress, StorageScope.WholeSelected);
        await review.InspectAsync(new DeviceIoScheduler(), "C:", revision, CancellationToken.None);
        using var roots = review.Freeze(revision);
        var finished = new TaskCompletionSource<Job>();
        jobs.JobFinished += job => finished.TrySetResult(job);
        // The approval is worded with ExistingDescendants while the request used WholeSelected; as
        // they are one value, the two match.
        jobs.SubmitStorage(roots, roots.Approve(StorageAction.Compress, StorageScope.ExistingDescendants), QueueMode.Automatic);
        var done = await finished.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(JobState.Succeeded, done.State);
        // The folder plus x.txt and y.txt give 3 changed objects.
        Assert.Equal(3, done.StorageResult!.Counts.Changed);
        Assert.All(adapter.Objects, o => Assert.Equal(StorageObservationState.Enabled, o.Compression));
    }

    /// <summary>
    /// One mutable object of the fake volume, shared by the pin made at inspection and every lease
    /// made during the run, so changes reach the assertions.
    /// </summary>
    private sealed class FakeObject(string path, StorageObjectIdentity identity, bool directory = false)
    {
        public string Path { get; } = path;
        public StorageObjectIdentity Identity { get; } = identity;
        public List<FakeObject> Children { get; } = [];
        public StorageObservationState Compression { get; set; } = StorageObservationState.Disabled;
        public StorageObservation Observe() => new(Compression, StorageObservationState.Disabled, Identity, directory, null);
    }

    private sealed class FakeTransforms : IStorageTransforms
    {
        public List<FakeObject> Objects { get; } = [];
        public List<Pin> Pins { get; } = [];

        /// <summary>
        /// Null means available: compression and decompression pass, every other action gets an
        /// Unsupported problem.
        /// </summary>
        public StorageProblem? Unavailable(StorageAction action) =>
            action is StorageAction.Compress or StorageAction.Decompress ? null
                : new StorageProblem(StorageReasonKind.Unsupported, "test", "Only compression.", false);

        public IStorageReviewLease InspectRoot(StorageTarget target, StorageAction? action, CancellationToken ct)
        {
            // Identity numbers follow the object count: a first root gets 1 and a second 2, each
            // written as 32 hex digits.
            var identity = new StorageObjectIdentity(7, (Objects.Count + 1).ToString("X32")) { VolumeBinding = Guid.Empty.ToString("D") };
            var directory = target.Source.Kind == EntryKind.Directory;
            var item = new FakeObject(target.Path, identity, directory);
            Objects.Add(item);
            // A folder holds two files the review never saw.
            if (directory)
                foreach (var name in new[] { "x.txt", "y.txt" })
                {
                    // Children number from 100 plus the count, so for a folder taken first
                    // (identity 1) x.txt gets 101 and y.txt 102, clear of the small root numbers.
                    var child = new FakeObject(target.Path + "\\" + name,
                        new StorageObjectIdentity(7, (100 + Objects.Count).ToString("X32")) { VolumeBinding = Guid.Empty.ToString("D") });
                    item.Children.Add(child);
                    Objects.Add(child);
                }
            // The pin is both the review lease handed to Core and the record whose IsAlive the job
            // test checks afterwards.
            var pin = new Pin(target, item);
            Pins.Add(pin);
            return pin;
        }

        /// <summary>
        /// Opens a traversal over a new lease on the pin's FakeObject; the pin itself stays open
        /// until its owner disposes it.
        /// </summary>
        public IStorageTraversal OpenReviewedRoot(IStorageReviewLease root, StorageAction action, CancellationToken ct) =>
            new Traversal(new Lease(((Pin)root).Object));

        public StorageObservation InspectPinnedRoot(IStorageReviewLease root, StorageAction? action, CancellationToken ct) =>
            ((Pin)root).Object.Observe();
    }

    private sealed class Pin(StorageTarget target, FakeObject item) : IStorageReviewLease
    {
        public FakeObject Object => item;
        public StorageTarget Target => target;
        public StorageObservation Observation => item.Observe();
        public bool IsAlive { get; private set; } = true;
        /// <summary>
        /// Disposing only marks the pin dead, which is what the job test looks for.
        /// </summary>
        public void Dispose() => IsAlive = false;
    }

    private sealed class Traversal(Lease root) : IStorageTraversal
    {
        public IStorageObjectLease Root => root;
        public IReadOnlyList<StorageObjectIdentity> RootAncestors(CancellationToken ct) => [];
        /// <summary>
        /// Each child is wrapped in a fresh lease over the shared FakeObject, so a change made
        /// through it shows in adapter.Objects.
        /// </summary>
        public IEnumerable<IStorageObjectLease> Children(IStorageObjectLease directory, CancellationToken ct) =>
            ((Lease)directory).Object.Children.Select(child => new Lease(child));
        public void Dispose() { }
    }

    private sealed class Lease(FakeObject item) : IStorageObjectLease
    {
        public FakeObject Object => item;
        public string Path => item.Path;
        public StorageObjectIdentity Identity => item.Identity;
        public StorageObservation Observe(CancellationToken ct) => item.Observe();
        public StorageObservation PrepareMutation(StorageAction action, CancellationToken ct) => item.Observe();
        public StorageMutationResult ApplyAdmitted(StorageAction action)
        {
            // The state before the change is read first so the result carries both before and
            // after.
            var before = item.Observe();
            // Compress sets Enabled and every other action sets Disabled.
            item.Compression = action is StorageAction.Compress ? StorageObservationState.Enabled : StorageObservationState.Disabled;
            // Always reports Changed with NativeCallAttempted set, even when the state already
            // matched.
            return new(before, item.Observe(), StorageEffect.Changed, null) { NativeCallAttempted = true };
        }
        public void Dispose() { }
    }
}

/// <summary>
/// The desktop commands of storage attributes, EFS protection and EFS key backup, headless, on a system
/// without qualified storage transforms: each ends in NoStorageTransforms' own refusal for its action, and nothing changes.
/// </summary>
public sealed class StorageCommandTests : IDisposable
{
    /// <summary>
    /// A fresh folder per instance for the window's data and its left and right panes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-storage-app-").FullName;

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task TheStorageCommandsEndInTheProgramsOwnRefusal()
    {
        // On Windows the test returns at once without asserting anything.
        if (OperatingSystem.IsWindows()) return;
        string left = Directory.CreateDirectory(Path.Join(_root, "left")).FullName;
        string right = Directory.CreateDirectory(Path.Join(_root, "right")).FullName;
        File.WriteAllText(Path.Join(left, "notes.txt"), "kept contents");
        // Uses the Avalonia application the headless xUnit runner created; the main window gets
        // data, left and right folders under the test root.
        var app = (LanteZo.App.App)Avalonia.Application.Current!;
        var window = app.CreateMainWindow(new LanteZo.App.Services.DesktopStartOptions(DataRoot: Path.Join(_root, "data"), Left: left, Right: right));
        window.Show();
        try
        {
            var tab = window.Model.ActiveTab!;
            // Waits until the left tab's listing is loaded and holds notes.txt, so the focus call
            // lands on it.
            await Until(() => tab.Listing.State == LanteZo.Core.Listing.ListingState.Ready && tab.Listing.FindStoreIndex("notes.txt") >= 0);
            Assert.True(tab.Listing.FocusName("notes.txt"));
            // Each command id is paired with the action whose refusal text it must show; both EFS
            // commands expect the EncryptEfs refusal.
            foreach (var (id, action) in new[] { ("file.storageAttributes", StorageAction.Compress), ("file.efsProtection", StorageAction.EncryptEfs), ("file.efsFileBackup", StorageAction.EncryptEfs) })
            {
                var refusal = new NoStorageTransforms().Unavailable(action).Message;
                window.Model.Execute(id);
                // Waits for a dialog text block that reads exactly the refusal.
                await Find<Avalonia.Controls.TextBlock>(window, text => text.Text == refusal);
                var ok = await Find<Avalonia.Controls.Button>(window, button => Equals(button.Content, "_OK"));
                // Raises Click straight on the OK button, closing the dialog without pointer
                // input.
                ok.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
                // The next command must not start while this dialog is still open.
                await Until(() => !window.Model.Dialogs.IsOpen);
            }
            // Unchanged contents and no StorageTransform job show that each refusal came before
            // any work.
            Assert.Equal("kept contents", File.ReadAllText(Path.Join(left, "notes.txt")));
            Assert.DoesNotContain(window.Model.Services.Jobs.Jobs, job => job.Request.Kind == JobKind.StorageTransform);
        }
        finally { window.Close(); }
    }

    private static async Task<T> Find<T>(Avalonia.Controls.Window window, Func<T, bool> match) where T : Avalonia.Controls.Control
    {
        T? found = null;
        // The assignment inside the condition keeps the first match, so found is set when Until
        // returns.
        await Until(() => (found = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<T>().FirstOrDefault(match)) is not null);
        return found!;
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls for up to 20 seconds and fails the test with a message once the deadline passes.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The window did not get there in 20 seconds.");
            // Runs pending UI-thread work between checks so bindings and dialogs can progress
            // while the test waits.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        // An IOException while deleting is swallowed so cleanup never fails the test.
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
