using System;
using System.Threading;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Metadata;

/// <summary>
/// One piece of metadata the panel shows. Every field is self-contained: display string, detail text,
/// explanation, sort key.
/// </summary>
public sealed record MetadataField(
    string Id,
    string Title,
    MetadataCost Cost,
    Func<string, bool> AppliesToName,
    Func<string, CancellationToken, object?> Produce,
    Func<object, string> Format,
    bool RightAlign = false,
    Func<object, IComparable>? SortKey = null,
    bool Folders = false,
    TimeSpan? RefreshAfter = null,
    Func<object, string>? Detail = null,
    Func<object, bool>? NeedsExplanation = null,

    // The value is an observation rather than a property of the file. Values in that lane only yield a sort key while their observation is current.
    bool ObservationLane = false,

    bool MetadataOnlyOnOffline = false,

    Func<EntryData, bool>? AppliesToEntry = null,

    Func<object, bool>? Quiet = null,

    bool DetailLines = false)
{
    /// <summary>
    /// A null key means the value cannot be ranked: it is pending, absent, or a stale observation.
    /// Without SortKey the raw value becomes the key, so a value that is not IComparable also
    /// yields null.
    /// </summary>
    public IComparable? CaptureKey(MetadataValue value) =>
        value.State is not MetadataState.Available || (ObservationLane && value.Observation != MetadataObservation.Current) ? null :
        SortKey is null ? value.Value as IComparable : SortKey(value.Value!);
}
