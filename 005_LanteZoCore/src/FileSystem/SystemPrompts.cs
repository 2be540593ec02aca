using System.Runtime.InteropServices;
using LanteZo.Core.Diagnostics;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// macOS asks - separately for Desktop, for Documents - whether an application may read a
/// folder. The owner's folder arrives as one more option sheet rather than a refusal.
/// Every sheet is a dialog no Scan will close on its own. Which of them has been answered -
/// once for this Mac - lives in <see cref="KeepAnswersIn"/>.
/// </summary>
public static partial class SystemPrompts
{
    /// <summary>A user cannot have this many kinds; the directory holds no more than this either.</summary>
    internal const int MaxAnswers = 256;
    private const int MaxAnswersFileBytes = 64 * 1024;
    /// <summary>Where the flags field of <c>struct statfs</c> begins.</summary>
    private const int StatFlagsOffset = 64;
    private const int StatRecordBytes = 4096;
    private const uint MntLocal = 0x1000, MntRemovable = 0x200;

    // The reason names the place the way macOS names it.
    internal const string Desktop = "desktop";
    internal const string Documents = "documents";
    internal const string Downloads = "downloads";
    internal const string ICloudDrive = "icloud-drive";
    internal const string AppData = "app-data";
    internal const string RemovableVolumes = "removable-volumes";
    internal const string NetworkVolumes = "network-volumes";
    // A provider's own folder under ~/Library/CloudStorage.
    internal const string FileProviderPrefix = "file-provider:";
    private static readonly string[] FixedKinds =
        [Desktop, Documents, Downloads, ICloudDrive, AppData, RemovableVolumes, NetworkVolumes];

    private static readonly object Gate = new();
    private static readonly HashSet<string> Answers = new(StringComparer.Ordinal);
    private static string? _answersFile;

    internal static Func<string, string?>? TestKinds { get; set; }

    /// <summary>
    /// Decides afresh whether opening this file's content may ask for access, on a thread that
    /// reading cannot stall: the owner's choice to open the file is where the sheet belongs.
    /// </summary>
    public static Func<string, bool>? ContentMayAsk { get; set; }

