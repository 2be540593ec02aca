namespace LanteZo.Terminal;

using System.Collections.Generic;
using System.Linq;
using LanteZo.Themes;

/// <summary>A <see cref="ThemeTokens"/> set resolved, checked and painted.</summary>
/// <remarks>
/// <para>Resolve, nudge and gate each role's colour against every page it may land on. Fall back and
/// say so: each fallback records the final resolution (<see cref="Resolution"/>).</para>
/// <para>Paint every role from that resolution onto the page, the status line and the key row, then
/// gate the status line and key row inks against their own surfaces.</para>
/// </remarks>
internal sealed class PaintedTheme
{
    /// <summary>
    /// Once the constructor ends, this holds a style for every TerminalRole.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<TerminalRole, RoleStyle> _page = new();
    private readonly System.Collections.Generic.Dictionary<TerminalRole, RoleStyle> _status = new();
    private readonly System.Collections.Generic.Dictionary<TerminalRole, RoleStyle> _keyRow = new();

    private readonly System.Collections.Generic.Dictionary<string, string> _resolution =
        new(System.StringComparer.Ordinal);

    private readonly System.Collections.Generic.Dictionary<TerminalRole, Rgb> _fileTypes = new();

    internal PaintedTheme(ThemeTokens tokens)
    {
        Tokens = tokens;
        var window = ThemeColor.ParseArgb(tokens.Window).Item2;
        Page = ThemeColor.Opaque(tokens.Panel, window);
        TargetPage = ThemeColor.Opaque(tokens.PanelInactive, window);
        StatusPage = ThemeColor.Opaque(tokens.StatusBackground, window);
        KeyRowPage = ThemeColor.Opaque(tokens.KeyBarBackground, window);
        var pages = new[] { Page, TargetPage };

        // Tokens are flattened over the list page, even those later gated against TargetPage.
        Rgb Resolve(string hex) => ThemeColor.Opaque(hex, Page);

        bool passes(Rgb color, double gate) => pages.All(page => ThemeColor.Contrast(color, page) >= gate);

        Body = Resolve(tokens.Text);

        // A state ink clears 4.5 on every page, is nudged away from the text, and still clears 4.5.
        (Rgb Color, string Name)? resolveState(Rgb color, string name)
        {
            if (!passes(color, 4.5))
            {
                return null;
            }

            // The nudge is given only the list page, so its result is checked again against both
            // pages. A candidate that fails either check yields null, and the caller moves to its
            // next choice.
            if (ThemeColor.Nudge(color, Body, Page, 0.105, 4.5) is not { } nudged || !passes(nudged, 4.5))
            {
                return null;
            }

            // The recorded name carries the hex only when the nudge moved the colour.
            return (nudged, nudged == color ? name : $"{name} nudged {nudged.Hex}");
        }

        bool asciiKeys = tokens.UseFlatChrome;
        // With flat chrome, the bar is the active accent carrying the window colour. Otherwise it
        // is the focus background carrying the focus text, flattened over that background.
        var (cursorBar, cursorBarOn, cursorBarName) = asciiKeys
            ? (Resolve(tokens.ActiveAccent), Resolve(tokens.Window), "ActiveAccent")
            : (Resolve(tokens.FocusBackground),
                ThemeColor.Opaque(tokens.FocusText, Resolve(tokens.FocusBackground)),
                "FocusBackground");
        var focusEdge = Resolve(tokens.FocusBorder);
        var reverseRow = false;

        // The bar is a component, so it needs 3:1 on both pages. Its text needs 4.5 on the bar
        // itself.
        if (passes(cursorBar, 3.0) && ThemeColor.Contrast(cursorBarOn, cursorBar) >= 4.5)
        {
            CursorBackground = cursorBar;
            CursorText = cursorBarOn;
            _resolution["cursor bar"] = cursorBarName;
        }
        else if (passes(focusEdge, 3.0) && ThemeColor.Contrast(ThemeColor.OnColor(focusEdge), focusEdge) >= 4.5)
        {
            CursorBackground = focusEdge;
            CursorText = ThemeColor.OnColor(focusEdge);
            _resolution["cursor bar"] = "FocusBorder";
        }
        else
        {
            CursorBackground = Body;
            CursorText = Page;
            // In this case the cursor bar becomes reverse bold body text. CursorBackground is set
            // to Body so that the later DeltaE checks against the cursor bar compare with the
            // colour the reversed row shows. Those checks cover the marked band, the search hit,
            // the changed byte and the selection bands.
            reverseRow = true;
            _resolution["cursor bar"] = "reverse";
        }

        // Secondary: the first of TextMuted, TextDim, then the primary text.
        Rgb? secondaryColor = null;
        foreach (var (token, name) in new[] { (tokens.TextMuted, "TextMuted"), (tokens.TextDim, "TextDim") })
        {
            var candidate = Resolve(token);
            // A candidate must clear 4.5 on both pages and stand apart from the text. If neither
            // token does, secondary roles use the text and the resolution records "Text".
            if (!pages.All(p => ThemeColor.Contrast(candidate, p) >= 4.5) || !Gates.Apart(candidate, Body))
            {
                continue;
            }

            secondaryColor = candidate;
            _resolution["secondary"] = name;
            break;
        }

        if (secondaryColor is null)
        {
            _resolution["secondary"] = "Text";
        }

        var secondary = secondaryColor ?? Body;
        var pathLabel = Resolve(tokens.HeaderText);
        // The path needs both contrast and distance from the text. The column header at labelInk
        // needs only contrast.
        var pathFgOk = pages.All(p => ThemeColor.Contrast(pathLabel, p) >= 4.5) && Gates.Apart(pathLabel, Body);
        _resolution["path and location"] = pathFgOk ? "HeaderText" : "Text";

        // The marked tier: TextMarked on the MarkedBackground band, else the first of TextMarked,
        // Warning and Progress that resolves as a state ink, else bold.
        Rgb? markedFg = null;
        Rgb? markedBg = null;
        var markedBand = Resolve(tokens.MarkedBackground);
        var markedBody = ThemeColor.Opaque(tokens.TextMarked, markedBand);
        // At 1.365 on both pages the band reads as a fill. It must also stand off the cursor bar,
        // and TextMarked must clear 4.5 on it.
        if (pages.All(p => ThemeColor.Contrast(markedBand, p) >= 1.365)
            && ThemeColor.DeltaE(markedBand, CursorBackground) >= 0.105
            && ThemeColor.Contrast(markedBody, markedBand) >= 4.5)
        {
            markedFg = markedBody;
            markedBg = markedBand;
            _resolution["marked"] = "TextMarked on MarkedBackground";
        }
        else
        {
            // When the marked pair fails, the Warning and Progress inks are borrowed in this
            // order.
            foreach (var (token, name) in new[]
                     {
                         (tokens.TextMarked, "TextMarked"),
                         (tokens.Warning, "Warning"),
                         (tokens.Progress, "Progress"),
                     })
            {
                if (resolveState(Resolve(token), name) is not { } candidate)
                {
                    continue;
                }

                markedFg = candidate.Color;
                _resolution["marked"] = candidate.Name;
                break;
            }

            if (markedFg is null)
            {
                _resolution["marked"] = "bold";
            }
        }

        var marked = markedFg ?? Body;
        var warningResolved = resolveState(Resolve(tokens.Warning), "Warning");
        _resolution["warning"] = warningResolved?.Name ?? "bold";
        WarningColor = warningResolved?.Color;
        var errorResolved = resolveState(Resolve(tokens.Error), "Error");
        // The error stays an ink only when it resolves as a state ink and stands 0.105 apart from
        // the marked ink. When a warning ink exists, it must stand apart from that too. Otherwise
        // the error is drawn as a chip. When the marked tier fell to bold, the marked ink compared
        // here is the body.
        var errorIsInk =
            errorResolved is { } unchipped && ThemeColor.DeltaE(unchipped.Color, marked) >= 0.105
                                           && (warningResolved is not { } w
                                               || ThemeColor.DeltaE(unchipped.Color, w.Color) >= 0.105);
        ErrorAsChip = !errorIsInk;
        // errorIsInk implies that errorResolved has a value.
        ErrorColor = errorIsInk ? errorResolved!.Value.Color : null;
        _resolution["error"] = errorIsInk ? errorResolved!.Value.Name : "chip";
        var successResolved = resolveState(Resolve(tokens.Success), "Success");
        _resolution["success"] = successResolved?.Name ?? "Text";

        // File-type inks must stand apart from the state inks; each type takes the first of its
        // tokens that passes, and records a token that yielded to a state ink.
        var states = new List<Rgb>();
        if (warningResolved is { } warningState)
        {
            states.Add(warningState.Color);
        }

        if (errorIsInk)
        {
            states.Add(errorResolved!.Value.Color);
        }

        foreach (var (type, fallback) in new (TerminalRole, (string, string)[])[]
                 {
                     (TerminalRole.Folder,
                         new[] { (tokens.TextDirectory, "TextDirectory"), (tokens.FolderIcon, "FolderIcon") }),
                     (TerminalRole.Link, new[] { (tokens.TextLink, "TextLink") }),
                     (TerminalRole.Archive, new[] { (tokens.TextArchive, "TextArchive") }),
                     (TerminalRole.Program, new[] { (tokens.TextExecutable, "TextExecutable") }),
                     (TerminalRole.Compressed, new[] { (tokens.TextCompressed, "TextCompressed") }),
                     (TerminalRole.Encrypted, new[] { (tokens.TextEncrypted, "TextEncrypted") }),
                 })
        {
            // The name stays "marker" when no token passes. A token that clashed with a state ink
            // leaves "(name yields)" unless a later token in the list is taken.
            var marker = "marker";
            foreach (var (token, name) in fallback)
            {
                var color = Resolve(token);
                if (!passes(color, 4.5)
                    || ThemeColor.Nudge(color, Body, Page, 0.084, 4.5) is not { } nudged
                    || !passes(nudged, 4.5))
                {
                    continue;
                }

                if (states.Any(state => ThemeColor.DeltaE(nudged, state) < 0.105))
                {
                    marker = $"marker ({name} yields)";
                    continue;
                }

                _fileTypes[type] = nudged;
                marker = nudged == color ? name : $"{name} nudged {nudged.Hex}";
                break;
            }

            // The key is the lowercased role name, such as "folder" or "compressed".
            _resolution[type.ToString().ToLowerInvariant()] = marker;
        }

        var activeAccent = Resolve(tokens.ActiveAccent);
        var activeBar = passes(activeAccent, 4.5);
        var guideFg = passes(activeAccent, 3.0);
        var targetAccent = ThemeColor.Opaque(tokens.TargetAccent, TargetPage);
        // The target accent is flattened over the inactive page and gated only there, because its
        // roles paint on that page.
        var targetTitleOk = ThemeColor.Contrast(targetAccent, TargetPage) >= 4.5;
        var targetGuideOk =
            ThemeColor.Contrast(targetAccent, TargetPage) >= 3.0;
        _resolution["target title label"] = targetTitleOk ? "TargetAccent" : "Text";

        // The inactive marker: FocusInactiveBorder (UI component, 3:1), else TextMuted.
        var inactiveMark = ThemeColor.Opaque(tokens.FocusInactiveBorder, TargetPage);
        var inactiveMarkOk = ThemeColor.Contrast(inactiveMark, TargetPage) >= 3.0;
        _resolution["inactive marker"] = inactiveMarkOk ? "FocusInactiveBorder" : "TextMuted";

        // The bar: filled in the progress colour when it meets 3:1 on every page, else none.
        var progress = Resolve(tokens.Progress);
        // When BarFill is null, the BarFill role falls back to the body.
        BarFill = passes(progress, 3.0) ? progress : null;
        BarTrack = Page;

        // The track steps from the page towards the text until it meets 1.365 on every page.
        const double ActiveBackdropRatio = 1.365;

        const int ActiveBackdropSteps = 40;
        // Each step mixes another 1/40 of the text into the page; step 4, for example, mixes in
        // 4/40 = 10%. The first step that reaches 1.365 on both pages wins. If none does, the
        // track stays the page colour.
        for (var i = 1; i <= ActiveBackdropSteps; i++)
        {
            var mixed = ThemeColor.Mix(Page, Body, i / (double)ActiveBackdropSteps);
            if (pages.All(page => ThemeColor.Contrast(mixed, page) >= ActiveBackdropRatio))
            {
                BarTrack = mixed;
                break;
            }
        }

        // Search hit and changed byte: filled when the fill stands off every page and the cursor
        // bar (and the changed byte off the search hit), else reverse and bold.
        var hit = Resolve(tokens.SearchHit);

        var hitFillOk = pages.All(page => ThemeColor.Contrast(hit, page) >= ActiveBackdropRatio)
                        && ThemeColor.DeltaE(hit, CursorBackground) >= 0.105;

        var changed = Resolve(tokens.ChangedByte);

        // The changed byte needs to differ from the search hit only when the hit is filled;
        // otherwise the hit is drawn in reverse.
        var changedFillOk = pages.All(page => ThemeColor.Contrast(changed, page) >= ActiveBackdropRatio)
                            && ThemeColor.DeltaE(changed, CursorBackground) >= 0.105
                            && (!hitFillOk || ThemeColor.DeltaE(changed, hit) >= 0.105);

        _resolution["search hit"] = hitFillOk ? "SearchHit" : "reverse";
        _resolution["changed byte"] = changedFillOk ? "ChangedByte" : "bold";

        // Separator: GridLine (UI component, 3:1), else the secondary tier's colour.
        var grid = Resolve(tokens.GridLine);

        var gridOk = passes(grid, 3.0);

        // This must follow the secondary resolution above, or the indexer throws. The separator
        // falls back to the secondary ink, so it reports the secondary's source.
        _resolution["separator"] = gridOk ? "GridLine" : _resolution["secondary"];

        // A warning or error row under the cursor is painted in its own colour when that band
        // meets 3:1 on every page, stands off the cursor bar and carries its on-colour at 4.5.
        (Rgb Band, Rgb On)? selectionBand(Rgb? resolved, string token)
        {
            // A state that fell to bold still offers its raw token as a band.
            var band = resolved ?? Resolve(token);
            var on = ThemeColor.OnColor(band);
            if (!passes(band, 3.0)
                || !(ThemeColor.DeltaE(band, CursorBackground) >= 0.105)
                || !(ThemeColor.Contrast(on, band) >= 4.5))
            {
                return null;
            }

            return (band, on);
        }

        var warningSelected = selectionBand(warningResolved?.Color, tokens.Warning);
        var errorSelected = selectionBand(errorResolved?.Color, tokens.Error);

        _resolution["warning row under the cursor"] = warningSelected is null ? "cursor bar" : "Warning bar";
        _resolution["error row under the cursor"] = errorSelected is null ? "cursor bar" : "Error bar";

        // The key bar's own inks, on its own surface.
        var keyBarKeyInk = ThemeColor.Opaque(tokens.KeyBarKey, KeyRowPage);
        var keyBarLabelInk = ThemeColor.Opaque(tokens.KeyBarLabel, KeyRowPage);
        var keyBarProseInk = ThemeColor.Opaque(tokens.Text, KeyRowPage);

        RoleStyle pageStyle(Rgb foreground, bool bold = false, bool underline = false) =>
            new(TermColor.From(foreground), TermColor.From(Page), bold, underline, false, false);

        bool statusSafe(Rgb color) => ThemeColor.Contrast(color, StatusPage) >= 4.5;

        RoleStyle statusStyle(Rgb color, bool bold = false) => new(
            TermColor.From(color),
            TermColor.From(StatusPage),
            bold, false, false, false);

        RoleStyle keyRowStyle(Rgb color, bool bold = false) => new(
            TermColor.From(color),
            TermColor.From(KeyRowPage),
            bold, false, false, false);

        var pageBase = pageStyle(Body);
        // Every role first gets the body on the page, so Style finds an entry for every enum
        // value; a Dictionary indexer throws for a missing key. _status and _keyRow inherit this
        // full set through their copies.
        foreach (TerminalRole role in System.Enum.GetValues<TerminalRole>())
        {
            _page[role] = pageBase;
        }

        _page[TerminalRole.Secondary] = pageStyle(secondary);
        _page[TerminalRole.Path] = pageStyle(pathFgOk ? pathLabel : Body);
        _page[TerminalRole.Accent] = activeBar ? pageStyle(activeAccent) : pageStyle(Body, true);
        _page[TerminalRole.TitleActive] = pageStyle(activeBar ? activeAccent : Body, true);
        _page[TerminalRole.RuleActive] = pageStyle(guideFg ? activeAccent : Body);
        _page[TerminalRole.TitleTarget] = new RoleStyle(
            TermColor.From(targetTitleOk ? targetAccent : ThemeColor.Opaque(tokens.Text, TargetPage)),
            TermColor.From(TargetPage),
            false, false, false, false);

        _page[TerminalRole.RuleTarget] = new RoleStyle(
            TermColor.From(targetGuideOk ? targetAccent : ThemeColor.Opaque(tokens.Text, TargetPage)),
            TermColor.From(TargetPage),
            false, false, false, false);

        // Unlike the path, the column header does not need to stand apart from the text.
        var labelInk = passes(pathLabel, 4.5) ? pathLabel : Body;
        _page[TerminalRole.ColumnHeader] = pageStyle(labelInk, false, true);
        _page[TerminalRole.CursorBar] = reverseRow
            ? pageStyle(Body) with { Reverse = true, Bold = true }
            : new RoleStyle(TermColor.From(CursorText), TermColor.From(CursorBackground), false, false, false, false);

        _page[TerminalRole.CursorBarBold] = _page[TerminalRole.CursorBar] with { Bold = true };

        _page[TerminalRole.InactiveCursor] = new RoleStyle(
            TermColor.From(inactiveMarkOk ? inactiveMark : ThemeColor.Opaque(tokens.TextMuted, TargetPage)),
            TermColor.From(TargetPage),
            false, false, false, false);

        _page[TerminalRole.Marked] = markedBg is { } bg
            ? new RoleStyle(TermColor.From(marked), TermColor.From(bg), false, false, false, false)
            : markedFg is { } fg ? pageStyle(fg) : pageStyle(Body, true);
        foreach (var role in new[]
                 {
                     TerminalRole.Folder, TerminalRole.Link, TerminalRole.Archive,
                     TerminalRole.Program, TerminalRole.Compressed, TerminalRole.Encrypted,
                 })
        {
            _page[role] = _fileTypes.TryGetValue(role, out var fileType)
                ? pageStyle(fileType)
                : pageStyle(Body, role == TerminalRole.Folder);
        }

        _page[TerminalRole.Warning] = warningResolved is { } warningInk
            ? pageStyle(warningInk.Color)
            : pageStyle(Body, true);

        // The chip uses the raw Error token, not the nudged ink. If its on-colour misses 4.5, the
        // chip is the body in reverse.
        var errorOnInk = ThemeColor.OnColor(Resolve(tokens.Error));
        var errorInk = Resolve(tokens.Error);
        var errorChip = ThemeColor.Contrast(errorOnInk, errorInk) >= 4.5
            ? new RoleStyle(TermColor.From(errorOnInk), TermColor.From(errorInk), false, false, false, false)
            : pageBase with { Reverse = true };
        _page[TerminalRole.ErrorChip] = errorChip;
        _page[TerminalRole.Error] = errorIsInk ? pageStyle(errorResolved!.Value.Color) : errorChip;
        _page[TerminalRole.ErrorContinued] = errorIsInk ? pageStyle(errorResolved!.Value.Color) : pageBase;
        _page[TerminalRole.ErrorBold] = errorIsInk
            ? pageStyle(errorResolved!.Value.Color, true)
            : errorChip with { Bold = true };

        _page[TerminalRole.RuleDestructive] = errorIsInk ? pageStyle(errorResolved!.Value.Color) : pageStyle(Body);
        _page[TerminalRole.Success] = successResolved is { } successInk ? pageStyle(successInk.Color) : pageBase;
        _page[TerminalRole.Removed] = errorIsInk ? pageStyle(errorResolved!.Value.Color) : pageBase;
        _page[TerminalRole.Added] = successResolved is { } addedInk ? pageStyle(addedInk.Color) : pageBase;
        _page[TerminalRole.CursorBarWarning] = warningSelected is { } warningBand
            ? new RoleStyle(TermColor.From(warningBand.On), TermColor.From(warningBand.Band), false, false, false, false)
            : _page[TerminalRole.CursorBar] with { Bold = true };

        _page[TerminalRole.CursorBarDestructive] = errorSelected is { } errorBand
            ? new RoleStyle(TermColor.From(errorBand.On), TermColor.From(errorBand.Band), false, false, false, false)
            : _page[TerminalRole.CursorBar] with { Bold = true };

        // Both bar styles sit on the track colour.
        _page[TerminalRole.BarFill] = pageStyle(BarFill ?? Body) with { Background = TermColor.From(BarTrack) };
        _page[TerminalRole.BarTrack] = pageStyle(Body) with { Background = TermColor.From(BarTrack) };
        _page[TerminalRole.Match] = hitFillOk
            ? new RoleStyle(TermColor.From(ThemeColor.OnColor(hit)), TermColor.From(hit), false, false, false, false)
            : pageBase with { Reverse = true };

        _page[TerminalRole.ChangedByte] = changedFillOk
            ? new RoleStyle(
                TermColor.From(ThemeColor.OnColor(changed)),
                TermColor.From(changed),
                false, false, false, false)
            : pageBase with { Bold = true };

        _page[TerminalRole.Escape] = pageStyle(secondary, false, true);
        _page[TerminalRole.Separator] = pageStyle(gridOk ? grid : secondary);
        _page[TerminalRole.FormLabelFocused] = activeBar ? pageStyle(activeAccent, true) : pageStyle(Body, true);
        _page[TerminalRole.FormLabel] = pageStyle(secondary);
        _page[TerminalRole.PromptLabel] = _page[TerminalRole.FormLabelFocused];
        _page[TerminalRole.PromptCaret] = pageBase with { Reverse = true };
        _page[TerminalRole.PromptInsertion] = new RoleStyle(
            TermColor.From(ThemeColor.OnColor(activeAccent)),
            TermColor.From(activeAccent),
            false, false, false, false);

        var statusBase = ThemeColor.Opaque(tokens.Text, StatusPage);

        // The page roles carried onto the status line: what sat on the page sits on the status page.
        foreach (var (t, style) in _page)
        {
            _status[t] = style.Background == TermColor.From(Page)
                ? style with { Background = TermColor.From(StatusPage) }
                : style;
        }

        // These base roles take the status text over the status surface instead of the copied page
        // body.
        _status[TerminalRole.Page] = _status[TerminalRole.Unstyled] =
            _status[TerminalRole.Status] = _status[TerminalRole.PromptText] = statusStyle(statusBase);
        if (warningResolved is { } statusWarning && !statusSafe(statusWarning.Color))
        {
            _status[TerminalRole.Warning] = statusStyle(statusBase, true);
        }

        // A marked band carries its own background, so only the ink form is checked here.
        if (markedFg is { } statusMarked && markedBg is null && !statusSafe(statusMarked))
        {
            _status[TerminalRole.Marked] = statusStyle(statusBase, true);
        }

        if (successResolved is { } statusSuccess && !statusSafe(statusSuccess.Color))
        {
            _status[TerminalRole.Success] = statusStyle(statusBase);
        }

        // The error also becomes a chip on the status line when its page ink misses 4.5 on the
        // status surface. The continuation then falls to plain status text.
        ErrorAsChipOnStatus = ErrorAsChip || (errorIsInk && !statusSafe(errorResolved!.Value.Color));
        if (ErrorAsChipOnStatus)
        {
            _status[TerminalRole.Error] = errorChip;
            _status[TerminalRole.ErrorContinued] = statusStyle(statusBase);
        }

        var statusActive = activeBar && statusSafe(activeAccent);
        _status[TerminalRole.PromptLabel] =
            _status[TerminalRole.FormLabelFocused] = statusStyle(statusActive ? activeAccent : statusBase, true);
        _status[TerminalRole.Accent] =
            statusActive ? statusStyle(activeAccent) : statusStyle(statusBase, true);
        _status[TerminalRole.PromptCaret] = statusStyle(statusBase) with { Reverse = true };

        // The status roles carried onto the key row the same way.
        foreach (var (t, style) in _status)
        {
            _keyRow[t] = style.Background == TermColor.From(StatusPage)
                ? style with { Background = TermColor.From(KeyRowPage) }
                : style;
        }

        _keyRow[TerminalRole.Page] = _keyRow[TerminalRole.KeyRow] =
            _keyRow[TerminalRole.Body] = keyRowStyle(keyBarProseInk);
        _keyRow[TerminalRole.ChipLabel] = ThemeColor.Contrast(keyBarLabelInk, KeyRowPage) >= 4.5
            ? keyRowStyle(keyBarLabelInk)
            : keyRowStyle(keyBarProseInk);

        // The action band: flat chrome draws the window colour on the key ink, otherwise the key ink
        // on the bar; failing either, the prose in reverse.
        var windowInk = Resolve(tokens.Window);
        // With flat chrome, the band is filled with the key ink and the window colour is written
        // on it. Otherwise the key ink is text on the bar.
        _keyRow[TerminalRole.ActionBand] = asciiKeys && ThemeColor.Contrast(windowInk, keyBarKeyInk) >= 4.5
            ? new RoleStyle(TermColor.From(windowInk), TermColor.From(keyBarKeyInk), false, false, false, false)
            : !asciiKeys && ThemeColor.Contrast(keyBarKeyInk, KeyRowPage) >= 4.5
                ? keyRowStyle(keyBarKeyInk)
                : keyRowStyle(keyBarProseInk) with { Reverse = true };

        // This check is against the key bar surface itself, because the status check covered only
        // the status surface.
        if (errorIsInk && ThemeColor.Contrast(errorResolved!.Value.Color, KeyRowPage) < 4.5)
        {
            _keyRow[TerminalRole.Error] = errorChip;
        }

        // Gating runs last, after every explicit status and key row override, so that any ink
        // carried over from the page that misses its gate on these surfaces falls back to the
        // region's own text. The key row was copied from the status map before the status gate
        // ran, so it is gated on its own terms.
        GateRegion(_status, StatusPage, statusBase);
        GateRegion(_keyRow, KeyRowPage, keyBarProseInk);
    }

