using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using LanteZo.Archives.Writing;
using LanteZo.Core.Commands;
using LanteZo.Recovery;
using Terminal.Gui.App;
using Terminal.Gui.Drawing;
using Terminal.Gui.Drivers;
using Terminal.Gui.Input;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;
using Attribute = Terminal.Gui.Drawing.Attribute;

namespace LanteZo.Terminal;

public static partial class TerminalEntry
{
    /// Runs the private native prototype. Normal UI work is on the caller thread because
    /// Terminal.Gui v2 requires its Application to be initialized and run on one thread.
    public static int RunPrivate(string[] args)
    {
        try
        {
            return PrototypeEntry.Run(TerminalShellIntegration.TakeOptions(TerminalLookHost.TakeOptions(args)), "Terminal.Gui 2.5.0 / ANSI", RunSession);
        }
        finally { RestoreTerminalKeyboard(); }
    }

    /// <summary>Runs under either shell.  Only Linux has a helper argument; Windows
    /// finds a helper beside itself.</summary>
    public static int RunPaired(string[] args)
    {
        // This helper is answered before the try, so helper runs never touch the terminal
        // keyboard.
        if (OperatingSystem.IsLinux() && args is { Length: > 0 } && args[0] == "--lantezo-recovery-process-census")
            return LanteZo.Core.State.LinuxRecoveryCensus.RunHelper(
                args, Console.Out, (Func<int, bool?>?)null, null);
        // The device check that an approved copy of this program runs (LocalHandoff): 0 when the
        // disk opens for reading, 1 with the reason otherwise.
        if (OperatingSystem.IsLinux() && args is ["--check-device", var device])
            return CheckDevice(device);
        try { return RunPairedCore(args); }
        finally { RestoreTerminalKeyboard(); }
    }

