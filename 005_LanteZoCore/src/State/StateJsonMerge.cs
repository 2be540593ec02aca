/*
 * Helpers for three-way merging of JSON state. Changes lists the leaf paths that differ between
 * two objects. At and Set read and write a node by path. MergeArrayById merges an array of records
 * keyed by a string "Id" and requires a unique, non-blank "Name" in each record. Each failure is
 * reported as an IOException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanteZo.Core.State;

internal static class StateJsonMerge
{
    internal static IReadOnlyList<string[]> Changes(JsonObject before, JsonObject after)
    {
        var changed = new List<string[]>();
        CollectChanges(before, after, [], changed);
        return changed;
    }

    // Nested objects are treated as containers; only their leaf paths can merge.
    private static void CollectChanges(
        JsonObject before,
        JsonObject after,
        List<string> prefix,
        List<string[]> changed)
    {
        // The keys of both sides are combined, so an added key and a removed key both count as
        // changes.
        foreach (var field in before.Select(static field => field.Key)
            .Concat(after.Select(static field => field.Key)).Distinct(StringComparer.Ordinal))
        {
            before.TryGetPropertyValue(field, out var beforeNode);
            after.TryGetPropertyValue(field, out var afterNode);
            var fieldPath = new List<string>(prefix) { field };
            // The walk recurses only when both sides are objects. For example, before
            // {a:{b:1,c:2}} and after {a:{b:1,c:3},d:true} give ["a","c"] and ["d"]. Arrays and
            // scalars are compared whole.
            if (beforeNode is JsonObject nestedBefore
                && afterNode is JsonObject nestedAfter)
            {
                CollectChanges(nestedBefore, nestedAfter, fieldPath, changed);
            }
            else if (!JsonNode.DeepEquals(beforeNode, afterNode))
            {
                changed.Add(fieldPath.ToArray());
            }
        }
    }

    /// <summary>
    /// A missing key, a JSON null and a step through a non-object all give null, so callers cannot
    /// tell them apart.
    /// </summary>
    internal static JsonNode? At(JsonObject root, IReadOnlyList<string> path)
    {
        JsonNode? node = root;
        foreach (var field in path)
            node = node is JsonObject obj && obj.TryGetPropertyValue(field, out var value) ? value : null;
        return node;
    }

    /// <summary>
    /// Absent or null intermediate objects are created on the way. A null value removes the final
    /// key. Other values are cloned, because a JsonNode can belong to only one parent.
    /// </summary>
    internal static void Set(JsonObject root, IReadOnlyList<string> path, JsonNode? value)
    {
        JsonObject obj = root;
        foreach (var field in path.Take(path.Count - 1))
        {
            if (!obj.TryGetPropertyValue(field, out var child) || child == null)
                obj[field] = child = new JsonObject();
            obj = child as JsonObject ?? throw new IOException("The saved state has an incompatible JSON field.");
        }
        var name = path[^1];
        if (value == null) obj.Remove(name);
        else obj[name] = value.DeepClone();
    }

    /// <summary>
    /// saved is the raw disk object and receives the result. theirsModel is the same content
    /// normalized through the state type and is used for comparisons. mine and baseline come from
    /// this session.
    /// </summary>
    internal static void MergeArrayById(JsonObject saved, JsonObject baseline, JsonObject theirsModel,
        JsonObject mine, string field, string label)
    {
        var baselineArray = RequireArray(baseline, field, label);
        var theirsArray = RequireArray(theirsModel, field, label);
        var mineArray = RequireArray(mine, field, label);
        var savedArray = RequireArray(saved, field, label);
        var baselineById = Index(baselineArray, label);
        var theirsById = Index(theirsArray, label);
        var mineById = Index(mineArray, label);
        var savedById = Index(savedArray, label);
        // The raw and normalized disk arrays must hold the same ids. Otherwise records would be
        // matched wrongly.
        if (!savedById.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(theirsById.Keys))
            throw new IOException("Saved " + label + " has incompatible record IDs.");

        // The merge starts from the disk records, so other sessions' edits to untouched records
        // are kept.
        var merged = savedById.ToDictionary(
            entry => entry.Key,
            entry => (JsonObject)entry.Value.DeepClone(),
            StringComparer.Ordinal);

        // Compare-and-swap independently concurrent additions/deletions by record ID. Added
        // records retain their locally generated ID, and reused Name fields are handled below.
        foreach (var id in baselineById.Keys.Concat(mineById.Keys).Distinct(StringComparer.Ordinal))
        {
            baselineById.TryGetValue(id, out var before);
            mineById.TryGetValue(id, out var local);
            theirsById.TryGetValue(id, out var savedRecord);
            // Records this session did not touch keep whatever the disk has.
            if (JsonNode.DeepEquals(before, local)) continue;
            // A local deletion is allowed only if the disk record is already gone or still equals
            // the baseline.
            if (local == null)
            {
                if (savedRecord != null && !JsonNode.DeepEquals(savedRecord, before)) throw Conflict(label, id);
                merged.Remove(id);
                continue;
            }
            if (before == null)
            {
                if (savedRecord != null && !JsonNode.DeepEquals(savedRecord, local)) throw Conflict(label, id);
                // A local addition becomes a conflict only when the disk holds the same id with
                // different content. An identical disk record is kept as it is.
                merged[id] = savedRecord == null ? (JsonObject)local.DeepClone() : merged[id];
                continue;
            }
            // A record edited here but deleted on disk cannot be merged.
            if (savedRecord == null) throw Conflict(label, id);
            // Inside a record, the same leaf-path rule as the top-level merge applies.
            foreach (var changedPath in Changes(before, local))
            {
                var savedNode = At(savedRecord, changedPath);
                var localNode = At(local, changedPath);
                if (!JsonNode.DeepEquals(savedNode, At(before, changedPath))
                    && !JsonNode.DeepEquals(savedNode, localNode))
                    throw Conflict(label, id);
                Set(merged[id], changedPath, localNode);
            }
        }

        var result = new JsonArray();
        // Disk order comes first, then records added only locally, in local order. Deleted ids
        // drop out because they are missing from merged.
        foreach (var id in savedById.Keys.Concat(mineById.Keys).Distinct(StringComparer.Ordinal))
        {
            if (merged.TryGetValue(id, out var record)) result.Add(record);
        }
        // Names are compared case-insensitively. "Docs" and "docs" collide, and so does any blank
        // or non-string name.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in result.OfType<JsonObject>())
        {
            if (record["Name"] is not JsonValue name
                || !name.TryGetValue(out string? text)
                || string.IsNullOrWhiteSpace(text)
                || !names.Add(text))
                throw new IOException("Saved " + label + " contains duplicate or invalid names. Reopen this profile to reconcile them.");
        }
        saved[field] = result;
    }

    // An omitted array field counts as empty.
    private static JsonArray RequireArray(JsonObject root, string field, string label)
        => root[field] == null
            ? []
            : root[field] as JsonArray ?? throw new IOException($"Saved {label} has an incompatible {field} field.");

    /// <summary>
    /// Each element must be an object with a non-blank string Id, and ids are unique under ordinal
    /// comparison.
    /// </summary>
    private static Dictionary<string, JsonObject> Index(JsonArray array, string label)
    {
        var result = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var node in array)
        {
            if (node is JsonObject record && record["Id"] is JsonValue id
                && id.TryGetValue(out string? text) && !string.IsNullOrWhiteSpace(text)
                && result.TryAdd(text, record)) continue;
            throw new IOException("Saved " + label + " contains duplicate or invalid record IDs.");
        }
        return result;
    }

    private static IOException Conflict(string label, string id)
        => new("Saved " + label + " set " + id + " changed in another session. Reopen this profile to review the current value.");
}
