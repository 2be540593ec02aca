/*
 * One folder step in a branch, bound to the name, identity and creation time recorded for it.
 * Validate checks a whole branch before a refresh. RequireMatch checks a newly observed entry
 * against that binding and throws AnalysisSourceChangedException on any difference.
 */
using System.Collections.Generic;

namespace LanteZo.Core.Analysis;

internal sealed record AnalysisBranchComponent(string Name, string Identity, System.DateTimeOffset CreatedUtc, ulong CreatedPrecisionTicks)
{
  internal const int MaximumDepth = 48;
  private const int MaximumStructuralPath = 8192;

  internal static void Validate(IReadOnlyList<AnalysisBranchComponent> components, bool windows)
  {
    // Allows 1 to 48 components inclusive, so an empty list is rejected as well.
    if (components.Count is < 1 or > MaximumDepth) throw new System.NotSupportedException("This branch is too deep for a qualified refresh.");
    var length = 0;
    foreach (var component in components)
    {
      if (!AnalysisNames.IsOrdinaryChild(component.Name, windows) || component.CreatedPrecisionTicks == 0 || string.IsNullOrEmpty(component.Identity)) throw new System.NotSupportedException("This branch has no qualified native folder binding.");
      // Each name adds its length plus one. For example, names of 10, 5 and 3 characters total 21,
      // which is checked against the 8192 limit after every step.
      length += component.Name.Length + 1;
      if (length > MaximumStructuralPath) throw new System.NotSupportedException("This branch exceeds the native refresh path limit.");
    }
  }

  internal void RequireMatch(AnalysisEntry observed)
  {
    // A null Cloud value does not fail here; only an explicit true does.
    if (observed.Kind != AnalysisKind.Directory || observed.Cloud == true || observed.MetadataState != MeasurementState.Complete || observed.Identity != Identity || observed.CreatedUtc != CreatedUtc || observed.CreatedPrecisionTicks != CreatedPrecisionTicks)
      throw new AnalysisSourceChangedException();
  }
}
