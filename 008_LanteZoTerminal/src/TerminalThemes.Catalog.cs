using System.Globalization;
using System.Reflection;
using System.Text.Json;
using LanteZo.Core.State;
using LanteZo.Themes;

namespace LanteZo.Terminal;

/// <summary>
/// The terminal's catalog of themes: ANSI, which keeps the terminal's own colors, the built-ins from
/// LanteZo.Themes, System, and the user themes of terminal-theme.json, which lives beside
/// terminal-settings.json.
/// </summary>
internal static class TerminalThemes
{
    /// <summary>ANSI, the built-in themes, then System; ANSI and System are always <see cref="Ids"/>'s ends.</summary>
    internal static IReadOnlyList<string> Ids { get; } =
        new[] { AnsiId }.Concat(ThemeTokens.All.Select(t => t.Name)).Concat(new[] { SystemId }).ToArray();

    /// <summary>The string properties of <see cref="ThemeTokens"/> bar its names and description: the tokens a user theme may set.</summary>
    private static readonly PropertyInfo[] TokenProperties = typeof(ThemeTokens).GetProperties(BindingFlags.Instance | BindingFlags.Public)
        .Where(p => p.PropertyType == typeof(string) && p.Name is not ("Name" or "DisplayName" or "Description"))
        .ToArray();

    /// <summary>
    /// The picker's names in <paramref name="file"/>: ANSI and the built-ins, then the file's own themes
    /// in name order, then System -- a refused theme still lists, under its own name.
    /// </summary>
    internal static IReadOnlyList<string> PickerIds(TerminalThemeState file)
    {
        // Ids always ends with System, so dropping its last entry leaves ANSI and the built-ins,
        // and System is appended again after the user themes to stay last.
        var builtIn = Ids.Take(Ids.Count - 1).ToList();
        // A user theme whose name matches a built-in, ANSI or System is left out, since Named
        // resolves that name before it ever reaches the file's themes.
        return builtIn.Concat(file.Themes.Keys.Where(name => !IsBuiltIn(name))
            .Order(StringComparer.OrdinalIgnoreCase)).Append(SystemId).ToArray();
    }

    /// <summary>True for one of the built-ins, ANSI, and System and its old name.</summary>
    private static bool IsBuiltIn(string name)
    {
        var t = name.Trim();
        return t.Equals(AnsiId, StringComparison.OrdinalIgnoreCase)
            || t.Equals(SystemId, StringComparison.OrdinalIgnoreCase)
            || t.Equals("System (light or dark)", StringComparison.OrdinalIgnoreCase)
            || ThemeTokens.Find(t) is not null;
    }

    /// <summary>One picker line's name, a user theme marked as such, or as refused when it does not resolve.</summary>
    internal static string PickerName(string id, TerminalThemeState file)
    {
        if (Ids.Contains(id)) return DisplayName(id);
        var choice = Named(id, file, FileName);
        // Named falls back to ANSI when a user theme is refused, so an Id that differs from id
        // marks the row as refused.
        return choice.Tokens is { } tokens && choice.Id == id ? tokens.DisplayName + "  (user theme)" : id + "  (user theme, refused)";
    }

    /// <summary>One picker line's description; a user theme's names its file and any warning.</summary>
    internal static string PickerDescription(string id, TerminalThemeState file)
    {
        if (Ids.Contains(id)) return Description(id);
        var choice = Named(id, file, FileName);
        // The warning may hold the rejected tokens, the contrast note, or both joined by a space.
        return "A user theme from " + FileName + "." + (choice.Warning is { } warning ? " " + warning : "");
    }

    /// <summary>What a picker row says -- a built-in's full name for a person, or the name itself.</summary>
    internal static string DisplayName(string id) => id switch
    {
        AnsiId => "ANSI (the terminal's own colors)",
        SystemId => "System (light or dark)",
        _ => ThemeTokens.Find(id)?.DisplayName ?? id
    };

    /// <summary>The one line the picker shows a theme before it is chosen.</summary>
    internal static string Description(string id) => id switch
    {
        AnsiId => "Your terminal's colors and attributes; LanteZo never changes its palette.",
        SystemId => "Classic or Classic Dark from the terminal's background, High Contrast when the system asks for it.",
        _ => ThemeTokens.Find(id)?.Description ?? ""
    };

    /// <summary>terminal-theme.json, beside <c>terminal-settings.json</c>.</summary>
    internal const string FileName = "terminal-theme.json";

