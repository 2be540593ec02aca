/*
 * Holds the fixed English sentences a cabinet gets when LanteZo refuses to change it, fails to
 * read it, adds a listing note or reports a test, plus helpers that fill counts, sizes, names and
 * compression settings into such sentences. Numbers are formatted through the invariant culture,
 * so the digit grouping is always a comma whatever the user's locale. File names go through
 * ShortName, which escapes them and trims them to MaxNameChars; archive names in the test
 * sentences are inserted as given. Size, Method and Attributes build the phrases that other
 * sentences and the per-file detail line embed.
 */
namespace LanteZo.Core.Archives.Cab;

using System.Globalization;

// CabTexts is the sentences a cabinet gets in a preflight and in a test.
internal static class CabTexts
{
    internal const string RefusalIdKey = "LanteZo.CabRefusalId";

    /// <summary>
    /// ShortName returns an escaped name of up to this many characters unchanged. A longer name
    /// keeps at most 39 characters of its head and 40 of its tail around a single ellipsis, so the
    /// result never exceeds 80.
    /// </summary>
    internal const int MaxNameChars = 80;

    /// <summary>
    /// The constants from here to TimesGuard explain why a cabinet is left unchanged, or what the
    /// user must confirm or review before a change goes ahead.
    /// </summary>
    internal const string SetMember =
        "This cabinet is one part of a set of cabinets. LanteZo reads a whole set but does not change its parts.";
    internal const string ReservedFields =
        "This cabinet uses header fields that the format reserves. LanteZo does not know what they mean, so it does not change the cabinet.";
    internal const string UnknownFlags =
        "This cabinet's header has flags LanteZo does not know, so it does not change the cabinet.";
    internal const string TrailingData =
        "This file has data after the end of the cabinet that is not a digital signature. LanteZo does not carry such data over, so it does not change the cabinet.";
    internal const string InvalidArchive =
        "This cabinet is damaged, or its structure is inconsistent. LanteZo does not change a damaged cabinet. Test archive integrity shows what is wrong.";
    internal const string NonStandardLayout =
        "This cabinet is not laid out the way Windows' tools write cabinets. LanteZo reads it but does not change it.";
    internal const string TooManyFolders =
        "This cabinet has more than 1,024 CAB folders (groups of files compressed together). LanteZo reads it but does not change it.";
    internal const string UnknownCompressionBits =
        "A CAB folder of this cabinet (a group of files compressed together) states compression settings outside the documented range. LanteZo does not change the cabinet.";
    internal const string UnknownMethod =
        "A CAB folder of this cabinet (a group of files compressed together) uses a compression method LanteZo does not know. LanteZo does not change the cabinet.";
    internal const string UnknownAttributes =
        "A file in this cabinet has attribute bits that the format reserves. LanteZo does not know what they mean, so it does not change the cabinet.";
    internal const string NameNotUtf8 =
        "A file name in this cabinet is marked as UTF-8 but is not valid UTF-8. LanteZo does not change the cabinet.";
    internal const string UnsafeName =
        "A file name in this cabinet cannot be used safely: it is an absolute path, or contains \"..\", a drive, a colon, a control character or a reserved name. LanteZo does not change the cabinet.";
    internal const string OverlappingFiles =
        "Two files in this cabinet share the same stored data. LanteZo does not change the cabinet.";
    internal const string SignedWithExtraReserve =
        "This cabinet is signed and also reserves other space in its header, in its CAB folders (groups of files compressed together) or in its data blocks. LanteZo does not rewrite that combination, so it does not change the cabinet.";
    internal const string OversizedBlock =
        "A data block of this cabinet is larger than Windows accepts. LanteZo reads the cabinet but does not change it.";
    internal const string UnownedBytes =
        "This cabinet contains stored data that belongs to no file. LanteZo does not carry such data over, so it does not change the cabinet.";
    internal const string UnusedBlockBytes =
        "A data block of this cabinet contains bytes that its compression does not use. LanteZo does not carry such data over, so it does not change the cabinet.";
    internal const string QuantumUnavailable =
        "This cabinet uses Quantum compression, which this version of LanteZo does not read. LanteZo does not change the cabinet.";
    /// <summary>
    /// VerificationRaw and VerificationChecksum describe a rebuilt cabinet that failed its own
    /// check. Their wording says that nothing was published.
    /// </summary>
    internal const string VerificationRaw =
        "The check of the rebuilt cabinet found that a CAB folder (a group of files compressed together) which had to be copied unchanged differs from the original. Nothing was published; the original cabinet is unchanged.";
    internal const string VerificationChecksum =
        "A rebuilt data block has an incorrect checksum field. LanteZo stopped before publishing the cabinet.";
    internal const string NameClash =
        "A file in this cabinet has the same name as a folder that other files of the cabinet lie in. LanteZo does not change the cabinet.";
    internal const string BrokenSignatureReference =
        "This cabinet's header refers to a digital signature that is not where the header says. LanteZo does not change the cabinet.";
    /// <summary>
    /// Begins with a space so it can be appended straight after one of the refusal sentences above.
    /// </summary>
    internal const string ReadOnlyNext =
        " Use F5 to copy any files LanteZo can read.";
    internal const string NoEmptyFolder =
        "A cabinet cannot hold an empty folder: it stores files only, and a folder exists while a file is inside it. Copy or move files to the path you want instead.";
    internal const string OnlyFolders =
        "Only folders without files were selected, and a cabinet stores files only. Nothing was packed.";
    internal const string TooManyNewFolders =
        "This change would give the cabinet more than 1,024 CAB folders (groups of files compressed together). Pack the files into a new cabinet instead.";
    internal const string ForeignReserves =
        "This cabinet reserves space for another program's data in its CAB folders (groups of files compressed together) or in its data blocks. LanteZo can rename files in it, but it cannot add, replace or delete files that have content: it would have to write or drop such data, and it does neither.";
    /// <summary>
    /// The three guard texts ask for confirmation or review rather than refusing.
    /// </summary>
    internal const string SignatureGuard =
        "This cabinet is digitally signed. Confirm the loss of its signature before it is changed.";
    internal const string FoldersGuard =
        "Review the folders a cabinet does not store before continuing.";
    internal const string TimesGuard =
        "Review the times a cabinet cannot store before continuing.";

