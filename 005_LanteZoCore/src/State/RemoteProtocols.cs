namespace LanteZo.Core.State;

/// <summary>The protocols a saved server connection can use, by the names profiles store.</summary>
public static class RemoteProtocols
{
    /// <summary>
    /// What the protocol is and how it protects the connection: "sftp", "ftp" (plain), "ftpes"
    /// (explicit TLS) and "ftps" (implicit TLS). Any other name is shown as it is, in capitals.
    /// </summary>
    public static string Describe(string protocol) => protocol switch
    {
        "sftp" => "SFTP (SSH)",
        "ftp" => "FTP (unencrypted)",
        "ftpes" => "FTPS (explicit TLS)",
        "ftps" => "FTPS (implicit TLS)",
        _ => protocol.ToUpperInvariant(),
    };
}
