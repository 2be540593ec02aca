/*
 * Tests KeyChord parsing and the Keymap that combines CommandRegistry defaults with user
 * overrides. TryParse accepts spellings such as control and pgdn, gives one display form, and
 * rejects repeated modifiers and unknown keys. Keymap lets an override take a key, reports bad
 * entries in Conflicts, and resolves by context.
 */
using LanteZo.Core.Commands;
using Xunit;

namespace LanteZo.Tests.Core;

public class KeymapTests
{
    [Fact]
    public void ChordsParseInAnySpellingAndShowInOne()
    {
        Assert.True(KeyChord.TryParse("control+shift+pgdn", out var chord));
        Assert.Equal(new KeyChord("PageDown", KeyMods.Ctrl | KeyMods.Shift), chord);
        Assert.Equal("Ctrl+Shift+PageDown", chord.ToDisplayString());
        // In Ctrl++ the last plus is the key itself, not a separator.
        Assert.True(KeyChord.TryParse("Ctrl++", out var plus));
        Assert.Equal(new KeyChord("+", KeyMods.Ctrl), plus);
        Assert.False(KeyChord.TryParse("Ctrl+Ctrl+A", out _));
        Assert.False(KeyChord.TryParse("F13", out _));
    }

    [Fact]
    public void AnOverriddenKeyWinsOverTheDefaultThatAlsoNamesIt()
    {
        // The map terminal-keys.json gives, {"file.move": ["F5"], "file.copy": ["Ctrl+K", "bad+key"]},
        // as the terminal loads it.
        var overrides = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["file.move"] = ["F5"],
            ["file.copy"] = ["Ctrl+K", "bad+key"],
        };
        var keymap = new Keymap(new CommandRegistry(), overrides);

        Assert.Equal("file.move", keymap.Resolve(new KeyChord("F5"), CommandContext.Panel));
        Assert.Null(keymap.Resolve(new KeyChord("F6"), CommandContext.Panel));
        Assert.Equal("file.copy", keymap.Resolve(new KeyChord("K", KeyMods.Ctrl), CommandContext.Panel));
        // Only the valid Ctrl+K appears as gesture text; bad+key is dropped and reported in
        // Conflicts.
        Assert.Equal("Ctrl+K", keymap.GetGestureText("file.copy"));
        Assert.Contains("Invalid key 'bad+key' for file.copy.", keymap.Conflicts);
        // A context's own binding wins over the panel's; a global key serves every context.
        Assert.Equal("diskSpace.copy", keymap.Resolve(new KeyChord("F5"), CommandContext.DiskSpace));
        Assert.Equal("app.help", keymap.Resolve(new KeyChord("F1"), CommandContext.Panel));
    }
}
