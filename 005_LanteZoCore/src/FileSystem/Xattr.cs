/*
 * Reads and writes extended attributes holding UTF-8 strings through libc. Path-based access picks
 * the macOS or Linux call signature at run time, while handle-based access uses the
 * Linux-signature fd calls. Each read makes two calls: one with a null buffer to learn the size,
 * then one into an array of exactly that size. A missing attribute yields null, while other errno
 * values, empty or oversized values, a size change and invalid UTF-8 become IOExceptions.
 * WriteReadable sets the value, then reads it back and reports success only on an ordinal match.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// Small libc shim for extended attributes, which .NET does not expose.
/// macOS and Linux have different ABIs; path-based calls never follow symlinks.
/// </summary>
internal static partial class Xattr
{
    // XATTR_NOFOLLOW: operate on a symlink itself, never its target.
    // (0x0001 on macOS only; ignored on Linux.)
    private const int MacNoFollow = 0x0001;
    // Cap on the size of an attribute value.
    internal const int MaxValueBytes = 64 * 1024;

    // macOS (position, options)
    [DllImport("libc", EntryPoint = "getxattr", ExactSpelling = true)] internal static extern unsafe nint getxattr(byte* path, byte* name, byte* value, nint size, uint position, int options);
    [DllImport("libc", EntryPoint = "setxattr", ExactSpelling = true)] internal static extern unsafe int setxattr(byte* path, byte* name, byte* value, nint size, uint position, int options);
    // Linux (size only, no position/options)
    [DllImport("libc", EntryPoint = "lgetxattr", ExactSpelling = true)] internal static extern unsafe nint lgetxattr(byte* path, byte* name, byte* value, nint size);
    /// <summary>
    /// The flags argument can ask for create-only or replace-only behaviour; every caller here
    /// passes 0, which allows both creating and replacing.
    /// </summary>
    [DllImport("libc", EntryPoint = "lsetxattr", ExactSpelling = true)] internal static extern unsafe int lsetxattr(byte* path, byte* name, byte* value, nint size, int flags);
    // fd-based, Linux signatures
    [DllImport("libc", EntryPoint = "fgetxattr", ExactSpelling = true)] internal static extern unsafe nint fgetxattr(int descriptor, byte* name, byte* value, nint size);
    [DllImport("libc", EntryPoint = "fsetxattr", ExactSpelling = true)] internal static extern unsafe int fsetxattr(int descriptor, byte* name, byte* value, nint size, int flags);

    // Managed-string forms of the calls above; path-based ones never follow a final link.
    [LibraryImport("libc", EntryPoint = "getxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint MacGet(string path, string name, byte[]? value, nint size, uint position, int options);
    [LibraryImport("libc", EntryPoint = "setxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int MacSet(string path, string name, byte[] value, nint size, uint position, int options);
    /// <summary>
    /// SetLastError lets Marshal.GetLastPInvokeError read errno after a failed call; a null buffer
    /// with size 0 asks only for the value's length.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "lgetxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint LinuxGet(string path, string name, byte[]? value, nint size);
    [LibraryImport("libc", EntryPoint = "lsetxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int LinuxSet(string path, string name, byte[] value, nint size, int flags);
    [LibraryImport("libc", EntryPoint = "fgetxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint LinuxFGet(int descriptor, string name, byte[]? value, nint size);
    [LibraryImport("libc", EntryPoint = "fsetxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int LinuxFSet(int descriptor, string name, byte[] value, nint size, int flags);

    public static string? Get(string path, string name)
    {
        // The filter only wraps a missing libc or entry point; IOExceptions raised inside pass
        // through unchanged.
        try
        {
            // Only a missing attribute reads as null; any other failure is reported.
            var size = OperatingSystem.IsMacOS() ? MacGet(path, name, null, 0, 0, MacNoFollow) : LinuxGet(path, name, null, 0);
            if (size < 0)
            {
                var errno = Marshal.GetLastPInvokeError();
                return IsMissing(errno) ? null : throw ReadFailure(name, errno);
            }
            // A present but zero-length attribute is an error rather than null: size 0 throws
            // here, while errno 61 on Linux returned null above. Anything over 65536 bytes is
            // refused before allocating.
            if (size == 0 || size > MaxValueBytes) throw new IOException($"The origin attribute '{name}' is empty or exceeds {MaxValueBytes} bytes.");
            // The cast cannot overflow because size was just bounded by MaxValueBytes.
            var bytes = new byte[(int)size];
            // If the value grew past the buffer after the first call, libc fails this call with
            // ERANGE, which surfaces as a read failure.
            var read = OperatingSystem.IsMacOS() ? MacGet(path, name, bytes, size, 0, MacNoFollow) : LinuxGet(path, name, bytes, size);
            if (read < 0) throw ReadFailure(name, Marshal.GetLastPInvokeError());
            // A size change between the two calls means the value moved.
            if (read != size)
                throw new IOException($"The origin attribute '{name}' changed while it was read.");
            // Strict decoding: an invalid sequence is corruption, not replacement chars.
            try
            {
                // Trailing NUL bytes are stripped, so a value stored as "abc\0" reads back as
                // "abc". A value made only of NULs becomes empty and is rejected next.
                var value = StrictUtf8.GetString(bytes).TrimEnd('\0');
                return value.Length == 0 ? throw new IOException($"The origin attribute '{name}' is empty.") : value;
            }
            catch (DecoderFallbackException error)
            {
                throw new IOException($"The origin attribute '{name}' is not valid UTF-8.", error);
            }
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            throw new IOException($"The origin attribute '{name}' cannot be read on this system.", error);
        }
    }

    /// <summary>
    /// Built with no byte-order mark and throwOnInvalidBytes true, so both decoding and
    /// GetByteCount throw instead of substituting U+FFFD.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    // One set+read-back: the value counts as written only if a fresh read returns it unchanged.
    // Blank values and values over the cap are rejected up front; StrictUtf8
    // throws on an unpaired surrogate.
    public static bool WriteReadable(string path, string name, string value)
    {
        // Rejected input returns false like a failed write; whitespace-only values are refused
        // even though they would encode.
        if (string.IsNullOrWhiteSpace(value) || StrictUtf8.GetByteCount(value) > MaxValueBytes) return false;
        // The read-back can still throw IOException, for example if another writer stored invalid
        // UTF-8. A value ending in NUL never matches because Get strips trailing NULs.
        return Set(path, name, value) && string.Equals(Get(path, name), value, StringComparison.Ordinal);
    }

    /// <summary>
    /// Unlike the path form, a missing library or entry point is not wrapped in an IOException
    /// here.
    /// </summary>
    public static string? Get(SafeFileHandle file, string name)
    {
        // The OS handle is taken as an int file descriptor; checked makes an out-of-range value
        // throw OverflowException instead of truncating.
        var descriptor = checked((int)file.DangerousGetHandle());
        var size = LinuxFGet(descriptor, name, null, 0);
        if (size < 0)
        {
            var errno = Marshal.GetLastPInvokeError();
            return IsMissing(errno) ? null : throw ReadFailure(name, errno);
        }
        if (size == 0 || size > MaxValueBytes) throw new IOException($"The origin attribute '{name}' is empty or exceeds {MaxValueBytes} bytes.");
        var bytes = new byte[(int)size];
        var read = LinuxFGet(descriptor, name, bytes, size);
        if (read < 0) throw ReadFailure(name, Marshal.GetLastPInvokeError());
        if (read != size) throw new IOException($"The origin attribute '{name}' changed while it was read.");
        try
        {
            var value = StrictUtf8.GetString(bytes).TrimEnd('\0');
            return value.Length == 0 ? throw new IOException($"The origin attribute '{name}' is empty.") : value;
        }
        catch (DecoderFallbackException error)
        {
            throw new IOException($"The origin attribute '{name}' is not valid UTF-8.", error);
        }
    }

    public static bool WriteReadable(SafeFileHandle file, string name, string value)
    {
        if (string.IsNullOrWhiteSpace(value) || StrictUtf8.GetByteCount(value) > MaxValueBytes) return false;
        // Encoding once with the strict encoder keeps the byte count checked above equal to the
        // length passed to fsetxattr.
        var bytes = StrictUtf8.GetBytes(value);
        // Flags 0 allow either creating or replacing, and verification goes through the
        // handle-based Get.
        return LinuxFSet(checked((int)file.DangerousGetHandle()), name, bytes, bytes.Length, 0) == 0 && string.Equals(Get(file, name), value, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns false on any nonzero libc result or a missing library without reading errno, so
    /// callers cannot tell why a write failed.
    /// </summary>
    public static bool Set(string path, string name, string value)
    {
        try
        {
            // Encoding.UTF8 substitutes replacement bytes for an unpaired surrogate instead of
            // throwing; WriteReadable screens such values out before calling here.
            var bytes = Encoding.UTF8.GetBytes(value);
            // lsetxattr already acts on a link itself, so only the macOS call needs the no-follow
            // option.
            var set = OperatingSystem.IsMacOS() ? MacSet(path, name, bytes, bytes.Length, 0, MacNoFollow) : LinuxSet(path, name, bytes, bytes.Length, 0);
            return set == 0;
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// Keeping the errno number in the message lets distinct causes, such as permission denied
    /// versus an unsupported file system, be told apart.
    /// </summary>
    private static IOException ReadFailure(string name, int error) => new($"The origin attribute '{name}' could not be read (errno {error}).");

    // ENOATTR: 93 on macOS, ENODATA: 61 on Linux.
    private static bool IsMissing(int error) => OperatingSystem.IsMacOS() ? error == 93 : error == 61;
}
