/*
 * Lets the panels browse SFTP, FTP and FTPS servers through one remote provider.
 * RegisterNetworkCommands wires the connect and disconnect commands. Remote() builds that provider
 * on first use, along with its connections, host-key and certificate trust files, secret store and
 * window-side interaction. Every server profile lives in _remoteProfiles under an id hashed from
 * protocol, host, port and user, and the connections, provider and commands all read that one
 * dictionary. ConnectAsync turns a typed address into a location and navigates the active tab to
 * it, while Disconnect sends that server's tabs home and closes its connection.
 * DesktopRemoteInteraction carries the connection's questions from its own thread onto the window
 * thread and blocks until they are answered.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Controls;
using Avalonia.Threading;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Remote.Ftp;
using LanteZo.Remote.Sftp;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.Views;

// Remote folders (SFTP, FTP, FTPS) in the panels, through LanteZo.Remote as the terminal opens
// them: an address opens in the active panel; trust and passwords are asked in the window.
public sealed partial class MainWindow
{
    /// <summary>
    /// Stays null until Remote() succeeds; until then the disconnect commands and the window-close
    /// handler find no connections.
    /// </summary>
    private SftpProvider? _remote;
    /// <summary>
    /// Keyed by the hashed profile id, so lookups compare exactly; the connections, the provider's
    /// profile list and the disconnect commands all share this one dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemoteProfile> _remoteProfiles = new(StringComparer.Ordinal);

    private void RegisterNetworkCommands()
    {
        var vm = Model;
        // The second delegate is the refusal: a message disables the command, and null allows it.
        vm.Register("net.connect", () => ConnectAsync("Connect to server", "sftp://"), () => vm.ActiveTab is null ? NoFolder : null);
        vm.Register("net.sftpConnect", () => ConnectAsync("Connect to SFTP server", "sftp://" + Environment.UserName + "@"), () => vm.ActiveTab is null ? NoFolder : null);
        vm.Register("net.disconnect", () =>
        {
            // The refusal below lets this run only when ShownServer found a profile, and that
            // needs an active tab whose location carries a session id.
            Disconnect(vm.ActiveTab!.Location!.Session!);
            return Task.CompletedTask;
        }, () => ShownServer() is null ? "The active panel shows no server folder." : null);
        vm.Register("net.sftpDisconnect", async () =>
        {
            var connected = ConnectedServers("sftp");
            // With a single connected server it is disconnected without asking; otherwise a picker
            // is shown, and cancelling it leaves chosen null.
            var chosen = connected.Count == 1 ? connected[0]
                : await PickAsync("Disconnect SFTP server", connected.Select(p => (p.Display, p)).ToList());
            if (chosen is not null) Disconnect(chosen.Id);
        }, () => ConnectedServers("sftp").Count == 0 ? "No SFTP server is connected." : null);
        // The connections are disposed when the window closes, but only if Remote() ever built the
        // provider.
        Closed += (_, _) => _remote?.Connections.Dispose();
    }

    /// <summary>
    /// Matches only "sftp"-scheme locations with a session id; a session that has no registered
    /// profile yields null.
    /// </summary>
    private RemoteProfile? ShownServer() =>
        Model.ActiveTab?.Location is { Scheme: "sftp", Session: { } id } ? _remoteProfiles.GetValueOrDefault(id) : null;

    /// <summary>
    /// A profile counts as connected while the connections report a home folder for its id; before
    /// the provider exists, the list is always empty.
    /// </summary>
    private List<RemoteProfile> ConnectedServers(string protocol) =>
        _remote is null ? [] : _remoteProfiles.Values.Where(p => p.Protocol == protocol && _remote.Connections.Home(p.Id) is not null).ToList();

    /// <summary>The remote provider, registered on first use as the terminal's remote host makes it.</summary>
    private SftpProvider Remote()
    {
        if (_remote is not null) return _remote;
        var services = Model.Services;
        string trust = services.Paths.SettingsDirectory;
        // This InvalidOperationException, and IO or access errors from the trust files, are caught
        // in ConnectAsync, which leaves _remote null so the next connect tries again.
        var owner = services.MutationOwner ?? throw new InvalidOperationException("Remote folders need this profile's own state folder.");
        var connections = new SftpConnections(id => _remoteProfiles.GetValueOrDefault(id),
            new ProtocolConnector(new SshNetConnector(), new FluentFtpConnector()),
            new HostKeyTrust(Path.Join(trust, "known_hosts"), null, owner),
            new SessionSecretStore(), new DesktopRemoteInteraction(Model),
            new CertificateTrust(Path.Join(trust, "trusted_certificates"), owner));
        // The factory gives each new profile its id and returns whichever profile is already
        // stored under that id, so an existing profile and the Auth set on it are kept.
        _remote = new SftpProvider(connections, () => _remoteProfiles.Values, profile =>
        {
            // The same protocol, host, port and user make the same server, as in the terminal.
            profile.Id = "desktop-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                System.Text.Json.JsonSerializer.Serialize(new[] { profile.Protocol, profile.Host.ToLowerInvariant(), profile.Port.ToString(System.Globalization.CultureInfo.InvariantCulture), profile.User }))));
            return _remoteProfiles.GetOrAdd(profile.Id, profile);
        });
        // Registration runs once, because every later call returns the cached provider first.
        services.Providers.Register(_remote);
        SftpJobs.Register();
        return _remote;
    }

    /// <summary>Asks for a server address and opens it in the active panel.</summary>
    private async Task ConnectAsync(string title, string start)
    {
        var vm = Model;
        if (vm.ActiveTab is not { } tab) return;
        string? address = await vm.Dialogs.ShowInputAsync(title,
            "Address: sftp://user@host[:port]/path (sftp+agent:// signs in with the SSH agent), ftpes://, ftps:// or ftp://. LanteZo asks for the password itself.", start);
        if (address is null) return;
        string text = address.Trim();
        bool agent = text.StartsWith("sftp+agent://", StringComparison.OrdinalIgnoreCase);
        if (agent) text = "sftp://" + text["sftp+agent://".Length..];
        SftpProvider remote;
        try { remote = Remote(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            vm.Notify("Remote folders are not available: " + Formatters.SafeName(error.Message), true);
            return;
        }
        // A colon in the user info means a password was typed into the address, and that is
        // refused. Relative parsing is resolved against the tab's current location.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.UserInfo.Contains(':')
            || !remote.TryParse(text, tab.Location, out var location) || location is null)
        {
            vm.Notify("Use sftp://, sftp+agent://, ftpes://, ftps:// or ftp:// with a host and an optional path, and no password in the address.", true);
            return;
        }
        // Applies only to a profile that is already registered: if it signed in with "password"
        // and the address now uses sftp+agent, the open connection and the stored secret are
        // dropped first.
        if (location.Session is { } id && _remoteProfiles.TryGetValue(id, out var profile) && profile.Auth != (agent ? "agent" : "password"))
        {
            // Another way of signing in takes effect on a new connection, asking again.
            remote.Connections.Disconnect(id);
            remote.Connections.ForgetSecret(profile);
            profile.Auth = agent ? "agent" : "password";
        }
        // Navigating starts the listing, and the listing opens the connection.
        Go(tab, location);
        string connecting = "Connecting to " + Formatters.SafeName(remote.GetDisplayPath(location)) + "…";
        vm.Notify(connecting);
        // The connection has ended once the listing has loaded or failed.
        ClearStatusWhen(tab, connecting, () => tab.Listing.State != LanteZo.Core.Listing.ListingState.Loading);
    }

    /// <summary>Closes a server's connection; its tabs go back to the home folder.</summary>
    private void Disconnect(string id)
    {
        // Tabs go to the user's home folder before the connection is closed.
        var home = Location.FileSystem(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        foreach (var panel in Model.Workspace.Panels)
            foreach (var tab in panel.Tabs)
                if (tab.Location is { Scheme: "sftp" } location && location.Session == id) tab.Navigate(home);
        _remote?.Connections.Disconnect(id);
        // The name is looked up after disconnecting and falls back to "the server" when no profile
        // is stored.
        Model.Notify("Disconnected from " + Formatters.SafeName(_remoteProfiles.GetValueOrDefault(id)?.Display ?? "the server") + ".");
    }

    /// <summary>
    /// The questions of a connection, asked in the window: the connecting thread waits for the
    /// answer. A question asked on the window's own thread is refused rather than waited for.
    /// </summary>
    private sealed class DesktopRemoteInteraction(MainViewModel vm) : IRemoteInteraction
    {
        /// <summary>
        /// Invoking on the window thread from the window thread would wait on itself, so there it
        /// returns default at once; callers read that default as a refusal or a cancel.
        /// </summary>
        private T? Ask<T>(Func<Task<T?>> question) =>
            Dispatcher.UIThread.CheckAccess() ? default : Dispatcher.UIThread.InvokeAsync(question).GetAwaiter().GetResult();

        public HostKeyDecision DecideHostKey(RemoteProfile profile, HostKeyCheck check) => Trust(profile,
            check.Status is HostKeyStatus.Changed or HostKeyStatus.Unavailable
                ? $"The {check.KeyType} key of {profile.Display} CHANGED: {check.Fingerprint} (known: {check.KnownFingerprint ?? "another key"}{(check.Source is { } source ? ", " + source : "")}). Someone may be listening in."
                : $"{profile.Display} is not known yet. Its {check.KeyType} key: {check.Fingerprint}.");

        public HostKeyDecision DecideCertificate(RemoteProfile profile, CertificateCheck check) => Trust(profile,
            $"The certificate of {profile.Display} " + (check.Status == CertificateStatus.Changed ? "CHANGED" : "is not validated by the system")
            + $": {check.Certificate.Subject}, issued by {check.Certificate.Issuer}, SHA-256 {check.Certificate.Sha256}.");

        private HostKeyDecision Trust(RemoteProfile profile, string message)
        {
            const string once = "Trust until exit", remember = "Trust and remember", reject = "Cancel";
            // A cancelled dialog or a refused wait gives null, which falls into the Reject branch.
            return Ask(() => vm.Dialogs.ChooseAsync("Trust " + profile.Display + "?", message, [once, remember, reject])) switch
            {
                once => HostKeyDecision.AcceptOnce,
                remember => HostKeyDecision.Remember,
                _ => HostKeyDecision.Reject,
            };
        }

        /// <summary>
        /// Null when cancelled or asked on the window thread; the prefix marks a retry after a
        /// refused secret.
        /// </summary>
        public SecretAnswer? AskSecret(RemoteProfile profile, SecretRequest request) =>
            Ask(() => Secret(profile.Display, (request.Retry ? "That was refused. " : "") + (request.Passphrase ? "Passphrase of the key for " : "Password for ") + profile.Display + ":"))
                is { } secret ? new SecretAnswer(secret, false) : null;

        public IReadOnlyList<string>? AnswerPrompts(RemoteProfile profile, string instruction, IReadOnlyList<(string Display, bool Visible)> prompts) =>
            prompts.Count == 0 ? [] : Ask(async () =>
            {
                var answers = new List<string>();
                foreach (var (display, visible) in prompts)
                {
                    string label = (instruction.Length > 0 ? instruction + "\n" : "") + display;
                    var answer = visible ? await vm.Dialogs.ShowInputAsync(profile.Display, label) : await Secret(profile.Display, label);
                    if (answer is null) return null;
                    answers.Add(answer);
                }
                return (IReadOnlyList<string>?)answers;
            });

        /// <summary>
        /// Follows the same window-thread rule as Ask: it answers false there instead of waiting.
        /// </summary>
        public bool AllowUnencrypted(RemoteProfile profile) =>
            Dispatcher.UIThread.CheckAccess() ? false : Dispatcher.UIThread.InvokeAsync(() => vm.Dialogs.ConfirmAsync("Plain FTP",
                $"{profile.Display} is plain FTP: the password and the files travel unencrypted. Connect anyway?", "Connect", destructive: true)).GetAwaiter().GetResult();

        /// <summary>
        /// Post does not wait, so notices can be sent from any thread.
        /// </summary>
        public void Inform(RemoteProfile profile, string message) =>
            Dispatcher.UIThread.Post(() => vm.Notify(profile.Display + ": " + message));

        private Task<string?> Secret(string title, string message) => AskSecretAsync(vm.Dialogs, title, message, "Sign in");
    }

    /// <summary>Asks for a secret in a masked box; null when the dialog is cancelled.</summary>
    private static async Task<string?> AskSecretAsync(IDialogService dialogs, string title, string message, string confirm)
    {
        var box = new TextBox { PasswordChar = '•', MinWidth = 320 };
        Avalonia.Automation.AutomationProperties.SetName(box, message);
        // Returns the box text, or an empty string if the text is null, only when the confirm
        // button gives true; cancel or any other result gives null.
        return await dialogs.ShowCustomAsync(title, new StackPanel { Spacing = 8, Children = { new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, box } },
            new DialogButtonList(new DialogButton(confirm, true, IsDefault: true), new DialogButton("Cancel", false, IsCancel: true)), initialFocus: box) is true ? box.Text ?? "" : null;
    }
}
