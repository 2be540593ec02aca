/*
 * Converts a fixed set of appearance settings to and from one line of text: the prefix followed by
 * a flat JSON object. Each property is described by a Field entry that reads it, writes it and
 * validates a candidate value, and every routine walks the Fields table in its declared order.
 * Capture builds an instance from live settings and Encode turns it into text, while TryParse
 * checks text before building an instance. ApplyTo, Patch, RestoreFields and ApplyChanges then
 * move the held values onto settings, and DescribeChanges previews them.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanteZo.Core.State;

/// <summary>
/// Compact plain-text appearance snapshot. Unknown properties are rejected;
/// malformed or unknown input leaves the caller's settings untouched.
/// </summary>
public sealed partial class AppearanceTransferV1 {
    static AppearanceTransferV1()
    {
        // The order here sets the property order in encoded text and in change previews. Theme is
        // checked against the theme names the caller passes in. Row density accepts only "Compact"
        // or "Comfortable".
        Fields = [
            new Field<string>(nameof(AppSettings.Theme), "Theme", static settings => settings.Theme,
                static (settings, value) => settings.Theme = value, Choice),
            Bool(nameof(AppSettings.ThemeAnimations), "Theme animations",
                static settings => settings.ThemeAnimations, (settings, value) => settings.ThemeAnimations = value),
            new Field<string>(nameof(AppSettings.RowDensity), "Row density", static settings => settings.RowDensity,
                static (settings, value) => settings.RowDensity = value,
                static (value, _) => value.ValueKind == JsonValueKind.String && value.GetString() is "Compact" or "Comfortable"),
            Size(nameof(AppSettings.FontSize), "List font size", static settings => settings.FontSize,
                static (settings, value) => settings.FontSize = value, 24),
            Size(nameof(AppSettings.ContentFontSize), "Content font size", static settings => settings.ContentFontSize,
                static (settings, value) => settings.ContentFontSize = value, 32),
            new Field<string>(nameof(AppSettings.DateFormat), "Date format", static settings => settings.DateFormat,
                static (settings, value) => settings.DateFormat = value,
                static (value, _) => Choice(value, DateFormats)),
            Bool(nameof(AppSettings.ShowToolbar), "Toolbar", static settings => settings.ShowToolbar,
                (settings, value) => settings.ShowToolbar = value),
            Bool(nameof(AppSettings.ClassicToolbar), "Classic toolbar", static settings => settings.ClassicToolbar,
                (settings, value) => settings.ClassicToolbar = value),
            Bool(nameof(AppSettings.ShowFunctionKeyBar), "Function-key bar",
                static settings => settings.ShowFunctionKeyBar, (settings, value) => settings.ShowFunctionKeyBar = value),
            Bool(nameof(AppSettings.ShowDriveButtons), "Places row", static settings => settings.ShowDriveButtons,
                (settings, value) => settings.ShowDriveButtons = value),
            Bool(nameof(AppSettings.CompactPlaces), "Compact Places row", static settings => settings.CompactPlaces,
                (settings, value) => settings.CompactPlaces = value),
            Bool(nameof(AppSettings.ShowCommandLine), "Command-line visibility", static settings => settings.ShowCommandLine,
                (settings, value) => settings.ShowCommandLine = value)
        ];
    }

    /// <summary>
    /// TryParse rejects any text longer than this before trimming it.
    /// </summary>
    public const int MaxCharacters = 1024;
    /// <summary>
    /// Header stops before the version digit, so HasHeader recognises a snapshot of any version,
    /// while Prefix matches only version 1.
    /// </summary>
    private const string Header = "LanteZo-Appearance-";
    private const string Prefix = "LanteZo-Appearance-1 ";
    private readonly JsonObject _values;

    public static IReadOnlyList<string> DateFormats { get; } = Array.AsReadOnly(new[] {
        "Culture",
        "yyyy-MM-dd HH:mm:ss",
        "dd.MM.yyyy HH:mm:ss",
        "MM/dd/yyyy h:mm:ss tt",
        "yyyy-MM-dd HH:mm",
        "dd.MM.yyyy HH:mm",
        "MM/dd/yyyy h:mm tt"
    });

    private static readonly Field[] Fields;

    public static bool HasHeader(string text) =>
        text.AsSpan().TrimStart().StartsWith(Header, StringComparison.Ordinal);

    private abstract record Field(string Name, string Label)
    {
        internal abstract JsonNode? Get(AppSettings settings);
        internal abstract void Set(AppSettings settings, JsonNode? value);
        internal abstract bool Accepts(JsonElement value, IReadOnlyList<string> themes);
    }

    private sealed partial record Field<T>(
        string Name,
        string Label,
        Func<AppSettings, T> Read,
        Action<AppSettings, T> Write,
        Func<JsonElement, IReadOnlyList<string>, bool> Validate
    ) : Field(Name, Label)
    {
        /// <summary>
        /// A JSON null writes default(T), which is false for the Bool fields and 0 for the Size
        /// fields.
        /// </summary>
        internal override void Set(AppSettings settings, JsonNode? value) => Write(settings, value == null ? default! : value.GetValue<T>());
        internal override bool Accepts(JsonElement value, IReadOnlyList<string> themes) => Validate(value, themes);
    }

    private static Field Bool(string name, string label, Func<AppSettings, bool> read, Action<AppSettings, bool> write) =>
        new Field<bool>(name, label, read, write, static (value, _) => value.ValueKind is JsonValueKind.True or JsonValueKind.False);

    /// <summary>
    /// The bounds are inclusive: a list font size of 24 passes, 24.5 fails, and anything under 9
    /// fails for both sizes.
    /// </summary>
    private static Field Size(string name, string label, Func<AppSettings, double> read, Action<AppSettings, double> write, double max) =>
        new Field<double>(name, label, read, write, (value, _) =>
            value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double size) && size >= 9 && size <= max);

    /// <summary>
    /// Matching is ordinal, so "culture" does not match "Culture".
    /// </summary>
    private static bool Choice(JsonElement value, IReadOnlyList<string> choices) =>
        value.ValueKind == JsonValueKind.String && (value.GetString() is string current) && choices.Contains(current, StringComparer.Ordinal);

    private AppearanceTransferV1(JsonObject values) => _values = values;

    public string Encode() => Prefix + _values.ToJsonString();

    public static string Export(AppSettings settings, IReadOnlyList<string> themes) =>
        Capture(settings, themes).Encode();

    /// <summary>
    /// Values that are not JSON scalars, that are non-finite numbers, or that fail validation are
    /// replaced by the value from a fresh AppSettings. The one exception is an invalid DateFormat,
    /// which is left out entirely. The output therefore always carries every property that TryParse
    /// requires.
    /// </summary>
    public static AppearanceTransferV1 Capture(AppSettings settings, IReadOnlyList<string> themes)
    {
        var values = new JsonObject();
        var defaults = new AppSettings();
        foreach (var field in Fields) {
            var raw = field.Get(settings);
            // Non-finite doubles are screened before validation because JSON has no way to write
            // NaN or infinity.
            if (raw is JsonValue value && (!value.TryGetValue<double>(out double number) || double.IsFinite(number))
                && field.Accepts(JsonSerializer.SerializeToElement(raw), themes)) {
                values.Add(field.Name, raw);
                continue;
            }
            if (field.Name != nameof(AppSettings.DateFormat))
                values.Add(field.Name, field.Get(defaults));
        }
        return new(values);
    }

    public static bool TryParse(string text, IReadOnlyList<string> themes, out AppearanceTransferV1? transfer)
    {
        transfer = null;
        // The length limit applies to the untrimmed text, and the prefix must match exactly after
        // trimming.
        if (text == null || text.Length > MaxCharacters || text.Trim() is not { } json || !json.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        try {
            // A depth of 2 leaves room for the root object and scalar values, so a nested array or
            // object fails with a JsonException and is caught below.
            using var document = JsonDocument.Parse(json[Prefix.Length..], new() { MaxDepth = 2 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in document.RootElement.EnumerateObject()) {
                var field = Array.Find(Fields, f => f.Name == entry.Name);
                // Rejects the whole text on an unknown name, a repeated name, or a value the field
                // refuses.
                if (field == null || !seen.Add(entry.Name) || !field.Accepts(entry.Value, themes)) return false;
            }
            // Every field except DateFormat must be present.
            if (Array.Exists(Fields, f => f.Name != nameof(AppSettings.DateFormat) && !seen.Contains(f.Name))) return false;
            // The checked element is reparsed into a mutable node, because the JsonDocument is
            // disposed when this block ends.
            transfer = new(JsonNode.Parse(document.RootElement.GetRawText())!.AsObject());
            return true;
        } catch (JsonException) { return false; }
    }

    public void ApplyTo(AppSettings settings)
    {
        foreach (var field in Fields) {
            // Properties missing from the snapshot, which can only be DateFormat, are left as they
            // are in the settings.
            if (_values.TryGetPropertyValue(field.Name, out var value)) field.Set(settings, value);
        }
    }

    internal void Patch(JsonObject settings)
    {
        // Each value is deep-cloned because a JsonNode can have only one parent. Keys that are not
        // in the snapshot are kept.
        foreach (var pair in _values) settings[pair.Key] = pair.Value?.DeepClone();
    }


    /// <summary>
    /// Makes each field in settings match the backup: it copies the value when the backup has one
    /// and removes the key when it does not.
    /// </summary>
    internal static void RestoreFields(JsonObject settings, JsonObject backup)
    {
        foreach (var field in Fields) {
            if (backup.TryGetPropertyValue(field.Name, out var value)) settings[field.Name] = value?.DeepClone();
            else settings.Remove(field.Name);
        }
    }
    /// <summary>
    /// Writes to settings only the fields whose values differ between before and after. Any other
    /// field changed in settings in the meantime keeps its current value.
    /// </summary>
    internal static void ApplyChanges(AppSettings settings, AppSettings before, AppSettings after)
    {
        foreach (var field in Fields) {
            var value = field.Get(after);
            if (!JsonNode.DeepEquals(field.Get(before), value)) field.Set(settings, value);
        }
    }

    /// <summary>A terse dialog preview of changes this import can carry forward.</summary>
    public IReadOnlyList<string> DescribeChanges(AppSettings before)
    {
        // The preview starts from defaults, so it shows what applying the snapshot to a new
        // AppSettings would produce. DateFormat is copied from before when the snapshot has none,
        // so it is not reported as changed.
        var after = new AppSettings();
        ApplyTo(after);
        if (!_values.ContainsKey(nameof(AppSettings.DateFormat))) after.DateFormat = before.DateFormat;
        return DescribeChanges(before, after);
    }

    internal static IReadOnlyList<string> DescribeChanges(AppSettings before, AppSettings after)
    {
        var changes = new List<string>();
        foreach (var field in Fields) {
            var old = field.Get(before);
            var value = field.Get(after);
            // Each entry looks like "Toolbar   Off → On".
            if (!JsonNode.DeepEquals(old, value)) changes.Add($"{field.Label}   {Display(old)} → {Display(value)}");
        }
        return changes;
    }

    /// <summary>
    /// Strings are cut to 64 characters, with control characters shown as spaces. Numbers use the
    /// current culture, and null or any other kind shows "Default".
    /// </summary>
    private static string Display(JsonNode? value) => value?.GetValueKind() switch {
        JsonValueKind.True => "On",
        JsonValueKind.False => "Off",
        JsonValueKind.Number => value.GetValue<double>().ToString(System.Globalization.CultureInfo.CurrentCulture),
        JsonValueKind.String => new(value.GetValue<string>().Take(64).Select(c => char.IsControl(c) ? ' ' : c).ToArray()),
        _ => "Default"
    };
}
