using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Opens the F5/F6 review for references a result or working set revealed in their own
    /// folder: the active panel must show their parent, with exactly those items focused or marked
    /// and nothing else, so the review captures what the user chose and nothing near it. A server
    /// review keeps the set the references came from, so a move re-points them when it ends.
    /// </summary>
    private void OpenPreparedTransfer(ItemRef[] references, JobKind kind, Location? resultOrigin)
    {
        if (references.Length == 0) return;
        var parent = references[0].Parent;
        bool shown = Active.Location == parent && (references.Length == 1
            ? Active.MarkedCount == 0 && Active.TryGetFocused(out var focused) && focused.Name == references[0].Name
            : Active.MarkedCount == references.Length);
        if (!shown)
        {
            _status = "The panel no longer shows the chosen reference in its folder. Pick it again from the set.";
            return;
        }
        if (resultOrigin is not null && IsRemote(Active)) OpenRemoteTransfer(kind, resultOrigin);
        else OpenReview(kind: kind);
    }
}
