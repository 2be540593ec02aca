/*
 * Holds an exact UTC instant as whole Unix seconds plus nanoseconds, built from a decimal or a
 * DateTimeOffset. It converts back to DateTimeOffset only when the nanoseconds fall on whole 100
 * ns ticks. Every range or precision failure is thrown as ArchiveWriteException with
 * UnsupportedFeature.
 */
using System;
using System.Text;

namespace LanteZo.Core.Archives;

public readonly record struct ArchiveTimestamp {
    public ArchiveTimestamp(long seconds, int nanoseconds) {
        // Nanoseconds must lie in [0, 1e9), so an instant before the epoch keeps negative seconds
        // and a positive fraction.
        if (seconds < -62_135_596_800L
            || seconds > 253_402_300_799L
            || nanoseconds < 0 || nanoseconds >= 1_000_000_000) {
            throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature, "The archive timestamp is outside the supported UTC nanosecond range.");
        }
        Seconds = seconds;
        Nanoseconds = nanoseconds;
    }

    public static ArchiveTimestamp FromUnixSeconds(decimal value) {
        if (value < -62_135_596_800m
            || value >= 253_402_300_800m
            || value * 1_000_000_000 != Math.Truncate(value * 1_000_000_000)) {
            throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature, "The archive timestamp cannot be represented exactly in nanoseconds.");
        }
        // Floor rather than truncation keeps the fraction positive: -1.25 gives seconds -2 and
        // 750_000_000 nanoseconds.
        var seconds = (long)Math.Floor(value);
        return new(seconds, (int)((value - seconds) * 1_000_000_000));
    }

    public static implicit operator ArchiveTimestamp(DateTimeOffset value) {
        var ticks = Math.DivRem(value.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks, TimeSpan.TicksPerSecond, out var remainder);
        // DivRem truncates toward zero, so half a second before the epoch (-5_000_000 ticks) gives
        // 0 rem -5_000_000, corrected here to -1 and 5_000_000, or 500_000_000 ns.
        if (remainder < 0) {
            ticks--;
            remainder += TimeSpan.TicksPerSecond;
        }
        // One tick is 100 ns, so the remainder is always a whole multiple of 100 nanoseconds.
        return new(ticks, checked((int)(remainder * 100)));
    }

    public long Seconds { get; }
    public int Nanoseconds { get; }
    public decimal UnixSeconds => Seconds + (decimal)Nanoseconds / 1_000_000_000;
    /// <summary>
    /// Only multiples of 100 ns convert back to DateTimeOffset without loss.
    /// </summary>
    public bool FitsTicks => Nanoseconds % 100 == 0;

    public DateTimeOffset ToDateTimeOffset() {
        if (!FitsTicks) {
            throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature, "The exact archive timestamp is finer than DateTimeOffset ticks.");
        }
        return DateTimeOffset.FromUnixTimeSeconds(Seconds).AddTicks(Nanoseconds / 100);
    }

    public override string ToString() {
        var builder = new StringBuilder();
        builder.Append(nameof(ArchiveTimestamp));
        builder.Append(" { ");
        if (PrintMembers(builder)) {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Writes every member, including the derived UnixSeconds and FitsTicks, and returns true so
    /// ToString adds a space before the closing brace.
    /// </summary>
    private bool PrintMembers(StringBuilder builder) {
        builder.Append("Seconds = ");
        builder.Append(Seconds.ToString());
        builder.Append(", Nanoseconds = ");
        builder.Append(Nanoseconds.ToString());
        builder.Append(", UnixSeconds = ");
        builder.Append(UnixSeconds.ToString());
        builder.Append(", FitsTicks = ");
        builder.Append(FitsTicks.ToString());
        return true;
    }
}
