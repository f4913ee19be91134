/*
 * Runs scripts through Script.Log, Script.Run and Script.Fail and compares what the std::print,
 * format, mem, core, string, math and sys functions write to the log or report as errors. The data
 * bytes are chosen so that each expected log string can be worked out by hand from the cursor, the
 * byte order and the placement of patterns. Failing calls are checked by a fragment of their error
 * text or by the line they report.
 */
namespace HexpatSharp.Tests;

public class StdLibTests
{
    [Fact]
    public void OutputFormatsPrintsAndWarns()
    {
        // With value = 42, "{:>5}" pads to "   42", "{:*<4}" fills "ab" to "ab**", "{:^5}" centres
        // "mid", and 48879 is BEEF, zero-padded to eight digits. "{1}-{0}" picks arguments by
        // index and "{{}}" prints literal braces. The passing assert logs nothing, while
        // assert_warn logs an "assertion failed:" warning and the script goes on.
        var log = Script.Log("""
            u8 value;
            std::print("[{:>5}] [{:*<4}] [{:^5}] [{:x}] [{:#x}] [{:08X}] [{:b}] [{}]", value, "ab", "mid", 255, 255, 48879, 5, 1.5);
            std::println("{1}-{0} {{}}", "a", std::format("{:03}", 7));
            std::warning("careful");
            std::assert(value == 42, "never shown");
            std::assert_warn(value == 0, "not zero");
            """, [42]);

        Assert.Equal([
            "[   42] [ab**] [ mid ] [ff] [0xff] [0000BEEF] [101] [1.5]",
            "007-a {}",
            "warning: careful",
            "warning: assertion failed: not zero",
        ], log);
    }

    [Fact]
    public void ASpecFormatsAReadFieldAsItsValue()
    {
        // The four little-endian bytes read as 0xEFBEADDE. The float prints as 0.10 with ".2f" and
        // as 0.1 with a bare placeholder.
        var log = Script.Log("""
            u32 magic @ 0;
            float f @ 4;
            std::print("{:08X} {:.2f} {}", magic, f, f);
            """, [0xDE, 0xAD, 0xBE, 0xEF, 0xCD, 0xCC, 0xCC, 0x3D]);

        Assert.Equal(["EFBEADDE 0.10 0.1"], log);
    }

    [Fact]
    public void ErrorsStopTheScriptAtTheirLine()
    {
        // The error is on the third source line, so ErrorLine is 3. Evaluation stops there, which
        // leaves only a placed and never reaches b.
        var error = Script.Fail("u8 a;\n\nstd::error(\"bad header\");\nu8 b;", [1, 2]);
        Assert.Equal(3, error.ErrorLine);
        Assert.EndsWith("bad header", error.Error);
        Assert.Single(error.Patterns);

        Assert.Equal(2, Script.Fail("u8 a;\nstd::assert(a == 2, \"a is 2\");", [1]).ErrorLine);
        Assert.Contains("'std::string::length' needs at least 1 argument(s)", Script.Fail("u32 n = std::string::length();").Error);
        Assert.Contains("argument 1", Script.Fail("std::print(\"{} {}\", 1);").Error);
    }

    [Fact]
    public void MemReadsSearchesAndMeasuresTheData()
    {
        // Over FF 02 03 'h' 'i' 00, bytes 1..2 read as 0x0302 = 770 little endian and 0x0203 = 515
        // big endian, and byte 0 read signed is -1. Occurrence 0 of 02 03 starts at 1 and there is
        // no occurrence 1. "hi" starts at 3 but does not fit a range ending at 4. eof is false
        // while the cursor sits at 1 after first, and true once $ is set to 6.
        var log = Script.Log("""
            u8 first;
            std::print("{} {}", std::mem::read_unsigned(1, 2), std::mem::read_unsigned(1, 2, std::mem::Endian::Big));
            std::print("{} {}", std::mem::read_signed(0, 1), std::mem::read_string(3, 2));
            std::print("{} {}", std::mem::find_sequence_in_range(0, 0, 6, 0x02, 0x03), std::mem::find_sequence_in_range(1, 0, 6, 0x02, 0x03));
            std::print("{} {}", std::mem::find_string_in_range(0, 0, 6, "hi"), std::mem::find_string_in_range(0, 0, 4, "hi"));
            std::print("{} {} {} {}", std::mem::size(), std::mem::align_to(4, 5), std::mem::eof(), std::mem::base_address());
            $ = 6;
            std::print("{}", std::mem::eof());
            """, [0xFF, 0x02, 0x03, (byte)'h', (byte)'i', 0x00]);

        Assert.Equal(["770 515", "-1 hi", "1 -1", "3 -1", "6 8 false 0", "true"], log);
        Assert.Contains("outside the data", Script.Fail("u64 x = std::mem::read_unsigned(2, 4);", [1, 2, 3]).Error);
    }

