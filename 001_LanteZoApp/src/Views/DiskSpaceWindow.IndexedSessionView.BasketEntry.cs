using Avalonia.Controls;
using LanteZo.App.Services;
using System;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class IndexedSessionView : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
    {
        private sealed partial record BasketEntry;
    }
}
