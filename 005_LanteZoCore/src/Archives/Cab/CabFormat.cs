namespace LanteZo.Core.Archives.Cab;

/// <summary>Field values and limits of the cabinet format (CFHEADER, CFFOLDER, CFDATA, CFFILE).</summary>
internal static class CabFormat
{
    // CFHEADER flags.
    internal const ushort FlagPrevCabinet = 0x0001;
    internal const ushort FlagNextCabinet = 0x0002;
    internal const ushort FlagReservePresent = 0x0004;
    internal const ushort HeadReserve = FlagReservePresent;

    // CFFILE attributes.
    internal const ushort AttribReadOnly = 0x01;
    internal const ushort AttribHidden = 0x02;
    internal const ushort AttribSystem = 0x04;
    internal const ushort AttribArchive = 0x20;
    internal const ushort AttribExec = 0x40;

    // The low four bits of typeCompress.
    internal const int MethodNone = 0;
    internal const int MethodStored = MethodNone;
    internal const int MethodMszip = 1;
    internal const int MethodQuantum = 2;
    internal const int MethodLzx = 3;

    internal const int MinLzxWindowBits = 15;
    internal const int MaxLzxWindowBits = 21;

    /// <summary>Uncompressed bytes of every CFDATA block but a folder's last.</summary>
    internal const int MaxBlockPlainBytes = 32768;
    /// <summary>The largest compressed payload one CFDATA block may carry.</summary>
    internal const int MaximumBlockBytes = MaxBlockPlainBytes + 6144;
    /// <summary>The largest LZX frame a block decodes to.</summary>
    internal const int MaximumFrameBytes = MaxBlockPlainBytes;
    /// <summary>Bytes of one CFFOLDER entry without its reserve.</summary>
    internal const int FolderSize = 8;

    internal static int Method(ushort typeCompress) => typeCompress & 0x000F;

    internal static int QuantumLevel(ushort typeCompress) => (typeCompress >> 4) & 0x000F;

    internal static int Window(ushort typeCompress) => (typeCompress >> 8) & 0x001F;

    /// <summary>
    /// Bits the method does not define: the top three bits always, the level nibble unless the
    /// method is Quantum, and the window bits unless it is Quantum or LZX.
    /// </summary>
    internal static int ReservedCompressionBits(ushort typeCompress) => Method(typeCompress) switch
    {
        MethodQuantum => typeCompress & 0xE000,
        MethodLzx => typeCompress & 0xE0F0,
        _ => typeCompress & 0xFFF0,
    };

    /// <summary>The largest packed block an FDI decoder accepts for this folder's method.</summary>
    internal static int FdiBlockLimit(ushort typeCompress) =>
        Method(typeCompress) == MethodNone ? MaxBlockPlainBytes : MaximumBlockBytes;
}
