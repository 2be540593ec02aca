/*
 * Finds where two strings first differ, comparing whole text elements (a base character plus any
 * combining marks) rather than single chars, and checks for cancellation as it goes; a separate
 * record holds one comparison row with optional line numbers on each side.
 */
namespace LanteZo.App.Views;

internal static class CompareTextEvidence
{
    internal readonly record struct Difference(int Start, int LeftLength, int RightLength);
    // Returns a -1 Start when both sides are element-for-element equal.
    internal static Difference FirstDifference(string left, string right, CancellationToken ct)
    {
        int i = 0, nextCancellationCheck = 0;
        while (i < left.Length && i < right.Length)
        {
            // Cancellation is checked at most once per 4096 chars, which keeps the loop cheap on
            // long text.
            if (i >= nextCancellationCheck) { ct.ThrowIfCancellationRequested(); nextCancellationCheck = i + 4096; }
            int leftLength = System.Globalization.StringInfo.GetNextTextElementLength(left.AsSpan(i));
            int rightLength = System.Globalization.StringInfo.GetNextTextElementLength(right.AsSpan(i));
            // For "café" with a combining accent against "cafe", index 3 gives lengths 2 and 1, so
            // the result is (3, 2, 1).
            if (leftLength != rightLength || !left.AsSpan(i, leftLength).SequenceEqual(right.AsSpan(i, rightLength)))
                return new(i, leftLength, rightLength);
            i += leftLength;
        }
        ct.ThrowIfCancellationRequested();
        // If one string is a prefix of the other, the difference starts at its end and the shorter
        // side's length is 0.
        return i == left.Length && i == right.Length
            ? new(-1, 0, 0)
            : new(i, i < left.Length ? System.Globalization.StringInfo.GetNextTextElementLength(left.AsSpan(i)) : 0,
                i < right.Length ? System.Globalization.StringInfo.GetNextTextElementLength(right.AsSpan(i)) : 0);
    }
}

public sealed record CompareRow(LanteZo.Core.Compare.DiffKind Kind, int? LeftLine, string LeftText,
    int? RightLine, string RightText, bool EndingDiffers = false, string Note = null)
{
    /// <summary>
    /// A side with no line number prints as "gap", and line numbers are formatted with digit
    /// grouping.
    /// </summary>
    public override string ToString() => $"{Kind}: left {(LeftLine.HasValue ? $"line {LeftLine.Value:N0}" : "gap")}, right {(RightLine.HasValue ? $"line {RightLine.Value:N0}" : "gap")}";
}
