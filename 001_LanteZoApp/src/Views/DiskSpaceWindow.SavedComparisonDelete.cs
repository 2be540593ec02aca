/*
 * Deletes a named saved comparison after a confirmation. The work is bracketed by the session's
 * persistence-busy flag and a claim on the comparison work: both are taken before the dialog and
 * released in finally. This means the confirmation, the delete and the list refresh all happen
 * while persistence controls show busy.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core;
using LanteZo.Core.Analysis;
using PDFtoImage;
using SkiaSharp;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
    {
        private async Task DeleteSavedComparisonAsync(string name)
        {
            // A disposed view, or one already running a persistence action, returns silently; the
            // flag keeps two such actions from overlapping.
            if (_disposed || _persistenceBusy) return;
            // The comparison currently planned cannot be deleted while the planner still has a
            // selection.
            if (Model.PlannedSavedComparison == name &&
                Model.HistoryServices?.Planner.Selected is not null)
            {
                Model.SetStatus("Make another local comparison current before deleting the selected local comparison.");
                return;
            }
            // Busy is set and the controls refreshed before the claim, so the controls are already
            // disabled while the confirmation is open.
            _persistenceBusy = true; RefreshComparisonPersistence();
            _actualWork.ClaimComparisonAction();
            try
            {
                // The dialog runs inside try, so a declined confirmation still passes through
                // finally and clears busy.
                if (!await _window.ConfirmAsync("Delete saved comparison",
                        "Delete “" + AnalysisNames.Display(name, 240, false) +
                        "”? The two inventories remain private and in their regular history.",
                        "Delete comparison", dangerous: true)) return;
                // If deletion throws one of the listed types, the status explains it; other
                // exception types propagate after finally has run.
                Model.DeletePrivateComparison(name);
                // The list is refreshed with no selection, because the deleted entry may have been
                // the selected one.
                RefreshSavedComparisons(selectedName: null);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                InvalidOperationException or ArgumentException or NotSupportedException or
                AggregateException or OverflowException)
            {
                if (!_disposed) Model.SetStatus("Could not delete this saved comparison: " +
                    AnalysisNames.Display(error.Message, 500, false));
            }
            finally
            {
                // The busy flag is always cleared, but the controls are refreshed only if the view
                // still exists. ResumeComparisonClaim pairs with the claim taken before try.
                _persistenceBusy = false; if (!_disposed) RefreshComparisonPersistence();
                _actualWork.ResumeComparisonClaim();
            }
        }
    }
}
