using System.Text.Json.Serialization;

namespace LanteZo.Core.State;

/// <summary>JSON metadata for state values that are stored on their own, outside the settings file.</summary>
[JsonSerializable(typeof(WindowPlacement))]
public sealed partial class StateJsonContext : JsonSerializerContext;
