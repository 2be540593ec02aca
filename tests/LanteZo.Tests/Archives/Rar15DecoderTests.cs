using LanteZo.Archives.Rar15;
using Xunit;

namespace LanteZo.Tests.Archives;

public class Rar15DecoderTests
{
    [Fact]
    public void DecodesAHandMadeMemberOfLiterals()
    {
        // Flag byte 0xFF (flag code 1, 5 bits 00001): every flag bit 1 means a literal while the
        // literal weight leads. The digits 48-57 are 7-bit codes 100-109 of the second Huffman
        // code. After eight literals the next flag byte is code 0 (00000), again all ones.
        var bits = "00001";
        for (var digit = 0; digit < 10; digit++)
        {
            if (digit == 8)
            {
                bits += "00000";
            }
            bits += Convert.ToString(100 + digit, 2).PadLeft(7, '0');
        }
        var packed = new byte[(bits.Length + 7) / 8];
        for (var i = 0; i < bits.Length; i++)
        {
            packed[i / 8] |= (byte)(bits[i] == '1' ? 0x80 >> (i % 8) : 0);
        }

        var decoder = new Rar15Decoder();
        decoder.StartMember(new MemoryStream(packed), 10, solid: false);
        var output = new byte[16];
        var read = decoder.Read(output);

        Assert.Equal("0123456789", System.Text.Encoding.ASCII.GetString(output, 0, read));
        Assert.Equal(0, decoder.Read(output));
    }
}
