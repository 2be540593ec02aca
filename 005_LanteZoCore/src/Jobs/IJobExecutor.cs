namespace LanteZo.Core.Jobs;

/// <summary>Runs one job on the job's own thread; progress, issues and questions go through the job.</summary>
public interface IJobExecutor
{
    void Execute();
}
