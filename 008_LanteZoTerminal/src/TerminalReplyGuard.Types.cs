
namespace LanteZo.Terminal;

internal sealed partial class TerminalReplyGuard
{
    /// <summary>
    /// One input from Terminal.Gui: either a key event or text that reached no key event.
    /// </summary>
    internal abstract record Input
    {
    }
}
