namespace LanteZo.Core.Analysis;

/// <summary>How firmly an entry's identity is known.</summary>
public enum IdentityAssurance
{
    Unknown,
    Provisional,
    Verified,
    Complete = Verified,
    Strong = Verified,
    VerifiedNative = Verified,
    BoundNativeObject = Verified,
    FileUnique = Verified
}
