using System.Text;
using LanteZo.Core.Archives;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Remote.Sftp;

/// <summary>
/// Server folders (SFTP, FTP, FTPS) as locations of the "sftp" scheme: the location's session is
/// the profile id and its path the server path ("" and relative paths start at the folder the
/// server starts the session in). Calls connect on first use.
/// </summary>
public sealed class SftpProvider(
    SftpConnections connections,
    Func<IEnumerable<RemoteProfile>> savedProfiles,
    Func<RemoteProfile, RemoteProfile> register) : ResourceProvider, ISelectedSourceReview
{
    private const int BatchSize = 256;

    public override string Scheme => "sftp";

    public SftpConnections Connections => connections;

    /// <summary>The location of a server path under a registered profile.</summary>
    public static Location At(RemoteProfile profile, string path) => new("sftp", path, null, profile.Id);

    /// <summary>
    /// Reads sftp://, ftp://, ftpes:// and ftps:// addresses: user@host[:port]/path. Without a user,
    /// the user of the same server in the current panel or in the saved servers is taken, then the
    /// account's name (for sftp) or "anonymous". "/~/x" and an empty path start at the home folder.
    /// </summary>
    public bool TryParse(string text, Location? current, out Location? location)
    {
        location = null;
        var separator = text.IndexOf("://", StringComparison.Ordinal);
        if (separator <= 0) return false;
        var scheme = text[..separator].ToLowerInvariant();
        if (!RemoteProfile.DefaultPorts.TryGetValue(scheme, out var port)) return false;
        var rest = text[(separator + 3)..];
        var slash = rest.IndexOf('/');
        var authority = slash < 0 ? rest : rest[..slash];
        var path = slash < 0 ? "" : rest[slash..];
        string? user = null;
        var at = authority.LastIndexOf('@');
        if (at >= 0)
        {
            user = Uri.UnescapeDataString(authority[..at]);
            authority = authority[(at + 1)..];
            // A password in the address is never taken.
            if (user.Contains(':')) return false;
        }
        string host;
        var portText = "";
        if (authority.StartsWith('['))
        {
            var close = authority.IndexOf(']');
            if (close < 0) return false;
            host = authority[1..close];
            if (authority.Length > close + 1)
            {
                if (authority[close + 1] != ':') return false;
                portText = authority[(close + 2)..];
            }
        }
        else
        {
            var colon = authority.LastIndexOf(':');
            host = colon < 0 ? authority : authority[..colon];
            portText = colon < 0 ? "" : authority[(colon + 1)..];
        }
        if (host.Length == 0 || host.Any(c => char.IsWhiteSpace(c) || c is '/' or '@')) return false;
        if (portText.Length > 0 && (!int.TryParse(portText, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out port) || port is < 1 or > 65535)) return false;
        if (string.IsNullOrEmpty(user))
        {
            var same = (current is { Scheme: "sftp", Session: { } id } && connections.Profile(id) is { } shown ? [shown] : Array.Empty<RemoteProfile>())
                .Concat(savedProfiles())
                .FirstOrDefault(p => p.Protocol == scheme && p.Port == port && string.Equals(p.Host, host, StringComparison.OrdinalIgnoreCase));
            user = same?.User ?? (scheme == "sftp" ? Environment.UserName : "anonymous");
        }
        path = Uri.UnescapeDataString(path);
        path = path is "" or "/~" or "/~/" ? "" : path.StartsWith("/~/", StringComparison.Ordinal) ? RemotePath.Trim(path[3..]) : RemotePath.Trim(path);
        if (path.Contains('\0')) return false;
        var profile = register(new RemoteProfile(scheme, host, port, user));
        location = At(profile, path);
        return true;
    }

    /// <summary>The absolute server path of a location, where the session's start folder is known.</summary>
    public string Resolve(Location location)
    {
        var path = RemotePath.Trim(location.Path);
        if (path.StartsWith('/')) return path;
        return location.Session is { } id && connections.Home(id) is { } home
            ? path.Length == 0 ? home : RemotePath.Combine(home, path)
            : path;
    }

    /// <summary>The server path of a listed item.</summary>
    public string PathOf(ItemRef item) => RemotePath.Combine(Resolve(item.Parent), item.Name);

    public override string GetDisplayPath(Location location)
    {
        if (location.Session is not { } id || connections.Profile(id) is not { } profile)
            return "sftp:" + location.Path;
        var path = RemotePath.Trim(location.Path);
        return profile.Protocol + "://" + profile.Display + (path.StartsWith('/') ? path : path.Length == 0 ? "/~" : "/~/" + path);
    }

    /// <summary>The folder above, from the resolved path, so the start folder has a parent too.</summary>
    public override Location? GetParent(Location location) =>
        RemotePath.Parent(Resolve(location)) is { } parent ? location.WithPath(parent) : null;

    public override Location? GetChildLocation(Location parent, in EntryData entry) =>
        entry.IsContainer ? parent.WithPath(RemotePath.Combine(Resolve(parent), entry.Name)) : null;

    public override Location? GetChildLocation(ItemRef item) =>
        item.IsContainer ? item.Parent.WithPath(PathOf(item)) : null;

    public override LocationCapabilities GetCapabilities(Location location) =>
        LocationCapabilities.List | LocationCapabilities.Read | LocationCapabilities.Write | LocationCapabilities.WriteChild |
        LocationCapabilities.CreateFolder | LocationCapabilities.CreateEntry | LocationCapabilities.Delete | LocationCapabilities.Rename;

    /// <summary>The session serving a location, connected.</summary>
    public IRemoteSession SessionOf(Location location, CancellationToken ct) =>
        connections.Open(location.Session ?? throw new IOException("This server location names no connection."), ct);

    public override Task EnumerateAsync(Location location, IEnumerationSink sink, CancellationToken ct) => Task.Run(() =>
    {
        var session = SessionOf(location, ct);
        IReadOnlyList<RemoteEntry> entries;
        try { entries = session.List(Resolve(location), ct); }
        catch (IOException) when (!session.IsConnected)
        {
            // A dropped connection is let go, so that a refresh connects anew.
            connections.Disconnect(session.Profile.Id);
            throw;
        }
        var batch = new List<EntryData>(Math.Min(BatchSize, entries.Count));
        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            batch.Add(ToEntry(entry, !session.Profile.IsSftp));
            if (batch.Count == BatchSize) { sink.AddBatch(batch.ToArray()); batch.Clear(); }
        }
        if (batch.Count != 0) sink.AddBatch(batch.ToArray());
    }, ct);

    internal static EntryData ToEntry(RemoteEntry entry, bool minuteTimes)
    {
        var flags = entry.Kind switch
        {
            RemoteEntryKind.Link => EntryFlags.Link,
            RemoteEntryKind.Other => EntryFlags.SpecialFile,
            _ => EntryFlags.None,
        };
        if (entry.Name.StartsWith('.')) flags |= EntryFlags.Hidden;
        // FTP listings give times to the minute at best.
        if (minuteTimes) flags |= EntryFlags.TimeToMinute;
        return new EntryData(entry.Name, entry.Kind == RemoteEntryKind.Directory ? EntryKind.Directory : EntryKind.File,
            entry.Kind == RemoteEntryKind.Directory ? -1 : entry.Size,
            entry.ModifiedUtc == default ? 0 : entry.ModifiedUtc.ToUniversalTime().Ticks) { Flags = flags };
    }

    public override IContentSource? OpenContent(ItemRef item)
    {
        if (item.IsContainer || item.Parent.Session is null) return null;
        var session = SessionOf(item.Parent, CancellationToken.None);
        var path = PathOf(item);
        var now = session.Stat(path, CancellationToken.None) ?? throw new FileNotFoundException("The file is no longer on the server.", path);
        if (now.Kind != RemoteEntryKind.File) throw new IOException("Only ordinary server files can be read: " + path);
        return new RemoteContentSource(session, path, item.Name, now);
    }

    /// <summary>Each item is still on the server as listed: same kind, size and time.</summary>
    public bool MatchesSelectedSources(IReadOnlyList<ItemRef> items, CancellationToken ct)
    {
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            if (item.Parent.Scheme != Scheme || item.Parent.Session is null) return false;
            var now = SessionOf(item.Parent, ct).Stat(PathOf(item), ct);
            if (now is null || !Matches(item, now)) return false;
        }
        return true;
    }

    internal static bool Matches(ItemRef item, RemoteEntry now)
    {
        var entry = ToEntry(now, false);
        if (entry.Kind != item.Kind || entry.Has(EntryFlags.Link) != ((item.Flags & EntryFlags.Link) != 0)) return false;
        if (entry.Kind == EntryKind.File && item.Size >= 0 && entry.Size != item.Size) return false;
        return item.Modified <= 0 || entry.Modified == item.Modified;
    }

    /// <summary>The location is a folder on the server (not a link to one).</summary>
    public bool IsOrdinaryDestinationDirectory(Location location, CancellationToken ct) =>
        SessionOf(location, ct).Stat(Resolve(location), ct) is { Kind: RemoteEntryKind.Directory };

    /// <summary>
    /// The mark a file copied from this server folder carries on this platform: the origin URL on
    /// Linux, the quarantine record on macOS, the internet zone on Windows.
    /// </summary>
    public ArchiveOriginSnapshot GetOriginMark(Location folder)
    {
        var url = GetDisplayPath(folder);
        if (OperatingSystem.IsWindows())
            return ArchiveOriginSnapshot.Present(ArchiveOriginFormat.WindowsZoneIdentifier,
                Encoding.UTF8.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=" + url + "\r\n"));
        if (OperatingSystem.IsMacOS())
            return ArchiveOriginSnapshot.Present(ArchiveOriginFormat.MacQuarantine,
                Encoding.UTF8.GetBytes("0081;" + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString("x8", System.Globalization.CultureInfo.InvariantCulture) + ";LanteZo;"));
        return ArchiveOriginSnapshot.Present(ArchiveOriginFormat.LinuxOriginUrl, Encoding.UTF8.GetBytes(url));
    }
}

