/*
 * Adds the fast NTFS whole-volume scan option and the folder-exclusion editor to the setup options
 * panel, and keeps the fast option's state current. The fast NTFS controls exist only when history
 * services are present, and both of their methods return early otherwise. The button checks
 * availability again at click time, and refresh disables it while any folder exclusion has been
 * typed, because that scan reads the whole volume.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.App.Controls;
using LanteZo.Core.Analysis;
using static LanteZo.App.Views.DiskSpaceWindow;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class SessionView
    {
        private void AddFastNtfsSetup()
        {
            if (Model.HistoryServices == null)
                return;
            AutomationProperties.SetAutomationId(_fastNtfsScan, "OpenFastNtfsScopeReview");
            AutomationProperties.SetAutomationId(_fastNtfsHelp, "FastNtfsAvailability");
            ToolTip.SetTip(_fastNtfsScan, new RichTip("Fast NTFS scan", null,
                "Read one whole local NTFS volume with an installed read-only helper. " +
                "Review the exact volume before requesting authorization."));
            _fastNtfsScan.Click += async (_, _) =>
            {
                // The reason is read again at click time rather than trusting the button's last
                // refresh.
                string? reason = Model.FastNtfsUnavailableReason;
                if (reason != null)
                {
                    Model.SetStatus(reason);
                    return;
                }
                // The scan starts only when the scope review is confirmed.
                OnStartFastNtfs(_fastNtfsScan, new RoutedEventArgs());
            };
            _setupOptionsPanel.Children.Add(_fastNtfsScan);
            _setupOptionsPanel.Children.Add(_fastNtfsHelp);
            // The helper is checked once the view is first attached; availability follows.
            AttachedToVisualTree += OnAttachedForHelperCheck;
        }

        private void RefreshFastNtfsSetup()
        {
            if (Model.HistoryServices == null)
                return;
            string? reason = Model.FastNtfsUnavailableReason;
            // An editor counts only if its text holds a character other than CR or LF: "\r\n"
            // alone does not count, while "a" does.
            bool locationNamesExclusion = _folderExclusionEditors.Values.Any(editor =>
                editor.Item3.Text?.Any(ch => ch is not ('\r' or '\n')) == true);
            _fastNtfsScan.IsVisible = reason == null;
            // The button stays visible but disabled when exclusions are entered or the model is
            // preparing.
            _fastNtfsScan.IsEnabled = reason == null && !locationNamesExclusion && !Model.IsPreparing;
            _fastNtfsHelp.Text = reason ?? (locationNamesExclusion
                ? "Fast NTFS reads the whole volume. Use standard analysis to apply folder exclusions."
                : "For one whole local NTFS volume. Authorization and a scope review are required.");
        }

        private void AddFolderExclusionSetup()
        {
            // Inserted at index 0 so the instructions come before the editor rows.
            _folderExclusionRows.Children.Insert(0, new TextBlock
            {
                Text = "Enter one folder path per line, relative to its location. Use exact spelling and / between folders. Excluded folders and their contents are outside the scan totals.",
                TextWrapping = TextWrapping.Wrap
            });
            _folderExclusionSetup.Content = _folderExclusionRows;
            _setupOptionsPanel.Children.Add(_folderExclusionSetup);
        }
    }
}
