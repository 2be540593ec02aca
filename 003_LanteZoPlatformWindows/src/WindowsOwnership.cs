/*
 * Reads the owner of a Windows file-system item and turns an owner SID into a display name. Every
 * outcome comes back as a status plus a user-facing message, never as an exception. ReadOwner
 * first converts the path to the \\?\ extended form with TryExtendedPath. It then opens a handle
 * through the injected native layer, asks for the owner SID, and checks the volume to decide
 * whether ownership is stored persistently. LookUp passes a SID principal to the native account
 * lookup and grows its buffers once when Windows reports them too small.
 */
using System.Buffers;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Principal;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

/// <summary>
/// Result of the volume query: FileSystem and Flags are meaningful only when Error is zero, and
/// Flags is tested against PersistentAcls.
/// </summary>
internal readonly record struct OwnershipVolume(int Error, string FileSystem, uint Flags);

public sealed class WindowsOwnership : IOwnership
{
    /// <summary>
    /// Default for the validated flag when a native layer is supplied through the internal
    /// constructor.
    /// </summary>
    internal const bool X64Validated = true;
    private readonly IWindowsOwnershipNative _native;
    private readonly bool _validated;

    /// <summary>
    /// Only an x64 process on Windows counts as validated; for any other combination IsSupported is
    /// false and ReadOwner returns Unavailable without touching the native layer.
    /// </summary>
    public WindowsOwnership()
        : this(new WindowsOwnershipNative(), OperatingSystem.IsWindows() && RuntimeInformation.ProcessArchitecture is Architecture.X64) { }

    /// <summary>
    /// Accepts any IWindowsOwnershipNative, so the native calls can be replaced, and treats it as
    /// validated unless told otherwise.
    /// </summary>
    internal WindowsOwnership(IWindowsOwnershipNative native, bool validated = X64Validated)
    {
        _native = native;
        _validated = validated;
    }

    public bool IsSupported => _validated;

