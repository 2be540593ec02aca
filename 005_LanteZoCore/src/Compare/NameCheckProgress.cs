/*
 * Builds a culture-invariant progress line for target name checks, with thousands separators in
 * both counts.
 */
using System.Globalization;

namespace LanteZo.Core.Compare;

public readonly record struct NameCheckProgress(long Done, long Total)
{
    public string Text =>
        string.Create(CultureInfo.InvariantCulture, $"Checking names in the target: {Done:N0} of {Total:N0}");
}
