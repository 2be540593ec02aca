/*
 * Appends a notice to a jump, so several notes can be gathered into one line as the jump is built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using System.Collections.Immutable;
using System.IO;
using static LanteZo.App.Controls.DiskSpace.AnalysisChartControl;
using Button = Avalonia.Controls.Button;
using CheckBox = Avalonia.Controls.CheckBox;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class IndexedSessionView
    {
        /// <summary>
        /// A jump with no notice takes the text as is; one that has a notice gets the text after a
        /// space, so "A" then "B" gives "A B". The jump is replaced through the ref, not changed in
        /// place.
        /// </summary>
        internal static void Notice(string text, ref Jump jump) =>
            jump = jump.Notice is null ? jump with { Notice = text } : jump with { Notice = jump.Notice + " " + text };
    }
}
