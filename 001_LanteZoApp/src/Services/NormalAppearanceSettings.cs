using System.Text.Json;
using System.Text.Json.Nodes;
using LanteZo.Core.State;

namespace LanteZo.App.Services;

/// <summary>
/// The appearance part of the profile's saved settings file, as the normal (not elevated) window
/// keeps it: read it, review a replacement or the undo of the last one, and write it. Only the
/// appearance fields change; every other saved setting stays as the file holds it.
/// </summary>
internal sealed class NormalAppearanceSettings(string settingsFile)
{
    /// <summary>The settings as they were before the last replacement, which Undo restores.</summary>
    internal string UndoFile { get; } = Path.Join(Path.GetDirectoryName(settingsFile) ?? "", "settings.before-appearance.json");

    /// <summary>The saved settings; FileNotFoundException when the profile has none yet.</summary>
    internal AppSettings ReadSaved() => Parse(File.ReadAllBytes(settingsFile));

    /// <summary>What writing the copied appearance into the saved settings would change.</summary>
    internal AppearanceReplacementReview ReviewReplacement(AppearanceTransferV1 replacement)
    {
        byte[] original = File.ReadAllBytes(settingsFile);
        var patched = Tree(original);
        replacement.Patch(patched);
        return Review(original, patched);
    }

    /// <summary>What restoring the appearance saved before the last replacement would change.</summary>
    internal AppearanceReplacementReview ReviewUndo()
    {
        byte[] backup;
        try { backup = File.ReadAllBytes(UndoFile); }
        catch (FileNotFoundException) { throw new IOException("There is no appearance replacement to undo."); }
        byte[] original = File.ReadAllBytes(settingsFile);
        var restored = Tree(original);
        AppearanceTransferV1.RestoreFields(restored, Tree(backup));
        return Review(original, restored);
    }

    /// <summary>
    /// Writes the reviewed settings, after keeping the present ones in <see cref="UndoFile"/>; the
    /// file must still be the one reviewed. Returns where the previous settings were kept.
    /// </summary>
    internal string Replace(AppearanceReplacementReview review)
    {
        bool Unchanged() => File.ReadAllBytes(settingsFile).AsSpan().SequenceEqual(review.Original);
        if (!Unchanged()) throw new IOException("The saved settings changed since they were reviewed. Review them again.");
        JsonFileStore.SaveSettingsBytes(UndoFile, review.Original, () => true, repairExpectedMissing: true);
        JsonFileStore.SaveSettingsBytes(settingsFile, review.Replacement, Unchanged);
        return UndoFile;
    }

    private static AppearanceReplacementReview Review(byte[] original, JsonObject replacement)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(replacement);
        AppSettings before = Parse(original), after = Parse(bytes);
        return new AppearanceReplacementReview(original, bytes, before, after, AppearanceTransferV1.DescribeChanges(before, after));
    }

    private static JsonObject Tree(byte[] bytes) =>
        JsonNode.Parse(bytes) as JsonObject ?? throw new IOException("The saved settings are not a settings file.");

    private static AppSettings Parse(byte[] bytes)
    {
        try
        {
            return JsonSerializer.Deserialize(bytes, AppStateJsonContext.Default.AppSettings)
                ?? throw new IOException("The saved settings are empty.");
        }
        catch (JsonException error)
        {
            throw new IOException("The saved settings could not be read: " + error.Message, error);
        }
    }
}

/// <summary>A reviewed change of the saved appearance: the file as read, as it would be written, and the changes listed.</summary>
internal sealed record AppearanceReplacementReview(byte[] Original, byte[] Replacement, AppSettings Before, AppSettings After, IReadOnlyList<string> Changes);
