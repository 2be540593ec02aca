/*
 * Carries a search dialog's outcome, plus an optional result set, item and cancellation source.
 */
using System.Threading;
using LanteZo.Core.Resources;
using LanteZo.Core.Search;

namespace LanteZo.App.Views;

public sealed record SearchDialogResult(SearchDialogOutcome Outcome,ResultSet? Set,ItemRef? Item,CancellationTokenSource? Running);