    /// <summary>The token values the paint reads.</summary>
    internal ThemeTokens Tokens { get; }

    /// <summary>The list page: the panel token opaque over the window colour.</summary>
    internal Rgb Page { get; }

    /// <summary>The inactive page: the inactive panel token opaque over the window colour.</summary>
    internal Rgb TargetPage { get; }

    /// <summary>The status line: the status background token opaque over the window colour.</summary>
    internal Rgb StatusPage { get; }

    /// <summary>The key bar: the key bar background token opaque over the window colour.</summary>
    internal Rgb KeyRowPage { get; }

    /// <summary>The primary text colour, opaque over the page.</summary>
    internal Rgb Body { get; }

    /// <summary>The settled resolution, for the notice and the appearance page's explanations.</summary>
    internal System.Collections.Generic.IReadOnlyDictionary<string, string> Resolution => _resolution;

    /// <summary>True when the error tier is painted as a chip rather than as ink on the page.</summary>
    internal bool ErrorAsChip { get; }

    /// <summary>True when the status line paints the error as the chip.</summary>
    internal bool ErrorAsChipOnStatus { get; }

    /// <summary>The bar fill (3:1 on every page), or null when the bar has no fill colour.</summary>
    internal Rgb? BarFill { get; }

    /// <summary>The bar track: the page stepped towards the text until it meets 1.365 on every page.</summary>
    internal Rgb BarTrack { get; }

