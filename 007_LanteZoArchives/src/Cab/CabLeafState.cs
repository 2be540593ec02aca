namespace LanteZo.Archives.Cab;

// The Unix filesystem has no necessary native inode in the bound directory API. Adapt an opened
// descriptor's identity into the same structural leaf contract used by Windows and tests.
internal readonly record struct CabLeafState(string ExactName, bool IsRegular, string? Identity, long Length, string? ChangeToken);
