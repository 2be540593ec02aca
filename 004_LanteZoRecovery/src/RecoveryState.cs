namespace LanteZo.Recovery;

/// <summary>
/// How much of a deleted item's content can still be read back, by the file system's own
/// evidence. The second names are the words the views of this state use.
/// </summary>
public enum RecoveryState
{
    /// <summary>Every byte lies where the item's own records say, in space nothing else claims.</summary>
    Recoverable,
    Whole = Recoverable,
    Complete = Recoverable,

    /// <summary>The content may be there, but where it lies is only a guess (a FAT chain that
    /// deletion cleared, a start cluster whose high half is gone).</summary>
    Uncertain,
    Low = Uncertain,
    GuessedStart = Uncertain,
    Unavailable = Uncertain,

    /// <summary>Some of the content lies in space other data claims now.</summary>
    Partial,

    /// <summary>All of the content lies in space other data claims now.</summary>
    Overwritten,
    OverwrittenFrom = Overwritten,

    /// <summary>Only the name survives: no record says where the content was.</summary>
    NameOnly,
}
