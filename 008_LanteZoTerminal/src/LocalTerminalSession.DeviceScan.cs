/*
 * Takes a live Linux disk from a key press on its /dev node to an open, read-only scan tab,
 * leaving a status line wherever a step refuses. BeginDeviceScan runs CheckDevice on the thread
 * pool, and ContinueDeviceScan picks up its result on the owner thread. When needed, AskRootCensus
 * asks root by a pkexec hand-off whether another LanteZo runs. EnterDeviceScanAndReview then takes
 * the machine guard's hold and shows the review; on Enter, ConfirmDeviceScan opens the device and
 * StartDeviceScan begins recovery, whose root OpenDeviceScan turns into a tab. _deviceScanBusy
 * blocks a second start, _deviceScanHold and _scanDevices keep the guard and admitted disks, and
 * _deviceScanned marks when the hold passes from the review to the scan's entry. QuickFile
 * separately previews a file's first 32 KiB as text or hex.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using LanteZo.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Platform.Windows;
using LanteZo.Recovery;
using LanteZo.Recovery.Unix;
using LanteZo.Core.Commands;
using LanteZo.Core.State;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Test seams: when one of these delegates is set, it is called in place of the UnixDisks,
    /// census or approval call it shadows, each time that call is made.
    /// </summary>
    internal Func<bool?> DeviceCensusForTests { get; set; }
    internal Func<IReadOnlyList<UnixBlockDevice>> DeviceListForTests { get; set; }
    internal Func<UnixBlockDevice, IReadOnlyList<UnixBlockDevice>, IReadOnlyList<string>> DeviceUseForTests { get; set; }
    internal Func<string, string, bool?> DeviceSharesDiskForTests { get; set; }
    internal Func<string, bool> DeviceNeedsApprovalForTests { get; set; }
    internal RecoveryProvider RecoveryForTests => _recovery;
    /// <summary>
    /// The hold is swapped with Interlocked on other paths, so it is read here with Volatile.Read.
    /// </summary>
    internal bool HoldsDeviceScanForTests => Volatile.Read(ref _deviceScanHold) is not null;
    internal bool DeviceScanBusyForTests => _deviceScanBusy;
    /// <summary>
    /// Live-disk scans need Linux and an EnterDeviceScan guard supplied by the session's paths;
    /// without both, every entry point below refuses or does nothing.
    /// </summary>
    private bool DeviceScansAvailable => OperatingSystem.IsLinux() && _paths.EnterDeviceScan != null;

    /// <summary>
    /// Wires the recovery provider's device opener and disk-sharing test; SharesDisk reads
    /// DeviceSharesDiskForTests at each call, so a seam set later still takes effect.
    /// </summary>
    private void RegisterDeviceRecovery()
    {
        if (!DeviceScansAvailable)
            return;
        _recovery.OpenDevice = (device, name, ct) => LanteZo.Recovery.Unix.UnixDeviceSource.Open(device, name, ct);
        _recovery.SharesDisk = (device, folder) => (DeviceSharesDiskForTests ?? LanteZo.Recovery.Unix.UnixDisks.SharesDisk)(device, folder);
    }

    /// <summary>
    /// The predicate handed to BeginDevice: a location is admitted only if it is a device location
    /// whose container path is one of the disks this session holds for scanning.
    /// </summary>
    private bool AdmittedDeviceLocation(Location location)
    {
        if (!LanteZo.Recovery.RecoveryProvider.IsDevice(location) || location.Container is not { } device)
            return false;
        lock (_scanDevices)
            return _scanDevices.Contains(device.Path);
    }

    // R on a whole disk in /dev: check right here, where the key is, and only then
    // ask. A refusal stays on the panel as a status; pkexec, the write review and
    // the Enter that scans all speak after that check has found nothing wrong.
    internal void BeginDeviceScan(string path)
    {
        if (!DeviceScansAvailable)
        {
            // FitKeys picks among the given texts by the panel width, longest first.
            _status = FitKeys(_width,
                "Scanning a live disk needs the installed lantezo-tui on Linux and its machine launch guard. Open a disk image here instead.",
                "A live disk needs the installed guard; open an image.");
            return;
        }
        // A check or review already in flight blocks a second one; _deviceScanBusy is cleared on
        // every path that ends the check stage.
        if (_deviceScanBusy || _deviceScanView != null)
        {
            _status = "A disk's checks are running; wait for them.";
            return;
        }
        if (!CanHandOff(out var reason))
        {
            _status = reason;
            return;
        }
        _deviceScanBusy = true;
        // The panel and location are recorded so ContinueDeviceScan and EnterDeviceScanAndReview
        // can tell whether the user moved away while the check ran.
        _deviceScanOrigin = (_active, Active.Location);
        StatusEvidence("Checking " + TerminalText.PathEvidence(path) + " for a live-disk scan…");
        // The stat, disk listing and in-use checks can block, so they run off the UI thread and
        // come back through the owner's post queue.
        _ = Task.Run(() =>
        {
            var check = CheckDevice(path, null);
            _owner.TryPost(() =>
            {
                if (_disposed)
                    return;
                ContinueDeviceScan(check, path);
                Changed?.Invoke();
            }, null);
        });
    }

    private DeviceCheck CheckDevice(string path, DeviceScanView review)
    {
        var shown = TerminalText.PathEvidence(path);
        try
        {
            // Links are not followed, so a path that is itself a symlink fails the block-device
            // test below by its own file type.
            var information = LanteZo.Core.FileSystem.UnixFiles.Stat(path, followLinks: false);
            if (!information.HasValue || information.Value.FileType != 24576u) // S_IFBLK
                return new(null, path, false, shown + " is not a block device. Press R on a whole disk in /dev, such as sdb.");
            var real = LanteZo.Core.FileSystem.UnixFiles.RealPath(path) ?? path;
            var devices = (DeviceListForTests ?? LanteZo.Recovery.Unix.UnixDisks.List)();
            // The entry matching the resolved path is preferred; the path as typed is the
            // fallback.
            var device = devices.FirstOrDefault(d => d.Device == real)
                ?? devices.FirstOrDefault(d => d.Device == path);
            if (device is null)
                return new(null, path, false, shown + " is not a disk LanteZo lists. Press R on a whole disk in /dev, such as sdb.");
            // A device with a parent disk is a partition and is refused; only whole disks are
            // scanned, since the scan itself lists and recovers partitions.
            if (device.Disk is { } disk)
                return new(null, path, false, shown + " is a partition. Press R on its disk, " + TerminalText.PathEvidence(disk)
                    + ": the scan lists the disk's partitions and finds deleted ones.");
            if (device.Identity is null)
                return new(null, path, false, shown + ": Linux did not give an identity LanteZo can check when it opens the disk. Select it again.");
            var name = (device.IsLayeredVolume ? "mapped source " : "disk ") + device.Name
                + (device.Model is null ? "" : " (" + device.Model + ")");
            var evidence = TerminalText.Evidence(name);
            // With a review given, a device whose node or identity no longer matches the reviewed
            // one is refused, so the review never applies to another disk.
            if (review is not null && (review.Device.Device != device.Device || review.Device.Identity != device.Identity))
                return new(null, name, false, "The disk changed while its review was open. Press R on it again.");
            var users = (DeviceUseForTests ?? LanteZo.Recovery.Unix.UnixDisks.LinuxUse)(device, devices);
            if (users.Count > 0)
                return new(null, name, false,
                    "LanteZo does not scan " + evidence + " while it is in use: " + string.Join("; ", users.Select(TerminalText.Evidence))
                    + ". A disk is scanned only while LanteZo can hold it exclusively, so that nothing can mount it and no LanteZo,"
                    + " of this version or an older one, writes to it. Unmount it (udisksctl unmount -b and the partition), stop what else"
                    + " uses it, then press R on the disk again.");
            var sharesDisk = DeviceSharesDiskForTests ?? LanteZo.Recovery.Unix.UnixDisks.SharesDisk;
            var writes = new List<string>();
            var unknown = new List<string>();
            // Folders are grouped by role and reported once per role under the first path. Any
            // true puts the role in writes; otherwise any null puts it in unknown. For example, a
            // role whose two paths answer false and null is listed as unknown and still refuses
            // the scan.
            foreach (var folder in _paths.WriteFolders.GroupBy(f => f.Role))
            {
                var shares = folder.Select(f => sharesDisk(device.Device, f.Path)).ToList();
                var annotated = TerminalText.Evidence(folder.Key) + " (" + TerminalText.PathEvidence(folder.First().Path) + ")";
                if (shares.Contains(true)) writes.Add(annotated);
                else if (shares.Contains(null)) unknown.Add(annotated);
            }
            if (writes.Count > 0 || unknown.Count > 0)
                return new(null, name, false,
                    "LanteZo does not scan " + evidence + ": "
                    + (writes.Count > 0 ? "its own folders are on that disk, and it writes to them while it works: " + string.Join("; ", writes) + ". " : "")
                    + (unknown.Count > 0 ? "it cannot tell whether these folders of its own are on that disk: " + string.Join("; ", unknown) + ". " : "")
                    + "Start lantezo-tui with --data on another disk, or make an image of the disk from another computer.");
            // The ordinary census answers true when another LanteZo runs, refusing here. It
            // answers null when this account cannot tell, and then CensusUnknown sends the flow
            // through the root census. It answers false to proceed.
            var other = LinuxRecoveryCensus.Ordinary(DeviceCensusForTests);
            if (other == true)
                return new(null, name, false, OtherLanteZoRefusal(name));
            // Authorize records whether the later Enter must prompt through pkexec before the disk
            // can be opened for reading.
            bool needsApproval = (DeviceNeedsApprovalForTests ?? NeedsDeviceApproval)(device.Device);
            return new(device, name, needsApproval, null, other is null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new(null, path, false, shown + " could not be checked: " + TerminalText.Evidence(error.Message));
        }
    }

    private static string OtherLanteZoRefusal(string name)
        => "LanteZo does not scan " + TerminalText.Evidence(name)
            + ": another LanteZo is running (an older version takes no machine guard)."
            + " Close every other LanteZo window and session, wait for their helpers to end, then press R on the disk again.";

    // Whether this account cannot open the disk to read now.
    private static bool NeedsDeviceApproval(string device)
    {
        try
        {
            using var probe = File.OpenHandle(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return false;
        }
        catch (UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// True only while the panels page shows the same panel at the same location recorded when R
    /// was pressed.
    /// </summary>
    private bool DeviceScanOriginShown() => _page == Page.Panels && _active == _deviceScanOrigin.Panel
        && Equals(Active.Location, _deviceScanOrigin.Origin);

    private void DeviceScanOriginLeft()
    {
        _status = FitKeys(_width, "The panels changed while the disk was checked; nothing on it was read. Press R on the disk again.",
            "Panels changed; nothing read. Press R on the disk again.", "Panels changed; press R again.");
    }

    /// <summary>
    /// Runs on the owner thread. Each refusal path clears _deviceScanBusy so R can be pressed
    /// again.
    /// </summary>
    private void ContinueDeviceScan(DeviceCheck check, string path)
    {
        if (check.Refusal != null || check.Device is not { } device)
        {
            _deviceScanBusy = false;
            StatusEvidence(check.Refusal ?? "The disk could not be checked.");
            return;
        }
        if (!DeviceScanOriginShown())
        {
            _deviceScanBusy = false;
            DeviceScanOriginLeft();
            return;
        }
        if (check.CensusUnknown)
        {
            // The callback's true continues to the review; any false ends the attempt and frees
            // the busy flag.
            AskRootCensus(check.Name, clear =>
            {
                if (clear) EnterDeviceScanAndReview(device, check.Name, check.Authorize);
                else _deviceScanBusy = false;
            });
            return;
        }
        EnterDeviceScanAndReview(device, check.Name, check.Authorize);
    }

    private void AskRootCensus(string name, Action<bool> then)
    {
        var named = TerminalText.Evidence(name);
        var program = Assembly.GetEntryAssembly()?.Location;
        // The command builder gets this executable, the entry assembly and the pkexec path; null
        // means no root command can be formed.
        var ask = RootCensusCommandForTests
            ?? LanteZo.Core.State.LinuxRecoveryCensus.RootCommand;
        var command = ask(Environment.ProcessPath, program, "/usr/bin/pkexec");
        if (!CanHandOff(out var reason) || command is not { } question)
        {
            // A non-empty reason from CanHandOff is shown as it is; otherwise the message explains
            // that no root check is possible.
            StatusEvidence(reason != "" ? TerminalText.Evidence(reason)
                : "LanteZo does not scan " + named + " yet: this account cannot see every process, and pkexec is not here to check them as root."
                + " Recover from a disk image instead.");
            then(false);
            return;
        }
        // The terminal is handed to pkexec from the root directory, and the text is what the user
        // sees while the prompt runs.
        _handoff = new TerminalHandoff(question.Program, question.Arguments, "/",
            "lantezo-tui: this account cannot see every process, so pkexec asks an administrator to let LanteZo"
            + " check, as root, that no other LanteZo runs before " + named + " is scanned."
            + " Nothing is written. LanteZo returns when it is answered.")
        {
            CaptureOutput = true,
            Completed = (exit, output, failure) =>
            {
                // Only a parsed "no other LanteZo" reply lets the scan go on. A failed hand-off or
                // an unparsed reply counts as unknown and refuses, as a running LanteZo does.
                var clear = failure == null ? LanteZo.Core.State.LinuxRecoveryCensus.ParseReply(output, question.Token, exit) : (bool?)null;
                // The parsed value reads like the ordinary census: false means no other LanteZo,
                // which alone lets the scan go on; true is refused as another LanteZo running, and
                // null as unknown.
                if (clear == false) { then(true); return; }
                StatusEvidence(clear == true ? OtherLanteZoRefusal(name)
                    : "LanteZo does not scan " + named + " yet: it cannot tell whether another LanteZo is running."
                    + " The check as root was not approved or did not finish. Close other LanteZo windows and sessions, then press R again.");
                then(false);
            }
        };
        // Raising HandoffRequested lets the host run the hand-off stored in _handoff.
        HandoffRequested?.Invoke();
    }

    /// <summary>
    /// Test seam replacing LinuxRecoveryCensus.RootCommand; it takes the process path, program
    /// location and pkexec path.
    /// </summary>
    internal Func<string, string, string, (string Program, IReadOnlyList<string> Arguments, string Token)?> RootCensusCommandForTests { get; set; }

    private void EnterDeviceScanAndReview(UnixBlockDevice device, string name, bool authorize)
    {
        // The admission, held for the whole of this session's reading, before anything opens the disk.
        var enter = _paths.EnterDeviceScan;
        _ = Task.Run(() =>
        {
            IDisposable hold = null;
            string refusal = null;
            // A hold already kept from an earlier review or scan is reused; only without one is
            // the guard entered, off the UI thread since it can block.
            if (Volatile.Read(ref _deviceScanHold) is null)
            {
                try { hold = enter?.Invoke(out refusal); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { refusal = error.Message; }
                // A guard that gives neither a hold nor a reason is still treated as a refusal, so
                // the scan never goes on unguarded.
                if (hold is null && refusal is null) refusal = "This session has no machine launch guard.";
            }
            if (!_owner.TryPost(() =>
            {
                // After disposal the new hold is released at once, so the guard is not kept by a
                // dead session.
                if (_disposed) { hold?.Dispose(); return; }
                _deviceScanBusy = false;
                if (refusal != null)
                {
                    _status = "LanteZo does not scan " + name + " yet. " + refusal;
                    ReleaseDeviceScanHold();
                    Changed?.Invoke();
                    return;
                }
                // If the user left the origin panel, only the hold taken in this attempt is
                // dropped; a hold installed earlier stays with its owner.
                if (!DeviceScanOriginShown())
                {
                    hold?.Dispose();
                    DeviceScanOriginLeft();
                    Changed?.Invoke();
                    return;
                }
                // The first hold installed wins; a hold that loses the race is disposed so only
                // one is ever kept.
                if (hold != null && Interlocked.CompareExchange(ref _deviceScanHold, hold, null) != null)
                    hold.Dispose();
                lock (_scanDevices)
                {
                    if (!_scanDevices.Contains(device.Device))
                        _scanDevices.Add(device.Device);
                }
                // While a disk is held, job writes go through AdmitWritesDuringDeviceScan, so
                // nothing this session runs writes onto the scanned disk.
                _jobs.WriteAdmission = AdmitWritesDuringDeviceScan;
                _deviceScanView = new DeviceScanView(device, name, authorize);
                _page = Page.DeviceScanReview;
                Changed?.Invoke();
            }, () => hold?.Dispose()))
                hold?.Dispose();
        });
    }

    private string AdmitWritesDuringDeviceScan(IReadOnlyList<string> writes)
    {
        string[] devices;
        // The list is copied under the lock so the sharing checks run without holding it.
        lock (_scanDevices)
            devices = _scanDevices.ToArray();
        return LanteZo.Core.Jobs.DeviceScanWrites.Admit(writes, devices,
            _recovery.SharesDisk ?? LanteZo.Recovery.Unix.UnixDisks.SharesDisk,
            TerminalText.PathEvidence);
    }

    private void DeviceScanReviewKey(KeyChord key)
    {
        var view = _deviceScanView;
        if (view is null || key.Mods != KeyMods.None)
            return;
        switch (key.Key)
        {
            case "Escape":
                // Once opening has begun the device is held for the scan, so Escape only explains
                // and does not close the review.
                if (view.Opening)
                {
                    _status = FitKeys(_width,
                        "The scan is opening: the disk is held for it, and its tab opens next.", "The scan is opening; its tab opens next.");
                    return;
                }
                CloseDeviceScanReview();
                ClosePage(Page.DeviceScanReview, Page.Panels);
                _status = "Scan not started; nothing on the disk was read.";
                return;
            case "Enter":
                // Checking makes a repeated Enter do nothing while the confirmation runs.
                if (!view.Checking)
                {
                    view.Checking = true;
                    ConfirmDeviceScan(view);
                }
                return;
        }
    }

    private void CloseDeviceScanReview()
    {
        _deviceScanView = null;
        ReleaseDeviceScanHold();
    }

    // Before the scan is reported the lock belongs with the review; once it says so, the entry's Dispose owns it instead.
    private void ReleaseDeviceScanHold()
    {
        // Once a scan has opened its tab, the hold and admitted disks belong to that scan and are
        // left alone here.
        if (_deviceScanned)
            return;
        lock (_scanDevices)
            _scanDevices.Clear();
        _jobs.WriteAdmission = null;
        Interlocked.Exchange(ref _deviceScanHold, null)?.Dispose();
    }

    // The approval, where this account has one to ask for: pkexec.
    private void ConfirmDeviceScan(DeviceScanView view)
    {
        var open = _recovery.OpenDevice;
        _ = Task.Run(() =>
        {
            var device = view.Device;
            LocalHandoff.Error error = null;
            // Only a view that needs approval prompts, running this executable with --check-device
            // through LocalHandoff; a failed prompt closes the review before anything opens the
            // disk.
            if (view.Authorize && OperatingSystem.IsLinux()
                && !LocalHandoff.TryPrompt(Environment.ProcessPath, ["--check-device", device.Device], string.Empty, out error))
            {
                _owner.TryPost(() =>
                {
                    if (_disposed)
                        return;
                    CloseDeviceScanReview();
                    _status = "LanteZo did not scan " + view.Name + ": " + LocalHandoff.Message(error, view.Name);
                    Changed?.Invoke();
                }, null);
                return;
            }
            IBlockSource held;
            // A missing opener leaves held null, which StartDeviceScan refuses.
            try { held = open?.Invoke(device.Device, "read-only scan", CancellationToken.None); }
            catch (Exception openFailure) when (openFailure is IOException or UnauthorizedAccessException or LanteZo.Recovery.DeviceHeldException)
            {
                // A held device reports its own message; I/O and permission failures are described
                // through LocalHandoff.Message.
                var refusal = openFailure is LanteZo.Recovery.DeviceHeldException
                    ? "LanteZo does not scan " + TerminalText.Evidence(view.Name)
                        + ": " + TerminalText.Evidence(openFailure.Message)
                    : LocalHandoff.Message(error, view.Name);
                _owner.TryPost(() =>
                {
                    if (!_disposed)
                        RefuseDeviceScan(refusal);
                }, null);
                return;
            }
            // If the post is dropped, the opened source is disposed so the device is not left
            // open.
            _owner.TryPost(() =>
            {
                if (!_disposed)
                    StartDeviceScan(view, held);
            }, held is null ? null : () => held.Dispose());
        });
    }

    private void StartDeviceScan(DeviceScanView view, IBlockSource held)
    {
        if (held is null)
        {
            RefuseDeviceScan("LanteZo did not scan " + TerminalText.Evidence(view.Name) + ": its reader is gone. Press R on the disk again.");
            return;
        }
        // Eight tabs is the panel limit; the source is disposed before refusing, since nothing
        // will read it.
        if (_tabs[_active].Count >= 8)
        {
            held.Dispose();
            RefuseDeviceScan(FitKeys(_width,
                "The scan did not open: this panel has eight tabs. Close one, then press R on the disk again; nothing on the disk was read.",
                "Eight tabs open: close one, press R on the disk again. Nothing was read.",
                "Eight tabs open; nothing was read."));
            return;
        }
        // Opening makes Escape refuse from here on, as the device now belongs to the recovery run.
        view.Opening = true;
        // The recovery starts on the thread pool with the admission predicate, so only held disks
        // can be read through it.
        _ = Task.Run(() => _recovery.BeginDevice(view.Device.Device, view.Name, AdmittedDeviceLocation, held));
    }

    private void RefuseDeviceScan(string refusal)
    {
        CloseDeviceScanReview();
        ClosePage(Page.DeviceScanReview, Page.Panels);
        StatusEvidence(refusal);
    }

    private void OpenDeviceScan(DeviceScanView view, Location root, IBlockSource held)
    {
        _deviceScanView = null;
        ClosePage(Page.DeviceScanReview, Page.Panels);
        var device = view.Device;
        // The scan's tab records the tab it was opened from.
        var from = _active;
        var origin = _tabs[from][_tabIndex[from]];
        // _deviceScanned is set before the tab opens, so a ReleaseDeviceScanHold during OpenNewTab
        // leaves the hold with the scan; on failure the old value is restored.
        var counted = _deviceScanned;
        _deviceScanned = true;
        OpenNewTab(root, true);
        var scanTab = _tabs[from][_tabIndex[from]];
        // OpenNewTab leaves the origin selected when no tab could be added, which is read as the
        // tab limit being reached.
        if (scanTab == null || ReferenceEquals(scanTab, origin))
        {
            _deviceScanned = counted;
            // The device is released on the thread pool, and the hold is released too, unless an
            // earlier scan had already counted.
            _ = Task.Run(() => _recovery.ReleaseDevice(device.Device, held));
            ReleaseDeviceScanHold();
            _status = FitKeys(_width,
                "The scan did not open: this panel has eight tabs. Close one, then press R on the disk again.",
                "Eight tabs open: close one, press R on the disk again.",
                "Eight tabs open.");
            return;
        }
        scanTab.OpenedFrom = origin;
        _status = FitKeys(_width,
            "Reading the disk read-only; LanteZo holds it, so nothing can mount it. On a volume: Enter opens it, F5 reviews recovery to TARGET.",
            "Disk held and read-only. Volume: Enter open, F5 recover.",
            "Disk held, read-only. Enter opens a volume.");
    }

    private static QuickViewContent QuickFile(string key, string title, string path, int rows, int width, int tabStop, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows, only regular files are read, so FIFOs, sockets and devices are never
            // opened for a preview.
            var information = LanteZo.Core.FileSystem.UnixFiles.Stat(path, followLinks: false);
            if (information is not { } stat)
                return new(key, title, "The item is gone or cannot be read.", []);
            if (!stat.IsRegular)
                return new(key, title, "A FIFO, socket or device: not read.", []);
        }
        using var source = HeldContentSource.Open(path);
        var length = source.Length;
        // At most 32 KiB is read; a negative length clamps to zero and skips the read.
        var bytes = new byte[(int)Math.Min(32 * 1024L, Math.Max(0L, length))];
        var filled = bytes.Length == 0 ? 0 : source.Read(0L, bytes);
        ct.ThrowIfCancellationRequested();
        var span = bytes.AsSpan(0, filled);
        // The second argument tells the detector whether it saw the whole file.
        var guess = LanteZo.Core.Content.TextDecoding.Detect(span, filled == length);
        var size = TerminalText.Bytes(length);
        var lines = new List<(string Text, FrameTone Tone)>();
        if (guess.LooksBinary)
        {
            // Rows hold 16 bytes when the panel is at least 75 columns wide, otherwise 8. A
            // 16-byte row at offset 0x20 reads "000020", 47 characters of hex, and 16 text
            // characters, with bytes outside 32 to 126 shown as dots.
            var per = width >= 75 ? 16 : 8;
            for (var at = 0; at < filled && lines.Count < rows; at += per)
            {
                // The hex column and the text column both read this window.
                var window = span.Slice(at, Math.Min(per, filled - at)).ToArray();
                var hex = string.Join(' ', window.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
                var text = new string(window.Select(b => b is >= 32 and <= 126 ? (char)b : '.').ToArray());
                lines.Add(($"{at:X6} {hex.PadRight(per * 3 - 1)} {text}", FrameTone.Default));
            }
            return new(key, title, size + ", binary: the first bytes in hex", lines);
        }
        // Any byte-order mark found by detection is skipped before decoding.
        var decoded = guess.Encoding.GetString(span[Math.Min(guess.PreambleLength, filled)..]);
        if (filled < length)
        {
            // A line cut by the byte limit drops away.
            var cut = decoded.LastIndexOf('\n');
            // A cut at index 0 or none is left as it is, so a single long partial line still
            // shows.
            if (cut > 0)
                decoded = decoded[..cut];
        }
        foreach (var raw in decoded.Split('\n'))
        {
            if (lines.Count >= rows)
                break;
            // Carriage returns from CRLF endings are trimmed, and output stops once the rows are
            // full.
            lines.Add((TerminalText.ContentEvidence(raw.TrimEnd('\r'), null, tabStop), FrameTone.Default));
        }
        return new(key, title, size + ", text", lines);
    }
}
