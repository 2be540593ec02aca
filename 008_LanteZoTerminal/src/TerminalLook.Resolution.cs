using LanteZo.Themes;
using Terminal.Gui.ViewBase;

namespace LanteZo.Terminal;

/// <summary>One resolution of the look: a theme applied to the declared facts.</summary>
internal sealed class TerminalLook
{
    readonly Dictionary<TerminalRole, RoleStyle>? _styles;

    /// <summary>
    /// Built from default inputs so a look exists before Start runs.
    /// </summary>
    internal static TerminalLook Current { get; set; } = Build(new LookInputs());

    TerminalLook(LookInputs inputs, string themeId, string themeName, LookKind kind,
        PaintedTheme? painted, Dictionary<TerminalRole, RoleStyle>? styles, List<string> notes)
    {
        Inputs = inputs;
        ThemeId = themeId;
        ThemeName = themeName;
        Kind = kind;
        Painted = painted;
        _styles = styles;
        Notes = notes;
        // The painted theme decides for itself. On the ANSI table, monochrome included, it follows
        // whether Error is drawn reversed. This is false only when neither is given.
        ErrorAsChip = painted?.ErrorAsChip ?? styles is not null && styles[TerminalRole.Error].Reverse;
        // Without a painted theme, the status line follows the page.
        ErrorAsChipOnStatus = painted?.ErrorAsChipOnStatus ?? ErrorAsChip;
    }

    internal LookInputs Inputs { get; }

    internal string ThemeId { get; }

    internal string ThemeName { get; }

    internal LookKind Kind { get; }

    /// <summary>The painted rows of a truecolor theme, null on the ANSI path.</summary>
    internal PaintedTheme? Painted { get; }

    internal TerminalColorDepth Depth => Inputs.Depth.Depth;

    /// <summary>The background committed at start. OSC 11 can revise it afterward (<see cref="TerminalLookHost.BackgroundAnswered"/>).</summary>
    internal bool Light => Inputs.Light;

    internal GlyphTier Tier => Inputs.Tier;

    internal LsColors? LsColors => Inputs.LsColors;

    /// <summary>
    /// Whether an Error reaches the screen colorless: <see cref="RoleStyle.Reverse"/>
    /// through the ANSI table, or a theme's own chip.
    /// </summary>
    internal bool ErrorAsChip { get; }

    /// <summary>
    /// Whether an Error on the <b>status line</b> reaches the screen colorless: the
    /// ANSI reverse or a painted chip.
    /// </summary>
    internal bool ErrorAsChipOnStatus { get; }

    /// <summary>What the look is, in the order it is told: theme, the background that was measured, the glyph tier, per-region fallbacks.</summary>
    internal IReadOnlyList<string> Notes { get; }

    /// <summary>Whether the screen keeps to 16 colors: every look but a painted one.</summary>
    internal bool Force16Colors => Kind != LookKind.Painted;

    /// <summary>The style a role paints in, foregrounds adapted to the resolved ground.</summary>
    internal RoleStyle Style(TerminalRole role, TerminalRegion region = TerminalRegion.Page)
        => Painted?.Style(role, region) ?? _styles![role];

