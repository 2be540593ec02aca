using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using LanteZo.Core.Resources;
using Microsoft.Win32;

namespace LanteZo.Platform.Windows;

/// <summary>
/// One Registry subtree as read: every key by its path below the root, each with its values in
/// name order (type and exact bytes). Symbolic link keys are counted and never followed.
/// </summary>
public sealed class RegistryTree
{
    private const int MaximumKeys = 100_000;
    private const long MaximumBytes = 256L * 1024 * 1024;

    private RegistryTree(IReadOnlyList<Key> keys, int links)
    {
        Keys = keys;
        LinkCount = links;
        ValueCount = keys.Sum(key => key.Values.Count);
        DataBytes = keys.Sum(key => key.Values.Sum(value => (long)value.Data.Length));
    }

    internal sealed record Value(string Name, uint Type, byte[] Data);
    internal sealed record Key(string RelativePath, IReadOnlyList<Value> Values, IReadOnlyList<string> Links, bool IsLink = false);

    internal IReadOnlyList<Key> Keys { get; }
    public int KeyCount => Keys.Count;
    public int ValueCount { get; }
    public long DataBytes { get; }
    public int LinkCount { get; }

    /// <summary>Reads the subtree at <paramref name="root"/>; a missing root throws.</summary>
    public static RegistryTree Scan(Location root, CancellationToken ct)
    {
        // A root that is itself a link key is counted as its one key, never followed.
        if (RootIsLink(root)) return new RegistryTree([new Key("", [], [], true)], 1);
        using var key = WindowsRegistryProvider.Open(root, false)
            ?? throw new IOException("The Registry key no longer exists.");
        var keys = new List<Key>();
        var links = 0;
        long bytes = 0;
        void Visit(RegistryKey current, string relative)
        {
            ct.ThrowIfCancellationRequested();
            if (keys.Count >= MaximumKeys) throw new IOException("The Registry subtree has more keys than LanteZo reviews at once.");
            var values = new List<Value>();
            foreach (var name in current.GetValueNames().Order(StringComparer.Ordinal))
            {
                var value = RegistryRaw.ReadIfPresent(current, name, int.MaxValue);
                if (value is null) throw new IOException("A Registry value changed while the subtree was read.");
                bytes += value.Data.Length;
                if (bytes > MaximumBytes) throw new IOException("The Registry subtree holds more data than LanteZo reviews at once.");
                values.Add(new Value(name, value.Type, value.Data));
            }
            var children = current.GetSubKeyNames().Order(StringComparer.Ordinal).ToList();
            var linked = new List<string>();
            var entry = new Key(relative, values, linked);
            keys.Add(entry);
            foreach (var child in children)
            {
                if (WindowsRegistryProvider.LinkTarget(current, child) is not null)
                {
                    linked.Add(child);
                    links++;
                    continue;
                }
                using var next = current.OpenSubKey(child, false)
                    ?? throw new IOException("A Registry key changed while the subtree was read.");
                Visit(next, relative.Length == 0 ? child : relative + "\\" + child);
            }
        }
        Visit(key, "");
        return new RegistryTree(keys, links);
    }

    private static bool RootIsLink(Location root)
    {
        var path = root.Path.TrimEnd('\\');
        var slash = path.LastIndexOf('\\');
        if (slash < 0) return false;
        using var parent = WindowsRegistryProvider.Open(root.WithPath(path[..slash]), false);
        return parent is not null && WindowsRegistryProvider.LinkTarget(parent, path[(slash + 1)..]) is not null;
    }

    /// <summary>
    /// The SHA-256 of the subtree's canonical form: each key's relative path, its links, and its
    /// values (name, type, length, bytes), in the order read, as uppercase hexadecimal digits.
    /// </summary>
    public static string Digest(RegistryTree tree)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var number = new byte[8];
        void Text(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            BinaryPrimitives.WriteInt64LittleEndian(number, bytes.Length);
            hash.AppendData(number);
            hash.AppendData(bytes);
        }
        foreach (var key in tree.Keys)
        {
            Text("K");
            Text(key.RelativePath);
            foreach (var link in key.Links) { Text("L"); Text(link); }
            foreach (var value in key.Values)
            {
                Text("V");
                Text(value.Name);
                BinaryPrimitives.WriteInt64LittleEndian(number, value.Type);
                hash.AppendData(number);
                BinaryPrimitives.WriteInt64LittleEndian(number, value.Data.Length);
                hash.AppendData(number);
                hash.AppendData(value.Data);
            }
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
