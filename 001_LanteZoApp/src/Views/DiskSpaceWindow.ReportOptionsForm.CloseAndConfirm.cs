/*
 * Closes the report options dialog and decides whether its current choices may be confirmed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LanteZo.App.Services;
using LanteZo.Core.Commands;
using LanteZo.Core.Analysis;
using System.Collections.Generic;
using System.Collections.Immutable;
using LanteZo.App.ViewModels;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Search;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
        private sealed partial class ReportOptionsForm
        {
            /// <summary>
            /// The close delegate is cached and posted to the UI thread, so it runs after the
            /// current event handler returns.
            /// </summary>
            internal void RequestClose ( ) { Dispatcher.UIThread.Post(this.closeAction ??= this.CloseDialog); }

            /// <summary>
            /// Closes with a false result.
            /// </summary>
            internal void CloseDialog ( ) { this.closer.Close(false); }

            /// <summary>
            /// Needs a format and a scope, a chart format only in folder view, and for the
            /// Selection scope more than 5000 marked entries only with JSON; 6000 marked with
            /// another format cannot confirm.
            /// </summary>
            internal bool CanConfirm ( ) { return ((this.format.SelectedIndex >= 0) && (this.scope.SelectedIndex >= 0) && (this.folderView || this.ReadOptions().ChartFormat is null)) && ((this.ReadOptions().Scope is not (AnalysisReportScope.Selection)) || this.ReadOptions().Format is (AnalysisReportFormat.Json) || !(this.marked > 5000)); }
        }
}
