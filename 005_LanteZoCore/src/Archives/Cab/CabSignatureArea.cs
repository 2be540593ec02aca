namespace LanteZo.Core.Archives.Cab;

// CabSignatureArea is where a cabinet's digital signature lies in the
// file: Length bytes, starting Offset bytes from the start of the file.
internal sealed record CabSignatureArea(long Offset, int Length);
