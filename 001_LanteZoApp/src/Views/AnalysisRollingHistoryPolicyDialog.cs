/*
 * Asks the user to confirm a change to the rolling-history policy and returns true only when they
 * pick the action button. Both policies are checked, and a change where `current == proposed` is
 * refused before any UI is built. The dialog body shows the folder, both policies and a warning
 * that depends on whether the proposed policy is enabled. The title and button labels depend on
 * the enabled state of both the current and the proposed policy.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

internal static class AnalysisRollingHistoryPolicyDialog
{
    internal static async Task<bool> ConfirmAsync(
        IDialogService dialogs,
        AnalysisRollingHistoryPolicy current,
        AnalysisRollingHistoryPolicy proposed,
        string directory)
    {
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(proposed);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // Validation runs before the equality test, so an invalid proposal throws even when it
        // matches the current policy.
        current.Validate();
        proposed.Validate();
        if (current == proposed)
        {
            // Returning false here means no dialog is shown, which callers cannot tell apart from
            // the user declining.
            return false;
        }

        var body = new StackPanel { Spacing = 8 };
        Add("Rolling history saves complete metadata inventories from successful live analyses. Captured paths, names, queries and observed metadata can be sensitive. File contents are excluded. Imported, stopped and failed sessions are not captured automatically; incomplete coverage remains visibly incomplete.");
        Add("Folder: " + AnalysisNames.Display(directory, 4096, name: false));
        Add(Describe("Current", current));
        Add(Describe("Proposed", proposed));
        if (proposed.Enabled)
        {
            Add("After this change, automatic pruning removes older rolling copies when any enabled retention limit is reached. Complete inventories too large for the byte limit are skipped; they are never replaced with truncated snapshots. Active protected work can defer capture and pruning.");
        }
        else
        {
            // Only the first sentence depends on the current state; the rest always says existing
            // history is kept.
            Add((current.Enabled ? "History will be turned off." : "History stays off.") +
                " Automatic capture and pruning stop; existing history is kept. Removing history requires a separate review.");
        }

        Add("Only rolling history in this private store is affected. Named saved analyses, source files and copies pinned as named analyses are unchanged. Removing history is logical deletion, not secure erasure.");

        string decline = current.Enabled ? "Keep current policy" : "Leave off";
        // Nested conditionals cover all four enabled/disabled pairs, e.g. current off and proposed
        // on gives "Enable history and pruning".
        string action = proposed.Enabled
            ? current.Enabled ? "Apply retention and pruning" : "Enable history and pruning"
            : current.Enabled ? "Turn off history" : "Update limits and leave off";
        object? result = await dialogs.ShowCustomAsync(
            proposed.Enabled ? current.Enabled ? "Change rolling history" : "Enable rolling history" : current.Enabled ? "Turn off rolling history" : "Update disabled history limits",
            body,
            new[] { new DialogButton(decline, false, true, true, false), new DialogButton(action, true, false, false, proposed.Enabled) });
        // A dismissal, a null result or the decline button's false value all count as not
        // confirmed.
        return result is true;

        // The local function captures `body`, so it can be called above its declaration once
        // `body` is assigned.
        void Add(string text) => body.Children.Add(new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
    }

    /// <summary>
    /// For example, an enabled policy with 500 entries, 30 days and 1048576 bytes reads "Current:
    /// enabled · up to 500 successful analyses · 30 days · &lt;formatted size&gt; (1,048,576
    /// bytes), …".
    /// </summary>
    private static string Describe(string label, AnalysisRollingHistoryPolicy policy) =>
        $"{label}: {(policy.Enabled ? "enabled" : "off")} · up to {policy.MaximumEntries:N0} successful analyses · {policy.MaximumAgeDays:N0} days · {DiskSpaceViewModel.Bytes((UInt128)policy.MaximumBytes)} ({policy.MaximumBytes:N0} bytes), whichever limit is reached first.";
}
