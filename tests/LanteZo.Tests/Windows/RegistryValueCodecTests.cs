using System.Text;
using LanteZo.Platform.Windows;
using Xunit;

namespace LanteZo.Tests.Windows;

public class RegistryValueCodecTests
{
    [Fact]
    public void AnEditedValueIsEncodedAsItsRegistryTypeAndReadsBackAsTheSameText()
    {
        // As the terminal's reg: value edit does it: the text is parsed for the value's type, and
        // the stored bytes are formatted back for the next edit.
        Assert.True(RegistryValueCodec.TryParse(4, "0x10", false, out var dword, out _));
        Assert.Equal(new byte[] { 0x10, 0, 0, 0 }, dword);
        Assert.Equal("16", RegistryValueCodec.Format(new(4, dword, dword.Length), out var raw));
        Assert.False(raw);
        Assert.True(RegistryValueCodec.TryParse(5, "1", false, out var bigEndian, out _));
        Assert.Equal(new byte[] { 0, 0, 0, 1 }, bigEndian);

        Assert.True(RegistryValueCodec.TryParse(7, "a\r\nbc", false, out var multi, out _));
        Assert.Equal(Encoding.Unicode.GetBytes("a\0bc\0\0"), multi);
        Assert.Equal("a\nbc", RegistryValueCodec.Format(new(7, multi, multi.Length), out _));

        // Refused with a reason: a NUL in text, an empty string in a multi-string, half a byte.
        Assert.False(RegistryValueCodec.TryParse(1, "a\0b", false, out _, out var problem));
        Assert.NotNull(problem);
        Assert.False(RegistryValueCodec.TryParse(7, "a\n\nb", false, out _, out _));
        Assert.False(RegistryValueCodec.TryParse(3, "0A 1", true, out _, out _));
        Assert.Equal("REG_0x20", RegistryValueCodec.TypeName(0x20));
    }
}