    /// <summary>The style a grid row paints in: <c>LS_COLORS</c> first, the file-type role after.</summary>
    internal RoleStyle LsStyle(int entryIndex, TerminalRole typeRole,
        TerminalRegion region = TerminalRegion.Page)
    {
        var role = Style(typeRole, region);
        // A missing LS_COLORS, an index out of range or a monochrome look gives the file-type role
        // unchanged.
        if (LsColors is not { } ls || entryIndex < 0 || entryIndex >= ls.Entries.Count
            || Kind == LookKind.Monochrome)
        {
            return role;
        }
        var entry = ls.Entries[entryIndex];

        // A painted theme takes a truecolor or cube color only where it passes the
        // theme's legibility floor, else keeps the role. On the ANSI table a truecolor
        // or cube color keeps the role's color and lends its attributes; a named color
        // that would vanish into the ground is dropped.
        if (Kind == LookKind.Painted && Painted is { } painted)
        {
            Rgb? cubeish = entry.TrueColor;
            // Only indexes 16 to 255 are converted to RGB. A basic index 0 to 15 has no RGB here,
            // so a painted theme keeps the role for it.
            if (cubeish is null && entry.Index is >= 16 and <= 255)
            {
                cubeish = LsColors.Xterm256(entry.Index.Value);
            }
            if (cubeish is { } cube && painted.FileTypeColorPasses(cube))
            {
                return role with
                {
                    Foreground = TermColor.From(cube),
                    Bold = entry.Bold,
                    Italic = entry.Italic,
                };
            }
            return role;
        }
        // On the 16-color path a truecolor or 256-color entry cannot be shown. Bold adds to the
        // role's bold, while italic is taken from the entry outright.
        if (entry.TrueColor is not null || entry.Index is { } cubeOrAnsi and >= 16)
        {
            return role with { Bold = role.Bold || entry.Bold, Italic = entry.Italic };
        }
        var index = entry.Index;
        // These are the indexes treated as matching the ground: 0 and 8 on dark, 7 and 15 on
        // light. Dropping one leaves the default foreground.
        if (index is not null && ((!Light && index is 0 or 8) || (Light && index is 7 or 15)))
        {
            index = null;
        }
        // An entry that set a background only gets its own color where the foreground index passes
        // against the ground. Otherwise it gets the role's style.
        if (entry.HadBackground)
        {
            if (index is not { } bg || !PassesAnsi(bg))
            {
                return role;
            }
        }
        // The background is always the default. An entry's own background is never drawn.
        TermColor color = index is { } b ? TermColor.Index(b) : TermColor.Default;
        return new RoleStyle(color, TermColor.Default, entry.Bold, false, false, entry.Italic);
    }

    bool PassesAnsi(int index)
    {
        // Without a measured palette an index is judged by its class. With one, it is judged by
        // its measured RGB, and an index the palette has no RGB for fails.
        if (Inputs.Measured is not { } measured)
        {
            return AnsiTheme.PassesClass(index, Light);
        }
        if (measured[index] is { } rgb)
        {
            return AnsiTheme.Passes(rgb, measured);
        }
        return false;
    }

    /// <summary>Resolve the inputs a terminal declared into a look, recording every fallback as a note.</summary>
    internal static TerminalLook Build(LookInputs inputs)
    {
        var notes = new List<string>();
        // The theme's warning comes first so the notes keep the order Notes promises.
        if (inputs.Theme.Warning is { } warning)
        {
            notes.Add(warning);
        }
        var tokens = inputs.Theme.Tokens;
        string themeId = inputs.Theme.Id;
        string themeName = inputs.Theme.DisplayName;
        // System becomes a concrete theme here, so ThemeId and ThemeName name the resolved theme,
        // not System.
        if (inputs.Theme.IsSystem)
        {
            var (resolved, why) = ResolveSystem(inputs);
            tokens = resolved;
            themeId = resolved.Name;
            themeName = resolved.DisplayName;
            notes.Add($"System chose {resolved.DisplayName} ({why}).");
        }
        notes.Add($"Background: {(inputs.Light ? "light" : "dark")} ({BackgroundText(inputs.Background)}).");
        notes.Add($"Glyphs: {inputs.Tier.ToString().ToLowerInvariant()} ({inputs.TierReason}).");
        notes.Add($"Names: right-to-left letters {inputs.RightToLeft}; ambiguous characters {(inputs.AmbiguousWide ? "two cells wide, as the terminal answered." : "one cell wide.")}");

        // Checked before the tokens, so a painted theme at monochrome depth still gets attributes
        // only.
        if (inputs.Depth.Depth == TerminalColorDepth.Monochrome)
        {
            notes.Add("Monochrome: attributes only.");
            return new TerminalLook(inputs, themeId, themeName, LookKind.Monochrome, null,
                AnsiTheme.Monochrome(), notes);
        }
        // A painted theme is only painted at truecolor. At any other depth it falls through to the
        // ANSI table, with a note saying why.
        if (tokens is not null && inputs.Depth.Depth == TerminalColorDepth.TrueColor)
        {
            var painted = new PaintedTheme(tokens);
            notes.Add(themeName + " painted at truecolor.");
            // Built-in sets in ThemeTokens.All report no fallbacks; only other token sets do.
            if (!ThemeTokens.All.Contains(tokens) && FallBacks(painted) is { Count: > 0 } fallbacks)
            {
                notes.Add("Fallbacks: " + string.Join(", ", fallbacks) + ".");
            }
            return new TerminalLook(inputs, themeId, themeName, LookKind.Painted, painted, null, notes);
        }
        if (tokens is not null)
        {
            notes.Add(themeName + " is drawn with the ANSI table at "
                + ColorDepthDetection.Name(inputs.Depth.Depth) + " colors: painted themes need truecolor.");
        }
        // The third argument is true only for Windows Terminal with no measured palette.
        var styles = AnsiTheme.Styles(inputs.Light, inputs.Measured,
            inputs.WindowsTerminal && inputs.Measured is null, notes);
        if (inputs.LsColors is not null)
        {
            notes.Add("LS_COLORS applies.");
        }
        return new TerminalLook(inputs, themeId, themeName, LookKind.Ansi, null, styles, notes);
    }

