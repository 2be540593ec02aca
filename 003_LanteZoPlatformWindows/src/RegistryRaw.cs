using System.Buffers.Binary;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using LanteZo.Core.Jobs;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

/// <summary>One value read with its exact REG_* type: at most the requested bytes of its data, and
/// its full length, so a caller can tell a value it did not read whole.</summary>
public sealed record RegistryValueData(uint Type, byte[] Data, long Length)
{
    public string TypeName => RegistryValueCodec.TypeName(Type);

    public RegistryValueSnapshot Snapshot() => new(Type, Data);
}

/// <summary>What a Registry listing row carries: its kind, a bounded preview of its details, and
/// the target of a link key.</summary>
public sealed record RegistryRowInfo(string KindText, string DetailsText, string? LinkTarget);

/// <summary>
/// Reads values as the exact bytes and type the Registry stores (RegQueryValueEx), never through
/// the framework's conversions, which expand strings and drop trailing data.
/// </summary>
public static class RegistryRaw
{
    private const int ErrorFileNotFound = 2, ErrorMoreData = 234;

    /// <summary>Reads at most <paramref name="limit"/> bytes of the value; a missing value throws.</summary>
    public static RegistryValueData Read(RegistryKey? key, string name, int limit) =>
        ReadIfPresent(key, name, limit) ?? throw new FileNotFoundException("The Registry value no longer exists.", name);

    /// <summary>Reads at most <paramref name="limit"/> bytes of the value, or null when it does not exist.</summary>
    public static RegistryValueData? ReadIfPresent(RegistryKey? key, string name, int limit)
    {
        if (key is null) throw new IOException("The Registry key no longer exists.");
        ArgumentOutOfRangeException.ThrowIfNegative(limit);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var handle = key.Handle;
        // The first query gives the type and the full length.
        var length = 0;
        var status = RegQueryValueEx(handle, name, 0, out var type, null, ref length);
        if (status == ErrorFileNotFound) return null;
        if (status != 0 && status != ErrorMoreData) throw new IOException("The Registry value could not be read.", new Win32Exception(status));
        if (length <= limit)
        {
            // The value may grow between the two queries; then it is read again.
            var buffer = new byte[length];
            var read = length;
            status = RegQueryValueEx(handle, name, 0, out type, buffer, ref read);
            if (status == ErrorFileNotFound) return null;
            if (status == 0) return new RegistryValueData(type, read == length ? buffer : buffer[..read], read);
            if (status != ErrorMoreData) throw new IOException("The Registry value could not be read.", new Win32Exception(status));
            length = read;
            if (length <= limit) return ReadIfPresent(key, name, limit);
        }
        // Too long for the limit: only the first bytes are returned with the full length.
        var whole = new byte[length];
        var all = length;
        status = RegQueryValueEx(handle, name, 0, out type, whole, ref all);
        if (status == ErrorFileNotFound) return null;
        if (status != 0) throw new IOException("The Registry value could not be read.", new Win32Exception(status));
        return new RegistryValueData(type, whole[..Math.Min(limit, all)], all);
    }

