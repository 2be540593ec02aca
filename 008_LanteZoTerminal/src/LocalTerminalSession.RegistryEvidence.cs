/*
 * Shows a read-only preview of one Registry row, opened with A from a Registry panel.
 * OpenRegistryEvidence stores the focused entry and the panel location at opening.
 * DrawRegistryEvidence renders only those stored values, so the page shows the last listing and
 * never reads the Registry. RegistryEvidenceKey scrolls the details, or clears the stored pair and
 * returns to Panels, with R also refreshing the listing.
 */
using System;
using LanteZo.Core.Commands;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Opens only for a "reg" location and a row tagged with RegistryRowInfo. The location is
    /// stored alongside the entry, so the page keeps the parent it was opened from.
    /// </summary>
    private void OpenRegistryEvidence(EntryData entry)
    {
        var location = Active.Location;
        if (location is null || location.Scheme != "reg" || entry.Tag is not RegistryRowInfo)
        {
            return;
        }
        _registryEvidence = entry;
        _registryEvidenceLocation = location;
        _detailOffset = 0;
        _page = Page.RegistryEvidence;
    }

    private void RegistryEvidenceKey(KeyChord key)
    {
        if (key.Mods != KeyMods.None)
        {
            return;
        }
        if (key.Key is "Escape" or "Enter")
        {
            _registryEvidence = null;
            _registryEvidenceLocation = null;
            _page = Page.Panels;
            return;
        }
        // R leaves the preview before refreshing, because the shown values are a snapshot that the
        // new listing may replace.
        if (key.Key == "R")
        {
            _registryEvidence = null;
            _registryEvidenceLocation = null;
            _page = Page.Panels;
            Active.Refresh();
            _status = "Reading the Registry key again; the earlier preview was a snapshot.";
            return;
        }
        // The page size is the height less six rows, one more than the review pages, because this
        // page's details run down to the height less 2.
        var page = Math.Max(1, _height - 6);
        switch (key.Key)
        {
            case "Up":
                _detailOffset = Math.Max(0, _detailOffset - 1);
                break;
            case "Down":
                _detailOffset++;
                break;
            case "PageUp":
                _detailOffset = Math.Max(0, _detailOffset - page);
                break;
            case "PageDown":
                _detailOffset += page;
                break;
            case "Home":
                _detailOffset = 0;
                break;
            case "End":
                _detailOffset = int.MaxValue;
                break;
        }
    }

    /// <summary>
    /// Draws nothing unless the stored entry, its location and its RegistryRowInfo tag are all
    /// present.
    /// </summary>
    private void DrawRegistryEvidence(TerminalFrame frame)
    {
        if (_registryEvidence is not { } entry ||
            _registryEvidenceLocation is not { } location ||
            entry.Tag is not RegistryRowInfo value)
        {
            return;
        }
        frame.Put(0, 0, "=^.^=  REGISTRY / READ-ONLY EVIDENCE", emphasis: true,
            tone: FrameTone.Accent);
        frame.Put(1, 0, "VIEW  " + TerminalText.Evidence(
            WindowsRegistryProvider.ViewLabel(location.Session)), tone: FrameTone.Target);
        frame.PutRule(2, 0, Math.Max(1, _width - 1));
        // A row with an empty name is shown as "(Default)", the label for a key's unnamed value.
        var entryName = entry.Name.Length == 0 ? "(Default)" : entry.Name;
        var lines = new System.Collections.Generic.List<(string Text, FrameTone Tone)>
        {
            ("Parent key  " + TerminalText.PathEvidence(location.Path), FrameTone.Target),
            ("Entry  " + TerminalText.Evidence(entryName), FrameTone.Target),
            ("Kind  " + TerminalText.Evidence(value.KindText), FrameTone.Default),
            ("Snapshot  Bounded preview from this key's last listing; R reads again.",
                FrameTone.Muted),
            ("", FrameTone.Default),
            ("VALUE / DETAILS", FrameTone.Accent),
            (TerminalText.Evidence(value.DetailsText), FrameTone.Default)
        };
        // A link target row is added only when the row has one, and it appears before the closing
        // read-only note.
        if (value.LinkTarget is { } linkTarget)
        {
            lines.Add(("Link target  " + TerminalText.PathEvidence(linkTarget),
                FrameTone.Warning));
        }
        lines.Add(("No Registry value or key is changed by this view.", FrameTone.Muted));
        DrawDetails(frame, lines, 3, _height - 2);
        frame.Put(_height - 1, 0,
            "Up/Down PgUp/PgDn Scroll   R Read again   Enter/Esc Back",
            tone: FrameTone.Accent);
    }
}
