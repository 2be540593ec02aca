namespace LanteZo.Core.Jobs;

/// <summary>Plain words for file-system errors, and the class of error a remembered answer applies to.</summary>
public static class ErrorText
{
    private const int SharingViolation = 32, LockViolation = 33, DiskFull = 112, HandleDiskFull = 39;
    private const int ENOSPC = 28, EBUSY = 16, ETXTBSY = 26, EACCES = 13, EPERM = 1, EROFS = 30;

    /// <summary>The class of an error: "sharing", "access", "missing", "full", "path" or "io".</summary>
    public static string Classify(Exception ex)
    {
        switch (ex)
        {
            case UnauthorizedAccessException:
                return "access";
            case FileNotFoundException or DirectoryNotFoundException or DriveNotFoundException:
                return "missing";
            case PathTooLongException:
                return "path";
        }
        int code = ex.HResult & 0xFFFF;
        if (OperatingSystem.IsWindows())
        {
            if (code is SharingViolation or LockViolation) return "sharing";
            if (code is DiskFull or HandleDiskFull) return "full";
            if (code == 5) return "access";
        }
        else
        {
            // On Unix the HResult carries errno.
            if (code is EBUSY or ETXTBSY) return "sharing";
            if (code == ENOSPC) return "full";
            if (code is EACCES or EPERM or EROFS) return "access";
        }
        return "io";
    }

    /// <summary>The message of an error as one sentence that ends with a period.</summary>
    public static string Describe(Exception ex)
    {
        var message = ex.Message.Trim();
        if (message.Length == 0) message = Classify(ex) switch
        {
            "sharing" => "The item is in use by another program",
            "access" => "Access is denied",
            "missing" => "The item was not found",
            "full" => "There is not enough space on the disk",
            _ => "An input or output error occurred",
        };
        return message.EndsWith('.') || message.EndsWith('!') || message.EndsWith('?') ? message : message + ".";
    }

    /// <summary>The text without its final period, so it can stand inside a longer sentence.</summary>
    public static string WithoutFinalPeriod(string text) => text.TrimEnd().TrimEnd('.');
}
