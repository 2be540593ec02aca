namespace LanteZo.Core.Analysis;

/// <summary>How current a shown result is against the file system.</summary>
public enum AnalysisFreshness
{
    Unknown,
    Current,
    Observed,
    PossiblyStale,
    SourceUnavailable,
    Verified,
    Fresh = Current,
    Live = Current,
    Unchanged = Current,
    Complete = Verified,
    ReportMatchesFilesystem = Verified,
    ObservedDuringScan = Observed,
    MayBeStale = PossiblyStale,
    NeedsCheck = PossiblyStale,
    Changed = Verified + 1,
    SourceChanged = Changed,
    Different = Changed,
    Unavailable = SourceUnavailable,
    Missing = SourceUnavailable
}
