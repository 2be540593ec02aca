using System.Text.Json.Serialization;

namespace LanteZo.App.Services;

[JsonSerializable(typeof(TransferPackets))]
internal sealed partial class TransferPacketsJsonContext : JsonSerializerContext;
