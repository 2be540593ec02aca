using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class IndexedSessionView : StackPanel, IAnalysisSessionView, LanteZo.App.Services.IAnalysisSavedReferenceTarget
    {
        private enum RebuildChange
        {
            Query,
            Measure,
            Grouping,
            Location,
            Order,
            Folder,
            Several,
        }
    }

    internal sealed class PickedStorageItems : IDisposable
    {
        private IReadOnlyList<IDisposable> _items;
        private bool _disposed;

        public PickedStorageItems(IReadOnlyList<IDisposable> items)
        {
            _items = items;
        }

        public void Dispose()
        {
            // The flag is set before any item is released, so a second call returns at once even
            // when the first one threw, and no item is released twice.
            if (_disposed)
                return;
            _disposed = true;
            var failures = new List<Exception>();
            // Every item gets its Dispose call even after an earlier one throws. Each failure is
            // collected and rethrown together once the loop ends.
            foreach (var item in _items)
            {
                try
                {
                    item.Dispose();
                }
                catch (Exception ex)
                {
                    failures.Add(ex);
                }
            }
            if (failures.Count != 0)
                throw new AggregateException("The inventory picker could not release every selected item.", failures);
        }
    }

    private interface IAnalysisSessionView : IDisposable
    {
        bool HasTemporaryWork { get; }
        bool IsComparison { get; }
        (string Role, string Noun) TabScope { get; }
        bool HoldsResults { get; }
        IEnumerable<Control> EscapeTargets { get; }
        bool IsQuery(TextBox box);
        ScrollViewer CreateViewport();
        void HandleKeys(KeyEventArgs args);
        // Every navigable session view decides for itself whether a view of this disposition exists,
        // so the window never reaches into what a view shows. Views without a listing show neither.
        bool ShowsLocations(System.Collections.Generic.IReadOnlyList<string> roots) => false;
        // A view whose own setup types the selected kind, measure, and source. It owns the proposal
        // entirely: a typed source never moves what the selector offers or backs it out, and neither
        // writes the other's field — each view of a type is another kind of view of that type.
        bool HasTypedSetup => false;
        /// <summary>
        /// By default a view has no history, so the key is reported as unhandled.
        /// </summary>
        bool TryNavigateHistory(bool forward) => false;
    }
    private sealed record RecordedSourceChoice(string Name, LanteZo.Core.Analysis.AnalysisKind Kind);
    private sealed record DuplicateReadDisplay(
        LanteZo.App.Services.AnalysisPrimaryReadItem Item,
        string Label,
        string Details)
    {
        public override string ToString() => Label;
    }
    private sealed record RootMappingChoice(LanteZo.Core.Analysis.RootBinding? Root)
    {
        /// <summary>
        /// A null root stands for the explicit choice to leave the root unmapped. Locators are
        /// shortened less than ids and labels.
        /// </summary>
        public override string ToString() => Root is null
            ? "Leave unmapped"
            : "[" + LanteZo.Core.Analysis.AnalysisNames.Display(Root.Id, 256, false)
              + "] " + LanteZo.Core.Analysis.AnalysisNames.Display(Root.Label, 256, false)
              + " · " + LanteZo.Core.Analysis.AnalysisNames.Display(Root.CanonicalLocator, 1024, false);
    }

    // Referenceable analyses each own one tab. Collapsing several analyses into one reusing display is forbidden.
    private sealed class AnalysisTabItem : TabItem
    {
        // The role is the tab's own parameter, never recovered by matching localized text.
        internal required string Role { get; init; }

        // A TabItem is a list item, so a tab reports the tab pattern even when its kind is mistagged as
        // a plain list item. Assistive technology then switches, refusing nothing, because a backend
        // accepts a semantic the widget never advertises. Real AutomationPeer subclasses do not compose,
        // so the choice is made before the peer is built.
        protected override Type StyleKeyOverride => typeof(TabItem);

        protected override AutomationPeer OnCreateAutomationPeer()
            => OperatingSystem.IsMacOS()
                ? new MacTabPeer(this)
                : new TabPeer(this);
    }

    // The host does not always route a tab's invocation into the class that announced the pattern.
    private partial class TabPeer : ListItemAutomationPeer, IInvokeProvider
    {
        private AnalysisTabItem _owner;

        public void Invoke()
        {
            // Disabled or hidden tabs refuse invocation silently, as a pointer click would.
            if (!_owner.IsEffectivelyEnabled || !_owner.IsEffectivelyVisible)
                return;
            // A tab detached from its TabControl, or not among its items, is not selected.
            if (_owner.Parent is not TabControl tabs || !tabs.Items.Contains(_owner))
                return;
            // Selection comes before focus, so focus lands on the tab that is already current.
            Select();
            _owner.Focus();
        }
    }

    private sealed class MacTabPeer : TabPeer, IToggleProvider
    {
        /// <summary>
        /// This class keeps its own reference to the owner rather than reading the base class's
        /// field.
        /// </summary>
        private readonly AnalysisTabItem _owner;

        /// <summary>
        /// The toggle state mirrors selection. Toggle goes through Invoke, which only selects, so
        /// toggling the current tab never turns it off.
        /// </summary>
        public ToggleState ToggleState => _owner.IsSelected ? ToggleState.On : ToggleState.Off;
        public void Toggle() => Invoke();

        public MacTabPeer(AnalysisTabItem owner) : base(owner)
        {
            _owner = owner;
            // Selection changes are reported as toggle changes, with both the old and new values
            // mapped to On or Off.
            owner.PropertyChanged += (_, change) =>
            {
                if (change.Property == TabItem.IsSelectedProperty)
                    RaisePropertyChangedEvent(
                        TogglePatternIdentifiers.ToggleStateProperty,
                        change.GetOldValue<bool>() ? ToggleState.On : ToggleState.Off,
                        change.GetNewValue<bool>() ? ToggleState.On : ToggleState.Off);
            };
        }
    }

    // The marked set an action is confirmed against, captured once. An empty mark set resolves to
    // the focused entry so keyboard, menu, and button actions all mean the same thing, and the
    // confirmation names what will happen rather than asking blankly.
    private sealed record CleanupSelection(
        System.Collections.Immutable.ImmutableHashSet<ulong> Paths,
        string Label)
    {
        // Falls back to the focused entry only while the basket is not what the action means.
        public static CleanupSelection Capture(
            LanteZo.Core.Analysis.AnalysisSelectionState selection, ulong? focus, bool basket)
        {
            // When the action means the basket, the basket is used as it stands, even if it is
            // empty. Marks and focus are not consulted.
            if (basket)
                return new CleanupSelection(selection.Basket, "Review basket");
            if (selection.Marks.Count > 0)
                return new CleanupSelection(selection.Marks, "Marked entries");
            // With no marks and no focus, this yields an empty set that still carries the "Focused
            // entry" label.
            return new CleanupSelection(
                focus is { } one ? System.Collections.Immutable.ImmutableHashSet.Create(one)
                    : System.Collections.Immutable.ImmutableHashSet<ulong>.Empty,
                "Focused entry");
        }
    }

}
