using Avalonia.Controls;
using Avalonia.Input;

namespace LanteZo.App.Controls;

/// <summary>Puts the keyboard into a control so that a list can be used with the arrow keys at once.</summary>
internal static class ListKeys
{
    /// <summary>
    /// A list with rows takes focus on its selected row, or on its first row when none is
    /// selected; any other control, or a list whose row is not realized, takes it itself.
    /// </summary>
    internal static bool Focus(Control control, NavigationMethod method = NavigationMethod.Unspecified)
    {
        if (control is ListBox { ItemCount: > 0 } list)
        {
            int index = list.SelectedIndex >= 0 ? list.SelectedIndex : 0;
            list.ScrollIntoView(index);
            if (list.ContainerFromIndex(index) is { } row && row.Focus(method)) return true;
        }
        return control.Focus(method);
    }
}
