/*
 * Lists saved comparison names and saves the current comparison under the entered name. Browsing
 * sets the window-wide busy flag and holds a browsing scope while it prepares an indexed
 * acquisition and reads names into the list. Failures go to the status line, and the busy flag and
 * button are restored in finally.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SavedComparisonBrowser
    {
        public async void BrowseSavedComparisonsAsync()
        {
            // Skips when the window is closed or another operation holds the busy flag.
            if (window.closed || window.busy)
            {
                return;
            }

            // The browsing scope is held for the whole read, and an expected failure is recorded
            // on it as an unconfirmed close.
            using (window.browsing.Enter())
            {
                window.busy = true;
                browse.IsEnabled = false;
                try
                {
                    // The query is disposed as soon as the names are read, before finally runs.
                    await using var query = await AnalysisIndexedAcquisition.PrepareAsync(
                        window.services,
                        window.cancel.Token,
                        false,
                        null,
                        true).ConfigureAwait(true);
                    var names = await query.ReadComparisonNamesAsync(window.cancel.Token).ConfigureAwait(true);
                    // The window can close during the awaits, so controls are updated only while
                    // it stays open.
                    if (!window.closed)
                    {
                        choices.ItemsSource = names;
                        choices.IsVisible = true;
                        status.Text = $"{names.Length:N0} saved comparisons.";
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception error) when (IndexedExpectedError(error))
                {
                    window.browsing.RecordUnconfirmedClose(error);
                    if (!window.closed)
                    {
                        status.Text = "Comparison names unavailable: " + AnalysisNames.Display(error.Message, 400, false);
                    }
                }
                finally
                {
                    window.busy = false;
                    if (!window.closed)
                    {
                        browse.IsEnabled = true;
                    }
                }
            }
        }

        public async Task<bool> SaveComparisonAsync(CancellationToken token)
        {
            // Returns true only once the add completes; a failure propagates to the caller.
            await window.comparisonSessions.AddSavedIndexedComparisonSessionAsync(window.services, name.Text, token);
            return true;
        }
    }
}
