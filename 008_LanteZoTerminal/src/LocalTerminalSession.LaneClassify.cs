namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// What a lane check's outcome means for the question: no error is an answer; a check stopped
    /// by its deadline is a folder that did not answer; any other failure is told with its reason,
    /// once naming the path and once without it.
    /// </summary>
    private static LaneProblem? Classify(Exception? error, string path) => error switch
    {
        null => null,
        OperationCanceledException => DidNotAnswer(path),
        _ => new LaneProblem(
            TerminalText.PathEvidence(path) + " could not be checked: " + TerminalText.Evidence(TerminalText.Reason(error)) + " Nothing was done.",
            "The folder could not be checked: " + TerminalText.Evidence(TerminalText.Reason(error)) + " Nothing was done."),
    };
}
