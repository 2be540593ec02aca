/*
 * Defines the storage job journal's summary, terminal and prefix records, a static policy of size
 * limits, format versions and file-name rules, a per-thread native allowance, and the result of
 * one compressor call. The policy builds journal names as the prefix, a 14-digit timestamp, a
 * hyphen, the job id as 32 hex digits and ".fcj", and parses them back strictly. The allowance
 * makes itself the current one on the constructing thread. It counts open traversal and scratch
 * claims and runs its release action once, after Dispose and after the last claim slot is
 * returned.
 */
namespace LanteZo.Core.Jobs;

using System.Buffers;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanteZo.Core.FileSystem;

internal sealed record StorageJournalSummary(
    StorageJournalCounts Counts,
    System.Collections.Immutable.ImmutableArray<StorageRootResult> Roots,
    System.Collections.Immutable.ImmutableArray<StorageReasonCount> Reasons,
    StorageCompleteness Discovery,
    bool Canceled,
    bool PersistenceFault,
    bool ReviewPending,
    bool ExecutionRefused)
{
    /// <summary>
    /// Defaults to an empty array rather than a default ImmutableArray, whose members throw when
    /// used.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<StorageOutcomeExample> Examples { get; init; } =
        System.Collections.Immutable.ImmutableArray<StorageOutcomeExample>.Empty;
    public long OmittedExamples { get; init; }
    public long AmbiguousDuplicates { get; init; }
    public bool ObservationCounts { get; init; }
}

internal sealed record StorageJournalTerminal(JobState State);

public sealed record StorageJournalPrefix(
    Guid JobId,
    long Sequence,
    long ByteLength,
    string Sha256);

