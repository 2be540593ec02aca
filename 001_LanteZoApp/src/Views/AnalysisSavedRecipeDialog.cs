/*
 * Two dialogs for saved filter recipes over captured observations. `ChooseAsync` lists the
 * existing recipes and returns either a selected recipe to preview, a request to create one, or
 * null. `CreateAsync` collects a name, a query, a case flag and captured locations, then builds an
 * `AnalysisSavedRecipe` from them. Each dialog closes through a `DialogCloser`, which its own
 * buttons use and which a cancellation registration also triggers on the UI thread.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Threading;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

internal static class AnalysisSavedRecipeDialog
{
    /// <summary>
    /// A null `Recipe` means the user asked to create a new filter, while a null `Choice` from
    /// `ChooseAsync` means the dialog closed without a choice.
    /// </summary>
    internal sealed record Choice(AnalysisSavedRecipe? Recipe)
    {
        internal bool Create => Recipe is null;
    }

    internal static async Task<Choice?> ChooseAsync(
        IDialogService dialogs,
        ImmutableArray<AnalysisSavedRecipe> recipes,
        CancellationToken cancellation)
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(Text(recipes.IsEmpty
            ? "No filters saved for these captured observations."
            : "Choose a saved filter to preview its recorded matches."));
        var closer = new DialogCloser();
        // With no recipes, only the message and the dialog's own buttons appear.
        if (!recipes.IsEmpty)
        {
            var choices = new ListBox
            {
                ItemsSource = recipes,
                MaxHeight = 220,
                ItemTemplate = new FuncDataTemplate<AnalysisSavedRecipe>((recipe, _) => Text(recipe is null
                    ? ""
                    : $"{AnalysisNames.Display(recipe.Name, 120, false)} · {AnalysisNames.Display(recipe.Query, 400, false)}"))
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(choices, ScrollBarVisibility.Disabled);
            AutomationProperties.SetName(choices, "Saved filters for these observations");
            var preview = new Button { Content = "Preview saved filter", IsEnabled = false };
            // Preview stays disabled until a recipe is selected, and it is disabled again when the
            // selection is cleared.
            choices.SelectionChanged += (_, _) => preview.IsEnabled = choices.SelectedItem is AnalysisSavedRecipe;
            preview.Click += (_, _) => { if (choices.SelectedItem is AnalysisSavedRecipe recipe) closer.Close(new Choice(recipe)); };
            body.Children.Add(choices);
            body.Children.Add(preview);
        }

        // Posting to the UI thread lets a token cancelled on another thread close the dialog; the
        // `using` removes the registration when the method returns.
        using var abort = cancellation.Register(() => Dispatcher.UIThread.Post(() => closer.Close(null)));
        // If the token is already cancelled, this throws before the dialog is shown.
        cancellation.ThrowIfCancellationRequested();
        // The Close button's false result and a cancellation close both cast to null under `as
        // Choice`.
        return await dialogs.ShowCustomAsync(
            "Saved recipes",
            body,
            new[] { new DialogButton("Close", false, true, true, false), new DialogButton("Create saved filter…", new Choice(null), false, false, false) },
            closer: closer) as Choice;
    }

    internal static async Task<AnalysisSavedRecipe?> CreateAsync(
        IDialogService dialogs,
        SessionIdentity identity,
        ImmutableArray<RootBinding> roots,
        AnalysisMetric metric,
        string queryText,
        CancellationToken cancellation)
    {
        var name = new TextBox { MaxLength = 120, Watermark = "Recipe name" };
        var query = new TextBox { MaxLength = 8192, Text = queryText, Watermark = "Example: ext=zip size>=500MiB" };
        var caseSensitive = new CheckBox { Content = "Case sensitive" };
        var locations = new ListBox
        {
            ItemsSource = roots.Where(root => root.Disposition == AnalysisRootDisposition.Returned).ToArray(),
            SelectionMode = SelectionMode.Multiple,
            MaxHeight = 160,
            ItemTemplate = new FuncDataTemplate<RootBinding>((root, _) => Text(root is null ? "" : AnalysisRecipeDialog.LocationLabel(root)))
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(locations, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(name, "Saved recipe name");
        AutomationProperties.SetName(query, "Saved recipe filter");
        AutomationProperties.SetName(locations, "Locations for saved recipe");
        var error = Text("");
        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Polite);
        var save = new Button { Content = "Save and preview filter", IsEnabled = false };
        // Save is enabled only when the name and query are not blank and at least one location is
        // selected; a null `SelectedItems` compares false. Any edit also clears the last error.
        void Sync()
        {
            save.IsEnabled = !string.IsNullOrWhiteSpace(name.Text)
                && !string.IsNullOrWhiteSpace(query.Text)
                && locations.SelectedItems?.Count > 0;
            error.Text = "";
        }
        name.TextChanged += (_, _) => Sync();
        query.TextChanged += (_, _) => Sync();
        locations.SelectionChanged += (_, _) => Sync();
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(Text("Save a declarative filter for these captured observations. Reopen the same saved analysis to use it later."));
        body.Children.Add(name);
        body.Children.Add(query);
        body.Children.Add(caseSensitive);
        body.Children.Add(Text("Choose captured locations"));
        body.Children.Add(locations);
        body.Children.Add(error);
        body.Children.Add(save);
        var closer = new DialogCloser();
        save.Click += (_, _) =>
        {
            // This check repeats the `Sync` rule in case Click arrives while the button is
            // disabled.
            if (!save.IsEnabled) return;
            var selected = locations.SelectedItems!.Cast<RootBinding>().Select(root => root.Id).ToImmutableArray();
            try
            {
                // Each save makes a new Guid and trims the name and query. A successful create
                // closes the dialog with the recipe.
                closer.Close(AnalysisSavedRecipe.Create(Guid.NewGuid(), name.Text!.Trim(), identity, roots, selected, query.Text!.Trim(), caseSensitive.IsChecked == true, metric));
            }
            catch (Exception caught) when (caught is FormatException or OverflowException or System.IO.InvalidDataException)
            {
                error.Text = AnalysisNames.Display(caught.Message, 360, false);
            }
        };
        using var abort = cancellation.Register(() => Dispatcher.UIThread.Post(() => closer.Close(null)));
        cancellation.ThrowIfCancellationRequested();
        // Closing, dismissing or cancelling gives a non-recipe result, which `as` turns into null.
        return await dialogs.ShowCustomAsync(
            "Save a custom recipe",
            body,
            new[] { new DialogButton("Close", false, true, true, false) },
            name,
            null,
            closer,
            true,
            null,
            new DialogBehavior { SizeKey = "analysis.saved-recipe" }) as AnalysisSavedRecipe;
    }

    /// <summary>
    /// Shared by both dialogs so that every message and list row wraps instead of scrolling
    /// horizontally.
    /// </summary>
    private static TextBlock Text(string value) => new() { Text = value, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
}
