namespace LanteZo.Core.Jobs;

/// <summary>
/// A confirmation for a path, offering the listed actions.
/// </summary>
public sealed record ConfirmRequest(
    string Title,
    string Message,
    string Path,
    string ConfirmClass,
    IReadOnlyList<DecisionAction> Actions) : DecisionRequest(Title, Message)
{
    /// <summary>
    /// What the user sees when nothing has been chosen yet.
    /// </summary>
    public DecisionAction InitialAction { get; init; }

    /// <summary>
    /// The proceed button's label.
    /// </summary>
    public string? ProceedLabel { get; init; }

    /// <summary>Whether this confirmation offers the apply-to-all box.</summary>
    public bool OffersApplyToAll { get; init; } = true;

    /// <summary>
    /// Prefixed like the error and conflict keys, so a confirm class may share a name with an error
    /// class without colliding.
    /// </summary>
    public override string ClassKey => $"confirm-{ConfirmClass}";
}
