using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows;
using Xunit;

namespace LanteZo.Tests.Windows;

public class RegistryChangeRunnerTests
{
    private static Location Key(string path, string? view = null) => new("reg", path, null, view);

    private static readonly RegistryValueSnapshot Value = new(4, [1, 0, 0, 0]);

    [Fact]
    public void TheChangesTheTerminalReviewsUnderHkcuAreOnesTheRunnerApplies()
    {
        // As the terminal's reg: reviews submit them: a value edit, a new value, a delete, a value
        // rename within its key, a value copied from a machine key into HKCU, a new key, and the
        // subtree changes carrying their reviewed digest.
        var software = Key(@"HKCU\Software\LanteZo");
        Assert.Null(RegistryChangeRunner.Problem(new(RegistryAction.EditValue, software, "Size", Value, new(4, [2, 0, 0, 0]))));
        Assert.Null(RegistryChangeRunner.Problem(new(RegistryAction.Create, software, "", null, Value)));
        Assert.Null(RegistryChangeRunner.Problem(new(RegistryAction.DeleteValue, software, "Size", Value, null)));
        Assert.Null(RegistryChangeRunner.Problem(new(RegistryAction.RenameValue, software, "Size", Value, null, software, "Width")));
        Assert.Null(RegistryChangeRunner.Problem(new(RegistryAction.CopyValue, Key(@"HKLM\Software\Vendor"), "Size", Value, null, software, "Size")));
        Assert.Null(RegistryChangeRunner.Problem(new(RegistryAction.CreateKey, Key("HKCU"), "Fresh")));
        Assert.Null(RegistryChangeRunner.Problem(new(RegistryAction.RenameKey, software, "Old", null, null, null, "New", "AB12")));
        Assert.Null(RegistryChangeRunner.Problem(new(RegistryAction.CopyKey, Key(@"HKLM\Software"), "Vendor", null, null, software, "Vendor", "AB12")));
        Assert.Null(RegistryChangeRunner.Problem(new(RegistryAction.DeleteKey, software, "Old", TreeDigest: "AB12")));
    }

    [Fact]
    public void AChangeThatWritesOutsideHkcuOrLacksWhatItWasReviewedWithIsRefusedBeforeAnyWrite()
    {
        var software = Key(@"HKCU\Software\LanteZo");
        // Written keys: HKCU only, and never its merged classes view.
        Assert.NotNull(RegistryChangeRunner.Problem(new(RegistryAction.DeleteValue, Key(@"HKLM\Software"), "Size", Value, null)));
        Assert.NotNull(RegistryChangeRunner.Problem(new(RegistryAction.EditValue, Key(@"HKCU\Software\Classes\.txt"), "", Value, Value)));
        Assert.NotNull(RegistryChangeRunner.Problem(new(RegistryAction.CopyValue, software, "Size", Value, null, Key(@"HKLM\Software"), "Size")));
        Assert.NotNull(RegistryChangeRunner.Problem(new(RegistryAction.CreateKey, Key(@"HKCU\Software"), "Classes")));
        // What each action carries: the value to write, the value captured, the subtree digest.
        Assert.NotNull(RegistryChangeRunner.Problem(new(RegistryAction.EditValue, software, "Size", Value, null)));
        Assert.NotNull(RegistryChangeRunner.Problem(new(RegistryAction.DeleteValue, software, "Size", null, null)));
        Assert.NotNull(RegistryChangeRunner.Problem(new(RegistryAction.DeleteKey, software, "Old")));
        Assert.NotNull(RegistryChangeRunner.Problem(new(RegistryAction.CopyValue, software, "Size", Value, null)));
        // Names: one key name without a path, and a rename that changes more than letter case.
        Assert.NotNull(RegistryChangeRunner.Problem(new(RegistryAction.CreateKey, software, @"a\b")));
        Assert.NotNull(RegistryChangeRunner.Problem(new(RegistryAction.RenameKey, software, "Old", null, null, null, "OLD", "AB12")));
        Assert.NotNull(RegistryChangeRunner.Problem(new(RegistryAction.RenameValue, software, "Size", Value, null, software, "size")));
        // A subtree copied into itself, in the same view.
        Assert.NotNull(RegistryChangeRunner.Problem(new(RegistryAction.CopyKey, software, "Old", null, null, Key(@"HKCU\Software\LanteZo\Old\Below"), "Old", "AB12")));
        Assert.Null(RegistryChangeRunner.Problem(new(RegistryAction.CopyKey, Key(@"HKCU\Software\LanteZo", "32"), "Old", null, null, Key(@"HKCU\Software\LanteZo\Old\Below", "64"), "Old", "AB12")));
    }
}
