namespace LanteZo.App.Controls;

/// <summary>What a copy from a viewer puts on the clipboard.</summary>
internal enum ContentCopyRepresentation
{
    /// <summary>The text as the file holds it.</summary>
    SourceText,
    /// <summary>The text as the viewer shows it, with hidden characters made visible.</summary>
    DisplayedText,
    /// <summary>The bytes, each printable one as its character and the others as dots.</summary>
    PrintableBytes,
    /// <summary>The bytes as hexadecimal pairs.</summary>
    HexBytes,
}
