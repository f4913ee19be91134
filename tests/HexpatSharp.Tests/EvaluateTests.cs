using HexpatSharp;

namespace HexpatSharp.Tests;

public class EvaluateTests
{
    [Fact]
    public void PlacesStructMembersInOrder()
    {
        var result = Hexpat.Evaluate("""
            struct Header {
                u16 magic;
                s8 delta;
                be u32 length;
            };
            Header header @ 0;
            """, [0x34, 0x12, 0xFE, 0x00, 0x00, 0x01, 0x00]);

        Assert.Null(result.Error);
        var header = Assert.IsType<StructPattern>(Assert.Single(result.Patterns));
        Assert.Equal(("header", "Header", 0ul, 7ul), (header.Name, header.TypeName, header.Offset, header.Size));
        Assert.Equal(
            [("magic", "u16", 0ul, 2ul), ("delta", "s8", 2ul, 1ul), ("length", "u32", 3ul, 4ul)],
            header.Members.Select(m => (m.Name, m.TypeName, m.Offset, m.Size)));
        Assert.Equal(Endian.Big, header.Members[2].Endian);
    }
}
