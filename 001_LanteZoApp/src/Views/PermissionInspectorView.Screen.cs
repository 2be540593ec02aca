using System.Globalization;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.Core.Permissions;

namespace LanteZo.App.Views;

// The inspector screen: what was read of one object (owner, group, mode), why it cannot be
// changed when it cannot, and the mode editor whose change is reviewed before it is applied.
internal sealed partial class PermissionInspectorView
{
    private readonly IUnixModeChangeReview _review;
    private readonly UnixPermissionModeEditor? _mode;

    internal PermissionInspectorView(IUnixModeChangeReview review)
    {
        _review = review;
        Spacing = 8;
        MinWidth = 420;
        var snapshot = review.Snapshot;
        Children.Add(Line("Location", Formatters.SafeName(snapshot.Subject.DisplayPath)));
        Children.Add(Line("Owner", Observed(snapshot.Owner, owner => owner.DisplayId)));
        Children.Add(Line("Group", Observed(snapshot.Group, group => group.DisplayId)));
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
    }

    /// <summary>True when the editor holds a valid change of at least one bit.</summary>
    internal bool HasChanges => RequestedMode is { } bits && bits != _review.CurrentMode;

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
