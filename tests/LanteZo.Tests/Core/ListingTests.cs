/*
 * Loads a real folder into a ListingModel and checks its visible rows under the default sort, a
 * size sort and a mask filter. It then marks items by mask and reads the mark stats and the
 * selection. Inline reports every thread as the UI thread and runs posted work at once, so updates
 * land without a message loop. The test still waits on Retirement before it reads State.
 */
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Selection;
using LanteZo.Core.Threading;
using Xunit;

namespace LanteZo.Tests.Core;

public class ListingTests
{
    [Fact]
    public void AFolderIsListedSortedFilteredAndMarkedByMask()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-listing-").FullName;
        try
        {
            var panel = Directory.CreateDirectory(Path.Combine(root, "panel")).FullName;
            File.WriteAllText(Path.Combine(panel, "a10.txt"), "1234");
            File.WriteAllText(Path.Combine(panel, "a2.txt"), "12");
            File.WriteAllText(Path.Combine(panel, "b.md"), "123456");
            File.WriteAllText(Path.Combine(panel, ".hidden"), "");
            Directory.CreateDirectory(Path.Combine(panel, "zdir"));
            var owner = new Inline();
            // The scheduler and the listing share one dispatcher, so I/O results post straight
            // back on the calling thread.
            using var io = new DeviceIoScheduler(owner);
            // As the terminal creates a panel's listing.
            using var listing = new ListingModel(new ProviderRegistry(new LocalFileSystemProvider()), io, owner,
                Path.Combine(root, "scratch"), 96L * 1024 * 1024, new IndexMemoryBudget(256L * 1024 * 1024));
            listing.Load(Location.FileSystem(panel));
            listing.Retirement.Wait(TimeSpan.FromSeconds(20));

            // Folders first, names in natural order, the hidden item left out, ".." on top.
            Assert.Equal(ListingState.Ready, listing.State);
            // a2 comes before a10 because digits compare as numbers, and zdir leads the files
            // despite its name.
            Assert.Equal(["..", "zdir", "a2.txt", "a10.txt", "b.md"], Visible(listing));
            listing.Sort = new SortSpec(SortField.Size, Descending: true);
            // The sizes 6, 4 and 2 for b.md, a10.txt and a2.txt give the descending order, and the
            // folder still stays first.
            Assert.Equal(["..", "zdir", "b.md", "a10.txt", "a2.txt"], Visible(listing));
            Assert.True(Mask.TryParse("*.txt", out var text, out _));
            listing.Filter = text;
            // The filter drops b.md but keeps the descending size order.
            Assert.Equal(["..", "zdir", "a10.txt", "a2.txt"], Visible(listing));

            Assert.True(Mask.TryParse("a1*", out var a1, out _));
            // Only a10.txt matches a1*, so one item is marked.
            Assert.Equal(1, listing.MarkByMask(a1, true));
            var stats = listing.GetMarkStats();
            // One file, no folders, and the 4 bytes of a10.txt.
            Assert.Equal((1, 0, 4L), (stats.Files, stats.Directories, stats.Bytes));
            Assert.Equal(Path.Combine(panel, "a10.txt"), Assert.Single(listing.GetSelection()).FileSystemPath);
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    private static string[] Visible(ListingModel listing) =>
        [.. Enumerable.Range(0, listing.VisibleCount).Select(row => listing.GetVisible(row).Name)];

    /// <summary>Runs what the listing posts at once, on the poster's thread.</summary>
    private sealed class Inline : IUiDispatcher
    {
        public bool CheckAccess() => true;

        public void Post(Action action) => action();
    }
}
