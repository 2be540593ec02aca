using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanteZo.App.Services;
using LanteZo.Core.State;

namespace LanteZo.App.ViewModels;
