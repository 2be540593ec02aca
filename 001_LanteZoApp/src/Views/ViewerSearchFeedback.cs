using Avalonia.Controls;

namespace LanteZo.App.Views;

internal static class ViewerSearchFeedback
{
    /// <summary>
    /// Null, true and false each switch on exactly one of the three style classes and clear the
    /// other two.
    /// </summary>
    public static void Set(TextBox box, bool? found)
    {
        box.Classes.Set("searchPending", found == null);
        box.Classes.Set("searchFound", found == true);
        box.Classes.Set("searchMissing", found == false);
        // Assistive tools read the result as help text, which is emptied while the search is
        // pending.
        Avalonia.Automation.AutomationProperties.SetHelpText(
            box,
            found == null ? "" : found == true ? "Matches found." : "No matches found.");
    }
}
