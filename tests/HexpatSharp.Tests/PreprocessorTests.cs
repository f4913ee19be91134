namespace HexpatSharp.Tests;

public class PreprocessorTests
{
    [Fact]
    public void IncludePragmaAndDefineShapeTheScript()
    {
        var options = new EvaluationOptions
        {
            ResolveInclude = name => name == "pair.hexpat" ? "struct Pair { u16 first; u16 second; };" : null,
        };
        // Big endian reads bytes 0,1 and 0,2 as first = 1 and second = 2. COUNT expands to 3, so
        // items covers bytes 7, 8 and 9 from offset 4.
        var result = Script.Run("""
            #include "pair.hexpat"
            #pragma endian big
            #define COUNT 3
            Pair pair @ 0;
            u8 items[COUNT] @ 4;
            std::print("{} {}", pair.first, pair.second);
            """, [0, 1, 0, 2, 7, 8, 9], options);

        Assert.Equal("Pair", result.Patterns[0].TypeName);
        Assert.Equal(["1 2"], result.Log);
        Assert.Equal(3ul, Assert.IsType<ArrayPattern>(result.Patterns[1]).Count);
        Assert.Equal("big", result.Pragmas["endian"]);
    }

    [Fact]
    public void MissingIncludeIsAWarningAndTheScriptRuns()
    {
        var log = Script.Log("""
            #include <std/mem.pat>
            std::print("{}", std::mem::size());
            """, [5]);

        Assert.Equal(["warning: 'std/mem.pat' could not be included", "1"], log);
    }

    [Fact]
    public void FilesIncludedTwiceOrInEachOtherAreReadOnce()
    {
        var files = new Dictionary<string, string>
        {
            ["a.hexpat"] = "#include \"b.hexpat\"\nstruct A { u8 a; };",
            ["b.hexpat"] = "#include \"a.hexpat\"\nstruct B { u8 b; };",
        };
        var options = new EvaluationOptions { ResolveInclude = files.GetValueOrDefault };

        // The two files include each other, and b.hexpat is named again with angle brackets. Each
        // struct is still defined once, so the patterns are A then B.
        var result = Script.Run("#include \"a.hexpat\"\n#include <b.hexpat>\nA a; B b;", [1, 2], options);

        Assert.Equal(["A", "B"], result.Patterns.Select(p => p.TypeName));
    }

    [Fact]
    public void PragmasKeepTheirValueAndUnknownDirectivesWarn()
    {
        // The author value loses its surrounding spaces. The backslash joins the define to the
        // next line, so GREETING prints hi!. #ifdef is only warned about and needs no closing
        // directive.
        var result = Script.Run("""
            #pragma once
            #pragma author   Some One  
            #ifdef WHATEVER
            #define GREETING "hi" + \
                "!"
            std::print(GREETING);
            """);

        Assert.Equal("", result.Pragmas["once"]);
        Assert.Equal("Some One", result.Pragmas["author"]);
        Assert.Equal(["warning: the directive '#ifdef' is not supported and was skipped", "hi!"], result.Log);
    }
}
