/*
 * Colour depth is chosen by an ordered series of numbered steps, and the first step that matches
 * wins: an explicit choice, then NO_COLOR, then truecolor signals, then TERM ending in -256color,
 * and finally 16 colours. The environment lookup, the probes and the Windows flag are parameters,
 * so tests can pass their own; Current supplies the real ones. The resulting record keeps the
 * winning step, its signal, any force variable that was seen, and a note about an ignored value,
 * and Describe turns these into one line.
 */
namespace LanteZo.Terminal;

/// <summary>The colour detector's output for one process decision.</summary>
internal sealed record ColorDepthDetection(
    TerminalColorDepth Depth,
    int Step,
    string Signal,
    string? ForceColor = null,
    bool AskRgb = false,
    string? Problem = null)
{
    /// <summary>The detected depth's word as diagnostics and --selftest report it.</summary>
    internal static string Name(TerminalColorDepth depth) => depth switch
    {
        TerminalColorDepth.TrueColor => "truecolor",
        TerminalColorDepth.Colors256 => "256",
        TerminalColorDepth.Colors16 => "16",
        _ => "none"
    };

    /// <summary>Diagnostics' one-line reading of the decision.</summary>
    internal string Describe()
        => $"Colors: {Name(Depth)} (step {Step}: {Signal})" +
            (ForceColor is null ? "" : $"; {ForceColor} is noted, it cannot raise the depth") +
            (Problem is null ? "" : $"; {Problem}");
}

/// <summary>Pure detection of terminal colour depth with deterministic test probes.</summary>
internal static class ColorDepthDetector
{
    internal const int WindowsTrueColorBuild = 15063;

    /// <summary>The depth that a colours word names, or null when it names none.</summary>
    internal static TerminalColorDepth? ParseChoice(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "none" => TerminalColorDepth.Monochrome,
            "16" => TerminalColorDepth.Colors16,
            "256" => TerminalColorDepth.Colors256,
            "truecolor" => TerminalColorDepth.TrueColor,
            _ => null
        };

    /// <summary>Whether a force variable is set to anything but empty, 0 or false.</summary>
    internal static bool ForceSet(string? value)
        => !string.IsNullOrEmpty(value) && value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the program runs inside tmux or screen.</summary>
    internal static bool InsideMultiplexer(Func<string, string?> env)
    {
        // A missing TERM becomes empty, so it matches none of the prefixes below.
        var term = env("TERM") ?? "";
        // Matching is ordinal and case-sensitive, so TERM=screen-256color counts but TERM=Screen
        // does not.
        return Has(env, "TMUX") || Has(env, "STY") || term.StartsWith("screen", StringComparison.Ordinal)
            || term.StartsWith("tmux", StringComparison.Ordinal);
    }

    /// <summary>Whether the program runs inside screen rather than tmux.</summary>
    internal static bool InsideScreen(Func<string, string?> env)
        => Has(env, "STY") || (!Has(env, "TMUX") && (env("TERM") ?? "").StartsWith("screen", StringComparison.Ordinal));

    /// <summary>
    /// A non-empty value in any one of the three variables marks SSH. It skips the Windows probe
    /// and changes the fallback reason.
    /// </summary>
    internal static bool InsideSsh(Func<string, string?> env)
        => Has(env, "SSH_CONNECTION") || Has(env, "SSH_CLIENT") || Has(env, "SSH_TTY");

    internal static ColorDepthDetection Current(string? colorsOption)
        => Detect(Environment.GetEnvironmentVariable, colorsOption, SystemColorDepthProbes.Instance,
            OperatingSystem.IsWindows());

