namespace LanteZo.Terminal;

/// <summary>The named keys as <see cref="TerminalKeyTranslation"/> spells them in a chord.</summary>
internal enum TerminalKey
{
    Enter,
    Escape,
    Tab,
    Back,
    Space,
    Up,
    Down,
    Left,
    Right,
    Home,
    End,
    PageUp,
    PageDown,
    Insert,
    Delete,
}

/// <summary>The chord names of the keys pages compare against, so a name is spelled once.</summary>
internal static class Keys
{
    internal const string Enter = nameof(TerminalKey.Enter);
    internal const string Escape = nameof(TerminalKey.Escape);
    internal const string Up = nameof(TerminalKey.Up);
    internal const string Down = nameof(TerminalKey.Down);
    internal const string Home = nameof(TerminalKey.Home);
    internal const string End = nameof(TerminalKey.End);
    internal const string PageUp = nameof(TerminalKey.PageUp);
    internal const string PageDown = nameof(TerminalKey.PageDown);
}
