/*
 * Reports, for each analyzer verb, whether the action is available, at what assurance, and a
 * reason that can be shown to the user. Every arm of the switch, including the fallback, returns
 * Enabled false with ObservedMetadata assurance, so callers get a refusal and an explanation
 * whatever verb they ask about. Only the reason text differs between verbs.
 */
namespace LanteZo.Core.Analysis;

/// <summary>
/// Reason carries the user-facing explanation for the Enabled value.
/// </summary>
public sealed record AnalysisCapability(AnalysisVerb Verb, bool Enabled, AnalysisAssurance Assurance, string Reason);

/// <summary>
/// Holds no state, and each call to For builds a new record.
/// </summary>
public sealed class AnalysisCapabilities
{
  /// <summary>
  /// The discard arm also catches verb values that are not among the named cases.
  /// </summary>
  public AnalysisCapability For(AnalysisVerb verb) => verb switch
  {
    AnalysisVerb.Preview => new(verb, false, AnalysisAssurance.ObservedMetadata, "Current content preview is unavailable for this source. It requires a qualified live file binding."),
    AnalysisVerb.Copy => new(verb, false, AnalysisAssurance.ObservedMetadata, "Reviewed copy requires a verified source and a destination that supports publishing a new file safely."),
    AnalysisVerb.Move => new(verb, false, AnalysisAssurance.ObservedMetadata, "Reviewed move is unavailable for this source. LanteZo must verify the full approved file version through removal of the source name."),
    AnalysisVerb.Replace => new(verb, false, AnalysisAssurance.ObservedMetadata, "Reviewed replacement requires an adapter that can verify the expected destination at commit. Keep the existing file."),
    AnalysisVerb.Recycle => new(verb, false, AnalysisAssurance.ObservedMetadata, "Reviewed recycling is unavailable here. This analyzer cannot verify recycling and restoration for the exact selected entry."),
    AnalysisVerb.PermanentDelete => new(verb, false, AnalysisAssurance.ObservedMetadata, "Reviewed permanent deletion is unavailable here. This analyzer cannot verify the exact entry and its expected version at removal."),
    AnalysisVerb.FastNtfs => new(verb, false, AnalysisAssurance.ObservedMetadata, "The installed read-only NTFS metadata helper has not been qualified. Use standard analysis."),
    AnalysisVerb.ArchiveContents => new(verb, false, AnalysisAssurance.ObservedMetadata, "Bounded archive-content analysis has not been qualified. Disk analysis counts the container file."),
    AnalysisVerb.StableHash => new(verb, false, AnalysisAssurance.ObservedMetadata, "A bound stable-content reader has not been qualified. Metadata does not prove content equality."),
    _ => new(verb, false, AnalysisAssurance.ObservedMetadata, "This analyzer action requires a qualified live source and exact-entry adapter. Observations do not authorize it.")
  };
}
