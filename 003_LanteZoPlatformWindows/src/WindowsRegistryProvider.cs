/*
 * Presents the Windows Registry as a tree of "reg" locations that can be browsed. TryParse turns
 * typed text into a normalized location, and Open and Split map its first path segment to a hive
 * in the view the session names. EnumerateAsync lists either the five root keys or one key's
 * subkeys and values, and hands all rows to the sink in a single batch. DescribeKey checks
 * LinkTarget before opening a subkey, so a symbolic link key is read as a link and never opened
 * through; values are read with a byte cap and shortened by Preview. A failure on one item is
 * reported to the sink, and the listing goes on.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using LanteZo.Core.Resources;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

/// <summary>
/// Lists the Registry as "reg" locations: the path is a key ("HKCU\Software"), empty for the list
/// of roots, and the session is the view ("32", "64" or the default one). Keys list as containers,
/// values as entries; each row carries a <see cref="RegistryRowInfo"/> with a bounded preview.
/// Symbolic link keys are shown as links and never followed.
/// </summary>
public sealed class WindowsRegistryProvider : ResourceProvider
{
    /// <summary>
    /// At most this many bytes of each value are read for its preview; Preview marks a longer value
    /// as cut.
    /// </summary>
    private const int PreviewBytes = 256;
    /// <summary>
    /// This order is the order of the root list; input may use the short or the long name, and the
    /// short one is what gets stored.
    /// </summary>
    private static readonly (string Short, string Long, RegistryHive Hive)[] Roots =
    [
        ("HKCR", "HKEY_CLASSES_ROOT", RegistryHive.ClassesRoot),
        ("HKCU", "HKEY_CURRENT_USER", RegistryHive.CurrentUser),
        ("HKLM", "HKEY_LOCAL_MACHINE", RegistryHive.LocalMachine),
        ("HKU", "HKEY_USERS", RegistryHive.Users),
        ("HKCC", "HKEY_CURRENT_CONFIG", RegistryHive.CurrentConfig),
    ];

    public override string Scheme => "reg";

    /// <summary>The view a session names, as the user reads it.</summary>
    public static string ViewLabel(string? session) => session switch
    {
        "32" => "32-bit Registry view",
        "64" => "64-bit Registry view",
        _ => "default Registry view",
    };

    /// <summary>Opens the key a location names, or null when it does not exist.</summary>
    public static RegistryKey? Open(Location key, bool writable = false)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (key.Scheme != "reg") throw new ArgumentException("A Registry location is required.", nameof(key));
        var (hive, rest) = Split(key.Path) ?? throw new ArgumentException("The Registry path has no root key.", nameof(key));
        // Any session other than "32" or "64", null included, opens the default view.
        var view = key.Session switch { "32" => RegistryView.Registry32, "64" => RegistryView.Registry64, _ => RegistryView.Default };
        var root = RegistryKey.OpenBaseKey(hive, view);
        // With no subkey the caller receives and owns the root itself; otherwise the root is
        // disposed once the subkey is opened, and a missing subkey gives null.
        if (rest.Length == 0) return root;
        using (root) return root.OpenSubKey(rest, writable);
    }

    /// <summary>Reads "reg:" paths, and paths relative to a current Registry location.</summary>
    public bool TryParse(string text, Location? current, out Location? location)
    {
        location = null;
        var path = text.Trim();
        // The new location keeps the current view, even when the text has an explicit "reg:"
        // prefix.
        string? session = current?.Scheme == "reg" ? current.Session : null;
        // Text that has no prefix, is not fully qualified and does not start with a root name is
        // joined to the current path, so "Classes" typed at "HKCU\Software" becomes
        // "HKCU\Software\Classes".
        if (path.StartsWith("reg:", StringComparison.OrdinalIgnoreCase)) path = path[4..].TrimStart('\\', '/');
        else if (current?.Scheme == "reg" && !Path.IsPathFullyQualified(path) && Split(path) is null)
            path = current.Path.Length == 0 ? path : current.Path.TrimEnd('\\') + "\\" + path;
        var parts = new List<string>();
        // Forward slashes count as separators; "." is dropped, and ".." removes the last part but
        // never climbs above the list of roots.
        foreach (var part in path.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".") continue;
            if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); continue; }
            parts.Add(part);
        }
        // When no part is left, the result is the list of roots, as for "reg:" or "HKCU\..".
        if (parts.Count == 0) { location = new Location("reg", "", null, session); return true; }
        var root = Roots.FirstOrDefault(r => parts[0].Equals(r.Short, StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals(r.Long, StringComparison.OrdinalIgnoreCase));
        // A first part that names no root fails the parse; the default tuple has a null Short.
        if (root.Short is null) return false;
        // The root is stored under its short name, so "HKEY_CURRENT_USER\Software" becomes
        // "HKCU\Software".
        parts[0] = root.Short;
        location = new Location("reg", string.Join('\\', parts), null, session);
        return true;
    }

    public override string GetDisplayPath(Location location) =>
        "reg:" + location.Path + (location.Session is "32" or "64" ? " (" + ViewLabel(location.Session) + ")" : "");

    public override Location? GetParent(Location location)
    {
        // The parent of "HKCU\Software" is "HKCU", the parent of "HKCU" is the empty root list,
        // and the root list has no parent.
        var path = location.Path.TrimEnd('\\');
        if (path.Length == 0) return null;
        var slash = path.LastIndexOf('\\');
        return location.WithPath(slash < 0 ? "" : path[..slash]);
    }

    /// <summary>
    /// Link keys have no child location, so navigation never enters one.
    /// </summary>
    public override Location? GetChildLocation(Location parent, in EntryData entry) =>
        entry.Kind == EntryKind.RegistryKey && !entry.Has(EntryFlags.Link)
            ? parent.WithPath(parent.Path.Length == 0 ? entry.Name : parent.Path.TrimEnd('\\') + "\\" + entry.Name)
            : null;

    /// <summary>
    /// All locations in the same view share one device key.
    /// </summary>
    public override string GetDeviceKey(Location location) => "reg:" + (location.Session ?? "default");

    public override Task EnumerateAsync(Location location, IEnumerationSink sink, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ct.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The Registry exists on Windows only.");
        var rows = new List<EntryData>();
        if (location.Path.Length == 0)
        {
            foreach (var root in Roots)
                rows.Add(new EntryData(root.Short, EntryKind.RegistryKey)
                {
                    Tag = new RegistryRowInfo("Root key", root.Long, null),
                });
            sink.AddBatch(CollectionsMarshal.AsSpan(rows));
            return Task.CompletedTask;
        }
        // A key that has disappeared is reported as a missing directory, not as an empty list.
        using var key = Open(location) ?? throw new DirectoryNotFoundException($"{GetDisplayPath(location)} no longer exists.");
        foreach (var name in key.GetSubKeyNames())
        {
            ct.ThrowIfCancellationRequested();
            // An unreadable subkey is reported and skipped, and the others still list.
            try { rows.Add(DescribeKey(key, name)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                sink.ReportIssue($"{name}: {e.Message}");
            }
        }
        foreach (var name in key.GetValueNames())
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Reads at most PreviewBytes of the value; null means the value was not there when
                // read, and it is skipped.
                var value = RegistryRaw.ReadIfPresent(key, name, PreviewBytes);
                if (value is null) continue;
                rows.Add(new EntryData(name, EntryKind.RegistryValue, value.Length)
                {
                    Tag = new RegistryRowInfo(value.TypeName, Preview(value), null),
                });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The unnamed default value is reported as "(Default)".
                sink.ReportIssue($"{(name.Length == 0 ? "(Default)" : name)}: {e.Message}");
            }
        }
        // Rows reach the sink only after both loops, subkeys before values; the returned task is
        // already complete because all the work runs synchronously.
        sink.AddBatch(CollectionsMarshal.AsSpan(rows));
        return Task.CompletedTask;
    }

    /// <summary>A subkey with its last write time and counts; a symbolic link key with its target.</summary>
    private static EntryData DescribeKey(RegistryKey parent, string name)
    {
        // The link check comes before OpenSubKey, which would otherwise open the link's target.
        var link = LinkTarget(parent, name);
        if (link is not null)
            return new EntryData(name, EntryKind.RegistryKey)
            {
                Flags = EntryFlags.Link,
                Tag = new RegistryRowInfo("Link key", "A symbolic link key; it is not followed.", link),
            };
        using var child = parent.OpenSubKey(name, false) ?? throw new IOException("The key no longer exists.");
        // Only the subkey count, value count and last write time are used; the file time becomes
        // UTC ticks.
        var status = RegQueryInfoKey(child.Handle, null, 0, 0, out var keys, out _, out _, out var values, out _, out _, out _, out var written);
        if (status != 0) throw new IOException("The key could not be read.", new Win32Exception(status));
        // A key carries -1 as its size, where a value row carries its length.
        return new EntryData(name, EntryKind.RegistryKey, -1, DateTime.FromFileTimeUtc(written).Ticks)
        {
            Tag = new RegistryRowInfo("Key", string.Create(CultureInfo.InvariantCulture, $"{keys} subkeys, {values} values"), null),
        };
    }

    /// <summary>The target of a symbolic link key, read from the link itself; null for an ordinary key.</summary>
    internal static string? LinkTarget(RegistryKey parent, string name)
    {
        // REG_OPTION_OPEN_LINK opens the link key instead of its target.
        if (RegOpenKeyEx(parent.Handle, name, 0x8, 0x20019 /* KEY_READ */, out var link) != 0) return null;
        using (link)
        {
            var length = 0;
            // The first call passes no buffer to get the size; unless it returns status 0 or 234
            // with type 6, the key is treated as ordinary.
            if (RegQueryValueEx(link, "SymbolicLinkValue", 0, out var type, null, ref length) is not (0 or 234) || type != 6)
                return null;
            var data = new byte[length];
            // The second call reads the target into a buffer of that size, and the type is checked
            // again.
            if (RegQueryValueEx(link, "SymbolicLinkValue", 0, out type, data, ref length) != 0 || type != 6) return null;
            // The target is UTF-16, and trailing NULs are trimmed.
            return Encoding.Unicode.GetString(data, 0, length).TrimEnd('\0');
        }
    }

    private static string Preview(RegistryValueData value)
    {
        // The codec formats the value first; when it reports raw, the first 64 bytes are shown as
        // hex instead.
        var text = RegistryValueCodec.Format(value, out var raw);
        if (raw) text = Convert.ToHexString(value.Data.AsSpan(0, Math.Min(value.Data.Length, 64)));
        // An ellipsis marks text cut at 200 characters, and also a value longer than the bytes
        // read, whose text covers only the part that was read.
        if (value.Length > value.Data.Length || text.Length > 200) text = text[..Math.Min(text.Length, 200)] + "…";
        return text;
    }

    private static (RegistryHive Hive, string Remainder)? Split(string path)
    {
        // Backslashes at either end are ignored, so "\HKLM\Software\" gives LocalMachine with the
        // remainder "Software".
        var trimmed = path.Trim('\\');
        var slash = trimmed.IndexOf('\\');
        var first = slash < 0 ? trimmed : trimmed[..slash];
        foreach (var root in Roots)
            if (first.Equals(root.Short, StringComparison.OrdinalIgnoreCase) || first.Equals(root.Long, StringComparison.OrdinalIgnoreCase))
                return (root.Hive, slash < 0 ? "" : trimmed[(slash + 1)..]);
        return null;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegOpenKeyExW")]
    private static extern int RegOpenKeyEx(SafeRegistryHandle key, string subKey, uint options, uint access, out SafeRegistryHandle result);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueExW")]
    private static extern int RegQueryValueEx(SafeRegistryHandle key, string? name, nint reserved, out uint type, byte[]? data, ref int length);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryInfoKeyW")]
    private static extern int RegQueryInfoKey(SafeRegistryHandle key, char[]? className, nint classLength, nint reserved,
        out uint subKeys, out uint maxSubKeyLength, out uint maxClassLength, out uint values, out uint maxValueNameLength,
        out uint maxValueLength, out uint securityDescriptor, out long lastWriteTime);
}
