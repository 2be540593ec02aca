using System.Text.Json;

namespace LanteZo.Terminal;

/// <summary>
/// What was typed into each prompt, oldest first, kept across sessions in terminal-history.json
/// beside the terminal's settings. Saving runs off the owner thread, one write at a time; a failed
/// save is reported through <c>notSaved</c> and the entries stay in memory.
/// </summary>
internal sealed class TerminalPromptHistory
{
    /// <summary>How many entries one prompt keeps.</summary>
    internal const int Limit = 100;

    /// <summary>The largest history file that is read.</summary>
    private const int MaxBytes = 1024 * 1024;

    private readonly object _gate = new();
    private readonly string? _path;
    private readonly Action<string>? _notSaved;
    private readonly Dictionary<string, List<string>> _prompts = new(StringComparer.Ordinal);
    private Task _saving = Task.CompletedTask;

    /// <param name="path">The history file; null keeps the history for this session only.</param>
    /// <param name="notSaved">Told the reason when a save fails.</param>
    internal TerminalPromptHistory(string? path, Action<string>? notSaved = null)
    {
        _path = path;
        _notSaved = notSaved;
        if (path is null) return;
        try
        {
            var file = new FileInfo(path);
            // A missing, linked or oversized file starts an empty history.
            if (!file.Exists || file.LinkTarget is not null || file.Length > MaxBytes) return;
            var state = JsonSerializer.Deserialize<TerminalPromptHistoryState>(File.ReadAllBytes(path));
            if (state?.Prompts is null) return;
            foreach (var (prompt, entries) in state.Prompts)
                _prompts[prompt] = entries.Where(entry => entry is { Length: > 0 }).TakeLast(Limit).ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            _notSaved?.Invoke("it could not be read (" + error.Message + ")");
        }
    }

    /// <summary>One prompt's entries, oldest first.</summary>
    internal IReadOnlyList<string> Entries(string prompt)
    {
        lock (_gate)
            return _prompts.TryGetValue(prompt, out var entries) ? entries.ToArray() : [];
    }

    /// <summary>Keeps <paramref name="text"/> as the prompt's newest entry, once, and saves.</summary>
    internal void Remember(string prompt, string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > 4096 || text.Any(char.IsControl)) return;
        TerminalPromptHistoryState snapshot;
        lock (_gate)
        {
            if (!_prompts.TryGetValue(prompt, out var entries)) _prompts[prompt] = entries = [];
            if (entries.Count > 0 && entries[^1] == text) return;
            entries.Remove(text);
            entries.Add(text);
            if (entries.Count > Limit) entries.RemoveRange(0, entries.Count - Limit);
            snapshot = new TerminalPromptHistoryState
            {
                Prompts = _prompts.ToDictionary(pair => pair.Key, pair => pair.Value.ToList(), StringComparer.Ordinal),
            };
            if (_path is not { } path) return;
            // Saves run one after another, so the newest snapshot is the last one written.
            _saving = _saving.ContinueWith(_ => Save(path, snapshot), CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    /// <summary>Waits up to <paramref name="timeout"/> for the saves already started.</summary>
    internal bool Flush(TimeSpan timeout)
    {
        Task saving;
        lock (_gate) saving = _saving;
        try { return saving.Wait(timeout); }
        catch (AggregateException) { return true; }
    }

    private void Save(string path, TerminalPromptHistoryState state)
    {
        var temporary = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(state, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temporary); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            _notSaved?.Invoke(error.Message);
        }
    }
}
