namespace LanteZo.Core.State;

/// <summary>
/// One place for what a guard that does not answer means, wherever a caller meets it. Every host is an
/// ordinary command the account runs: one that cannot answer is not LanteZo released without the guard
/// but an install that never provisioned it, so there is nothing for it to verify itself against, and
/// no information that could turn a refusal into confirmation.
/// </summary>
/// <remarks>
/// The wording here is what every host shows, so the first explanation a person ever sees is this
/// one, whichever host they opened, and lands on the install page that answers it. The endpoint
/// markers below are minted where the guard is provisioned:
/// <c>LanteZo_Package/scripts/lantezo-machine-guard-endpoint.cs</c> and
/// <c>LanteZo_Package/scripts/lantezo-mac-guard-endpoint.cs</c>.
/// </remarks>
public static class LaunchGuardSetup
{
    /// <summary>How a marker reads, for a caller that matches a refusal rather than shows one.</summary>
    internal const string MissingEndpoint = "The pre-provisioned machine guard endpoint";

    public const string DownloadPage = "https://www.appsite.example/download/";

    /// <summary>The text a person is shown, which explains the missing endpoint where only the
    /// provisioned release can.</summary>
    public static string Explain(string refusal)
    {
        // The comparison is ordinal, and only refusals that begin with the marker get guidance.
        // Every other refusal comes back unchanged. The refusal must not be null.
        if (!refusal.StartsWith(MissingEndpoint, StringComparison.Ordinal)) return refusal;
        // Install guidance is added only on Linux and macOS. On any other system the refusal is
        // returned as it was given.
        if (OperatingSystem.IsLinux()) return refusal +
            " The launch guard is not set up on this computer. Install LanteZo's .deb package, which sets it up, or run sudo ./install-launch-guard.sh once from the LanteZo tar.gz you unpacked; for the AppImage, see https://www.appsite.example/download/.";
        if (OperatingSystem.IsMacOS()) return refusal +
            " The launch guard is not set up on this computer. Run LanteZo's install-launch-guard.sh with sudo once: it is in LanteZo.app/Contents/Resources, and beside lantezo-tui; see https://www.appsite.example/download/.";
        return refusal;
    }
}
