/*
 * Handles panel navigation for the terminal session: sorting, tabs within a panel, back/forward
 * history, find-as-you-type, the location prompt, going home and the create-item page. Many
 * actions run in two passes. The first pass asks for a path check (WhenPanelPathAllowed,
 * WhenLocationAllowed, CheckOffLoop or WhenPathAllowed), and that check's callback calls the same
 * method again with its checked flag set. Results of asynchronous work are dropped when a
 * generation counter, the visible page, the parent folder or the active listing no longer matches.
 * Switching tabs swaps the panel's listing, back and forward lists and scroll top in the arrays
 * indexed by side.
 */
using LanteZo.Core.Commands;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Platform.Windows;
using LanteZo.Platform.Windows.Mtp;
using System.Text;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
  /// <summary>
  /// Choosing the field that is already active flips the direction. A newly chosen field starts
  /// descending for Modified and Size and ascending otherwise. Unsorted always ends ascending.
  /// </summary>
  private void ApplySort(SortField field)
  {
    var old = Active.Sort;
    // For example, pressing Size once gives descending, "largest first", and pressing it again
    // gives ascending. Switching to Extension after that gives ascending, "A to Z".
    var descending = field != SortField.Unsorted && old.Field == field
      ? !old.Descending
      : (field is SortField.Modified or SortField.Size);
    Active.Sort = old with { Field = field, Descending = descending };
    // Name, Unsorted and any other field map to "name". Unsorted never shows it, because it gets
    // its own message below.
    string noun = field switch
    {
      SortField.Extension => "extension",
      SortField.Modified => "time",
      SortField.Size => "size",
      _ => "name"
    };
    string direction = field switch
    {
      SortField.Modified => descending ? "newest first" : "oldest first",
      SortField.Size => descending ? "largest first" : "smallest first",
      SortField.Extension => descending ? "Z to A" : "A to Z",
      _ => descending ? "Z to A" : "A to Z"
    };
    _status = field == SortField.Unsorted
      ? "Using the provider's own order."
      : $"Sorted by {noun}, {direction}.";
  }

  /// <summary>
  /// Builds a listing for one side with the session's providers, IO and scratch path. The memory
  /// budget falls back to 96 MiB when none is configured.
  /// </summary>
  private ListingModel NewListing(int side)
  {
    var listing = new ListingModel(_providers, _io, _owner, _paths.ListingScratch,
      _paths.ListingMemoryBudgetBytes ?? 96L * 1024 * 1024, _indexBudget);
    // The handler captures both side and listing, so each change event reports which panel and
    // which tab's listing raised it.
    listing.Changed += (_, change) => PanelChanged(side, listing, change);
    listing.ShowHidden = _showHidden;
    return listing;
  }

  /// <summary>
  /// Starts unchecked, so the location always passes through a path check before a listing is
  /// created.
  /// </summary>
  void OpenNewTab(Location? requested = null) => OpenNewTab(requested, pathChecked: false);

  /// <summary>The second half can be reached only after the packed-session path has a verdict.</summary>
  void OpenNewTab(Location? requested, bool pathChecked)
  {
    // Each panel holds at most eight tabs; a ninth request only sets the status.
    if (_tabs[_active].Count >= 8)
    {
      _status = "This panel supports at most eight open tabs.";
      return;
    }
    var location = requested ?? Active.Location;
    if (location is null) { _status = "The new tab needs an available local or remote folder."; return; }
    // File system and in-archive locations are checked through their outer path. A file system
    // location must also still be an ordinary directory, and the extra check returns null to
    // accept or a message to refuse. Archive locations get no extra check.
    if (!pathChecked) {
      string? outer = location.IsFileSystem || InArchiveLocation(location)
        ? OuterPath(location) : null;
      if (outer is not null) {
        WhenPanelPathAllowed(outer, () => OpenNewTab(location, pathChecked: true),
          "The new tab needs an available local or remote folder.",
          location.IsFileSystem
            ? () => TerminalLocalFacts.IsOrdinaryDirectory(location.Path)
              ? null : "The new tab needs an available local or remote folder."
            : null);
        return;
      }
    }
    // Other locations, or ones without an outer path, go through WhenLocationAllowed with the
    // panel's current state. Both branches come back here with pathChecked set.
    if (!pathChecked) {
      WhenLocationAllowed(location, PanelAsNow(), () => OpenNewTab(location, pathChecked: true),
        "The new tab needs an available local or remote folder.");
      return;
    }
    var listing = NewListing(_active);
    // The listing belongs to no tab yet, so it is disposed here if Load throws, before the
    // exception is rethrown.
    try { listing.Load(location); }
    catch { listing.Dispose(); throw; }
    // The new tab goes right after the current one. For example, at index 1 of 3 tabs it is
    // inserted at 2, and the status reads "Opened tab 3/4".
    int position = _tabIndex[_active] + 1;
    _tabs[_active].Insert(position, new(listing));
    ActivateTab(position);
    StatusEvidence($"Opened tab {position + 1}/{_tabs[_active].Count}: " + ShownLocationPath(location));
  }

  /// <summary>
  /// Opens the focused folder in a new tab. The ".." entry opens the parent instead. Non-containers
  /// and containers flagged with an open error are refused.
  /// </summary>
  void OpenFocusedInNewTab()
  {
    if (Active.Location is not { } current
      || Active.Provider is not { } provider
      || !Active.TryGetFocused(out var focused)
      || !focused.IsContainer
      || focused.Has(EntryFlags.ContainerOpenError))
    { _status = "Focus an ordinary folder to open it in a new tab."; return; }

    Location? location = focused.Kind == EntryKind.DirectoryUp
      ? provider.GetParent(current)
      : provider.GetChildLocation(current, focused);
    if (location is null) { _status = "The focused folder is unavailable."; return; }
    OpenNewTab(location);
  }

  /// <summary>
  /// The count is added before the modulo so a step back from the first tab wraps. For example,
  /// index 0 of 3 with delta -1 gives (0+3-1)%3 = 2.
  /// </summary>
  void StepTab(int delta)
  {
    int count = _tabs[_active].Count;
    if (count < 2) { _status = "This panel has one tab. Ctrl+T opens another."; return; }
    ActivateTab((_tabIndex[_active] + count + delta) % count);
    StatusEvidence($"Tab {_tabIndex[_active] + 1}/{count}: " +
      (Active.Location is { } location ? ShownLocationPath(location, Active.Provider) : ""));
  }

  /// <summary>
  /// Choosing the tab that is already active does nothing, so the watch is not stopped and
  /// restarted.
  /// </summary>
  void ActivateTab(int index)
  {
    int side = _active;
    if (index == _tabIndex[side]) return;
    // Find and watching are stopped before _panels is swapped, while the outgoing listing is still
    // in place.
    CancelPanelFind();
    StopWatchingActivePanel();
    // The outgoing tab's scroll top is saved before the incoming tab's listing, history lists and
    // top are loaded into the per-side arrays.
    _tabs[side][_tabIndex[side]].Top = _top[side];
    _tabIndex[side] = index;
    var tab = _tabs[side][index];
    _panels[side] = tab.Listing;
    _back[side] = tab.Back;
    _forward[side] = tab.Forward;
    _top[side] = tab.Top;
    WatchActivePanel();
    // A ready listing is refreshed at once. Any other state marks the folder dirty for later
    // handling.
    if (tab.Listing.State == ListingState.Ready) tab.Listing.Refresh();
    else _folderDirty = true;
  }

  /// <summary>
  /// Refuses to close the last tab in a panel. Also refuses while any entry in _origins names this
  /// tab's listing as its first item.
  /// </summary>
  void CloseActiveTab()
  {
    var tabs = _tabs[_active];
    if (tabs.Count == 1) { _status = "Each panel keeps one tab open."; return; }
    var closing = tabs[_tabIndex[_active]];
    if (_origins.Values.Any(origin => origin.Item1 == closing.Listing))
    { _status = "This tab owns a transfer. Close it after that job retires."; return; }
    int current = _tabIndex[_active];
    // The right neighbour is chosen unless the closing tab is last, in which case the left one is.
    int next = current == tabs.Count - 1 ? current - 1 : current + 1;
    // The neighbour is activated before removal, so the closing listing is no longer the panel's
    // listing when it goes. For tabs [A,B,C] closing B, index 2 becomes active, B is removed and
    // the index drops to 1. When closing C, index 1 stays.
    ActivateTab(next);
    tabs.RemoveAt(current);
    if (_tabIndex[_active] > current) _tabIndex[_active]--;
    // Archive views and the listing are released only after the tab is out of the list.
    closing.CloseArchiveViews();
    closing.Listing.Dispose();
    _status = $"Closed tab. This panel has {tabs.Count} open.";
  }

  /// <summary>
  /// Records the location with the focused name. The ".." entry records no name, so a later return
  /// does not try to refocus it.
  /// </summary>
  PanelVisit CaptureVisit()
  {
    string? focus = Active.TryGetFocused(out var current) && current.Kind != EntryKind.DirectoryUp
      ? current.Name : null;
    return new(Active.Location, focus);
  }

  /// <summary>
  /// History is capped at 64 visits; the oldest is dropped first.
  /// </summary>
  static void PushVisit(List<PanelVisit> history, PanelVisit visit)
  {
    history.Add(visit);
    if (history.Count > 64) history.RemoveAt(0);
  }

  /// <summary>
  /// Navigating to the location already shown only refocuses and refreshes it. No history entry is
  /// added and forward history is kept.
  /// </summary>
  void NavigateActive(Location location, string? focusName = null)
  {
    AwaitServer(location, ListingRuns(Active));
    if (Active.Location == location)
    {
      if (focusName is not null) Active.FocusName(focusName);
      Active.Refresh();
      return;
    }
    // A real move records where the panel was and clears forward history, because a new branch
    // replaces it.
    if (Active.Location is not null) PushVisit(_back[_active], CaptureVisit());
    _forward[_active].Clear();
    Active.Load(location, focusName);
    _top[_active] = 0;
    PruneArchiveViews(location);
    BeginArchiveRead(location);
    WatchActivePanel();
  }

  void StepHistory(bool forward) => StepHistory(forward, visitChecked: false);

  /// <summary>
  /// The go list supplies the target (its last entry) and the remember list receives the current
  /// view. Forward and back swap roles with direction.
  /// </summary>
  void StepHistory(bool forward, bool visitChecked)
  {
    var go = forward ? _forward[_active] : _back[_active];
    var remember = forward ? _back[_active] : _forward[_active];
    if (go.Count == 0 || Active.Location is null)
    { _status = forward ? "No next location in this panel." : "No previous location in this panel."; return; }
    var visit = go[^1];
    // Mounted locations with an outer path are checked asynchronously. Other locations use the
    // synchronous LocationRefusalShown below.
    if (!visitChecked && OuterPath(visit.Location) is { } outer && Mounted(visit.Location))
    {
      var location = visit.Location;
      string unavailable = "History location unavailable: ";
      var paths = _paths;
      var asNow = PanelAsNow();
      string checking = "Checking " + TerminalText.PathEvidence(outer) + "…";
      StatusEvidence(checking);
      // The generation is stored as the checker that owns the "Checking…" status, and
      // DroppedFromStatus receives it with that text.
      var generation = _checkingShownBy = _pathCheck + 1;
      this.CheckOffLoop(outer,
        () =>
        {
          // The check returns null to accept, a refusal message, or "" when the path exists but is
          // not an ordinary directory (file system) or an ordinary file (archive outer path). The
          // message shown for "" is the location path.
          string? refusal = paths.RefusalShown(outer);
          return refusal is not null ? refusal
            : !(location.IsFileSystem ? TerminalLocalFacts.IsOrdinaryDirectory(location.Path)
                                      : TerminalLocalFacts.IsOrdinaryFile(outer))
            ? "" : null;
        },
        () => asNow() && (forward ? _forward[_active] : _back[_active]) == go && go.Count > 0
          && Object.ReferenceEquals(go[^1], visit),
        refusal =>
        {
          if (refusal is not null)
            StatusEvidence(unavailable + (refusal.Length > 0 ? refusal
              : ShownLocationPath(location)));
          else StepHistory(forward, visitChecked: true);
        },
        message => StatusEvidence(unavailable + message.Shown),
        () => DroppedFromStatus(generation, checking));
      return;
    }
    if (!visitChecked && LocationRefusalShown(visit.Location) is { } refusal)
    { StatusEvidence("History location unavailable: " + refusal); return; }
    // The visit leaves the go list only after all checks pass, so a refused step keeps history
    // intact.
    go.RemoveAt(go.Count - 1);
    PushVisit(remember, CaptureVisit());
    Active.Load(visit.Location, visit.FocusName);
    _top[_active] = 0;
    PruneArchiveViews(visit.Location);
    BeginArchiveRead(visit.Location);
    WatchActivePanel();
    StatusEvidence((forward ? "Forward to " : "Back to ") + ShownLocationPath(visit.Location));
  }

  // ------------------------------------------------------------------ page editors

  void PanelFindKey(KeyChord key, string text)
  {
    // Escape aborts the jump in flight. It returns focus to the origin row when the find belongs
    // to the active listing and that row is non-negative, then closes find.
    if (key == new KeyChord("Escape"))
    {
      CancelPanelJump();
      if (_panelFindListing == Active && PanelFindOriginRow(Active) is { } origin and >= 0)
        Active.SetFocus(origin);
      CancelPanelFind();
      _page = Page.Panels;
    }
    else if (key == new KeyChord("Enter"))
    {
      CancelPanelJump();
      // The search already followed each typed character; Enter accepts the typed pattern itself.
      _page = Page.Panels;
      // Leaving the page comes first, so even an empty pattern returns to the panels.
      if (FieldText.Length == 0) { _status = "Enter a name fragment to find."; return; }
      _panelFindPattern = FieldText;
      // When the focused name already contains the pattern (ignoring case), it is only reported as
      // found. Otherwise a forward find starts from the focus.
      if (Active.TryGetFocused(out var current) && current.Name.Contains(FieldText, StringComparison.OrdinalIgnoreCase))
        StatusEvidence($"Found {TerminalText.NameEvidence(current.Name)}   {FindAgainKeys}");
      else StartPanelFind(forward: true);
    }
    else { var before = FieldText; Edit(key, text); if (FieldText != before) JumpToTyped(); }
  }

  /// <summary>
  /// Each change cancels the previous jump and clears any "not found" problem. Jumps run only while
  /// the find's listing is still the active one.
  /// </summary>
  void JumpToTyped()
  {
    CancelPanelJump();
    _panelFindProblem = null;
    string typed = FieldText;
    var listing = _panelFindListing;
    if (listing is null || listing != Active) return;
    // Erasing the whole pattern returns focus to the origin row instead of searching.
    if (typed.Length == 0)
    {
      if (PanelFindOriginRow(listing) is { } origin and >= 0) listing.SetFocus(origin);
      return;
    }
    // The pre-incremented generation marks this pass. Any older pass still posted fails the
    // generation check when it arrives.
    StartPanelJump(listing, typed, ++_panelJumpGeneration, prefix: true);
  }

  /// <summary>One search pass. The name comparisons run inside the listing, without materialising
  /// any of its names; the result arrives on the interface thread and may be superseded.</summary>
  void StartPanelJump(ListingModel listing, string typed, int generation, bool prefix)
  {
    // The new token source is stored as the current jump's stop before the search starts, so
    // CancelPanelJump can cancel it.
    var source = _panelJumpStop = new CancellationTokenSource();
    Task<ListingModel.VisibleSearchResult> pending;
    try
    {
      // The search starts at the origin row, clamped to 0, and moves forward. Prefix mode matches
      // names that start with the typed text; otherwise names that contain it. Both ignore case.
      pending = listing.FindVisibleAsync(Math.Max(0, PanelFindOriginRow(listing)), forward: true,
        prefix ? name => name.StartsWith(typed.AsSpan(), StringComparison.OrdinalIgnoreCase)
               : name => name.Contains(typed.AsSpan(), StringComparison.OrdinalIgnoreCase),
        source.Token);
    }
    catch (Exception caught) when (caught is not OutOfMemoryException)
    {
      // When the search cannot even start, its source is released here, because no receiver will
      // own it.
      _panelJumpStop = null;
      source.Dispose();
      return;
    }
    _ = ReceivePanelJumpAsync(pending, listing, typed, generation, prefix, source);
  }

  /// <summary>
  /// Prefers the origin name's current visible row, so the origin survives re-sorting or reloads.
  /// It falls back to the saved row when there is no name or the name is no longer visible.
  /// </summary>
  int PanelFindOriginRow(ListingModel listing)
  {
    var (name, row) = _panelFindOrigin;
    if (name is not null)
    {
      int storeIndex = listing.FindStoreIndex(name);
      if (storeIndex >= 0 && listing.GetVisibleIndex(storeIndex) is { } visible and >= 0)
        return visible;
    }
    return row;
  }

  async Task ReceivePanelJumpAsync(Task<ListingModel.VisibleSearchResult> pending,
    ListingModel listing, string typed, int generation, bool prefix, CancellationTokenSource stop)
  {
    ListingModel.VisibleSearchResult? found = null;
    // A failed or cancelled search becomes a null result, which the posted step ignores.
    try { found = await pending.ConfigureAwait(false); }
    catch (Exception caught) when (caught is not OutOfMemoryException) { found = null; }
    if (!_owner.TryPost(() =>
        {
          try
          {
            // Clears the stored source only if it is still this pass's, so a newer pass's source
            // is not lost.
            if (Object.ReferenceEquals(_panelJumpStop, stop)) _panelJumpStop = null;
            // The result is dropped after disposal, after a generation change (typing or Escape),
            // when the find page is hidden, or when another listing is active.
            if (_disposed || found is null || generation != _panelJumpGeneration
                || VisiblePage != Page.PanelFind || Active != listing)
              return;
            // A result computed over an outdated listing is re-run with the same generation. A
            // prefix miss falls back to a contains search; for example "re" may then focus "Core".
            // Only a contains miss reports a problem.
            if (!found.IsCurrent) StartPanelJump(listing, typed, generation, prefix);
            else if (found.Row >= 0) listing.SetFocus(found.Row);
            else if (prefix) StartPanelJump(listing, typed, generation, prefix: false);
            else _panelFindProblem = "No visible name contains " + TerminalText.NameEvidence(typed);
            Changed?.Invoke();
          }
          finally { stop.Dispose(); }
        }, stop.Dispose)) stop.Dispose();
  }

  /// <summary>Escape: no later search is to accept into the origin, whether already posted or not.</summary>
  void CancelPanelJump()
  {
    // Bumping the generation rejects results that are already queued. Cancelling the token stops a
    // search still running.
    _panelJumpGeneration++;
    CancelWork(_panelJumpStop);
    _panelJumpStop = null;
  }

  void LocationKey(KeyChord key, string text)
  {
    if (key == new KeyChord("Escape")) _page = Page.Panels;
    else if (key == new KeyChord("Enter"))
    {
      // The page closes before parsing, so any refusal shows on the panels' status line.
      _page = Page.Panels;
      try
      {
        string path = FieldText;
        if (path.Length == 0) throw new IOException("Enter an existing directory or remote address.");
        // When the MTP provider is registered, exactly "mtp:" lists devices. Any longer "mtp:"
        // path is refused, because storages are reached by navigating from that list.
        if (_providers.IsRegistered("mtp") && path.Equals("mtp:", StringComparison.OrdinalIgnoreCase))
        {
          NavigateActive(MtpProvider.Devices);
          _history.Remember("location", "mtp:");
          _status = "Phones and cameras: Enter browses; F3 views; F5 copies files to a local TARGET.";
          return;
        }
        if (_providers.IsRegistered("mtp")
          && path.StartsWith("mtp:", StringComparison.OrdinalIgnoreCase))
          throw new IOException("Use mtp: to list devices, then Enter to navigate their storages.");
        // On Windows, the registry parser handles "reg:" paths, and relative paths typed while the
        // panel is already inside the registry. A fully qualified file path typed there falls
        // through to the local handling.
        if (OperatingSystem.IsWindows()
          && (path.StartsWith("reg:", StringComparison.OrdinalIgnoreCase)
            || Active.Location?.Scheme == "reg"
            && !Path.IsPathFullyQualified(path)))
        {
          var registryProvider = new WindowsRegistryProvider();
          if (registryProvider.TryParse(path, Active.Location, out var registryLocation)
            && registryLocation is not null)
          {
            NavigateActive(registryLocation);
            _history.Remember("location", path);
            StatusEvidence("Opened " + TerminalText.BarePathEvidence(
              registryProvider.GetDisplayPath(registryLocation)) + (RegistryHkcuWritable(registryLocation)
                ? "; F7 key, T value, F2 rename, F4 edit, F8 delete." : "; this root is read-only in the terminal."));
            return;
          }
          throw new IOException("Use reg: from a local panel, or a full HKCU/HKLM/HKU/HKCR/HKCC key path within Registry.");
        }
        // Any "://" path is treated as remote. A user-info part holding ':' (an embedded password)
        // empties the field before the path is refused.
        if (path.Contains("://", StringComparison.Ordinal))
        {
          if (_remote is null) throw new IOException("Remote connections require an installed Unix terminal host.");
          if (!Uri.TryCreate(path, UriKind.Absolute, out var uri) || uri.UserInfo.Contains(':'))
          { _field.Set("", 4096); throw new IOException("Use a valid remote address without an embedded password; LanteZo asks privately."); }
          if (!_remote.TryParse(path, Active.Location, out var remoteLocation) || remoteLocation is null)
            throw new IOException("Use sftp://, sftp+agent://, ftpes://, ftps:// or ftp:// with a host and optional path.");
          NavigateActive(remoteLocation);
          _history.Remember("location", path.Trim());
          StatusEvidence((path.TrimStart().StartsWith("sftp+agent://", StringComparison.OrdinalIgnoreCase)
            ? "Connecting with SSH agent to " : "Connecting to ")
            + TerminalText.BarePathEvidence(_remote.Provider.GetDisplayPath(remoteLocation)));
          return;
        }
        // Relative paths are accepted only while the panel shows a file system folder. That is
        // also what makes Active.Location non-null when resolving them below.
        if ((Active.Location is null || !Active.Location.IsFileSystem) && !Path.IsPathFullyQualified(path))
          throw new IOException("Enter an absolute local path, or a full remote address.");
        string home = HomeFolder();
        // Expands a leading tilde. For example, with home "/home/u", "~/docs" becomes
        // "/home/u/docs" and "~" alone becomes "/home/u".
        if (home.Length > 0 && (path == "~" || path.StartsWith("~/", StringComparison.Ordinal)
          || OperatingSystem.IsWindows() && path.StartsWith("~" + Path.DirectorySeparatorChar, StringComparison.Ordinal)))
          path = Path.Join(home, path[1..].TrimStart('/', Path.DirectorySeparatorChar));
        // Relative input is resolved against the current folder; for example, "sub/.." resolves
        // back to that folder.
        string target = Path.IsPathFullyQualified(path) ? Path.GetFullPath(path)
          : Path.GetFullPath(path, Active.Location!.Path);
        GoToCheckedLocalFolder(target, remember: true);
      }
      catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or ArgumentException)
      { _status = "Location unchanged: " + caught.Message; }
    }
    else if (PromptKey("location", key, Completes.Folders) == PromptOutcome.Unhandled)
      Edit(key, text);
  }

  /// <summary>
  /// A test override, when set, replaces the profile folder.
  /// </summary>
  string HomeFolder() => HomeForTests ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

  /// <summary>
  /// Checks the path off the interface loop and navigates only on a null refusal. A path that is
  /// not an ordinary directory is refused. The result is used only if PanelAsNow still holds.
  /// </summary>
  void GoToCheckedLocalFolder(string path, bool remember)
  {
    PathUtil.RefuseAmbiguousUnixName(path);
    var paths = _paths;
    var asNow = PanelAsNow();
    string checking = "Checking " + TerminalText.PathEvidence(path) + "…";
    StatusEvidence(checking);
    // Same ownership of the "Checking…" status as in StepHistory.
    var generation = _checkingShownBy = _pathCheck + 1;
    this.CheckOffLoop(path,
      () => paths.RefusalShown(path)
        ?? (TerminalLocalFacts.IsOrdinaryDirectory(path) ? null
          : TerminalText.Evidence("The location is not an existing ordinary directory.")),
      asNow,
      refusal =>
      {
        if (refusal is not null) { StatusEvidence("Location unchanged: " + refusal); return; }
        NavigateActive(Location.FileSystem(path));
        // Only paths typed into the prompt are remembered; GoHome passes false.
        if (remember) _history.Remember("location", path);
        StatusEvidence("Opened " + TerminalText.PathEvidence(path));
      },
      message => StatusEvidence("Location unchanged: " + message.Shown),
      () => DroppedFromStatus(generation, checking));
  }

  void GoHome()
  {
    CancelPanelFind();
    string home = HomeFolder();
    // An empty profile path means there is no home folder, and nothing is checked.
    if (string.IsNullOrEmpty(home)) { _status = "Location unchanged: this account has no home folder."; return; }
    try { GoToCheckedLocalFolder(Path.GetFullPath(home), remember: false); }
    catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or ArgumentException)
    { _status = "Location unchanged: " + caught.Message; }
  }


  // ------------------------------------------------------------------ F7

  void OpenCreateItem(JobKind kind) => OpenCreateItem(kind, pathChecked: false);

  /// <summary>
  /// Inside an archive only folder creation is offered, through the archive path. Outside one, the
  /// parent must be a file system folder that passes the panel path check.
  /// </summary>
  void OpenCreateItem(JobKind kind, bool pathChecked)
  {
    if (InArchive(Active)) { if (kind == JobKind.CreateDirectory) OpenArchiveFolder(); else RefuseInArchive(); return; }
    if (ExitPending()) return;
    if (Active.Location is not { IsFileSystem: true } parent)
    { _status = "Open an ordinary folder in the private fixture before creating an item."; return; }
    if (!pathChecked) {
      WhenPanelPathAllowed(parent.Path, () => OpenCreateItem(kind, pathChecked: true),
        "Open an ordinary folder in the private fixture before creating an item.");
      return;
    }
    // A new generation invalidates evidence from any earlier opening of the page.
    int generation = ++_createGeneration;
    _createParent = parent;
    _createKind = kind;
    _createEvidence = null;
    _createProblem = null;
    // The field starts empty and holds at most 255 characters. Byte length is checked separately
    // on submit.
    _field.Set("", 255, 0);
    _page = Page.CreateItem;
    // The inspection is one short thread-pool job; the answer arrives on the interface thread and
    // is dropped if Escape, disposal or another folder won in the meantime.
    _ = ReceiveCreateEvidenceAsync(_io.RunOwned(PathUtil.GetDeviceKey(parent.Path), IoPriority.Foreground,
      ct => DestinationPathReview.Capture(parent.Path, _jobs.FileOperations, ct.ThrowIfCancellationRequested),
      CancellationToken.None), parent, generation);
  }

  async Task ReceiveCreateEvidenceAsync(Task<DestinationPathReview> pending,
    Location parent, int generation)
  {
    DestinationPathReview? evidence = null;
    string? problem = null;
    try { evidence = await pending.ConfigureAwait(false); }
    catch (Exception caught) when (caught is not OutOfMemoryException) { problem = caught.Message; }
    _owner.TryPost(() =>
    {
      // Evidence is dropped when the page is closed or reopened, the session is disposed, or the
      // parent changed.
      if (_disposed || !IsLive(Page.CreateItem) || generation != _createGeneration
        || _createParent != parent)
        return;
      _createEvidence = evidence;
      // A failure sets a problem and leaves evidence null. A success keeps any existing problem,
      // for example one set by an earlier submit.
      _createProblem = problem ?? _createProblem;
      Changed?.Invoke();
    });
  }

  void CreateItemKey(KeyChord key, string text)
  {
    if (key == new KeyChord("Escape")) CloseCreateItem();
    else if (key == new KeyChord("Enter")) SubmitCreateItem();
    else if (Edit(key, text)) { _createProblem = null; }
  }

  void SubmitCreateItem() => SubmitCreateItem(pathChecked: false);

  void SubmitCreateItem(bool pathChecked)
  {
    // When acceptance is blocked, only the flag is set, and submission waits.
    if (!CanAccept) { _sizeBlockedApproval = true; return; }
    // The path check runs only for a name that already validates and once evidence has arrived.
    // Otherwise the locked pass below reports the problem or returns.
    if (!pathChecked && _createParent is { } createParent && _createEvidence is not null
        && PathUtil.ValidateNewName(FieldText) is null && TerminalText.ControlNameProblem(FieldText) is null)
    {
      string typed = FieldText;
      int generation = _createGeneration;
      WhenPathAllowed(Path.Join(createParent.Path, typed),
        () => _createGeneration == generation && VisiblePage == Page.CreateItem
          && FieldText == typed,
        () => SubmitCreateItem(pathChecked: true),
        null, null,
        new ProblemLine(() => _createProblem, value => _createProblem = value));
      return;
    }
    lock (_admission)
    {
      // Submission returns silently during exit or loss of the foreground, before evidence
      // arrives, or when the panel has left the parent folder.
      if (_exitWhenIdle || _foregroundLost || _createParent is not { } parent
        || _createEvidence is not { } evidence
        || Active.Location != parent) return;
      string typed = FieldText;
      string? name = PathUtil.ValidateNewName(typed) ?? TerminalText.ControlNameProblem(typed);
      // The limit is in UTF-8 bytes. For example, 100 characters of three bytes each make 300
      // bytes and are refused, even though the field allows 255 characters.
      if (name is null && Encoding.UTF8.GetByteCount(typed) > 255)
        name = "This Linux filesystem accepts at most 255 UTF-8 bytes in one name.";
      if (name is not null) { _createProblem = name; return; }
      try
      {
        // The job carries the captured review as the expected destination, for comparison when it
        // runs.
        var job = _jobs.Submit(new JobRequest
        {
          Kind = _createKind, Destination = parent, NewName = typed,
          ExpectedDestinationPath = evidence
        });
        _status = job.ShortId + " " + (_createKind == JobKind.CreateDirectory
          ? "folder" : "empty file") + " creation accepted - F12 opens Operations";
        CloseCreateItem();
      }
      catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or InvalidOperationException)
      { _createProblem = caught.Message; }
    }
  }

  void CloseCreateItem()
  {
    // Bumping the generation makes any late evidence or path-check result for this page stale.
    _createGeneration++;
    _createParent = null;
    _createEvidence = null;
    _createProblem = null;
    _sizeBlockedApproval = false;
    ClosePage(Page.CreateItem, Page.Panels);
  }

}
