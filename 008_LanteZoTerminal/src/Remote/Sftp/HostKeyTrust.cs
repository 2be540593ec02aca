using System.Security.Cryptography;
using System.Text;
using LanteZo.Core.State;

namespace LanteZo.Remote.Sftp;

/// <summary>
/// The SSH host keys the user trusts, kept in an OpenSSH known_hosts file ("host keytype base64",
/// "[host]:port" for other ports than 22; hashed "|1|salt|hash" names are read too). A second,
/// read-only file (the system's) may add keys. Writes are made under the account's mutation owner
/// and replace the file whole.
/// </summary>
public sealed class HostKeyTrust(string path, string? systemPath, AccountMutationCoordinator owner)
{
    private readonly object _gate = new();

    public string Path { get; } = path;

    /// <summary>OpenSSH's form of a key fingerprint: "SHA256:" and unpadded base64.</summary>
    public static string Fingerprint(byte[] key) =>
        "SHA256:" + Convert.ToBase64String(SHA256.HashData(key)).TrimEnd('=');

    public static string HostPattern(string host, int port) =>
        port == 22 ? host.ToLowerInvariant() : "[" + host.ToLowerInvariant() + "]:" + port.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Looks the presented key up in the user's file, then in the system's.</summary>
    public HostKeyCheck Check(string host, int port, string keyType, byte[] key)
    {
        var fingerprint = Fingerprint(key);
        var pattern = HostPattern(host, port);
        List<Known> known;
        try
        {
            lock (_gate)
                known = [.. Read(Path, pattern), .. systemPath is null ? [] : Read(systemPath, pattern)];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new HostKeyCheck(host, port, keyType, fingerprint, HostKeyStatus.Unavailable) { Key = key };
        }
        if (known.FirstOrDefault(k => k.Type == keyType && k.Key.AsSpan().SequenceEqual(key)) is { } same)
            return new HostKeyCheck(host, port, keyType, fingerprint, HostKeyStatus.Known) { Source = same.Source, Key = key };
        if (known.FirstOrDefault(k => k.Type == keyType) is { } other)
            return new HostKeyCheck(host, port, keyType, fingerprint, HostKeyStatus.Changed)
            {
                KnownFingerprint = Fingerprint(other.Key), Source = other.Source, Key = key,
                OtherTypesKnown = known.Any(k => k.Type != keyType)
            };
        return new HostKeyCheck(host, port, keyType, fingerprint, HostKeyStatus.New)
        {
            OtherTypesKnown = known.Count != 0, Key = key
        };
    }

    /// <summary>Writes the checked key for its host, replacing a remembered key of the same type.</summary>
    public void Remember(HostKeyCheck check)
    {
        var pattern = HostPattern(check.Host, check.Port);
        using var lease = owner.TryAcquire() ?? throw new IOException("Another LanteZo window is changing the account state; the host key was not remembered.");
        lock (_gate)
        {
            var lines = File.Exists(Path) ? File.ReadAllLines(Path).ToList() : [];
            // A remembered key of the same type for this host goes; other hosts and types stay.
            lines.RemoveAll(line => Parse(line, pattern) is { } entry && entry.Type == check.KeyType);
            lines.Add(pattern + " " + check.KeyType + " " + Convert.ToBase64String(check.Key));
            var directory = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var temporary = Path + ".new";
            File.WriteAllLines(temporary, lines);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temporary, Path, true);
        }
    }

    private sealed record Known(string Type, byte[] Key, string Source);

    private static IEnumerable<Known> Read(string file, string pattern)
    {
        if (!File.Exists(file)) yield break;
        var number = 0;
        foreach (var line in File.ReadLines(file))
        {
            number++;
            if (Parse(line, pattern) is { } entry)
                yield return entry with { Source = file + " line " + number };
        }
    }

    private static Known? Parse(string line, string pattern)
    {
        var fields = line.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Comments, markers (@cert-authority, @revoked) and short lines name no plain host key.
        if (fields.Length < 3 || fields[0].StartsWith('#') || fields[0].StartsWith('@')) return null;
        if (!fields[0].Split(',').Any(host => Matches(host, pattern))) return null;
        try { return new Known(fields[1], Convert.FromBase64String(fields[2]), ""); }
        catch (FormatException) { return null; }
    }

    private static bool Matches(string host, string pattern)
    {
        if (!host.StartsWith("|1|", StringComparison.Ordinal))
            return string.Equals(host, pattern, StringComparison.OrdinalIgnoreCase);
        var parts = host.Split('|');
        if (parts.Length != 4) return false;
        try
        {
            using var hmac = new HMACSHA1(Convert.FromBase64String(parts[2]));
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(pattern))) == parts[3];
        }
        catch (FormatException) { return false; }
    }
}
