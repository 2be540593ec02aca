/*
 * Reports the outcome of capturing a rolling-history entry, from disabled or deferred through
 * saved to outcomes that stay unconfirmed. Refused and NotConfirmed alias NotSaved and Uncertain.
 */
namespace LanteZo.Core.Analysis;

/// <summary>Outcome of capturing a rolling-history entry.</summary>
public enum AnalysisRollingCaptureState
{
    Disabled,
    Deferred,
    Saved,
    NotSaved,
    NoChange,
    TooLarge,
    Uncertain,
    Confirmed,
    RecoveryRequired,
    RetentionFailed,
    CompletionUnknown,
    SavedButCleanupUnconfirmed,
    SuccessIndependentCopyConfirmed,
    SourceFinalizationUncertain,
    Refused = NotSaved,
    NotConfirmed = Uncertain
}
