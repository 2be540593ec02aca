using LanteZo.Core.Jobs;

namespace LanteZo.Transfers;

/// <summary>
/// What the user entered for one local copy or move review: the destination text, how it is placed,
/// whether hidden items come along, the job's options, and whether the target panel's folder or
/// the typed text (expanded as user input) names the destination.
/// </summary>
public sealed record LocalCopyInput(
    string DestinationText,
    LocalCopyDestinationMode Mode,
    bool IncludeHidden,
    LocalCopyOptions Options,
    bool UsePanelSuggestion,
    bool ExpandPath,
    JobKind Kind,
    bool Rename = false);
