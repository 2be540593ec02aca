namespace LanteZo.Core.Jobs;

/// <summary>Times as seconds since 1970-01-01 UTC, the form journals and Unix calls keep them in.</summary>
internal static class UnixEpoch
{
    /// <summary>The UTC time <paramref name="seconds"/> after the epoch.</summary>
    internal static DateTime ToUniversalTime(long seconds) => DateTime.UnixEpoch.AddSeconds(seconds);

    /// <summary>Whole seconds from the epoch to <paramref name="utc"/>, rounded down.</summary>
    internal static long ToUnixSeconds(DateTime utc) =>
        (long)Math.Floor((utc.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds);
}
