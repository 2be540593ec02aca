/*
 * Stores named text for an elevated session as string values in an HKLM key of the 64-bit registry
 * view, guarded by that key's security descriptor. Each public method first demands an
 * administrator session, then runs ValidateAccess on the key before touching a value. Save creates
 * the key with an owner-administrators descriptor whose protected DACL grants full control to
 * SYSTEM and administrators. RegCreateKeyExW applies that descriptor only when it creates the key,
 * so the later check is what rejects an existing key with other permissions. Read and Forget treat
 * a missing key as nothing stored.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using LanteZo.Core.State;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

// Keeps remembered transfers as REG_SZ values in an HKLM key that only SYSTEM and administrators may access.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class AdministratorTransferRegistry
{
    private const string RegistryPath = "SOFTWARE\\LanteZo.AdministratorTransfers"; private const int KeyAccess = 0x2011B, FullControl = 0xF003F; private const string AdministratorSid = "S-1-5-32-544", SystemSid = "S-1-5-18"; private const uint StringType = 1; private const int NotFound = 2, MoreData = 234;
    /// <summary>
    /// Subkey under HKLM; the internal constructor lets a different path replace the default one.
    /// </summary>
    private readonly string _path;

    public AdministratorTransferRegistry() : this(RegistryPath) {}
    internal AdministratorTransferRegistry(string path) => _path = path;

    public string? Read(string name, int maxCharacters)
    {
        RequireAdministrator();
        using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); using RegistryKey? key = machine.OpenSubKey(_path); if (key is null) return null; ValidateAccess(key.Handle);
        // The first query passes no buffer, so it only learns the stored type and byte size; a
        // missing value returns null.
        uint length = 0, type; int error = QueryValue(key.Handle, name, 0, out type, null, ref length); if (error == NotFound) return null;
        switch (error) {
            // The size limit counts UTF-16 bytes including the terminator: with maxCharacters 4 it
            // is (4+1)*2 = 10 bytes. The value can change between the two queries, so the checks
            // run again and a final two-byte NUL is required before decoding without it. A value
            // deleted in between yields null, and one that grew yields a nonzero error and a
            // Win32Exception.
            case 0: case MoreData: if (type != StringType || length < 2 || length % 2 != 0 || length > (maxCharacters + 1) * 2) throw new IOException("The remembered transfer is invalid or too large."); byte[] data = new byte[(int)length]; error = QueryValue(key.Handle, name, 0, out type, data, ref length); if (error == NotFound) return null; if (error != 0) throw new Win32Exception(error); if (type != StringType || length < 2 || length % 2 != 0 || data[(int)length - 1] != 0 || data[(int)length - 2] != 0) throw new IOException("The remembered transfer is invalid."); return System.Text.Encoding.Unicode.GetString(data, 0, (int)length - 2);
            default: throw new Win32Exception(error);
        }
    }

    public void Save(string name, string text, int maxCharacters)
    {
        RequireAdministrator();
        if (text.Length > maxCharacters) throw new IOException("The transfer exceeds the size limit.");
        using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); using SafeRegistryHandle key = OpenOrCreate(machine.Handle); ValidateAccess(key);
        // Appending the terminator makes the stored size (length+1)*2 bytes; for example "abc"
        // becomes 8 bytes, which Read accepts for the same maxCharacters.
        byte[] data = System.Text.Encoding.Unicode.GetBytes(text + "\0"); int error = SetValue(key, name, 0, StringType, data, (uint)data.Length); if (error != 0) throw new Win32Exception(error);
    }

    public void Forget(string name)
    {
        RequireAdministrator();
        using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); using RegistryKey? key = machine.OpenSubKey(_path, true); if (key is null) return;
        // Passing false makes deleting an absent value a no-op.
        ValidateAccess(key.Handle); key.DeleteValue(name, false);
    }

    private static void RequireAdministrator()
    {
        // Also refuses non-Windows hosts and any session that WindowsTokenAuthority does not
        // report as high integrity.
        if (!OperatingSystem.IsWindows() || !WindowsTokenAuthority.IsHighIntegrity)
            throw new UnauthorizedAccessException("Remembered transfers are available only in an administrator session.");
    }

    /// <summary>
    /// Passes only when administrators own the key, the DACL is protected from inheritance, and it
    /// holds exactly two entries: one full-control allow for SYSTEM and one for administrators,
    /// each with no ACE flags.
    /// </summary>
    private static void ValidateAccess(SafeRegistryHandle key) { var acl = RegistryAcl.ReadDescriptor(key); RawAcl? d = acl.DiscretionaryAcl; if (acl.Owner?.Value != AdministratorSid || (acl.ControlFlags & ControlFlags.DiscretionaryAclProtected) == 0 || d is null || d.Count != 2 || !AllowsExactly(d, SystemSid) || !AllowsExactly(d, AdministratorSid)) throw new UnauthorizedAccessException("The administrator transfer store is not private to Windows administrators."); }
    private static bool AllowsExactly(RawAcl acl, string sid) => acl.Cast<GenericAce>().Any(ace => ace is CommonAce c && c.AceQualifier == AceQualifier.AccessAllowed && ace.AceFlags == AceFlags.None && c.AccessMask == FullControl && c.SecurityIdentifier.Value == sid);
    private unsafe SafeRegistryHandle OpenOrCreate(SafeRegistryHandle machine)
    {
        // SDDL form of the descriptor that ValidateAccess demands, serialized to binary for the
        // native call.
        var security = new RawSecurityDescriptor("O:BAG:BAD:P(A;;KA;;;SY)(A;;KA;;;BA)"); byte[] binary = new byte[security.BinaryLength]; security.GetBinaryForm(binary, 0);
        // The fixed block pins the descriptor so the pointer in SecurityAttributes stays valid
        // during RegCreateKeyExW; on failure the returned handle is disposed before throwing.
        fixed (byte* descriptor = binary) { var attributes = new SecurityAttributes { Length = (uint)sizeof(SecurityAttributes), Descriptor = (nint)descriptor }; int error = CreateKey(machine, _path, 0, null, 0, KeyAccess, (nint)(&attributes), out SafeRegistryHandle result, out _); if (error != 0) { result.Dispose(); throw new Win32Exception(error); } return result; }
    }

    struct SecurityAttributes { internal uint Length; internal nint Descriptor; internal int InheritHandle; }

    [LibraryImport("advapi32.dll", EntryPoint = "RegCreateKeyExW", StringMarshalling = StringMarshalling.Utf16)] private static unsafe partial int CreateKey(SafeRegistryHandle key, string name, uint reserved, string? className, uint options, int access, nint securityAttributes, out SafeRegistryHandle result, out uint disposition);
    [LibraryImport("advapi32.dll", EntryPoint = "RegQueryValueExW", StringMarshalling = StringMarshalling.Utf16)] private static unsafe partial int QueryValue(SafeRegistryHandle key, string name, nint reserved, out uint type, [Out] byte[]? data, ref uint length);
    [LibraryImport("advapi32.dll", EntryPoint = "RegSetValueExW", StringMarshalling = StringMarshalling.Utf16)] private static unsafe partial int SetValue(SafeRegistryHandle key, string name, uint reserved, uint type, byte[] data, uint length);
}
