/*
 * Holds a byte-count formatter and two records for the cleanup review dialog, and each record's
 * ToString returns its Label so controls that show items through ToString display that text.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private static partial class AnalysisCleanupReviewDialog
    {
        /// <summary>
        /// Only a value of exactly 1 is singular; other values use grouped digits in the current
        /// culture, for example 1536 gives "1,536 bytes" and 0 gives "0 bytes".
        /// </summary>
        internal static string FormatBytes(System.Numerics.BigInteger value)
            => value == 1 ? "1 byte" : $"{value:N0} bytes";

        /// <summary>
        /// Path is nullable, so an entry can exist without path metadata.
        /// </summary>
        private sealed record Entry(ulong Id, AnalysisPathMetadata? Path, string Label)
        {
            public override string ToString() => Label;
        }

        private sealed record ActionChoice(
            AnalysisVerb Verb,
            string Label,
            string Confirmation,
            string SpaceEffect)
        {
            public override string ToString() => Label;
        }
    }
}