    /// <summary>The id of the theme that keeps the terminal's own colors.</summary>
    internal const string AnsiId = "ANSI";

    /// <summary>The id of the theme that follows the terminal's background.</summary>
    internal const string SystemId = "System";

    /// <summary>
    /// The path of <c>terminal-theme.json</c> in the folder <paramref name="keyOverridesPath"/> lives in,
    /// so the terminal's two files always travel together -- or <c>null</c> when there is no settings folder.
    /// </summary>
    internal static string? PathBeside(string? keyOverridesPath) =>
        keyOverridesPath is null ? null : Path.Join(Path.GetDirectoryName(keyOverridesPath), FileName);

    /// <summary>
    /// Reads <c>terminal-theme.json</c>: no settings folder, no file or an elevated session gives the
    /// defaults; a file that cannot be used gives the defaults and <paramref name="problem"/> saying why.
    /// </summary>
    internal static TerminalThemeState Load(string? path, out string? problem)
    {
        problem = null;
        if (path is null || ProcessAuthority.IsElevatedOrRoot) return new TerminalThemeState();
        var state = JsonFileStore.Load(path, TerminalThemeJsonContext.Default.TerminalThemeState, Schema,
            () => new TerminalThemeState(), out var status);
        problem = status switch
        {
            StateLoadStatus.Damaged or StateLoadStatus.DamagedMigrationConflict => FileName + " could not be read as JSON; the defaults are used and the file is kept.",
            StateLoadStatus.Unreadable => FileName + " could not be read; the defaults are used.",
            StateLoadStatus.TooLarge => FileName + " is too large to be a theme file; the defaults are used.",
            StateLoadStatus.FutureSchema => FileName + " was written by a newer LanteZo; it is read-only here.",
            _ => null,
        };
        return state;
    }

    // ----- Saving ----------------------------------------------------------------------------------------------

    /// <summary>terminal-theme.json's only schema number.</summary>
    internal const int Schema = 1;

    /// <summary>
    /// Writes <paramref name="state"/> to <c>terminal-theme.json</c> under the settings folder's own
    /// writer lock. No settings folder, an elevated session, a file of a newer schema or one that cannot
    /// be read, or a failed write leaves <paramref name="problem"/> saying so and refuses, so the theme
    /// the session already has is kept.
    /// </summary>
    internal static bool Save(string? path, TerminalThemeState state, out string? problem)
    {
        problem = null;
        if (path is null)
        {
            problem = "this session has no settings folder, so the theme is kept until LanteZo exits";
            return false;
        }
        // This is checked before the file is touched, so an elevated session never takes the
        // writer lock.
        if (ProcessAuthority.IsElevatedOrRoot)
        {
            problem = "an elevated or root session does not save settings, so the theme is kept until LanteZo exits";
            return false;
        }
        try
        {
            // verify runs only after the existing file has passed the schema check, and before the
            // new state is written.
            WorkspaceAutosaveSlot.WithShortWriterLock(path, verify =>
            {
                // Only a file this build can read is overwritten.
                JsonFileStore.Load(path, TerminalThemeJsonContext.Default.TerminalThemeState,
                    Schema, () => new TerminalThemeState(), out var status);
                // Any other status, such as a missing file, lets the save go ahead. This throw is
                // caught below and becomes problem.
                if (status is StateLoadStatus.NewerSchema or StateLoadStatus.Damaged or StateLoadStatus.Unreadable)
                    throw new IOException(FileName + " is read-only here.");
                verify();
                JsonFileStore.Save(path, state, TerminalThemeJsonContext.Default.TerminalThemeState, null);
            });
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            problem = error.Message;
            return false;
        }
    }

    // ----- Who decides ------------------------------------------------------------------------------------------

    /// <summary>
    /// Which theme this session uses, in order: <c>--theme</c>, <c>LANTEZO_THEME</c>,
    /// <c>followDesktop</c>, then <c>theme</c> -- and otherwise ANSI. A command line or environment value
    /// goes through the same reading as the file's, so one that names nothing known falls back to ANSI
    /// and says so. <paramref name="desktopTheme"/> names the current desktop's theme -- what
    /// <see cref="DesktopTheme"/> reads -- and is read only when <c>followDesktop</c> asks.
    /// </summary>
    internal static ThemeChoice Choose(string? option, Func<string, string?> env, TerminalThemeState file, Func<string?> desktopTheme)
    {
        // An option that is present wins even when it is empty, unlike LANTEZO_THEME, which is
        // skipped when empty.
        if (option is not null) return Named(option, file, source: "--theme");
        var setting = env("LANTEZO_THEME");
        if (setting is { Length: > 0 }) return Named(setting, file, source: "LANTEZO_THEME");
        if (file.FollowDesktop)
        {
            // This is the only place desktopTheme is called.
            var name = desktopTheme();
            return name is { Length: > 0 }
                ? Named(name, file, source: "the desktop's theme (followDesktop)")
                : ThemeChoice.Ansi with { Source = "followDesktop, but the desktop's theme could not be read" };
        }
        if (file.Theme is { Length: > 0 } theme) return Named(theme, file, source: FileName);
        // When no source names a theme, ANSI is chosen with no warning.
        return ThemeChoice.Ansi;
    }

