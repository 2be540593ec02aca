/*
 * Builds the Avalonia form for packing a selection into an archive: target path, format,
 * compression method and level, CAB and 7z options, and password protection. Changing the format
 * rebuilds the dependent method and level lists and shows or hides rows. While the path is still
 * the generated one, a format change also rewrites it. Every edit ends in Validate, and the
 * `updating` flag separates the dialog's own writes to controls from user edits. Callers push
 * estimates and problems in through SetEstimate and ShowProblem, then collect the password through
 * TakePassword, or through CopyPassword followed by CompleteTransfer.
 */
using System.Collections;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Media;
using LanteZo.Core.Archives;
using LanteZo.Core.Archives.Cab;

namespace LanteZo.App.Views;

internal sealed partial class ArchiveCreationDialog : IDisposable
{
    private readonly TextBox path;
    private readonly TextBox password;
    private readonly TextBox confirmation;
    private readonly ComboBox format;
    private readonly ComboBox level;
    private readonly ComboBox archiveMethod;
    private readonly ComboBox codec;
    private readonly ComboBox filter;
    private readonly ComboBox dictionary;
    private readonly ComboBox header;
    private readonly ComboBox protection;
    private readonly ComboBox cabMethod;
    private readonly ComboBox cabWindow;
    private readonly NumericUpDown delta;
    private readonly Control methodRow;
    private readonly Control levelRow;
    private readonly Control protectionRow;
    private readonly Control protectionRows;
    private readonly Control confirmationRow;
    private readonly Control dictionaryRow;
    private readonly Control deltaRow;
    private readonly Control cabMethodRow;
    private readonly Control cabWindowRow;
    private readonly TextBlock fixedMethod;
    private readonly TextBlock passwordHelp;
    private readonly TextBlock cabHelp;
    private readonly Expander advanced;
    private readonly TextBlock problem;
    private readonly TextBlock preview;
    private readonly TextBlock estimate;
    /// <summary>
    /// Set while the dialog writes to its own controls, so handlers don't treat those writes as
    /// user edits and ChangeFormat and ChangeCabMethod don't run again in the middle of their own
    /// updates.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Stays true until the user types in the path box; while it is true, ChangeFormat replaces the
    /// path with generatedStem plus the chosen format's extension.
    /// </summary>
    private bool generatedPath = true;
    private readonly string generatedStem;
    private readonly Func<ArchivePlan, ArchiveJobAvailability> availability;
    private readonly string? singleFileName;
    private readonly Func<ArchivePlan, bool> composes;
    /// <summary>
    /// A message set by ShowProblem that blocks CanConfirm; path edits, user password edits, a
    /// format change or MarkExistingTarget clear it.
    /// </summary>
    private string? externalProblem;
    private LanteZo.App.Services.PackEstimateResult? estimateFacts;

