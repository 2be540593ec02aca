/*
 * Gives the specific Windows file-system rights bits, expands the four generic rights into those
 * bits, and maps each grant preset to a fixed rights mask. MapGeneric clears the generic high bits
 * and ORs in the specific bits each one stands for. PresetMask returns constant combinations of
 * the same bits, with FullControl equal to Known.
 */
namespace LanteZo.Platform.Windows.Permissions;

/// <summary>
/// The Windows file-system access-rights bits, which are not symbolic in the Win32
/// header set this code is built against. Values from the Microsoft access-rights
/// reference for file security.
/// </summary>
internal static class WindowsFileAccessRights
{
    /// <summary>
    /// The object-specific rights take the low bits; Delete, ReadControl, WriteDac, WriteOwner and
    /// Synchronize further down sit in the standard-rights range from bit 16.
    /// </summary>
    private const uint ReadData = 0x0000_0001;
    private const uint WriteData = 0x0000_0002;
    private const uint AppendData = 0x0000_0004;
    private const uint ReadEa = 0x0000_0008;
    private const uint WriteEa = 0x0000_0010;
    private const uint Execute = 0x0000_0020;
    private const uint DeleteChild = 0x0000_0040;
    private const uint ReadAttributes = 0x0000_0080;
    private const uint WriteAttributes = 0x0000_0100;
    private const uint Delete = 0x0001_0000;
    private const uint WriteDac = 0x0004_0000;
    private const uint WriteOwner = 0x0008_0000;

    /// <summary>Every right defined below.</summary>
    internal const uint Known =
        ReadData | WriteData |
        AppendData | ReadEa | WriteEa |
        Execute | DeleteChild | ReadAttributes |
        WriteAttributes | Delete | ReadControl |
        WriteDac | WriteOwner | Synchronize;

    /// <summary>
    /// Known above already uses Synchronize and ReadControl; C# constants may be referenced before
    /// their declaration in the class.
    /// </summary>
    private const uint GenericRead = 0x8000_0000;
    private const uint GenericWrite = 0x4000_0000;
    private const uint GenericExecute = 0x2000_0000;
    private const uint GenericAll = 0x1000_0000;
    private const uint Synchronize = 0x0010_0000;
    private const uint ReadControl = 0x0002_0000;

    /// <summary>
    /// The rights an ACE grants once its four generic bits are folded in.
    /// </summary>
    internal static uint MapGeneric(uint rights)
    {
        // Bits that are neither generic nor in Known pass through untouched. For example,
        // 0x8000_0001 becomes 0x0000_0001 here, and the GenericRead branch then yields
        // 0x0012_0089.
        uint mask = rights & ~(GenericRead | GenericWrite | GenericExecute | GenericAll);
        if ((rights & GenericRead) != 0)
            mask |= ReadData | ReadEa | ReadAttributes | Synchronize | ReadControl;
        // GenericWrite and GenericExecute also add Synchronize and ReadControl, so these bits can
        // come from more than one generic right; OR makes that harmless.
        if ((rights & GenericWrite) != 0)
            mask |= WriteData | AppendData |
                    WriteEa | WriteAttributes | Synchronize |
                    ReadControl;
        if ((rights & GenericExecute) != 0)
            mask |= Execute | ReadAttributes | Synchronize |
                    ReadControl;
        // GenericAll adds every bit in Known, which matches the FullControl preset below.
        if ((rights & GenericAll) != 0)
            mask |= Known;
        // No generic bit survives in the result.
        return mask;
    }

    /// <summary>The effective rights mask a grant edit carries for a preset.</summary>
    internal static uint PresetMask(WindowsFileAccessPreset preset) => preset switch
    {
        WindowsFileAccessPreset.Read => ReadData | ReadEa |
                                         ReadAttributes | Synchronize |
                                         ReadControl,
        WindowsFileAccessPreset.ReadAndExecute => ReadData |
                                                   ReadEa |
                                                   Execute |
                                                   ReadAttributes | Synchronize |
                                                   ReadControl,
        WindowsFileAccessPreset.Modify => ReadData | WriteData |
                                           AppendData | ReadEa |
                                           WriteEa | Execute |
                                           ReadAttributes |
                                           WriteAttributes |
                                           Delete | Synchronize | ReadControl,
        WindowsFileAccessPreset.FullControl => Known,
        _ => throw new ArgumentOutOfRangeException(nameof(preset))
    };
}
