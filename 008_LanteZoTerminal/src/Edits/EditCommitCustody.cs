using LanteZo.Core.Edit;
using LanteZo.Core.Jobs;

namespace LanteZo.Edits;

/// <summary>
/// Holds what a private edit's commit job was given until the job has finished and been
/// acknowledged: the edit session it commits, the sealed copy it reads and the secret that reads
/// the result back. One finish may start per job; the copy and secret are released once, after
/// which the entry leaves custody. Callers serialize Register, TryBeginFinish, CompleteFinish and
/// AnyForSession under their own gate.
/// </summary>
/// <typeparam name="TJob">The job the commit runs as.</typeparam>
/// <typeparam name="TCopy">The sealed commit copy.</typeparam>
/// <typeparam name="TSecret">What reads the committed result back, if anything.</typeparam>
internal sealed class EditCommitCustody<TJob, TCopy, TSecret>
    where TJob : notnull
    where TCopy : IDisposable
    where TSecret : class, IDisposable
{
    private readonly Dictionary<TJob, Pending> _entries = new();

    /// <summary>One commit in custody.</summary>
    internal sealed class Pending(EditSessionRecord session, TCopy copy, TSecret? readbackPassword)
    {
        private int _released;

        internal EditSessionRecord Session { get; } = session;
        internal TCopy Copy { get; } = copy;
        internal TSecret? ReadbackPassword { get; } = readbackPassword;
        internal bool Finishing { get; set; }

        /// <summary>Whether the copy and the secret have been let go.</summary>
        internal bool IsReleased => Volatile.Read(ref _released) != 0;

        /// <summary>Lets go of the sealed copy and the secret, once, whatever state the job ended in.</summary>
        internal void Release(JobState state)
        {
            if (!state.IsFinished())
                throw new InvalidOperationException("A commit copy is released only after its job has finished.");
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            try { Copy.Dispose(); }
            finally { ReadbackPassword?.Dispose(); }
        }
    }

    /// <summary>Takes a submitted commit into custody.</summary>
    internal void Register(TJob job, EditSessionRecord session, TCopy copy, TSecret? readbackPassword)
    {
        if (!_entries.TryAdd(job, new Pending(session, copy, readbackPassword)))
            throw new InvalidOperationException("That commit job is already in custody.");
    }

    /// <summary>
    /// Starts the one finish of a finished job's commit; false when the job is not in custody,
    /// has not finished, or its finish already began.
    /// </summary>
    internal bool TryBeginFinish(TJob job, JobState state, out Pending pending)
    {
        pending = null!;
        if (!state.IsFinished() || !_entries.TryGetValue(job, out var entry) || entry.Finishing)
            return false;
        entry.Finishing = true;
        pending = entry;
        return true;
    }

    /// <summary>Ends custody of a job whose copy has been released.</summary>
    internal void CompleteFinish(TJob job, JobState state)
    {
        if (_entries.TryGetValue(job, out var entry) && entry.IsReleased && state.IsFinished())
            _entries.Remove(job);
    }

    /// <summary>Whether a commit of the edit session <paramref name="sessionId"/> is still in custody.</summary>
    internal bool AnyForSession(string sessionId) => _entries.Values.Any(entry => entry.Session.Id == sessionId);

    /// <summary>
    /// Whether a finished commit may be acknowledged as the edit's new baseline: only a job that
    /// succeeded, and only where its publication was seen.
    /// </summary>
    internal static bool CanAcknowledge(EditSessionRecord session, JobState state, bool published = true)
        => published && state == JobState.Succeeded && session.Id.Length > 0;
}