    internal ArchiveCreationDialog(
        string suggestedPath,
        string selectedSummary,
        IReadOnlyList<ArchiveCreationFormat> formats,
        Func<ArchivePlan, ArchiveJobAvailability> availability,
        string? singleFileName = null,
        Func<ArchivePlan, bool>? composes = null)
    {
        // Strips a recognized archive ending so that switching formats swaps the ending instead of
        // stacking a second one; when nothing matches, the whole suggested path is the stem.
        var suffix = KnownSuffix(suggestedPath);
        generatedStem = suffix is null
            ? suggestedPath
            : suggestedPath[..^suffix.Length];
        path = new TextBox { Text = suggestedPath, MinWidth = 240 };
        format = Box("Archive format", formats);
        // The first format in the list is the default, and the constructor's final ChangeFormat
        // call builds the rest of the form from it.
        format.SelectedIndex = 0;
        // Level and method start empty; ChangeFormat fills them for the selected format.
        level = Box("Compression level", Array.Empty<object>());
        archiveMethod = Box("Compression method", Array.Empty<object>());
        cabMethod = Box("CAB method", new[]
        {
            new Choice<ArchiveCabMethod>("LZX", ArchiveCabMethod.Lzx),
            new Choice<ArchiveCabMethod>("MSZIP", ArchiveCabMethod.Mszip),
            new Choice<ArchiveCabMethod>("Stored", ArchiveCabMethod.Stored)
        });
        // Each value is a power of two exponent matching its label: 21 gives 2^21 = 2,097,152
        // bytes (2 MiB), and 15 gives 32,768 bytes (32 KiB).
        cabWindow = Box("LZX window", new[]
        {
            new Choice<int>("2 MiB", 21),
            new Choice<int>("1 MiB", 20),
            new Choice<int>("512 KiB", 19),
            new Choice<int>("256 KiB", 18),
            new Choice<int>("128 KiB", 17),
            new Choice<int>("64 KiB", 16),
            new Choice<int>("32 KiB", 15)
        });
        ToolTip.SetTip(cabMethod,
            "LZX favors size and takes longer. MSZIP is fast. Stored does not compress. Windows reads all three.");
        Avalonia.Automation.AutomationProperties.SetHelpText(cabMethod,
            "LZX favors size and takes longer. MSZIP is fast. Stored does not compress. Windows reads all three.");
        ToolTip.SetTip(cabWindow,
            "A larger window finds repeats that lie further apart. 2 MiB is the largest a cabinet allows.");
        Avalonia.Automation.AutomationProperties.SetHelpText(cabWindow,
            "A larger window finds repeats that lie further apart. 2 MiB is the largest a cabinet allows.");
        codec = Box("7z compression method", new[]
        {
            new Choice<ArchiveSevenZipCodec>("LZMA2", ArchiveSevenZipCodec.Lzma2),
            new Choice<ArchiveSevenZipCodec>("LZMA", ArchiveSevenZipCodec.Lzma),
            new Choice<ArchiveSevenZipCodec>("PPMd", ArchiveSevenZipCodec.Ppmd),
            new Choice<ArchiveSevenZipCodec>("bzip2", ArchiveSevenZipCodec.Bzip2),
            new Choice<ArchiveSevenZipCodec>("Deflate", ArchiveSevenZipCodec.Deflate),
            new Choice<ArchiveSevenZipCodec>("Zstandard (compatible reader required)", ArchiveSevenZipCodec.Zstandard),
            new Choice<ArchiveSevenZipCodec>("Store (no compression)", ArchiveSevenZipCodec.Copy)
        });
        filter = Box("7z preprocessing", new[]
        {
            new Choice<ArchiveSevenZipFilter>("None", ArchiveSevenZipFilter.None),
            new Choice<ArchiveSevenZipFilter>("Delta", ArchiveSevenZipFilter.Delta),
            new Choice<ArchiveSevenZipFilter>("x86", ArchiveSevenZipFilter.X86),
            new Choice<ArchiveSevenZipFilter>("ARM", ArchiveSevenZipFilter.Arm),
            new Choice<ArchiveSevenZipFilter>("ARM Thumb", ArchiveSevenZipFilter.ArmThumb),
            new Choice<ArchiveSevenZipFilter>("ARM64", ArchiveSevenZipFilter.Arm64),
            new Choice<ArchiveSevenZipFilter>("PowerPC", ArchiveSevenZipFilter.PowerPc),
            new Choice<ArchiveSevenZipFilter>("IA-64", ArchiveSevenZipFilter.Ia64),
            new Choice<ArchiveSevenZipFilter>("SPARC", ArchiveSevenZipFilter.Sparc),
            new Choice<ArchiveSevenZipFilter>("RISC-V", ArchiveSevenZipFilter.RiscV),
            new Choice<ArchiveSevenZipFilter>("Swap 2 bytes", ArchiveSevenZipFilter.Swap2),
            new Choice<ArchiveSevenZipFilter>("Swap 4 bytes", ArchiveSevenZipFilter.Swap4),
            new Choice<ArchiveSevenZipFilter>("BCJ2 (x86)", ArchiveSevenZipFilter.Bcj2)
        });
        // Box selects index 0, so 8 MiB is the default even though the list is not sorted by size.
        dictionary = Box("7z dictionary", new[]
        {
            new Choice<int>("8 MiB", 8 * 1024 * 1024),
            new Choice<int>("1 MiB", 1 * 1024 * 1024),
            new Choice<int>("2 MiB", 2 * 1024 * 1024),
            new Choice<int>("4 MiB", 4 * 1024 * 1024),
            new Choice<int>("16 MiB", 16 * 1024 * 1024)
        });
        header = Box("7z header compression", new[]
        {
            new Choice<ArchiveSevenZipHeaderCompression>("LZMA2", ArchiveSevenZipHeaderCompression.Lzma2),
            new Choice<ArchiveSevenZipHeaderCompression>("Uncompressed", ArchiveSevenZipHeaderCompression.None)
        });
        protection = Box("Password protection", new[]
        {
            new Choice<ArchiveEncryptionMode>("No password", ArchiveEncryptionMode.None),
            new Choice<ArchiveEncryptionMode>("Protect contents", ArchiveEncryptionMode.ProtectFileData),
            new Choice<ArchiveEncryptionMode>("Protect contents and names", ArchiveEncryptionMode.ProtectFileDataAndHeader)
        });
        password = new TextBox { PasswordChar = '•', MinWidth = 240 };
        confirmation = new TextBox { PasswordChar = '•', MinWidth = 240 };
        // Delta distance is a whole number from 1 to 256; FormatString "0" shows it without
        // decimals.
        delta = new NumericUpDown { Minimum = 1, Maximum = 256, Increment = 1, Value = 1, FormatString = "0", MinWidth = 100 };
        Avalonia.Automation.AutomationProperties.SetName(path, "Archive path");
        Avalonia.Automation.AutomationProperties.SetName(password, "Archive password");
        Avalonia.Automation.AutomationProperties.SetName(confirmation, "Confirm archive password");
        Avalonia.Automation.AutomationProperties.SetName(delta, "Delta distance");
        problem = Text("");
        // A polite live setting lets screen readers announce a new problem message without
        // interrupting speech.
        Avalonia.Automation.AutomationProperties.SetLiveSetting(
            problem, Avalonia.Automation.AutomationLiveSetting.Polite);
        estimate = Text("Checking what will be packed…");
        estimate.Classes.Add("muted");
        Avalonia.Automation.AutomationProperties.SetName(estimate, "Size and space estimate");
        preview = Text("");
        fixedMethod = Text("");
        // The three method controls share one Panel, and ChangeFormat makes exactly one of them
        // visible: the Zip/RAR list, the 7z codec list, or the fixed label. For CAB it hides the
        // whole row instead.
        methodRow = Row("Compression method",
            new Panel { Children = { archiveMethod, codec, fixedMethod } });
        levelRow = Row("Compression level", level);
        cabMethodRow = Row("CAB method:", cabMethod);
        cabWindowRow = Row("LZX window:", cabWindow);
        // The CAB help text differs between Windows and other systems in what it says about
        // recorded file attributes.
        cabHelp = Text(OperatingSystem.IsWindows()
            ? "LZX favors size and takes longer; MSZIP is fast; Stored does not compress. LanteZo records the files' read-only, hidden, system and archive attributes in the cabinet. Windows' own tools restore them; LanteZo's extraction does not. Times are stored as local clock time in steps of two seconds. Folders without files are not stored."
            : "LZX favors size and takes longer; MSZIP is fast; Stored does not compress. A file without write permission is recorded as read-only. Times are stored as local clock time in steps of two seconds. Folders without files are not stored.");
        protectionRow = Row("Protection:", protection);
        confirmationRow = Row("Confirm password:", confirmation);
        passwordHelp = Text("Enter the existing archive's password, or leave it empty for an unprotected archive. Its protection mode is preserved.");
        protectionRows = new StackPanel
        {
            Spacing = 6,
            Children = { passwordHelp, Row("Password:", password), confirmationRow }
        };
        dictionaryRow = Row("Dictionary:", dictionary);
        deltaRow = Row("Delta distance:", delta);
        advanced = new Expander
        {
            Header = "7z options",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    Row("Preprocessing:", filter),
                    dictionaryRow,
                    deltaRow,
                    Row("Header compression:", header)
                }
            }
        };
        var included = new Expander
        {
            Header = "What is included",
            Content = Text("Regular files and folders are checked before writing; links are not followed. Unsupported inputs are reviewed or refused. An archive is not a complete backup of file permissions and security metadata. Creating it needs additional free disk space.")
        };
        Avalonia.Automation.AutomationProperties.SetName(advanced, "7z options");
        Avalonia.Automation.AutomationProperties.SetName(included, "What is included");
        Content = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Text($"Pack {selectedSummary} into:"),
                path,
                Row("Format:", format),
                methodRow,
                cabMethodRow,
                cabWindowRow,
                levelRow,
                cabHelp,
                advanced,
                protectionRow,
                protectionRows,
                preview,
                estimate,
                problem,
                included
            }
        };
        this.availability = availability;
        this.singleFileName = singleFileName;
        // Without a composes callback, a plan counts as composable when availability reports it
        // Available.
        this.composes = composes ?? (plan => availability(plan).Available);
        // A user edit to the path stops automatic naming. It also drops existing-target mode and
        // clears the passwords, since those belonged to the earlier target. The external problem
        // is cleared even for programmatic changes.
        path.PropertyChanged += (_, change) =>
        {
            if (change.Property != TextBox.TextProperty) return;
            if (!updating)
            {
                generatedPath = false;
                if (ExistingTarget)
                {
                    ExistingTarget = false;
                    ClearSecrets();
                }
            }
            externalProblem = null;
            Validate();
        };
        password.PropertyChanged += (_, change) =>
        {
            if (change.Property != TextBox.TextProperty) return;
            // Only user typing clears an external problem; ClearSecrets sets `updating`, so
            // emptying the boxes keeps a shown problem.
            if (!updating) externalProblem = null;
            Validate();
        };
        confirmation.PropertyChanged += (_, change) =>
        {
            if (change.Property != TextBox.TextProperty) return;
            if (!updating) externalProblem = null;
            Validate();
        };
        // Format and CAB method have their own handlers because they must rebuild dependent lists
        // before validating.
        format.SelectionChanged += (_, _) => ChangeFormat();
        cabMethod.SelectionChanged += (_, _) => ChangeCabMethod();
        foreach (var box in new[] { level, archiveMethod, codec, filter, dictionary, header, protection })
            box.SelectionChanged += (_, _) => Validate();
        cabWindow.SelectionChanged += (_, _) => Validate();
        delta.ValueChanged += (_, _) => Validate();
        // This runs while `updating` is false, so the initial lists, visibility and path are
        // built. If the format list is empty, SelectedItem is null and ChangeFormat returns
        // without doing anything.
        ChangeFormat();
    }

    internal bool ExistingTarget { get; private set; }
    internal StackPanel Content { get; }
    internal Control InitialFocus => path;
    internal ArchiveCreationSelection? Selection { get; private set; }
    /// <summary>
    /// Confirmation needs a current Selection and no outstanding external problem.
    /// </summary>
    internal bool CanConfirm => Selection != null && externalProblem is null;

    private void ChangeFormat()
    {
        // Skips the dialog's own selection changes and any item that is not an
        // ArchiveCreationFormat.
        if (updating || format.SelectedItem is not ArchiveCreationFormat item) return;
        // A password entered for an existing target does not carry over to a different format.
        if (ExistingTarget)
        {
            ExistingTarget = false;
            ClearSecrets();
        }
        updating = true;
        try
        {
            if (generatedPath)
            {
                // Standalone formats that wrap a single file are named after that file. For
                // example, the stem /out/pack with singleFileName notes.txt gives /out/notes.txt
                // followed by the format's Extension.
                var name = item.IsStandalone && singleFileName is not null
                    ? Path.Combine(Path.GetDirectoryName(generatedStem) ?? "", singleFileName)
                    : generatedStem;
                path.Text = name + item.Extension;
            }
            var sevenZip = item.Format == ArchiveWriteFormat.SevenZip;
            // Zip and RAR get a two-entry method list with a Store option; 7z uses the codec list
            // and the 7z options expander.
            var deflated = item.Format is ArchiveWriteFormat.Zip or ArchiveWriteFormat.Rar;
            methodRow.IsVisible = item.Format != ArchiveWriteFormat.Cab;
            archiveMethod.IsVisible = deflated;
            codec.IsVisible = advanced.IsVisible = sevenZip;
            fixedMethod.IsVisible = !deflated && !sevenZip;
            // Tar variants show a fixed method label; any other format gets an empty label.
            fixedMethod.Text = item.Format switch
            {
                ArchiveWriteFormat.Tar => "Uncompressed",
                ArchiveWriteFormat.TarGz or ArchiveWriteFormat.TarGzCopy => "gzip (Deflate)",
                ArchiveWriteFormat.TarBz2 or ArchiveWriteFormat.TarBz2Copy => "bzip2",
                ArchiveWriteFormat.TarZst or ArchiveWriteFormat.TarZstCopy => "Zstandard",
                _ => ""
            };
            if (deflated)
            {
                // The bool value is true for Store, so the first entry (false) means the format's
                // normal compression.
                archiveMethod.ItemsSource = new[]
                {
                    new Choice<bool>(item.Format == ArchiveWriteFormat.Zip ? "Deflate" : "RAR5 compression", false),
                    new Choice<bool>("Store (no compression)", true)
                };
                archiveMethod.SelectedIndex = 0;
            }
            // Level values are plain numbers that differ by format: Zip offers Normal 2 and
            // Fastest 1, RAR offers 1 to 5 with Normal 3 listed first, CAB uses CabLevels for the
            // current CAB method, and the other formats offer Normal 2, Fast 1 and Smaller 3.
            level.ItemsSource = item.Format == ArchiveWriteFormat.Zip
                ? new[] { new Choice<int>("Normal", 2), new Choice<int>("Fastest", 1) }
                : item.Format == ArchiveWriteFormat.Rar
                    ? new[] { new Choice<int>("Normal", 3), new Choice<int>("Fastest", 1), new Choice<int>("Fast", 2), new Choice<int>("Good", 4), new Choice<int>("Best", 5) }
                    : item.Format == ArchiveWriteFormat.Cab
                        ? CabLevels(Value<ArchiveCabMethod>(cabMethod))
                        : new[] { new Choice<int>("Normal", 2), new Choice<int>("Fast", 1), new Choice<int>("Smaller", 3) };
            // The first listed level is always the default after a format change.
            level.SelectedIndex = 0;
            externalProblem = null;
            // Only RAR and 7z keep the protection choice; for any other format it resets to the
            // first entry, No password, and the password boxes are emptied.
            if (item.Format is not (ArchiveWriteFormat.Rar or ArchiveWriteFormat.SevenZip))
            {
                protection.SelectedIndex = 0;
                ClearSecrets();
            }
        }
        finally { updating = false; }
        // Validate runs after `updating` is cleared, so it sees the finished state.
        Validate();
    }

    /// <summary>
    /// Stored has a single level, 0. LZX offers 2 and 3, and MSZIP offers 2, 1 and 3. An enum value
    /// outside these three throws.
    /// </summary>
    private static Choice<int>[] CabLevels(ArchiveCabMethod method)
    {
        return method switch
        {
            ArchiveCabMethod.Lzx =>
            [
                new("Normal", 2),
                new("Smaller (much slower)", 3)
            ],
            ArchiveCabMethod.Mszip =>
            [
                new("Normal", 2),
                new("Fast", 1),
                new("Smaller", 3)
            ],
            ArchiveCabMethod.Stored => [new("Stored", 0)],
            _ => throw new ArgumentOutOfRangeException(nameof(method))
        };
    }

    private void ChangeCabMethod()
    {
        // Only acts when CAB is the selected format; for other formats the CAB method box is not
        // in use.
        if (updating || format.SelectedItem is not ArchiveCreationFormat
            { Format: ArchiveWriteFormat.Cab })
            return;
        var oldLevel = level.SelectedItem as Choice<int>;
        // -1 matches no level, so a missing earlier selection falls back to the first entry.
        var oldValue = oldLevel?.Value ?? -1;
        updating = true;
        try
        {
            var choices = CabLevels(Value<ArchiveCabMethod>(cabMethod));
            level.ItemsSource = choices;
            // Keeps the same level number if the new method offers it. For example, MSZIP Fast (1)
            // switched to LZX has no 1 and becomes Normal, while LZX Smaller (3) switched to MSZIP
            // stays Smaller (3).
            var selected = Array.FindIndex(choices, choice => choice.Value == oldValue);
            level.SelectedIndex = selected < 0 ? 0 : selected;
        }
        finally { updating = false; }
        Validate();
    }

    /// <summary>
    /// Throws ArgumentException with user-facing text when the measured input cannot fit a cabinet.
    /// File count and largest file are always checked; the total-size check is skipped for an
    /// existing target.
    /// </summary>
    private void ValidateCabEstimate(LanteZo.App.Services.PackEstimateResult measured, ArchiveCabMethod method)
    {
        // File counts above 65,535 (ushort.MaxValue) are refused.
        if (measured.Files > ushort.MaxValue)
            throw new ArgumentException(CabTexts.TooManyFiles(measured.Files));
        // 2,147,450,880 equals 65,535 × 32,768, that is 65,535 of the 32,768-byte units counted
        // below.
        if (measured.LargestFile > 2147450880L)
            throw new ArgumentException(CabTexts.FileTooLarge(measured.LargestFileName));
        if (ExistingTarget) return;
        // Payload is counted in 32,768-byte blocks, rounded up; for example, 100,000 bytes gives
        // 3.05, which rounds up to 4 blocks.
        var payloadBlocks = decimal.Ceiling((decimal)measured.Bytes / 32768m);
        var storedBlock = method switch
        {
            ArchiveCabMethod.Stored => 32768,
            ArchiveCabMethod.Mszip => 32775,
            ArchiveCabMethod.Lzx => 36864,
            _ => throw new ArgumentOutOfRangeException(nameof(method))
        };
        // Worst-case size is 44 bytes, plus 18 per file, plus each block's 8 bytes and its worst
        // stored size. For example, 2 files of 100,000 bytes in total with MSZIP give 44 + 36 + 4
        // × 32,783 = 131,212.
        var worst = 44m + (decimal)measured.Files * 18m +
            payloadBlocks * (8 + storedBlock);
        // Decimal arithmetic keeps the bound from overflowing before it is compared with
        // int.MaxValue.
        if (measured.Bytes > 2147450880L || worst > int.MaxValue)
            throw new ArgumentException(CabTexts.WorstCaseTooLarge(measured.Bytes));
    }

    /// <summary>
    /// Turns typed text into a full path that carries an ending the chosen format accepts, or
    /// throws ArgumentException with a message for the user.
    /// </summary>
    internal static string ResolvePath(string text, ArchiveCreationFormat format)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Choose an archive filename.");
        var path = Path.GetFullPath(LanteZo.Core.FileSystem.PathUtil.ExpandUserInput(text.Trim()));
        // A path ending in a directory separator has an empty file name and is refused.
        if (Path.GetFileName(path).Length == 0)
            throw new ArgumentException("Choose an archive filename.");
        var known = KnownSuffix(path);
        // Accepted endings are the format's Extension followed by its Aliases.
        var accepted = format.Aliases.Prepend(format.Extension);
        // A standalone format refuses a name carrying another format's recognized ending and names
        // that format. First cannot fail here, because `known` was found in the same
        // ArchiveCreationFormat.All list.
        if (format.IsStandalone && known is not null &&
            !accepted.Contains(known, StringComparer.OrdinalIgnoreCase))
        {
            var owner = ArchiveCreationFormat.All.First(item =>
                item.Aliases.Prepend(item.Extension).Contains(known, StringComparer.OrdinalIgnoreCase));
            throw new ArgumentException(
                $"The name ends in {known}, which names a {owner.Name} archive. Choose {owner.Name}, or give the compressed file a name ending in {format.Extension}.");
        }
        // A name that already ends in an accepted ending is returned unchanged.
        if (accepted.Any(ending =>
                path.EndsWith(ending, StringComparison.OrdinalIgnoreCase)))
            return path;
        // Any other ending is a conflict, whether it is a recognized archive ending or a plain
        // extension such as .backup in my.backup. The owner is null when no format lists that
        // ending.
        var suffix = known ?? Path.GetExtension(path);
        if (suffix.Length > 0)
        {
            var owner = ArchiveCreationFormat.All.FirstOrDefault(item =>
                item.Aliases.Prepend(item.Extension)
                    .Contains(suffix, StringComparer.OrdinalIgnoreCase));
            throw new ArgumentException(
                $"The name ends in {suffix}, but the selected format is {format.Name}. " +
                (owner is null ? "Change the extension." : $"Change the extension or choose {owner.Name}."));
        }
        // A name with no extension gets the format's extension appended; for example, /tmp/pack
        // becomes /tmp/pack followed by Extension.
        return path + format.Extension;
    }

    private static string? KnownSuffix(string path)
    {
        // Longer endings are tried first, so a listed ending that contains a shorter one wins over
        // it. Returns null when the path ends in none of them.
        return ArchiveCreationFormat.All
            .SelectMany(item => item.Aliases.Prepend(item.Extension))
            .OrderByDescending(value => value.Length)
            .FirstOrDefault(value => path.EndsWith(value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Consumes the Selection so it cannot be taken twice. Returns a password only for the two
    /// protecting modes, and empties both boxes in finally even if building the password throws.
    /// </summary>
    internal ArchiveJobPassword? TakePassword()
    {
        if (Selection is null)
            throw new InvalidOperationException("Archive creation options are invalid.");
        var selection = Selection;
        Selection = null;
        try
        {
            return selection.Profile?.Encryption.Mode is ArchiveEncryptionMode.ProtectFileData or
                ArchiveEncryptionMode.ProtectFileDataAndHeader
                ? new ArchiveJobPassword(password.Text.AsSpan())
                : null;
        }
        finally { ClearSecrets(); }
    }

    /// <summary>
    /// Leaves the Selection and the password boxes untouched, so it can be called more than once;
    /// CompleteTransfer then ends the exchange and clears the boxes.
    /// </summary>
    internal ArchiveJobPassword? CopyPassword()
    {
        if (Selection is null)
            throw new InvalidOperationException("Archive options are invalid.");
        if (Selection.Profile?.Encryption.Mode is not (ArchiveEncryptionMode.ProtectFileData or
            ArchiveEncryptionMode.ProtectFileDataAndHeader))
            return null;
        return new ArchiveJobPassword(password.Text.AsSpan());
    }

    internal void CompleteTransfer()
    {
        Selection = null;
        ClearSecrets();
    }

    /// <summary>
    /// Existing-target mode lasts until the user edits the path or changes the format, both of
    /// which clear it along with the passwords.
    /// </summary>
    internal void MarkExistingTarget()
    {
        ExistingTarget = true;
        externalProblem = null;
        Validate();
    }

    internal void ShowProblem(string message)
    {
        externalProblem = message;
        Validate();
    }

    /// <summary>
    /// Saves and restores the earlier `updating` value, so a call inside ChangeFormat's update does
    /// not end that update early. The text changes still trigger Validate through the password
    /// handlers.
    /// </summary>
    private void ClearSecrets()
    {
        var previous = updating;
        updating = true;
        try { password.Text = ""; confirmation.Text = ""; }
        finally { updating = previous; }
    }

    public void Dispose() => ClearSecrets();

    /// <summary>
    /// Throws if the box has no selection or its item is not a Choice of T.
    /// </summary>
    private static T Value<T>(ComboBox box) => ((Choice<T>)box.SelectedItem!).Value;

    /// <summary>
    /// Selects the first choice so each box starts with a default.
    /// </summary>
    private static ComboBox Box(string name, IEnumerable choices)
    {
        var box = new ComboBox { ItemsSource = choices, SelectedIndex = 0, MinWidth = 210 };
        Avalonia.Automation.AutomationProperties.SetName(box, name);
        return box;
    }

    /// <summary>
    /// Wraps long help text at 620 pixels and aligns it left.
    /// </summary>
    private static TextBlock Text(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 620,
        HorizontalAlignment = HorizontalAlignment.Left
    };

    /// <summary>
    /// Returns an empty string when the estimate text is null.
    /// </summary>
    internal string EstimateText => estimate.Text ?? string.Empty;

    /// <summary>
    /// Stores the result before validating, so checks run against the newest measurement.
    /// </summary>
    internal void SetEstimate(LanteZo.App.Services.PackEstimateResult result)
    {
        estimateFacts = result;
        estimate.Text = result.Text;
        Validate();
    }

    /// <summary>
    /// Only replaces the displayed text; it neither updates estimateFacts nor runs Validate.
    /// </summary>
    internal void ShowEstimate(string text) => estimate.Text = text;

    /// <summary>
    /// A WrapPanel lets the control drop below its label when the dialog is narrow.
    /// </summary>
    private static Control Row(string label, Control control)
    {
        return new WrapPanel
        {
            ItemSpacing = 8, LineSpacing = 4,
            Children =
            {
                new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center },
                control
            }
        };
    }

    /// <summary>
    /// ToString returns Name so the ComboBox shows the label while callers read Value.
    /// </summary>
    private sealed record Choice<T>(string Name, T Value)
    {
        public override string ToString() => Name;
    }
}
