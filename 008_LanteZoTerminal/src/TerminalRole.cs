namespace LanteZo.Terminal;

/// <summary>What a painted cell is, for the look to colour: each role resolves to one <see cref="RoleStyle"/>.</summary>
internal enum TerminalRole
{
    Body,
    BodyCapable,
    Unstyled,
    Regular,
    Secondary,
    Separator,
    Accent,
    Path,
    ColumnHeader,
    Page,
    Status,
    Keys,
    KeyRow,
    KeyCap,
    ChipKey,
    ChipLabel,
    ActionBand,
    OverlayArgument,
    TitleActive,
    TitleTarget,
    TitleDestructive,
    RuleActive,
    RuleTarget,
    RuleDestructive,
    Cursor,
    CursorBar,
    CursorBarBold,
    CursorBarWarning,
    CursorBarDestructive,
    CursorMarked,
    InactiveCursor,
    WarningCursor,
    ErrorCursor,
    Marked,
    Folder,
    Link,
    Archive,
    Program,
    Compressed,
    Encrypted,
    Cloud,
    Warning,
    Error,
    ErrorBold,
    ErrorChip,
    ErrorHeading,
    ErrorDetail,
    ErrorContinued,
    Success,
    StateAttention,
    CandidateRefused,
    LiveClassStatus,
    Escape,
    Match,
    SearchHit,
    ChangedByte,
    Added,
    Removed,
    DiffAdded,
    DiffRemoved,
    PromptLabel,
    PromptText,
    PromptCaret,
    PromptInsertion,
    PromptSelection,
    FormLabel,
    FormLabelFocused,
    ProgressDone,
    ProgressRemaining,
    BarFill,
    BarTrack,
    FreeSpaceDone,
    FreeSpaceWarning,
}

/// <summary>Which surface a cell lies on: the page, the painted modal, a status or prompt row, or the key row.</summary>
internal enum TerminalRegion
{
    Page,
    TargetPage,
    Status,
    KeyRow,
}

/// <summary>How a look paints: a truecolor theme, the terminal's own ANSI slots, or no colour at all.</summary>
internal enum LookKind
{
    Ansi,
    Painted,
    Monochrome,
}

/// <summary>Where the light-or-dark background decision came from, coarsest first.</summary>
internal enum BackgroundSource
{
    Default,
    ColorFgBg,
    ConsoleTable,
    Osc11,
}

/// <summary>How many colours the terminal shows.</summary>
internal enum TerminalColorDepth
{
    Monochrome,
    Colors16,
    Colors256,
    TrueColor,
}

/// <summary>What kind of value a <see cref="TermColor"/> holds.</summary>
internal enum TermColorKind
{
    Default,
    Indexed,
    Rgb,
}

/// <summary>The system probes colour detection asks; tests give fixed answers.</summary>
internal interface IColorDepthProbes
{
    /// <summary>Whether the local Windows console takes 24-bit colour, and what said so.</summary>
    bool WindowsConsoleTrueColor(out string detail);

    /// <summary>Whether terminfo gives <paramref name="term"/> direct colour; null when it cannot tell.</summary>
    bool? TerminfoDirectColor(string term, out string detail);

    /// <summary>Whether tmux lists RGB among its client's features; null when it cannot tell.</summary>
    bool? TmuxClientRgb();
}

/// <summary>How names in right-to-left scripts reach the screen.</summary>
internal enum RightToLeftNames
{
    /// <summary>Put in visual order by LanteZo for a terminal that draws cells in order.</summary>
    Reorder,
    /// <summary>Shown as escapes, for a terminal that may reorder on its own.</summary>
    Escape,
}

/// <summary>The terminal's grapheme-cluster mode (DEC mode 2027), as its answer said.</summary>
internal enum GraphemeMode
{
    Unknown,
    AlreadyOn,
    SetByLanteZo,
    Unsupported,
}

/// <summary>
/// The Unicode bidirectional classes. The numeric values are those of the table in
/// <see cref="TerminalUnicode"/>: do not reorder.
/// </summary>
internal enum BidiClass : byte
{
    L, R, AL, EN, ES, ET, AN, CS, NSM, BN, B, S, WS, ON, LRE, LRO, RLE, RLO, PDF, LRI, RLI, FSI, PDI,
}