    /// <summary>
    /// The constants from here to TestNested are read errors and listing notes. Unlike the texts
    /// above, they concern reading a cabinet, not changing it.
    /// </summary>
    internal const string InstallShield =
        "This is an InstallShield cabinet, a different format from Microsoft's cabinet (CAB). LanteZo does not read it.";
    internal const string NoQuantum =
        "This file is compressed with Quantum, which this version of LanteZo does not read.";
    internal const string MszipSignature =
        "The cabinet's MSZIP data is damaged: a block does not start with its \"CK\" mark.";
    internal const string MszipData = "The cabinet's MSZIP data is damaged.";
    internal const string LzxBlock = "The cabinet's LZX data is damaged: a block header is not valid.";
    internal const string LzxTree = "The cabinet's LZX data is damaged: a code table is not valid.";
    internal const string LzxMatch = "The cabinet's LZX data is damaged: a reference points outside the data.";
    internal const string LzxShort = "The cabinet's LZX data ends early.";
    internal const string RunError =
        "This file's data blocks do not fit in the cabinet: the cabinet is damaged or cut short.";
    internal const string RangeError =
        "This file's data lies outside the part of the cabinet it belongs to: the cabinet is damaged.";
    internal const string ReplayError =
        "LanteZo stopped because these files require too many repeated reads of cabinet data. Try reading a smaller selection.";
    /// <summary>
    /// A hint about encryption; it does not claim the data is encrypted, only that reserved areas
    /// make that possible.
    /// </summary>
    internal const string ReserveHint =
        "This cabinet also has reserved areas, which some programs use to encrypt a cabinet. If it is encrypted, the data is not damaged, but LanteZo cannot read it.";
    internal const string SetError =
        "This file's data begins or continues in a cabinet of the set that is missing or does not fit the set.";
    internal const string LegacyNames =
        "Some file names in this cabinet contain characters outside ASCII without saying how they are encoded. LanteZo reads them as Western European (Windows-1252). If the cabinet was made on a computer set to another language, those names show wrong characters here, and files copied out get the names shown. The names stored in the cabinet are not changed.";
    internal const string InvalidUtf8 =
        "A file name in this cabinet is marked as UTF-8 but is not valid UTF-8. It is shown as Western European text.";
    internal const string SignedNote =
        "This cabinet is digitally signed. F3 on the cabinet file shows the signature.";
    internal const string SignedWritableNote =
        "This cabinet is digitally signed. F3 on the cabinet file shows the signature. Changing the cabinet removes the signature; LanteZo asks first.";
    internal const string SelectToTest =
        "Select ZIP or CAB archives (or open one) to test them.";
    internal const string TestNested =
        "A cabinet inside another archive or file cannot be tested in place. Copy it to a folder with F5 and test the copy.";

