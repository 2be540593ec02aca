/*
 * Plain settings records for persisted state: saved filters, terminal shell choice, column
 * layouts, dialog sizes, per-tab and per-panel view state, and window placement. Only
 * TerminalSettings has behaviour. Its Upgrade method uses the Defaults counter to run a one-time
 * migration of the shell value.
 */
namespace LanteZo.Core.State;

public sealed class SavedFilter
{
    public string Name { get; set; } = string.Empty;
    public string Mask { get; set; } = string.Empty;
}

public sealed class TerminalSettings
{
    /// <summary>
    /// On Windows the default shell is "auto"; on every other platform it is "posix".
    /// </summary>
    public string Shell { get; set; } = OperatingSystem.IsWindows() ? "auto" : "posix";
    public string? CustomExecutable { get; set; }
    public int Defaults { get; set; } // 0: migrate the unchosen Windows default to auto once

    /// <summary>
    /// This runs at most once per settings object because Defaults then stays at 1 or more. For
    /// example, Shell "cmd" with Defaults 0 on Windows becomes "auto" with Defaults 1. A "cmd"
    /// picked after that survives later calls.
    /// </summary>
    public void Upgrade()
    {
        if (Defaults >= 1) return;
        // On other platforms the shell is left as it is, but Defaults is still raised, so the
        // migration is skipped for good.
        if (Shell == "cmd" && OperatingSystem.IsWindows()) Shell = "auto";
        Defaults = 1;
    }
}

public sealed class ColumnProfile
{
    public string Name { get; set; } = "Details";
    public List<ColumnSetting> Columns { get; set; } = new();
}

public sealed class ColumnSetting
{
    public string Field { get; set; } = "name";
    public double Width { get; set; } = 100;
    public bool Visible { get; set; } = true;
}

public sealed class DialogSizeSetting
{
    public string Key { get; set; } = string.Empty;
    public double Width { get; set; }
    public double Height { get; set; }
}

public sealed class TabState
{
    public Resources.Location Location { get; set; }
    public string? CustomName { get; set; }
    public bool Locked { get; set; }
    public bool ReturnToRoot { get; set; }
    public Resources.Location? LockedRoot { get; set; }
    public Listing.SortField SortField { get; set; }
    public bool SortDescending { get; set; }
    public string? Filter { get; set; }
    public int ColumnProfile { get; set; }
    public bool PictureView { get; set; }
    public string? FocusName { get; set; }
    public List<Resources.Location> BackHistory { get; set; } = new();
    public List<Resources.Location> ForwardHistory { get; set; } = new();
}

public sealed class PanelState
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens. Each new PanelState gets a fresh id
    /// unless a deserialized value overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public List<TabState> Tabs { get; set; } = new();
    public int ActiveTab { get; set; }
    public double Size { get; set; } = 1;
    public string? TargetPanelId { get; set; }
}

public sealed class WindowPlacement
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; } = 1280;
    public double Height { get; set; } = 800;
    public bool Maximized { get; set; }
}
