using System.Collections.Concurrent;

namespace LanteZo.Remote.Sftp;

/// <summary>
/// Passwords given during this program's run, in memory only, one per profile. Nothing is written
/// to disk or handed to a keychain; the store empties when the session ends.
/// </summary>
public sealed class SessionSecretStore : IDisposable
{
    private readonly ConcurrentDictionary<string, string> _secrets = new(StringComparer.Ordinal);

    public bool TryGet(RemoteProfile profile, out string secret) =>
        _secrets.TryGetValue(profile.Id, out secret!);

    public void Remember(RemoteProfile profile, string secret) => _secrets[profile.Id] = secret;

    public void Forget(RemoteProfile profile) => _secrets.TryRemove(profile.Id, out _);

    public void Dispose() => _secrets.Clear();
}
