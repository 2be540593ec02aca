namespace LanteZo.Core.Analysis;

/// <summary>How current a shown result is against the file system. A finished scan with no change
/// seen while it read is Observed, which is also read as Current, Fresh or Verified.</summary>
public enum AnalysisFreshness
{
    Unknown,
    Observed,
    PossiblyStale,
    SourceUnavailable,
    Changed,
    Current = Observed,
    Verified = Observed,
    Fresh = Observed,
    Live = Observed,
    Unchanged = Observed,
    Complete = Observed,
    ReportMatchesFilesystem = Observed,
    ObservedDuringScan = Observed,
    MayBeStale = PossiblyStale,
    NeedsCheck = PossiblyStale,
    SourceChanged = Changed,
    Different = Changed,
    Unavailable = SourceUnavailable,
    Missing = SourceUnavailable
}
