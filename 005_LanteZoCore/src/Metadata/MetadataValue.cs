/*
 * Carries one metadata state with an optional value, detail text and observation kind; observation
 * defaults to Current.
 */
using LanteZo.Core.Resources;

namespace LanteZo.Core.Metadata;

/// <summary>One value's honest status.</summary>
public readonly record struct MetadataValue(MetadataState State, object? Value = null, string? Detail = null,
    MetadataObservation Observation = MetadataObservation.Current)
{
    /// <summary>
    /// Shared instances holding no value; CaptureKey returns null for any state other than
    /// Available.
    /// </summary>
    public static readonly MetadataValue Pending = new(MetadataState.Pending);
    public static readonly MetadataValue Absent = new(MetadataState.Absent);
}