    [Fact]
    public void MemSectionsHoldCopiedBytesThatPatternsCanBePlacedIn()
    {
        // word reads 0x1234 and byte reads 0x56 = 86. The section keeps the data's byte order, so
        // the big-endian back reads 0x3412. Copying two bytes from copy offset 1 to other offset 2
        // moves 0x12 and 0x56, giving [0, 0, 18, 86]. Patterns placed in sections do not appear in
        // result.Patterns.
        const string copy = """
            u16 word;
            u8 byte;
            std::mem::Section copy = std::mem::create_section("copy");
            std::mem::copy_value_to_section(word, copy, 0);
            std::mem::copy_value_to_section(byte, copy, 2);
            be u16 back @ 0 in copy;
            u8 last @ 2 in copy;
            std::mem::Section other = std::mem::create_section("other");
            std::mem::set_section_size(other, 4);
            std::mem::copy_section_to_section(copy, 1, other, 2, 2);
            u8 moved[4] @ 0 in other;
            u16 value = back;
            std::print("{:#x} {} {} {} {}", value, last, std::mem::get_section_size(copy), moved, std::mem::get_section_size(other));
            """;
        var result = Script.Run(copy, [0x34, 0x12, 0x56]);

        Assert.Equal(["0x3412 86 3 [0, 0, 18, 86] 4"], result.Log);
        Assert.Equal(["word", "byte"], result.Patterns.Select(p => p.Name));
        var deleted = Script.Fail(copy + "std::mem::delete_section(other);\nu8 gone @ 0 in other;", [0x34, 0x12, 0x56]);
        Assert.Contains("expected a section", deleted.Error);
    }

    [Fact]
    public void CoreInspectsPatternsAndSetsOrders()
    {
        // S reads tag 0x12 and kind 1, and each Item reads one byte while index takes the array
        // position. After 5 bytes, unknown reads 0, which is not a Kind. Bytes 12 01 give 274
        // little endian and 4609 big endian. On 0x12, the default order puts low in the upper
        // nibble (1), and the reordered one swaps it to 2.
        var log = Script.Log("""
            enum Kind : u8 { One = 1 };
            struct Item { u8 index = std::core::array_index(); u8 value; };
            struct S { u8 tag [[comment("the tag")]]; Kind kind; Item items[3]; };
            fn show(S s) { return "S"; };
            S s;
            std::print("{} {} {} {}", std::core::member_count(s), std::core::has_member(s, "tag"), std::core::has_member(s, "nope"), s.items[2].index);
            std::print("{} {} {}", std::core::formatted_value(s.kind), std::core::has_attribute(s.tag, "comment"), std::core::get_attribute_argument(s.tag, "comment"));
            Kind unknown;
            std::print("{} {}", std::core::is_valid_enum(s.kind), std::core::is_valid_enum(unknown));
            u16 little @ 0;
            std::core::set_endian(std::mem::Endian::Big);
            u16 big @ 0;
            std::print("{} {} {}", little, big, std::core::get_endian());
            bitfield Nibbles { low : 4; high : 4; };
            Nibbles plain @ 0;
            std::core::set_bitfield_order(std::core::BitfieldOrder::LeastToMostSignificant);
            Nibbles reordered @ 0;
            std::print("{} {} {} {} {}", plain.low, plain.high, reordered.low, reordered.high, std::core::get_bitfield_order());
            """, [0x12, 1, 0, 0, 0, 0, 0, 0, 9]);

        Assert.Equal(["3 true false 2", "One (1) true the tag", "true false", "274 4609 1", "1 2 2 1 0"], log);
    }

    [Fact]
    public void StringFunctions()
    {
        // The trim leaves "Hello World", 11 characters. substr clamps the length 99 to the end of
        // the string, and replace changes every "l".
        var log = Script.Log("""
            str s = std::string::trim("  Hello World ");
            std::print("{} {} {} {} {}", std::string::length(s), std::string::at(s, 1), std::string::substr(s, 6, 99), std::string::find(s, "World"), std::string::find(s, "x"));
            std::print("{} {} {}", std::string::contains(s, "o W"), std::string::starts_with(s, "He"), std::string::ends_with(s, "x"));
            std::print("{} {} {} {}", std::string::to_upper(s), std::string::to_lower(s), std::string::replace(s, "l", "L"), std::string::reverse("abc"));
            std::print("{} {} {}", std::string::parse_int("-ff", 16), std::string::parse_int("101", 2) + 1, std::string::parse_float("2.5") * 2);
            """);

        Assert.Equal(["11 e World 6 -1", "true true false", "HELLO WORLD hello world HeLLo WorLd cba", "-255 6 5"], log);
        Assert.Contains("outside the string", Script.Fail("char c = std::string::at(\"ab\", 2);").Error);
        Assert.Contains("not a number in base 10", Script.Fail("s32 n = std::string::parse_int(\"12a\", 10);").Error);
    }

    [Fact]
    public void MathFunctionsKeepIntegersIntegers()
    {
        // floor, ceil, round and trunc print without a fraction, and round takes 2.5 up to 3.
        // abs(-5) stays an integer, so dividing it by 2 gives 2. is_big_endian follows the byte
        // order of the machine running the test.
        var log = Script.Log("""
            std::print("{} {} {} {}", std::math::floor(2.7), std::math::ceil(2.1), std::math::round(2.5), std::math::trunc(-2.7));
            std::print("{} {} {} {} {}", std::math::abs(-5), std::math::abs(-2.5), std::math::min(3, 7), std::math::max(3, 7.5), std::math::clamp(15, 0, 10));
            std::print("{} {} {} {} {} {}", std::math::pow(2, 10), std::math::sqrt(16), std::math::log(1), std::math::log2(8), std::math::log10(1000), std::math::exp(0));
            std::print("{} {} {} {}", std::math::sin(0), std::math::cos(0), std::math::tan(0), std::math::abs(-5) / 2);
            std::print("{}", std::sys::is_big_endian());
            """);

        Assert.Equal(["2 3 3 -2", "5 2.5 3 7.5 10", "1024 4 0 3 3 1", "0 1 0 2", BitConverter.IsLittleEndian ? "false" : "true"], log);
    }
}
