/*
 * Rebuilds a recoverable copy or move from the JSON the journal holds, checking every field as it
 * goes. Any missing, malformed, mismatched or out-of-range part becomes a null result with a
 * readable reason. Each check throws an ArgumentException, and the format or state exceptions
 * raised while reading values are caught at the end of the same try. The first check that fails
 * therefore supplies the reported problem.
 */
using System.Text.Json.Nodes;
using LanteZo.Core.Resources;
using LanteZo.Core.Selection;

namespace LanteZo.Core.Jobs;

/// <summary>One source of a recoverable transfer: its path, and the folder under the destination it went to.</summary>
public sealed record TransferRootIntent(string Path, string? RelativeFolder);

public sealed partial record RecoverableTransferIntent
{
    /// <summary>Reads back what <see cref="Capture"/> wrote; null, with the reason, when any part of it is
    /// missing, of another version, or beyond the recovery limits.</summary>
    public static RecoverableTransferIntent? Read(JsonObject? value, out string? problem)
    {
        problem = null;
        if (value is null)
        {
            problem = "The journal records no transfer intent.";
            return null;
        }
        try
        {
            // A version mismatch stops reading before any other field is interpreted.
            if (Required<int>(value, "version") != Version)
                throw new ArgumentException("The transfer intent was written by another version.");
            var kind = EnumValue<JobKind>(value, "kind");
            // Only copy and move intents are continued; any other job kind fails reading.
            if (kind is not (JobKind.Copy or JobKind.Move))
                throw new ArgumentException("Only copies and moves can be continued.");
            // The same counter is passed by reference to every Text call. It runs across the
            // destination, each root path, each relative folder and the new name, so Text sees
            // their combined count.
            int characters = 0;
            var serialized = Text(value, "destination", false, ref characters)!;
            var destination = LocalDestination(serialized)
                ?? throw new ArgumentException("The original destination is not a local folder.");
            // An empty roots array fails, as does one longer than RootLimit. Exactly RootLimit
            // roots are accepted.
            if (value["roots"] is not JsonArray array || array.Count is 0 or > RootLimit)
                throw new ArgumentException("The original sources are missing or exceed the recovery limit.");
            var roots = new List<TransferRootIntent>(array.Count);
            foreach (var node in array)
            {
                if (node is not JsonObject root) throw new ArgumentException("A source mapping is malformed.");
                var path = Text(root, "path", false, ref characters)!;
                if (!ValidPath(path)) throw new ArgumentException("A source path is not a full local path.");
                // A root's path must be present and pass ValidPath, while its relativeFolder may
                // be null.
                roots.Add(new TransferRootIntent(path, Text(root, "relativeFolder", true, ref characters)));
            }
            var newName = Text(value, "newName", true, ref characters);
            Mask? filter = null;
            // The filter key must exist even when its value is null. A null value means no filter;
            // an object that cannot be restored fails reading.
            if (!value.ContainsKey("filter")) throw new ArgumentException("A transfer intent field is missing.");
            if (value["filter"] is { } snapshot && !Mask.TryRestoreSnapshot(snapshot, out filter, true))
                throw new ArgumentException("The original filter could not be restored.");
            // The remaining fields are read in argument order as the record is constructed, so the
            // first one that fails is the one reported.
            return new RecoverableTransferIntent(kind, destination, roots, newName,
                EnumValue<ConflictPolicy>(value, "conflicts"), EnumValue<VerifyMode>(value, "verify"),
                Required<bool>(value, "flatten"), Required<bool>(value, "preserveTimestamps"),
                Required<bool>(value, "preserveAttributes"), Required<long>(value, "rateLimit"),
                EnumValue<QueueMode>(value, "mode"), filter);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or FormatException)
        {
            // Only the caught exception types become a problem text; anything else propagates to
            // the caller.
            problem = exception.Message;
            return null;
        }
    }
}