    /// <summary>Which roles of a painted set the character grid could not show, and in what it shows them instead.</summary>
    internal static List<string> FallBacks(PaintedTheme painted)
    {
        var notes = new List<string>();
        foreach (var (role, fallback) in painted.Resolution)
        {
            // Only these fallback kinds are listed; any other resolution is left out of the note.
            if (fallback == "Text" || fallback == "bold" || fallback == "chip" || fallback == "reverse"
                || fallback.StartsWith("marker", StringComparison.Ordinal))
            {
                notes.Add(role + " (" + fallback + ")");
            }
        }
        return notes;
    }

    static string BackgroundText(BackgroundSource source) => source switch
    {
        BackgroundSource.Osc11 => "the terminal's OSC 11 answer",
        BackgroundSource.ColorFgBg => "COLORFGBG",
        BackgroundSource.ConsoleTable => "the console's color table",
        _ => "no answer, dark assumed",
    };

    /// <summary>The painted theme System resolves to: high contrast, then the declared background, then the system's setting.</summary>
    internal static (ThemeTokens Theme, string Why) ResolveSystem(LookInputs inputs)
    {
        // High contrast outranks a declared background, but only in a local session.
        if (inputs.LocalSession && inputs.System is { HighContrast: true })
        {
            return (ThemeTokens.HighContrast, "the system's high contrast is on");
        }
        // Any declared background outranks the system's dark setting. Default means nothing was
        // declared.
        if (inputs.Background is BackgroundSource.Osc11 or BackgroundSource.ColorFgBg or BackgroundSource.ConsoleTable)
        {
            return (inputs.Light ? ThemeTokens.Classic : ThemeTokens.ClassicDark, BackgroundText(inputs.Background));
        }
        if (inputs.LocalSession && inputs.System is { Dark: { } dark })
        {
            return (dark ? ThemeTokens.ClassicDark : ThemeTokens.Classic, "the system's " + (dark ? "dark" : "light") + " setting");
        }
        // Nothing declared and no system answer: dark.
        return (ThemeTokens.ClassicDark, "nothing said otherwise");
    }
}

/// <summary>
/// The shell's side of the theme system: the options, the environment, the theme file,
/// the console's color table, <c>LS_COLORS</c>, the glyph tier and the system appearance,
/// one resolution of all of it, and the repaint when that resolution changes.
/// </summary>
internal static class TerminalLookHost
{
    static readonly object Gate = new();
    static bool _started;

    /// <summary>Everything the look was resolved from.</summary>
    internal static LookInputs Inputs { get; private set; } = new();

    internal static ColorDepthDetection Depth { get; private set; }
        = new(TerminalColorDepth.Colors16, 11, "no signal");

    /// <summary>The persisted <c>terminal-theme.json</c>; defaults until <see cref="Start"/> fills it.</summary>
    internal static TerminalThemeState ThemeFile { get; private set; } = new();

    internal static string? ColorsOption { get; set; }

    internal static string? ThemeOption { get; set; }

