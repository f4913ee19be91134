using System.Text.Json;

namespace HexpatSharp.Tests;

public class PatternJsonTests
{
    private const string Source = """
        enum Kind : u8 { Text = 1, Image = 2 };
        bitfield Flags { low : 4; high : 4; };
        struct Inner { u8 first; u8 second; };
        fn hex(u8 value) { return std::format("0x{:02X}", value); };
        struct File {
            Kind kind [[comment("what it holds"), color("FF0000")]];
            Flags flags;
            u8 bytes[2];
            u8 *target : u8;
            u8 checksum [[format("hex"), name("Checksum")]];
            u8 secret [[hidden]];
            Inner inner [[inline]];
        };
        File file @ 0;
        """;

    private static readonly byte[] Data = [2, 0x4A, 7, 8, 1, 0xAB, 9, 10, 11];

    private static List<JsonElement> Members(JsonElement pattern) => [.. pattern.GetProperty("members").EnumerateArray()];

    [Fact]
    public void WritesTheTreeWithValuesAndLeavesOutHiddenMembers()
    {
        using var json = JsonDocument.Parse(Script.Run(Source, Data).ToJson());

        var file = Assert.Single(json.RootElement.EnumerateArray());
        Assert.Equal(("file", "File", 0, 9), (file.GetProperty("name").GetString(), file.GetProperty("type").GetString(),
            file.GetProperty("offset").GetInt32(), file.GetProperty("size").GetInt32()));
        var members = Members(file);
        Assert.Equal(["kind", "flags", "bytes", "target", "Checksum", "first", "second"],
            members.Select(m => m.GetProperty("name").GetString()));
        Assert.Equal(["Image (2)", "", "[7, 8]", "*0x1", "0xAB", "10", "11"],
            members.Select(m => m.GetProperty("value").GetString()));
        Assert.Equal([0, 1, 2, 4, 5, 7, 8], members.Select(m => m.GetProperty("offset").GetInt32()));
        Assert.Equal("what it holds", members[0].GetProperty("comment").GetString());
        Assert.Equal("FF0000", members[0].GetProperty("color").GetString());
        Assert.False(members[1].TryGetProperty("comment", out _));
        Assert.Equal(["10", "4"], Members(members[1]).Select(f => f.GetProperty("value").GetString()));
        Assert.Equal(["[0]", "[1]"], Members(members[2]).Select(e => e.GetProperty("name").GetString()));
        var pointee = Assert.Single(Members(members[3]));
        Assert.Equal((1, 1, "74"), (pointee.GetProperty("offset").GetInt32(), pointee.GetProperty("size").GetInt32(), pointee.GetProperty("value").GetString()));
    }

    [Fact]
    public void IncludesHiddenMembersWhenAskedAndWritesNullForUnreadableValues()
    {
        var result = Script.Run(Source + "u32 past_the_end @ 8;", Data);

        using var json = JsonDocument.Parse(result.ToJson(new PatternJson.Options { IncludeHidden = true, Indented = false }));

        var patterns = json.RootElement.EnumerateArray().ToList();
        Assert.Contains("secret", Members(patterns[0]).Select(m => m.GetProperty("name").GetString()));
        Assert.Equal(JsonValueKind.Null, patterns[1].GetProperty("value").ValueKind);
        Assert.DoesNotContain('\n', result.ToJson(new PatternJson.Options { Indented = false }));
    }
}