    /// <summary>The cursor bar's background: the focus background or active accent, else the focus border, else the text for reverse.</summary>
    internal Rgb CursorBackground { get; }

    /// <summary>The cursor bar's text colour.</summary>
    internal Rgb CursorText { get; }

    /// <summary>The per-type entry colours the theme resolves.</summary>
    internal System.Collections.Generic.IReadOnlyDictionary<TerminalRole, Rgb> FileTypes => _fileTypes;

    /// <summary>The nudged warning-state ink, or null when the warning tier fell to bold.</summary>
    internal Rgb? WarningColor { get; }

    /// <summary>The nudged error ink, or null when the error tier is a chip.</summary>
    internal Rgb? ErrorColor { get; }

    /// <summary>True when a file-type ink clears 4.5 on both pages and stands apart from the text, warning and error inks.</summary>
    internal bool FileTypeColorPasses(Rgb color) =>
        ThemeColor.Contrast(color, Page) >= 4.5
        && ThemeColor.Contrast(color, TargetPage) >= 4.5
        && ThemeColor.DeltaE(color, Body) >= 0.084
        && !(WarningColor is { } warning && ThemeColor.DeltaE(color, warning) < 0.105)
        && !(ErrorColor is { } error && ThemeColor.DeltaE(color, error) < 0.105);