    /// <summary>Where the choice is saved, for the Controls page's hint.</summary>
    internal static string? ThemeFilePath { get; private set; }

    /// <summary>Why the theme file did not load, if it did not.</summary>
    internal static string? ThemeFileProblem { get; private set; }

    /// <summary>Whether the terminal was asked for its background; set by the terminal launch.</summary>
    internal static bool BackgroundAsked { get; set; }

    /// <summary>Take the theme, color and charset options out of the arguments and return the rest.</summary>
    internal static string[] TakeOptions(string[] args)
    {
        var rest = new List<string>(args.Length);
        for (int i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // The = form needs a value. A bare "--theme=" matches nothing and stays among the
            // remaining arguments. A later occurrence overrides an earlier one.
            if (arg.StartsWith("--theme=", StringComparison.Ordinal) && arg.Length > 8)
            {
                ThemeOption = arg[8..];
            }
            else if (arg.StartsWith("--colors=", StringComparison.Ordinal) && arg.Length > 9)
            {
                ColorsOption = arg[9..];
            }
            else if (arg == "--theme" && i + 1 < args.Length && args[i + 1].Length > 0)
            {
                ThemeOption = args[++i];
            }
            else if (arg == "--colors" && i + 1 < args.Length && args[i + 1].Length > 0)
            {
                ColorsOption = args[++i];
            }
            else if (arg.StartsWith("--charset=", StringComparison.Ordinal) && arg.Length > 10)
            {
                TerminalText.CharsetOption = arg[10..];
            }
            else if (arg == "--charset" && i + 1 < args.Length && args[i + 1].Length > 0)
            {
                TerminalText.CharsetOption = args[++i];
            }
            else
            {
                rest.Add(arg);
            }
        }
        return [.. rest];
    }

    /// <summary>Read everything once, before the application starts.</summary>
    internal static void Start(ITerminalSessionPaths paths)
    {
        lock (Gate)
        {
            // Only the first call reads. A later call returns at once.
            if (_started)
            {
                return;
            }
            _started = true;
        }
        Func<string, string?> env = Environment.GetEnvironmentVariable;
        Depth = ColorDepthDetector.Current(ColorsOption);
        ThemeFilePath = TerminalThemes.PathBeside(paths.KeyOverridesPath);
        ThemeFile = TerminalThemes.Load(ThemeFilePath, out var themeProblem);
        ThemeFileProblem = themeProblem;
        var settingsFolder = Path.GetDirectoryName(paths.KeyOverridesPath);
        var choice = TerminalThemes.Choose(ThemeOption, env, ThemeFile, () => TerminalThemes.DesktopTheme(settingsFolder));
        var charset = TerminalText.CharsetOption;
        // An unrecognized charset is reported and startup goes on without it.
        if (charset is not null && TerminalText.CharsetOverride(charset, null) is null)
        {
            // A failing stderr does not stop startup.
            try { Console.Error.WriteLine("lantezo-tui: --charset takes utf-8 or ascii; " + TerminalText.Evidence(charset) + " is ignored."); }
            catch (IOException) { }
        }
        if (choice.Warning is { } themeWarning)
        {
            try { Console.Error.WriteLine("lantezo-tui: " + TerminalText.Evidence(themeWarning)); }
            catch (IOException) { }
        }
        bool windows = OperatingSystem.IsWindows();
        bool hiddenHost = WindowsConsole.IsHiddenPseudoConsole(env);
        var (tier, tierWhy) = TerminalGlyphs.Detect(env, TerminalText.LocaleIsUtf8(), windows, hiddenHost);
        TerminalGlyphs.Tier = tier;
        TerminalGlyphs.LinuxConsole = env("TERM") == "linux";
        var (direction, directionWhy) = TerminalModes.DetectRightToLeft(env);
        TerminalText.RightToLeft = direction;
        // Only the ASCII tier forces ASCII-only text. Other tiers leave the flag as it was.
        if (tier == GlyphTier.Ascii)
        {
            TerminalText.AsciiOnly = true;
        }
        // && binds tighter than ||. Example: WT_SESSION set outside a multiplexer gives true, and
        // a hidden pseudo console gives true anywhere.
        bool overlay = !ColorDepthDetector.InsideMultiplexer(env)
            && !string.IsNullOrEmpty(env("WT_SESSION"))
            || hiddenHost;
        var source = BackgroundSource.Default;
        bool light = false;
        // COLORFGBG is read first so the console table below overrides it. OSC 11 overrides both
        // later through BackgroundAnswered.
        if (LightBackground(env("COLORFGBG")) is { } colorfgbgLight)
        {
            light = colorfgbgLight;
            source = BackgroundSource.ColorFgBg;
        }
        TerminalPalette? measured = null;
        // The console table is only read for a local conhost and not at monochrome. When read, it
        // decides light or dark from its own colors.
        if (Depth.Depth != TerminalColorDepth.Monochrome && WindowsConsole.IsLocalConhost(env)
            && WindowsConsole.ReadColorTable() is { } table)
        {
            measured = new TerminalPalette("the console's color table",
                Rgb.FromPacked(table.Foreground), Rgb.FromPacked(table.Background),
                [.. table.Colors.Select(color => (Rgb?)Rgb.FromPacked(color))]);
            light = measured.IsLight;
            source = BackgroundSource.ConsoleTable;
        }
        // LS_COLORS is off when the theme file says "off" in any case, or at monochrome.
        LsColors? lsColors = ThemeFile.LsColors.Equals("off", StringComparison.OrdinalIgnoreCase)
            || Depth.Depth == TerminalColorDepth.Monochrome
            ? null : LsColors.FromEnvironment(env, OperatingSystem.IsMacOS());
        Rebuild(new LookInputs
        {
            Theme = choice,
            Depth = Depth,
            Light = light,
            Background = source,
            Measured = measured,
            WindowsTerminal = overlay,
            LsColors = lsColors,
            Tier = tier,
            TierReason = tierWhy,
            RightToLeft = (direction == RightToLeftNames.Escape ? "escaped" : "put in order by LanteZo") + " (" + directionWhy + ")",
            LocalSession = !ColorDepthDetector.InsideSsh(env),
        });
        // The system appearance is only read when System is chosen and the session is not over
        // SSH.
        if (choice.IsSystem && Inputs.LocalSession)
        {
            ReadSystemAppearance();
        }
    }

