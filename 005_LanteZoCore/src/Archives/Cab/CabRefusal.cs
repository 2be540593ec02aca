namespace LanteZo.Core.Archives.Cab;

/// <summary>Why a cabinet is refused for reading as a folder or for rewriting. CabTexts holds the wording of each.</summary>
public enum CabRefusal
{
    InvalidArchive,
    InvalidHeader,
    DamagedInDetail,
    TrailingData,
    UnownedBytes,
    UnusedBlockBytes,
    OversizedBlock,
    OverlappingFiles,
    NonStandardLayout,
    SetMember,
    UnknownHeaderFlags,
    ReservedFieldInUse,
    TooManyCabFolders,
    UnknownCompressionMethod,
    UnknownCompressionBits,
    QuantumUnavailable,
    UnknownAttributes,
    NameNotUtf8,
    UnsafeName,
    NameClash,
    SignedWithExtraReserve,
    BrokenSignatureReference,
    Preprocessed,
    PreprocessorAfterData,
}