    /// <summary>The style a role paints with on a region's page.</summary>
    internal RoleStyle Style(TerminalRole role, TerminalRegion region = TerminalRegion.Page)
    {
        // The inactive page is derived on each call from the page map. Only page-backed styles
        // move; filled styles keep their own background.
        var style = region switch
        {
            TerminalRegion.Status => _status[role],
            TerminalRegion.KeyRow => _keyRow[role],

            // The inactive page: what sits on the page sits on the inactive page instead.
            TerminalRegion.TargetPage => _page[role] with
            {
                Background = _page[role].Background == TermColor.From(Page)
                    ? TermColor.From(TargetPage)
                    : _page[role].Background,
            },

            _ => _page[role],
        };
        return style;
    }

    private static void GateRegion(
        System.Collections.Generic.Dictionary<TerminalRole, RoleStyle> styles,
        Rgb background,
        Rgb text)
    {
        // The keys are snapshotted because the loop writes back into the same dictionary.
        foreach (var t in styles.Keys.ToList())
        {
            var style = styles[t];
            if (style.Reverse
                || style.Background != TermColor.From(background)
                || t is TerminalRole.Page or TerminalRole.KeyRow or TerminalRole.BarTrack)
            {
                continue;
            }

            // Rules, the inactive cursor mark, the bar fill and the separator are non-text marks
            // and need 3:1. Everything else is text and needs 4.5.
            var gate = t is TerminalRole.RuleActive or TerminalRole.RuleTarget or TerminalRole.RuleDestructive
                or TerminalRole.InactiveCursor or TerminalRole.BarFill or TerminalRole.Separator
                ? 3.0
                : 4.5;

            if (ThemeColor.Contrast(style.Foreground.Rgb, background) >= gate)
            {
                continue;
            }

            // A role that loses its colour keeps some emphasis. The listed colour-led roles become
            // bold, and a style that was already bold stays bold.
            var bright = t is TerminalRole.Accent or TerminalRole.TitleActive or TerminalRole.Marked
                              or TerminalRole.Folder or TerminalRole.PromptLabel
                              or TerminalRole.FormLabelFocused or TerminalRole.Warning || style.Bold;
            styles[t] = style with { Foreground = TermColor.From(text), Bold = bright };
        }
    }
}