    /// <summary>
    /// The theme a name chooses, from any source: ANSI, a built-in, a theme's old name, <c>System</c>
    /// -- what this file or a command line calls it -- or one of this file's own <c>themes</c> (see
    /// <see cref="UserTheme"/>). A name that is none of those falls back to ANSI and says so, naming
    /// where the bad one came from.
    /// </summary>
    internal static ThemeChoice Named(string name, TerminalThemeState file, string source)
    {
        var key = name.Trim();
        if (key.Equals(AnsiId, StringComparison.OrdinalIgnoreCase)) return ThemeChoice.Ansi with { Source = source };
        if (key.Equals(SystemId, StringComparison.OrdinalIgnoreCase) || key.Equals("System (light or dark)", StringComparison.OrdinalIgnoreCase))
            return new ThemeChoice(SystemId, SystemId, null, source, null);
        if (ThemeTokens.Find(key) is { } builtIn) return new ThemeChoice(builtIn.Name, builtIn.DisplayName, builtIn, source, null);
        // Built-ins and their names are matched first, so a user theme cannot shadow one.
        if (file.Themes.TryGetValue(key, out var values)) return UserTheme(key, values, source);
        return ThemeChoice.Ansi with { Source = source, Warning = $"Theme \"{key}\" ({source}) is unknown; ANSI is used." };
    }

