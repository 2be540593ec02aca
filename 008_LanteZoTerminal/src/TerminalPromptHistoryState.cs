/*
 * Persisted prompt histories keyed by ordinal-compared strings, with the schema version serialized
 * before other properties.
 */
using System.Text.Json.Serialization;
using LanteZo.Core.State;

namespace LanteZo.Terminal;

internal sealed class TerminalPromptHistoryState : IVersionedState
{
    [JsonPropertyOrder(-2)]
    public int SchemaVersion { get; set; } = 1;
    public Dictionary<string, List<string>> Prompts { get; set; } = new(StringComparer.Ordinal);
}
