/*
 * Lists the applications macOS offers for opening a file and launches a chosen one, by calling
 * AppKit through the Objective-C runtime. FindApplications asks the shared NSWorkspace for every
 * application URL able to open the file and for the default one. It keeps each distinct absolute
 * .app path with its display name and places the default first. LaunchApplication checks that the
 * chosen bundle exists, then runs the system open tool with -a and reports its error output on
 * failure.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Platform;

[SupportedOSPlatform("macos")]
internal sealed class MacFileApplications : UnixFileApplications
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    /// <summary>
    /// Loaded once, on first use. The handle is discarded; loading only has to make classes such as
    /// NSWorkspace resolvable through objc_getClass.
    /// </summary>
    private static readonly Lazy<bool> AppKitLoaded = new(() => NativeLibrary.TryLoad(
        "/System/Library/Frameworks/AppKit.framework/AppKit", out _));

    protected override (IReadOnlyList<FileApplication> Recommended, IReadOnlyList<FileApplication> Other)
        FindApplications(string path)
    {
        if (!AppKitLoaded.Value) throw new PlatformNotSupportedException("The macOS AppKit framework is unavailable.");
        // Autoreleased objects returned inside the try are freed when the pool is popped in
        // finally, even on an exception. Only managed strings copied out by StringValue leave the
        // method.
        var pool = objc_autoreleasePoolPush();
        try
        {
            var workspaceClass = objc_getClass("NSWorkspace");
            var workspace = Send(workspaceClass, sel_registerName("sharedWorkspace"));
            var stringClass = objc_getClass("NSString");
            var stringSel = sel_registerName("stringWithUTF8String:");
            var nsPath = StringFromUtf8(stringClass, stringSel, path);
            var nsUrlClass = objc_getClass("NSURL");
            var url = SendObject(nsUrlClass, sel_registerName("fileURLWithPath:"), nsPath);
            var urls = SendObject(workspace, sel_registerName("URLsForApplicationsToOpenURL:"), url);
            // With no default application the URL is nil, messaging nil yields nil, and
            // defaultPath becomes null, so no entry is marked default.
            var defaultPath = UrlPath(SendObject(workspace, sel_registerName("URLForApplicationToOpenURL:"), url));
            var manager = Send(objc_getClass("NSFileManager"), sel_registerName("defaultManager"));
            var objectAtIndex = sel_registerName("objectAtIndex:");
            var count = (nuint)Send(urls, sel_registerName("count"));
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var apps = new List<FileApplication>();
            for (nuint i = 0; i < count; i++)
            {
                var applicationUrl = SendIndex(urls, objectAtIndex, i);
                var pathString = Send(applicationUrl, sel_registerName("path"));
                var applicationPath = StringValue(pathString);
                // Paths that are not fully qualified .app bundles are skipped, and the ordinal set
                // keeps only the first occurrence of a repeated path.
                if (applicationPath is not null && IsApplicationPath(applicationPath) && seen.Add(applicationPath))
                {
                    var name = StringValue(SendObject(manager, sel_registerName("displayNameAtPath:"), pathString));
                    var isDefault = string.Equals(applicationPath, defaultPath, StringComparison.Ordinal);
                    var app = new FileApplication(applicationPath, name ?? Path.GetFileNameWithoutExtension(applicationPath), isDefault);
                    // Since seen admits each path once, at most one default entry is inserted at
                    // the front.
                    if (isDefault) apps.Insert(0, app);
                    else apps.Add(app);
                }
            }
            // Every application goes in the first list; the second list is always empty.
            return (apps, Array.Empty<FileApplication>());
        }
        finally { objc_autoreleasePoolPop(pool); }
    }

    protected override void LaunchApplication(string path, string applicationId)
    {
        if (!IsApplicationPath(applicationId) || !Directory.Exists(applicationId))
            throw new IOException("Choose an installed macOS application (.app). The selected application is unavailable.");
        // With UseShellExecute off, each ArgumentList entry reaches open as a separate argument,
        // so spaces in either path need no quoting.
        var start = new ProcessStartInfo(PortableShellServices.ResolveSystemTool("open"))
        {
            UseShellExecute = false,
            RedirectStandardError = true
        };
        start.ArgumentList.Add("-a");
        start.ArgumentList.Add(applicationId);
        start.ArgumentList.Add(path);
        using var process = Process.Start(start) ?? throw new IOException("macOS could not start the open command.");
        // Standard error is read to the end before WaitForExit, so a full error pipe cannot block
        // the child while this thread waits.
        var error = process.StandardError.ReadToEnd().Trim();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new IOException(error.Length == 0 ? "macOS could not open the file in that application." : error);
    }

    /// <summary>
    /// The suffix check ignores case, so a path such as /Applications/Preview.APP is accepted.
    /// </summary>
    private static bool IsApplicationPath(string path) =>
        Path.IsPathFullyQualified(path) && !PathUtil.HasAmbiguousUnixName(path) &&
        path.EndsWith(".app", StringComparison.OrdinalIgnoreCase);

    private static string? UrlPath(nint url) => StringValue(Send(url, sel_registerName("path")));
    private static string? StringValue(nint value) => Marshal.PtrToStringUTF8(Send(value, sel_registerName("UTF8String")));

    [DllImport(ObjC)] private static extern nint objc_autoreleasePoolPush();
    [DllImport(ObjC)] private static extern void objc_autoreleasePoolPop(nint pool);
    /// <summary>
    /// The single objc_msgSend entry point is bound under several signatures, one for each argument
    /// shape used above.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint SendObject(nint receiver, nint selector, nint argument);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint SendIndex(nint receiver, nint selector, nuint index);
    [DllImport(ObjC)] internal static extern nint objc_getClass(string name);
    [DllImport(ObjC)] internal static extern nint sel_registerName(string name);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] internal static extern nint StringFromUtf8(nint receiver, nint selector, string value);
}