    /// <summary>
    /// The count is a long so that a total far beyond the format's 65,535 can still be shown. For
    /// example, 70000 gives "This change would make 70,000."
    /// </summary>
    internal static string TooManyFiles(long count)
    {
        // Without Invariant, a German culture would print 70000 as "70.000".
        return FormattableString.Invariant(
            $"A cabinet can hold at most 65,535 files. This change would make {count:N0}.");
    }

    /// <summary>
    /// bytes is the encoded length of the name together with its folders. For example, 300 reads
    /// "this one takes 300", with the name cut by ShortName.
    /// </summary>
    internal static string NameTooLong(string name, int bytes)
    {
        return FormattableString.Invariant(
            $"The name “{ShortName(name)}” is too long for a cabinet: a name with its folders can take at most 255 bytes, and this one takes {bytes:N0}.");
    }

    internal static string FileTooLarge(string name)
    {
        // No number is formatted here, so plain interpolation is enough; only the name needs
        // shortening.
        return $"“{ShortName(name)}” is larger than a cabinet can store as one file (2 GiB minus 32 KiB).";
    }

    internal static string WorstCaseTooLarge(long bytes)
    {
        // Size already formats with the invariant culture, so this string needs no Invariant
        // wrapper.
        return $"LanteZo cannot be sure that this cabinet stays within the format's limit of 2 GiB: {Size(bytes)} of data can need more in the worst case. Put fewer files into one cabinet.";
    }

    internal static string PackingTooSlow(long bytes)
    {
        return $"Packing {Size(bytes)} with LZX at this level needs more processing time than LanteZo allows for one archive job. Pack fewer files into one cabinet, or choose the Normal level or MSZIP.";
    }

    internal static string ChangeTooSlow(long bytes)
    {
        // Names the LZX workload of a change, which covers both the touched CAB folders that are
        // compressed again and the added files.
        return $"This change would compress {Size(bytes)} with LZX, which needs more processing time than LanteZo allows for one archive job. A change compresses again every CAB folder (a group of files compressed together) that it touches, and it compresses the files it adds. Add fewer files at once, or copy the files out with F5 and pack a new cabinet.";
    }

    internal static string FolderTooLarge(string name)
    {
        return $"The CAB folder (a group of files compressed together) that holds “{ShortName(name)}” would grow beyond what one CAB folder can store (2 GiB minus 32 KiB).";
    }

    internal static string NoCabinetInside(string name)
    {
        return $"LanteZo found no cabinet (CAB archive) inside “{ShortName(name)}”.";
    }

    internal static string NotCabinet(string detail)
    {
        // detail is inserted before the final full stop, so it should not end with one itself.
        return $"This file is not a readable cabinet: {detail}.";
    }

    internal static string BadVersion(int major, int minor)
    {
        return FormattableString.Invariant(
            $"This file has a cabinet signature but version {major}.{minor}. LanteZo reads version 1.3.");
    }

    internal static string DataError(int block, int folder)
    {
        return FormattableString.Invariant(
            $"The cabinet's data is damaged: the checksum of data block {block:N0} in CAB folder {folder:N0} (a group of files compressed together) does not match.");
    }

