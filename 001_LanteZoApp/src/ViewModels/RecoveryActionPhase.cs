namespace LanteZo.App.ViewModels;

/// <summary>Where a recovery action of an interrupted operation stands.</summary>
public enum RecoveryActionPhase
{
    Idle,
    Preparing,
    Validating,
    Applying,
}
