using System.Text.Json;
using LanteZo.Core.Commands;

namespace LanteZo.Terminal;

/// <summary>
/// The user's key-chord overrides, read from terminal-keys.json and applied over the
/// defaults when the terminal shell starts.
///
/// A top-level entry is a command id with its list of chords. The navigation
/// entry holds vi, which switches the pane's motion profile (what h/j/k/l and
/// the letter keys mean), and a chord list for each movement the shell knows.
/// Letters belong to filtering, so the vi profile is opt-in.
///
/// The whole file is rejected if any entry is malformed: a file that cannot be
/// trusted is not trusted in part, and nothing is half-applied.
/// </summary>
internal static class TerminalKeyOverrides
{
    /// <summary>The overrides file's name.</summary>
    internal const string FileName = "terminal-keys.json";

    /// <summary>The entry that selects the pane's motion profile.</summary>
    internal const string NavigationEntry = "navigation";

    /// <summary>The largest file that is read.</summary>
    private const int MaxBytes = 64 * 1024;

    /// <summary>
    /// The user's overrides. Vi — the letter motions — is off by default:
    /// a plain terminal shell leaves the letter keys to type-to-filter.
    /// </summary>
    internal sealed record Navigation(bool Vi, IReadOnlyDictionary<string, string[]> Moves)
    {
        internal static readonly Navigation Default =
            new(false, new Dictionary<string, string[]>(StringComparer.Ordinal));
    }

    /// <summary>
    /// Callers that don't need the motion profile use this overload, and the profile that was read
    /// is discarded.
    /// </summary>
    internal static IReadOnlyDictionary<string, string[]> Load(
        string path, CommandRegistry registry, out string problem)
    => Load(path, registry, out problem, out _);

