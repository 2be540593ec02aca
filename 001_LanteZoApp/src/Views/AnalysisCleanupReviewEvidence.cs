/*
 * Bundles one analysis object's metadata with an immutable array of storage facts and a boolean
 * flag into an immutable record with value equality, and exposes a constant of 64 as MaximumFacts.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

internal sealed record AnalysisCleanupReviewEvidence(
    AnalysisObjectMetadata Object,
    System.Collections.Immutable.ImmutableArray<StorageFact> Facts,
    bool HasMoreFacts)
{
    internal const int MaximumFacts = 64;
}
