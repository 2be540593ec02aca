using Microsoft.Web.WebView2.Core;

namespace LanteZo.Platform.Windows.Html;

/// <summary>What each HTML browser process has yet to tell us about exiting, kept per
/// browser data folder and counted over the HTML views that share it.</summary>
internal static class PageBrowserExits
{
    /// <summary>
    /// A record older than this is no longer waited on; Exit reports it as complete and drops it.
    /// </summary>
    static readonly TimeSpan Stale = TimeSpan.FromSeconds(60);
    static readonly Lock s_lock = new();
    static readonly Dictionary<string, int> s_attached = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, (Task Task, long Since)> s_exits = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Full path without trailing separator, compared case-insensitively, so differently written
    /// paths to the same folder share one count and one record.
    /// </summary>
    static string Key(string folder) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

    /// <summary>Counts an HTML view of this browser process.</summary>
    public static void Attached(string folder)
    {
        using var gate = s_lock.EnterScope();
        s_attached[Key(folder)] = s_attached.GetValueOrDefault(Key(folder)) + 1;
    }

    /// <summary>An HTML view is leaving the browser process. When it is the last one, the process'
    /// exit is recorded here so that a later user of the same folder can wait for it.</summary>
    public static void Detaching(string folder, CoreWebView2Environment environment)
    {
        var key = Key(folder);
        using (var gate = s_lock.EnterScope())
        {
            // A folder that was never counted gives -1 here and is treated as its last view
            // leaving.
            var remaining = s_attached.GetValueOrDefault(key) - 1;
            if (remaining > 0)
            {
                s_attached[key] = remaining;
                return;
            }
            // Removed before subscribing, so Exit stops seeing the folder as attached from here
            // on.
            s_attached.Remove(key);
        }
        // The process' exit, as its environment reports it; when the environment cannot be
        // subscribed to, nothing is recorded and no one waits.
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Unsubscribes itself after the first exit, so the environment holds no handler once the
        // task is complete.
        void Exited(object? sender, CoreWebView2BrowserProcessExitedEventArgs e)
        {
            exited.TrySetResult();
            try { environment.BrowserProcessExited -= Exited; }
            catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
        }
        try { environment.BrowserProcessExited += Exited; }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { return; }
        // Replaces any earlier record for the folder; the tick count lets Exit judge its age.
        using (var gate = s_lock.EnterScope()) s_exits[key] = (exited.Task, Environment.TickCount64);
    }

    /// <summary>The exit still owed for <paramref name="folder"/>, or an already-complete task when
    /// none is owed, the process is attached again, or the record is too old to trust.</summary>
    public static Task Exit(string folder)
    {
        var key = Key(folder);
        using var gate = s_lock.EnterScope();
        // A view attached again means the process is in use, so there is nothing to wait for.
        if (s_attached.ContainsKey(key) || !s_exits.TryGetValue(key, out var held)) return Task.CompletedTask;
        if (held.Task.IsCompleted || Environment.TickCount64 - held.Since > Stale.TotalMilliseconds)
        {
            s_exits.Remove(key);
            return Task.CompletedTask;
        }
        return held.Task;
    }

    /// <summary>Forgets the record once its owner has waited for it; a later record is theirs to keep.</summary>
    public static void Forget(string folder, Task exit)
    {
        var key = Key(folder);
        using var gate = s_lock.EnterScope();
        // Only the task the caller waited on is removed, so a record from a later Detaching
        // survives.
        if (s_exits.TryGetValue(key, out var held) && held.Task == exit) s_exits.Remove(key);
    }
}
