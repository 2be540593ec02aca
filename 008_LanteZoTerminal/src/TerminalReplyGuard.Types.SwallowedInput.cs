
namespace LanteZo.Terminal;

internal sealed partial class TerminalReplyGuard
{
    /// <summary>
    /// Raw text that arrived without a key event.
    /// </summary>
    internal sealed record SwallowedInput(string Text) : Input;
}