    /// <summary>
    /// terminal-theme.json's <c>themes</c>, one entry at a time: a known token overrides the base's,
    /// an unknown or malformed one is refused with every other still taking effect and named in a warning,
    /// and a theme whose Text lands below 3:1 on its own page is refused whole -- ANSI plus a sentence.
    /// <c>base</c> says which built-in a theme starts from, <c>isDark</c> defaults from it, and
    /// <c>displayName</c> is the Appearance picker's own name.
    /// </summary>
    internal static ThemeChoice UserTheme(string name, IReadOnlyDictionary<string, JsonElement> values, string source)
    {
        List<string> bad = [];
        // isDark counts only as a JSON true or false. A string such as "true", or a missing key,
        // leaves it null.
        var fileIsDark = values.FirstOrDefault(pair => pair.Key.Equals("isDark", StringComparison.OrdinalIgnoreCase)).Key is not null
            && values.First(pair => pair.Key.Equals("isDark", StringComparison.OrdinalIgnoreCase)).Value
                   .ValueKind is JsonValueKind.True or JsonValueKind.False
            ? values.First(pair => pair.Key.Equals("isDark", StringComparison.OrdinalIgnoreCase)).Value.GetBoolean()
            : (bool?)null;
        var baseName = Text("base");
        var baseTokens = baseName is not null ? ThemeTokens.Find(baseName) : null;
        // When base is absent or names no built-in, isDark false picks Classic, and true or null
        // picks ClassicDark.
        baseTokens ??= fileIsDark switch { false => ThemeTokens.Classic, _ => ThemeTokens.ClassicDark };

        // Case-insensitive keys let "text" in the file override Text.
        var colors = TokenProperties
            .ToDictionary(p => p.Name, p => (string)p.GetValue(baseTokens)!, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in values)
        {
            // These keys configure the theme rather than naming tokens.
            if (key.Equals("base", StringComparison.OrdinalIgnoreCase)
                || key.Equals("isDark", StringComparison.OrdinalIgnoreCase)
                || key.Equals("displayName", StringComparison.OrdinalIgnoreCase)) continue;
            // A bad key is recorded and skipped, and the remaining keys still apply.
            if (!colors.ContainsKey(key)) { bad.Add($"\"{key}\" is not a theme token"); continue; }
            var word = value.ValueKind is JsonValueKind.String ? value.GetString() : null;
            try
            {
                // A number, null or other non-string value gets the same "#RRGGBB" message as a
                // malformed string.
                if (word is null) throw new FormatException();
                ThemeColor.ParseArgb(word);
                // Only a value that parses replaces the base's color, and it is stored exactly as
                // written.
                colors[key] = word;
            }
            catch (FormatException) { bad.Add($"{key} is not #RRGGBB"); }
        }

        // The file's isDark wins over the base's. A missing or non-string displayName falls back
        // to the theme's name.
        var tokens = Create(name, fileIsDark ?? baseTokens.IsDark, colors, Text("displayName") ?? name, baseTokens.UseFlatChrome);
        var fix = bad.Count > 0 ? "User theme \"" + name + "\": " + string.Join("; ", bad) + "." : null;
        var cells = ThemeColor.Flat(tokens, tokens.Panel);
        // Text is flattened onto the page cells before the ratio is taken, so a translucent Text
        // is judged as it would be drawn.
        double contrast = ThemeColor.Contrast(ThemeColor.Opaque(tokens.Text, cells), cells);
        // Invariant culture keeps the message as "3.80" rather than "3,80" in every locale.
        var ratio = contrast.ToString("0.00", CultureInfo.InvariantCulture);
        // For example, 2.50 is refused and 3.80 is kept with a note, while 4.50 or above adds no
        // contrast note. A refusal drops the token warnings and reports only the contrast
        // sentence.
        if (contrast < 3)
            return ThemeChoice.Ansi with { Source = source, Warning = $"User theme \"{name}\" is refused: its Text is {ratio}:1 on its page, below 3:1; ANSI is used." };
        if (contrast < 4.5) fix = (fix ?? "") + (fix is null ? "" : " ") + $"User theme \"{name}\": its Text is {ratio}:1 on its page, below 4.5:1.";
        return new ThemeChoice(name, tokens.DisplayName, tokens, source, fix);

        string? Text(string key)
        {
            var pair = values.FirstOrDefault(pair => pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            return pair.Key is null || pair.Value.ValueKind is not JsonValueKind.String ? null : pair.Value.GetString();
        }
    }

    /// <summary>
    /// A theme's tokens through the long constructor of <see cref="ThemeTokens"/>, each parameter filled
    /// by its name from <paramref name="colors"/>, then the display name, description, flat chrome and
    /// the tokens the constructor does not take.
    /// </summary>
    private static ThemeTokens Create(string name, bool dark, IReadOnlyDictionary<string, string> colors, string displayName, bool flat)
    {
        // Single throws unless exactly one constructor has more than ten parameters.
        var constructor = typeof(ThemeTokens).GetConstructors().Single(c => c.GetParameters().Length > 10);
        var arguments = constructor.GetParameters()
            .Select(parameter => parameter.Name switch { "Name" => (object)name, "IsDark" => dark, _ => colors[parameter.Name!] })
            .ToArray();
        // The constructor does not take these tokens, so they are set afterwards from the same
        // colors.
        return ((ThemeTokens)constructor.Invoke(arguments)) with
        {
            DisplayName = displayName,
            Description = "A user theme from " + FileName + ".",
            UseFlatChrome = flat,
            TextCompressed = colors["TextCompressed"],
            TextEncrypted = colors["TextEncrypted"],
            MenuBackground = colors["MenuBackground"]
        };
    }

    /// <summary>
    /// What <c>settings.json</c> at <paramref name="settingsFolder"/> calls the desktop's current theme,
    /// or null when there is no such file, it is a link or larger than 8 MB, or it cannot be read.
    /// JSON-with-comments and dangling commas, the files Windows Terminal writes, do parse.
    /// </summary>
    internal static string? DesktopTheme(string? settingsFolder)
    {
        // A null folder means there is nothing to read.
        if (settingsFolder is null) return null;
        var path = Path.Join(settingsFolder, "settings.json");
        try
        {
            var info = new FileInfo(path);
            // A link is not followed. The size limit is 8 * 1024 * 1024 = 8,388,608 bytes.
            if (!info.Exists || info.LinkTarget is not null || info.Length > 8 * 1024 * 1024) return null;
            using var document = JsonDocument.Parse(File.ReadAllBytes(path),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            // A root that is an array or a scalar names no theme.
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var property in document.RootElement.EnumerateObject())
                if (property.Name.Equals("Theme", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind is JsonValueKind.String)
                    return property.Value.GetString();
            return SystemId; // no Theme key at all is Windows Terminal's own default
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