    internal static IReadOnlyDictionary<string, string[]> Load(
        string path, CommandRegistry registry,
        out string problem, out Navigation navigation)
    {
        // Every out value is set before the first return, so each early return hands back the
        // defaults: vi off, no moves and an empty map.
        navigation = Navigation.Default;
        problem = "";
        IReadOnlyDictionary<string, string[]> none = new Dictionary<string, string[]>(StringComparer.Ordinal);
        // A missing file is not a problem. The problem text stays empty and nothing overrides the
        // defaults.
        if (!File.Exists(path)) { return none; }
        // The size is checked before any text is read, and a file of exactly 65536 bytes is still
        // accepted.
        long size = new FileInfo(path).Length;
        if (size > MaxBytes)
        {
            problem = $"{path} is {size} bytes; keep it under {MaxBytes}";
            return none;
        }
        // Results build up in locals and are published only at the end, so a rejected file leaves
        // the out navigation at its default.
        Dictionary<string, string[]> read = new(StringComparer.Ordinal);
        Navigation chosen = Navigation.Default;
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            // EnumerateObject throws InvalidOperationException when the root is not an object, and
            // the catch below reports that.
            foreach (JsonProperty entry in document.RootElement.EnumerateObject())
            {
                // The name is matched ordinally, so "Navigation" is treated as a command id and
                // then rejected by the registry check.
                if (entry.Name == NavigationEntry)
                {
                    // "navigation": "vi" is the short form the key atlas gives for { "vi": true }.
                    if (entry.Value.ValueKind == JsonValueKind.String && entry.Value.GetString() == "vi")
                    {
                        chosen = chosen with { Vi = true };
                        continue;
                    }
                    if (entry.Value.ValueKind != JsonValueKind.Object)
                    {
                        problem = $"navigation must be \"vi\" or an object, got {entry.Value.ValueKind}";
                        return none;
                    }
                    Dictionary<string, string[]> moves = new(StringComparer.Ordinal);
                    foreach (JsonProperty item in entry.Value.EnumerateObject())
                    {
                        // vi is handled before the movement check, so it never needs to be listed
                        // in MoveIds.
                        if (item.Name == "vi")
                        {
                            if (item.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                            {
                                // The with expression keeps any Moves already set.
                                chosen = chosen with { Vi = item.Value.GetBoolean() };
                            }
                            else
                            {
                                problem = $"navigation.vi must be true or false, got {item.Value.ValueKind}";
                                return none;
                            }
                            continue;
                        }
                        // A direction must be one LanteZo actually moves —
                        // a chord parses on its own, so a typo'd direction
                        // would otherwise load clean and do nothing.
                        if (!LocalShell.MoveIds.Contains(item.Name))
                        {
                            problem = $"navigation.{item.Name}: not a movement " +
                                      $"({string.Join(", ", LocalShell.MoveIds)})";
                            return none;
                        }
                        if (item.Value.ValueKind != JsonValueKind.Array)
                        {
                            problem = $"navigation.{item.Name} must be a list of chords, got {item.Value.ValueKind}";
                            return none;
                        }
                        bool wordMove = item.Name is "wordForward" or "wordBackward";
                        // Kinds are checked first, so a number or a null gets this message rather
                        // than a GetString failure.
                        if (item.Value.EnumerateArray().Any(element => element.ValueKind != JsonValueKind.String))
                        {
                            problem = $"navigation.{item.Name}: every chord must be a string";
                            return none;
                        }
                        string[] steps = item.Value.EnumerateArray()
                            .Select(element => element.GetString()!)
                            .ToArray();
                        // This reports the first chord that fails: ["ctrl+j", "??"] gives index 1.
                        // An empty list passes and is stored as empty.
                        int at = Array.FindIndex(steps,
                            chord => wordMove
                                         ? !TerminalMoves.TryParse(chord, out _, out _)
                                         : !KeyChord.TryParse(chord, out _));
                        if (at >= 0)
                        {
                            problem = $"navigation.{item.Name}[{at}]: not a sendable key " +
                                      "(single letter, digit, or F1-F12, optionally with ctrl/alt/shift)";
                            return none;
                        }
                        // A direction named twice keeps its last list.
                        moves[item.Name] = steps;
                    }
                    // These moves replace Moves as a whole, so an empty navigation object clears
                    // them while vi keeps whatever was set.
                    chosen = chosen with { Moves = moves };
                    continue;
                }
                string id = entry.Name;
                if (entry.Value.ValueKind != JsonValueKind.Array)
                {
                    problem = $"{id} must be a list of chords, got {entry.Value.ValueKind}";
                    return none;
                }
                // A word movement is parsed as a movement; every other chord as a key.
                bool move = id is "move.wordForward" or "move.wordBackward";
                if (entry.Value.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String))
                {
                    problem = $"{id}: every chord must be a string";
                    return none;
                }
                string[] chords = entry.Value.EnumerateArray()
                    .Select(item => item.GetString()!)
                    .ToArray();
                // This follows the same rule as the navigation lists: the first failing index is
                // reported, and an empty list is allowed.
                int index = Array.FindIndex(chords,
                    chord => move
                                 ? !TerminalMoves.TryParse(chord, out _, out _)
                                 : !KeyChord.TryParse(chord, out _));
                if (index >= 0)
                {
                    problem = $"{id}[{index}]: not a sendable key " +
                              "(single letter, digit, or F1-F12, optionally with ctrl/alt/shift)";
                    return none;
                }
                // An id named twice keeps its last list.
                read[id] = chords;
            }
        }
        catch (Exception caught) when (caught is JsonException or IOException or UnauthorizedAccessException
                                           or ArgumentException or InvalidOperationException)
        {
            problem = $"{path} is not readable as keys: {caught.Message}";
            return none;
        }
        // Ids are checked against the registry only once the whole document
        // has been read, so an entry's own error is reported first.
        foreach (string name in read.Keys)
        {
            if (registry.Get(name) == null)
            {
                problem = $"{name}: not a command LanteZo knows";
                return none;
            }
        }
        // Navigation is published only here, after the registry check has passed, together with
        // the map.
        navigation = chosen;
        return read;
    }
}

/// <summary>The local panel shell's vocabulary that terminal-keys.json may rebind.</summary>
internal static class LocalShell
{
    /// <summary>The movements the "navigation" object may list, by their bare names.</summary>
    internal static readonly IReadOnlyList<string> MoveIds =
    [
        "up", "down", "left", "right", "top", "bottom", "pageUp", "pageDown", "halfPageUp", "halfPageDown",
        "wordForward", "wordBackward",
    ];
}
