/*
 * Runs one side of an authenticated NTFS metadata session over a stream, tagging every frame with
 * the session nonce and a per-direction sequence number. Sends and receives both pass through
 * Advance under one lock, which checks each frame against a phase machine, record-count limits and
 * deadlines before accepting it. A 100 ms timer disposes the channel once a deadline passes. Any
 * exception in a read or write also disposes it, so callers must treat a failure as the end of the
 * session. One read and one write may run at the same time, but not two of either.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace LanteZo.Platform.Windows.Analysis;

/// <summary>Owns the authenticated stream, nonce sequence, direction and watchdog.</summary>
internal sealed class NtfsMetadataChannel : IDisposable
{
    /// <summary>
    /// Limits in milliseconds. The handshake, heartbeat and pause limits are measured from the last
    /// heartbeat frame, and the session limit is measured from construction.
    /// </summary>
    const ulong HandshakeMilliseconds = 10_000, PauseMilliseconds = 60_000, SessionMilliseconds = 1_800_000, HeartbeatMilliseconds = 2_000;
    readonly Stream _stream;
    readonly string _nonce;
    /// <summary>
    /// True when this side is the elevated helper; it decides which direction Advance treats as
    /// helper traffic.
    /// </summary>
    readonly bool _helper;
    readonly Func<ulong> _ticks;
    readonly Timer _watchdog;
    readonly ulong _started;
    readonly object _gate = new();
    /// <summary>
    /// Time of the last heartbeat frame (Accepted, Progress, Paused, Resume or Cancel); the
    /// per-phase limits in Expired count from here.
    /// </summary>
    ulong _since;
    /// <summary>
    /// _beforeCancel is the phase the requester would be in had it not sent Cancel, so late helper
    /// frames can still be checked. _beforeTerminal lets the helper accept one control frame that
    /// crossed its own last frame, and is set to Terminal once used.
    /// </summary>
    Phase _phase, _beforeCancel, _beforeTerminal;
    /// <summary>
    /// Used as 0/1 flags with Interlocked: _reading and _writing admit one read and one write at a
    /// time, and _disposed makes Dispose run once.
    /// </summary>
    int _disposed, _reading, _writing;
    /// <summary>
    /// Sequence numbers of the next inbound and outbound frame, the sum of records in accepted
    /// batches (capped at 10,000,000), and the highest accepted Seen count.
    /// </summary>
    uint _inbound, _outbound, _delivered, _lastProgress;
    [DllImport("kernel32.dll", ExactSpelling = true)]
    static extern ulong GetTickCount64();
    internal bool IsClosed => Volatile.Read(in _disposed) != 0;

    internal bool Active
    {
        get
        {
            lock (_gate)
            {
                return _phase == Phase.Active;
            }
        }
    }

    internal bool CancelPending
    {
        get
        {
            lock (_gate)
            {
                return _phase == Phase.Canceling;
            }
        }
    }

    enum Phase { New, Handshaking, Active, Pausing, Paused, Canceling, Terminal }

    internal NtfsMetadataChannel(Stream authenticated, string nonce, bool helper, Func<ulong>? ticks = null)
    {
        if (!NtfsMetadataProtocol.ValidNonce(nonce))
        {
            throw new ArgumentException("Invalid NTFS metadata session identifier.", nameof(nonce));
        }

        _stream = authenticated;
        _nonce = nonce;
        _helper = helper;
        _ticks = ticks ?? MonotonicMilliseconds;
        _started = _since = _ticks();
        // The timer is created stopped and started only after it is assigned, so a tick that
        // disposes the channel never meets an unassigned _watchdog.
        _watchdog = new Timer(static owner => ((NtfsMetadataChannel)owner!).CheckExpiry(), this, Timeout.Infinite, Timeout.Infinite);
        _watchdog.Change(100, 100);
    }

    internal async ValueTask<NtfsMetadataFrame> ReceiveAsync(CancellationToken cancellation)
    {
        if (Interlocked.Exchange(ref _reading, 1) != 0)
        {
            throw new InvalidOperationException("A metadata read is already in progress.");
        }

        try
        {
            RequireOpen();
            // Refusing at uint.MaxValue keeps the sequence number from wrapping back to a value
            // already used.
            if (_inbound == uint.MaxValue)
            {
                throw NtfsMetadataProtocol.InvalidFrame();
            }

            var frame = await NtfsMetadataProtocol.ReadAsync(_stream, _nonce, _inbound++, cancellation).ConfigureAwait(false);
            // Inbound frames come from the peer, so they count as helper traffic exactly when this
            // side is the requester.
            Advance(frame, fromHelper: !_helper);
            return frame;
        }
        catch
        {
            // Cancellation, a rejected frame or an expired session all close the stream, so
            // nothing can follow a partial or out-of-order frame.
            Dispose();
            throw;
        }
        finally
        {
            Volatile.Write(ref _reading, 0);
        }
    }

    internal async ValueTask SendAsync(NtfsMetadataFrame frame, CancellationToken cancellation)
        => await WriteAsync(frame, cancellation, false).ConfigureAwait(false);

    internal ValueTask<bool> TrySendAsync(NtfsMetadataFrame frame, CancellationToken cancellation)
        => WriteAsync(frame, cancellation, true);

    async ValueTask<bool> WriteAsync(NtfsMetadataFrame frame, CancellationToken cancellation, bool racingSend)
    {
        if (Interlocked.Exchange(ref _writing, 1) != 0)
        {
            throw new InvalidOperationException("A metadata write is already in progress.");
        }

        try
        {
            RequireOpen();
            cancellation.ThrowIfCancellationRequested();
            if (_outbound == uint.MaxValue)
            {
                throw NtfsMetadataProtocol.InvalidFrame();
            }

            NtfsMetadataProtocol.ValidatePayload(frame.Kind, frame.Payload);
            // The phase moves before the bytes are written. A racing send that the current phase
            // makes redundant returns false without using a sequence number.
            if (!Advance(frame, _helper, racingSend))
            {
                return false;
            }

            await NtfsMetadataProtocol.WriteAsync(_stream, _nonce, _outbound++, frame, cancellation).ConfigureAwait(false);
            return true;
        }
        catch
        {
            Dispose();
            throw;
        }
        finally
        {
            Volatile.Write(ref _writing, 0);
        }
    }

    bool Advance(NtfsMetadataFrame frame, bool fromHelper, bool racingSend = false)
    {
        lock (_gate)
        {
            RequireOpen();
            var now = _ticks();
            if (Expired(now))
            {
                throw new TimeoutException("The NTFS metadata session expired.");
            }

            var kind = frame.Kind;
            // Only a Complete whose Outcome is Canceled counts as the answer to a Cancel; any
            // other Complete is treated as racing it.
            var canceled = kind == NtfsMetadataMessage.Complete &&
                string.Equals(frame.Payload.GetProperty("Outcome").GetString(), nameof(NtfsMetadataCompletion.Canceled), StringComparison.Ordinal);
            // Yielding is decided before any transition, so a dropped frame leaves the phase and
            // counters untouched.
            if (racingSend && CanYieldToPeer(kind, canceled))
            {
                return false;
            }

            // On the helper, one requester control frame that was valid just before Terminal is
            // accepted with no effect, because the requester may have sent it before seeing the
            // helper's last frame. A second such frame fails.
            var helperAfterTerminal = _helper && !fromHelper && _phase == Phase.Terminal &&
                _beforeTerminal != Phase.Terminal && ControlNext(kind, _beforeTerminal) is not null;
            if (helperAfterTerminal)
            {
                _beforeTerminal = Phase.Terminal;
                return true;
            }

            // On the requester, helper frames other than the canceled Complete or Refused that
            // arrive while Canceling were sent before the helper saw the Cancel, so they are
            // judged against _beforeCancel. A Progress sent while Active is accepted, and the
            // phase stays Canceling.
            var inverseExit = !_helper && fromHelper && _phase == Phase.Canceling && !canceled && kind != NtfsMetadataMessage.Refused;
            var phase = inverseExit ? _beforeCancel : _phase;
            // Requester frames go through ControlNext, and Hello is valid only from New. Any frame
            // outside this table throws, which disposes the channel.
            var next = (kind, fromHelper) switch
            {
                (NtfsMetadataMessage.Hello, false) when phase == Phase.New => Phase.Handshaking,
                (NtfsMetadataMessage.Accepted, true) when phase == Phase.Handshaking => Phase.Active,
                (_, false) => ControlNext(kind, phase) ?? throw NtfsMetadataProtocol.InvalidFrame(),
                (NtfsMetadataMessage.Paused, true) when phase == Phase.Pausing => Phase.Paused,
                (NtfsMetadataMessage.ObservationBatch or NtfsMetadataMessage.Progress, true) when phase is Phase.Active or Phase.Pausing => phase,
                (NtfsMetadataMessage.Issue, true) when phase is Phase.Active or Phase.Pausing or Phase.Paused => phase,
                (NtfsMetadataMessage.Complete, true) when phase is Phase.Active or Phase.Pausing or Phase.Canceling => Phase.Terminal,
                (NtfsMetadataMessage.Refused, true) when phase is not Phase.New and not Phase.Terminal => Phase.Terminal,
                _ => throw NtfsMetadataProtocol.InvalidFrame(),
            };
            switch (kind)
            {
                case NtfsMetadataMessage.ObservationBatch:
                    var delivered = (uint)frame.Payload.GetProperty("Records").GetArrayLength();
                    // Written as a subtraction so the check can't overflow. With 9,999,990 records
                    // delivered, a batch of 20 exceeds the remaining 10 and is rejected.
                    if (delivered > 10_000_000u - _delivered)
                    {
                        throw NtfsMetadataProtocol.InvalidFrame();
                    }
                    _delivered += delivered;
                    break;
                case NtfsMetadataMessage.Progress:
                    var seen = NtfsMetadataProtocol.ReadCount(frame.Payload.GetProperty("Seen"));
                    // Seen may not go backwards and may not fall below the records already
                    // delivered.
                    if (seen < _lastProgress || seen < _delivered)
                    {
                        throw NtfsMetadataProtocol.InvalidFrame();
                    }
                    _lastProgress = seen;
                    break;
                case NtfsMetadataMessage.Complete:
                    var completedCount = NtfsMetadataProtocol.ReadCount(frame.Payload.GetProperty("Seen"));
                    // A Complete must report exactly the delivered count, no less than the last
                    // Progress. It must also be canceled exactly when it answers a Cancel.
                    if (completedCount < _lastProgress || completedCount != _delivered || (phase == Phase.Canceling) != canceled)
                    {
                        throw NtfsMetadataProtocol.InvalidFrame();
                    }
                    break;
            }
            // These frames act as heartbeats and restart the per-phase timer. Batches and issues
            // don't, and frames judged against _beforeCancel never do.
            if (!inverseExit && kind is NtfsMetadataMessage.Accepted or NtfsMetadataMessage.Progress
                or NtfsMetadataMessage.Paused or NtfsMetadataMessage.Resume or NtfsMetadataMessage.Cancel)
            {
                _since = now;
            }
            // While canceling, the phase stays Canceling and only the remembered earlier phase
            // moves. For example, a late Paused turns _beforeCancel from Pausing into Paused.
            if (inverseExit && next != Phase.Terminal)
            {
                _beforeCancel = next;
                return true;
            }
            // The phase being left is saved so later racing frames can be checked against it.
            if (next == Phase.Canceling)
            {
                _beforeCancel = phase;
            }
            if (next == Phase.Terminal)
            {
                _beforeTerminal = phase;
            }
            _phase = next;
            return true;
        }
    }

    bool CanYieldToPeer(NtfsMetadataMessage kind, bool canceled)
    {
        if (_helper)
        {
            // Once the helper has seen a Cancel, it drops its own data and status frames, except
            // the canceled Complete that answers it.
            return _phase == Phase.Canceling && !canceled && kind is NtfsMetadataMessage.ObservationBatch or NtfsMetadataMessage.Progress
                or NtfsMetadataMessage.Issue or NtfsMetadataMessage.Paused or NtfsMetadataMessage.Complete;
        }

        // The requester drops control frames that are already in effect or not yet possible, such
        // as a Resume while still Pausing or a second Cancel. This lets callers repeat a request
        // freely.
        return kind switch
        {
            NtfsMetadataMessage.Pause => _phase is Phase.Pausing or Phase.Paused or Phase.Canceling or Phase.Terminal,
            NtfsMetadataMessage.Resume => _phase is Phase.Active or Phase.Pausing or Phase.Canceling or Phase.Terminal,
            NtfsMetadataMessage.Cancel => _phase is Phase.Canceling or Phase.Terminal,
            _ => false,
        };
    }

    /// <summary>
    /// Phase changes caused by requester control frames; null means the frame isn't allowed in that
    /// phase.
    /// </summary>
    static Phase? ControlNext(NtfsMetadataMessage kind, Phase phase) => (kind, phase) switch
    {
        (NtfsMetadataMessage.Pause, Phase.Active) => Phase.Pausing,
        (NtfsMetadataMessage.Resume, Phase.Paused) => Phase.Active,
        (NtfsMetadataMessage.Cancel, Phase.Active or Phase.Pausing or Phase.Paused) => Phase.Canceling,
        _ => null,
    };

    bool Expired(ulong now)
    {
        // The overall session limit applies in every phase, Terminal included, and counts from
        // construction.
        if (now - _started >= SessionMilliseconds)
        {
            return true;
        }
        // Example: in Active with the last heartbeat at 5,000 ms, a reading of 7,000 ms gives
        // 2,000 ≥ 2,000, so the session has expired. In Paused the same gap is within 60,000.
        var limit = _phase switch
        {
            Phase.New or Phase.Handshaking => HandshakeMilliseconds,
            Phase.Paused => PauseMilliseconds,
            Phase.Active or Phase.Pausing or Phase.Canceling => HeartbeatMilliseconds,
            _ => SessionMilliseconds,
        };
        return now - _since >= limit;
    }

    void CheckExpiry()
    {
        lock (_gate)
        {
            // Expiry is tested under the lock but Dispose runs outside it. An IOException from
            // closing the stream is ignored because the channel is being torn down anyway.
            if (_disposed != 0 || !Expired(_ticks()))
            {
                return;
            }
        }
        try
        {
            Dispose();
        }
        catch (IOException) { }
    }

    void RequireOpen() => ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);

    public void Dispose()
    {
        // Only the first call disposes; the timer is stopped before the stream is closed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _watchdog.Dispose();
        _stream.Dispose();
    }

    /// <summary>
    /// Both sources count milliseconds since system start and ignore wall-clock changes, so clock
    /// adjustments can't move the deadlines.
    /// </summary>
    internal static ulong MonotonicMilliseconds() => OperatingSystem.IsWindows()
        ? GetTickCount64()
        : (ulong)Environment.TickCount64;
}
