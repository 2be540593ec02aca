using Terminal.Gui.Input;

namespace LanteZo.Terminal;

/// <summary>Discards the bytes of a legacy X10 mouse report -- <c>ESC [ M</c> plus three
/// coordinate bytes -- when the driver delivers them as separate keys in quick
/// succession, so they are not typed into the program.</summary>
internal sealed class X10MouseReportFilter(Func<long>? clock = null)
{
    /// <summary>
    /// Report bytes arriving more than 100 ms after the last Begin count as typing.
    /// </summary>
    private const long WindowMilliseconds = 100;

    /// <summary>Upper bound on the bytes still expected, however many reports arrive.</summary>
    private const int MostPending = 6 * 128;

    private readonly Func<long> _clock = clock ?? (() => Environment.TickCount64);
    private int _pending;
    private long _startedAt;

    /// <summary>Expects three more report bytes; after a pause longer than the window the
    /// count starts afresh.</summary>
    internal void Begin()
    {
        var now = _clock();
        // _startedAt starts at 0, so the first Begin after the clock passes 100 also starts
        // afresh.
        if (now - _startedAt > WindowMilliseconds) _pending = 0;

        // Example: two reports within the window leave 6 bytes pending.
        _pending = Math.Min(_pending + 3, MostPending);
        _startedAt = now;
    }

    /// <summary>
    /// Keys with no key code are always dropped and leave the count unchanged.
    /// </summary>
    internal bool Drops(Key key) => key.KeyCode == 0 || Consume();

    internal bool Consume()
    {
        if (_pending == 0) return false;

        // Once the window has closed, what arrives is typed input again.
        if (_clock() - _startedAt > WindowMilliseconds)
        {
            _pending = 0;
            return false;
        }

        _pending--;
        return true;
    }
}
