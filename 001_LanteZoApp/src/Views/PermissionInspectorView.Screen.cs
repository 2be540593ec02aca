using System.Globalization;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Metadata;
using LanteZo.Core.Permissions;

namespace LanteZo.App.Views;

// The inspector screen: what was read of one object (owner, group, mode), why it cannot be
// changed when it cannot, and the mode and ACL editors (POSIX, Darwin, Windows access and audit)
// whose change is reviewed before it is applied.
internal sealed partial class PermissionInspectorView
{
    private readonly IUnixModeChangeReview _review;
    private readonly UnixPermissionModeEditor? _mode;
    private readonly List<PosixAccessEditor> _acls = new();
    private readonly DarwinAccessEditor? _darwin;
    private readonly WindowsAccessEditor? _windows;
    private readonly WindowsAuditEditor? _audit;

    /// <summary>A Windows item: its owner and group, the editor of its access rules and, where they were read, of its audit rules.</summary>
    internal PermissionInspectorView(PermissionSnapshot snapshot)
    {
        // No mode review for a Windows item: what reads it is reached only through the mode and POSIX editors.
        _review = null!;
        Spacing = 8;
        MinWidth = 420;
        Children.Add(Line("Location", Formatters.SafeName(snapshot.Subject.DisplayPath)));
        Children.Add(Account("Owner", snapshot.Subject.Authority, snapshot.Owner));
        Children.Add(Account("Group", snapshot.Subject.Authority, snapshot.Group));
        string authority = snapshot.Subject.Authority.Id;
        if (snapshot.Access.Value?.Acl is WindowsDacl dacl)
            Children.Add(_windows = new WindowsAccessEditor(dacl, authority, Copy, snapshot.Binding?.Identity.Kind is PermissionObjectKind.Directory));
        else Children.Add(Line("Access", Observed(snapshot.Access, _ => "not a Windows access list")));
        if (snapshot.Audit.Value?.Acl is WindowsSacl sacl) Children.Add(_audit = new WindowsAuditEditor(sacl, authority));
    }

    internal PermissionInspectorView(IUnixModeChangeReview review)
    {
        _review = review;
        Spacing = 8;
        MinWidth = 420;
        var snapshot = review.Snapshot;
        Children.Add(Line("Location", Formatters.SafeName(snapshot.Subject.DisplayPath)));
        Children.Add(Account("Owner", snapshot.Subject.Authority, snapshot.Owner));
        Children.Add(Account("Group", snapshot.Subject.Authority, snapshot.Group));
        Children.Add(Line("Mode", review.CurrentMode is { } mode ? Octal(mode) : Observed(snapshot.Mode, value => Octal(value))));
        if (review.Refusal is { } refusal)
        {
            var reason = new TextBlock { Text = refusal, TextWrapping = TextWrapping.Wrap };
            AutomationProperties.SetLiveSetting(reason, AutomationLiveSetting.Polite);
            Children.Add(reason);
            return;
        }
        ushort? current = review.CurrentMode;
        // With an access ACL the group bits of the mode are the ACL's group-class limit.
        bool groupClassLimit = snapshot.Access.Status == PermissionReadStatus.Present;
        _mode = new UnixPermissionModeEditor(bit => current is { } bits ? (bits & (int)bit) != 0 : null, groupClassLimit);
        Children.Add(_mode);
        Children.Add(new TextBlock { Text = "Applied through " + review.NativeCall + ". " + review.BindingNotice, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 });
        if (snapshot.Model is PermissionModel.DarwinAcl) Children.Add(_darwin = new DarwinAccessEditor(snapshot, Copy));
        // POSIX ACLs: the access rules, a folder's rules for new children, and what they grant.
        if (snapshot.Model is not PermissionModel.PosixAcl) return;
        _acls.Add(new PosixAccessEditor(snapshot, Copy));
        if (snapshot.Binding?.Identity.Kind is PermissionObjectKind.Directory) _acls.Add(new PosixAccessEditor(snapshot, Copy, true));
        foreach (var editor in _acls) Children.Add(editor);
        if (PosixAclEvaluation.FromSnapshot(snapshot) is { } evaluation)
            Children.Add(new Expander { Header = "Estimate access", Content = new PosixAccessEstimateView(snapshot, evaluation) });
    }

