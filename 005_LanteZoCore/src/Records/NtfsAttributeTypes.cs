namespace LanteZo.Core.Records;

/// <summary>The names of the NTFS attribute type codes.</summary>
public static class NtfsAttributeTypes
{
    /// <summary>The attribute's name and code, such as "$DATA (0x80)"; an unknown code shows alone.</summary>
    public static string Name(uint type)
    {
        string? name = type switch
        {
            0x10 => "$STANDARD_INFORMATION",
            0x20 => "$ATTRIBUTE_LIST",
            0x30 => "$FILE_NAME",
            0x40 => "$OBJECT_ID",
            0x50 => "$SECURITY_DESCRIPTOR",
            0x60 => "$VOLUME_NAME",
            0x70 => "$VOLUME_INFORMATION",
            0x80 => "$DATA",
            0x90 => "$INDEX_ROOT",
            0xA0 => "$INDEX_ALLOCATION",
            0xB0 => "$BITMAP",
            0xC0 => "$REPARSE_POINT",
            0xD0 => "$EA_INFORMATION",
            0xE0 => "$EA",
            0x100 => "$LOGGED_UTILITY_STREAM",
            _ => null,
        };
        return name is null ? $"attribute type 0x{type:X}" : $"{name} (0x{type:X})";
    }
}
