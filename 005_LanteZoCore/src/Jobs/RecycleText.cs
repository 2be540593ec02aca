namespace LanteZo.Core.Jobs;

/// <summary>
/// One place for the OS deletion destination. Windows still calls it the Recycle Bin;
/// macOS and Linux are told the truth: items go to Trash.
/// </summary>
public static class RecycleText
{
    /// <summary>
    /// Decided on each read from the running OS, not cached.
    /// </summary>
    public static string Destination =>
        OperatingSystem.IsWindows() ? "the Recycle Bin" : "Trash";

    /// <summary>
    /// Same choice as Destination, without the leading article.
    /// </summary>
    public static string BareDestination =>
        OperatingSystem.IsWindows() ? "Recycle Bin" : "Trash";

    public static string FromDestination =>
        OperatingSystem.IsWindows() ? "the Recycle Bin" : "Trash";

    /// <summary>
    /// Each result starts lower-case and ends with a full stop. Unlisted classifications get the
    /// generic wording.
    /// </summary>
    public static string Explain(FileSystem.RecycleClassification c) => c switch
    {
        FileSystem.RecycleClassification.NoRecycleBin =>
            OperatingSystem.IsWindows()
                ? "this location has no Recycle Bin (network shares and most removable drives)."
                : "this location has no usable Trash (some network and removable locations have none).",
        FileSystem.RecycleClassification.TooLarge => $"the item is larger than {Destination} accepts.",
        FileSystem.RecycleClassification.NameTooLong => $"the path is too long for {Destination}.",
        _ => $"{Destination} cannot take it.",
    };
}
