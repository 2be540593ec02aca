namespace LanteZo.Core.Analysis;

/// <summary>Action a user may ask on an analysed entry.</summary>
public enum AnalysisVerb
{
    Preview,
    Copy,
    Move,
    Recycle,
    PermanentDelete,
    Replace,
    FastNtfs,
    ArchiveContents,
    StableHash,
    Review,
    Cleanup,
    ReviewBasket,
    Delete = PermanentDelete,
    Remove = Recycle,
    PrimaryPreview = Preview,
    ExamineContent = StableHash,
    FastNtfsReadOnlyMetadata = FastNtfs
}
