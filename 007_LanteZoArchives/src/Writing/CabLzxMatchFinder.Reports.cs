namespace LanteZo.Archives.Writing;

internal sealed partial class CabLzxMatchFinder
{
    /// <summary>
    /// Reduces one position's reports, which rise strictly in length, to those a parser can use:
    /// a report is dropped when a longer one lies at the same or a nearer offset, since every
    /// shorter prefix of that longer match is then as near. Of what remains the longest
    /// destination.Length are kept, shortest first. Returns how many were written.
    /// </summary>
    private static int NormalizeReports(ReadOnlySpan<CabLzxMatch> found, CabLzxMatch[] scratch, Span<CabLzxMatch> destination)
    {
        int kept = 0;
        int nearest = int.MaxValue;
        for (int i = found.Length - 1; i >= 0; i--)
        {
            if (found[i].Offset >= nearest) continue;
            scratch[kept++] = found[i];
            nearest = found[i].Offset;
        }
        int count = Math.Min(kept, destination.Length);
        for (int i = 0; i < count; i++) destination[count - 1 - i] = scratch[i];
        return count;
    }
}