    /// <summary>
    /// Read the system's appearance off the UI thread, bounded to a second, and rebuild
    /// with it when it comes back.
    /// </summary>
    static void ReadSystemAppearance()
    {
        // Not awaited. A null result, which includes running past the second, leaves the inputs as
        // they are.
        _ = Task.Run(async () =>
        {
            var result = await SystemAppearanceReader.ReadAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            if (result is { } appearance)
            {
                Update(inputs => inputs with
                {
                    System = new SystemAppearance(appearance.HighContrast, appearance.Dark),
                });
            }
        });
    }

    /// <summary>The terminal declared the background: OSC 11 outranks every coarser guess.</summary>
    internal static void BackgroundAnswered(bool light)
    {
        // Returns the same instance when OSC 11 already said the same thing, so repeated answers
        // do not repaint.
        Update(inputs => inputs.Background == BackgroundSource.Osc11 && inputs.Light == light
            ? inputs
            : inputs with { Light = light, Background = BackgroundSource.Osc11 });
    }

    /// <summary>
    /// The terminal reported that it draws East Asian Ambiguous characters two cells wide
    /// (<see cref="TerminalText.AmbiguousWide"/>).
    /// </summary>
    internal static void AmbiguousWideAnswered()
    {
        TerminalText.AmbiguousWide = true;
        // Cjk and Narrow tiers already take the width into account, so only the flag changes.
        if (Inputs.Tier is GlyphTier.Cjk or GlyphTier.Narrow)
        {
            Update(inputs => inputs with { AmbiguousWide = true });
            return;
        }
        // Any other tier is raised to Narrow, with the reason said.
        var reason = "the terminal draws East Asian Ambiguous characters wide"
            + (Inputs.TierReason.StartsWith("LANTEZO_GLYPHS=", StringComparison.Ordinal)
                ? ", over " + Inputs.TierReason : "");
        // Set before Update, so the glyph tier and the look agree once Changed fires.
        TerminalGlyphs.Tier = GlyphTier.Narrow;
        Update(inputs => inputs with { Tier = GlyphTier.Narrow, TierReason = reason, AmbiguousWide = true });
    }

