/*
 * Loads a recorded comparison chart for a session view, run after the preceding load has finished
 * so loads happen in turn. Each load publishes its cancellation source in the session, and a
 * generation number tells whether a newer load has replaced it; a replaced load drops its result.
 * A chart that loads becomes the session's chart data and is rendered. Listed failures leave the
 * table in use and only change the chart caption.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
    {
        /// <summary>Loads the chosen side's recorded chart for <paramref name="view"/> once the preceding load has finished.</summary>
        private Task LoadComparisonChartAsync(ComparisonChartController view, Task? preceding, int generation, bool previous)
            => new ComparisonChartLoad(this, view, preceding ?? Task.CompletedTask, generation, previous).LoadAsync();

        internal sealed partial class ComparisonChartLoad(SessionView session, ComparisonChartController view, Task preceding, int generation, bool previous)
        {
            internal async Task LoadAsync()
            {
                // Keeps the session's work registration open for the whole load, including the
                // cleanup in finally.
                using var work = session._actualWork.Enter();
                using var cancel = new CancellationTokenSource();
                session._comparisonChartCancel = cancel;
                AnalysisComparisonChart? chart = null;
                try
                {
                    try
                    {
                        await preceding;
                        preceding = Task.CompletedTask;
                        // After each await, disposal, cancellation or a newer generation means the
                        // result is no longer wanted.
                        if (session._disposed || cancel.IsCancellationRequested || generation != session._comparisonChartGeneration) return;
                        chart = await session.Model.BuildComparisonChartAsync(previous, cancel.Token);
                        if (session._disposed || cancel.IsCancellationRequested || generation != session._comparisonChartGeneration) return;
                        // A chart that cannot explore the view's current scope is handled like any
                        // other data failure and shown in the caption.
                        if (!chart.CanExplore(view.Scope)) throw new InvalidDataException("Saved comparison chart scope is unavailable.");
                        // The focus follows the selected comparison row; with no such row selected
                        // there is no focus.
                        view.Focus = view.Rows.SelectedItem is AnalysisComparisonRow row ? chart.FocusKey(row) : null;
                        session._comparisonChartData = chart;
                        // Ownership now rests with the session, and clearing the local keeps
                        // finally from disposing the chart being shown.
                        chart = null;
                        view.Render();
                    }
                    catch (Exception failure) when (failure is OperationCanceledException or InvalidOperationException or InvalidDataException or OverflowException)
                    {
                        // Only the current generation writes the caption, so a replaced load
                        // leaves a newer message alone.
                        if (!session._disposed && generation == session._comparisonChartGeneration)
                            view.Caption.Text = "Chart unavailable. " + AnalysisNames.Display(failure.Message) + " The comparison table remains available.";
                    }
                }
                finally
                {
                    chart?.Dispose();
                    // Clears the shared source only while it is still this load's, because a newer
                    // load may already have set its own.
                    if (ReferenceEquals(session._comparisonChartCancel, cancel)) session._comparisonChartCancel = null;
                    // A late, replaced load must not clear the busy flag or refresh persistence on
                    // behalf of a newer load.
                    if (generation == session._comparisonChartGeneration)
                    {
                        session._comparisonChartBusy = false;
                        if (!session._disposed) session.RefreshComparisonPersistence();
                    }
                }
            }
        }
    }
}
