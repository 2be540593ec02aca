using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace LanteZo.Core.FileSystem;

/// <summary>POSIX mode text and the identity of the running account.</summary>
public static partial class UnixPermissions
{
    [LibraryImport("libc", EntryPoint = "geteuid")]
    private static partial uint GetEffectiveUserId();

    /// <summary>The effective user ID of this process; uint.MaxValue where Unix IDs do not exist.</summary>
    public static uint CurrentUserId { get; } = OperatingSystem.IsWindows() ? uint.MaxValue : GetEffectiveUserId();

    private const UnixFileMode Special = UnixFileMode.SetUser | UnixFileMode.SetGroup | UnixFileMode.StickyBit;

    /// <summary>Three octal digits, or four when a set-ID or sticky bit is on: 0755 gives "755", 04755 "4755".</summary>
    public static string Octal(UnixFileMode mode)
    {
        var bits = (int)mode & 0xFFF;
        return Convert.ToString(bits, 8).PadLeft((mode & Special) != 0 ? 4 : 3, '0');
    }

    /// <summary>Parses three or four octal digits.</summary>
    public static bool TryParseOctal(string? text, out UnixFileMode mode)
    {
        mode = 0;
        if (text is not { Length: 3 or 4 } || text.Any(c => c is < '0' or > '7')) return false;
        var value = 0;
        foreach (var c in text) value = value * 8 + (c - '0');
        mode = (UnixFileMode)value;
        return true;
    }

    /// <summary>The ls-style text of a mode with its octal value, as "rwxr-xr-x (755)".</summary>
    public static string Format(UnixFileMode mode)
    {
        var text = new StringBuilder(9);
        void Triplet(UnixFileMode read, UnixFileMode write, UnixFileMode execute, UnixFileMode special, char set, char setOnly)
        {
            text.Append((mode & read) != 0 ? 'r' : '-');
            text.Append((mode & write) != 0 ? 'w' : '-');
            var x = (mode & execute) != 0;
            text.Append((mode & special) != 0 ? x ? set : setOnly : x ? 'x' : '-');
        }
        Triplet(UnixFileMode.UserRead, UnixFileMode.UserWrite, UnixFileMode.UserExecute, UnixFileMode.SetUser, 's', 'S');
        Triplet(UnixFileMode.GroupRead, UnixFileMode.GroupWrite, UnixFileMode.GroupExecute, UnixFileMode.SetGroup, 's', 'S');
        Triplet(UnixFileMode.OtherRead, UnixFileMode.OtherWrite, UnixFileMode.OtherExecute, UnixFileMode.StickyBit, 't', 'T');
        return text + " (" + Octal(mode) + ")";
    }

    /// <summary>
    /// The mode a copy receives: the permission bits, with set-user-ID and set-group-ID dropped
    /// from files so a copy never gains another account's authority; a folder keeps set-group-ID
    /// and sticky, which only shape what is created inside it.
    /// </summary>
    public static UnixFileMode ForCopy(UnixFileMode mode, bool directory)
    {
        mode &= (UnixFileMode)0xFFF;
        return directory ? mode & ~UnixFileMode.SetUser : mode & ~(UnixFileMode.SetUser | UnixFileMode.SetGroup);
    }

    /// <summary>The user name of a UID, or the number when none is known.</summary>
    public static string UserName(uint id) => Name(PrincipalKind.UnixUser, id);

    /// <summary>The group name of a GID, or the number when none is known.</summary>
    public static string GroupName(uint id) => Name(PrincipalKind.UnixGroup, id);

    private static string Name(PrincipalKind kind, uint id)
    {
        var number = id.ToString(CultureInfo.InvariantCulture);
        try
        {
            var name = new UnixOwnershipNative().LookUp(new Principal(kind, number, ""));
            return name.Status == NameStatus.Resolved && !string.IsNullOrEmpty(name.Name) ? name.Name : number;
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            return number;
        }
    }
}
