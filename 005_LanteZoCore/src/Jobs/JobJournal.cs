/*
 * Keeps a job's append-only journal of newline-separated JSON records on disk, and mirrors the
 * archive part of it in memory. The step, permission and archive methods run under one lock. Each
 * builds a record and passes it to Append, which runs the optional review callback, writes the
 * line and usually flushes it; in-memory state is updated only after that write succeeds. Archive
 * facts are kept per transaction nonce, and each kind is checked against the latest recorded state
 * before it is written. Reopening a retained journal replays its records to rebuild that state,
 * while Parse and Recovery read journal files without opening them for writing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanteZo.Core.Archives;
using LanteZo.Core.Permissions;

namespace LanteZo.Core.Jobs;

/// <summary>
/// The append-only record of one job on disk: one JSON object a line, each with its type in "t".
/// An intent is written and flushed before its change, its outcome after; a journal with an open
/// intent, or one that asked for recovery, is what an interrupted session leaves behind.
/// </summary>
public sealed class JobJournal : IDisposable
{
    /// <summary>
    /// Guards every field below and the stream, so whole records are written one at a time even
    /// when several threads record steps.
    /// </summary>
    private readonly object _gate = new();
    private readonly FileStream _stream;
    /// <summary>
    /// Runs before every write and is null for a journal made by Create; for a reopened or
    /// permissions journal it is the caller's check, and if it throws the record is not written.
    /// </summary>
    private readonly Action? _review;
    /// <summary>
    /// Copies of every archive record written or replayed, in order; RetainedArchiveRecovery
    /// rebuilds its model from these rather than from the file.
    /// </summary>
    private readonly List<JsonObject> _archiveRecords = [];
    /// <summary>
    /// Latest state per transaction nonce, one dictionary per archive record kind; each entry is
    /// replaced on every accepted record, so a lookup always sees the last one.
    /// </summary>
    private readonly Dictionary<Guid, ArchiveTransactionFacts> _transactions = [];
    private readonly Dictionary<Guid, ArchiveContentUpdateFacts> _contentUpdates = [];
    private readonly Dictionary<Guid, ArchiveContentCleanupFacts> _contentCleanups = [];
    private readonly Dictionary<Guid, ArchiveCreationCleanupFacts> _creationCleanups = [];
    private readonly Dictionary<Guid, ArchiveExchangeUpdateFacts> _exchangeUpdates = [];
    private readonly Dictionary<Guid, ArchiveContentRecoveryFacts> _contentRecoveries = [];
    private readonly Dictionary<Guid, ArchiveContentRestorationFacts> _contentRestorations = [];
    private readonly Dictionary<Guid, ArchiveDiscardFacts> _discards = [];
    /// <summary>
    /// Step numbers whose intent was written but whose outcome was not; while any remain,
    /// NeedsRecovery is true.
    /// </summary>
    private readonly HashSet<int> _open = [];
    /// <summary>
    /// Last step number handed out; plain intents and permission intents share it, so steps are
    /// numbered 1, 2, 3 across both kinds.
    /// </summary>
    private int _step;
    private string? _permissionId;
    /// <summary>
    /// Disposed together with the journal; only a permissions journal sets it.
    /// </summary>
    private IDisposable? _owner;
    /// <summary>
    /// Set by RequireRecovery, by a replayed recovery record and always by ReopenArchiveRecovery;
    /// nothing clears it.
    /// </summary>
    private bool _needsRecovery;
    private bool _disposed;

    private JobJournal(string path, FileStream stream, Action? review)
    {
        Path = path;
        _stream = stream;
        _review = review;
    }

    /// <summary>The journal's file.</summary>
    public string Path { get; }

    /// <summary>Whether a change may have happened that the journal could not see finish.</summary>
    public bool NeedsRecovery { get { lock (_gate) return _needsRecovery || _open.Count > 0; } }

    /// <summary>Whether the preparation of an archive change stays for review.</summary>
    public bool NeedsPreparationReview { get; private set; }

    /// <summary>The storage journal of a storage job; null for every other kind.</summary>
    internal StorageTransformJournalWriter? Storage { get; set; }

    /// <summary>The name a new job journal takes: "job-", the UTC stamp, "-", 8 hex digits.</summary>
    internal static string NameFor(Job job) =>
        "job-" + job.CreatedUtc.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture)
        + "-" + job.Id.ToString("N")[..8] + ".fcj";

    /// <summary>Creates the journal of a job in <paramref name="directory"/> and writes its begin record.</summary>
    internal static JobJournal Create(string directory, Job job)
    {
        // CreateNew makes the call fail when a journal of that name already exists, so an existing
        // journal is never overwritten; FileShare.Read lets readers follow the file while it is
        // written.
        Directory.CreateDirectory(directory);
        var path = System.IO.Path.Combine(directory, NameFor(job));
        var stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.WriteThrough);
        var journal = new JobJournal(path, stream, null);
        // Only the first 64 sources are listed while count keeps the full number: a job of 100
        // sources records count 100 and 64 paths.
        var begin = new JsonObject
        {
            ["t"] = "begin",
            ["id"] = job.Id.ToString("N"),
            ["kind"] = job.Kind.ToString(),
            ["title"] = job.Title,
            ["time"] = job.CreatedUtc.ToString("O"),
            ["dest"] = job.Request.Destination?.Serialize(),
            ["count"] = job.Request.Sources.Count,
            ["sources"] = new JsonArray(job.Request.Sources.Take(64)
                .Select(s => (JsonNode?)JsonValue.Create(s.FileSystemPath ?? s.ToString())).ToArray()),
        };
        if (job.Request.NewName is { } name) begin["name"] = name;
        if (job.Request.ContinuationOf?.JournalId is { } parent) begin["parent"] = parent;
        // A copy or move records how to continue it, so an interrupted one can be offered again as it was asked.
        if (RecoverableTransferIntent.Capture(job.Request, out var problem) is { } transfer) begin["transfer"] = transfer;
        else if (problem is not null) begin["transferProblem"] = problem;
        // The begin record is flushed before the journal is returned, so every later record
        // follows it on disk.
        journal.Append(begin, flush: true);
        return journal;
    }

    /// <summary>The SHA-256 of a retained archive recovery journal as it stands; one that is empty, over
    /// <paramref name="maximum"/> bytes or changes while it is read is refused.</summary>
    internal static string HashArchiveRecovery(Stream stream, long maximum, CancellationToken ct)
    {
        // The length taken here is what every later check compares with; the bound itself comes
        // from the caller.
        var length = stream.Length;
        // An empty journal and one over 128 MiB (134217728 bytes) are both rejected before
        // hashing.
        if (length <= 0 || length > maximum)
        {
            throw new IOException("The archive journal exceeds its review bound.");
        }
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[65536];
        long read = 0;
        int count;
        // Hashing starts at the beginning whatever position the caller left the stream at.
        stream.Position = 0;
        // Reads 64 KiB at a time; cancellation is checked once per chunk, after each read.
        while ((count = stream.Read(buffer)) != 0)
        {
            ct.ThrowIfCancellationRequested();
            // Reading more bytes than the starting length means the file grew, and checked
            // arithmetic turns an overflow into an exception.
            read = checked(read + count);
            // Example: a 100000-byte file that grows during hashing pushes the running total above
            // 100000 on some chunk and fails there, before the extra bytes are hashed.
            if (read > length) { throw new IOException("The retained archive journal changed during review."); }
            hash.AppendData(buffer, 0, count);
        }
        // A short read or a changed length means the file was modified while being hashed.
        if (read != length || stream.Length != length)
        {
            throw new IOException("The retained archive journal changed during review.");
        }
        // The result is 64 uppercase hex digits, the same spelling as an expected SHA-256 passed
        // to Open.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>Reopens a retained archive recovery journal whose contents must hash to
    /// <paramref name="expectedSha256"/>; <paramref name="review"/> rechecks its name before each write.</summary>
    internal static JobJournal ReopenArchiveRecovery(string path, FileStream stream, string expectedSha256, Action review, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(review);
        // The whole file is read from its start into one buffer and hashed; those same bytes are
        // then parsed, so what is replayed is exactly what matched the expected hash.
        stream.Position = 0;
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        ct.ThrowIfCancellationRequested();
        // The comparison ignores case, so either hex spelling of the expected hash is accepted.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The archive recovery journal changed since it was reviewed.");
        var journal = new JobJournal(path, stream, review);
        // A torn last line stops parsing without error, but an archive record that is valid JSON
        // yet not valid facts throws from Replay and aborts the reopen.
        foreach (var record in Parse(bytes, null))
        {
            journal.Replay(record.Node);
            // Only plain intent records raise the counter, so new intents are numbered after the
            // highest one replayed; _open is not rebuilt from the file.
            if (record.Type == "intent") journal._step = Math.Max(journal._step, record.Step);
        }
        // A reopened journal always reports NeedsRecovery, whatever its records say.
        journal._needsRecovery = true;
        // Later appends go after the existing content rather than over it.
        stream.Position = stream.Length;
        return journal;
    }

    /// <summary>Every record of a journal file; a damaged line ends the reading.</summary>
    public static IReadOnlyList<JournalRecord> ReadAll(string path)
    {
        // Sharing ReadWrite and Delete lets a journal still held open by its writer be read; the
        // bytes read are those present at Length when the file was opened.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return Parse(bytes, null);
    }

    /// <summary>The permission records of a journal stream; <paramref name="damaged"/> is told of a damaged line.</summary>
    internal static IEnumerable<JournalRecord> ReadPermissionRecords(Stream stream, Action damaged)
    {
        // Copies from the stream's current position to its end, so the caller decides where
        // reading starts.
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return Parse(copy.ToArray(), damaged);
    }

    /// <summary>
    /// Returns the records before the first damaged line; when damaged is null, damage is silent
    /// and only the shorter list shows it.
    /// </summary>
    private static List<JournalRecord> Parse(byte[] bytes, Action? damaged)
    {
        var records = new List<JournalRecord>();
        // The bytes are decoded as UTF-8 and split on newlines; blank lines, including the empty
        // piece after the final newline, are skipped.
        foreach (var line in Encoding.UTF8.GetString(bytes).Split('\n'))
        {
            if (line.Length == 0) continue;
            try
            {
                // A line that is valid JSON but not an object, such as a bare number, also counts
                // as damage; damaged is called at most once, since reading stops there.
                if (JsonNode.Parse(line) is JsonObject node) records.Add(new JournalRecord(node));
                else { damaged?.Invoke(); break; }
            }
            catch (JsonException)
            {
                // A torn last line is what a crash mid-write leaves; nothing after it is trusted.
                damaged?.Invoke();
                break;
            }
        }
        return records;
    }

    // ---- steps ----

    /// <summary>Writes and flushes the intent of one change before it happens; returns its step number.</summary>
    public int Intent(string operation, string source, string? destination, string? temporary = null)
    {
        lock (_gate)
        {
            // The step number is taken before the write; if Append throws, the number is used up
            // and the step never becomes open.
            var step = ++_step;
            var node = new JsonObject { ["t"] = "intent", ["n"] = step, ["op"] = operation, ["src"] = source };
            if (destination is not null) node["dst"] = destination;
            if (temporary is not null) node["tmp"] = temporary;
            // Flushed before the step is registered or returned, so the change the caller makes
            // next is always preceded on disk by its intent.
            Append(node, flush: true);
            _open.Add(step);
            return step;
        }
    }

    /// <summary>Records what became of a step.</summary>
    public void Done(int step, StepOutcome outcome, string? message = null)
    {
        lock (_gate)
        {
            var node = new JsonObject { ["t"] = "done", ["n"] = step, ["outcome"] = outcome.ToString() };
            if (message is not null) node["msg"] = message;
            // The outcome is not forced to disk; if a crash loses it, the intent reads back as
            // open, which errs toward recovery.
            Append(node, flush: false);
            // Removing a step that was never opened or was already closed does nothing.
            _open.Remove(step);
        }
    }

    /// <summary>Records where the old version of a replaced item is kept while step <paramref name="step"/> runs.</summary>
    public void ReplacementRecovery(int step, string retained)
    {
        // Flushed at once, so the retained old version can be found if the step is interrupted.
        lock (_gate) Append(new JsonObject { ["t"] = "replacement", ["n"] = step, ["path"] = retained }, flush: true);
    }

    internal void CopyDestinationDirectoryCreated(string path, string identity)
    {
        lock (_gate) Append(new JsonObject { ["t"] = "copy-directory", ["path"] = path, ["identity"] = identity }, flush: true);
    }

    /// <summary>
    /// Each copy record is flushed immediately, so a created artifact is in the journal on disk
    /// before the copy goes on.
    /// </summary>
    internal void CopyArtifactCreated(string source, string destination, string artifact, string identity, string? birth, long? sourceLength)
    {
        lock (_gate)
        {
            var node = new JsonObject
            {
                ["t"] = "copy-artifact", ["src"] = source, ["dst"] = destination, ["path"] = artifact, ["identity"] = identity,
            };
            // birth and length are written only when known, so readers must treat them as
            // optional.
            if (birth is not null) node["birth"] = birth;
            if (sourceLength is { } length) node["length"] = length;
            Append(node, flush: true);
        }
    }

    /// <summary>
    /// Records an artifact by source, destination and identity alone, with no path of its own.
    /// </summary>
    internal void CopyAnonymousArtifactCreated(string source, string destination, string identity)
    {
        lock (_gate)
            Append(new JsonObject { ["t"] = "copy-anonymous", ["src"] = source, ["dst"] = destination, ["identity"] = identity }, flush: true);
    }

    /// <summary>Marks the journal as needing recovery: a change may stand half made.</summary>
    public void RequireRecovery()
    {
        lock (_gate)
        {
            // The recovery record is written only on the first call, so repeated calls add nothing
            // to the file.
            if (_needsRecovery) return;
            _needsRecovery = true;
            Append(new JsonObject { ["t"] = "recovery" }, flush: true);
        }
    }

    /// <summary>Marks the prepared archive change for review; nothing was published.</summary>
    public void RequirePreparationReview()
    {
        lock (_gate)
        {
            // Same once-only rule as RequireRecovery: the preparation-review record appears at
            // most once per session.
            if (NeedsPreparationReview) return;
            NeedsPreparationReview = true;
            Append(new JsonObject { ["t"] = "preparation-review" }, flush: true);
        }
    }

    /// <summary>Writes the end record of the job.</summary>
    public void Finish(JobState state, string? summary)
    {
        lock (_gate)
        {
            // The end time is taken when the record is written, not from the job.
            var node = new JsonObject { ["t"] = "end", ["time"] = DateTime.UtcNow.ToString("O"), ["state"] = state.ToString() };
            if (summary is not null) node["summary"] = summary;
            // NeedsRecovery covers open steps too: a job whose step 3 got an intent but no outcome
            // ends with recovery true.
            if (NeedsRecovery) node["recovery"] = true;
            Append(node, flush: true);
        }
    }

    /// <summary>Forces what was written onto the disk.</summary>
    public void Flush()
    {
        lock (_gate)
        {
            // Unlike Dispose, flushing a disposed journal throws.
            ObjectDisposedException.ThrowIf(_disposed, this);
            _stream.Flush(flushToDisk: true);
        }
    }

    // ---- permissions ----

    /// <summary>Creates the journal of a permissions job in the file the platform opened for it, and
    /// writes the begin record that permission recovery reads.</summary>
    internal static JobJournal CreatePermissions(PermissionJournalFile file, Job job, ReviewedPermissionOperation operation)
    {
        // The stream, its verify check and its owner come from the opened file and are released
        // with this journal; the job id is kept to stamp every permission record.
        var journal = new JobJournal(file.Path, file.Stream, file.Verify) { _permissionId = job.Id.ToString("N"), _owner = file.Owner };
        // Unknown scopes are written as Objects; with a server path no source paths are listed and
        // serverPath is set instead, otherwise at most 64 display paths are.
        var begin = new JsonObject
        {
            ["t"] = "begin", ["kind"] = "Permissions", ["id"] = journal._permissionId, ["version"] = 1,
            ["sourceCount"] = operation.Targets.Length,
            ["scope"] = operation.Scope switch
            {
                PermissionScope.DefaultsForNewChildren => "DefaultsForNewChildren",
                PermissionScope.NativePropagation => "NativePropagation",
                PermissionScope.ReviewedTree => "ReviewedTree",
                PermissionScope.ResetTree => "ResetTree",
                _ => "Objects",
            },
            ["sources"] = new JsonArray(operation.UsesServerPath ? [] : operation.Targets.Take(64)
                .Select(t => (JsonNode?)JsonValue.Create(t.Subject.DisplayPath)).ToArray()),
        };
        if (operation.UsesServerPath) begin["serverPath"] = true;
        if (operation.Tree is { } tree)
        {
            var summary = tree.Summary;
            begin["tree"] = new JsonObject
            {
                ["roots"] = summary.Roots, ["inaccessible"] = summary.InaccessibleBranches,
                ["excluded"] = summary.ExcludedEntries, ["aliases"] = summary.Aliases, ["protected"] = summary.ProtectedEntries,
            };
        }
        if (operation.TreeSource is { } source)
        {
            begin["template"] = source.Subject.DisplayPath;
            begin["templateRevision"] = source.Revision.Digest;
        }
        journal.Append(begin, flush: true);
        return journal;
    }

    internal int PermissionIntent(int target, ReviewedPermissionTarget reviewed, ReviewedPermissionComponent component)
    {
        lock (_gate)
        {
            // Shares the step counter and _open set with Intent, so a permission step left without
            // an outcome also makes NeedsRecovery true.
            var step = ++_step;
            // identity is written as null when the target has no binding; the record is flushed
            // before the step is marked open.
            Append(new JsonObject
            {
                ["t"] = "permission-intent", ["id"] = _permissionId, ["v"] = 1, ["n"] = step, ["target"] = target,
                ["section"] = (int)component.Change.Section,
                ["before"] = component.Before.Digest, ["expected"] = component.Expected.Digest,
                ["identity"] = reviewed.Binding is { } binding ? PermissionJournalNames.IdentityDigest(binding.Identity) : null,
            }, flush: true);
            _open.Add(step);
            return step;
        }
    }

    internal void PermissionOutcome(int step, PermissionComponentResult result)
    {
        lock (_gate)
        {
            var node = new JsonObject
            {
                ["t"] = "permission-outcome", ["id"] = _permissionId, ["v"] = 1, ["n"] = step, ["verdict"] = result.Verdict.ToString(),
            };
            if (result.ObservedDigest is not null) node["observed"] = result.ObservedDigest;
            if (result.NativeError is { } error) node["error"] = error;
            // Unlike Done, a permission outcome is flushed, so a recorded verdict survives a
            // crash.
            Append(node, flush: true);
            _open.Remove(step);
        }
    }

    internal void PermissionObject(int target, PermissionVerdict verdict, PermissionRevision expected, PermissionRevision? observed)
    {
        lock (_gate)
        {
            // Records a verdict for a whole target without touching step state; observed appears
            // only when a revision was seen.
            var node = new JsonObject
            {
                ["t"] = "permission-object", ["id"] = _permissionId, ["v"] = 1, ["target"] = target,
                ["verdict"] = verdict.ToString(), ["expected"] = expected.Digest,
            };
            if (observed is { } seen) node["observed"] = seen.Digest;
            Append(node, flush: true);
        }
    }

    // ---- archive transactions ----

    /// <summary>Records the next state of an archive transaction; it must follow the one recorded.</summary>
    public void ArchiveTransaction(ArchiveTransactionFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        lock (_gate)
        {
            // The first state of a nonce is written unchecked; each later one goes to
            // ValidateAfter with the last state, and the write happens only if that returns.
            if (_transactions.TryGetValue(facts.Nonce, out var previous)) facts.ValidateAfter(previous);
            AppendArchive(facts.ToJson());
            // The dictionary is updated only after the record is on disk, so a failed write leaves
            // the current state as it was.
            _transactions[facts.Nonce] = facts;
        }
    }

    public ArchiveTransactionFacts CurrentArchiveTransaction(Guid nonce)
    {
        // Throws rather than returning null, so every later kind of archive record needs its
        // transaction recorded first.
        lock (_gate)
            return _transactions.TryGetValue(nonce, out var facts)
                ? facts
                : throw new InvalidOperationException("The journal records no such archive transaction.");
    }

    /// <summary>Throws unless <paramref name="facts"/> is the state the journal recorded last.</summary>
    public void RequireCurrentArchiveTransaction(ArchiveTransactionFacts facts)
    {
        // Uses ReferenceEquals, not equality: only the exact instance last recorded passes, and a
        // caller holding an older or rebuilt copy is told the state moved on.
        if (!ReferenceEquals(CurrentArchiveTransaction(facts.Nonce), facts))
            throw new InvalidOperationException("The archive transaction moved on since this state.");
    }

    /// <summary>
    /// The transaction whose stage may be discarded: the last one recorded that published nothing and
    /// that no content update, exchange or creation cleanup has taken over (as recovery reads it).
    /// </summary>
    public ArchiveTransactionFacts? DiscardableArchiveTransaction()
    {
        // Takes the last match in the dictionary's enumeration, passing over resolved or published
        // transactions and any that a content update, exchange or creation cleanup names; null
        // when none qualifies.
        lock (_gate)
            return _transactions.Values.LastOrDefault(f => !f.IsResolved && f.Published is null &&
                !_contentUpdates.ContainsKey(f.Nonce) && !_exchangeUpdates.ContainsKey(f.Nonce) &&
                !_creationCleanups.ContainsKey(f.Nonce));
    }

    /// <summary>Records that a new archive's publication stays for review, and returns the state recorded.</summary>
    internal ArchiveTransactionFacts RecordArchiveCreationReview(Guid nonce, bool recoveryNeeded)
    {
        // Each call below takes the lock on its own, so the flag record and the transaction record
        // are two separate writes, the flag first.
        if (recoveryNeeded) RequireRecovery(); else RequirePreparationReview();
        var current = CurrentArchiveTransaction(nonce);
        // The stage and sidecars stay unresolved; once the name may have been claimed the archive
        // does too, so only an unclaimed name leaves them discardable.
        var unresolved = current.Sidecars.Select(s => s.Path).Prepend(current.StagePath);
        // With two sidecars and recovery needed, unresolved holds the stage, both sidecars and the
        // archive: four paths, in that order.
        if (recoveryNeeded) unresolved = unresolved.Append(current.ArchivePath);
        var next = current.AdvanceCreationPublication(ArchiveTransactionPhase.NeedsReview, unresolved: unresolved.ToArray());
        // Written through ArchiveTransaction, so it is validated against the state just read.
        ArchiveTransaction(next);
        return next;
    }

    public void ArchiveContentUpdate(ArchiveContentUpdateFacts facts)
    {
        lock (_gate)
        {
            // CurrentArchiveTransaction throws when the nonce has no transaction, so a content
            // update can never be the first record of a nonce; the previous update is null for the
            // first one.
            facts.ValidateAfter(CurrentArchiveTransaction(facts.Nonce), _contentUpdates.GetValueOrDefault(facts.Nonce));
            AppendArchive(facts.ToJson());
            _contentUpdates[facts.Nonce] = facts;
        }
    }

    public ArchiveContentUpdateFacts CurrentArchiveContentUpdate(Guid nonce)
    {
        lock (_gate)
            return _contentUpdates.TryGetValue(nonce, out var facts)
                ? facts
                : throw new InvalidOperationException("The journal records no such archive content update.");
    }

    public void RequireCurrentArchiveContentUpdate(ArchiveContentUpdateFacts facts)
    {
        if (!ReferenceEquals(CurrentArchiveContentUpdate(facts.Nonce), facts))
            throw new InvalidOperationException("The archive content update moved on since this state.");
    }

    public void ArchiveContentCleanup(ArchiveContentCleanupFacts facts)
    {
        lock (_gate)
        {
            // Needs both a transaction and a content update already recorded for the nonce.
            facts.ValidateAfter(CurrentArchiveTransaction(facts.Nonce), CurrentArchiveContentUpdate(facts.Nonce),
                _contentCleanups.GetValueOrDefault(facts.Nonce));
            AppendArchive(facts.ToJson());
            _contentCleanups[facts.Nonce] = facts;
        }
    }

    public void RequireCurrentArchiveContentCleanup(ArchiveContentCleanupFacts facts)
    {
        // An unrecorded cleanup fails the same way as one that was replaced.
        lock (_gate)
            if (!_contentCleanups.TryGetValue(facts.Nonce, out var current) || !ReferenceEquals(current, facts))
                throw new InvalidOperationException("The archive content cleanup moved on since this state.");
    }

    public void ArchiveCreationCleanup(ArchiveCreationCleanupFacts facts)
    {
        lock (_gate)
        {
            // Needs a recorded transaction; the previous creation cleanup is null for the first.
            facts.ValidateAfter(CurrentArchiveTransaction(facts.Nonce), _creationCleanups.GetValueOrDefault(facts.Nonce));
            AppendArchive(facts.ToJson());
            _creationCleanups[facts.Nonce] = facts;
        }
    }

    public ArchiveCreationCleanupFacts CurrentArchiveCreationCleanup(Guid nonce)
    {
        lock (_gate)
            return _creationCleanups.TryGetValue(nonce, out var facts)
                ? facts
                : throw new InvalidOperationException("The journal records no such archive creation cleanup.");
    }

    public void RequireCurrentArchiveCreationCleanup(ArchiveCreationCleanupFacts facts)
    {
        if (!ReferenceEquals(CurrentArchiveCreationCleanup(facts.Nonce), facts))
            throw new InvalidOperationException("The archive creation cleanup moved on since this state.");
    }

    public void ArchiveExchangeUpdate(ArchiveExchangeUpdateFacts facts)
    {
        lock (_gate)
        {
            // Needs a recorded transaction; the previous exchange update is null for the first.
            facts.ValidateAfter(CurrentArchiveTransaction(facts.Nonce), _exchangeUpdates.GetValueOrDefault(facts.Nonce));
            AppendArchive(facts.ToJson());
            _exchangeUpdates[facts.Nonce] = facts;
        }
    }

    public ArchiveExchangeUpdateFacts CurrentArchiveExchangeUpdate(Guid nonce)
    {
        lock (_gate)
            return _exchangeUpdates.TryGetValue(nonce, out var facts)
                ? facts
                : throw new InvalidOperationException("The journal records no such archive exchange update.");
    }

    public void RequireCurrentArchiveExchangeUpdate(ArchiveExchangeUpdateFacts facts)
    {
        if (!ReferenceEquals(CurrentArchiveExchangeUpdate(facts.Nonce), facts))
            throw new InvalidOperationException("The archive exchange update moved on since this state.");
    }

    public void ArchiveContentRestoration(ArchiveContentRestorationFacts facts)
    {
        lock (_gate)
        {
            // A restoration is refused before ValidateAfter runs unless a content cleanup is
            // recorded; the transaction and content update must exist too.
            facts.ValidateAfter(CurrentArchiveTransaction(facts.Nonce), CurrentArchiveContentUpdate(facts.Nonce),
                _contentCleanups.TryGetValue(facts.Nonce, out var cleanup)
                    ? cleanup
                    : throw new InvalidOperationException("The journal records no content cleanup for this restoration."),
                _contentRestorations.GetValueOrDefault(facts.Nonce));
            AppendArchive(facts.ToJson());
            _contentRestorations[facts.Nonce] = facts;
        }
    }

    public void ArchiveContentRecovery(ArchiveContentRecoveryFacts facts)
    {
        lock (_gate)
        {
            // A recovery needs a transaction and a content update; cleanup, earlier recovery and
            // restoration are passed as null when absent.
            facts.ValidateAfter(CurrentArchiveTransaction(facts.Nonce), CurrentArchiveContentUpdate(facts.Nonce),
                _contentCleanups.GetValueOrDefault(facts.Nonce), _contentRecoveries.GetValueOrDefault(facts.Nonce),
                _contentRestorations.GetValueOrDefault(facts.Nonce));
            AppendArchive(facts.ToJson());
            _contentRecoveries[facts.Nonce] = facts;
        }
    }

    public void RequireCurrentArchiveContentRecovery(ArchiveContentRecoveryFacts facts)
    {
        lock (_gate)
            if (!_contentRecoveries.TryGetValue(facts.Nonce, out var current) || !ReferenceEquals(current, facts))
                throw new InvalidOperationException("The archive content recovery moved on since this state.");
    }

    public void ArchiveDiscard(ArchiveDiscardFacts facts)
    {
        lock (_gate)
        {
            // Needs a recorded transaction; the previous discard is null for the first.
            facts.ValidateAfter(CurrentArchiveTransaction(facts.Nonce), _discards.GetValueOrDefault(facts.Nonce));
            AppendArchive(facts.ToJson());
            _discards[facts.Nonce] = facts;
        }
    }

    /// <summary>The discard recorded for the transaction, or null when none was.</summary>
    public ArchiveDiscardFacts? CurrentArchiveDiscard(Guid nonce)
    {
        // Returns null rather than throwing, so RequireCurrentArchiveDiscard rejects any facts
        // when no discard was recorded.
        lock (_gate) return _discards.GetValueOrDefault(nonce);
    }

    public void RequireCurrentArchiveDiscard(ArchiveDiscardFacts facts)
    {
        if (!ReferenceEquals(CurrentArchiveDiscard(facts.Nonce), facts))
            throw new InvalidOperationException("The archive discard moved on since this state.");
    }

    /// <summary>Everything this journal recorded about archive transactions, as recovery reads it.</summary>
    public ArchiveTransactionRecovery RetainedArchiveRecovery()
    {
        // Builds fresh facts objects from the kept copies, so they will never pass the
        // RequireCurrent checks of this journal.
        lock (_gate) return Recovery(_archiveRecords.Select(n => new JournalRecord(n)));
    }

    /// <summary>Builds the archive recovery model from journal records; a record that does not parse is a problem.</summary>
    internal static ArchiveTransactionRecovery Recovery(IEnumerable<JournalRecord> records)
    {
        var transactions = new Dictionary<Guid, ArchiveTransactionFacts>();
        var content = new Dictionary<Guid, ArchiveContentUpdateFacts>();
        var cleanups = new Dictionary<Guid, ArchiveContentCleanupFacts>();
        var recoveries = new Dictionary<Guid, ArchiveContentRecoveryFacts>();
        var restorations = new Dictionary<Guid, ArchiveContentRestorationFacts>();
        var creations = new Dictionary<Guid, ArchiveCreationCleanupFacts>();
        var exchanges = new Dictionary<Guid, ArchiveExchangeUpdateFacts>();
        var discards = new Dictionary<Guid, ArchiveDiscardFacts>();
        bool any = false;
        string? problem = null;
        foreach (var record in records)
        {
            try
            {
                switch (record.Type)
                {
                    // Later records of a nonce replace earlier ones, so each dictionary ends with
                    // the last state per nonce.
                    case "archive-transaction": var t = ArchiveTransactionFacts.Parse(record.Node); transactions[t.Nonce] = t; break;
                    case ArchiveContentUpdateFacts.RecordType: var c = ArchiveContentUpdateFacts.Parse(record.Node); content[c.Nonce] = c; break;
                    case ArchiveContentCleanupFacts.RecordType: var cc = ArchiveContentCleanupFacts.Parse(record.Node); cleanups[cc.Nonce] = cc; break;
                    case ArchiveContentRecoveryFacts.RecordType: var cr = ArchiveContentRecoveryFacts.Parse(record.Node); recoveries[cr.Nonce] = cr; break;
                    case ArchiveContentRestorationFacts.RecordType: var rs = ArchiveContentRestorationFacts.Parse(record.Node); restorations[rs.Nonce] = rs; break;
                    case ArchiveCreationCleanupFacts.RecordType: var cl = ArchiveCreationCleanupFacts.Parse(record.Node); creations[cl.Nonce] = cl; break;
                    case ArchiveExchangeUpdateFacts.RecordType: var x = ArchiveExchangeUpdateFacts.Parse(record.Node); exchanges[x.Nonce] = x; break;
                    case ArchiveDiscardFacts.RecordType: var d = ArchiveDiscardFacts.Parse(record.Node); discards[d.Nonce] = d; break;
                    // Other record types are skipped without setting any, so a journal holding
                    // only step records yields any false.
                    default: continue;
                }
                any = true;
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or FormatException or JsonException or ArgumentException)
            {
                // Only the first failure is reported; the bad record is dropped and reading goes
                // on with the next.
                problem ??= "An archive transaction record could not be read: " + ex.Message;
            }
        }
        // any is true when at least one archive record parsed, even if another one failed.
        return new ArchiveTransactionRecovery(transactions.Values.ToArray(), any, problem)
        {
            ContentUpdates = content.Values.ToArray(),
            ContentCleanups = cleanups.Values.ToArray(),
            ContentRecoveries = recoveries.Values.ToArray(),
            ContentRestorations = restorations.Values.ToArray(),
            CreationCleanups = creations.Values.ToArray(),
            ExchangeUpdates = exchanges.Values.ToArray(),
            Discards = discards.Values.ToArray(),
        };
    }

    private void Replay(JsonObject node)
    {
        // A missing or non-string t falls to default and is ignored.
        var type = node["t"] is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;
        switch (type)
        {
            case "archive-transaction": var t = ArchiveTransactionFacts.Parse(node); _transactions[t.Nonce] = t; break;
            case ArchiveContentUpdateFacts.RecordType: var c = ArchiveContentUpdateFacts.Parse(node); _contentUpdates[c.Nonce] = c; break;
            case ArchiveContentCleanupFacts.RecordType: var cc = ArchiveContentCleanupFacts.Parse(node); _contentCleanups[cc.Nonce] = cc; break;
            case ArchiveCreationCleanupFacts.RecordType: var cl = ArchiveCreationCleanupFacts.Parse(node); _creationCleanups[cl.Nonce] = cl; break;
            case ArchiveExchangeUpdateFacts.RecordType: var x = ArchiveExchangeUpdateFacts.Parse(node); _exchangeUpdates[x.Nonce] = x; break;
            case ArchiveContentRecoveryFacts.RecordType: var cr = ArchiveContentRecoveryFacts.Parse(node); _contentRecoveries[cr.Nonce] = cr; break;
            case ArchiveContentRestorationFacts.RecordType: var rs = ArchiveContentRestorationFacts.Parse(node); _contentRestorations[rs.Nonce] = rs; break;
            case ArchiveDiscardFacts.RecordType: var d = ArchiveDiscardFacts.Parse(node); _discards[d.Nonce] = d; break;
            // Flag records set state but are not kept with the archive records.
            case "recovery": _needsRecovery = true; return;
            case "preparation-review": NeedsPreparationReview = true; return;
            default: return;
        }
        // Only archive fact records reach this line, so _archiveRecords holds the same kinds that
        // Recovery reads.
        _archiveRecords.Add(node);
    }

    private void AppendArchive(JsonObject node)
    {
        Append(node, flush: true);
        // The copy is kept only after the write succeeds, and because it is cloned, later changes
        // to the node do not alter what recovery sees.
        _archiveRecords.Add((JsonObject)node.DeepClone());
    }

    private void Append(JsonObject node, bool flush)
    {
        // Checked before the review callback, so a disposed journal never runs it.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // If the review check throws, nothing is written, and the caller's in-memory update after
        // Append is skipped too.
        _review?.Invoke();
        // Each record is one UTF-8 line ending in a newline, written in a single call; Parse
        // relies on that newline to split records.
        var bytes = Encoding.UTF8.GetBytes(node.ToJsonString() + "\n");
        _stream.Write(bytes);
        // Unflushed records, such as step outcomes, reach the disk only through a later flush or
        // Dispose.
        if (flush) _stream.Flush(flushToDisk: true);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // A failing final flush is swallowed, so the stream, the storage journal and the owner
            // are still released.
            try { _stream.Flush(flushToDisk: true); } catch (IOException) { }
            _stream.Dispose();
            Storage?.Dispose();
            _owner?.Dispose();
        }
    }
}
