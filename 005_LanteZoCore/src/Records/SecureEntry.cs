namespace LanteZo.Core.Records;

/// <summary>One entry of $Secure:$SDS, a security descriptor $Secure keeps so every file need not keep its own.</summary>
/// <param name="Hash">What the descriptor is looked up by: of the descriptor itself, no other input.</param>
/// <param name="SecurityId">The NTFS id a file's $STANDARD_INFORMATION names from volume version 3.0 on.</param>
/// <param name="Offset">Where in $SDS the 20-byte header preceding the descriptor starts.</param>
/// <param name="Length">The whole piece – header and descriptor – from Offset on.</param>
public sealed record SecureEntry(uint Hash, uint SecurityId, long Offset, uint Length);
