using LanteZo.Core.Analysis;
using LanteZo.Core.Operations;

namespace LanteZo.Core.State;

/// <summary>
/// The user's settings, as saved in the profile's settings file. Every property has the default a
/// new profile starts with, so a file that lacks one reads as that default.
/// </summary>
public sealed class AppSettings : IVersionedState
{
    /// <summary>The schema this build writes.</summary>
    public const int CurrentSchema = 1;

    public int SchemaVersion { get; set; } = CurrentSchema;

    // Appearance (AppearanceTransferV1 carries these).
    public string Theme { get; set; } = "System";
    public bool ThemeAnimations { get; set; } = true;
    /// <summary>"Compact" or "Comfortable".</summary>
    public string RowDensity { get; set; } = "Comfortable";
    public double FontSize { get; set; } = 13;
    public double ContentFontSize { get; set; } = 13;
    /// <summary>One of <see cref="AppearanceTransferV1.DateFormats"/>.</summary>
    public string DateFormat { get; set; } = "Culture";
    public bool ShowToolbar { get; set; } = true;
    public bool ClassicToolbar { get; set; }
    public bool ShowFunctionKeyBar { get; set; } = true;
    public bool ShowDriveButtons { get; set; } = true;
    public bool CompactPlaces { get; set; }
    public bool ShowCommandLine { get; set; } = true;

    // Panels.
    public bool ShowHidden { get; set; }
    public bool NaturalSort { get; set; } = true;
    public bool DirectoriesFirst { get; set; } = true;
    public List<PanelState> Panels { get; set; } = new();
    public List<ColumnProfile> ColumnProfiles { get; set; } = new();
    public List<SavedFilter> Filters { get; set; } = new();
    public List<FileListRule>? FileListRules { get; set; }
    public TerminalSettings Terminal { get; set; } = new();
    public WindowPlacement Window { get; set; } = new();

    /// <summary>Remembered sizes of windows the user resized; see <see cref="DialogSizeMemory"/>.</summary>
    public List<DialogSizeSetting>? DialogSizes { get; set; }

    // Disk usage.
    public AnalysisPreferences? AnalysisPreferences { get; set; }
    public double? DiskUsageWidth { get; set; }
    public double? DiskUsageHeight { get; set; }
    public List<string> RecentAnalysisSources { get; set; } = new();
    public string? DefaultRecipeCraftId { get; set; }

    /// <summary>Custom key chords by command id; a command listed here uses only these.</summary>
    public Dictionary<string, string[]> KeyBindings { get; set; } = new(StringComparer.Ordinal);
}
