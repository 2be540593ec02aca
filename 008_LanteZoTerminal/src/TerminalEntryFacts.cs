namespace LanteZo.Terminal;

using System.IO;
using LanteZo.Core.FileSystem;

/// <summary>Type-encoded mode, owner and link facts shared by pane and file-info prose.</summary>
internal sealed record TerminalEntryFacts(
    char Type,
    uint Mode,
    string Owner,
    string? LinkTarget
) {
    /// <summary>Whether the symbolic-link target is absent.</summary>
    internal bool TargetMissing { get; init; }

    /// <summary>Whether the symbolic-link target is a directory.</summary>
    internal bool TargetIsDirectory { get; init; }

    /// <summary>Classification suffix implied by the object's type and executable bits.</summary>
    internal string Marker => Type switch {
        'd' => "/", 'l' => "@", 'p' => "|", 's' => "=", '-' when (Mode & 73) != 0 => "*", _ => "",
    };

    /// <summary>Unix permission text with setuid, setgid and sticky markers.</summary>
    internal string ModeText {
        get {
            Span<char> value = stackalloc char[10];
            value[0] = Type;
            ReadOnlySpan<char> bits = "rwxrwxrwx";
            // Bit 8 - i walks from owner read (0x100) down to other execute (0x1).
            for (var i = 0; i < 9; i++) value[i + 1] = (Mode & (1 << (8 - i))) != 0 ? bits[i] : '-';
            // Special bits overwrite an execute slot: lowercase when that execute bit is set,
            // uppercase when it is not. Mode 0x9ED gives "-rwsr-xr-x".
            if ((Mode & 0x800) != 0) value[3] = value[3] == 'x' ? 's' : 'S';
            if ((Mode & 0x400) != 0) value[6] = value[6] == 'x' ? 's' : 'S';
            if ((Mode & 0x200) != 0) value[9] = value[9] == 'x' ? 't' : 'T';
            return new(value);
        }
    }

    /// <summary>Reads native metadata without following symbolic links and omits unavailable facts.</summary>
    internal static TerminalEntryFacts? Read(string path) {
        try {
            if (OperatingSystem.IsWindows()) {
                var info = new FileInfo(path);
                // FileInfo.Exists is false for directories, so directories need their own check.
                if (!info.Exists && !Directory.Exists(path)) return null;
                var attributes = File.GetAttributes(path);
                var link = (attributes & FileAttributes.ReparsePoint) != 0;
                // The reparse-point test comes first because a linked directory also carries the
                // Directory attribute. Mode 0 makes ModeText all dashes.
                return new(link ? 'l' : (attributes & FileAttributes.Directory) != 0 ? 'd' : '-', 0,
                    "", link ? info.LinkTarget : null);
            }
            if (UnixFiles.Stat(path, followLinks: false) is not { } stat) return null;
            var type = stat.FileType switch {
                UnixStatKind.Directory => 'd', UnixStatKind.Symlink => 'l', UnixStatKind.Fifo => 'p',
                UnixStatKind.Socket => 's', UnixStatKind.Character => 'c', UnixStatKind.Block => 'b', _ => '-',
            };
            return new(type, stat.Mode, $"{UnixPermissions.UserName(stat.Owner)}:{UnixPermissions.GroupName(stat.Group)}",
                type == 'l' ? new FileInfo(path).LinkTarget : null);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
            // Only these exception types become null; any other exception propagates.
            return null;
        }
    }

    /// <summary>Reports whether a symbolic-link target is absent and whether it is a directory.</summary>
    internal static (bool Missing, bool Directory) TargetState(string target)
    {
        try {
            var missing = !Path.Exists(target);
            return (missing, !missing && Directory.Exists(target));
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or
            ArgumentException or NotSupportedException) {
            // A target that cannot be checked counts as missing and never as a directory.
            return (true, false);
        }
    }
}
