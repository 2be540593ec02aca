namespace LanteZo.Core.Jobs;

/// <summary>What the visit ledger says of an object met during a storage traversal.</summary>
public enum StorageVisitAdmission
{
    /// <summary>Not met before; admitted.</summary>
    New,
    /// <summary>Met before under the same owners.</summary>
    Known,
    /// <summary>Met before, but it cannot be told whether it is the same object.</summary>
    Ambiguous,
    /// <summary>Met before and still held open by the traversal.</summary>
    LiveDuplicate,
    /// <summary>Met before and already finished.</summary>
    ClosedDuplicate,
    /// <summary>The ledger is full; nothing more is admitted.</summary>
    Limit,
}
