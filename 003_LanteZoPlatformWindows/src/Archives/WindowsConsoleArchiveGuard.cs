using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace LanteZo.Platform.Windows.Archives;

/// <summary>
/// Checks the archive worker beside the console host before archive writing is offered: it must be
/// a console program (so starting it opens no window and it inherits its pipes as standard
/// handles) built for the same machine architecture as this process.
/// </summary>
internal static class WindowsConsoleArchiveGuard
{
    private const ushort ConsoleSubsystem = 3;

    /// <summary>Null when the worker can serve this host; otherwise the text the user sees.</summary>
    internal static string? Problem(string executable)
    {
        if (!OperatingSystem.IsWindows()) return null;
        if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable))
            return "Archive writing is not available: the archive worker (lantezo-archive-worker.exe) is missing beside LanteZo.";
        try
        {
            var worker = Header(executable);
            var own = Environment.ProcessPath is { } self ? Header(self) : null;
            if (worker is null)
                return "Archive writing is not available: the archive worker beside LanteZo is not a Windows program.";
            if (worker.Value.Subsystem != ConsoleSubsystem)
                return "Archive writing is not available: the archive worker beside LanteZo is not a console program.";
            if (own is { } host && host.Machine != worker.Value.Machine)
                return "Archive writing is not available: the archive worker beside LanteZo is built for another processor.";
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return "Archive writing is not available: the archive worker beside LanteZo cannot be read. " + error.Message;
        }
    }

    /// <summary>The COFF machine and the optional header's subsystem of a PE image, or null when
    /// the file is not one.</summary>
    private static (ushort Machine, ushort Subsystem)? Header(string path)
    {
        using var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        Span<byte> dos = stackalloc byte[64];
        if (RandomAccess.Read(file, dos, 0) != dos.Length || dos[0] != (byte)'M' || dos[1] != (byte)'Z') return null;
        var pe = BinaryPrimitives.ReadInt32LittleEndian(dos[0x3C..]);
        if (pe is < 64 or > 1024 * 1024) return null;
        // "PE\0\0", the 20-byte COFF header, then the optional header whose subsystem sits at 68
        // in both the PE32 and PE32+ layouts.
        Span<byte> header = stackalloc byte[4 + 20 + 70];
        if (RandomAccess.Read(file, header, pe) != header.Length
            || BinaryPrimitives.ReadUInt32LittleEndian(header) != 0x00004550) return null;
        var machine = BinaryPrimitives.ReadUInt16LittleEndian(header[4..]);
        var subsystem = BinaryPrimitives.ReadUInt16LittleEndian(header[(24 + 68)..]);
        return (machine, subsystem);
    }
}
