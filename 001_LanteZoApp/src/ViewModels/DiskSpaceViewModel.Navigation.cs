/*
 * Breadcrumb record pairing a navigation key with its display label.
 */
using LanteZo.App.Services;
using LanteZo.Core.Analysis;

namespace LanteZo.App.ViewModels;

public sealed record AnalysisBreadcrumb(string Key, string Label);
