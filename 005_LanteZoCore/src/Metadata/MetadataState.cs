namespace LanteZo.Core.Metadata;

/// <summary>Where one metadata value stands.</summary>
public enum MetadataState
{
    /// <summary>Not asked for yet.</summary>
    NotRequested,
    Pending,
    Available,
    /// <summary>The item has no such value.</summary>
    Absent,
    /// <summary>The value does not apply to this kind of item.</summary>
    Inapplicable,
    Unsupported,
    Denied,
    Failed,
}

/// <summary>Whether a value describes the item now, or an observation that may not last.</summary>
public enum MetadataObservation
{
    Current,
    /// <summary>A failure that may pass; the value can be read again.</summary>
    Transient,
    /// <summary>The item went away while it was read.</summary>
    Gone,
    /// <summary>The item is no longer there; reading again is pointless.</summary>
    Discontinued,
}

/// <summary>How expensive a field is to produce, which decides when it is read.</summary>
public enum MetadataCost
{
    /// <summary>Read from metadata the listing already has or one stat away.</summary>
    Cheap,
    /// <summary>Needs opening the item or reading its content.</summary>
    Expensive,
}
