using LanteZo.Core.Jobs;

namespace LanteZo.Transfers;

/// <summary>Pure conflict transition shared by GUI adapters and headless tests.</summary>
public static class LocalCopyConflict
{
    /// <summary>GUI focus starts at the safe no-overwrite choice.</summary>
    public const DecisionAction DefaultAction = DecisionAction.Skip;

    /// <summary>
    /// Applies one complete decision payload. A payload valid elsewhere but unsupported for this
    /// request is rejected without mutation, latches or adapter knowledge.
    /// </summary>
    public static bool TryAnswer(PendingDecision pending, Decision decision)
    {
        // A request that is not a conflict is rejected before TryResolve, so it stays pending.
        if ((pending.Request as ConflictRequest) is not { } request) return false;
        // Skip and Cancel are always allowed. Replace needs a replaceable, distinct item of the
        // same type. KeepBoth and Rename need the matching suggested name. Unknown actions are
        // rejected.
        bool valid = decision.Action switch
        {
            DecisionAction.Skip or DecisionAction.Cancel => true,
            DecisionAction.Replace or DecisionAction.ReplaceIfOlder =>
                request.CanReplace && !request.SameItem && !request.TypeMismatch,
            DecisionAction.KeepBoth => request.SuggestedIncomingName is not null,
            DecisionAction.Rename => request.SuggestedExistingName is not null,
            _ => false
        };
        // Cancellation is global, so it never carries ApplyToAll.
        return valid && pending.TryResolve(decision with
        { ApplyToAll = decision.ApplyToAll && decision.Action != DecisionAction.Cancel });
    }
}
