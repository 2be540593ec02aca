using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>Runs stored inverses.</summary>
public static class UndoService
{
    /// <summary>Applies a managed inverse and returns human-readable evidence.</summary>
    public static IReadOnlyList<string> Undo(Job job, IFileSystemOperations fs)
    {
        // Works on a snapshot of the job's undo steps, and the checkpoint callback passed here
        // does nothing.
        var runner = new UndoRunner(job.SnapshotUndo(), fs, checkpoint: () =>
        {
        });
        runner.Run();
        return runner.Report("This inverse did not run.").Outcomes.Select(o => UndoReport.Describe(o)).ToArray();
    }
}
