using System.Runtime.CompilerServices;

// The parts above Core implement its internal contracts (edit sources, archive stages, launch
// permits) and reach its internal members; each is granted here by assembly name.
[assembly: InternalsVisibleTo("LanteZo")]
[assembly: InternalsVisibleTo("LanteZo.Archives.Rar15")]
[assembly: InternalsVisibleTo("LanteZo.Archives")]
[assembly: InternalsVisibleTo("LanteZo.Recovery")]
[assembly: InternalsVisibleTo("LanteZo.Platform.Windows")]
[assembly: InternalsVisibleTo("LanteZo.Terminal")]
[assembly: InternalsVisibleTo("LanteZo.App")]
[assembly: InternalsVisibleTo("lantezo-tui")]
[assembly: InternalsVisibleTo("LanteZo.Terminal.WindowsHost")]
[assembly: InternalsVisibleTo("LanteZo.Tests")]
