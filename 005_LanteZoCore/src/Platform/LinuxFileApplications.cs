/*
 * Lists the applications that can open a file on Linux, and opens a file in one of them, by
 * calling the GIO, GLib and GObject native libraries directly. FindApplications gets the file's
 * MIME type from ContentType. It then reads the type's default application, the other applications
 * registered for that type, and finally every visible installed application. One shared set of ids
 * makes sure each application appears only once. ReadApps walks a native GList and releases it,
 * and LaunchApplication rebuilds an application from its id and hands it a one-file list.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace LanteZo.Core.Platform;

/// <summary>
/// Reads installed GLib/GIO application metadata and opens files in a chosen application.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed partial class LinuxFileApplications : UnixFileApplications
{
    /// <summary>
    /// These library names are resolved on the first call, so a missing library shows up as the
    /// DllNotFoundException that FindApplications translates.
    /// </summary>
    private const string Gio = "libgio-2.0.so.0";
    private const string Glib = "libglib-2.0.so.0";
    private const string GObject = "libgobject-2.0.so.0";

    [LibraryImport(Gio)] private static partial nint g_file_info_get_content_type(nint info);
    [LibraryImport(Gio)] private static partial nint g_app_info_get_all();
    [LibraryImport(Gio)] private static partial nint g_app_info_get_id(nint app);
    [LibraryImport(Gio)] private static partial nint g_app_info_get_display_name(nint app);
    [LibraryImport(Gio)] private static partial int g_app_info_should_show(nint app);
    [LibraryImport(Gio)] private static partial int g_app_info_supports_files(nint app);
    [LibraryImport(Gio)] private static partial int g_app_info_supports_uris(nint app);
    [LibraryImport(GObject)] private static partial void g_object_unref(nint instance);
    [LibraryImport(Glib)] private static partial nint g_list_prepend(nint list, nint data);
    [LibraryImport(Glib)] private static partial void g_list_free(nint list);
    [LibraryImport(Glib)] private static partial void g_error_free(nint error);
    [LibraryImport(Gio, StringMarshalling = StringMarshalling.Utf8)] private static partial nint g_file_new_for_path(string path);
    [LibraryImport(Gio, StringMarshalling = StringMarshalling.Utf8)] private static partial nint g_file_query_info(nint file, string attributes, int flags, nint cancellable, out nint error);
    [LibraryImport(Gio, StringMarshalling = StringMarshalling.Utf8)] private static partial nint g_app_info_get_default_for_type(string type, int mustSupportUris);
    [LibraryImport(Gio, StringMarshalling = StringMarshalling.Utf8)] private static partial nint g_app_info_get_all_for_type(string type);
    [LibraryImport(Gio, StringMarshalling = StringMarshalling.Utf8)] private static partial nint g_desktop_app_info_new(string desktopId);
    [LibraryImport(Gio)] private static partial int g_app_info_launch(nint app, nint files, nint launchContext, out nint error);

    /// <inheritdoc/>
    protected override (IReadOnlyList<FileApplication> Recommended, IReadOnlyList<FileApplication> Other) FindApplications(string path)
    {
        try
        {
            string? contentType = ContentType(path);
            var known = new HashSet<string>(StringComparer.Ordinal);
            var defaults = new List<FileApplication>();
            if (contentType is not null)
            {
                // Passing 0 for mustSupportUris lets applications that accept only local files
                // qualify. If no default exists this returns zero, and then both ReadApp and Unref
                // do nothing.
                nint defaultApp = g_app_info_get_default_for_type(contentType, 0);
                try
                {
                    FileApplication? app = ReadApp(defaultApp);
                    if (app is not null)
                    {
                        // The default's id is recorded first so that its entry in the type list is
                        // rejected by ReadApps and not listed twice.
                        known.Add(app.Id);
                        defaults.Add(app with { IsDefault = true });
                    }
                }
                finally { Unref(defaultApp); }
                // The applications in the type list are not filtered by should_show, unlike the
                // general list below.
                defaults.AddRange(ReadApps(g_app_info_get_all_for_type(contentType), known, false));
            }
            // This also runs when the content type is null, so every visible application then ends
            // up in Other.
            var others = ReadApps(g_app_info_get_all(), known, true);
            // Only Other is sorted by name; Recommended keeps the default first, followed by GIO's
            // own order.
            others.Sort((left, right) => StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name));
            return (defaults, others);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // Only missing-library errors are translated here; an IOException from ContentType
            // passes through unchanged.
            throw new PlatformNotSupportedException("The GLib/GIO desktop library is required to choose an application on Linux.", e);
        }
    }

    /// <summary>Returns the MIME type resolved by the desktop's shared-MIME-info database.</summary>
    private static string? ContentType(string path)
    {
        nint file = g_file_new_for_path(path);
        try
        {
            nint info = g_file_query_info(file, "standard::content-type", 0, nint.Zero, out nint error);
            try
            {
                if (info == nint.Zero)
                {
                    // The message is copied out by ErrorMessage before the finally block frees the
                    // GError.
                    throw new IOException(ErrorMessage(error, "The file type could not be determined."));
                }
                // The content-type string belongs to info, so it is copied before info is
                // released. A zero pointer yields null.
                return Marshal.PtrToStringUTF8(g_file_info_get_content_type(info));
            }
            finally
            {
                Unref(info);
                if (error != nint.Zero)
                {
                    g_error_free(error);
                }
            }
        }
        finally
        {
            Unref(file);
        }
    }

    /// <summary>
    /// Takes ownership of the list: every element and the list itself are released, even if reading
    /// fails. The known set is mutated, so ids added here also exclude those applications from
    /// later calls.
    /// </summary>
    private static List<FileApplication> ReadApps(nint list, HashSet<string> known, bool installedOnly)
    {
        var apps = new List<FileApplication>();
        try
        {
            for (nint node = list; node != nint.Zero;)
            {
                GList item = Marshal.PtrToStructure<GList>(node);
                // The loop advances before the filter's continue, so skipped nodes do not stall
                // the walk.
                node = item.Next;
                if (installedOnly && g_app_info_should_show(item.Data) == 0)
                {
                    continue;
                }
                FileApplication? app = ReadApp(item.Data);
                // HashSet.Add returns false for an id already seen, so the first occurrence wins.
                // Only accepted applications add their id.
                if (app is not null && known.Add(app.Id))
                {
                    apps.Add(app);
                }
            }
        }
        finally
        {
            // A second pass releases each element's reference, because g_list_free frees only the
            // nodes.
            for (nint node = list; node != nint.Zero;)
            {
                GList item = Marshal.PtrToStructure<GList>(node);
                Unref(item.Data);
                node = item.Next;
            }
            g_list_free(list);
        }
        return apps;
    }

    /// <summary>
    /// Borrows the reference and never releases it; the caller keeps ownership.
    /// </summary>
    private static FileApplication? ReadApp(nint app)
    {
        if (app == nint.Zero || !AcceptsFile(app))
        {
            return null;
        }
        string? id = Marshal.PtrToStringUTF8(g_app_info_get_id(app));
        string? name = Marshal.PtrToStringUTF8(g_app_info_get_display_name(app));
        // An application with a blank id or name is treated as unusable. IsDefault starts false,
        // and FindApplications sets it only for the type's default.
        return string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name)
            ? null
            : new FileApplication(id, name, false);
    }

    // GLib's gboolean is "int"-sized, so the managed return type is an ABI int rather
    // than a C# bool (which the source generator's blittability check rejects).
    private static bool AcceptsFile(nint app) =>
        g_app_info_supports_files(app) != 0 || g_app_info_supports_uris(app) != 0;

    /// <inheritdoc/>
    protected override void LaunchApplication(string path, string applicationId)
    {
        // This returns zero when no desktop entry with that id exists any more, which the check
        // below reports.
        nint app = g_desktop_app_info_new(applicationId);
        try
        {
            if (app == nint.Zero || !AcceptsFile(app))
            {
                throw new IOException("The selected application is no longer available for files.");
            }
            nint file = g_file_new_for_path(path);
            // Prepending to an empty (zero) list gives a one-node list holding the file. Freeing
            // the list does not release the file, hence the separate Unref.
            nint files = g_list_prepend(nint.Zero, file);
            try
            {
                int launched = g_app_info_launch(app, files, nint.Zero, out nint error);
                try
                {
                    if (launched == 0)
                    {
                        throw new IOException(ErrorMessage(error, "The desktop could not open the file in that application."));
                    }
                }
                finally
                {
                    if (error != nint.Zero)
                    {
                        g_error_free(error);
                    }
                }
            }
            finally
            {
                g_list_free(files);
                Unref(file);
            }
        }
        finally
        {
            Unref(app);
        }
    }

    /// <summary>
    /// Reads only the Message field of the GError; a null message falls back to the given text.
    /// </summary>
    private static string ErrorMessage(nint error, string fallback) =>
        error == nint.Zero ? fallback : Marshal.PtrToStringUTF8(Marshal.PtrToStructure<GError>(error).Message) ?? fallback;

    private static void Unref(nint instance)
    {
        if (instance != nint.Zero)
        {
            g_object_unref(instance);
        }
    }

    /// <summary>
    /// The field order and sizes mirror GLib's GError (a 32-bit quark, an int code, a message
    /// pointer), because the struct is read straight from native memory.
    /// </summary>
    private readonly struct GError
    {
        public readonly uint Domain;
        public readonly int Code;
        public readonly nint Message;
    }

    /// <summary>
    /// This mirrors GLib's GList node: the data pointer, then the next and previous links, in that
    /// order.
    /// </summary>
    private readonly struct GList
    {
        public readonly nint Data;
        public readonly nint Next;
        public readonly nint Previous;
    }
}
