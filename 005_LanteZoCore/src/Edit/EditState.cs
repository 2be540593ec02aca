namespace LanteZo.Core.Edit;

/// <summary>What a working copy was found to be when it was last reviewed.</summary>
public enum EditState
{
    /// <summary>The working copy still holds the base bytes.</summary>
    Unchanged,
    /// <summary>The working copy differs from its base.</summary>
    Edited,
    Changed = Edited,
    Modified = Edited,
    /// <summary>An editor still has the working copy open or it changed during the review.</summary>
    Working,
    /// <summary>The working copy kept changing while it was read.</summary>
    Unstable,
    /// <summary>The working copy is gone.</summary>
    Missing,
    /// <summary>The working copy could not be read.</summary>
    Unreadable,
    /// <summary>The working copy could not be read, and its identity could not be confirmed either.</summary>
    UnreadableUnverified,
    /// <summary>The working copy cannot be reached now (its storage is offline).</summary>
    Unavailable,
    /// <summary>The session waits for its retained state to be reviewed before anything else.</summary>
    AwaitingReview,
}

/// <summary>What a commit review found at the destination (the archive or the server copy).</summary>
public enum CommitCheck
{
    /// <summary>The destination still holds the base the edit started from.</summary>
    Match,
    Unchanged = Match,
    Current = Match,
    Verified = Match,
    /// <summary>The destination item changed since the edit started.</summary>
    Changed,
    /// <summary>The destination item changed, but only in ways the commit can keep.</summary>
    ChangedCompatible,
    /// <summary>The archive around the item changed since the edit started.</summary>
    ArchiveChanged,
    /// <summary>The destination item is gone.</summary>
    Missing,
    /// <summary>The destination item is gone and the commit would create it again.</summary>
    CreateMissing,
    /// <summary>The archive is encrypted; its password is needed to review it.</summary>
    EnterArchivePassword,
    /// <summary>The review is older than the session's current state.</summary>
    Stale,
}

/// <summary>Where an interrupted private capture stands.</summary>
public enum EditCaptureRecoveryState
{
    /// <summary>Setup or the copy stopped before the capture was verified.</summary>
    Interrupted,
    /// <summary>The capture was verified but never committed to a session.</summary>
    Verified,
    /// <summary>What the capture holds could not be established; its files are kept for review.</summary>
    NeedsReview,
}

/// <summary>Where a legacy edit stands in adoption into native storage.</summary>
internal enum EditLegacyAdoptionCatalogState
{
    /// <summary>The native session names the legacy one, which is still active.</summary>
    Pending,
    /// <summary>The native session has taken over; the legacy one can be retired.</summary>
    Ready,
    /// <summary>The legacy session is gone.</summary>
    Retired,
    /// <summary>The two sessions disagree; neither is changed.</summary>
    Conflict,
}

/// <summary>Another edit is preparing edit storage right now.</summary>
public sealed class EditStorageBusyException(string message) : IOException(message);

/// <summary>A file of an edit is still open in another program.</summary>
public sealed class EditFileInUseException(string message) : IOException(message);
