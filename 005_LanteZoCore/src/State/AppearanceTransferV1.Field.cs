using System.Text.Json.Nodes;

namespace LanteZo.Core.State;

public sealed partial class AppearanceTransferV1
{
    private sealed partial record Field<T>
    {
        /// <summary>The setting's current value as a JSON value; null for a null setting.</summary>
        internal override JsonNode? Get(AppSettings settings) => JsonValue.Create(Read(settings));
    }
}
