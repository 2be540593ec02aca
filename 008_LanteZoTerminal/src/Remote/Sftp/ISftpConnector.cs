namespace LanteZo.Remote.Sftp;

/// <summary>Opens a signed-in session to the server a profile names, using a protocol client.</summary>
public interface ISftpConnector
{
    /// <summary>Connects and signs in. Trust and secrets are asked through <paramref name="signIn"/>;
    /// a refused sign-in throws <see cref="RemoteSignInException"/>.</summary>
    IRemoteSession Connect(RemoteProfile profile, RemoteSignIn signIn, CancellationToken ct);
}

public enum RemoteEntryKind
{
    File,
    Directory,
    Link,
    Other,
}

/// <summary>One item in a server folder, as the server reports it (links are not followed).</summary>
public sealed record RemoteEntry(string Name, RemoteEntryKind Kind, long Size, DateTime ModifiedUtc)
{
    public string? LinkTarget { get; init; }
}

/// <summary>
/// A signed-in connection. Paths are server paths (<see cref="RemotePath"/>); relative ones are
/// taken from the folder the server started the session in. Calls may come from several threads.
/// </summary>
public interface IRemoteSession : IDisposable
{
    RemoteProfile Profile { get; }

    bool IsConnected { get; }

    /// <summary>The absolute path of the folder the session started in.</summary>
    string Home { get; }

    IReadOnlyList<RemoteEntry> List(string path, CancellationToken ct);

    /// <summary>The item at a path without following a link, or null when nothing is there.</summary>
    RemoteEntry? Stat(string path, CancellationToken ct);

    /// <summary>The file's bytes from <paramref name="offset"/> on.</summary>
    Stream OpenRead(string path, long offset, CancellationToken ct);

    /// <summary>A new file (refused when the name is taken) or, with createNew false, a truncated one.</summary>
    Stream OpenWrite(string path, bool createNew, CancellationToken ct);

    void CreateDirectory(string path, CancellationToken ct);

    /// <summary>Renames within the server; with replace false an existing target refuses.</summary>
    void Rename(string from, string to, bool replace, CancellationToken ct);

    void DeleteFile(string path, CancellationToken ct);

    /// <summary>Removes an empty folder.</summary>
    void DeleteDirectory(string path, CancellationToken ct);

    void SetModified(string path, DateTime modifiedUtc, CancellationToken ct);
}
