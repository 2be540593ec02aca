using System.Runtime.CompilerServices;

// The tests drive a session over the private fixture paths.
[assembly: InternalsVisibleTo("LanteZo.Tests")]
// The desktop app edits bytes through the same hex editor (TerminalHexEditor).
[assembly: InternalsVisibleTo("LanteZo.App")]
