using LanteZo.App.Controls;
using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.State;
using LanteZo.Core.Threading;

namespace LanteZo.App.Services;

/// <summary>
/// The services one desktop process shares: device I/O, the profile's paths and settings, the
/// providers, commands, key bindings and jobs, the analysis history and saved references, and the
/// hooks through which analysis results reach the file panels.
/// </summary>
public sealed partial class AppServices
{
    private readonly SharedStateFile<AppSettings>? _settingsFile;

    internal AppServices(
        AppPaths paths,
        AppSettings settings,
        SharedStateFile<AppSettings>? settingsFile,
        DeviceIoScheduler io,
        ProviderRegistry providers,
        CommandRegistry commands,
        Keymap keymap,
        JobManager jobs,
        IUiDispatcher ui,
        bool settingsReadOnly = false)
    {
        Paths = paths;
        Settings = settings;
        _settingsFile = settingsFile;
        Io = io;
        Providers = providers;
        Commands = commands;
        Keymap = keymap;
        Jobs = jobs;
        // Without a settings file nothing can be written, so the settings are read-only.
        SettingsReadOnly = settingsReadOnly || settingsFile is null;
        Ui = ui;
        AnalysisSavedReferences = new AnalysisSavedReferences(ui);
        AnalysisProtection = new AnalysisProtectedObjects(paths, io);
        AnalysisHistory = new AnalysisRollingHistoryController(this);
        Windows = new DiskSpaceWindowManager(this);
        History = new FolderHistory(settingsFile is null ? null : Path.Join(paths.SettingsDirectory, "history.json"), SettingsReadOnly);
        Columns = new ColumnProfileSet(settings.ColumnProfiles);
        NormalAppearanceSettings = new NormalAppearanceSettings(paths.SettingsFile);
        Tools = new ToolSettings(settingsFile is null ? null : Path.Join(paths.SettingsDirectory, "tools.json"), SettingsReadOnly);
    }

    /// <summary>The user commands and file associations.</summary>
    internal ToolSettings Tools { get; }

    /// <summary>The folders the panels visited and the bookmarks.</summary>
    internal FolderHistory History { get; }

    /// <summary>True when the history and bookmarks cannot be written.</summary>
    internal bool HistoryReadOnly => History.IsReadOnly;

    /// <summary>The column profiles the file lists show.</summary>
    internal ColumnProfileSet Columns { get; set; }

    /// <summary>The appearance saved for normal (not elevated) windows of this profile.</summary>
    internal NormalAppearanceSettings NormalAppearanceSettings { get; }

    internal IconProvider Icons { get; } = new();

    /// <summary>The system file manager, which reveals local items.</summary>
    internal SystemShell Shell { get; } = new();

    /// <summary>
    /// Writes a reviewed appearance into the saved settings and, as this window uses that file,
    /// into its live settings too. Returns where the previous settings were kept.
    /// </summary>
    internal string TryReplaceNormalAppearance(AppearanceReplacementReview review)
    {
        if (SettingsReadOnly) throw new IOException("The settings of this profile are read-only.");
        string snapshot = NormalAppearanceSettings.Replace(review);
        AppearanceTransferV1.ApplyChanges(Settings, review.Before, review.After);
        return snapshot;
    }

    /// <summary>Runs work on the UI thread, as the analysis progress reports need.</summary>
    internal IUiDispatcher Ui { get; }

    /// <summary>The scheduler every device read and write of the app goes through.</summary>
    internal DeviceIoScheduler Io { get; }

    internal AppPaths Paths { get; }

    internal AppSettings Settings { get; }

    /// <summary>True when the settings file cannot be written, as for a second instance.</summary>
    internal bool SettingsReadOnly { get; }

    internal ProviderRegistry Providers { get; }

    internal CommandRegistry Commands { get; }

    internal Keymap Keymap { get; set; }

    internal JobManager Jobs { get; }

    internal AnalysisRollingHistoryController AnalysisHistory { get; }

    internal AnalysisSavedReferences AnalysisSavedReferences { get; }

    internal AnalysisProtectedObjects AnalysisProtection { get; }

    /// <summary>The Disk usage window of this process.</summary>
    internal DiskSpaceWindowManager Windows { get; }

    /// <summary>The account's file-change lock, which remote trust files are written under.</summary>
    internal AccountMutationCoordinator? MutationOwner { get; init; }

    /// <summary>Where administrator launches remember their transfers; none outside Windows.</summary>
    internal AdministratorTransferPreferences? AdministratorTransfers { get; init; }

    /// <summary>The folder of the active file panel, offered as the first location of an analysis.</summary>
    internal Func<string?>? ActivePanelFolder { get; set; }

    /// <summary>Opens analysis results as a folder in a new panel tab; false when refused.</summary>
    internal Func<AnalysisPanelFolder, bool>? ShowAnalysisPanelFolder { get; set; }

    /// <summary>Shows the folder that holds a verified entry, with the entry focused.</summary>
    internal Func<ItemRef, bool>? ShowAnalysisPanelTarget { get; set; }

    /// <summary>Opens a verified folder itself in the active panel.</summary>
    internal Func<ItemRef, bool>? SelectAnalysisPanelTarget { get; set; }

    /// <summary>Writes the settings, unless they are read-only.</summary>
    internal void SaveSettings()
    {
        if (SettingsReadOnly) return;
        _settingsFile!.Save(Settings);
    }
}
