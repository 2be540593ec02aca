using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

/// <summary>
/// Nerd Font icons before panel names, on only with LANTEZO_ICONS=nerd: other fonts draw the
/// private-use code points as boxes.
/// </summary>
internal static class TerminalIcons
{
    internal static bool Enabled { get; set; } =
        string.Equals(Environment.GetEnvironmentVariable("LANTEZO_ICONS")?.Trim(), "nerd", StringComparison.OrdinalIgnoreCase);

    /// <summary>The icon for a row, chosen by the role its name is painted in, else by its kind.</summary>
    internal static string For(in EntryData entry, TerminalRole role) => role switch
    {
        TerminalRole.Folder => "\uF07B",
        TerminalRole.Link => "\uF0C1",
        TerminalRole.Archive or TerminalRole.Compressed => "\uF410",
        TerminalRole.Program => "\uF489",
        TerminalRole.Encrypted => "\uF023",
        _ when entry.Kind == EntryKind.Parent => "\uF062",
        _ when entry.IsContainer => "\uF07B",
        _ => "\uF15B",
    };
}