    private static int CheckDevice(string device)
    {
        try
        {
            using var held = LanteZo.Recovery.Unix.UnixDeviceSource.Open(device, "read-only scan", CancellationToken.None);
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DeviceHeldException)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>Runs under the Windows shell rather than the other way round.
    /// Argument handling is shared; the services and the Windows terminal exist
    /// once per process.</summary>
    public static int RunPairedWindows(string[] args, WindowsTerminalServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        args = TerminalShellIntegration.TakeOptions(TerminalLookHost.TakeOptions(args));
        if (CommonArguments(args) is int fast) return fast;
        return WindowsTerminalEntry.Run(args, services, RunSession);
    }

    private static int RunPairedCore(string[] args)
    {
        // Worker arguments are recognised before shell options are stripped, so they reach the
        // worker unchanged.
        if (args.Length != 0 && ArchiveWorkerEntry.IsLinuxArgument(args[0])) return ArchiveWorkerEntry.RunLinux(args);
        if (args.Length != 0 && ArchiveWorkerEntry.IsMacArgument(args[0])) return ArchiveWorkerEntry.RunMac(args);
        // Shell options must be removed BEFORE any inner argument is read.
        args = TerminalShellIntegration.TakeOptions(TerminalLookHost.TakeOptions(args));
        if (CommonArguments(args) is int fast) return fast;
        return InstalledTerminalEntry.Run(args, RunSession);
    }

    /// <summary>Help and version are the cheapest public paths. They run before the session starts,
    /// and the private fixture is refused here.</summary>
    private static int? CommonArguments(string[] args)
    {
        if (args.Contains("--version"))
        {
            // A missing AssemblyInformationalVersion is reported as "unknown" rather than letting an exception mask the version output.
            string version = ((Assembly.GetEntryAssembly() ?? typeof(TerminalEntry).Assembly)
                .GetCustomAttributes<AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion) ?? "unknown";
            Console.WriteLine($"lantezo-tui {version} (Terminal.Gui 2.5.0 / ANSI)");
            return 0;
        }
        if (args.Contains("--help") || args.Contains("-h"))
        {
            Console.WriteLine(InstalledTerminalEntry.Help);  // "fixture" is not advertised: it is private test wiring.
            return 0;
        }
        // Refused only as exactly two arguments. --version and --help are checked first and win.
        if (args is [_, _] && args[0] == "--fixture")
        {
            Console.Error.WriteLine("lantezo-tui: the private fixture is available only in the separate test host."); return 65;
        }
        return null;
    }

    internal static int SessionExitCode { get; private set; }

    /// <summary>
    /// Gives the terminal its keyboard back as it was before the session: a kitty keyboard mode
    /// pushed for the session is popped, so the shell or the next program gets plain keys.
    /// </summary>
    private static void RestoreTerminalKeyboard()
    {
        if (!TerminalInput.KittyKeyboard || Console.IsOutputRedirected) return;
        TerminalInput.KittyKeyboard = false;
        try
        {
            using var output = Console.OpenStandardOutput();
            output.Write("\u001b[<u"u8);
            output.Flush();
        }
        catch (IOException) { }
    }

    /// <summary>Reports whether OSC 11 reads a light terminal; null when silent or
    /// answered in a form not understood.</summary>
    internal static bool? LightColorReply(string? reply)
    {
        if (reply is null) return null;
        // The pattern is unanchored, so the OSC prefix and terminator around the colour are
        // tolerated. It accepts rgb: or rgba: and reads only the first three channels; any alpha
        // is ignored.
        Match match = Regex.Match(reply, @"rgba?:([0-9a-fA-F]{1,4})/([0-9a-fA-F]{1,4})/([0-9a-fA-F]{1,4})");
        if (!match.Success) return null;
        // Example: "ff" gives 255/255 = 1.0, and the single digit "8" gives 8/15. The second line
        // converts the sRGB value to linear light.
        double Channel(string hex)
        {
            // OSC 10/11 allow one to four hex digits per channel; normalize by the
            // largest value that width can express rather than assuming sixteen bits.
            double raw = Convert.ToInt32(hex, 16) / (Math.Pow(16, hex.Length) - 1);
            return raw <= 0.03928 ? raw / 12.92 : Math.Pow((raw + 0.055) / 1.055, 2.4);
        }
        // Rec. 709 weights on linear channels. Mid grey rgb:8080/8080/8080 has a raw value of
        // about 0.502, which is about 0.216 linear, so it reads as dark. Only luminance strictly
        // above 0.5 counts as light.
        double luminance = 0.2126 * Channel(match.Groups[1].Value) + 0.7152 * Channel(match.Groups[2].Value) +
                           0.0722 * Channel(match.Groups[3].Value);
        return luminance > 0.5;
    }

    /// <summary>Accepts at most three restorations inside one minute.  Once the ceiling is
    /// reached the final exception is no longer caught.</summary>
    private static bool AllowRestart(Queue<long> restarts)
    {
        // Measure the interval on Environment.TickCount64, not DateTime.UtcNow, so clock changes
        // cannot move the fault-recovery window.
        long now = Environment.TickCount64;
        while (restarts.Count > 0 && now - restarts.Peek() > 60_000) restarts.Dequeue();
        if (restarts.Count >= 3) return false;
        restarts.Enqueue(now); return true;
    }

    /// <summary>Copies the switch state into the live driver's own flag.</summary>
    private static void ApplyColorSwitch(IApplication application)
    {
        try
        {
            var driver = application.Driver;
            if (driver != null) driver.Force16Colors = TerminalLook.Current.Force16Colors;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            // Nothing to switch, and nothing to crash for.
        }
    }

    /// <summary>Runs the terminal session.  A screen failure is returned to the handoff loop
    /// instead of crashing the process between two screens; a lost terminal
    /// connection or an exhausted failure budget leaves the loop.</summary>
    private static void RunSession(ITerminalSessionPaths paths)
    {
        IApplication? current = null;
        var detached = new ConcurrentQueue<Action>();
        // Work posted while no screen is attached (between screens, or during a handoff) is queued
        // and replayed on the next screen's main loop.
        var owner = new OwnerDispatcher(action =>
        {
            IApplication? application = Volatile.Read(ref current);
            if (application != null) { application.Invoke(action); return; }
            detached.Enqueue(action);
        });
        LocalTerminalSession? session = null;
        System.Threading.Timer? lostEndpoint = null;
        long lostEndpointAt = 0;
        try
        {
            TerminalText.UseInvariantNumbers();
            // A locale that is not UTF-8 forces the ASCII substitutes.
            TerminalText.AsciiOnly = !TerminalText.LocaleIsUtf8();
            TerminalLookHost.Start(paths);
            // Read after Start, which sets the colour depth.
            TerminalText.NoColor = TerminalLookHost.Depth.Depth == TerminalColorDepth.Monochrome;
            session = new LocalTerminalSession(paths, owner, null, null);
            LocalTerminalSession live = session;
            using var hangup = PosixSignalRegistration.Create(PosixSignal.SIGHUP, signal =>
            {
                // Cancelling stops the runtime's default termination so the session can wind down.
                // 129 and 143 are 128 plus the signal numbers of SIGHUP (1) and SIGTERM (15).
                signal.Cancel = true; SessionExitCode = 129; live.ForegroundLost();
            });
            using var bail = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal =>
            {
                signal.Cancel = true; SessionExitCode = 143; live.ForegroundLost();
            });
            // This wall-clock endpoint scan bounds recovery when no signal arrives.
            lostEndpoint = new System.Threading.Timer(_ =>
            {
                if (!UnixTerminalEndpoint.IsLost()) return;
                long now = Environment.TickCount64;
                // The first tick that finds the endpoint lost stores its time here, and later
                // ticks compare against that stored time. The value is never reset, so the 2 s is
                // measured from the first detection. Example: loss first seen at 10 000 ms allows
                // exit from 12 000 ms on, and only while no work is active. The first tick itself
                // never exits, because it reads back 0.
                long first = Interlocked.CompareExchange(ref lostEndpointAt, now, 0);
                live.ForegroundLost();
                if (first != 0 && now - first >= 2_000 && !live.HasActiveWork) Environment.Exit(129);
            }, null, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));
            paths.CompleteStartup();
            // Startup may have lost the terminal without any signal arriving.
            if (UnixTerminalEndpoint.IsLost()) SessionExitCode = 129;
            var screenRestarts = new Queue<long>();
            while (true)
            {
                try
                {
                    RunScreen(live, application =>
                    {
                        // The application is published before the queue is drained. Later posts
                        // then go straight to Invoke and cannot be stranded behind the drain.
                        Volatile.Write(ref current, application);
                        while (detached.TryDequeue(out Action? queued)) application.Invoke(queued);
                        owner.HostReattached();
                    }, () => Volatile.Write(ref current, null));
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException or InsufficientExecutionStackException) &&
                                           !UnixTerminalEndpoint.IsLost() && AllowRestart(screenRestarts))
                { live.ScreenRestarted(ex); continue; }
                // Do not hand a lost terminal to an external program.
                if (UnixTerminalEndpoint.IsLost()) break;
                // No pending handoff means the screen stopped in order to quit.
                TerminalHandoff? handoff = live.TakeHandoff();
                if (handoff == null) return;
                // The keyboard mode is restored before the external program gets the terminal.
                RestoreTerminalKeyboard();
                try { live.HandoffFinished(handoff, handoff.Run()); }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
                { live.HandoffFinished(handoff, -1, ex.Message); }
            }
        }
        finally
        {
            owner.Stop();
            // The directory request is published first so the last working directory still reaches the shell.
            string? chooseDir = TerminalShellIntegration.ChooseDirPath;
            if (chooseDir != null && session != null)
            {
                string? failure = TerminalShellIntegration.WriteChosenDirectory(chooseDir, session.ChosenDirectory);
                if (failure != null) Console.Error.WriteLine($"lantezo-tui: {TerminalText.Evidence(failure)}");
            }
            // The nested finally disposes the timer even when the session's Dispose throws.
            try { session?.Dispose(); }
            finally { lostEndpoint?.Dispose(); }
        }
    }

    private static void ConfigureMouse(IApplication application)
    {
        // Plain GNU Screen (STY set, no TMUX) does not forward application mouse tracking, so the mouse is
        // disabled there; everywhere else button-event tracking is requested.
        try
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STY")) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TMUX")))
                application.Mouse.IsMouseDisabled = true;                       // plain GNU Screen
            else
                application.Driver?.WriteRaw(MouseButtonEventTracking);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException) { }
    }

    private static void WriteRaw(IApplication application, string text)
    {
        try { application.Driver?.WriteRaw(text); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException) { }
    }

    /// <summary>
    /// Turns off any-event tracking (1003) and turns on button-event tracking (1002).
    /// </summary>
    internal static readonly string MouseButtonEventTracking = "\x1b[?1003l\x1b[?1002h";
    internal static readonly string MouseTrackingOff = "\x1b[?1002l\x1b[?1000l";
    /// <summary>Resets the cursor shape to the terminal's default.</summary>
    internal static readonly string CursorShapeReset = "\x1b[0 q";

    private static void ReleaseMouse(IApplication application)
    {
        try
        {
            // The title is popped only when it was pushed.
            application.Driver?.WriteRaw(MouseTrackingOff + CursorShapeReset + TerminalModes.EndSequence() +
                                         (TerminalShellIntegration.TitleEnabled ? TerminalShellIntegration.TitlePop : ""));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException) { }
    }

    /// <summary>Asks the terminal whether its background is light. A terminal that stays silent
    /// leaves the default in force; a monochrome terminal is not asked.</summary>
    private static void AskBackground(IApplication application)
    {
        if (TerminalLookHost.BackgroundAsked || TerminalLookHost.Depth.Depth == TerminalColorDepth.Monochrome) return;
        // The flag is set before the driver check, so the question is attempted at most once per
        // process, even across screen restarts.
        TerminalLookHost.BackgroundAsked = true;
        try
        {
            var driver = application.Driver;
            if (driver is null) return;
            var request = EscSeqUtils.OSC_QueryBackgroundColor;
            driver.QueueAnsiRequest(new AnsiEscapeSequenceRequest
            {
                Request = request.Request, Terminator = request.Terminator, Value = request.Value,
                ResponseReceived = response =>
                {
                    if (LightColorReply(response) is { } light) TerminalLookHost.BackgroundAnswered(light);
                },
                Abandoned = static () => { },
            });
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException) { }
    }

    /// <summary>Measures the width of ambiguous characters once, unless output is ASCII only.
    /// Both an answer and an abandoned request repaint the screen, so a silent terminal
    /// does not leave the first frame blank.</summary>
    private static void AskAmbiguousWidth(IApplication application, LanteZoScreen screen)
    {
        if (TerminalModes.ProbeSent || TerminalText.AsciiOnly) return;
        // Set before the request, so a restarted screen never probes again.
        TerminalModes.ProbeSent = true;
        try
        {
            var driver = application.Driver;
            if (driver is null) return;
            driver.QueueAnsiRequest(new AnsiEscapeSequenceRequest
            {
                Request = TerminalModes.WidthProbe, Terminator = "R",
                ResponseReceived = reply =>
                {
                    // Only an explicit true marks ambiguous characters as wide; false or no answer
                    // just repaints.
                    if (TerminalModes.ProbeAnswer(reply) == true) TerminalLookHost.AmbiguousWideAnswered();
                    RepaintAfterReply(application, screen);
                },
                Abandoned = () => RepaintAfterReply(application, screen),
            });
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException) { }
    }

    /// <summary>Requests a full repaint from the main loop.  An application already gone takes
    /// nothing forward.</summary>
    private static void RepaintAfterReply(IApplication application, LanteZoScreen screen)
    {
        try
        {
            application.Invoke(() => { application.ClearScreenNextIteration = true; screen.ForceFullRepaint(); });
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
            // Nothing remains to repaint: the terminal is already being released.
        }
    }

    private static void RunScreen(LocalTerminalSession session,
                                  Action<IApplication> attached, Action detached)
    {
        var application = Application.Create();
        Action? stateChanged = null;
        Action? terminalHandoff = null;
        Action? terminalSuspend = null;
        Action? terminalRepaint = null;
        Action? lookChanged = null;
        Action<string>? terminalWrite = null;
        try
        {
            application.Init("ansi");
            var mouseReports = new X10MouseReportFilter(null);
            LegacyKeyPattern.Install(application, mouseReports);
            ConfigureMouse(application);
            ApplyColorSwitch(application);
            var screen = new LanteZoScreen(session);
            try
            {
                // The guard is opened before the start sequence is written, so the terminal's
                // replies to it fall inside the 3000 ms window.
                var guard = new TerminalReplyGuard(() => Environment.TickCount64);
                guard.Open(3000);
                WriteRaw(application, TerminalModes.StartSequence(Environment.TickCount64));
                bool leaving = false;
                guard.Answered += reply =>
                {
                    string? wait = TerminalModes.Answered(reply, Environment.TickCount64, out bool shutdownEnabled);
                    if (wait != null) WriteRaw(application, wait);
                    if (!shutdownEnabled) return;
                    application.ClearScreenNextIteration = true;
                    screen.ForceFullRepaint();
                };
                void dispatch(TerminalReplyGuard.Input input)
                {
                    // While leaving, input is discarded rather than delivered to the session.
                    if (leaving) return;
                    if (input is TerminalReplyGuard.KeyInput key) session.OnKey(key.Chord, key.Text);
                    else if (input is TerminalReplyGuard.SwallowedInput swallowedInput && swallowedInput.Text == LegacyKeyPattern.AltPeriod)
                        session.OnKey(new KeyChord(".", KeyMods.Alt), null);
                }
                AskAmbiguousWidth(application, screen);
                // The look switch is applied on the main loop; its delegate is created once.
                Action? applyColorSwitch = null;
                lookChanged = () =>
                {
                    try
                    {
                        // ??= builds the delegate on first use and reuses it for later look
                        // changes.
                        application.Invoke(applyColorSwitch ??= () =>
                        {
                            ApplyColorSwitch(application);
                            application.ClearScreenNextIteration = true;
                            screen.ForceFullRepaint();
                        });
                    }
                    catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException) { }
                };
                TerminalLookHost.Changed += lookChanged;
                AskBackground(application);
                bool titled = TerminalShellIntegration.TitleEnabled;
                string? shownTitle = null;
                if (titled) WriteRaw(application, TerminalShellIntegration.TitlePush);
                // A model change is rendered by one coalesced repaint; the window title is re-emitted only on change.
                stateChanged = () =>
                {
                    if (screen.HasChanges()) screen.SetNeedsDraw();
                    // The title is written only when it differs from the one last shown; the
                    // assignment inside the call records it.
                    if (titled && session.WindowTitle is { } wanted && wanted != shownTitle)
                        WriteRaw(application, TerminalShellIntegration.TitleSequence(shownTitle = wanted));
                };
                Action? waitingLeave = null;
                // A second request while already leaving never starts a new wait. A stop replaces
                // the pending action; a suspend is dropped. Otherwise the rest of the reply window
                // is waited out before the terminal changes hands. Example: a window opened 1200
                // ms ago with 3000 ms gives an 1800 ms one-shot timeout.
                Action<Action, bool> beginLeaving = (action, stopping) =>
                {
                    if (leaving) { if (stopping) waitingLeave = action; return; }
                    long remaining = guard.Until - Environment.TickCount64;
                    // A probe that already expired falls through without marking the host as leaving.
                    if (remaining <= 0) { action(); return; }
                    leaving = true; waitingLeave = action;
                    session.WaitForTerminalReplies();
                    // Returning false makes the timeout fire once. It clears leaving before
                    // running the action.
                    application.AddTimeout(TimeSpan.FromMilliseconds(remaining), () => { leaving = false; waitingLeave?.Invoke(); return false; });
                };
                Action applySuspension = () =>
                {
                    try
                    {
                        // Mouse tracking and terminal modes are released before suspending, so the
                        // shell does not receive mouse reports.
                        ReleaseMouse(application);
                        (application.Driver ?? throw new IOException("The terminal driver is unavailable.")).Suspend();
                        // A closed controlling endpoint is terminal loss; resuming would preserve neither the
                        // saved terminal mode nor the user's input.
                        if (Console.IsInputRedirected || Console.IsOutputRedirected || !UnixTerminalJobControl.CanSuspend() ||
                            UnixTerminalEndpoint.IsLost())
                        {
                            session.ForegroundLost();
                            return;
                        }
                        // On resume, mouse tracking, terminal modes and the reply window are set
                        // up again, since they were released before the suspend.
                        session.ForegroundResumed();
                        ConfigureMouse(application);
                        WriteRaw(application, TerminalModes.StartSequence(Environment.TickCount64));
                        guard.Open(3000);
                        screen.ForceFullRepaint();
                    }
                    catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException) { session.ForegroundLost(); }
                };
                // Stop and handoff share one handler. Both end Run, and RunSession tells them
                // apart by whether TakeHandoff returns a handoff.
                terminalHandoff = () => beginLeaving(() => application.RequestStop(), true);
                terminalSuspend = () => beginLeaving(applySuspension, false);
                session.Changed += stateChanged;
                session.StopRequested += terminalHandoff;
                session.HandoffRequested += terminalHandoff;
                session.SuspendRequested += terminalSuspend;
                terminalRepaint = () =>
                {
                    application.ClearScreenNextIteration = true;
                    screen.ForceFullRepaint();
                };
                session.RepaintRequested += terminalRepaint;
                terminalWrite = sequence => WriteRaw(application, sequence);
                session.TerminalWriteRequested += terminalWrite;
                application.Keyboard.KeyDown += (_, key) =>
                {
                    // Every key is marked handled so that Terminal.Gui's own bindings never act on
                    // it. All keys go through the reply guard instead.
                    key.Handled = true;
                    if (mouseReports.Drops(key)) return;
                    var (chord, text) = TerminalKeyTranslation.Translate(key);
                    TerminalInput.KittyKeyboard = application.Driver?.KittyKeyboardCapabilities?.IsSupported == true;
                    foreach (var input in guard.Feed(new TerminalReplyGuard.KeyInput(chord, text))) dispatch(input);
                };
                application.Paste += (_, paste) => { paste.Handled = true; session.OnPaste(paste.Text); };
                var processor = application.Driver?.GetInputProcessor();
                if (processor != null)
                    processor.AnsiSequenceSwallowed += (_, text) =>
                    {
                        foreach (var input in guard.Feed(new TerminalReplyGuard.SwallowedInput(text))) dispatch(input);
                    };
                application.Mouse.MouseEvent += (_, mouse) =>
                {
                    MouseFlags flags = mouse.Flags;
                    TerminalMouseAction? action =
                        flags.HasFlag(MouseFlags.WheeledUp) ? TerminalMouseAction.WheelUp
                        : flags.HasFlag(MouseFlags.WheeledDown) ? TerminalMouseAction.WheelDown
                        : flags.HasFlag(MouseFlags.LeftButtonDoubleClicked) ? TerminalMouseAction.Open
                        : flags.HasFlag(MouseFlags.RightButtonClicked) ? TerminalMouseAction.ToggleMark
                        : flags.HasFlag(MouseFlags.LeftButtonClicked)
                            ? (flags.HasFlag(MouseFlags.Shift) ? TerminalMouseAction.SelectRange : TerminalMouseAction.Select)
                        : (TerminalMouseAction?)null;
                    if (action is TerminalMouseAction value)
                        mouse.Handled = session.OnMouse(mouse.ScreenPosition.X, mouse.ScreenPosition.Y, value);
                };
                // Each tick releases guarded input whose window has ended. Returning true keeps
                // the timer repeating.
                application.AddTimeout(TimeSpan.FromMilliseconds(150), () =>
                {
                    foreach (var input in guard.Tick()) dispatch(input);
                    session.PollViewer();
                    // Polling while busy otherwise reports no model change.
                    if (session.HasActiveWork && screen.HasChanges()) screen.SetNeedsDraw();
                    return true;
                });

                // The detach callback runs in a finally, so posts are never left targeting an
                // application that has stopped running.
                attached(application);
                try { application.Run(screen); }
                finally { detached(); }
            }
            finally { screen?.Dispose(); }
        }
        finally
        {
            // Handlers are removed on every exit so a restarted screen's session events do not
            // reach this disposed application.
            if (stateChanged is not null) session.Changed -= stateChanged;
            if (terminalHandoff is not null) { session.StopRequested -= terminalHandoff; session.HandoffRequested -= terminalHandoff; }
            if (terminalSuspend is not null) session.SuspendRequested -= terminalSuspend;
            if (terminalRepaint is not null) session.RepaintRequested -= terminalRepaint;
            if (terminalWrite is not null) session.TerminalWriteRequested -= terminalWrite;
            if (lookChanged is not null) TerminalLookHost.Changed -= lookChanged;
            // When the terminal is lost, neither the release sequences nor Dispose's terminal
            // output are attempted.
            if (!UnixTerminalEndpoint.IsLost())
            { ReleaseMouse(application); application.Dispose(); }
        }
    }

    /// <summary>Terminal.Gui styles belong to the whole viewport during a redraw, so this rendering
    /// kind pairs every composed cell with its already resolved catalog attribute.</summary>
    internal static Attribute ToAttribute(RoleStyle style)
    {
        TextStyle text = (style.Bold ? TextStyle.Bold : TextStyle.None) |
                         (style.Underline ? TextStyle.Underline : TextStyle.None) |
                         (style.Reverse ? TextStyle.Reverse : TextStyle.None) |
                         (style.Italic ? TextStyle.Italic : TextStyle.None);
        Color foreground = ToColor(style.Foreground);
        Color background = ToColor(style.Background);
        return new Attribute(in foreground, in background, in text);
    }

    /// <summary>
    /// Any index outside 0–14, 15 included, maps to White.
    /// </summary>
    internal static ColorName16 Name16(int index) => index switch
    {
        0 => ColorName16.Black, 1 => ColorName16.Red, 2 => ColorName16.Green, 3 => ColorName16.Yellow,
        4 => ColorName16.Blue, 5 => ColorName16.Magenta, 6 => ColorName16.Cyan, 7 => ColorName16.Gray,
        8 => ColorName16.DarkGray, 9 => ColorName16.BrightRed, 10 => ColorName16.BrightGreen,
        11 => ColorName16.BrightYellow, 12 => ColorName16.BrightBlue, 13 => ColorName16.BrightMagenta,
        14 => ColorName16.BrightCyan, _ => ColorName16.White
    };

    /// <summary>
    /// Default becomes Color.None; every kind other than Default and Indexed is taken as RGB.
    /// </summary>
    internal static Color ToColor(TermColor color) => color.Kind switch
    {
        TermColorKind.Default => Color.None,
        TermColorKind.Indexed => new Color(Name16(color.Value)),
        _ => new Color(color.Rgb.R, color.Rgb.G, color.Rgb.B)
    };

    /// <summary>The host owns terminal scrollback, cursor visibility, and native probes.</summary>
    private sealed class LanteZoScreen : Runnable
    {
        private readonly LocalTerminalSession _session;
        private readonly Dictionary<(TerminalRole Role, TerminalRegion Region, int Ls), Attribute> _attributes = [];
        private TerminalLook? _attributesLook;

        // The rows last drawn; an unchanged row is not written again.
        private ComposedCell[][]? _previousRows;
        private TerminalLook? _previousLook;
        private (int X, int Y)? _previousCursor, _previousFocus;
        private int _previousWidth, _previousHeight;
        /// <summary>
        /// Starting at 1 makes the first draw a full repaint.
        /// </summary>
        private int _resizeRepaints = 1;
        // After a resize or a forced repaint, this many draws repaint every row.
        private const int PostResizeRepaints = 5;
        // LANTEZO_CURSOR selects how the focus is marked: "hidden" shows no cursor, "visible" the default shape.
        private static readonly CursorStyle? FocusCursorStyle = Environment.GetEnvironmentVariable("LANTEZO_CURSOR")?.Trim().ToLowerInvariant() switch
        { "hidden" => null, "visible" => default(CursorStyle), _ => CursorStyle.SteadyUnderline };

        internal LanteZoScreen(LocalTerminalSession session)
        {
            _session = session;
            Width = Dim.Fill(); Height = Dim.Fill();
        }

        internal void ForceFullRepaint() { _previousRows = null; _resizeRepaints = PostResizeRepaints; SetNeedsDraw(); }

        /// <summary>
        /// Returning true skips clearing the viewport. A clear would blank the rows that the draw
        /// skips as unchanged.
        /// </summary>
        protected override bool OnClearingViewport() => true;

        protected override void OnViewportChanged(DrawEventArgs e)
        {
            // The first draws after Viewport changes are complete replacements.
            _previousRows = null;
            _resizeRepaints = PostResizeRepaints;
            base.OnViewportChanged(e);
        }

        /// <summary>
        /// The cheap checks come first. Otherwise the frame is rendered and composed just to
        /// compare it row by row.
        /// </summary>
        internal bool HasChanges()
        {
            int width = Viewport.Width, height = Viewport.Height;
            if (_previousRows == null || _resizeRepaints > 0 || width != _previousWidth || height != _previousHeight || _previousRows.Length != height ||
                !ReferenceEquals(_previousLook, TerminalLook.Current)) return true;
            TerminalFrame frame = _session.Render(width, height);
            ComposedCell[][] rows = frame.Compose(TerminalLook.Current).Rows;
            for (int y = 0; y < height; y++)
                if (!_previousRows[y].AsSpan().SequenceEqual(rows[y])) return true;
            return frame.Cursor != _previousCursor || frame.Focus != _previousFocus;
        }

        private Attribute AttributeOf(ComposedCell cell, TerminalLook look)
        {
            // The dictionary is cleared only at a look change.
            if (!ReferenceEquals(_attributesLook, look)) { _attributes.Clear(); _attributesLook = look; }
            var key = (cell.Role, cell.Region, cell.Ls);
            if (!_attributes.TryGetValue(key, out Attribute attribute))
                _attributes[key] = attribute = ToAttribute(ComposedFrame.StyleOf(cell, look));
            return attribute;
        }

        protected override bool OnDrawingContent(DrawContext? context)
        {
            int width = Viewport.Width, height = Viewport.Height;
            var look = TerminalLook.Current;
            TerminalFrame frame = _session.Render(width, height);
            var rows = frame.Compose(look).Rows;
            // A size change restarts the full-repaint countdown. With PostResizeRepaints at 5, the
            // next five draws each repaint every row.
            if (_previousWidth != width || _previousHeight != height) _resizeRepaints = PostResizeRepaints;
            bool redraw = _previousRows == null || _resizeRepaints > 0 || !ReferenceEquals(_previousLook, look);
            if (_resizeRepaints > 0) _resizeRepaints--;
            var text = new StringBuilder(width);
            for (int y = 0; y < height; y++)
            {
                // The null-forgiving access relies on redraw being true whenever _previousRows is
                // null.
                if (!(redraw || !_previousRows![y].AsSpan().SequenceEqual(rows[y]))) continue;
                var row = rows[y];
                bool ambiguousWide = ComposedFrame.AmbiguousWideCount(row) > 0; // place runs by measured cells only when this row holds ambiguous-width glyphs
                int column = 0;
                for (int index = 0; index < row.Length;)
                {
                    int start = index;
                    ComposedCell cell = row[index];
                    // Only consecutive columns with one role, region, and horizontal-letterbox state belong in one AddStr call.
                    text.Clear();
                    while (index < row.Length && row[index].Role == cell.Role && row[index].Region == cell.Region && row[index].Ls == cell.Ls)
                        text.Append(row[index++].Text);
                    SetAttribute(AttributeOf(cell, look));
                    string run = text.ToString();
                    // Leading cells without text are skipped when placing the run.
                    int leading = 0;
                    while (start + leading < index && row[start + leading].Text.Length == 0) leading++;
                    AddStr(ambiguousWide ? column : start + leading, y, run);
                    // In an ambiguous-width row, the next run starts after the measured width of
                    // this one, not at its cell index.
                    if (ambiguousWide) column += TerminalText.ToolkitCells(run);
                }
                // The rest of an ambiguous-width row is blanked so no stale second cell is left behind.
                if (ambiguousWide && column < width) AddStr(column, y, new string(' ', width - column));
            }
            _previousRows = rows; _previousLook = look; _previousWidth = width; _previousHeight = height;
            _previousCursor = frame.Cursor; _previousFocus = frame.Focus;
            // An edit cursor from the frame wins and uses the default shape. Otherwise the focus
            // gets FocusCursorStyle. With neither, or with LANTEZO_CURSOR=hidden, no cursor is
            // shown.
            Cursor = frame.Cursor is { } c ? new Cursor { Position = ViewportToScreen(new System.Drawing.Point(c.X, c.Y)), Style = default }
                : frame.Focus is { } f && FocusCursorStyle is { } style
                    ? new Cursor { Position = ViewportToScreen(new System.Drawing.Point(f.X, f.Y)), Style = style } : new Cursor { Position = null };
            return true;
        }
    }
}