    /// <summary>Make a theme the active one and save the choice: the picker's entry point.</summary>
    internal static string? Choose(string id)
    {
        var file = ThemeFile;
        var choice = TerminalThemes.Named(id, file, "terminal-theme.json");
        // An explicit choice stops following the desktop.
        file.Theme = choice.Id;
        file.FollowDesktop = false;
        ThemeFile = file;
        // Applied before saving, so a failed save still leaves the theme active. The return value
        // is the save problem, or null when the save succeeded.
        Update(inputs => inputs with { Theme = choice });
        // The appearance is only read if no earlier read has filled it.
        if (choice.IsSystem && Inputs.LocalSession && Inputs.System is null)
        {
            ReadSystemAppearance();
        }
        return TerminalThemes.Save(ThemeFilePath, file, out var problem) ? null : problem;
    }

    /// <summary>Draw a theme without choosing it: the picker's preview.</summary>
    internal static void Preview(string id)
        => Update(inputs => inputs with { Theme = TerminalThemes.Named(id, ThemeFile, "the picker's preview") });

    /// <summary>Put back the theme the view had when it opened, exactly.</summary>
    internal static void Restore(ThemeChoice choice)
        => Update(inputs => inputs with { Theme = choice });

    /// <summary>Which flag or variable is deciding the theme now, for the picker's hint line.</summary>
    internal static string? Override => ThemeOption is not null
        ? "--theme"
        : string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LANTEZO_THEME"))
            ? null : "LANTEZO_THEME";

    /// <summary>Change the inputs and repaint; nothing repaints when nothing moved.</summary>
    internal static void Update(Func<LookInputs, LookInputs> change)
    {
        lock (Gate)
        {
            var next = change(Inputs);
            // Any inputs with expression makes a new instance, so any such change rebuilds and
            // repaints even when every value is equal; a change that should do nothing must return
            // the instance it was given.
            if (ReferenceEquals(next, Inputs))
            {
                return;
            }
            Rebuild(next);
        }
        // Raised outside the lock and on the caller's thread, which is a pool thread when the
        // system appearance arrives.
        Changed?.Invoke();
    }

    /// <summary>Fires after the look changed; the shell repaints the chrome.</summary>
    internal static event Action? Changed;

    static void Rebuild(LookInputs inputs)
    {
        Inputs = inputs;
        TerminalLook.Current = TerminalLook.Build(inputs);
    }

    /// <summary>
    /// Whether <c>COLORFGBG</c> declares a light background: its last field is the
    /// terminal's background, light for 7 and 15, dark for 0 to 6 and 8, and unknown
    /// where it is absent or anything else.
    /// </summary>
    internal static bool? LightBackground(string? colorFgBg)
    {
        // The last field is the background. For example, "15;0" gives false, "0;15" gives true,
        // "15" alone gives null, and "0;default" gives null.
        var fields = colorFgBg?.Split(';');
        if (fields is not { Length: >= 2 })
        {
            return null;
        }
        return fields[^1].Trim() switch
        {
            "15" or "7" => true,
            "0" or "1" or "2" or "3" or "4" or "5" or "6" or "8" => false,
            _ => null,
        };
    }

    /// <summary>Reset the process-wide look to a fresh state; for tests.</summary>
    /// <remarks><paramref name="inputs"/> and <paramref name="themeFile"/> install what
    /// the host would have read itself.</remarks>
    internal static void ResetForTests(
        LookInputs? inputs = null,
        TerminalThemeState? themeFile = null)
    {
        lock (Gate)
        {
            // Depth, ThemeFilePath and ThemeFileProblem keep their values, and Changed keeps its
            // subscribers.
            _started = false;
            BackgroundAsked = false;
            ColorsOption = null;
            ThemeOption = null;
            ThemeFile = themeFile ?? new TerminalThemeState();
            Rebuild(inputs ?? new LookInputs());
        }
    }
}