    public OwnerRead ReadOwner(string path)
    {
        if (!_validated)
        {
            return new OwnerRead(OwnerReadStatus.Unavailable, Message: "Native ownership validation is pending for this Windows architecture.");
        }
        if (!TryExtendedPath(path, out var extended))
        {
            return new OwnerRead(OwnerReadStatus.Unavailable, Message: "Ownership requires an absolute drive or UNC file-system path.");
        }

        // Only READ_CONTROL access is requested, and read, write and delete sharing is allowed.
        // Backup semantics lets directories be opened, and the reparse-point flag opens a link
        // itself rather than its target.
        using var handle = _native.Open(extended, WindowsOwnershipNative.ReadControl, WindowsOwnershipNative.ShareReadWrite | WindowsOwnershipNative.ShareDelete,
            WindowsOwnershipNative.OpenExisting, WindowsOwnershipNative.BackupSemantics | WindowsOwnershipNative.OpenReparsePoint, out var error);
        if (handle.IsInvalid)
        {
            // Open failures pass querying as false, so file-not-found and path-not-found map to
            // Gone.
            return Error(error, false);
        }
        error = _native.Owner(handle, out var sid);
        if (error != 0)
        {
            // Query failures pass querying as true: not-found codes then fall through to the
            // generic Apart message, and invalid-function or not-supported codes become
            // Unavailable.
            return Error(error, true);
        }
        if (string.IsNullOrEmpty(sid))
        {
            return new OwnerRead(OwnerReadStatus.Unavailable, Message: "The item's security descriptor names no owner.");
        }

        var owner = new Principal(PrincipalKind.Sid, sid, "");
        var volume = _native.Volume(handle);
        // Persistence counts as verified only when the volume query succeeded, the file system is
        // NTFS (case-insensitive) and the PersistentAcls bit is set. On FAT32, for example, the
        // owner is still Present but carries the caveat message.
        var persistent = volume.Error == 0 && volume.FileSystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase) &&
            (volume.Flags & WindowsOwnershipNative.PersistentAcls) != 0;
        return new OwnerRead(OwnerReadStatus.Present, owner, persistent ? null : "Owner reported by the operating system; persistent storage of ownership was not verified.");
    }

    /// <summary>
    /// Makes no native call; the result is always Unavailable.
    /// </summary>
    public OwnerRead ReadGroup(string path) =>
        new(OwnerReadStatus.Unavailable, Message: "A Group column is not provided for Windows file-system entries.");

    public PrincipalName LookUp(Principal principal)
    {
        // Only SID principals with an empty Authority reach the native lookup; anything else is
        // reported as Apart.
        if (principal.Kind != PrincipalKind.Sid || principal.Authority.Length != 0)
        {
            return new PrincipalName(NameStatus.Apart, Message: "This computer cannot name that identity namespace.");
        }

        var name = 512;
        var domain = 512;
        // Allows at most two attempts, first with 512-character buffers and then with the sizes
        // Windows reported. A second insufficient-buffer result falls out to the final Apart
        // message.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var lookup = _native.LookUp(principal, name, domain);
            if (lookup.Error == 0)
            {
                if (string.IsNullOrEmpty(lookup.Name))
                {
                    return new PrincipalName(NameStatus.Apart, Message: "Windows returned an unusable account name.");
                }

                // Produces DOMAIN\name when Windows returns a domain, and the bare name otherwise.
                var text = string.IsNullOrEmpty(lookup.Domain) ? lookup.Name : lookup.Domain + "\\" + lookup.Name;
                // Any SID use value not listed leaves the kind label null.
                var kind = lookup.Use switch
                {
                    WindowsOwnershipNative.SidNameUser => "User account",
                    WindowsOwnershipNative.SidNameGroup => "Group",
                    WindowsOwnershipNative.SidNameAlias => "Local group",
                    WindowsOwnershipNative.SidNameWellKnownGroup => "Built-in identity",
                    WindowsOwnershipNative.SidNameDeletedAccount => "Windows reports a deleted account",
                    WindowsOwnershipNative.SidNameComputer => "Computer account",
                    _ => null
                };
                return new PrincipalName(NameStatus.Named, text, kind);
            }
            // None-mapped means Windows has no account name for this SID on this computer, so it
            // is reported as NoLocalName rather than as a failure.
            if (lookup.Error == WindowsOwnershipNative.ErrorNoneMapped)
            {
                return new PrincipalName(NameStatus.NoLocalName);
            }
            if (lookup.Error != WindowsOwnershipNative.ErrorInsufficientBuffer)
            {
                return new PrincipalName(NameStatus.Apart, Message: Message(lookup.Error));
            }
            // Required sizes above 4096 are refused before resizing, which also keeps the checked
            // casts below in range.
            if (lookup.RequiredName > 4096 || lookup.RequiredDomain > 4096)
            {
                return new PrincipalName(NameStatus.Apart, Message: "The account lookup exceeded its bounded buffer limit.");
            }
            // Math.Max never shrinks a buffer: a required name size of 600 gives 600, while the
            // domain stays at 512 unless more is asked for.
            name = Math.Max(name, checked((int)lookup.RequiredName));
            domain = Math.Max(domain, checked((int)lookup.RequiredDomain));
        }
        return new PrincipalName(NameStatus.Apart, Message: "The account lookup could not fit its bounded buffers.");
    }

    private static OwnerRead Error(int error, bool querying)
    {
        // Maps one Win32 code to a status. Each `when` guard covers its whole `or` pattern, so
        // not-found codes become Gone only when opening, and invalid-function or not-supported
        // codes become Unavailable only when querying.
        return error switch
        {
            WindowsOwnershipNative.ErrorAccessDenied => new OwnerRead(OwnerReadStatus.Denied, Message:
                "Windows did not allow reading this item's security information. The item has an owner; LanteZo may not see it."),
            WindowsOwnershipNative.ErrorFileNotFound or WindowsOwnershipNative.ErrorPathNotFound when !querying =>
                new OwnerRead(OwnerReadStatus.Gone, Message: "No longer there."),
            WindowsOwnershipNative.ErrorSharingViolation or WindowsOwnershipNative.ErrorLockViolation =>
                new OwnerRead(OwnerReadStatus.Apart, Message: "Temporarily in use by the system or another program. LanteZo retries while the row is shown."),
            WindowsOwnershipNative.ErrorInvalidFunction or
            WindowsOwnershipNative.ErrorNotSupported when querying =>
                new OwnerRead(OwnerReadStatus.Unavailable, Message: "This file system did not provide usable ownership information."),
            _ => new OwnerRead(OwnerReadStatus.Apart, Message: Message(error))
        };
    }

    /// <summary>
    /// Win32Exception supplies the system text for the code; trailing periods are trimmed and one
    /// is added, so the message ends with exactly one.
    /// </summary>
    private static string Message(int error) =>
        new Win32Exception(error).Message.TrimEnd('.') + ".";

    /// <summary>
    /// Accepts an already-extended drive or UNC path unchanged, prefixes an absolute drive path,
    /// and rewrites \\server\share into the UNC form. For example, C:\data\a.txt becomes
    /// \\?\C:\data\a.txt and \\srv\share\x becomes \\?\UNC\srv\share\x; relative paths fail.
    /// </summary>
    internal static bool TryExtendedPath(string path, [NotNullWhen(true)] out string? extended)
    {
        extended = null;
        // A NUL character would end the string at the native call, so such paths are refused
        // outright.
        if (string.IsNullOrEmpty(path) || path.Contains('\0'))
        {
            return false;
        }
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            var rest = path.AsSpan(4);
            // && binds tighter than ||, so the UNC prefix and the share check must both hold for
            // the second branch.
            if (HasDriveRoot(rest) || rest.StartsWith("UNC\\".AsSpan(), StringComparison.OrdinalIgnoreCase) && HasUncShare(rest[4..]))
            {
                extended = path;
                return true;
            }
            return false;
        }
        if (HasDriveRoot(path.AsSpan()))
        {
            extended = "\\\\?\\" + path;
            return true;
        }
        if (path.StartsWith(@"\\", StringComparison.Ordinal) && HasUncShare(path.AsSpan(2)))
        {
            extended = @"\\?\UNC\" + path[2..];
            return true;
        }
        return false;
    }

    // Recognise visible drive-letter roots but retain the long-standing exclusion of drive-relative C:foo.
    internal static bool HasDriveRoot(ReadOnlySpan<char> value) =>
        value.Length >= 3 && char.IsAsciiLetter(value[0]) && value[1] == ':' && value[2] == '\\';

    // \\server\share requires both names in \\?\UNC\server\share. Device/DOS UNC spelling is excluded.
    internal static bool HasUncShare(ReadOnlySpan<char> value)
    {
        // The first backslash ends the server name: at index 0 the server is empty, and at the
        // last position there is no share.
        var server = value.IndexOf('\\');
        if (server <= 0 || server == value.Length - 1)
        {
            return false;
        }
        var first = value[..server];
        if (first.SequenceEqual(".") || first.SequenceEqual("?"))
        {
            return false;
        }
        // The share runs to the next backslash or to the end and must be non-empty.
        // "srv\share\dir" passes, while "srv\\x" fails because next is 0.
        var share = value[(server + 1)..];
        var next = share.IndexOf('\\');
        return (next < 0 ? share.Length : next) > 0;
    }
}
