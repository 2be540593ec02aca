namespace LanteZo.Remote.Sftp;

/// <summary>
/// One server a session can connect to: protocol, host, port and user, and how the user signs in.
/// Every remote location carries the profile's <see cref="Id"/> as its session.
/// </summary>
public sealed class RemoteProfile
{
    /// <summary>The protocols a profile can name, with their default ports.</summary>
    public static readonly IReadOnlyDictionary<string, int> DefaultPorts = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["sftp"] = 22,
        ["ftp"] = 21,
        ["ftpes"] = 21,
        ["ftps"] = 990,
    };

    public RemoteProfile(string protocol, string host, int port, string user)
    {
        if (!DefaultPorts.ContainsKey(protocol))
            throw new ArgumentException("Unknown remote protocol " + protocol + ".", nameof(protocol));
        ArgumentException.ThrowIfNullOrEmpty(host);
        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);
        Protocol = protocol;
        Host = host;
        Port = port;
        User = user ?? "";
    }

    /// <summary>Set by the registry that keeps the profile; empty until then.</summary>
    public string Id { get; set; } = "";

    /// <summary>"sftp", "ftp" (plain), "ftpes" (explicit TLS) or "ftps" (implicit TLS).</summary>
    public string Protocol { get; }

    public string Host { get; }

    public int Port { get; }

    public string User { get; }

    /// <summary>"password" or "agent" (an SSH agent's keys only).</summary>
    public string Auth { get; set; } = "password";

    public bool IsSftp => Protocol == "sftp";

    /// <summary>user@host, with the port where it is not the protocol's default.</summary>
    public string Display
    {
        get
        {
            var host = Host.Contains(':') ? "[" + Host + "]" : Host;
            var port = DefaultPorts[Protocol] == Port ? "" : ":" + Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return (User.Length == 0 ? "" : User + "@") + host + port;
        }
    }

    public override string ToString() => Protocol + "://" + Display;
}
