using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Reads the native host observation that ties a private profile to this machine: the Windows
/// hardware profile GUID, the macOS host UUID, or on Linux an application-specific id derived
/// from /etc/machine-id (the raw machine id never leaves this method). When the host offers no
/// usable observation the profile stays unverified.
/// </summary>
internal static partial class AnalysisNativeHostProfile
{
    // The application key of the Linux derivation (16 ASCII bytes), so other programs that
    // derive their own id from the same machine id get unrelated values.
    static ReadOnlySpan<byte> LinuxApplication => "LanteZo-analysis"u8;

    internal static AnalysisHostProfileIdentity Read(Guid profile)
    {
        Span<byte> observation = stackalloc byte[16];
        try
        {
            AnalysisHostObservation? method =
                OperatingSystem.IsWindows() && ReadWindows(observation) ? AnalysisHostObservation.WindowsHardwareProfile
                : OperatingSystem.IsMacOS() && ReadDarwin(observation) ? AnalysisHostObservation.DarwinHostUuid
                : OperatingSystem.IsLinux() && ReadLinux(observation) ? AnalysisHostObservation.LinuxApplicationMachineId
                : null;
            // An all-zero or all-0xFF observation is no host identity; Create refuses it.
            if (method is { } known && observation.IndexOfAnyExcept((byte)0) >= 0
                && observation.IndexOfAnyExcept((byte)0xff) >= 0)
                return AnalysisHostProfileIdentity.Create(profile, known, observation);
            return AnalysisHostProfileIdentity.Unverified(profile);
        }
        finally { CryptographicOperations.ZeroMemory(observation); }
    }

    static bool ReadLinux(Span<byte> observation)
    {
        string text;
        try { text = File.ReadAllText("/etc/machine-id", Encoding.ASCII).Trim(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
        if (text.Length != 32 || text.Any(c => !char.IsAsciiHexDigit(c))) return false;
        var machine = Convert.FromHexString(text);
        try
        {
            Span<byte> derived = stackalloc byte[32];
            HMACSHA256.HashData(machine, LinuxApplication, derived);
            derived[..16].CopyTo(observation);
            CryptographicOperations.ZeroMemory(derived);
            return true;
        }
        finally { CryptographicOperations.ZeroMemory(machine); }
    }

    static unsafe bool ReadDarwin(Span<byte> observation)
    {
        // gethostuuid waits at most the given time for the host UUID.
        var wait = stackalloc long[2];
        wait[0] = 5;
        wait[1] = 0;
        fixed (byte* uuid = observation)
            return GetHostUuid(uuid, wait) == 0;
    }

    static unsafe bool ReadWindows(Span<byte> observation)
    {
        // HW_PROFILE_INFOW: DWORD dwDockInfo, WCHAR szHwProfileGuid[39], WCHAR szHwProfileName[80].
        var info = stackalloc byte[4 + 39 * 2 + 80 * 2];
        if (!GetCurrentHwProfile(info)) return false;
        var guid = new string((char*)(info + 4), 0, 38);
        if (!Guid.TryParseExact(guid, "B", out var parsed)) return false;
        return parsed.TryWriteBytes(observation, bigEndian: true, out _);
    }

    [LibraryImport("libc", EntryPoint = "gethostuuid")]
    private static unsafe partial int GetHostUuid(byte* uuid, long* wait);

    [LibraryImport("advapi32.dll", EntryPoint = "GetCurrentHwProfileW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool GetCurrentHwProfile(byte* info);
}
