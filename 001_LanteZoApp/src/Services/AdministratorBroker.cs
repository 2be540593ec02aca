/*
 * Defines elevated administrator operations as records that are validated, serialized to JSON and
 * staged for an exchange. The receiving side reads them back and checks them again before use. The
 * file also stores per-user preferences for the administrator window in the Registry. Stage
 * captures volume information for the selected paths, validates, then serializes. Read rejects the
 * staged bytes unless their hash matches the one the caller holds, then deserializes, revalidates
 * and verifies the volumes. AdministratorTransferPreferences keys every stored value by a hashed
 * profile scope and serializes its read-modify-write saves through a global named mutex.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using Avalonia.Controls;
using LanteZo.Archives;
using LanteZo.Core.Diagnostics;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;
using LanteZo.Platform.Windows;
using LanteZo.Platform.Windows.Elevation;
using LanteZo.Recovery;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.Services;

/// <summary>
/// One requested operation. Kind decides which of the optional members Validate requires, and the
/// rest are ignored for that kind.
/// </summary>
internal sealed record AdministratorTask(AdministratorTaskKind Kind) {
    public string[] Paths { get; init; } = Array.Empty<string>();
    public string[] Names { get; init; } = Array.Empty<string>();
    public Dictionary<string, string> Volumes { get; init; } = new();
    public bool Alternate { get; init; }
    public string Detail { get; init; }
    public string Context { get; init; }
    public string Device { get; init; }
    public AttributeChangeSet? Attributes { get; init; }
    public AdministratorSearchDraft? Search { get; init; }
    public AdministratorRegistryExport[]? RegistryExport { get; init; }
    public AdministratorFileRetry? FileRetry { get; init; }

    /// <summary>
    /// Validation runs on the copy that carries the captured volumes, so the staged JSON is exactly
    /// what was checked.
    /// </summary>
    internal ElevationExchange Stage(string root) {
        AdministratorTask planned = this with { Volumes = AdministratorWindow.CaptureVolumes(Paths) };
        planned.Validate();
        return ElevationExchange.StageReadOnlyRequest(root,
            JsonSerializer.SerializeToUtf8Bytes(planned));
    }

    /// <summary>
    /// The plan is read as raw bytes and hashed before deserializing, so any change to the staged
    /// request is rejected before it is parsed.
    /// </summary>
    internal static AdministratorTask Read(string path, string hash) {
        using var exchange = BrokerExchange.Open(path);
        byte[] bytes = exchange.ReadPlan();
        // Ordinal comparison, so a hash that differs only in letter case also counts as a change.
        if (!string.Equals(hash, ElevationPlanCodec.Hash(bytes), StringComparison.Ordinal))
            throw new InvalidDataException("The administrator request changed. Reopen it from the ordinary window.");
        AdministratorTask task = JsonSerializer.Deserialize<AdministratorTask>(bytes)
            ?? throw new InvalidDataException("The administrator request is empty.");
        task.Validate();
        // Checks that the volumes captured at Stage time still match the current paths, after the
        // request itself has been accepted as well formed.
        AdministratorWindow.VerifyVolumes(task.Paths, task.Volumes);
        return task;
    }

    /// <summary>
    /// Rejects with InvalidDataException rather than returning false, so both Stage and Read stop
    /// on the first bad request.
    /// </summary>
    private void Validate() {
        // These checks apply to every kind: null arrays, more than 50000 paths, or any null or
        // empty path fail before the kind is looked at.
        if (Paths == null || Paths.Length > 50000 || Paths.Any(string.IsNullOrEmpty)
            || Names == null || Volumes == null)
            throw new InvalidDataException("The administrator request has an invalid selection.");
        // Each kind has its own shape. For example, View needs exactly one path, and Registry
        // needs no paths plus a key under an accepted root. Search needs Paths to equal its
        // folders' Folder values in the same order. Any kind not listed here is invalid.
        bool valid = Kind switch {
            AdministratorTaskKind.View => Paths.Length == 1,
            AdministratorTaskKind.Checksums => Paths.Length > 0,
            AdministratorTaskKind.Search => Search is { Criteria: not null, IgnoredFolders: not null }
                && Search.Folders is { Length: > 0 }
                && Search.Folders.All(folder => folder is not null && !string.IsNullOrEmpty(folder.Root)
                    && !string.IsNullOrEmpty(folder.Folder) && folder.Depth >= 0)
                && Paths.SequenceEqual(Search.Folders.Select(folder => folder.Folder)),
            AdministratorTaskKind.Rename => Paths.Length > 0 && Paths.Length == Names.Length
                && Names.All(name => name is not null && PathUtil.ValidateNewName(name) == null),
            AdministratorTaskKind.CreateFile => Paths.Length == 1 && Names is [var name]
                && name is not null && PathUtil.ValidateNewName(name) == null,
            AdministratorTaskKind.Attributes => Paths.Length > 0 && Attributes is { ChangesPermissions: false },
            AdministratorTaskKind.Registry => Paths.Length == 0 && IsRegistryKey(Detail)
                && IsRegistryView(Context),
            AdministratorTaskKind.RegistryExport => Paths.Length == 0 && Detail is { Length: > 0 }
                && IsRegistryView(Context) && RegistryExport is { Length: > 0 }
                && RegistryExport.All(item => item is not null && IsRegistryKey(item.Key)),
            AdministratorTaskKind.RecoveryVolume => Paths.Length == 1 && Device is { Length: > 0 } && Detail is { Length: > 0 },
            AdministratorTaskKind.RecoveryDisk => Paths.Length == 0 && Device is { Length: > 0 } && Detail is { Length: > 0 },
            AdministratorTaskKind.FileRetry => FileRetry is { Sources: not null }
                && Paths.SequenceEqual(FileRetry.Paths),
            _ => false
        };
        if (!valid) throw new InvalidDataException(
            "The administrator request has an invalid operation or scope.");
        // FileRetry has further checks of its own, which run only after the shape above has
        // passed, so FileRetry is known to be non-null here.
        if (Kind == AdministratorTaskKind.FileRetry) FileRetry!.Validate();
    }

    /// <summary>
    /// Only the text before the first backslash is compared. For "HKLM\Software" that is "HKLM", so
    /// it is accepted. A null path yields null and is rejected, and so is HKCU.
    /// </summary>
    internal static bool IsRegistryKey(string path) =>
        path?.Split('\\', 2)[0] is "HKLM" or "HKU" or "HKCC";
    /// <summary>
    /// A null view is allowed alongside the three named views.
    /// </summary>
    private static bool IsRegistryView(string view) => view is null or "default" or "32" or "64";
}

/// <summary>
/// Builds the Registry selection to export. When CurrentUser is set, a second path under HKCU is
/// added alongside the HKU key.
/// </summary>
internal sealed record AdministratorRegistryExport(string Key, string Value, bool CurrentUser) {
    internal LanteZo.Platform.Windows.RegistryInterchange.Selection ForView(string view) =>
        new(new Location("reg", Key, null, view),
            Value,
            CurrentUser ? "HKCU" + RegistrySubpath(Key) : null);
    /// <summary>
    /// Maps a per-user key under HKU onto the matching HKCU path. Any other key throws, because the
    /// user's hive cannot be told apart.
    /// </summary>
    private static string RegistrySubpath(string key) {
        if (!key.StartsWith(@"HKU\S-1-", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The requesting user's Registry hive could not be identified.");
        // The search starts at index 4, just after "HKU\", so it finds the backslash that ends the
        // SID. For "HKU\S-1-5-21-1\Software\A" it returns "\Software\A", giving "HKCU\Software\A".
        // A bare SID key yields "", giving "HKCU".
        int remainder = key.IndexOf('\\', 4);
        return remainder < 0 ? "" : key[remainder..];
    }
}

/// <summary>
/// Stores each setting as a named Registry value. Every name is prefixed by the profile scope, so
/// different users and settings folders do not share values.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class AdministratorTransferPreferences {
    private readonly LanteZo.Platform.Windows.AdministratorTransferRegistry registry;
    private readonly string scope;
    private const int MaxWindowPlacementCharacters = 512;

    public AdministratorTransferPreferences(LanteZo.Platform.Windows.AdministratorTransferRegistry registry, string scope) {
        this.registry = registry;
        this.scope = scope;
    }

    private string AppearanceName => scope + ".appearance";
    private string WorkspaceName => scope + ".workspace";
    private string TransfersName => scope + ".transfers.v1";
    private string WindowPlacementName => scope + ".window-placement.v1";

    internal static AdministratorTransferPreferences? ForProfile(
            LanteZo.Core.State.AppPaths paths,
            LanteZo.Platform.Windows.AdministratorTransferRegistry? registry = null) {
        // Returns null outside Windows, when the process is not high integrity, or when a DataRoot
        // is set. Callers must handle the no-store case.
        if (!OperatingSystem.IsWindows() || !LanteZo.Core.State.WindowsTokenAuthority.IsHighIntegrity
            || paths.DataRoot != null) return null;
        using var identity = WindowsIdentity.GetCurrent();
        SecurityIdentifier? sid = identity.User;
        return sid is null ? null : new(registry ?? new(), ProfileScope(sid.Value, paths.SettingsDirectory));
    }

    /// <summary>
    /// The SID and full settings path are joined with a NUL and the path is uppercased. The same
    /// folder written in different letter case therefore gives the same 64-character hex scope.
    /// </summary>
    internal static string ProfileScope(string sid, string settingsDirectory) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(sid + "\0" + Path.GetFullPath(settingsDirectory).ToUpperInvariant())));

    /// <summary>
    /// Appearance and workspace are normally saved together as one packet. A stored value that
    /// fails to decode throws instead of being treated as absent.
    /// </summary>
    internal TransferPackets? ReadSnapshot() {
        string? encoded = registry.Read(TransfersName, 399424);
        return encoded is null ? null : TransferPackets.Decode(encoded)
            ?? throw new IOException("The remembered transfers use an invalid or unsupported format.");
    }

    /// <summary>
    /// Falls back to the separate appearance value only when there is no combined packet at all.
    /// </summary>
    private string? ReadAppearance(TransferPackets? snapshot) => snapshot is null
        ? registry.Read(AppearanceName, 1024)
        : snapshot.Appearance;

    private string? ReadWorkspace(TransferPackets? snapshot) => snapshot is null
        ? registry.Read(WorkspaceName, 65536)
        : snapshot.Workspace;

    internal void LoadAppearance(LanteZo.Core.State.AppSettings settings, TransferPackets? snapshot) {
        string? encoded = ReadAppearance(snapshot);
        if (encoded is null) return;
        // Only theme names in ThemeManager.Names are accepted. A value that parses but names an
        // unknown theme is reported as invalid.
        if (!LanteZo.Core.State.AppearanceTransferV1.TryParse(encoded, ThemeManager.Names, out var appearance) || appearance is null)
            throw new IOException("The remembered appearance uses an invalid or unsupported format.");
        appearance.ApplyTo(settings);
    }

    internal WorkspaceTransfer? LoadWorkspace(TransferPackets? snapshot) {
        string? encoded = ReadWorkspace(snapshot);
        return encoded is null ? null : WorkspaceTransfer.Decode(encoded)
            ?? throw new IOException("The remembered workspace uses an invalid or unsupported format.");
    }

    internal WorkspaceTransfer? LoadWorkspace() => LoadWorkspace(ReadSnapshot());

    /// <summary>
    /// Window placement is kept outside the combined packet and is read and written without the
    /// writer lock.
    /// </summary>
    internal LanteZo.Core.State.WindowPlacement? LoadWindowPlacement() {
        string? encoded = registry.Read(WindowPlacementName, MaxWindowPlacementCharacters);
        if (encoded is null) return null;
        try { return JsonSerializer.Deserialize(
            encoded, LanteZo.Core.State.StateJsonContext.Default.WindowPlacement); }
        catch (JsonException ex) { throw new IOException("The remembered window placement is invalid.", ex); }
    }

    internal void RememberWindowPlacement(LanteZo.Core.State.WindowPlacement placement) {
        // Nothing is saved when the size cannot be restored or either coordinate is NaN or
        // infinite. The previously stored placement is then kept.
        if (!WindowPlacementPolicy.HasRestorableSize(placement)
            || !double.IsFinite(placement.X) || !double.IsFinite(placement.Y)) return;
        registry.Save(WindowPlacementName,
            JsonSerializer.Serialize(
                placement, LanteZo.Core.State.StateJsonContext.Default.WindowPlacement),
            MaxWindowPlacementCharacters);
    }

    /// <summary>
    /// Each partial save rereads the other half of the packet inside the lock. Without the lock,
    /// two windows saving at once could drop each other's change.
    /// </summary>
    internal void RememberAppearance(LanteZo.Core.State.AppearanceTransferV1 value) =>
        WithWriterLock(() => Save(new(value.Encode(), ReadWorkspace(ReadSnapshot()))));
    internal void RememberWorkspace(WorkspaceTransfer value) =>
        WithWriterLock(() => Save(new(ReadAppearance(ReadSnapshot()), value.Encode())));
    internal void RememberBoth(LanteZo.Core.State.AppearanceTransferV1 appearance, WorkspaceTransfer workspace) =>
        WithWriterLock(() => Save(new(appearance.Encode(), workspace.Encode())));
    private void Save(TransferPackets packets) =>
        registry.Save(TransfersName, packets.Encode(), 399424);

    /// <summary>
    /// Clears appearance, workspace and the combined packet, but leaves the window placement.
    /// </summary>
    internal void Forget() => WithWriterLock(() => {
        registry.Forget(AppearanceName);
        registry.Forget(WorkspaceName);
        registry.Forget(TransfersName);
    });

    private void WithWriterLock(Action action) {
        using var mutex = new Mutex(false, "Global\\LanteZo.AdministratorTransfers." + scope);
        // An AbandonedMutexException still grants ownership of the mutex. The action therefore
        // proceeds, and the finally block releases the mutex.
        try {
            // Waits at most two seconds, then gives up with an IOException.
            if (!mutex.WaitOne(TimeSpan.FromSeconds(2)))
                throw new IOException("Another administrator window is saving these preferences. Try again.");
        }
        catch (AbandonedMutexException) { }
        try { action(); }
        finally { mutex.ReleaseMutex(); }
    }
    /// <summary>
    /// Groups the exception types that Registry and mutex access can raise, so callers can treat
    /// them as store failures.
    /// </summary>
    internal static bool IsStoreFailure(Exception ex) => ex is IOException
        or UnauthorizedAccessException or System.Security.SecurityException
        or Win32Exception or WaitHandleCannotBeOpenedException;
}
