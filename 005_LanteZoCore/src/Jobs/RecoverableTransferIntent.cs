/*
 * Turns a copy or move job request into a versioned, size-bounded JSON record that can later be
 * matched against an interrupted job or a source list and turned back into transfer options.
 * Capture refuses any request it cannot rebuild in full and explains why through problem. It keeps
 * one running character count across the destination, the new name and every source mapping.
 * Before it returns the record, it reads the record back. Required, EnumValue and Text reject a
 * bad field by throwing ArgumentException, while ValidPath and LocalDestination return false or
 * null.
 */
using System.Text.Json.Nodes;
using LanteZo.Core.Resources;
using LanteZo.Core.Selection;

namespace LanteZo.Core.Jobs;

/// <param name="Roots">
/// Up to RootLimit source mappings. InterruptedJob persists only the first
/// 64 paths, so matching an interrupted job requires an exact prefix match.
/// </param>
public sealed partial record RecoverableTransferIntent(
    JobKind Kind,
    Location Destination,
    IReadOnlyList<TransferRootIntent> Roots,
    string? NewName,
    ConflictPolicy OriginalConflicts,
    VerifyMode Verify,
    bool Flatten,
    bool PreserveTimestamps,
    bool PreserveAttributes,
    long RateLimit,
    QueueMode Mode,
    Mask? Filter)
{
    /// <summary>Large enough for a real copy while keeping recovery records bounded.</summary>
    public const int RootLimit = 1000;
    internal const int Version = 1;
    internal const int TextLimit = 128 * 1024;
    internal const int EncodedLimit = 1024 * 1024;
    internal const int PathLimit = 32 * 1024;

    /// <summary>
    /// Conflicts are always Skip here, whatever OriginalConflicts holds. Mode, NewName and Roots
    /// are not carried into the options.
    /// </summary>
    public TransferOptions RecoveryOptions() => new TransferOptions
    {
        Conflicts = ConflictPolicy.Skip,
        Verify = Verify,
        Filter = Filter,
        Flatten = Flatten,
        PreserveTimestamps = PreserveTimestamps,
        PreserveAttributes = PreserveAttributes,
        RateLimit = RateLimit
    };

    /// <summary>
    /// The count checks come first and &amp;&amp; short-circuits, so Roots[i] stays in range. With
    /// 100 roots, the job must report SourceCount 100 and hold exactly 64 persisted paths, and only
    /// those 64 are compared in order and ordinally.
    /// </summary>
    public bool Matches(InterruptedJob job) =>
        Kind.ToString() == job.Kind && Destination.Serialize() == job.Destination && Roots.Count == job.SourceCount &&
        job.Sources.Count == Math.Min(Roots.Count, 64) &&
        job.Sources.Select((path, i) => string.Equals(path, Roots[i].Path, StringComparison.Ordinal)).All(equal => equal);

    /// <summary>
    /// Unlike Matches, every root is compared, case-sensitively and in order.
    /// </summary>
    public bool MatchesSources(IReadOnlyList<string> sources) =>
        sources.Count == Roots.Count &&
        sources.Select((path, i) => string.Equals(path, Roots[i].Path, StringComparison.Ordinal)).All(equal => equal);

    internal static JsonObject? Capture(JobRequest request, out string? problem)
    {
        problem = null;
        // A kind that is neither copy nor move returns null with problem still null: there is
        // nothing to record, and it is not an error.
        if (request.Kind is not (JobKind.Copy or JobKind.Move))
            return null;
        if (request.ExpectedDestinationPath is not null)
        {
            problem = "This copy used reviewed source and destination identities that cannot be reconstructed from this journal.";
            return null;
        }

        var count = request.Sources.Count;
        // Only 1 to RootLimit sources are accepted.
        if (count <= 0 || count > RootLimit)
        {
            problem = "The original source selection exceeds the complete recovery review limit.";
            return null;
        }
        if (request.Destination is not { } destination || !destination.IsFileSystem ||
            request.Sources.Any(s => s.FileSystemPath is null))
        {
            problem = "The original operation includes a provider whose transfer intent cannot be continued here.";
            return null;
        }
        if (request.OnlyAsCompared || request.ExpectedTarget.HasValue || request.ExpectedTargetSha256 is not null ||
            request.ExpectedTargets is not null || request.ExpectedContents is not null)
        {
            problem = "The original operation has comparison or edit-commit conditions that must be reviewed again.";
            return null;
        }

        // A null snapshot from a non-null filter means it could not be captured, which is not the
        // same as having no filter.
        var filter = request.Options.Filter?.CaptureSnapshot(true);
        if (request.Options.Filter is not null && filter is null)
        {
            problem = "The original filter exceeds the recovery limits; its complete matching rules are unavailable.";
            return null;
        }

        var roots = new JsonArray();
        // The budget starts with the destination and new name. For example, with a 200-character
        // destination, the paths and folders of all roots together may use at most 131072 - 200
        // characters.
        var characters = destination.Serialize().Length + (request.NewName?.Length ?? 0);
        foreach (var source in request.Sources)
        {
            var path = source.FileSystemPath!;
            // The limit is written as a subtraction. If the destination alone exceeds TextLimit,
            // the remainder is negative and the first root fails.
            if (path.Length + (source.RelativeFolder?.Length ?? 0) > TextLimit - characters)
            {
                problem = "The original source mappings exceed the recovery record limit.";
                return null;
            }
            characters += path.Length + (source.RelativeFolder?.Length ?? 0);
            roots.Add(new JsonObject
            {
                ["path"] = path,
                ["relativeFolder"] = source.RelativeFolder
            });
        }
        var options = request.Options;
        var value = new JsonObject
        {
            ["version"] = Version,
            ["kind"] = request.Kind.ToString(),
            ["destination"] = destination.Serialize(),
            ["roots"] = roots,
            ["newName"] = request.NewName,
            ["conflicts"] = options.Conflicts.ToString(),
            ["verify"] = options.Verify.ToString(),
            ["flatten"] = options.Flatten,
            ["preserveTimestamps"] = options.PreserveTimestamps,
            ["preserveAttributes"] = options.PreserveAttributes,
            ["rateLimit"] = options.RateLimit,
            ["mode"] = request.Mode.ToString(),
            ["filter"] = filter
        };
        // The finished record is read back. If Read rejects it, null is returned and problem holds
        // Read's out value.
        return Read(value, out problem) is null ? null : value;
    }

    public static bool ValidPath(string? path)
    {
        // The raw length is checked before and after GetFullPath, since normalising the path can
        // change its length. A path that is not fully qualified, or whose parse throws, gives
        // false.
        try { return path is { Length: > 0 and <= PathLimit } && !path.Contains('\0') &&
            Path.IsPathFullyQualified(path) && Path.GetFullPath(path).Length <= PathLimit; }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or
            PathTooLongException) { return false; }
    }

    public static Location? LocalDestination(string? serialized)
    {
        if (serialized is not { Length: > 0 and <= TextLimit }) return null;
        try
        {
            // Only a plain local folder passes: a file-system location with no Container and no
            // Session and a valid path. A parse failure gives null.
            return Location.Deserialize(serialized) is { IsFileSystem: true, Container: null, Session: null } destination &&
                ValidPath(destination.Path) ? destination : null;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or
            NotSupportedException) { return null; }
    }

    /// <summary>
    /// Only a JsonValue convertible to T passes. JSON null, arrays, objects and values of the wrong
    /// type all throw.
    /// </summary>
    private static T Required<T>(JsonObject obj, string key) =>
        (obj[key] as JsonValue is { } value) && value.TryGetValue<T>(out var result)
            ? result
            : throw new ArgumentException("A transfer intent field is missing or has the wrong type.");

    /// <summary>
    /// Enum.TryParse also accepts numeric strings, so IsDefined is what rejects a value such as
    /// "42" that has no named member.
    /// </summary>
    private static TEnum EnumValue<TEnum>(JsonObject obj, string key) where TEnum : struct, Enum =>
        Enum.TryParse<TEnum>(Required<string>(obj, key), out var value) && Enum.IsDefined(value)
            ? value
            : throw new ArgumentException("An original transfer option is unsupported.");

    private static string? Text(JsonObject owner, string key, bool nullable, ref int characters)
    {
        // A missing key always throws. A key that is present but null is allowed only when
        // nullable is true.
        if (!owner.ContainsKey(key)) throw new ArgumentException("A transfer intent field is missing.");
        if (nullable && owner[key] is null) return null;
        var value = Required<string>(owner, key);
        // Each value is capped at PathLimit and must fit the shared budget. Because characters is
        // passed by ref, repeated calls add up against one TextLimit.
        if (value.Length > PathLimit || value.Length > TextLimit - characters || value.Contains('\0'))
            throw new ArgumentException("A transfer intent field exceeds the recovery limit or contains an invalid character.");
        characters += value.Length;
        return value;
    }
}
