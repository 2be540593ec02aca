namespace LanteZo.Core.Network;

/// <summary>SMB naming helpers.</summary>
public static class SmbTools
{
    /// <summary>
    /// The server and share of a GVfs FUSE folder name such as
    /// "smb-share:server=host,share=data,user=me", or null for any other name. Values keep
    /// GVfs's own escaping.
    /// </summary>
    public static (string Server, string Share)? ParseGvfsName(string name)
    {
        const string Prefix = "smb-share:";
        if (!name.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        string? server = null, share = null;
        foreach (var pair in name[Prefix.Length..].Split(','))
        {
            var equals = pair.IndexOf('=');
            if (equals <= 0) return null;
            var key = pair[..equals];
            var value = pair[(equals + 1)..];
            if (key == "server") server = value;
            else if (key == "share") share = value;
        }
        return server is null || share is null ? null : (server, share);
    }
}
