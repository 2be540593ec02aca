using LanteZo.Core.Resources;
using LanteZo.Recovery;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    // The state the page-drawing helpers of LocalTerminalSession.DetailLines.cs share with the page that
    // calls them: the lines being built, and what the page read before it started.

    /// <summary>The lines of a paths and hashes page.</summary>
    private struct PathsPageLines
    {
        public List<(string, FrameTone)> lines;
    }

    /// <summary>Whether a refused path is told as shown on screen or as typed.</summary>
    private struct PathRefusalState
    {
        public bool shown;
    }

    /// <summary>Each panel's marks that its filter hides.</summary>
    private struct PanelMarkCounts
    {
        public int leftHidden;
        public int rightHidden;
    }

    /// <summary>The lines of the live-disk scan review.</summary>
    private struct DeviceScanReviewLines
    {
        public List<(string, FrameTone)> lines;
    }

    /// <summary>The recovery evidence page: its lines, where its headings stand, and the item they describe.</summary>
    private struct RecoveryEvidenceLines
    {
        public List<(string, FrameTone)> lines;
        public HashSet<int> headings;
        public int visible;
        public Location location;
        public RecoveryEvidenceView view;
        public RecoveryEntryTag? tag;
        public IDisplayDetails evidence;
        public bool unavailable;
    }

    /// <summary>The lines of the recovery search page.</summary>
    private struct RecoverySearchLines
    {
        public List<(string, FrameTone)> lines;
    }

    /// <summary>The detail lines of a server question.</summary>
    private struct RemotePromptLines
    {
        public List<(string, FrameTone)> lines;
    }
}
