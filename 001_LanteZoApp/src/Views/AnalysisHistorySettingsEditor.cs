/*
 * Builds the settings form for the rolling history policy and turns its inputs back into a policy.
 * The constructor validates the current policy, seeds a checkbox and three bounded NumericUpDown
 * controls from it, and lays them out with explanatory notes. When a browse callback is given, the
 * form is wrapped together with a button that runs it. TryGet rechecks the three numbers, names
 * the first control that fails, and only then builds and validates a new policy.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using LanteZo.App.Controls;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

/// <summary>Structured editor for rolling disk-space analysis history.</summary>
internal sealed partial class AnalysisHistorySettingsEditor
{
    /// <summary>
    /// Bounds are set by Number in the constructor: entries 1 to 4,096, days 1 to 3,650, and bytes
    /// 1 to 8,589,934,592 in steps of 1,048,576.
    /// </summary>
    private readonly NumericUpDown _count;
    private readonly NumericUpDown _age;
    private readonly NumericUpDown _bytes;

    internal Control View { get; }

    internal AnalysisHistorySettingsEditor(
        AnalysisRollingHistoryPolicy current,
        string directory,
        Func<Task>? browseHistory = null)
    {
        _enabled = new CheckBox { Content = "Keep rolling disk-space analysis history" };
        _count = Number(1, 4096, 1);
        _age = Number(
            1,
            3650,
            1);
        _bytes = Number(
            1,
            8589934592L,
            1024L * 1024L);
        // Checked before any value is copied into the controls.
        current.Validate();
        _enabled.IsChecked = current.Enabled;
        _count.Value = current.MaximumEntries;
        _age.Value = current.MaximumAgeDays;
        _bytes.Value = current.MaximumBytes;
        View = new DialogForm(
            ("", _enabled),
            ("Maximum successful analyses", _count),
            ("Maximum age in days", _age),
            ("Maximum total bytes", _bytes),
            (
                "",
                Note("The first limit reached applies. Defaults: 10 analyses, 30 days, 1 GiB (1,073,741,824 bytes). Limits stay finite even while history is off.")
            ),
            (
                "Private history folder",
                new SelectableTextBlock
                {
                    Text = AnalysisNames.Display(directory, 4096, false),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                }
            ),
            (
                "",
                Note(
                    "History is off by default. When enabled, successful live metadata scans are captured once after source cleanup. Imported, stopped and failed sessions are excluded. Partial coverage stays labelled. File contents are excluded; names, paths and metadata can be sensitive.")),
            (
                "",
                Note(
                    "OK reviews changes to history separately before applying them. Automatic pruning affects only rolling copies in this folder. Turning history off keeps existing files. Named analyses, pinned named copies and source files are outside pruning. Deletion is logical, not secure erasure.")));
        // The pattern match gives the form as a DialogForm to place inside the new panel. Without
        // a callback, View stays the bare form.
        if (browseHistory is not null
            && View is DialogForm browseForm)
        {
            var browse = new Button
            {
                Content = "Browse and manage history"
            };
            browse.Click += async (_, _) => await browseHistory();
            var group = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    browseForm,
                    browse,
                    Note(
                        "History uses the last applied policy until you confirm Settings.")
                }
            };
            View = group;
        }
    }

    /// <summary>
    /// Checks count, age, then bytes, and returns false with a message and the first control that
    /// fails; for example, an empty box or 2.5 fails. On success, invalid still points at _count
    /// because out parameters must be assigned.
    /// </summary>
    internal bool TryGet(
        out AnalysisRollingHistoryPolicy policy,
        out string error,
        out Control invalid)
    {
        policy = AnalysisRollingHistoryPolicy.Default;
        error = null;
        invalid = _count;
        foreach (var control in new[] { _count, _age, _bytes })
        {
            var value = control.Value;
            if (value is not { } number
                || number != decimal.Truncate(number)
                || number < control.Minimum || number > control.Maximum)
            {
                error = "History limits must be whole numbers within the displayed bounds.";
                invalid = control;
                return false;
            }
        }
        // The casts cannot lose data because each value was just bounded; for example, at most
        // 4,096 entries fits in an int.
        var parsed = new AnalysisRollingHistoryPolicy(
            _enabled.IsChecked == true,
            (int)_count.Value!.Value,
            (int)_age.Value!.Value,
            (long)_bytes.Value!.Value);
        parsed.Validate();
        policy = parsed;
        return true;
    }

    private static NumericUpDown Number(long minimum, long maximum, long increment) => new()
    {
        Minimum = minimum,
        Maximum = maximum,
        Increment = increment,
        FormatString = "N0",
        Width = 210,
        HorizontalAlignment = HorizontalAlignment.Left
    };

    private static TextBlock Note(string text) => new()
    {
        Text = text,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap
    };
}
