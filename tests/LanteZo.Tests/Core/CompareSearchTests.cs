/*
 * Runs two whole-tree operations on real temporary folders. The compare test builds matching left
 * and right trees and checks the kind CompareTreesAsync gives each relative path. The find tests
 * go through Find, which validates a query, runs a SearchSession into a ResultSet and returns the
 * paths found. Parse throws on a bad pattern, so a mistyped mask fails the test at setup.
 */
using LanteZo.Core.Compare;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Search;
using LanteZo.Core.Selection;
using LanteZo.Core.Threading;
using Xunit;

namespace LanteZo.Tests.Core;

public class CompareSearchTests
{
    [Fact]
    public async Task TwoTreesCompareByContentWithoutFollowingLinkedFolders()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-compare-").FullName;
        try
        {
            var target = Directory.CreateDirectory(Path.Combine(root, "target")).FullName;
            File.WriteAllText(Path.Combine(target, "inside.txt"), "t");
            // Both sides get the same layout. Only diff.txt differs, abc against abd, at equal
            // size, so Content rather than Size tells them apart.
            foreach (var (side, diff) in new[] { ("left", "abc"), ("right", "abd") })
            {
                Directory.CreateDirectory(Path.Combine(root, side, "sub"));
                File.WriteAllText(Path.Combine(root, side, "same.txt"), "abc");
                File.WriteAllText(Path.Combine(root, side, "diff.txt"), diff);
                // Both links point at one shared target. The expected result lists link as Same
                // with no link/inside.txt entry, so links are compared as entries and not walked.
                Directory.CreateSymbolicLink(Path.Combine(root, side, "link"), target);
            }
            // only.txt exists on the left alone, inside sub, yet sub itself is still expected to
            // compare as Same.
            File.WriteAllText(Path.Combine(root, "left", "sub", "only.txt"), "1");
            IFileSystemOperations files = new UnixFileOperations();

            var result = await files.CompareTreesAsync(Path.Combine(root, "left"), Path.Combine(root, "right"),
                CompareCriteria.Size | CompareCriteria.Content, TimeSpan.FromSeconds(2), null, CancellationToken.None);

            // Ordinal ordering makes the check independent of the order in which entries are
            // reported.
            Assert.Equal(
                ["diff.txt DifferentContent", "link Same", "same.txt Same", "sub Same", "sub/only.txt LeftOnly"],
                result.Entries.Select(entry => entry.RelativePath + " " + entry.Kind).Order(StringComparer.Ordinal));
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    [Fact]
    public async Task FindMatchesNamesInSubfoldersAndTextInFiles()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-find-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "deep", "er"));
            File.WriteAllText(Path.Combine(root, "deep", "er", "notes.txt"), "first line\nthe Needle is here\n");
            File.WriteAllText(Path.Combine(root, "deep", "plain.txt"), "nothing to see");
            File.WriteAllText(Path.Combine(root, "deep", "needle.md"), "no match inside");
            using var io = new DeviceIoScheduler();

            // Without text the find form takes folders too, but only those a pattern names.
            Assert.Equal([Path.Combine(root, "deep", "needle.md")],
                await Find(io, new SearchQuery { Roots = [root], Names = Parse("needle*"), IncludeDirectories = true }));
            // With text, folders are left out as the find form does, and case is ignored by default.
            Assert.Equal([Path.Combine(root, "deep", "er", "notes.txt")], await Find(io, new SearchQuery
            {
                Roots = [root], Names = Parse("*.txt"), Text = "needle", IncludeDirectories = false,
            }));
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    private static async Task<string[]> Find(DeviceIoScheduler io, SearchQuery query)
    {
        string? problem = null;
        // The validation problem becomes the failure message if the query is refused.
        Assert.True(SearchSession.TryValidate(query, ref problem), problem);
        var results = new ResultSet("find", "Find", query.Describe());
        // Start is awaited before the snapshot is read, so every result has been added by then.
        await new SearchSession(query, results, io).Start();
        return [.. results.Snapshot().Select(found => found.Item1.FileSystemPath!)];
    }

    private static Mask Parse(string text) => Mask.TryParse(text, out var mask, out var problem) ? mask : throw new ArgumentException(problem);
}
