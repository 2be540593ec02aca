/*
 * Turns device job requests into executors and runs them. Create maps a job to MtpChangeExecutor
 * for one folder creation, deletion or rename, or to MtpUploadExecutor for copying local items
 * onto a device folder, and returns null for anything else. Both executors pass the device folder
 * identity captured at review to the provider. Each writes a journal intent before a change and
 * its outcome after, and reports items, issues and root results on the job. Cancellation is
 * journaled as canceled before change and rethrown; other I/O and access failures become error
 * issues.
 */
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Platform.Windows.Mtp;

/// <summary>
/// The jobs that change device folders, as the terminal's device reviews submit them: create one
/// folder, delete one file, rename one item, and copy local files and folders onto a device. Each
/// carries the device folder identity captured at review; copies from a device into local folders
/// run in the core's stream transfer.
/// </summary>
public static class MtpJobs
{
    /// <summary>Adds the device jobs to the job dispatch; registering again changes nothing.</summary>
    public static void Register() => JobExecutors.RegisterModule(Create);

    /// <summary>
    /// Returns null when no MtpProvider is registered under "mtp" or the request fits none of the
    /// shapes below.
    /// </summary>
    private static IJobExecutor? Create(Job job, IFileSystemOperations fs, ProviderRegistry providers, JobJournal journal)
    {
        var request = job.Request;
        if (providers.Get("mtp") is not MtpProvider provider) return null;
        var sources = request.Sources;
        // A device location has the "mtp" scheme, a session and a non-empty path.
        static bool OnDevice(Location location) => location.Scheme == "mtp" && location.Session is not null && location.Path.Length > 0;
        switch (request.Kind)
        {
            case JobKind.CreateDirectory when request.Destination is { } folder && OnDevice(folder) && request.NewName is not null:
            case JobKind.Delete when sources.Count == 1 && OnDevice(sources[0].Parent):
            case JobKind.RenameDeviceObject when sources.Count == 1 && OnDevice(sources[0].Parent) && request.NewName is not null:
                return new MtpChangeExecutor(job, provider, journal);
            // A copy needs MtpProvider.IsSupported, a device destination, at least one source, and
            // every source's parent in the local file system.
            case JobKind.CopyToDevice when MtpProvider.IsSupported && request.Destination is { } target && OnDevice(target) && sources.Count > 0
                                           && sources.All(s => s.Parent.IsFileSystem):
                return new MtpUploadExecutor(job, fs, provider, journal);
        }
        return null;
    }
}

/// <summary>One new folder, one deleted file or one renamed item in a reviewed device folder.</summary>
internal sealed class MtpChangeExecutor(Job job, MtpProvider provider, JobJournal journal) : IJobExecutor
{
    public void Execute()
    {
        var request = job.Request;
        var identity = request.ExpectedProviderDestinationIdentity
            ?? throw new ArgumentException("A device change needs the device folder identity captured at review.");
        // Chooses the journal operation, the shown path and the rename target. The default arm
        // covers RenameDeviceObject, the only other kind Create hands this executor.
        var (operation, where, target) = request.Kind switch
        {
            JobKind.CreateDirectory => ("device-create-folder", provider.GetDisplayPath(request.Destination!) + "\\" + request.NewName, null),
            JobKind.Delete => ("device-delete", Shown(request.Sources[0]), null),
            _ => ("device-rename", Shown(request.Sources[0]), request.NewName),
        };
        // The change counts as one item, and the totals are final before the journal intent is
        // written.
        job.AddTotals(1);
        job.TotalsFinal = true;
        job.SetCurrent(where);
        job.Checkpoint();
        var step = journal.Intent(operation, where, target);
        try
        {
            string done;
            switch (request.Kind)
            {
                case JobKind.CreateDirectory:
                    provider.CreateFolder(request.Destination!, request.NewName!, identity, job.Token);
                    done = "Created the device folder.";
                    break;
                case JobKind.Delete:
                    provider.DeleteFile(request.Sources[0], identity, job.Token);
                    done = "Deleted the device file permanently.";
                    break;
                default:
                    provider.Rename(request.Sources[0], request.NewName!, identity, job.Token);
                    done = "Renamed to " + request.NewName + ".";
                    break;
            }
            journal.Done(step, StepOutcome.Committed, done);
            job.AddIssue(new JobIssue(IssueSeverity.Info, where, done, StepOutcome.Committed));
            job.ItemDone();
            job.RootCompleted(0);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // A RefusedException or a cancellation is recorded as canceled before change; any
            // other caught failure is recorded as failed.
            var outcome = error is MtpProvider.RefusedException or OperationCanceledException
                ? StepOutcome.CanceledBeforeChange : StepOutcome.Failed;
            journal.Done(step, outcome, error.Message);
            // Cancellation is rethrown after journaling, without an issue or a failed item.
            if (error is OperationCanceledException) throw;
            job.AddIssue(new JobIssue(IssueSeverity.Error, where, error.Message, outcome) { Cause = ErrorText.Classify(error) });
            job.ItemFailed();
            job.RootFailed(0);
        }
        finally { job.SetCurrent(null); }
    }

    private string Shown(ItemRef item) => provider.GetDisplayPath(item.Parent) + "\\" + item.Name;
}