    /// <summary>Whether the key has a subkey of this name; false when the key itself is gone.</summary>
    public static bool SubKeyExists(RegistryKey? key, string name)
    {
        if (key is null) return false;
        using var child = key.OpenSubKey(name, false);
        return child is not null;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueExW")]
    private static extern int RegQueryValueEx(SafeRegistryHandle key, string? name, nint reserved, out uint type,
        byte[]? data, ref int length);
}

/// <summary>Names, formats and parses REG_* data for editing.</summary>
public static class RegistryValueCodec
{
    public static string TypeName(uint type) => type switch
    {
        0 => "REG_NONE",
        1 => "REG_SZ",
        2 => "REG_EXPAND_SZ",
        3 => "REG_BINARY",
        4 => "REG_DWORD",
        5 => "REG_DWORD_BIG_ENDIAN",
        6 => "REG_LINK",
        7 => "REG_MULTI_SZ",
        8 => "REG_RESOURCE_LIST",
        9 => "REG_FULL_RESOURCE_DESCRIPTOR",
        10 => "REG_RESOURCE_REQUIREMENTS_LIST",
        11 => "REG_QWORD",
        _ => "REG_0x" + type.ToString("X", CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// The editable text of a value: strings without their terminator, numbers in decimal, and
    /// anything else (or a string that is not whole UTF-16) as hexadecimal bytes, with
    /// <paramref name="raw"/> set.
    /// </summary>
    public static string Format(RegistryValueData value, out bool raw)
    {
        raw = false;
        var data = value.Data;
        switch (value.Type)
        {
            case 1 or 2 when data.Length % 2 == 0:
                var text = Encoding.Unicode.GetString(data);
                if (text.EndsWith('\0')) text = text[..^1];
                if (!text.Contains('\0')) return text;
                break;
            case 7 when data.Length % 2 == 0:
                var multi = Encoding.Unicode.GetString(data).TrimEnd('\0');
                return multi.Replace('\0', '\n');
            case 4 when data.Length == 4:
                return BinaryPrimitives.ReadUInt32LittleEndian(data).ToString(CultureInfo.InvariantCulture);
            case 5 when data.Length == 4:
                return BinaryPrimitives.ReadUInt32BigEndian(data).ToString(CultureInfo.InvariantCulture);
            case 11 when data.Length == 8:
                return BinaryPrimitives.ReadUInt64LittleEndian(data).ToString(CultureInfo.InvariantCulture);
        }
        raw = true;
        return Convert.ToHexString(data);
    }

    /// <summary>
    /// Encodes <paramref name="text"/> for <paramref name="type"/>: hexadecimal bytes when
    /// <paramref name="raw"/>, otherwise text for string types (with its terminator) and a decimal
    /// or 0x-hexadecimal number for DWORD and QWORD. False with the reason when it does not parse.
    /// </summary>
    public static bool TryParse(uint type, string text, bool raw, out byte[] data, out string? problem)
    {
        data = [];
        problem = null;
        if (raw)
        {
            var digits = new string(text.Where(c => !char.IsWhiteSpace(c) && c != '-' && c != ',').ToArray());
            if (digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) digits = digits[2..];
            if (digits.Length % 2 != 0 || digits.Any(c => !char.IsAsciiHexDigit(c)))
            {
                problem = "Enter whole bytes as hexadecimal digits, such as 01 A0 FF.";
                return false;
            }
            data = Convert.FromHexString(digits);
            return true;
        }
        switch (type)
        {
            case 1 or 2:
                if (text.Contains('\0')) { problem = "Text values cannot hold a NUL character."; return false; }
                data = Encoding.Unicode.GetBytes(text + "\0");
                return true;
            case 7:
                var lines = text.Replace("\r\n", "\n").Split('\n');
                if (lines.Any(line => line.Length == 0 || line.Contains('\0')))
                {
                    problem = "A multi-string holds one non-empty line per string.";
                    return false;
                }
                data = Encoding.Unicode.GetBytes(string.Join('\0', lines) + "\0\0");
                return true;
            case 4 or 5:
                if (!TryNumber(text, out var dword) || dword > uint.MaxValue)
                {
                    problem = "Enter a DWORD from 0 to 4294967295, in decimal or as 0x hexadecimal.";
                    return false;
                }
                data = new byte[4];
                if (type == 4) BinaryPrimitives.WriteUInt32LittleEndian(data, (uint)dword);
                else BinaryPrimitives.WriteUInt32BigEndian(data, (uint)dword);
                return true;
            case 11:
                if (!TryNumber(text, out var qword))
                {
                    problem = "Enter a QWORD from 0 to 18446744073709551615, in decimal or as 0x hexadecimal.";
                    return false;
                }
                data = new byte[8];
                BinaryPrimitives.WriteUInt64LittleEndian(data, qword);
                return true;
            default:
                problem = TypeName(type) + " values are edited as hexadecimal bytes.";
                return false;
        }
    }

    private static bool TryNumber(string text, out ulong value)
    {
        var trimmed = text.Trim();
        return trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? ulong.TryParse(trimmed.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value)
            : ulong.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}

/// <summary>Registry roots that are views merged from more than one place.</summary>
public static class RegistryAliases
{
    /// <summary>
    /// HKCR merges the machine's and the user's classes, and so does the user's own
    /// Software\Classes; a key there is not one underlying key.
    /// </summary>
    public static bool IsAliasPath(string path)
    {
        var normalized = path.TrimEnd('\\');
        return Under(normalized, "HKCR") || Under(normalized, @"HKCU\Software\Classes");
    }

    private static bool Under(string path, string root) =>
        path.Equals(root, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
}