    internal static string BlockError(int block, int folder)
    {
        return FormattableString.Invariant(
            $"The cabinet's data is damaged: data block {block:N0} in CAB folder {folder:N0} (a group of files compressed together) states an impossible size.");
    }

    internal static string UnsupportedMethod(string method)
    {
        return $"This file is stored with a compression method LanteZo does not read ({method}).";
    }

    internal static string CompleteSet(int count)
    {
        // Every number in these formatted sentences is formatted with N0, so 1200 cabinets shows
        // as "1,200".
        return FormattableString.Invariant(
            $"This is the first cabinet of a set of {count:N0}. The files of the whole set are shown.");
    }

    internal static string IncompleteSet(string reason, int count)
    {
        // Uses the singular wording only for exactly one cabinet found; 0 or any larger count
        // takes the plural branch, e.g. "the 3 cabinets that were found".
        return count == 1
            ? $"This set of cabinets is not complete here ({reason}). The files of the 1 cabinet that was found are shown; files stored in the others are missing from this list or cannot be opened."
            : FormattableString.Invariant(
                $"This set of cabinets is not complete here ({reason}). The files of the {count:N0} cabinets that were found are shown; files stored in the others are missing from this list or cannot be opened.");
    }

    internal static string LaterCabinet(string name)
    {
        return $"This cabinet is a later part of a set. The set's files are listed under “{ShortName(name)}”, the earliest cabinet of the set found here; open that one.";
    }

    // SetFormat is the format line of a cabinet set.
    internal static string SetFormat(int count)
    {
        // A count of 1 gives "CAB (1 cabinet)", and 3 gives "CAB (3 cabinets)".
        return count == 1
            ? "CAB (1 cabinet)"
            : FormattableString.Invariant($"CAB ({count:N0} cabinets)");
    }

    internal static string TestEmpty(string archive)
    {
        return $"“{archive}” contains no files.";
    }

    // TestPassed is the sentence a cabinet's test ends with.
    internal static string TestPassed(string archive, int checkedFiles, int total)
    {
        // The pronoun follows the number of files that passed, while the noun follows the total.
        // With checkedFiles 1 and total 3 the sentence reads "had 1 of 3 files pass. Its data
        // decoded…".
        string subject = checkedFiles == 1 ? "Its" : "Their";
        string files = total == 1 ? "file" : "files";
        return FormattableString.Invariant(
            $"“{archive}” had {checkedFiles:N0} of {total:N0} {files} pass. {subject} data decoded successfully and every required block had a matching checksum. Cabinet checksums detect accidental damage.");
    }

    internal static string TestWithoutChecksum(string archive, int count)
    {
        // The count of 1 gets its own singular sentence, not just a different noun, because the
        // pronoun and "a data block" change too.
        return count == 1
            ? $"“{archive}” had 1 file decode successfully using a data block without a checksum. Its integrity could not be verified."
            : FormattableString.Invariant(
                $"“{archive}” had {count:N0} files decode successfully using data blocks without checksums. Their integrity could not be verified.");
    }

    internal static string TestFolderDamage(string archive, int folder, string detail)
    {
        // folder is shown exactly as passed, and detail is appended after the colon unchanged.
        return FormattableString.Invariant(
            $"“{archive}”, CAB folder {folder:N0}, data that belongs to no file: {detail}");
    }

    internal static string TestTableDamage(string archive, string detail)
    {
        return $"The file list of “{archive}” is damaged ({detail}). Only the files listed were tested.";
    }

    internal static string TestUnsupported(string member, string method)
    {
        return $"“{member}” was not checked: unsupported compression ({method}).";
    }

    internal static string TestOversize(string archive, long count)
    {
        // count is a long because it counts data blocks, not files; the singular branch matches
        // only exactly 1.
        return count == 1
            ? $"1 data block of “{archive}” is larger than Windows accepts. Windows' own tools may refuse this cabinet."
            : FormattableString.Invariant(
                $"{count:N0} data blocks of “{archive}” are larger than Windows accepts. Windows' own tools may refuse this cabinet.");
    }

