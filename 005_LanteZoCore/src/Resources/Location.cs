using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteZo.Core.Resources;

/// <summary>
/// A serialisable reference to a container of resources: a local-file-system folder
/// (or a drive / network root), or one step into something inside one, such as a
/// folder of an archive.
/// <para>
/// Each container names the kind of entity it addresses, which is what ties it to a
/// provider without the reference ever holding that provider — it must outlive the
/// provider instance that produced it.
/// </para>
/// <para>
/// Because a container may itself live inside a container, a location is self-describing
/// and recursive: a folder inside an archive carries the location of that archive's
/// folder as its container. It is written and read back with
/// <see cref="Serialize"/> / <see cref="Deserialize(string)"/>.
/// </para>
/// </summary>
[JsonConverter(typeof(LocationJsonConverter))]
public sealed class Location : IEquatable<Location>
{
    /// <summary>
    /// The scheme must be non-empty. The path may be empty, as at an archive root. A null session
    /// and an empty session are different locations.
    /// </summary>
    public Location(string scheme, string path, Location? container = null, string? session = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(scheme);
        ArgumentNullException.ThrowIfNull(path);
        Scheme = scheme;
        Path = path;
        Container = container;
        Session = session;
    }

    /// <summary>The entity kind, which names the provider that can open this location.</summary>
    public string Scheme { get; }

    /// <summary>The path within that entity.</summary>
    public string Path { get; }

    /// <summary>The container this is found inside, or null for a top-level location.</summary>
    public Location? Container { get; }

    /// <summary>
    /// The session this location is attributed to, or null when none was named.
    /// </summary>
    public string? Session { get; }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so only the exact scheme "fs" counts as a
    /// file-system location.
    /// </summary>
    public bool IsFileSystem => Scheme == "fs";

    public static Location FileSystem(string path) => new("fs", path);

    /// <summary>The same container at another path within the same container.</summary>
    public Location WithPath(string path) => new(Scheme, path, Container, Session);

    /// <summary>The outermost container this one is found inside — itself for a top-level location.</summary>
    public Location Root
    {
        get
        {
            var location = this;
            while (location.Container is not null)
                location = location.Container;
            return location;
        }
    }

    /// <summary>
    /// Equality recurses through every container up to the root. The static Equals call handles a
    /// null container on either side.
    /// </summary>
    public bool Equals(Location? other) =>
        other is not null && (ReferenceEquals(this, other) ||
            (string.Equals(Scheme, other.Scheme, StringComparison.Ordinal) &&
             string.Equals(Path, other.Path, StringComparison.Ordinal) &&
             string.Equals(Session, other.Session, StringComparison.Ordinal) &&
             Equals(Container, other.Container)));

    public override bool Equals(object? obj) => Equals(obj as Location);

    /// <summary>
    /// The hash recurses through the container's own hash, matching the equality above.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Scheme, Path, Session, Container);

    public static bool operator ==(Location? a, Location? b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(Location? a, Location? b) => !(a == b);

    public string Serialize() => System.Text.Json.JsonSerializer.Serialize(this, LocationJsonConverter.Options);

    /// <summary>Returns null for empty or malformed input, which callers skip.</summary>
    public static Location? Deserialize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // Only JsonException is turned into null.
        try { return System.Text.Json.JsonSerializer.Deserialize<Location>(text, LocationJsonConverter.Options); }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A nested location prints as its container, then "!", then its own scheme and path.
    /// </summary>
    public override string ToString() =>
        Container is not null ? $"{Container}!{Scheme}:{Path}" : $"{Scheme}:{Path}";
}

/// <summary>
/// Writes a location as a compact object: scheme, path, and the session and
/// container where present.
/// </summary>
public sealed class LocationJsonConverter : JsonConverter<Location>
{
    internal static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    public override Location? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Location object expected.");
        string? scheme = null, path = null, session = null;
        Location? container = null;
        // Unknown properties are skipped. If a key repeats, the last value wins.
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                break;
            if (reader.TokenType != JsonTokenType.PropertyName)
                throw new JsonException();
            var n = reader.GetString();
            // This moves the reader from the property name to its value.
            reader.Read();
            switch (n)
            {
                case "s": scheme = reader.GetString(); break;
                case "p": path = reader.GetString(); break;
                case "v": session = reader.GetString(); break;
                // A nested container is read recursively. A JSON null there leaves the container
                // null.
                case "c": container = Read(ref reader, typeof(Location), options); break;
                default: reader.Skip(); break;
            }
        }
        // A missing path is rejected, but an empty one is accepted, matching the constructor.
        if (string.IsNullOrEmpty(scheme) || path is null)
            throw new JsonException("Incomplete location.");
        return new(scheme, path, container, session);
    }

    public override void Write(Utf8JsonWriter writer, Location value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // These short keys must match the ones in Read.
        writer.WriteString("s", value.Scheme);
        writer.WriteString("p", value.Path);
        // The session is left out when it is null, so null round-trips as null and an empty string
        // round-trips as an empty string.
        if (value.Session is not null)
            writer.WriteString("v", value.Session);
        if (value.Container is not null)
        {
            writer.WritePropertyName("c");
            Write(writer, value.Container, options);
        }
        writer.WriteEndObject();
    }
}
