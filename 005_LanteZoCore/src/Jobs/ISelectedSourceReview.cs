using LanteZo.Core.Resources;

namespace LanteZo.Core.Jobs;

/// <summary>A provider that can confirm, right before a job takes them, that selected items are still the
/// very objects its listing showed.</summary>
public interface ISelectedSourceReview
{
    /// <summary>Whether every item still names the object it named when listed; false when any changed or
    /// cannot be confirmed.</summary>
    bool MatchesSelectedSources(IReadOnlyList<ItemRef> items, CancellationToken ct);
}
