using System.Runtime.CompilerServices;

// The parts above use the platform's internal types (held handles, registry, elevation, archives).
[assembly: InternalsVisibleTo("LanteZo.Terminal")]
[assembly: InternalsVisibleTo("LanteZo.App")]
[assembly: InternalsVisibleTo("LanteZo.Terminal.WindowsHost")]
[assembly: InternalsVisibleTo("lantezo-ntfs-metadata")]
[assembly: InternalsVisibleTo("LanteZo.Tests")]