    internal static string TestIncomplete(string archive, string reason, int count)
    {
        return FormattableString.Invariant(
            $"The set of “{archive}” is incomplete ({reason}). Files in missing cabinets are unknown. Listed files unavailable: {count:N0}.");
    }

    internal static string TestSigned(string archive)
    {
        return $"“{archive}” is digitally signed. Test does not check the signature; F3 on the cabinet file shows it.";
    }

    /// <summary>
    /// Prefixes a refusal sentence so it can appear among the test results as advice about changes,
    /// not as a test failure.
    /// </summary>
    internal static string TestRefusal(string text)
    {
        return "Note for changes: " + text;
    }

    internal static string TestOmitted(int count)
    {
        // The lines counted here are the ones cut from the test report; 1 takes the singular
        // wording.
        return count == 1
            ? "1 more line is not shown."
            : FormattableString.Invariant($"{count:N0} more lines are not shown.");
    }

    internal static string FileTableWarning(string detail)
    {
        return $"The cabinet's file list is damaged after the files shown: {detail}.";
    }

    internal static string MoreNotes(int count)
    {
        return count == 1
            ? "There is 1 more listing note."
            : FormattableString.Invariant($"There are {count:N0} more listing notes.");
    }

    // MemberDetails is the one detail line of a file.
    internal static string MemberDetails(string method, int folder, int count, string attributes)
    {
        // For example, MSZIP in folder 2 of 5 with read-only and hidden set gives "MSZIP · CAB
        // folder 2 of 5 · read-only, hidden". The folder number is shown exactly as the caller
        // passes it.
        return FormattableString.Invariant($"{method} · CAB folder {folder:N0} of {count:N0}") + AttributeSuffix(attributes);
    }

    internal static string InvalidFolderDetails(string attributes)
    {
        // Used in place of the folder part when a file's folder index points at no valid CAB
        // folder; the attribute words still follow.
        return "no valid CAB folder" + AttributeSuffix(attributes);
    }

    private static string AttributeSuffix(string attributes)
    {
        // An empty attribute text adds nothing, so no separator is left dangling at the end of the
        // line.
        return attributes.Length == 0 ? "" : " · " + attributes;
    }

    // Attributes is the file attribute word, or empty when none is set.
    internal static string Attributes(ushort attributes)
    {
        // Zero gives an empty string, which AttributeSuffix then omits.
        if (attributes == 0)
        {
            return "";
        }

        // Only five bits get words, so a value that has only other bits set still ends with an
        // empty list and yields an empty string.
        List<string> parts = new List<string>(6);
        if ((attributes & CabFormat.AttribReadOnly) != 0)
        {
            parts.Add("read-only");
        }
        if ((attributes & CabFormat.AttribHidden) != 0)
        {
            parts.Add("hidden");
        }
        if ((attributes & CabFormat.AttribSystem) != 0)
        {
            parts.Add("system");
        }
        if ((attributes & CabFormat.AttribArchive) != 0)
        {
            parts.Add("archive");
        }
        if ((attributes & CabFormat.AttribExec) != 0)
        {
            parts.Add("run after extraction");
        }

        // The words always appear in the fixed order checked above; read-only plus archive gives
        // "read-only, archive".
        return string.Join(", ", parts);
    }

    // Detail uses the archive test's text for a detail message.
    internal static string Detail(string message)
    {
        // Delegates, so cabinet tests and other archive tests show details in the same form.
        return ArchiveTestTexts.Detail(message);
    }