    /// <summary>
    /// The ACL an editor proposes when its entries differ from those read, the access ACL first;
    /// null when no ACL was changed.
    /// </summary>
    internal ChangePosixAcl? RequestedAcl => _acls.Select(editor => editor.Change)
        .FirstOrDefault(change => !change.Entries.SequenceEqual(new PosixAccessDraft(_review.Snapshot, change.IsDefault).Rows));

    /// <summary>The Darwin ACL change the editor proposes, or why it cannot be applied; both null when none.</summary>
    internal (DarwinAclDelta? Delta, string? Error) RequestedDarwinAcl => _darwin?.ReadChange() ?? (null, null);

    /// <summary>The Windows access change, else the audit change, the editors propose, or why it cannot be applied.</summary>
    internal (PermissionDelta? Delta, string? Error) RequestedWindowsChange =>
        _windows?.ReadChange() is { } access && (access.Delta is not null || access.Error is not null) ? access
        : _audit?.ReadChange() is { } audit ? audit : (null, null);

    /// <summary>True while an account ID is typed but not yet added as an entry.</summary>
    internal bool PendingAclEntry => _acls.Any(editor => editor.PendingEntry);

    private Task Copy(string text) => TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(text) ?? Task.CompletedTask;

    /// <summary>True when an editor holds a valid change: a mode bit or an ACL entry.</summary>
    internal bool HasChanges => RequestedMode is { } bits && bits != _review.CurrentMode || RequestedAcl is not null || RequestedDarwinAcl.Delta is not null
        || RequestedWindowsChange.Delta is not null;

    /// <summary>
    /// The whole mode the edit asks for: touched bits from the editor, the others as read. Null
    /// when nothing valid was changed, or when untouched bits were never read.
    /// </summary>
    internal ushort? RequestedMode
    {
        get
        {
            if (_mode is null || !_mode.TryGetChange(out var change) || change.TouchedBits == 0) return null;
            if (_review.CurrentMode is not { } current) return change.TouchedBits == 0xFFF ? change.Bits : null;
            return (ushort)((current & ~change.TouchedBits & 0xFFF) | (change.Bits & change.TouchedBits));
        }
    }

    private static string Octal(ushort mode) => Convert.ToString(mode, 8).PadLeft(4, '0');

    private static string Observed<T>(PermissionObservation<T> observation, Func<T, string> describe) where T : struct =>
        observation.Value is { } value ? describe(value)
        : observation.Reason ?? observation.Status.ToString().ToLower(CultureInfo.CurrentCulture);

    /// <summary>An owner or group line: its ID at once, its account name once this machine has looked it up.</summary>
    private static Control Account(string label, PermissionAuthority authority, PermissionObservation<Principal> observation)
    {
        var line = Line(label, Observed(observation, principal => principal.DisplayId));
        if (observation.Value is { } principal) _ = NameAsync((SelectableTextBlock)((Grid)line).Children[1], authority, principal);
        return line;
    }

    private static async Task NameAsync(SelectableTextBlock text, PermissionAuthority authority, Principal principal)
    {
        var name = await Names.ResolveAsync(authority, principal, CancellationToken.None);
        text.Text = OwnershipFields.Format(principal, name);
    }

    private static readonly PermissionPrincipalNames Names = PermissionPrincipalNames.ForLocal(
        OperatingSystem.IsWindows() ? new LanteZo.Platform.Windows.WindowsOwnership() : new UnixOwnership());

    private static Control Line(string label, string value)
    {
        var text = new SelectableTextBlock { Text = value, TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetName(text, label);
        var grid = new Grid { ColumnDefinitions = new("110,*") };
        grid.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }
}
