/*
 * Checks the date and time tokens of a bulk rename mask. BulkRenamePlanner.Prepare fills [YMD] and
 * [hms] from an item's modification ticks converted to local time. It throws ArgumentException
 * when the item has no time or the token holds an unknown letter.
 */
using System.Globalization;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;
using Xunit;

namespace LanteZo.Tests.Core;

public class BulkRenameTokenTests
{
    /// <summary>
    /// Only the name mask varies; the extension mask [E] keeps .jpg, as the expected name shows.
    /// </summary>
    private static RenameRules Mask(string name) =>
        new(name, "[E]", "", "", false, false, RenameCase.Unchanged, 1, 1, 0);

    private static ItemRef Photo(long modified) =>
        new(Location.FileSystem(Path.GetTempPath()), "photo.jpg", EntryKind.File, 10, modified);

    [Fact]
    public void DateAndTimeTokensGiveTheLocalModificationTimeAndNeedOne()
    {
        var modified = new DateTime(2024, 3, 5, 7, 8, 9, DateTimeKind.Utc);
        var local = modified.ToLocalTime();
        // The ticks are UTC, so the expected text is built from the local conversion and stays
        // valid in any time zone.
        var plan = BulkRenamePlanner.Prepare([Photo(modified.Ticks)], Mask("[N]_[YMD]-[hms]"));
        Assert.Equal("photo_" + local.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".jpg",
            plan.WithExistingTargets(new HashSet<int>())[0].NewName);
        // An item that reports no time cannot fill the token, and other letters stay unknown tokens.
        Assert.Throws<ArgumentException>(() => BulkRenamePlanner.Prepare([Photo(0)], Mask("[YMD]")));
        Assert.Throws<ArgumentException>(() => BulkRenamePlanner.Prepare([Photo(modified.Ticks)], Mask("[YX]")));
    }
}
