// Theme choices and the saved terminal theme state.
using System.Text.Json;
using LanteZo.Themes;

namespace LanteZo.Terminal;

/// <summary>
/// A selectable theme; the built-in Ansi choice carries no tokens and names "the default" as its
/// source.
/// </summary>
internal sealed record ThemeChoice(string Id, string DisplayName, ThemeTokens? Tokens, string Source, string? Warning = null)
{
    internal static readonly ThemeChoice Ansi = new("ANSI", "ANSI", null, "the default");
    /// <summary>
    /// The Id comparison is ordinal and case-sensitive.
    /// </summary>
    internal bool IsSystem => Id == "System";
}

/// <summary>
/// Persisted theme settings, versioned through SchemaVersion starting at 1.
/// </summary>
internal sealed class TerminalThemeState : LanteZo.Core.State.IVersionedState
{
    public int SchemaVersion { get; set; } = 1;
    public string? Theme { get; set; }
    public string LsColors { get; set; } = "auto";
    /// <summary>
    /// Populate makes deserialization fill the existing dictionary, so its case-insensitive key
    /// comparer is kept after loading.
    /// </summary>
    [System.Text.Json.Serialization.JsonObjectCreationHandling(System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
    public Dictionary<string, Dictionary<string, JsonElement>> Themes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool FollowDesktop { get; set; }
}

[System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
[System.Text.Json.Serialization.JsonSerializable(typeof(TerminalThemeState))]
internal sealed partial class TerminalThemeJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
