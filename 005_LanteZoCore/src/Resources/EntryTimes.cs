namespace LanteZo.Core.Resources;

/// <summary>
/// How close two entry timestamps may be while still being called equal.
/// <para>
/// A timestamp recorded only to the minute or to the day may truthfully lie
/// anywhere within that span, so the tolerance depends on the precision each side
/// carries rather than being a single fixed limit. A record without a timestamp
/// contributes no reading at all.
/// </para>
/// </summary>
public static class EntryTimes
{
    /// <summary>
    /// If both flags are set, day precision wins.
    /// </summary>
    public static TimeSpan PrecisionOf(EntryFlags flags) =>
        (flags & EntryFlags.TimeToDay) != 0 ? TimeSpan.FromDays(1) :
        (flags & EntryFlags.TimeToMinute) != 0 ? TimeSpan.FromMinutes(1) : TimeSpan.Zero;

    /// <summary>
    /// Any span under a minute maps to None. For example, 30 seconds gives None, and 90 seconds
    /// gives TimeToMinute.
    /// </summary>
    public static EntryFlags FlagFor(TimeSpan precision) =>
        precision >= TimeSpan.FromDays(1) ? EntryFlags.TimeToDay :
        precision >= TimeSpan.FromMinutes(1) ? EntryFlags.TimeToMinute : EntryFlags.None;

    /// <summary>
    /// How two timestamps from different sources order, with an unknown one where
    /// either side has no usable moment. The windows are each source's own error
    /// bar, so two stamps closer together than their coarser precision cannot be
    /// told apart and are reported as equal.
    /// </summary>
    public static int? Compare(in EntryData a, in EntryData b, TimeSpan tolerance)
    {
        // A Modified of zero or less means the entry has no timestamp, so there is no ordering.
        if (a.Modified <= 0 || b.Modified <= 0)
            return null;

        // Where each reading might truthfully lie, and how far apart the two such
        // ranges must be before one is genuinely earlier: that is the lower end of
        // one against the upper end of the other, not the centre-to-centre gap.
        var upperA = a.Modified + PrecisionOf(a.Flags).Ticks;
        var upperB = b.Modified + PrecisionOf(b.Flags).Ticks;
        // Only the upper end widens, because a reading marks the start of its span. Example: a at
        // 10:00:30 exact and b at 10:00 to the minute. upperB is 10:01, so a is not later, and the
        // result is 0.
        if (a.Modified > upperB + tolerance.Ticks)
            return 1;
        if (b.Modified > upperA + tolerance.Ticks)
            return -1;
        return 0;
    }
}
