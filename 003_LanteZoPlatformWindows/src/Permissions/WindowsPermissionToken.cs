using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Permissions;

/// <summary>
/// What a reviewed permission change binds to in a Windows token: its user, its logon session and
/// its modification id (which changes whenever the token's groups or privileges change), and the
/// owners the token may assign.
/// </summary>
internal static class WindowsPermissionToken
{
    private const uint TokenQuery = 0x0008, SeGroupOwner = 0x8, SeGroupEnabled = 0x4;

    /// <summary>One token's identity at one moment.</summary>
    internal readonly record struct Stamp(string UserSid, long AuthenticationId, long ModifiedId);

    /// <summary>The owners a token may set: its user and its enabled owner-capable groups.</summary>
    internal sealed record OwnerSet(Stamp Stamp, ImmutableHashSet<Principal> Choices);

    /// <summary>The stamp of this process's token.</summary>
    internal static Stamp CurrentStamp()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
        return ReadStamp(identity.AccessToken);
    }

    /// <summary>The stamp and assignable owners of the token of <paramref name="process"/>.</summary>
    internal static OwnerSet ReadOwners(SafeHandle process, string authority)
    {
        if (!OpenProcessToken(process, TokenQuery, out var token))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "The Windows token could not be opened.");
        using (token)
        {
            var stamp = ReadStamp(token);
            var choices = ImmutableHashSet.CreateBuilder<Principal>();
            choices.Add(new Principal(PrincipalKind.Sid, stamp.UserSid, authority));
            Read(token, 2 /* TokenGroups */, groups =>
            {
                var count = (uint)Marshal.ReadInt32(groups);
                var entry = groups + IntPtr.Size;
                for (var i = 0u; i < count; i++, entry += IntPtr.Size * 2)
                {
                    var attributes = (uint)Marshal.ReadInt32(entry + IntPtr.Size);
                    if ((attributes & (SeGroupOwner | SeGroupEnabled)) == (SeGroupOwner | SeGroupEnabled))
                        choices.Add(new Principal(PrincipalKind.Sid, new SecurityIdentifier(Marshal.ReadIntPtr(entry)).Value, authority));
                }
                return 0;
            });
            return new OwnerSet(stamp, choices.ToImmutable());
        }
    }

    private static Stamp ReadStamp(SafeAccessTokenHandle token)
    {
        var user = Read(token, 1 /* TokenUser */, buffer => new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value);
        // TOKEN_STATISTICS: TokenId at 0, AuthenticationId at 8, ..., ModifiedId at 48.
        var (session, modified) = Read(token, 10 /* TokenStatistics */,
            buffer => (Marshal.ReadInt64(buffer, 8), Marshal.ReadInt64(buffer, 48)));
        return new Stamp(user, session, modified);
    }

    private static T Read<T>(SafeAccessTokenHandle token, int kind, Func<nint, T> read)
    {
        GetTokenInformation(token, kind, 0, 0, out var needed);
        if (needed == 0) throw new Win32Exception(Marshal.GetLastPInvokeError(), "The Windows token could not be read.");
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!GetTokenInformation(token, kind, buffer, needed, out _))
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "The Windows token could not be read.");
            return read(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeHandle process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int kind, nint buffer, int length, out int needed);
}