    // ShortName shortens a long name to its head and its tail.
    internal static string ShortName(string name)
    {
        // Escaping comes first, so the length limit is measured on the text as it is displayed.
        string escaped = LanteZo.Core.Resources.DisplayNameEscaping.Escape(name);
        if (escaped.Length <= MaxNameChars)
        {
            return escaped;
        }

        // head ends on a unit boundary within the first 39 characters. tail is the first unit
        // boundary from which at most 40 characters remain. Walking by displayed units means an
        // escape sequence is never cut in half. The walk relies on DisplayedUnit returning at
        // least 1 each time.
        int head = 0;
        int tail = escaped.Length;
        int position = 0;
        while (position < escaped.Length)
        {
            // Checked before advancing, so tail is set at the start of a unit and only once. For
            // 100 single-character units it becomes 60, leaving 40 characters.
            if (tail == escaped.Length && escaped.Length - position <= 40)
            {
                tail = position;
            }

            position += LanteZo.Core.Resources.DisplayNameEscaping.DisplayedUnit(escaped.AsSpan(position));
            // position is the end of the unit just passed. For 100 single-character units head
            // stops at 39, and the result is 39 + 1 + 40 = 80 characters.
            if (position <= 39)
            {
                head = position;
            }
        }

        return string.Concat(
            escaped.AsSpan(0, head),
            "…".AsSpan(),
            escaped.AsSpan(tail));
    }

    internal static string Size(long bytes)
    {
        CultureInfo culture = CultureInfo.InvariantCulture;
        // Negative sizes are treated as unknown, not formatted as numbers.
        if (bytes < 0)
        {
            return "unknown size";
        }

        if (bytes == 1)
        {
            return "1 byte";
        }

        // 0 gives "0 bytes" and 1023 gives "1,023 bytes".
        if (bytes < 1024)
        {
            return bytes.ToString("N0", culture) + " bytes";
        }

        // From 1024 up to 999,999 bytes the value is divided by 1024 and shown with at most one
        // decimal. For example, 1536 gives "1.5 KB" and 999999 gives "976.6 KB". From a million
        // bytes up, the text comes from SizeText.Compact.
        if (bytes < 1000 * 1000)
        {
            return (bytes / 1024.0).ToString("0.#", culture) + " KB";
        }

        return LanteZo.Core.Resources.SizeText.Compact(bytes, culture);
    }

    // Method names a CAB folder's compression method with its setting,
    // and the reserved bits of the method word when asked to.
    internal static string Method(ushort typeCompress, bool includeReservedBits = true)
    {
        // The method, window exponent and Quantum level are separate bit fields of the same word,
        // each extracted by CabFormat.
        int method = CabFormat.Method(typeCompress);
        int window = CabFormat.Window(typeCompress);
        int level = CabFormat.QuantumLevel(typeCompress);
        // A window exponent inside the range the text accepts is shown as a memory size; any other
        // value is shown as the raw exponent instead. Quantum accepts 10 to 21 and LZX 15 to 21.
        // For example, LZX with window 21 gives "LZX 2 MiB", and with window 22 it gives "LZX,
        // window exponent 22".
        string text = method switch
        {
            CabFormat.MethodStored => "stored",
            CabFormat.MethodMszip => "MSZIP",
            CabFormat.MethodQuantum =>
                window is >= 10 and <= 21
                    ? FormattableString.Invariant($"Quantum, level {level}, memory {WindowSize(window)}")
                    : FormattableString.Invariant($"Quantum, level {level}, memory exponent {window}"),
            CabFormat.MethodLzx =>
                window is >= 15 and <= 21
                    ? "LZX " + WindowSize(window)
                    : FormattableString.Invariant($"LZX, window exponent {window}"),
            _ => FormattableString.Invariant($"unknown method {method}"),
        };

        // Nonzero reserved bits are appended in four hex digits, e.g. "MSZIP, reserved bits
        // 0x0100", unless the caller passes false.
        int reserved = CabFormat.ReservedCompressionBits(typeCompress);
        return reserved != 0 && includeReservedBits
            ? FormattableString.Invariant($"{text}, reserved bits 0x{reserved:X4}")
            : text;
    }

    /// <summary>
    /// Only called with exponents 10 to 21. Exponent 20 gives "1 MiB" and 21 gives "2 MiB".
    /// Exponent 15 gives "32 KiB" and 10 gives "1 KiB".
    /// </summary>
    private static string WindowSize(int window)
    {
        return window >= 20
            ? FormattableString.Invariant($"{1 << (window - 20)} MiB")
            : FormattableString.Invariant($"{1 << (window - 10)} KiB");
    }
}
