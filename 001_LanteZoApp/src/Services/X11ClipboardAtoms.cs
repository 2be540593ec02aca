using System.Runtime.InteropServices;

namespace LanteZo.App.Services;

/// <summary>
/// Makes sure the X server knows the clipboard's atoms before the toolkit starts. The toolkit
/// looks these up only if they already exist, so on a fresh X server no other program has used
/// yet (a bare Xvfb, say) its clipboard would have no selection: Copy would own nothing and Paste
/// would find nothing. The connection that creates them stays open, so the server keeps them.
/// </summary>
internal static partial class X11ClipboardAtoms
{
    private static readonly string[] Names = ["CLIPBOARD", "TARGETS", "MULTIPLE", "ATOM_PAIR", "INCR", "UTF8_STRING"];
    private static nint _display;

    [LibraryImport("libX11.so.6")]
    private static partial nint XOpenDisplay(nint name);

    [LibraryImport("libX11.so.6", StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint XInternAtom(nint display, string name, [MarshalAs(UnmanagedType.Bool)] bool onlyIfExists);

    /// <summary>Creates the atoms on the display of DISPLAY; without X (or libX11) nothing happens.</summary>
    internal static void Ensure()
    {
        if (!OperatingSystem.IsLinux() || _display != 0 || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
        try { _display = XOpenDisplay(0); }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { return; }
        if (_display == 0) return;
        foreach (var name in Names) XInternAtom(_display, name, false);
    }
}
