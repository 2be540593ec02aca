/*
 * Copies items that a resource provider serves into a local folder. Execute walks the request's
 * roots; CopyFolder lists each folder through the provider into a Collector and recurses; CopyFile
 * streams each file into a private staged file and publishes it under its name when complete. Each
 * change is journaled as an intent before it acts and closed with an outcome, and each committed
 * change records an undo step. Roots are added to the totals up front, nested items as they are
 * met, and the counted flag keeps any item from being counted twice.
 */
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Jobs;

/// <summary>
/// Copies or extracts items that a provider serves (archive members, server files) into a folder on disk:
/// folders are listed through the provider, files are read through their content source. Each file is
/// written under a private name beside its destination and takes its name only when complete.
/// </summary>
internal sealed class StreamTransferExecutor(Job job, IFileSystemOperations fs, JobJournal journal, ProviderRegistry providers)
    : ExecutorBase(job, fs, journal), IHonorsTransferFilter
{
    /// <summary>Whether a provider serves the content of every source.</summary>
    internal static bool CanHandle(JobRequest request, ProviderRegistry providers) =>
        request.Sources.Count > 0
        && request.Sources.All(s => !s.Parent.IsFileSystem && providers.TryGet(s.Parent.Scheme, out _)
            && s.Kind is EntryKind.File or EntryKind.Directory);

    public override void Execute()
    {
        var request = Job.Request;
        // A missing destination throws before anything is counted or written.
        var destination = request.Destination?.Path ?? throw new InvalidOperationException("A copy needs a destination folder.");
        var sources = request.Sources;
        // Roots are counted here together with the byte sizes of root files. Nested items add
        // themselves during the walk, which is why roots pass counted: true.
        Job.AddTotals(sources.Count, sources.Where(s => s.Kind == EntryKind.File && s.Size > 0).Sum(s => s.Size));
        for (int index = 0; index < sources.Count; index++)
        {
            Job.Checkpoint();
            var source = sources[index];
            // The request's new name applies only when there is exactly one source; with several,
            // every root keeps its own name.
            var name = sources.Count == 1 && request.NewName is { } newName ? newName : source.Name;
            // A root whose name fails validation is failed before anything is read or written, and
            // the loop goes on with the next root.
            if (PathUtil.ValidateNewName(name) is { } problem)
            {
                Issue(IssueSeverity.Error, source.Name, problem, StepOutcome.CanceledBeforeChange);
                Job.ItemFailed();
                Job.RootFailed(index);
                continue;
            }
            var provider = providers.For(source.Parent);
            bool ok = source.Kind == EntryKind.Directory
                ? CopyFolder(provider, source, Path.Join(destination, name), 0, counted: true)
                : CopyFile(provider, source, Path.Join(destination, name), counted: true);
            if (ok) Job.RootCompleted(index); else Job.RootFailed(index);
        }
        // Totals become final only after the whole walk, because nested items add to them while
        // the copy runs.
        Job.TotalsFinal = true;
        Job.SetCurrent(null);
    }

    private bool CopyFolder(ResourceProvider provider, ItemRef folder, string target, int depth, bool counted)
    {
        Job.Checkpoint();
        // A nested folder is counted when it is reached, even if it is then skipped for depth or
        // for failing to open.
        if (!counted) Job.AddTotals(1);
        if (depth >= MaxRecursiveTreeDepth)
        {
            Issue(IssueSeverity.Error, folder.Name, "The folder lies too deep to copy; it was skipped.", StepOutcome.Skipped);
            Job.ItemSkipped();
            return false;
        }
        // The folder's location is derived from its parent and its entry data. Null means the
        // provider cannot open it as a folder.
        var location = provider.GetChildLocation(folder.Parent, new EntryData(folder.Name, EntryKind.Directory, folder.Size, folder.Modified));
        if (location is null)
        {
            Issue(IssueSeverity.Error, folder.Name, "The folder cannot be opened here; it was skipped.", StepOutcome.Skipped);
            Job.ItemSkipped();
            return false;
        }
        var sink = new Collector();
        // The asynchronous listing is waited on synchronously, and the whole listing is gathered
        // before any child is copied.
        try { provider.EnumerateAsync(location, sink, Job.Token).GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Issue(IssueSeverity.Error, folder.Name, "The folder could not be listed: " + ErrorText.Describe(ex), StepOutcome.Failed);
            Job.ItemFailed();
            return false;
        }
        // Problems the provider reports while listing become warnings and do not fail the folder.
        foreach (var issue in sink.Issues) Issue(IssueSeverity.Warning, folder.Name, issue, StepOutcome.Skipped);
        // An existing real folder is merged into. A file or link at that name blocks the whole
        // folder, since its children would land under it.
        var existing = Fs.TryGetInfo(target);
        if (existing is null)
        {
            int step = Journal.Intent("create-folder", provider.GetDisplayPath(location), target);
            if (!TryIo(target, "create the folder", () => Fs.CreateDirectory(target), step)) { Journal.Done(step, StepOutcome.Skipped); Job.ItemSkipped(); return false; }
            Journal.Done(step, StepOutcome.Committed);
            Job.RecordUndo(new UndoStep(UndoKind.RemoveEmptyDirectory, target, provider.GetDisplayPath(location), -1, 0));
        }
        else if (!existing.IsDirectory || existing.IsLink)
        {
            Issue(IssueSeverity.Error, target, "A file of the same name stands where the folder would go; the folder was skipped.", StepOutcome.Skipped);
            Job.ItemSkipped();
            return false;
        }
        bool ok = true;
        foreach (var entry in sink.Entries)
        {
            // Entries that are neither files nor folders are left out silently and do not mark the
            // folder as incomplete.
            if (entry.Kind is not (EntryKind.File or EntryKind.Directory)) continue;
            if (PathUtil.ValidateNewName(entry.Name) is { } problem)
            {
                Issue(IssueSeverity.Error, entry.Name, "Not copied: " + problem, StepOutcome.Skipped);
                // An invalid child name marks the folder as not fully copied, but the remaining
                // entries are still tried.
                ok = false;
                continue;
            }
            var child = provider.GetItemRef(location, entry);
            var childTarget = Path.Join(target, entry.Name);
            // The results are combined with &=, which does not short-circuit, so every child is
            // attempted even after an earlier one fails.
            ok &= entry.Kind == EntryKind.Directory
                ? CopyFolder(provider, child, childTarget, depth + 1, counted: false)
                : CopyFile(provider, child, childTarget, counted: false);
        }
        if (ok) Job.ItemDone(); else Job.ItemSkipped();
        return ok;
    }

    private bool CopyFile(ResourceProvider provider, ItemRef item, string target, bool counted)
    {
        Job.Checkpoint();
        // A negative size from the provider counts as zero bytes.
        if (!counted) Job.AddTotals(1, Math.Max(0, item.Size));
        // A file the filter hides counts as skipped but returns true, so it does not mark its
        // folder as failed.
        if (Job.Request.Options.Filter is { } filter && !filter.Shows(item.Name, false))
        {
            Job.ItemSkipped();
            return true;
        }
        // Links are never copied. The skip only warns and still returns true, leaving the folder
        // whole.
        if ((item.Flags & EntryFlags.Link) != 0)
        {
            Issue(IssueSeverity.Warning, item.Name, "Not copied: links are skipped.", StepOutcome.Skipped);
            Job.ItemSkipped();
            return true;
        }
        Job.SetCurrent(item.Name);
        var existing = Fs.TryGetInfo(target);
        QuestionReview? atQuestion = null;
        bool replace = false;
        if (existing is not null)
        {
            // The item as it would arrive stands beside the existing one, so an Ask policy puts the two to the user.
            var shown = provider.GetDisplayPath(item.Parent).TrimEnd('/') + "/" + item.Name;
            // The shown path joins the parent's display path, trimmed of a trailing slash, to the
            // name: "/docs/" and "a.txt" give "/docs/a.txt". A negative modified value becomes
            // tick zero rather than throwing.
            var incoming = new FileSystemItemInfo(shown, item.Name, false, false, Math.Max(0, item.Size),
                new DateTime(Math.Max(0, item.Modified), DateTimeKind.Utc), default, FileAttributes.Normal);
            var conflict = Conflict(incoming, existing, shown, target);
            // The state at the question is captured only under the Ask policy. For other policies
            // atQuestion stays null when the replacement is reviewed.
            if (Job.Request.Options.Conflicts == ConflictPolicy.Ask) atQuestion = ReviewAtQuestion(conflict, target);
            switch (Resolve(conflict))
            {
                case DecisionAction.KeepBoth:
                    // KeepBoth writes under the first free "name (n)" beside the target, leaving
                    // the existing item untouched.
                    target = TransferExecutor.FreeName(target);
                    break;
                case DecisionAction.Rename:
                    var aside = TransferExecutor.FreeName(target);
                    // Rename moves the existing item aside first, and records an undo step that
                    // renames it back.
                    if (!TryIo(target, "rename the existing item", () => Fs.Move(target, aside, false, true))) { Job.ItemSkipped(); return false; }
                    Job.RecordUndo(new UndoStep(UndoKind.RenameBack, aside, target, existing.Size, existing.ModifiedUtc.Ticks));
                    break;
                // Replace applies only over a file. Over a folder it falls to the default branch,
                // which keeps the folder and skips this item with a warning.
                case DecisionAction.Replace when !existing.IsDirectory:
                    replace = true;
                    break;
                case DecisionAction.Cancel:
                    throw CancelledByAnswer();
                case DecisionAction.Skip:
                    Job.ItemSkipped();
                    // A skipped file leaves its folder whole, as in a copy between local folders; a skipped root is not committed.
                    return !counted;
                default:
                    Issue(IssueSeverity.Warning, target, "An item of the same name is already there; it was kept and this one skipped.", StepOutcome.Skipped);
                    Job.ItemSkipped();
                    return true;
            }
        }
        // The private file sits in the target's own folder, named from the first 12 hex digits of
        // a new GUID, so publishing is a move within one folder.
        var staging = Path.Join(Path.GetDirectoryName(target), ".lantezo-" + Guid.NewGuid().ToString("N")[..12] + ".tmp");
        int step = Journal.Intent("extract", item.ToString(), target, staging);
        long written = 0;
        bool ok;
        try
        {
            ok = TryIo(item.Name, "copy", () =>
            {
                // The reading offset starts at zero each time this body runs.
                written = 0;
                using var content = provider.OpenContent(item) ?? throw new IOException("This item cannot be read here.");
                // CreateNew throws if the private name already exists rather than overwriting it.
                using var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16);
                var buffer = new byte[1 << 20];
                int read;
                // Content is read by offset: each call asks for bytes starting at written, the
                // count copied so far.
                while ((read = content.Read(written, buffer)) > 0)
                {
                    Job.Checkpoint();
                    output.Write(buffer, 0, read);
                    written += read;
                    Job.AddBytes(read);
                }
                // The data is flushed to disk before the length check and before the file can take
                // its name.
                output.Flush(flushToDisk: true);
                // A negative Length means the length is unknown, and then no completeness check is
                // made. With Length 100 and 80 bytes written, the copy fails as ended early.
                if (content.Length >= 0 && written != content.Length)
                    throw new IOException("The item ended early; it was not copied.");
            });
        }
        catch (OperationCanceledException)
        {
            // A cancelled copy leaves no private file behind and closes its step, so its job ends as cancelled.
            if (File.Exists(staging)) Fs.DeleteFile(staging);
            Journal.Done(step, StepOutcome.CanceledBeforeChange);
            throw;
        }
        // Replacement runs only while something still stands at the target. If the target vanished
        // in the meantime, the else branch publishes by a plain move.
        if (ok && replace && Fs.TryGetInfo(target) is not null)
        {
            // A replacement binds to the destination as it was found; one that changed since stays.
            var review = ReviewForReplacement(target, existing!, atQuestion);
            // Without a review the replacement is not attempted, and the warning uses the
            // changed-since-question text with the step canceled before change.
            var bound = review is null ? null : ReplaceReviewed(staging, target, review, step);
            if (bound is not { Published: true })
            {
                // A null binding is reported as canceled before change. Otherwise the outcome
                // comes from Unpublished for that binding.
                Issue(IssueSeverity.Warning, target, bound?.Reason ?? ChangedSinceQuestion, bound is null ? StepOutcome.CanceledBeforeChange : Unpublished(bound));
                ok = false;
            }
            // Any retained previous version the binding reports is surfaced whether or not
            // publishing succeeded.
            if (bound is not null) ReportRetained(bound, "The previous version was kept.", target);
        }
        else if (ok)
        {
            // A cancel that comes before the copy takes its name leaves no private file either.
            try { ok = TryIo(target, "publish the copy", () => Fs.Move(staging, target, false, true)); }
            catch (OperationCanceledException) { if (File.Exists(staging)) Fs.DeleteFile(staging); Journal.Done(step, StepOutcome.CanceledBeforeChange); throw; }
        }
        if (!ok)
        {
            // A failure to remove the private file is ignored here; the step is still closed as
            // skipped.
            try { if (File.Exists(staging)) Fs.DeleteFile(staging); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            Journal.Done(step, StepOutcome.Skipped);
            Job.ItemSkipped();
            return false;
        }
        // Only a known modification time is applied, and a failure to set it does not fail the
        // copy.
        if (item.Modified > 0) TryIo(target, "set the time", () => Fs.SetTimes(target, null, new DateTime(item.Modified, DateTimeKind.Utc)));
        Journal.Done(step, StepOutcome.Committed);
        if (!replace)
        {
            var info = Fs.TryGetInfo(target);
            // Undo is given the size and time of the file as written, falling back to the bytes
            // counted and tick zero when the file cannot be read back.
            Job.RecordUndo(new UndoStep(UndoKind.RemoveFile, target, item.ToString(), info?.Size ?? written, info?.ModifiedUtc.Ticks ?? 0));
        }
        else
        {
            // A replacing copy records no undo step, only a note that what it replaced cannot be
            // restored.
            Job.RecordUndoRemainder(target, "It replaced an item that no Undo can bring back.");
        }
        Job.ItemDone();
        return true;
    }

    /// <summary>
    /// Holds everything one listing delivered, entries and reported issues, in memory; a new one is
    /// made for each folder.
    /// </summary>
    private sealed class Collector : IEnumerationSink
    {
        internal List<EntryData> Entries { get; } = [];
        internal List<string> Issues { get; } = [];

        public void AddBatch(ReadOnlySpan<EntryData> entries)
        {
            foreach (var entry in entries) Entries.Add(entry);
        }

        public void ReportIssue(string message) => Issues.Add(message);
    }
}