    /// <summary>Composition point for the active workbench command's content waits; this must never
    /// matter for Explorer, a scan's worker waits, or a test process.</summary>
    public static IDisposable? OpeningContent(string path)
    {
        var ask = ContentMayAsk;
        if (ask is null) return null;
        // A failing callback means no wait, never an exception to the reader.
        try { return ask(path) ? DeviceIoScheduler.AwaitingUser() : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// The answers persist in the host's application-support directory (LanteZo.Core is the
    /// core library and names no paths). One folder may still turn out to require the owner's
    /// decision; answering it makes only that row stop asking.
    /// </summary>
    public static void KeepAnswersIn(string file)
    {
        var stored = Array.Empty<string>();
        try
        {
            var info = new FileInfo(file);
            // A missing file, or one over 64 KiB, is not read at all rather than truncated.
            if (info.Exists && info.Length <= MaxAnswersFileBytes) stored = File.ReadAllLines(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Could not read which macOS privacy questions were answered", e);
        }

        // The file is adopted even when it could not be read, so the next answer rewrites it from
        // the in-memory set alone. Answers already held are kept, not cleared.
        lock (Gate)
        {
            _answersFile = file;
            // Only lines passing IsKind are taken, up to MaxAnswers, and duplicates collapse. A
            // provider name may hold no control characters, so one stored kind is always one line.
            foreach (var kind in stored)
                if (Answers.Count < MaxAnswers && IsKind(kind)) Answers.Add(kind);
        }
    }

    internal static bool IsAnswered(string kind) { lock (Gate) return Answers.Contains(kind); }

    internal static void ForgetAnswersForTests()
    {
        lock (Gate)
        {
            Answers.Clear();
            _answersFile = null;
        }
    }

    /// <summary>
    /// Marks one read as asking the owner, when it is one of them and has not been answered before
    /// - for a waiting task on the main thread, to stop its frame budget running out while nothing
    /// is wrong. Must surround the read itself.
    /// </summary>
    /// <remarks>A read that throws - the location no longer exists, an unreadable fallback name - is
    /// ignored rather than bubbling up as an I/O failure of work that never ran: callers probe a
    /// directory before scanning it, and where a sheet should have been the scan's own read of the
    /// same path raises the same exception to the place that handles it.</remarks>
    public static FolderRead ReadingFolder(string folder, uint? volumeFlags = null)
    {
        var ask = TestKinds;
        // A test hook runs on any platform; otherwise only macOS classifies folders.
        if (ask is null && !OperatingSystem.IsMacOS()) return FolderRead.None;
        string? kind;
        try
        {
            // Volume flags are passed lazily, so statfs runs only when no home place matched and
            // the volume kinds are not both answered.
            kind = ask is not null ? ask(folder)
                : MacKind(folder, Home(), () => volumeFlags ?? MacVolumeFlags(folder), VolumesAnswered());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return FolderRead.None;
        }
        // An answered kind opens no wait.
        if (kind is null || IsAnswered(kind)) return FolderRead.None;
        return new FolderRead(kind, DeviceIoScheduler.AwaitingUser());
    }

    /// <summary>Which guarded place a folder matters as for this Mac, or null for one that reads
    /// as it always has: Desktop, Documents, Downloads, iCloud Drive, a provider's folder under
    /// <c>~/Library/CloudStorage</c>, an app's folder under <c>~/Library/Containers</c> or
    /// <c>~/Library/Group Containers</c>, or else a local or remote volume as
    /// <paramref name="volumeFlags"/> decides.</summary>
    internal static string? MacKind(
        string folder, string? home, Func<uint?> volumeFlags, bool volumesAnswered = false)
    {
        // On macOS 13 and later /Users is a firmlink into the /System/Volumes/Data volume,
        // so a folder can arrive in either spelling.
        const string dataVolume = "/System/Volumes/Data";
        // /System/Volumes/Data/Users/a/Desktop is read as /Users/a/Desktop. The bare data-volume
        // path itself stays unchanged.
        var path = folder.Length > dataVolume.Length
                   && folder.StartsWith(dataVolume + '/', StringComparison.Ordinal)
            ? folder[dataVolume.Length..] : folder;

        if (home is { Length: > 1 } && home[0] == '/')
        {
            home = home.TrimEnd('/');
            if (Under(path, home + "/Desktop")) return Desktop;
            if (Under(path, home + "/Documents")) return Documents;
            if (Under(path, home + "/Downloads")) return Downloads;
            if (Under(path, home + "/Library/Mobile Documents")) return ICloudDrive;
            // For ~/Library/CloudStorage/Foo/x the kind is file-provider:Foo. CloudStorage itself
            // has no child and falls through to the volume checks.
            if (Child(path, home + "/Library/CloudStorage") is { } provider) return FileProviderPrefix + provider;
            // Only a folder beneath Containers or Group Containers counts; the container
            // directories themselves do not.
            if (Child(path, home + "/Library/Containers") is not null
                || Child(path, home + "/Library/Group Containers") is not null) return AppData;
        }

        // Keep the more specific places above even when their volume answer has already been
        // saved.
        if (volumesAnswered) return null;

        // One sheet per kind of volume: a share is asked about separately from every local volume.
        uint flags;
        if (volumeFlags() is { } read)
            flags = read;
        else return null;
        // A mount without the local flag is a network volume wherever it is mounted.
        if ((flags & MntLocal) == 0) return NetworkVolumes;
        // A local volume that is neither removable nor mounted under /Volumes reads as it always has.
        if ((flags & MntRemovable) == 0 && !path.StartsWith("/Volumes/", StringComparison.Ordinal))
            return null;
        return RemovableVolumes;
    }

    /// <summary>
    /// Whether both volume kinds have been answered. The specific places are checked before this,
    /// so a saved volume answer never stops a Desktop, Documents, Downloads or iCloud Drive sheet.
    /// </summary>
    private static bool VolumesAnswered()
    {
        lock (Gate) return Answers.Contains(RemovableVolumes) && Answers.Contains(NetworkVolumes);
    }

    private static string? Home()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty profile path or "/" yields null, which skips every home place check.
        return home.Length > 1 ? home : null; // broken accounts allow no guard
    }

    /// <summary>
    /// The '/' check keeps /Users/a/Desktop2 from matching /Users/a/Desktop. The comparison ignores
    /// case.
    /// </summary>
    private static bool Under(string path, string place) =>
        path.StartsWith(place, StringComparison.OrdinalIgnoreCase)
        && (path.Length == place.Length || path[place.Length] == '/');

    /// <summary>The component name immediately beneath <paramref name="parent"/>, or null.</summary>
    private static string? Child(string path, string parent)
    {
        // "parent/" with nothing after it yields no child name.
        if (!Under(path, parent) || path.Length <= parent.Length + 1) return null;
        var rest = path[(parent.Length + 1)..];
        var end = rest.IndexOf('/');
        var name = end < 0 ? rest : rest[..end];
        return name.Length > 0 ? name : null;
    }

    /// <summary>Whether a stored line names one of the fixed kinds or a provider's folder
    /// (<see cref="FileProviderPrefix"/>); <see cref="KeepAnswersIn"/> ignores anything else.</summary>
    internal static bool IsKind(string kind) =>
        kind is not null && (FixedKinds.Contains(kind, StringComparer.Ordinal)
                             || kind.StartsWith(FileProviderPrefix, StringComparison.Ordinal)
                                 && kind.Length > FileProviderPrefix.Length
                                 && kind.Length <= FileProviderPrefix.Length + 255
                                 && kind.AsSpan(FileProviderPrefix.Length).IndexOfAny('/', '\\') < 0
                                 && kind.AsSpan(FileProviderPrefix.Length).IndexOfAnyInRange('\x00', '\x1F') < 0);

    private static void Answer(string kind)
    {
        lock (Gate)
        {
            // A duplicate answer, or one past the cap, leaves the file untouched. Without a file
            // an answer lives in memory only.
            if (Answers.Count >= MaxAnswers || !Answers.Add(kind)) return;
            if (_answersFile is not { } file) return;
            // Write a sibling and rename it over: an answer that does not survive is one sheet
            // asking again after a fatal exit.
            var temporary = file + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        // The write stays inside the lock, so two answers never interleave files. The whole set is
        // written in ordinal order each time.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllLines(temporary, Answers.Order(StringComparer.Ordinal));
            File.Move(temporary, file, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Could not keep which macOS privacy questions were answered", e);
            // A failed write keeps the in-memory answer. Removing the sibling is best effort.
            try { File.Delete(temporary); }
            catch (Exception d) when (d is IOException or UnauthorizedAccessException) { }
        }
        }
    }

    internal static uint? MacVolumeFlagsForTests(string folder) =>
        OperatingSystem.IsMacOS() ? MacVolumeFlags(folder) : null;

    internal static bool IsLocalMacVolume(string folder) =>
        OperatingSystem.IsMacOS() && MacVolumeFlags(folder) is { } flags && (flags & MntLocal) != 0;

    /// <summary>
    /// statfs reports the filesystem's mount point, so the flags classify the whole mount rather
    /// than whichever folder was asked about. A mount the call fails on classifies as neither.
    /// </summary>
    private static unsafe uint? MacVolumeFlags(string folder)
    {
        var buffer = stackalloc byte[StatRecordBytes];
        new Span<byte>(buffer, StatRecordBytes).Clear();
        // The statfs symbol differs by architecture so that both calls fill the layout whose flags
        // sit at StatFlagsOffset. The zeroed buffer is larger than that record.
        var call = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? MacStatFs(folder, buffer) : MacStatFs64(folder, buffer);
        // A failed call yields null, and MacKind then treats the folder as no guarded volume.
        return call != 0
            ? null
            : *(uint*)(buffer + StatFlagsOffset);
    }

    [LibraryImport("libc", EntryPoint = "statfs", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int MacStatFs(string path, byte* buffer);
    [LibraryImport("libc", EntryPoint = "statfs$INODE64", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int MacStatFs64(string path, byte* buffer);

    /// <summary>One sheet for one place, released the moment one of them is granted (or a scan
    /// ends): granting one sheet is what lets the system raise the other afterwards.</summary>
    public sealed class FolderRead : IDisposable
    {
        /// <summary>No check applies: nothing to answer, and nothing to close.</summary>
        internal static readonly FolderRead None = new(null, null);

        private IDisposable? _wait;
        private int _answered; // Interlocked: the owner's answer fires from the main thread

        internal FolderRead(string? kind, IDisposable? wait)
        {
            Kind = kind;
            _wait = wait;
        }

        public string? Kind { get; }

        /// <summary>Remembered permanently: one accepted sheet per place until the user grants it,
        /// and none once granted.</summary>
        public void Answered()
        {
            // Only the first call records the answer and releases the wait. Answered after Dispose
            // still records the kind.
            if (Kind is null || Interlocked.Exchange(ref _answered, 1) != 0) return;
            Interlocked.Exchange(ref _wait, null)?.Dispose();
            SystemPrompts.Answer(Kind);
        }

        /// <summary>
        /// The exchange makes Dispose repeatable and ensures exactly one of Dispose and Answered
        /// disposes the wait.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _wait, null)?.Dispose();
    }
}
