using System.Runtime.InteropServices;
using System.Security.Principal;

namespace LanteZo.Core.State;

/// <summary>The Windows integrity level of this process's token.</summary>
public static partial class WindowsTokenAuthority
{
    private const int TokenIntegrityLevel = 25;
    private const int HighIntegrityRid = 0x3000;

    /// <summary>True when this process's token runs at high (administrator) integrity or above; false off Windows.</summary>
    public static bool IsHighIntegrity => OperatingSystem.IsWindows() && IntegrityRid() >= HighIntegrityRid;

    private static int IntegrityRid()
    {
        if (!OperatingSystem.IsWindows()) return 0;
        using var identity = WindowsIdentity.GetCurrent();
        GetTokenInformation(identity.Token, TokenIntegrityLevel, 0, 0, out var needed);
        if (needed <= 0) throw new IOException("The process token's integrity level is unavailable.");
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!GetTokenInformation(identity.Token, TokenIntegrityLevel, buffer, needed, out _))
                throw new IOException("The process token's integrity level is unavailable.", Marshal.GetLastPInvokeError());
            // TOKEN_MANDATORY_LABEL starts with the label's SID pointer; its last sub-authority is the level.
            var sid = new SecurityIdentifier(Marshal.ReadIntPtr(buffer));
            var text = sid.Value;
            return int.Parse(text[(text.LastIndexOf('-') + 1)..], System.Globalization.CultureInfo.InvariantCulture);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetTokenInformation(nint token, int informationClass, nint information, int length, out int returned);
}