    /// <summary>
    /// Each step returns at once. Problem carries the first ignored option value, if there is one.
    /// </summary>
    internal static ColorDepthDetection Detect(
        Func<string, string?> env,
        string? colorsOption,
        IColorDepthProbes probes,
        bool windows)
    {
        string? problem = null;
        // --colors takes precedence over LANTEZO_COLORS. An unreadable value is noted and
        // detection goes on.
        if (colorsOption is not null)
        {
            // ParseChoice trims and lowercases, so "--colors= 256 " gives Colors256 at step 1.
            // Problem stays null here because nothing was ignored yet.
            if (ParseChoice(colorsOption) is { } choice)
                return new ColorDepthDetection(choice, 1, "--colors=" + ColorDepthDetection.Name(choice));
            problem = $"--colors={colorsOption} is not none, 16, 256 or truecolor and was ignored";
        }

        var variable = env("LANTEZO_COLORS");
        // An empty LANTEZO_COLORS counts as unset and raises no problem.
        if (variable is { Length: > 0 })
        {
            if (ParseChoice(variable) is { } choice)
                return new ColorDepthDetection(choice, 1,
                    "LANTEZO_COLORS=" + ColorDepthDetection.Name(choice), Problem: problem);
            // The ??= keeps the --colors message when both values are unreadable.
            problem ??= $"LANTEZO_COLORS={variable} is not none, 16, 256 or truecolor and was ignored";
        }

        // NO_COLOR wins over everything except an explicit choice, and any force variable is not
        // recorded here.
        if (Has(env, "NO_COLOR")) return new ColorDepthDetection(TerminalColorDepth.Monochrome, 2, "NO_COLOR",
            Problem: problem);

        // The name is only noted and never changes the depth. For example, FORCE_COLOR=0 with
        // CLICOLOR_FORCE=1 notes CLICOLOR_FORCE.
        var force = ForceSet(env("FORCE_COLOR")) ? "FORCE_COLOR" : ForceSet(env("CLICOLOR_FORCE")) ? "CLICOLOR_FORCE" : null;

        var multiplexer = InsideMultiplexer(env);
        var term = env("TERM") ?? "";
        // Inside tmux or screen, COLORTERM and WT_SESSION are skipped. The match is exact, so
        // COLORTERM=TrueColor does not count.
        if (!multiplexer &&
            env("COLORTERM") is "truecolor" or "24bit")
            return new ColorDepthDetection(TerminalColorDepth.TrueColor, 4,
                "COLORTERM=" + env("COLORTERM"), force, Problem: problem);

        if (!multiplexer && Has(env, "WT_SESSION"))
            return new ColorDepthDetection(TerminalColorDepth.TrueColor, 5, "WT_SESSION", force,
                Problem: problem);

        // Step 7 asks Windows only for a local console. SSH must keep trusting the client environment.
        var ssh = InsideSsh(env);
        if (windows && !ssh && probes.WindowsConsoleTrueColor(out var windowsSignal))
            return new ColorDepthDetection(TerminalColorDepth.TrueColor, 7, windowsSignal, force, AskRgb: false,
                Problem: problem);

        // For example, TERM=xterm-direct gives truecolor at step 8.
        if (term.EndsWith("-direct", StringComparison.Ordinal))
            return new ColorDepthDetection(TerminalColorDepth.TrueColor, 8, "TERM=" + term, force, Problem: problem);

        // Only a probe result of true counts, so a false or null reply falls through to the next
        // check.
        if (Has(env, "TMUX") && probes.TmuxClientRgb() is true)
            return new ColorDepthDetection(TerminalColorDepth.TrueColor, 8, "tmux client features list RGB", force,
                Problem: problem);

        // With an empty TERM the terminfo probe is never called, and source becomes the signal.
        if (term.Length > 0 && probes.TerminfoDirectColor(term, out var source) is true)
            return new ColorDepthDetection(TerminalColorDepth.TrueColor, 8, source, force, Problem: problem);

        // One value serves both step 9 and step 11. It is false inside screen, meaning STY is set,
        // or TERM starts with screen while TMUX is unset.
        var ask = !InsideScreen(env);
        if (term.EndsWith("-256color", StringComparison.Ordinal))
            return new ColorDepthDetection(TerminalColorDepth.Colors256, 9, "TERM=" + term, force, ask, problem);

        // SSH takes precedence in the wording. For example, TERM=xterm outside SSH gives
        // "TERM=xterm, no other signal".
        var reason = ssh ? "SSH session, no other signal"
            : term.Length > 0 ? "TERM=" + term + ", no other signal" : "no signal";
        return new ColorDepthDetection(TerminalColorDepth.Colors16, 11, reason, force, ask, problem);
    }

    /// <summary>
    /// An empty value counts the same as an unset one.
    /// </summary>
    private static bool Has(Func<string, string?> env, string name) => !string.IsNullOrEmpty(env(name));
}
