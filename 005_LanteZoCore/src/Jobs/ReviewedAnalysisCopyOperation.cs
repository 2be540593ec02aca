/*
 * Holds one approved batch of up to 16 file copies into a file-system folder and runs them as a
 * job. The operation checks its entries when it is built. It hands each copy to a callback by
 * entry index, guards submission so it can happen only once, and releases its owner resource at
 * most once. The executor sets fixed totals, then for each entry writes a journal intent, blocks
 * on the callback and records the outcome. Depending on the exception, an entry is skipped, fails,
 * stops the run as uncertain, or is rethrown after recovery is flagged.
 */
using System.Collections.Immutable;
using LanteZo.Core.Analysis;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Jobs;

/// <summary>
/// Bytes feeds the job totals and byte progress. It must not be negative.
/// </summary>
internal sealed record ReviewedAnalysisCopyEntry(ItemRef Source, long Bytes);

/// <summary>
/// Owns the exact provider bindings, discovered content reads and native
/// no-overwrite destination creation approved in one analysis modal.
/// </summary>
internal sealed class ReviewedAnalysisCopyOperation : IAsyncDisposable
{
    internal const int MaximumEntries = 16;

    private readonly Func<int, CancellationToken, Task> _copy;
    private IAsyncDisposable? _owner;
    private int _submitted;

    internal ReviewedAnalysisCopyOperation(
        Location destination,
        ImmutableArray<ReviewedAnalysisCopyEntry> entries,
        Func<int, CancellationToken, Task> copy,
        IAsyncDisposable owner)
    {
        // Names must be distinct ignoring case, because each one becomes an output file under
        // Destination. For example, "a.txt" and "A.TXT" together are rejected.
        if (!destination.IsFileSystem ||
            entries.IsDefaultOrEmpty ||
            entries.Length > MaximumEntries ||
            entries.Any(entry => entry.Source.Kind != EntryKind.File ||
                entry.Source.FileSystemPath is null ||
                entry.Bytes < 0 ||
                !AnalysisNames.IsOrdinaryChild(entry.Source.Name)) ||
            entries.Select(entry => entry.Source.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != entries.Length)
        {
            throw new ArgumentException(
                "Choose a finite set of reviewed files with distinct output names.");
        }

        // The folder is checked only after the entries pass. Whatever ValidateFolder throws
        // reaches the caller.
        AnalysisExportDestination.ValidateFolder(destination.Path);
        Destination = destination;
        Entries = entries;
        _copy = copy;
        _owner = owner;
    }

    internal Location Destination { get; }
    internal ImmutableArray<ReviewedAnalysisCopyEntry> Entries { get; }

    internal void Consume()
    {
        // Because of the atomic exchange, only the first call succeeds, even across threads. Every
        // later call throws.
        if (Interlocked.Exchange(ref _submitted, 1) != 0)
            throw new InvalidOperationException(
                "This copy approval has already been submitted. Review the files again.");
    }

    internal Task CopyAsync(int index, CancellationToken cancellation) =>
        _copy(index, cancellation);

    /// <summary>
    /// Swapping in null means the owner is disposed at most once. Later calls complete at once.
    /// </summary>
    public ValueTask DisposeAsync() =>
        Interlocked.Exchange(ref _owner, null) is { } owner
            ? owner.DisposeAsync()
            : ValueTask.CompletedTask;
}

/// <summary>
/// Copies only the entries authorized in that modal. Cancellation may occur
/// before a complete target becomes visible, but never after publication.
/// </summary>
internal sealed class ReviewedAnalysisCopyExecutor : IJobExecutor
{
    private readonly Job _job;
    private readonly JobJournal _journal;
    private readonly ReviewedAnalysisCopyOperation _operation;

    public ReviewedAnalysisCopyExecutor(
        Job job,
        JobJournal journal,
        ReviewedAnalysisCopyOperation operation)
    {
        _job = job;
        _journal = journal;
        _operation = operation;
    }

    public void Execute()
    {
        // All sizes are known in advance, so the totals are marked final before any copy runs.
        _job.AddTotals(_operation.Entries.Length,
            _operation.Entries.Sum(entry => entry.Bytes));
        _job.TotalsFinal = true;
        for (var index = 0; index < _operation.Entries.Length; index++)
        {
            _job.Checkpoint();
            var entry = _operation.Entries[index];
            var path = entry.Source.FileSystemPath!;
            _job.SetCurrent(AnalysisNames.Display(path));
            _job.BeginItem(entry.Bytes, 0);
            // The intent is journaled before the copy starts. The returned step id is closed by
            // Complete on every handled path.
            var step = _journal.Intent(
                "analysis-copy-new", path,
                Path.Join(_operation.Destination.Path, entry.Source.Name));
            try
            {
                _operation.CopyAsync(index, _job.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) when (_job.IsCancellationRequested)
            {
                // The step is journaled as canceled and the exception is rethrown, so no later
                // entries run.
                Complete(step, StepOutcome.CanceledBeforeChange,
                    "Canceled before this copy was published.");
                throw;
            }
            catch (Exception exception) when (
                exception is AnalysisExportUncertainException ||
                AnalysisCloseUnconfirmedException.IsPresent(exception))
            {
                // This path flags recovery and returns at once, and no further entries are
                // attempted.
                _journal.RequireRecovery();
                Unsuccessful(StepOutcome.Uncertain, IssueSeverity.Error,
                    "The copy or release could not be confirmed. Inspect the destination; " +
                    "a new copy requires fresh review.");
                return;
            }
            catch (AnalysisExportTargetExistsException)
            {
                // The existing target is left in place and the loop moves on to the next entry.
                Unsuccessful(StepOutcome.Skipped, IssueSeverity.Warning,
                    "A file already has this output name. It was kept.");
                continue;
            }
            catch (AnalysisSourceChangedException)
            {
                Unsuccessful(StepOutcome.Skipped, IssueSeverity.Warning,
                    "The approved source or destination binding changed. Refresh and review the entry again.");
                continue;
            }
            catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException or NotSupportedException or ArgumentException)
            {
                Unsuccessful(StepOutcome.Failed, IssueSeverity.Error,
                    AnalysisNames.Display(exception.Message, 320));
                continue;
            }
            catch
            {
                // Any other exception leaves the step open, flags recovery and propagates.
                _journal.RequireRecovery();
                throw;
            }

            // Bytes are counted only after the receipt is saved. If saving fails, Complete throws
            // first.
            Complete(step, StepOutcome.Committed);
            _job.AddBytes(entry.Bytes);
            _job.ItemDone();
            _job.RootCompleted(index);

            // Skipped only raises the skip count. Failed and uncertain outcomes mark both the item
            // and its root as failed.
            void Unsuccessful(StepOutcome outcome, IssueSeverity severity, string message)
            {
                Complete(step, outcome, message);
                if (outcome == StepOutcome.Skipped) _job.ItemSkipped();
                else { _job.ItemFailed(); _job.RootFailed(index); }
                _job.AddIssue(new JobIssue(severity, AnalysisNames.Display(path), message, outcome));
            }
        }
        _job.SetCurrent(null);
    }

    private void Complete(int step, StepOutcome outcome, string? message = null)
    {
        try
        {
            // Complete also runs inside the catch handlers above. An IOException it throws there
            // is not caught by the sibling handlers, so it escapes Execute.
            _journal.Done(step, outcome, message); _journal.Flush();
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException)
        {
            _journal.RequireRecovery();
            throw new IOException(
                "The reviewed copy receipt could not be saved. " +
                "Inspect the destination before making a fresh review.", exception);
        }
    }
}
