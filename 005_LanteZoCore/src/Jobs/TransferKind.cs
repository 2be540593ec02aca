namespace LanteZo.Core.Jobs;

/// <summary>The job kind a transfer runs as, named by its direction.</summary>
public static class TransferKind
{
    /// <summary>Local files copied to a server: a copy whose destination is the server's folder.</summary>
    public const JobKind Upload = JobKind.Copy;
}
