namespace LanteZo.Terminal;

/// <summary>
/// What a run of text means to the reader. A look paints each tone through
/// <see cref="TerminalFrame.DefaultRole"/> unless the run names a role of its own; the other names
/// are the same tones under the words the pages use for them.
/// </summary>
internal enum FrameTone
{
    Default,
    Accent,
    Muted,
    Mark,
    Success,
    Warning,
    Escape,
    Target,

    Normal = Default,
    Surface = Default,
    Status = Default,
    Info = Accent,
    Highlight = Accent,
    Active = Accent,
    Selected = Accent,
    Selection = Accent,
    Label = Accent,
    Key = Accent,
    Focus = Accent,
    Next = Accent,
    Progress = Accent,
    Directory = Accent,
    WindowsHighlights = Accent,
    Hint = Muted,
    Dim = Muted,
    Faint = Muted,
    Secondary = Muted,
    Marked = Mark,
    Ready = Success,
    Finished = Success,
    Completed = Success,
    Error = Warning,
    Danger = Warning,
    Alert = Warning,
    AttentionNeeded = Warning,
    Removed = Warning,
    Evidence = Warning,
}
