/*
 * Validate reads the dialog's controls, shows the option rows that apply to the chosen format, and
 * then builds the resolved path, the write profile and the legacy compression level. Errors of the
 * caught kinds become the shown problem. Otherwise externalProblem, availability and composes are
 * consulted in that order, each only if the one before found nothing. Selection is cleared at the
 * start and set only when no refusal remains, so a failed check never leaves an earlier selection
 * in place. ShowValidation writes the preview and the problem text.
 */
using System.IO.Compression;
using LanteZo.Core.Archives;

namespace LanteZo.App.Views;

internal sealed partial class ArchiveCreationDialog
{
    /// <summary>
    /// Shows the rows the chosen format uses and works out the selection from the inputs: the
    /// resolved path, the write profile and the legacy ZIP level. Any problem (a path, a password,
    /// an option the profile refuses, a job that cannot write the plan, a reported problem) leaves
    /// no selection and is shown instead.
    /// </summary>
    private void Validate()
    {
        // While updating is set, control changes made by code do not trigger validation.
        if (updating) return;
        // Clearing the selection first means every early return below leaves it null.
        Selection = null;
        if (format.SelectedItem is not ArchiveCreationFormat item)
        {
            ShowValidation(null, "Choose an archive format.");
            return;
        }
        bool cab = item.Format == ArchiveWriteFormat.Cab;
        bool sevenZip = item.Format == ArchiveWriteFormat.SevenZip;
        bool protectable = item.Format is ArchiveWriteFormat.Rar or ArchiveWriteFormat.SevenZip;
        // Each option is read only for its own format; other formats get a fixed default.
        ArchiveCabMethod cabValue = cab ? Value<ArchiveCabMethod>(cabMethod) : ArchiveCabMethod.Stored;
        ArchiveSevenZipCodec codecValue = sevenZip ? Value<ArchiveSevenZipCodec>(codec) : ArchiveSevenZipCodec.Lzma2;
        ArchiveSevenZipFilter filterValue = sevenZip ? Value<ArchiveSevenZipFilter>(filter) : ArchiveSevenZipFilter.None;
        // Stored writes no compression, so it has nothing to choose; the formats a version 1
        // profile writes without levels have none either.
        bool stored = item.Format is ArchiveWriteFormat.Zip or ArchiveWriteFormat.Rar && Value<bool>(archiveMethod)
            || sevenZip && codecValue == ArchiveSevenZipCodec.Copy;
        levelRow.IsVisible = !stored && item.Format is ArchiveWriteFormat.Zip or ArchiveWriteFormat.Rar or ArchiveWriteFormat.SevenZip
            or ArchiveWriteFormat.Cab or ArchiveWriteFormat.TarGzip or ArchiveWriteFormat.Gzip
            or ArchiveWriteFormat.TarZstd or ArchiveWriteFormat.Zstd;
        cabMethodRow.IsVisible = cab;
        cabHelp.IsVisible = cab;
        cabWindowRow.IsVisible = cab && cabValue == ArchiveCabMethod.Lzx;
        // Only Bzip2 and Deflate take another dictionary than 8 MiB; only Delta takes a distance.
        dictionaryRow.IsVisible = sevenZip && codecValue is ArchiveSevenZipCodec.Bzip2 or ArchiveSevenZipCodec.Deflate;
        deltaRow.IsVisible = sevenZip && filterValue == ArchiveSevenZipFilter.Delta;
        // An existing target keeps its own protection: only its password is asked for.
        protectionRow.IsVisible = protectable && !ExistingTarget;
        // The mode stays None for formats that cannot be protected and for existing targets.
        ArchiveEncryptionMode mode = protectable && !ExistingTarget ? Value<ArchiveEncryptionMode>(protection) : ArchiveEncryptionMode.None;
        // For an existing protectable target the password rows still show with mode None, so its
        // password can be entered.
        protectionRows.IsVisible = protectable && (mode != ArchiveEncryptionMode.None || ExistingTarget);
        passwordHelp.IsVisible = ExistingTarget;
        confirmationRow.IsVisible = mode != ArchiveEncryptionMode.None;

        string resolved;
        ArchiveWriteProfile? profile;
        CompressionLevel legacy;
        try
        {
            resolved = ResolvePath(path.Text ?? "", item);
            // The level is 0 when the row is hidden or nothing is selected.
            int levelValue = levelRow.IsVisible && level.SelectedItem is not null ? Value<int>(level) : 0;
            var encryption = mode == ArchiveEncryptionMode.None ? ArchiveEncryptionOptions.None : new ArchiveEncryptionOptions(mode);
            if (mode != ArchiveEncryptionMode.None)
            {
                // Password and confirmation are checked only when a new encryption is chosen; an
                // existing target never reaches these checks.
                if (string.IsNullOrEmpty(password.Text)) throw new ArgumentException("Enter a password, or choose No password.");
                if (password.Text != confirmation.Text) throw new ArgumentException("The password and its confirmation differ.");
            }
            // Stored maps to NoCompression and level 1 to Fastest; any other level, such as 0 or
            // 9, maps to Optimal.
            legacy = stored ? CompressionLevel.NoCompression : levelValue == 1 ? CompressionLevel.Fastest : CompressionLevel.Optimal;
            // For 7z the delta distance defaults to 1, a hidden dictionary row gives 8 MiB
            // (8388608 bytes), and stored forces level 0. RAR casts the level directly to its
            // compression value. CAB uses a window only for Lzx.
            profile = item.Format switch
            {
                ArchiveWriteFormat.SevenZip => ArchiveWriteProfile.ForSevenZip(
                    new ArchiveSevenZipOptions(codecValue, filterValue,
                        deltaDistance: filterValue == ArchiveSevenZipFilter.Delta ? (int)(delta.Value ?? 1) : 1,
                        headerCompression: Value<ArchiveSevenZipHeaderCompression>(header)),
                    stored ? 0 : levelValue,
                    dictionaryRow.IsVisible ? Value<int>(dictionary) : 8 * 1024 * 1024,
                    encryption),
                ArchiveWriteFormat.Rar => ArchiveWriteProfile.ForRar5(
                    stored ? ArchiveRar5Compression.Store : (ArchiveRar5Compression)levelValue, encryption),
                ArchiveWriteFormat.Cab => ArchiveWriteProfile.ForCab(cabValue,
                    cabValue == ArchiveCabMethod.Lzx ? Value<int>(cabWindow) : 0, levelValue),
                _ => new ArchiveWriteProfile(item.Format, compressionLevel: levelValue),
            };
            // The CAB estimate is checked only once measured facts exist.
            if (cab && estimateFacts is { } measured) ValidateCabEstimate(measured, cabValue);
        }
        catch (Exception error) when (error is ArgumentException or ArchiveWriteException or IOException or NotSupportedException)
        {
            ShowValidation(null, error.Message);
            return;
        }
        // A reported problem wins, and then availability and composes are not called at all.
        string? refusal = externalProblem;
        if (refusal is null)
        {
            // The plan carries no items, so only the target, the standalone flag and the profile
            // are judged.
            var plan = new ArchivePlan(resolved, null, [], legacy, item.IsStandalone, profile);
            ArchiveJobAvailability job = availability(plan);
            // The job's own reason is preferred over the general one, and composes is consulted
            // only when the job is available.
            refusal = !job.Available ? job.Reason ?? "This archive cannot be written here."
                : !composes(plan) ? "This archive cannot be combined with the selected items. Choose another format or target."
                : null;
        }
        ShowValidation(resolved, refusal);
        // The profile is assigned on every path through the try block, so it is set whenever this
        // line is reached.
        if (refusal is null) Selection = new ArchiveCreationSelection(resolved, item, profile!, legacy);
    }

    private void ShowValidation(string? resolved, string? refusal)
    {
        // With no resolved path the preview is empty; otherwise it reads "Adds to" for an existing
        // target and "Creates" for a new one.
        preview.Text = resolved is null ? "" : (ExistingTarget ? "Adds to " : "Creates ") + resolved;
        problem.Text = refusal ?? "";
        problem.IsVisible = refusal is not null;
    }
}
