namespace LanteZo.Core.Jobs;

/// <summary>Why a journaled storage call was not made.</summary>
public enum StorageNoCallReason
{
    StateChanged,
    Paused,
    Canceled,
    AdmissionClosed,
}
