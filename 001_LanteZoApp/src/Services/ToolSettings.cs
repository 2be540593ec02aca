using LanteZo.Core.State;

namespace LanteZo.App.Services;

/// <summary>The user's own commands (the user menu) and file associations, as the profile keeps them.</summary>
public sealed class ToolSettingsState : IVersionedState
{
    public const int CurrentSchema = 1;

    public int SchemaVersion { get; set; } = CurrentSchema;

    public List<ToolDefinition> UserCommands { get; set; } = new();

    public List<ToolDefinition> Associations { get; set; } = new();
}

/// <summary>
/// The user commands and associations of the profile, in their own file beside the settings; a
/// read-only profile edits none of them.
/// </summary>
internal sealed class ToolSettings
{
    private readonly SharedStateFile<ToolSettingsState>? _file;

    internal ToolSettings(string? path, bool readOnly)
    {
        if (path is null)
        {
            State = new ToolSettingsState();
            IsReadOnly = true;
            return;
        }
        _file = new SharedStateFile<ToolSettingsState>(path, AppStateJsonContext.Default.ToolSettingsState,
            ToolSettingsState.CurrentSchema, () => new ToolSettingsState(), "user commands");
        State = _file.Load(out var status);
        IsReadOnly = readOnly || status is StateLoadStatus.Unreadable or StateLoadStatus.TooLarge
            or StateLoadStatus.FutureSchema or StateLoadStatus.DamagedMigrationConflict;
    }

    internal ToolSettingsState State { get; }

    internal bool IsReadOnly { get; }

    internal void Save(List<ToolDefinition> userCommands, List<ToolDefinition> associations)
    {
        if (IsReadOnly || _file is null) throw new IOException("The user commands of this profile are read-only.");
        State.UserCommands = userCommands;
        State.Associations = associations;
        _file.Save(State);
    }
}
