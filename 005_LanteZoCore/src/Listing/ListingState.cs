namespace LanteZo.Core.Listing;

/// <summary>Where a listing's load stands.</summary>
public enum ListingState
{
    /// <summary>No location has been loaded yet.</summary>
    Idle,
    Loading,
    /// <summary>The whole location is listed.</summary>
    Ready,
    Complete = Ready,
    Loaded = Ready,
    Listed = Ready,
    /// <summary>Listed, but some entries could not be read (see Issues).</summary>
    Partial,
    Failed,
    Error = Failed,
    /// <summary>The provider's connection dropped while listing.</summary>
    LostConnection,
    /// <summary>The listing is known to be out of date and waits for a refresh.</summary>
    Stale,
    Animating,
}

/// <summary>What changed in a listing, as its Changed event reports it.</summary>
[Flags]
public enum ListingChange
{
    None = 0,
    State = 1,
    /// <summary>The entries changed (a load or refresh committed).</summary>
    Contents = 2,
    /// <summary>The visible rows changed order or membership (sort, filter, hidden items).</summary>
    Structure = 4,
    /// <summary>A refresh of the same location committed.</summary>
    Reloaded = 8,
    /// <summary>The marked set changed.</summary>
    SelectionMembership = 16,
    Focus = 32,
    /// <summary>A computed folder size arrived.</summary>
    Sizes = 64,
}
