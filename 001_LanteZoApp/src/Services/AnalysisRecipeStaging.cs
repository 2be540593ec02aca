/*
 * Builds the message shown after staging captured references into the review basket, using the
 * added count and the kept protected and unavailable counts.
 */
using System.Collections.Immutable;

namespace LanteZo.App.Services;

internal sealed record AnalysisRecipeStaging(ImmutableArray<ulong> Paths, int Protected, int Unavailable)
{
    internal string Describe(int added)
    {
        string text = added == 1 ? "Added 1 captured reference to the review basket." : $"Added {added:N0} captured references to the review basket.";
        // For example, 5 staged ids with 3 added reports 2 already in the basket.
        if (Paths.Length != added) text += $" Already in the basket {Paths.Length - added:N0}.";
        if (Protected != 0) text += $" Protected entries kept {Protected:N0}.";
        if (Unavailable != 0) text += $" Changed or unverified entries kept {Unavailable:N0}.";
        return text;
    }
}
