namespace LanteZo.Terminal;

/// <summary>
/// The window the terminal runs in, as its environment names it, and the keys it keeps for
/// itself: those never reach LanteZo, so Help and the key row speak of their plain routes instead.
/// </summary>
internal sealed class TerminalHost
{
    private readonly HashSet<string> _takes;

    private TerminalHost(string name, bool known, IEnumerable<string> takes, bool optionTypesCharacters)
    {
        Name = name;
        Known = known;
        _takes = new HashSet<string>(takes, StringComparer.OrdinalIgnoreCase);
        OptionTypesCharacters = optionTypesCharacters;
    }

    internal string Name { get; }

    /// <summary>Whether the window was identified at all; over SSH it usually is not.</summary>
    internal bool Known { get; }

    /// <summary>The chords the window keeps for itself.</summary>
    internal IReadOnlyCollection<string> Takes => _takes;

    /// <summary>Whether Option types characters rather than sending Alt (macOS terminals by default).</summary>
    internal bool OptionTypesCharacters { get; }

    /// <summary>Set once an Alt chord has arrived, which shows Option does send Alt after all.</summary>
    internal bool AltArrived { get; set; }

    internal bool IsTaken(string chord) => _takes.Contains(chord);

    /// <summary>The chords of a key legend (separated by blanks or slashes) that the window keeps.</summary>
    internal IEnumerable<string> TakenChordsIn(string keyText) =>
        keyText.Split([' ', '/'], StringSplitOptions.RemoveEmptyEntries).Where(IsTaken);

    /// <summary>
    /// A sentence with the routes the window keeps taken out: "F1 or ? opens Help" reads
    /// "? opens Help" where F1 is kept.
    /// </summary>
    internal string Advertise(string text)
    {
        foreach (var chord in _takes)
        {
            text = text.Replace(chord + " or ", "", StringComparison.Ordinal)
                .Replace(" or " + chord, "", StringComparison.Ordinal);
        }
        return text;
    }

    /// <summary>
    /// The window this process runs in, from its environment. With the kitty keyboard protocol on,
    /// the keys a window keeps for its own shortcuts are the same, but Ctrl+I and Ctrl+J arrive as
    /// themselves.
    /// </summary>
    internal static TerminalHost Current(bool kittyKeyboard) => Detect(Environment.GetEnvironmentVariable, kittyKeyboard);

    internal static TerminalHost Detect(Func<string, string?> env, bool kittyKeyboard)
    {
        var program = env("TERM_PROGRAM") ?? "";
        string[] legacy = kittyKeyboard ? [] : ["Ctrl+I", "Ctrl+M"];
        if (program == "Apple_Terminal")
            return new("macOS Terminal", true, [.. legacy, "Home", "End", "PageUp", "PageDown", "Cmd+Q"], true);
        if (program == "iTerm.app")
            return new("iTerm2", true, [.. legacy, "Cmd+Q"], true);
        if (program.Equals("vscode", StringComparison.OrdinalIgnoreCase))
            return new("the VS Code terminal", true, [.. legacy, "Ctrl+P", "Ctrl+Shift+P", "Ctrl+G", "Ctrl+J", "F1"], false);
        if (ColorDepthDetector.InsideMultiplexer(env))
            return new(env("TMUX") is { Length: > 0 } ? "tmux" : "screen", true,
                [.. legacy, env("TMUX") is { Length: > 0 } ? "Ctrl+B" : "Ctrl+A"], false);
        if (!string.IsNullOrEmpty(env("WT_SESSION")))
            return new("Windows Terminal", true, [.. legacy, "Alt+Enter", "F11", "Ctrl+Shift+T", "Ctrl+Shift+W", "Ctrl+Tab"], false);
        if (!string.IsNullOrEmpty(env("KONSOLE_VERSION")))
            return new("Konsole", true, [.. legacy, "Ctrl+Shift+T", "Ctrl+Shift+W", "Shift+PageUp", "Shift+PageDown"], false);
        if (!string.IsNullOrEmpty(env("VTE_VERSION")))
            return new("a VTE terminal (GNOME Terminal and others)", true, [.. legacy, "F10", "F11", "Ctrl+Shift+T", "Ctrl+Shift+W"], false);
        if (!string.IsNullOrEmpty(env("KITTY_WINDOW_ID")))
            return new("kitty", true, ["Ctrl+Shift+T", "Ctrl+Shift+W", "Ctrl+Shift+Enter"], false);
        if (!string.IsNullOrEmpty(env("XTERM_VERSION")))
            return new("xterm", true, legacy, false);
        if (env("TERM") == "linux")
            return new("the Linux console", true, ["Alt+Left", "Alt+Right", "Ctrl+Alt+Delete"], false);
        return new("an unidentified terminal", false, legacy, false);
    }
}