/// <summary>
/// A server file read at any offset. Sequential reads share one stream; a jump reopens it at the
/// new offset. The revision is asked from the server each time.
/// </summary>
internal sealed class RemoteContentSource(IRemoteSession session, string path, string name, RemoteEntry opened) : IHeldContentSource
{
    private readonly object _gate = new();
    private Stream? _stream;
    private long _position;

    public string DisplayName => name;

    public long Length => opened.Size;

    public bool CanSeek => true;

    public string? LocalPath => null;

    public int Read(long offset, Span<byte> buffer)
    {
        lock (_gate)
        {
            if (_stream is null || _position != offset)
            {
                _stream?.Dispose();
                _stream = session.OpenRead(path, offset, CancellationToken.None);
                _position = offset;
            }
            var total = 0;
            while (total < buffer.Length)
            {
                var read = _stream.Read(buffer[total..]);
                if (read == 0) break;
                total += read;
            }
            _position += total;
            return total;
        }
    }

    public ContentRevision? GetRevision() =>
        session.Stat(path, CancellationToken.None) is { Kind: RemoteEntryKind.File } now
            ? new ContentRevision(now.Size, now.ModifiedUtc.ToUniversalTime().Ticks, null) : null;

    public bool IsStillNamed() => session.Stat(path, CancellationToken.None) is { Kind: RemoteEntryKind.File } now
        && now.Size == opened.Size && now.ModifiedUtc == opened.ModifiedUtc;

    public void Dispose()
    {
        lock (_gate)
        {
            _stream?.Dispose();
            _stream = null;
        }
    }
}
