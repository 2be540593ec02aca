using System.Text.Json;

namespace LanteZo.App.Controls;

// Shared half of the macOS scroll memory: capturing the outgoing page's
// position and reporting whether a restore was applied.
internal static class MacScrollPosition
{
    // Bounds the wait for the message side: a handler that never answers
    // resolves to null after three seconds instead of parking the await.
    public static async Task<string?> Wait(TaskCompletionSource<string?> done, CancellationToken ct)
    {
        try
        {
            // Cancellation is not caught, so it reaches the caller as an exception.
            return await done.Task.WaitAsync(TimeSpan.FromSeconds(3), ct);
        }
        catch (TimeoutException)
        {
            // Completing the source makes a handler reply after the timeout land on a finished
            // task; TrySet also tolerates a reply that won the race.
            done.TrySetResult(null);
            return null;
        }
    }

    // Accept only two finite non-negative coordinates; an incomplete value is
    // uncaptured, not a new page at the top.
    public static async Task<(double Horizontal, double Vertical)?> Capture(Task<string?> script,
        CancellationToken ct)
        => Parse(await script.WaitAsync(ct));

    /// <summary>
    /// True only when the script answered with a valid pair; the coordinates are discarded.
    /// </summary>
    public static async Task<bool> Restore(Task<string?> script, CancellationToken ct)
        => Parse(await script.WaitAsync(ct)) is not null;

    private static (double Horizontal, double Vertical)? Parse(string? json)
    {
        if (json is null) return null;
        try
        {
            var position = JsonSerializer.Deserialize<double[]>(json);
            return position is not { Length: 2 }
                || !double.IsFinite(position[0]) || position[0] < 0
                || !double.IsFinite(position[1]) || position[1] < 0
                ? null
                : (position[0], position[1]);
        }
        catch (JsonException)
        {
            // Malformed or non-numeric JSON counts as uncaptured.
            return null;
        }
    }
}
