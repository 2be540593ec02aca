using System.Text.Json;
using System.Text.Json.Serialization;
using LanteZo.Core.State;

namespace LanteZo.App.Services;

[JsonSerializable(typeof(WorkspaceTransfer))]
internal sealed partial class WorkspaceTransferJsonContext : JsonSerializerContext;
