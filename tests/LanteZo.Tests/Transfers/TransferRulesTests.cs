/*
 * Checks two sets of rules: when the provider prompt gate presents, defers or refuses a prompt,
 * and how a copy destination is resolved from typed text. The gate is driven through two
 * delegates. One reports whether the prompt's sheet is still shown. The other presents the prompt
 * and returns its answer. Counters, flags and disposal marks show whether presentation happened
 * and which objects were released. Destination parsing keeps the source folder and options fixed
 * and varies only the text, the suggestion flag, the suggested location and the source.
 */
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Interactions;
using LanteZo.Transfers;
using Xunit;

namespace LanteZo.Tests.Transfers;

public class TransferRulesTests
{
    [Fact]
    public void APromptIsNotPresentedForAnInvalidRequestBackgroundWorkOrTheOwnerThread()
    {
        var presented = 0;
        // The defaults describe a user-initiated request made off the owner thread, so each
        // assertion changes one condition; presenting increments the counter, so a count of zero
        // proves the gate stopped before presentation.
        ProviderPromptDisposition Ask(ProviderPromptRequest request, bool user = true, bool owner = false) =>
            ProviderPromptGate.Ask(request, user, owner, () => true, () => ++presented, -1).Disposition;
        var host = new ProviderTrustRequest(ProviderTrustKind.Host, "example host key");

        Assert.Equal(ProviderPromptDisposition.Refused, Ask(host with { Target = "  " }));
        Assert.Equal(ProviderPromptDisposition.Refused, Ask(new ProviderSecretRequest((ProviderSecretKind)99, "account")));
        // A request that is not user-initiated is deferred rather than refused.
        Assert.Equal(ProviderPromptDisposition.Deferred, Ask(host, user: false));
        Assert.Equal(ProviderPromptDisposition.Refused, Ask(host, owner: true));
        Assert.Equal(0, presented);
        Assert.Equal(ProviderPromptDisposition.Presented, Ask(host));
        Assert.Equal(1, presented);
    }

    [Fact]
    public void AnAnswerWhoseSheetVanishedIsDisposedButNeverTheCallersRefusedValue()
    {
        var request = new ProviderSecretRequest(ProviderSecretKind.Password, "account on server");
        var refused = new Secret();
        var answer = new Secret();
        var shown = true;

        var kept = ProviderPromptGate.Ask(request, true, false, () => shown, () => answer, refused);
        Assert.Same(answer, kept.Value);
        Assert.False(answer.Disposed);

        // The presenter hides the sheet before returning, as if the sheet vanished while the
        // answer arrived; the gate then refuses, hands back the caller's refused value and
        // disposes the orphaned answer.
        var dropped = ProviderPromptGate.Ask(request, true, false, () => shown, () => { shown = false; return answer; }, refused);
        Assert.Equal(ProviderPromptDisposition.Refused, dropped.Disposition);
        Assert.Same(refused, dropped.Value);
        Assert.True(answer.Disposed);

        shown = true;
        // Here the presenter returns the caller's own refused object, and the gate must not
        // dispose it even though the sheet vanished.
        ProviderPromptGate.Ask(request, true, false, () => shown, () => { shown = false; return refused; }, refused);
        Assert.False(refused.Disposed);
    }

    [Fact]
    public void ACopyDestinationIsParsedAgainstTheSourceFolderUnlessThePanelSuggestsOne()
    {
        var source = Location.FileSystem("/home/a");
        var options = new LocalCopyOptions(ConflictPolicy.Uncertain, VerifyMode.None, null, 0, false);
        (string, bool) Parse(string text, bool suggested = false, Location? from = null, Location? suggestion = null) =>
            LocalCopyDestination.Parse(from ?? source, new LocalCopyInput(text, LocalCopyDestinationMode.Automatic, false, options,
                suggested, false, JobKind.Copy), suggestion);

        // The trailing slash is dropped and the relative text is resolved against /home/a; for
        // "../b//x" the parent step and the doubled slash collapse to /home/b/x, and the flag
        // comes back false.
        Assert.Equal(("/home/a/backup", true), Parse("backup/"));
        Assert.Equal(("/home/b/x", false), Parse("../b//x"));
        // With the suggestion flag set, the typed text is ignored and the suggested location is
        // used instead.
        Assert.Equal(("/srv/target", true), Parse("ignored", suggested: true, suggestion: Location.FileSystem("/srv/target")));
        Assert.Throws<IOException>(() => Parse("ignored", suggested: true, suggestion: RecoveryLikeLocation()));
        Assert.Throws<IOException>(() => Parse(""));
        // Relative text cannot be resolved against a source that is not a plain file-system
        // folder, but an absolute path still parses.
        Assert.Throws<IOException>(() => Parse("relative", from: RecoveryLikeLocation()));
        Assert.Equal(("/abs", false), Parse("/abs", from: RecoveryLikeLocation()));
    }

    /// <summary>
    /// Builds a "recovery" location with an empty path, nested inside a disk image file location.
    /// </summary>
    private static Location RecoveryLikeLocation() => new("recovery", "", Location.FileSystem("/images/disk.img"));

    private sealed class Secret : IDisposable
    {
        public bool Disposed { get; private set; }
        public void Dispose() => Disposed = true;
    }
}
