namespace LanteZo.Core.Jobs;

/// <summary>
/// One reversible change a settled job made.
/// </summary>
public sealed record UndoStep(
    UndoKind Kind,
    string From,
    string To,
    long Size,
    long ModifiedTicks,
    string? RecycledId = null,
    RegistryChange Registry = null!);