internal static class StorageJournalPolicy
{
    internal const int Version = 1;
    internal const int RecordBytes = 256 * 1024;
    internal const int RootSummaryBytes = 64 * 1024;
    internal const int RecordLimit = 128 * 1024;
    internal const int EfsVersion = 2;
    internal const int EfsRecoveryVersion = 3;
    internal const long JournalBytes = 64L * 1024 * 1024;
    internal const long ClosureBytes = 1024L * 1024;
    internal const long CallBytes = 1024L * 1024;
    internal const int ClosureRecords = 4;
    internal const int CallRecords = 4;
    internal const long ReviewBytes = 1024L * 1024;
    internal const long ReviewWriteBytes = 2L * 1024 * 1024;
    internal const long ProcessBytes = 256L * 1024 * 1024;
    internal const string NamePrefix = "job-storage-";
    internal static bool IsEfs(StorageAction action) =>
        action is StorageAction.EncryptEfs or StorageAction.DecryptEfs;
    internal static int VersionFor(StorageAction action) =>
        IsEfs(action) ? EfsVersion : Version;
    /// <summary>
    /// Headers that need EFS recovery evidence get version 3 whatever the action; otherwise EFS
    /// actions get 2 and every other action gets 1.
    /// </summary>
    internal static int VersionFor(StorageJournalHeader header) =>
        header.RequiresEfsRecoveryEvidence
            ? EfsRecoveryVersion
            : VersionFor(header.Action);
    /// <summary>
    /// Compression and encryption want the attribute enabled; every other action wants it disabled.
    /// </summary>
    internal static StorageObservationState Desired(StorageAction action) =>
        action is StorageAction.CompressNtfs or StorageAction.EncryptEfs
            ? StorageObservationState.Enabled
            : StorageObservationState.Disabled;
    /// <summary>
    /// EFS actions are judged by the observation's EFS state, all others by its compression state.
    /// </summary>
    internal static StorageObservationState State(
        StorageAction action,
        StorageObservation observation) =>
        IsEfs(action) ? observation.Efs : observation.Compression;
    /// <summary>
    /// Matches the prefix case-insensitively and checks nothing else, so it accepts names that
    /// TryJobId rejects.
    /// </summary>
    internal static bool IsCandidate(string path) =>
        Path.GetFileName(path).StartsWith(NamePrefix, StringComparison.OrdinalIgnoreCase);
    internal static string FileName(DateTime created, Guid id) =>
        $"{NamePrefix}{created:yyyyMMddHHmmss}-{id:N}.fcj";
    internal static bool TryJobId(string name, out Guid id)
    {
        id = Guid.Empty;
        // The exact length is 12 + 14 + 1 + 32 + 4 = 63 characters, matched ordinally. The
        // timestamp must parse as a real date-time, though its value is discarded. An all-zero id
        // is rejected even when it parses.
        return name.Length == NamePrefix.Length + 14 + 1 + 32 + ".fcj".Length &&
            name.StartsWith(NamePrefix, StringComparison.Ordinal) &&
            name.EndsWith(".fcj", StringComparison.Ordinal) &&
            name[NamePrefix.Length + 14] == '-' &&
            DateTime.TryParseExact(
                name.AsSpan(NamePrefix.Length, 14),
                "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out _) &&
            Guid.TryParseExact(
                name.AsSpan(NamePrefix.Length + 15, 32),
                "N",
                out id) &&
            id != Guid.Empty;
    }
    internal static bool IsReviewArtifact(string name) =>
        name.StartsWith("storage-", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith(".storage-", StringComparison.OrdinalIgnoreCase);
    internal static bool TryArtifactJobId(string name, out Guid id)
    {
        id = Guid.Empty;
        // The dotted prefix is chosen when present. The id is the 32 hex characters right after
        // the prefix, followed by '-' and at least one more character, so with "storage-" the name
        // must exceed 41 characters.
        string prefix = name.StartsWith(".storage-", StringComparison.Ordinal)
            ? ".storage-"
            : "storage-";
        return name.StartsWith(prefix, StringComparison.Ordinal) &&
            name.Length > prefix.Length + 32 + 1 &&
            name[prefix.Length + 32] == '-' &&
            Guid.TryParseExact(
                name.AsSpan(prefix.Length, 32), "N", out id) &&
            id != Guid.Empty;
    }
}

internal sealed partial class StorageNativeAllowance : IDisposable
{
    /// <summary>
    /// Thread-static, so each thread sees only the allowance constructed on it.
    /// </summary>
    [ThreadStatic] static StorageNativeAllowance? _current;

    internal static StorageNativeAllowance? Current => _current;
    readonly object _lock = new();
    Action? _release;
    int _traversal, _scratch;
    bool _retiring;

    internal StorageNativeAllowance(Action release)
    {
        _release = release;
        _current = this;
    }

    internal static StorageNativeAllowance RequireCurrent() =>
        _current ?? throw new InvalidOperationException(
            "No owned storage native allowance is active on this thread.");

    internal IDisposable ClaimTraversal() => Claim(true);
    internal IDisposable ClaimScratch() => Claim(false);

    /// <summary>Takes one traversal or scratch claim; a retiring allowance gives none.</summary>
    IDisposable Claim(bool traversal)
    {
        lock (_lock)
        {
            // The check and the increment share one lock, so Dispose cannot hand out the release
            // between them and leave a claim counted against a released allowance.
            if (_retiring || _release is null)
                throw new InvalidOperationException("The storage native allowance is retiring.");
            if (traversal) _traversal++; else _scratch++;
        }
        return new Slot(this, traversal);
    }

    sealed class Slot : IDisposable
    {
        readonly bool _traversal;
        StorageNativeAllowance? _owner;

        public Slot(StorageNativeAllowance owner, bool traversal)
        {
            _traversal = traversal;
            _owner = owner;
        }

        public void Dispose()
        {
            // The exchange makes a second Dispose of the same slot a no-op, so each claim is
            // returned once.
            StorageNativeAllowance? value = Interlocked.Exchange(ref _owner, null);
            value?.Return(_traversal);
        }
    }

    void Return(bool traversal)
    {
        Action? release = null;
        lock (_lock)
        {
            if (traversal) _traversal--; else _scratch--;
            // Release fires here only when the allowance is already retiring and this was the last
            // open claim of either kind.
            if (_retiring && _traversal + _scratch == 0)
            {
                release = _release;
                _release = null;
            }
        }
        // The action is taken and nulled under the lock but invoked outside it, so it runs at most
        // once and never while the lock is held.
        release?.Invoke();
    }

    public void Dispose()
    {
        Action? release = null;
        lock (_lock)
        {
            // A second Dispose returns early and does not touch the release again.
            if (_retiring)
                return;
            _retiring = true;
            // Clears the thread's current allowance only if it still points at this one, which
            // only happens on a thread where it was constructed.
            if (ReferenceEquals(_current, this))
                _current = null;
            // With no open claims the release runs now; otherwise the last returned slot runs it.
            if (_traversal + _scratch == 0)
            {
                release = _release;
                _release = null;
            }
        }
        release?.Invoke();
    }
}

/// <summary>
/// The bounded outcome of one primary or repeated compressor invocation.
/// Cancellation after an atomically committed batch is represented here as a
/// terminal observation rather than a job transition.
/// </summary>
internal sealed record StorageObjectCallResult(
    StorageMutationResult Result,
    bool Canceled = false,
    bool PersistenceFault = false,
    bool LimitReached = false,
    StorageProblem? PersistenceProblem = null)
{
    /// <summary>
    /// Any cancellation, persistence fault, reached limit or uncertain effect means the caller must
    /// stop invoking further.
    /// </summary>
    internal bool MustStop =>
        Canceled || PersistenceFault || LimitReached ||
        Result.Effect == StorageEffect.Uncertain;
}
