/*
 * Fourteen distinct values, 0 to 13; the later names are aliases. TypeChanged equals Replaced, so
 * a type change is indistinguishable from a replacement.
 */
namespace LanteZo.Core.Analysis;

/// <summary>How one entity changed between two captured observations.</summary>
public enum AnalysisChange
{
    Unknown,
    Added,
    Removed,
    Moved,
    Replaced,
    Growing,
    Shrinking,
    MetadataChanged,
    NoObservedMetadataChange,
    Attribution,
    PreviouslyUnknown,
    Unchanged,
    UnverifiedDeleted,
    UnverifiedAdded,
    Deleted = Removed,
    New = Added,
    Grew = Growing,
    Grown = Growing,
    Increase = Growing,
    Shrunk = Shrinking,
    Shrank = Shrinking,
    Decrease = Shrinking,
    ObjectReplaced = Replaced,
    IdentityMoved = Moved,
    AttributionMoved = Attribution,
    TypeChanged = Replaced
}
