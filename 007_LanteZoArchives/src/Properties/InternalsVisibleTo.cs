using System.Runtime.CompilerServices;

// The parts above the archive readers reach their internal hosts (member, edit and mutation hosts,
// the archive provider's reviewed reads); each is granted here by assembly name.
[assembly: InternalsVisibleTo("LanteZo")]
[assembly: InternalsVisibleTo("LanteZo.Recovery")]
[assembly: InternalsVisibleTo("LanteZo.Platform.Windows")]
[assembly: InternalsVisibleTo("LanteZo.Terminal")]
[assembly: InternalsVisibleTo("LanteZo.App")]
[assembly: InternalsVisibleTo("lantezo-tui")]
[assembly: InternalsVisibleTo("LanteZo.Terminal.WindowsHost")]
[assembly: InternalsVisibleTo("LanteZo.Tests")]
