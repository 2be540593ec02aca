using LanteZo.Core.Commands;

namespace LanteZo.Terminal;

internal sealed partial class TerminalReplyGuard
{
    /// <summary>
    /// A key event from Terminal.Gui: its chord and the text it typed.
    /// </summary>
    internal sealed record KeyInput(KeyChord Chord, string Text) : Input;
}
