namespace LanteZo.Core.Archives;

/// <summary>The one job a confined archive worker process is started for.</summary>
public enum ArchiveWorkerRole
{
    Assess,
    Transform,
    Verify,
    Read = Assess,
    TransformWorker = Transform,
    Verification = Verify,
}
