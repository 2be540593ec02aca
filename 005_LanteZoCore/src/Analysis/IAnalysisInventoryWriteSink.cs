namespace LanteZo.Core.Analysis;

/// <summary>Where an inventory is written: its output stream, flushed to durable storage batch by batch.</summary>
internal interface IAnalysisInventoryWriteSink
{
    Stream Stream { get; }
    void FlushBatch();
}

/// <summary>A path row's id and its parent's id, as an inventory stage maps them.</summary>
internal readonly record struct AnalysisInventoryPathIdentity(ulong Id, ulong ParentId);

/// <summary>
/// Where one staged path row lands: its row, its original id and parent id, and the parent's
/// resolved row (0 for a root).
/// </summary>
internal readonly record struct AnalysisInventoryPathMapping(ulong Row, ulong Id, ulong ParentId, ulong ParentRow);