/// <summary>
/// Local files and folders copied onto a reviewed device folder. Each root goes only while it is as
/// reviewed (a folder with its whole reviewed tree, each file's bytes hashed against the review as
/// they are written); a name the device folder holds already is skipped, never overwritten.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class MtpUploadExecutor(Job job, IFileSystemOperations fs, MtpProvider provider, JobJournal journal) : IJobExecutor
{
    public void Execute()
    {
        var request = job.Request;
        var ct = job.Token;
        var identity = request.ExpectedProviderDestinationIdentity
            ?? throw new ArgumentException("A device copy needs the device folder identity captured at review.");
        var reviewed = request.ExpectedSources
            ?? throw new ArgumentException("A device copy needs its reviewed local sources.");
        var trees = request.ExpectedSourceTrees;
        // A folder with a reviewed tree counts each tree item and the sizes of its files; anything
        // else counts as one item with its reviewed size, never below zero. For example, a folder
        // whose tree lists one subfolder and two files of 10 and 20 bytes adds 3 items and 30
        // bytes.
        long items = 0, bytes = 0;
        foreach (var source in request.Sources)
        {
            if (source.IsContainer && trees?.GetValueOrDefault(source) is { } tree)
            {
                items += tree.Tree.Items.Count;
                bytes += tree.Tree.Items.Where(item => !item.Version.Info.IsDirectory).Sum(item => item.Version.Info.Size);
            }
            else
            {
                items++;
                bytes += Math.Max(0, reviewed.GetValueOrDefault(source)?.Info.Size ?? 0);
            }
        }
        job.AddTotals(items, bytes);
        job.TotalsFinal = true;
        var target = request.Destination!;
        // One upload session serves every source and is told whether any of them is a folder.
        var upload = provider.BeginUpload(target, request.Sources.Any(source => source.IsContainer), identity, ct);
        for (var index = 0; index < request.Sources.Count; index++)
        {
            job.Checkpoint();
            var source = request.Sources[index];
            var path = source.FileSystemPath!;
            job.SetCurrent(path);
            // An occupied name is skipped before the source is checked, so nothing on the device
            // is overwritten.
            if (upload.Occupied(source.Name))
            {
                Issue(IssueSeverity.Warning, path, source.Name + " is in the device folder already; it was skipped, not overwritten.", StepOutcome.Skipped);
                job.ItemSkipped();
                continue;
            }
            var review = reviewed.GetValueOrDefault(source);
            var tree = source.IsContainer ? trees?.GetValueOrDefault(source) : null;
            // Each root is checked against its review just before copying, and a folder must also
            // match its reviewed tree; a mismatch copies nothing of that root and moves on to the
            // next.
            if (review is null || !review.Matches(path, fs, job.Checkpoint)
                || source.IsContainer && (tree is null || !tree.Tree.Matches(fs, tree.Provider, job.Checkpoint)))
            {
                Issue(IssueSeverity.Error, path, "It changed after it was reviewed, so nothing of it was copied. Review it again.", StepOutcome.CanceledBeforeChange);
                job.ItemFailed();
                job.RootFailed(index);
                continue;
            }
            // A file root becomes one copy under its own name with no hash passed. A folder root
            // becomes its tree items, each named relative to the root's parent folder, so the
            // root's name leads the device path. For example, parent C:\A and item C:\A\B\c.txt
            // give B/c.txt.
            var copies = tree is null
                ? [(Path: path, Relative: source.Name, Folder: false, Size: review.Info.Size, Sha256: (string?)null)]
                : tree.Tree.Items.Select(item => (item.Path, Relative: Relative(source.Parent.Path, item.Path),
                    Folder: item.Version.Info.IsDirectory, item.Version.Info.Size, Sha256: item.Content?.Sha256)).ToArray();
            var failed = false;
            foreach (var copy in copies)
            {
                job.Checkpoint();
                job.SetCurrent(copy.Path);
                // The shown device path turns Relative's forward slashes into backslashes.
                var shown = provider.GetDisplayPath(target) + "\\" + copy.Relative.Replace('/', '\\');
                var step = journal.Intent(copy.Folder ? "device-create-folder" : "device-copy", copy.Path, shown);
                try
                {
                    if (copy.Folder) upload.CreateFolder(copy.Relative);
                    else
                    {
                        using var stream = new FileStream(copy.Path, new FileStreamOptions
                        {
                            Mode = FileMode.Open, Access = FileAccess.Read, Share = FileShare.Read, Options = FileOptions.SequentialScan,
                        });
                        // The reviewed size and hash go with the stream, and AddBytes reports
                        // progress as bytes are written.
                        upload.CreateFile(copy.Relative, stream, copy.Size, copy.Sha256, job.AddBytes, ct);
                    }
                    journal.Done(step, StepOutcome.Committed);
                    job.ItemDone();
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or OperationCanceledException)
                {
                    var outcome = error is MtpProvider.RefusedException or OperationCanceledException
                        ? StepOutcome.CanceledBeforeChange : StepOutcome.Failed;
                    journal.Done(step, outcome, error.Message);
                    if (error is OperationCanceledException) throw;
                    // What lies below a folder that was not created cannot be copied either, so the
                    // rest of this root stops here.
                    Issue(IssueSeverity.Error, copy.Path, error.Message, outcome);
                    job.ItemFailed();
                    failed = true;
                    break;
                }
            }
            // A root counts as failed if any of its copies failed, even when earlier items of it
            // were already created on the device.
            if (failed) job.RootFailed(index);
            else job.RootCompleted(index);
        }
        job.SetCurrent(null);
    }

    private void Issue(IssueSeverity severity, string path, string message, StepOutcome outcome) =>
        job.AddIssue(new JobIssue(severity, path, message, outcome));

    /// <summary>The device path of a reviewed local item below the copied root's folder, "/"-separated.</summary>
    private static string Relative(string folder, string path) =>
        Path.GetRelativePath(folder, path).Replace(Path.DirectorySeparatorChar, '/');
}
