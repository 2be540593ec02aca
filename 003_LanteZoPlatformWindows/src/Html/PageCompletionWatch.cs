namespace LanteZo.Platform.Windows.Html;

/// <summary>
/// Decides when an HTML page has been as readable as it is going to get. The events it listens
/// to exist so the script result is produced once the document is drawn, and so a load that ends
/// without a result can be retried or given up instead of being waited on forever.
/// <para>
/// Once the page has been quiet for <see cref="Quiet"/> with no fetch pending, the decision is
/// explicit: a loaded document is <see cref="Decision.TreatAsDrawn"/>; a load that never committed,
/// or whose process ended, is navigated again once; after that a failed process is
/// <see cref="Decision.Fail"/> and anything else is <see cref="Decision.GiveUp"/>.
/// </para>
/// </summary>
internal sealed class PageCompletionWatch
{
    /// <summary>
    /// At most this many superseded ids are remembered. Past that, the oldest is forgotten, and its
    /// completion is then judged like any other id.
    /// </summary>
    const int SupersededKept = 64;
    readonly Queue<ulong> _supersededOrder = new();
    readonly HashSet<ulong> _superseded = [];
    ulong? _navigation;
    bool _active, _committed, _contentLoaded, _reported, _retried, _resting, _processEnded;
    int _pending;
    long _lastProgress;
    readonly Func<long> _milliseconds;

    public PageCompletionWatch(Func<long> milliseconds, TimeSpan quiet)
        { _milliseconds = milliseconds; Quiet = quiet; }

    public TimeSpan Quiet { get; }
    public bool Active => _active;

    /// <summary>A load is completing: its navigation ids belong to it, not to an earlier one.</summary>
    public void Begin()
    {
        Supersede(); // an id we never saw still names a load that can no longer be ours
        _active = true;
        // Pending fetches are not reset, so fetches from an earlier load still hold off the
        // decision.
        _reported = _retried = _resting = _processEnded = false;
        _lastProgress = _milliseconds();
    }

    /// <summary>Nothing can complete any more; a completion still owed is delivered nowhere.</summary>
    public void Stop() { _active = false; _reported = true; }

    public void Progress() { _lastProgress = _milliseconds(); _resting = false; }

    /// <summary>A navigation began: any earlier navigation is superseded and this one becomes the
    /// one whose commit, content and completion are judged.</summary>
    public void Started(ulong navigation)
    {
        // A repeated start for the current id keeps its commit and content state.
        if (_navigation != navigation)
        {
            Supersede();
            _navigation = navigation;
            _processEnded = false;
        }
        Progress();
    }

    public void Committed(ulong navigation)
        { if (navigation == _navigation) _committed = true; Progress(); }

    public void ContentLoaded(ulong navigation)
        { if (navigation == _navigation) _committed = _contentLoaded = true; Progress(); }

    public void RequestStarted() { _pending++; Progress(); }
    /// <summary>
    /// Clamped so an unmatched end cannot leave the count negative.
    /// </summary>
    public void RequestEnded() { if (_pending > 0) _pending--; Progress(); }

    public void ProcessEnded()
    {
        if (_active) _processEnded = true;
        Progress();
    }

    /// <summary>Whether a completion for this navigation reports anything: superseded loads are
    /// ignored outright, and a successful report for a watch that has already made its decision is redundant.</summary>
    public Report Completed(ulong navigation, bool success)
    {
        if (_superseded.Contains(navigation)) return Report.Superseded;
        // With no current navigation, as after Begin or a retry, any id not superseded settles the
        // watch.
        if (_navigation is { } active && navigation != active) return Report.PassOn;
        // Read before overwriting, because it shows whether a decision was already made.
        var reported = _reported;
        _active = false;
        _reported = true;
        // A successful completion after the watch already stopped was drawn before it:
        // it must not abort what is being collected from that document.
        return success && reported ? Report.AlreadyDrawn : Report.PassOn;
    }

    public enum Decision
    {
        /// <summary>Continue waiting.</summary>
        Wait,
        /// <summary>The document loaded: collect from it as drawn.</summary>
        TreatAsDrawn,
        /// <summary>Navigate once more and keep watching.</summary>
        NavigateAgain,
        /// <summary>The page process ended again after a retry.</summary>
        Fail,
        /// <summary>Cede the load to the caller; the watch rests until progress is seen again.</summary>
        GiveUp
    }

    public enum Report
    {
        /// <summary>Pass the completion on to the caller.</summary>
        PassOn,
        /// <summary>The completion belongs to a superseded load and is ignored.</summary>
        Superseded,
        /// <summary>The watch already decided the document was drawn.</summary>
        AlreadyDrawn
    }

    /// <summary><paramref name="viewReady"/> is false when the view could not be measured.
    /// <paramref name="again"/> is the span after which the watch should be checked again, or
    /// null when it has nothing more to decide on its own.</summary>
    public Decision Check(bool viewReady, out TimeSpan? again)
    {
        again = null;
        // After GiveUp the watch rests until Progress is seen, so it does not give up over and
        // over.
        if (!_active || _resting) return Decision.Wait;
        var rest = _milliseconds() - _lastProgress;
        // Failing to measure is not evidence of a complete load.
        if (!viewReady || _pending > 0) { again = Quiet; return Decision.Wait; }
        // With a Quiet of 500 ms and 320 ms since progress, the next check is due in 180 ms.
        if (rest < Quiet.TotalMilliseconds) { again = Quiet - TimeSpan.FromMilliseconds(rest); return Decision.Wait; }
        if (_processEnded)
            return _retried ? Fail(Decision.Fail) : Retry(Decision.NavigateAgain, out again);
        // Stopping here makes a later successful completion report AlreadyDrawn.
        if (_contentLoaded) return Fail(Decision.TreatAsDrawn);
        // A load that never committed gets one fresh navigation.
        if (!_committed && !_retried) return Retry(Decision.NavigateAgain, out again);
        // The watch stays active, so progress wakes it and a completion still settles it.
        _resting = true;
        return Decision.GiveUp;
    }

    Decision Retry(Decision own, out TimeSpan? again)
    {
        // The abandoned navigation's completion is then ignored, and the quiet period restarts
        // from now.
        Supersede();
        _retried = true;
        _lastProgress = _milliseconds();
        again = Quiet;
        return own;
    }

    Decision Fail(Decision then)
    {
        Stop(); // the completion owed is delivered nowhere: the caller settles the watch once
        return then;
    }

    void Supersede()
    {
        if (_navigation is { } old && _superseded.Add(old))
        {
            _supersededOrder.Enqueue(old);
            if (_supersededOrder.Count > SupersededKept) _superseded.Remove(_supersededOrder.Dequeue());
        }
        _navigation = null;
        // Clearing the reported flag lets the next navigation's completion pass on.
        _committed = _contentLoaded = _reported = false;
    }
}
