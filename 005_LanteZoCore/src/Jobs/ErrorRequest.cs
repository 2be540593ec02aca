namespace LanteZo.Core.Jobs;

/// <summary>
/// A per-path failure the job cannot resolve itself: permission, a file in use, a path
/// error.
/// </summary>
public sealed record ErrorRequest(
    string Title,
    string Message,
    string Path,
    bool CanRetry,
    string ErrorClass) : DecisionRequest(Title, Message)
{
    /// <summary>
    /// The prefix keeps error keys apart from the conflict and confirm keys.
    /// </summary>
    public override string ClassKey => $"error-{ErrorClass}";
}
