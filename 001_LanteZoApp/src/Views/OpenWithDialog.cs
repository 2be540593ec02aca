/*
 * Shows an "Open with" dialog that lists the applications able to open a file, loads that list
 * while the dialog is already on screen, and returns the user's pick. ChooseAsync builds the
 * controls, buttons and a DialogCloser, starts the dialog through IDialogService, then starts
 * LoadChoicesAsync without awaiting it. That task fills the shared choices variable and calls
 * Populate, which rebuilds the rows and asks the closer to re-check its buttons. The closed flag,
 * set once the dialog ends, keeps a late load from touching the controls. The dialog's result
 * string then selects a listed application, a macOS file picker for an .app bundle, or null.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using LanteZo.App.ViewModels;
using LanteZo.App.Services;
using LanteZo.Core.Platform;
using LanteZo.Core.FileSystem;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Avalonia.Controls.Primitives;

namespace LanteZo.App.Views;

internal static class OpenWithDialog
{
    /// <summary>
    /// Returns null on cancel, when choices never finished loading, or when the picker does not
    /// yield exactly one local path; find is called once per dialog.
    /// </summary>
    internal static async Task<Choice?> ChooseAsync(
        IDialogService dialogs,
        TopLevel? owner,
        string name,
        Func<Task<FileApplicationChoices>> find)
    {
        var apps = new ListBox
        {
            MaxHeight = 320,
            MinHeight = 100,
            ItemTemplate = new FuncDataTemplate<AppRow>((row, _) => new TextBlock
            {
                Text = row?.Label,
                TextWrapping = TextWrapping.Wrap,
            }),
        };
        AutomationProperties.SetName(apps, "Applications");
        var status = new TextBlock
        {
            Text = "Looking for applications…",
            TextWrapping = TextWrapping.Wrap,
        };
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        var showOther = new CheckBox { Content = "Show other installed apps", IsVisible = false };
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock
        {
            Text = name,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold,
        });
        content.Children.Add(status);
        content.Children.Add(apps);
        content.Children.Add(showOther);

        var closer = new DialogCloser();
        FileApplicationChoices? choices = null;
        var closed = false;
        // Browsing needs both macOS and a storage provider that can open files; otherwise no
        // browse button is added.
        var canBrowse = OperatingSystem.IsMacOS() && owner?.StorageProvider.CanOpen == true;
        var buttons = new List<DialogButton>
        {
            new("Cancel", "cancel", IsCancel: true),
        };
        if (canBrowse)
        {
            // Browse stays unavailable until loading succeeds, because the returned Choice needs
            // choices.File.
            buttons.Add(new DialogButton("Choose another app…", "browse") { IsAvailable = () => choices is not null });
        }
        buttons.Add(new DialogButton("Open", "open", IsDefault: true));

        void Populate()
        {
            if (choices is null)
            {
                return;
            }

            // Keeps the selected Id so toggling the checkbox re-selects the same app if it is
            // still listed.
            var previous = (apps.SelectedItem as AppRow)?.Application.Id;
            var entries = showOther.IsChecked == true
                ? choices.Recommended.Concat(choices.Other)
                : choices.Recommended;
            var rows = entries
                .Select(app => new AppRow(app, Formatters.SafeName(app.Name)))
                .ToArray();
            // Case-insensitive in the current culture: rows "Editor" and "editor" both count as
            // duplicates and become "Editor (idA)" and "editor (idB)".
            var duplicateNames = rows
                .GroupBy(row => row.Label, StringComparer.CurrentCultureIgnoreCase)
                .Where(group => group.Skip(1).Any())
                .Select(group => group.Key)
                .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
            for (var index = 0; index < rows.Length; index++)
            {
                var row = rows[index];
                var label = duplicateNames.Contains(row.Label)
                    ? row.Label + " (" + Formatters.SafeName(row.Application.Id) + ")"
                    : row.Label;
                // Appended after any Id suffix, so a duplicate default reads "Name (id) (system
                // default)".
                if (row.Application.IsDefault)
                {
                    label += " (system default)";
                }
                rows[index] = row with { Label = label };
            }
            apps.ItemsSource = rows;
            // Falls back to the first row; on an empty list the selection is null, so Open stays
            // disabled.
            apps.SelectedItem = rows.FirstOrDefault(row => row.Application.Id == previous)
                ?? rows.FirstOrDefault();
            // The status line, first used for the loading text, is shown only when nothing is
            // recommended; it then suggests another app if other apps exist or browsing is
            // possible.
            status.IsVisible = choices.Recommended.Count == 0;
            status.Text = choices.Other.Count != 0 || canBrowse
                ? "No apps are registered for this file type. You can try another app."
                : "No apps are available for this file type.";
            // Choices and selection may both have changed, so button availability is re-evaluated.
            closer.Requery();
        }

        apps.SelectionChanged += (_, _) => closer.Requery();
        showOther.IsCheckedChanged += (_, _) => Populate();
        // Only double taps that land inside a list item open the app; taps on empty list space are
        // ignored.
        apps.DoubleTapped += (_, args) =>
        {
            if (choices is not null && apps.SelectedItem is AppRow &&
                args.Source is Control control && control.FindAncestorOfType<ListBoxItem>() is not null)
            {
                closer.Close("open");
            }
        };

        async Task LoadChoicesAsync()
        {
            try
            {
                var loaded = await find();
                // The dialog may have closed while find was running; the result is then discarded.
                if (closed)
                {
                    return;
                }
                choices = loaded;
                showOther.IsVisible = loaded.Other.Count != 0;
                // With no recommended apps but some others, the box starts checked so the list is
                // not empty.
                showOther.IsChecked = loaded.Recommended.Count == 0 && loaded.Other.Count != 0;
                Populate();
                // The dialog opened with nothing listed to focus: the chosen app takes the keyboard once it is listed.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => apps.ContainerFromIndex(apps.SelectedIndex)?.Focus(NavigationMethod.Tab),
                    Avalonia.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception error)
            {
                // On failure choices stays null, so Open and Browse remain disabled and the call
                // returns null.
                if (!closed)
                    status.Text = "Could not find applications. " + Formatters.SafeName(error.Message);
            }
        }
        var dialog = dialogs.ShowCustomAsync(
            "Open with…",
            content,
            buttons,
            apps,
            () => choices is not null && apps.SelectedItem is AppRow,
            closer);
        // Not awaited, so the dialog appears at once; the task catches its own exceptions.
        _ = LoadChoicesAsync();

        object? result;
        try
        {
            result = await dialog;
        }
        finally
        {
            // Set in finally so a pending load stops updating controls even if the dialog throws.
            closed = true;
        }
        // If the dialog closed before loading finished, any button result is ignored.
        if (choices is null)
        {
            return null;
        }
        if (result is "open" && apps.SelectedItem is AppRow row)
        {
            return new Choice(choices.File, row.Application.Id);
        }
        if (result is "browse" && owner is not null)
        {
            var provider = owner.StorageProvider;
            var selected = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose an application",
                AllowMultiple = false,
                FileTypeFilter =
                [new FilePickerFileType("Applications")
                {
                    AppleUniformTypeIdentifiers =
                    [
                        "com.apple.application-bundle",
                    ],
                    Patterns = ["*.app"],
                }]
            });
            // Null when the picker is cancelled or the file has no local path; the path then
            // serves as the application id.
            var path = selected.Count == 1 ? selected[0].TryGetLocalPath() : null;
            return path is null ? null : new Choice(choices.File, path);
        }
        return null;
    }

    /// <summary>
    /// ApplicationId is either a listed application's Id or the local path of a chosen bundle.
    /// </summary>
    internal sealed record Choice(FileIdentity File, string ApplicationId);

    /// <summary>
    /// Label is the display text; Populate replaces it with a with-expression after adding the
    /// suffixes.
    /// </summary>
    private sealed record AppRow(FileApplication Application, string Label);
}
