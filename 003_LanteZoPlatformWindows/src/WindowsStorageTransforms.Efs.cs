using Microsoft.Win32.SafeHandles;
using LanteZo.Core.FileSystem;

namespace LanteZo.Platform.Windows;

internal sealed partial class WindowsStorageTransforms
{
    internal sealed partial record EfsNativeReturn(bool Succeeded, int Error);
}
