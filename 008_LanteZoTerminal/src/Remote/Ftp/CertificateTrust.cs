using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LanteZo.Core.State;

namespace LanteZo.Remote.Ftp;

/// <summary>What the pin store and the operating system say about a server certificate.</summary>
public enum CertificateStatus
{
    /// <summary>The operating system validated it, or the user pinned exactly this one.</summary>
    Trusted,
    /// <summary>The operating system did not validate it and nothing is pinned for this server.</summary>
    Unvalidated,
    /// <summary>Another certificate is pinned for this server.</summary>
    Changed,
    /// <summary>The pin store could not be read.</summary>
    Unavailable,
}

/// <summary>The facts of one presented certificate.</summary>
public sealed record RemoteCertificate(string Sha256, string Subject, string Issuer,
    DateTime NotBeforeUtc, DateTime NotAfterUtc, IReadOnlyList<string> Problems)
{
    /// <summary>Reads a certificate and the operating system's verdict on it.</summary>
    public static RemoteCertificate From(X509Certificate certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        using var owned = new X509Certificate2(certificate);
        var problems = new List<string>();
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
            problems.Add("The certificate does not name this server.");
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
            problems.Add("The server sent no certificate.");
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
        {
            var statuses = chain?.ChainStatus.Where(s => s.Status != X509ChainStatusFlags.NoError).ToArray() ?? [];
            if (statuses.Length == 0) problems.Add("The certificate chain did not validate.");
            foreach (var status in statuses)
                problems.Add(status.Status + ": " + status.StatusInformation.Trim());
        }
        return new RemoteCertificate(Convert.ToHexString(SHA256.HashData(owned.RawData)),
            owned.Subject, owned.Issuer, owned.NotBefore.ToUniversalTime(), owned.NotAfter.ToUniversalTime(), problems);
    }
}

/// <summary>A certificate question: the certificate, its status and the pin it differs from.</summary>
public sealed record CertificateCheck(string Host, int Port, RemoteCertificate Certificate, CertificateStatus Status)
{
    public string? PinnedSha256 { get; init; }
}

/// <summary>
/// Certificates the user pinned, one "host:port SHA256" line each in trusted_certificates. A pin
/// accepts exactly that certificate for that server even when the operating system does not.
/// </summary>
public sealed class CertificateTrust(string path, AccountMutationCoordinator owner)
{
    private readonly object _gate = new();

    public string Path { get; } = path;

    private static string Key(string host, int port) =>
        host.ToLowerInvariant() + ":" + port.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public CertificateCheck Check(string host, int port, RemoteCertificate certificate)
    {
        string? pinned;
        try { lock (_gate) pinned = Read().GetValueOrDefault(Key(host, port)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new CertificateCheck(host, port, certificate, certificate.Problems.Count == 0
                ? CertificateStatus.Trusted : CertificateStatus.Unavailable);
        }
        if (pinned is not null)
            return new CertificateCheck(host, port, certificate,
                string.Equals(pinned, certificate.Sha256, StringComparison.OrdinalIgnoreCase)
                    ? CertificateStatus.Trusted : CertificateStatus.Changed) { PinnedSha256 = pinned };
        return new CertificateCheck(host, port, certificate,
            certificate.Problems.Count == 0 ? CertificateStatus.Trusted : CertificateStatus.Unvalidated);
    }

    /// <summary>Pins the checked certificate for its server, replacing an earlier pin.</summary>
    public void Remember(CertificateCheck check)
    {
        using var lease = owner.TryAcquire() ?? throw new IOException("Another LanteZo window is changing the account state; the certificate was not remembered.");
        lock (_gate)
        {
            var pins = Read();
            pins[Key(check.Host, check.Port)] = check.Certificate.Sha256;
            var directory = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var temporary = Path + ".new";
            File.WriteAllLines(temporary, pins.Select(pin => pin.Key + " " + pin.Value));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temporary, Path, true);
        }
    }

    private Dictionary<string, string> Read()
    {
        var pins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(Path)) return pins;
        foreach (var line in File.ReadLines(Path))
        {
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length == 2 && !fields[0].StartsWith('#') && fields[1].Length == 64 && fields[1].All(char.IsAsciiHexDigit))
                pins[fields[0]] = fields[1].ToUpperInvariant();
        }
        return pins;
    }
}
