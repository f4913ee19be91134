/*
 * Runs the interpreter's built-in standard library and turns patterns into display text.
 * CallBuiltin maps each library function name to a handler, reading its arguments lazily from the
 * call's value list. The handlers share interpreter state: the current and main byte sections, the
 * table of extra sections with its id counter, the endianness and bitfield order settings, and the
 * result log. Formatting tries a pattern's own format function first and otherwise falls back to
 * DefaultFormat, which is also how std::format and std::print show pattern arguments.
 */
using System.Globalization;
using System.Text;

namespace HexpatSharp;

internal sealed partial class Interpreter
{
    // --- Byte helpers ---

    private byte[] BytesOf(List<Value> values, Expr? at)
    {
        // Flattens values into one byte array. Lists are flattened recursively in order, and
        // strings become their Latin-1 bytes. Any other value is converted to an integer and cast
        // to a byte, so in an unchecked context 0x1234 becomes 0x34.
        var bytes = new List<byte>();
        foreach (var value in values)
        {
            // Resolving first turns a reference to a pattern into its read value, so Kind reflects
            // what the value holds.
            var resolved = Resolve(value, at);
            switch (resolved.Kind)
            {
                case ValueKind.List:
                    bytes.AddRange(BytesOf(resolved.Items!, at));
                    break;
                case ValueKind.String:
                    bytes.AddRange(Encoding.Latin1.GetBytes(resolved.Text!));
                    break;
                default:
                    bytes.Add((byte)ToInteger(resolved));
                    break;
            }
        }
        return bytes.ToArray();
    }

    private byte[] BytesOfValue(Value value, Expr at)
    {
        // A pattern gives its raw bytes from its source section, not its decoded value. The range
        // check comes first because slicing past the data would throw a less helpful exception.
        if (value.Kind == ValueKind.Pattern)
        {
            var pattern = value.Pattern!;
            if (!pattern.Source.InRange(pattern.Offset, pattern.Size)) throw Fail("the value is outside the data", at);
            return pattern.Source.Data.AsSpan((int)pattern.Offset, (int)pattern.Size).ToArray();
        }
        // Wraps the single value so lists, strings and integers go through the same flattening.
        return BytesOf([value], at);
    }

    /// <summary>
    /// Searches the current section, not the main one, for the needle. Occurrence is zero-based and
    /// matches may overlap, since the offset advances by one byte. For example, "AA" in "AAA" with
    /// occurrence 1 is found at offset 1. The result is -1 when nothing matches.
    /// </summary>
    private Value FindInRange(Int128 occurrence, ulong start, ulong end, byte[] needle)
    {
        Int128 seen = 0;
        // End is exclusive and clamped to the data, so an oversized end searches to the last byte.
        end = Math.Min(end, (ulong)_section.Data.Length);
        if (needle.Length == 0) return Value.FromInt(-1);
        // The loop stops once the needle no longer fits before end. This keeps the span below
        // inside the data.
        for (ulong offset = start; offset + (ulong)needle.Length <= end; offset++)
        {
            if (!_section.Data.AsSpan((int)offset, needle.Length).SequenceEqual(needle)) continue;
            if (seen == occurrence) return Value.FromUnsigned(offset);
            seen++;
        }
        return Value.FromInt(-1);
    }

    // --- The standard library's functions ---

    private Value CallBuiltin(string name, List<Value> args, Scope scope, Expr? at)
    {
        // Fail needs an expression. When the call has none, a void literal is used so error
        // reporting still works.
        var where = at ?? new LiteralExpr(Value.Void);
        // The helpers convert arguments only when a case asks for them. A missing argument
        // therefore fails only for functions that use it, and optional arguments are guarded by
        // args.Count first.
        Value Arg(int index) => index < args.Count ? args[index]
            : throw Fail($"'{name}' needs at least {index + 1} argument(s) but was given {args.Count}", where);
        string Text(int index) => ToText(Arg(index));
        Int128 Int(int index) => ToInteger(Arg(index));
        double Number(int index) => ToDouble(Arg(index));
        Pattern PatternArg(int index) => Arg(index).Pattern ?? throw Fail($"'{name}' needs a pattern", where);
        // Returning Void lets logging be used as a switch arm.
        Value Log(string line) { _result.Log.Add(line); return Value.Void; }
        Value Float(Func<double, double> function) => Value.FromFloat(function(Number(0)));
        Value Bool(bool value) => Value.FromBool(value);
        Value Unsigned(ulong value) => Value.FromUnsigned(value);
        // Scalar patterns are read to their values before formatting. Other patterns stay as
        // patterns so FormatForText can show them whole.
        Value ReadScalar(Value value) => value.Pattern is ScalarPattern ? Resolve(value, at) : value;

        // Names not listed throw "unknown function". Both print and println add one log line each.
        // In replace, an empty search text returns the input unchanged, because string.Replace
        // rejects an empty old value. The min, max and clamp functions compare the raw arguments
        // and resolve only the one chosen. The bitfield order getter reports the explicit setting
        // if one was made; otherwise it follows the endianness, giving 1 for big.
        return name switch
        {
            "std::print" or "std::println" => Log(StdLib.Format(Text(0), args[1..], FormatForText, ReadScalar)),
            "std::format" => Value.FromString(StdLib.Format(Text(0), args[1..], FormatForText, ReadScalar)),
            "std::warning" => Log("warning: " + Text(0)),
            "std::error" => throw Fail(Text(0), where),
            "std::assert" => Truthy(Arg(0), where) ? Value.Void : throw Fail("assertion failed: " + Text(1), where),
            "std::assert_warn" => Truthy(Arg(0), where) ? Value.Void : Log("warning: assertion failed: " + Text(1)),

            "std::mem::eof" => Bool(_cursor >= (ulong)_section.Data.Length),
            "std::mem::size" => Unsigned((ulong)_main.Data.Length),
            "std::mem::base_address" or "std::mem::current_bit_offset" => Unsigned(0),
            "std::mem::read_unsigned" => Value.FromUnsigned(ReadData(Int(0), Int(1), args.Count > 2 ? Int(2) : 0)),
            "std::mem::read_signed" => Value.FromInt(SignExtend((Int128)ReadData(Int(0), Int(1), args.Count > 2 ? Int(2) : 0), (int)Int(1))),
            "std::mem::read_string" => Value.FromString(Encoding.Latin1.GetString(SectionBytes(_main, (ulong)Int(0), (ulong)Int(1), where))),
            "std::mem::find_sequence_in_range" or "std::mem::find_string_in_range"
                => FindInRange(Int(0), (ulong)Int(1), (ulong)Int(2), BytesOf(args[3..], at)),
            "std::mem::align_to" => AlignTo(Int(0), Resolve(Arg(1), at), where),
            "std::mem::create_section" => CreateSection(Text(0)),
            "std::mem::delete_section" => Bool(_sections.Remove(SectionOf(Arg(0), where).Id)),
            "std::mem::get_section_size" => Unsigned((ulong)SectionOf(Arg(0), where).Data.Length),
            "std::mem::set_section_size" => ResizeSection(SectionOf(Arg(0), where), (int)Int(1)),
            "std::mem::copy_value_to_section" => WriteToSection(SectionOf(Arg(1), where), (ulong)Int(2), BytesOfValue(Arg(0), where)),
            "std::mem::copy_section_to_section" => WriteToSection(SectionOf(Arg(2), where), (ulong)Int(3),
                SectionBytes(SectionOf(Arg(0), where), (ulong)Int(1), (ulong)Int(4), where)),

            "std::core::member_count" => Unsigned(PatternArg(0) switch
            {
                StructPattern structure => (ulong)structure.Members.Count,
                BitfieldPattern bitfield => (ulong)bitfield.Fields.Count,
                ArrayPattern array => array.Count,
                _ => 0,
            }),
            "std::core::has_member" => Bool(PatternArg(0) switch
            {
                StructPattern structure => structure.Find(Text(1)) != null,
                BitfieldPattern bitfield => bitfield.ByName.ContainsKey(Text(1)),
                _ => false,
            }),
            "std::core::array_index" => Unsigned(_arrayIndex),
            "std::core::set_endian" => SetEndian(Int(0) == 1 ? Endian.Big : Endian.Little),
            "std::core::get_endian" => Value.FromInt(_endian == Endian.Big ? 1 : 0),
            "std::core::formatted_value" => Value.FromString(FormatForText(Arg(0))),
            "std::core::has_attribute" => Bool(PatternArg(0).Attributes.Any(attribute => attribute.Name == Text(1))),
            "std::core::get_attribute_argument" => PatternArg(0).AttributeValues.GetValueOrDefault(Text(1), Value.Void),
            "std::core::is_valid_enum" => Bool(PatternArg(0) is EnumPattern en && en.Def.NameOf(ToInteger(ScalarValue(en.Underlying))) != null),
            "std::core::set_bitfield_order" => SetBitfieldOrder(Int(0) == 1),
            "std::core::get_bitfield_order" => Value.FromInt(_mostSignificantFirst ?? _endian == Endian.Big ? 1 : 0),

            "std::string::length" => Unsigned((ulong)Text(0).Length),
            "std::string::at" => CharAt(Text(0), Int(1), where),
            "std::string::substr" => Substring(Text(0), Int(1), Int(2), where),
            "std::string::find" => Value.FromInt(Text(0).IndexOf(Text(1), StringComparison.Ordinal)),
            "std::string::contains" => Bool(Text(0).Contains(Text(1), StringComparison.Ordinal)),
            "std::string::starts_with" => Bool(Text(0).StartsWith(Text(1), StringComparison.Ordinal)),
            "std::string::ends_with" => Bool(Text(0).EndsWith(Text(1), StringComparison.Ordinal)),
            "std::string::to_upper" => Value.FromString(Text(0).ToUpperInvariant()),
            "std::string::to_lower" => Value.FromString(Text(0).ToLowerInvariant()),
            "std::string::replace" => Value.FromString(Text(1).Length == 0 ? Text(0) : Text(0).Replace(Text(1), Text(2), StringComparison.Ordinal)),
            "std::string::parse_int" => ParseInt(Text(0), (int)Int(1), where),
            "std::string::parse_float" => double.TryParse(Text(0), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                ? Value.FromFloat(parsed) : throw Fail($"'{Text(0)}' is not a number", where),
            "std::string::reverse" => Value.FromString(new string(Text(0).Reverse().ToArray())),
            "std::string::trim" => Value.FromString(Text(0).Trim()),

            "std::math::floor" => Float(Math.Floor),
            "std::math::ceil" => Float(Math.Ceiling),
            "std::math::round" => Float(x => Math.Round(x, MidpointRounding.AwayFromZero)),
            "std::math::trunc" => Float(Math.Truncate),
            "std::math::abs" => Resolve(Arg(0), at) is var number && number.Kind == ValueKind.Float ? Value.FromFloat(Math.Abs(number.Float))
                : Value.FromInt(ToInteger(number) is var integer && integer < 0 ? -integer : integer, number.Unsigned),
            "std::math::min" => Resolve(Compare(Arg(0), Arg(1)) <= 0 ? Arg(0) : Arg(1), at),
            "std::math::max" => Resolve(Compare(Arg(0), Arg(1)) >= 0 ? Arg(0) : Arg(1), at),
            "std::math::clamp" => Resolve(Compare(Arg(0), Arg(1)) < 0 ? Arg(1) : Compare(Arg(0), Arg(2)) > 0 ? Arg(2) : Arg(0), at),
            "std::math::pow" => Value.FromFloat(Math.Pow(Number(0), Number(1))),
            "std::math::sqrt" => Float(Math.Sqrt),
            "std::math::log" => Float(Math.Log),
            "std::math::log2" => Float(Math.Log2),
            "std::math::log10" => Float(Math.Log10),
            "std::math::exp" => Float(Math.Exp),
            "std::math::sin" => Float(Math.Sin),
            "std::math::cos" => Float(Math.Cos),
            "std::math::tan" => Float(Math.Tan),

            "std::sys::is_big_endian" => Bool(!BitConverter.IsLittleEndian),
            _ => throw Fail($"unknown function '{name}'", where),
        };
    }

    // std::mem::read_unsigned and read_signed: endian 1 is big, anything else little.
    private UInt128 ReadData(Int128 address, Int128 size, Int128 endian)
        => _main.ReadUnsigned((ulong)address, (int)size, endian == 1 ? Endian.Big : Endian.Little);

    /// <summary>
    /// Returns a copy, so later changes to the section do not alter the returned bytes.
    /// </summary>
    private byte[] SectionBytes(Section section, ulong offset, ulong size, Expr at)
        => section.InRange(offset, size) ? section.Data.AsSpan((int)offset, (int)size).ToArray()
            : throw Fail($"{size} byte(s) at 0x{offset:X} lie outside the section", at);

    /// <summary>
    /// Ids come from a counter that only increases here, so a deleted section's id is not handed
    /// out again by this method.
    /// </summary>
    private Value CreateSection(string name)
    {
        var section = new Section(_nextSectionId++, name, []);
        _sections[section.Id] = section;
        return Value.FromSection(section.Id);
    }

    /// <summary>
    /// Array.Resize zero-fills when growing and drops trailing bytes when shrinking. It creates a
    /// new array, which must be stored back into the section.
    /// </summary>
    private static Value ResizeSection(Section section, int size)
    {
        var data = section.Data;
        Array.Resize(ref data, size);
        section.Data = data;
        return Value.Void;
    }

    // Writes the bytes at the offset, making the section longer where it has to be.
    private static Value WriteToSection(Section section, ulong offset, byte[] bytes)
    {
        // The section grows to exactly the end of the write, and any gap is zero-filled. For
        // example, with 4 bytes of data, writing 2 bytes at offset 6 gives length 8, and bytes 4
        // and 5 are zero.
        if (offset + (ulong)bytes.Length > (ulong)section.Data.Length) ResizeSection(section, (int)offset + bytes.Length);
        bytes.CopyTo(section.Data, (int)offset);
        return Value.Void;
    }

    private Value SetEndian(Endian endian)
    {
        _endian = endian;
        return Value.Void;
    }

    private Value SetBitfieldOrder(bool mostSignificantFirst)
    {
        _mostSignificantFirst = mostSignificantFirst;
        return Value.Void;
    }

    /// <summary>
    /// Rounds up to a multiple of the alignment and keeps the value's unsigned flag. For example,
    /// 13 aligned to 8 gives (13 + 7) / 8 * 8 = 16, while 16 stays 16.
    /// </summary>
    private Value AlignTo(Int128 alignment, Value value, Expr at)
    {
        if (alignment == 0) throw Fail("division by zero", at);
        return Value.FromInt((ToInteger(value) + alignment - 1) / alignment * alignment, value.Unsigned);
    }

    private Value CharAt(string text, Int128 index, Expr at)
        => index >= 0 && index < text.Length ? Value.FromChar(text[(int)index]) : throw Fail($"index {index} is outside the string", at);

    /// <summary>
    /// A position equal to the length is allowed and yields an empty string. The count is clamped
    /// to what remains, so ("hello", 1, 10) gives "ello" and a negative count gives "".
    /// </summary>
    private Value Substring(string text, Int128 position, Int128 count, Expr at)
    {
        if (position < 0 || position > text.Length) throw Fail($"position {position} is outside the string", at);
        return Value.FromString(text.Substring((int)position, (int)Int128.Clamp(count, 0, text.Length - (int)position)));
    }

    /// <summary>
    /// Surrounding whitespace is trimmed, then all leading signs are dropped. The result is negated
    /// only if the text began with '-'. Any character that is neither a digit nor a letter is given
    /// the radix as its value, so it fails the check. For "ff" in base 16, the value goes 15 and
    /// then 15 * 16 + 15 = 255. An empty string parses as 0.
    /// </summary>
    private Value ParseInt(string text, int radix, Expr at)
    {
        var digits = text.Trim();
        bool negative = digits.StartsWith('-');
        Int128 value = 0;
        foreach (char c in digits.TrimStart('-', '+'))
        {
            int digit = char.IsAsciiDigit(c) ? c - '0' : char.IsAsciiLetter(c) ? char.ToLowerInvariant(c) - 'a' + 10 : radix;
            if (digit >= radix) throw Fail($"'{text}' is not a number in base {radix}", at);
            value = value * radix + digit;
        }
        return Value.FromInt(negative ? -value : value);
    }

    // --- Formatting ---

    private string FormatForText(Value value)
        => value.Kind == ValueKind.Pattern ? FormatPattern(value.Pattern!) : ToText(value);

    /// <summary>
    /// A custom format function is called in the global scope with the pattern as its only
    /// argument. Whatever it returns is converted to text.
    /// </summary>
    public string FormatPattern(Pattern pattern)
    {
        if (pattern.Format != null)
        {
            var result = CallNamedFunction(pattern.Format, [Value.FromPattern(pattern)], _global, null);
            return ToText(result);
        }
        return DefaultFormat(pattern);
    }

    /// <summary>
    /// Patterns of other kinds, such as structs, format as an empty string.
    /// </summary>
    public string DefaultFormat(Pattern pattern)
    {
        switch (pattern)
        {
            case ScalarPattern scalar:
                return FormatScalar(scalar);
            case EnumPattern en:
            {
                // Enums show their name with the number, such as "B (2)", or "2 (unknown)" when no
                // name matches.
                Int128 value = ToInteger(ScalarValue(en.Underlying));
                string? name = en.Def.NameOf(value);
                return name != null ? $"{name} ({value})" : $"{value} (unknown)";
            }
            // A field is shown through its enum if it has one, otherwise as true or false when
            // boolean, otherwise as its value's own text.
            case BitfieldFieldPattern field:
            {
                var value = BitfieldFieldValue(field);
                if (field.Enum != null)
                {
                    string? name = field.Enum.NameOf(value.Integer);
                    return name != null ? $"{name} ({value})" : $"{value} (unknown)";
                }
                if (value.Kind != ValueKind.Boolean) return value.ToString();
                return value.Integer != 0 ? "true" : "false";
            }
            // This case must stay before the general scalar array case, because a switch takes the
            // first matching case.
            case ArrayPattern { ScalarElement: ScalarKind.Char or ScalarKind.Char16 } charArray:
                return ArrayText(charArray);
            // At most 16 elements are shown. An array of 20 prints its first 16 elements, then ",
            // ... 20 in all".
            case ArrayPattern { IsScalar: true } array:
            {
                var builder = new StringBuilder("[");
                for (ulong i = 0; i < array.Count && i < 16; i++)
                {
                    if (i > 0) builder.Append(", ");
                    builder.Append(FormatScalar(array.ScalarAt(i)));
                }
                if (array.Count > 16) builder.Append($", ... {array.Count} in all");
                return builder.Append(']').ToString();
            }
            // For example, address 4096 is shown as "*0x1000".
            case PointerPattern pointer:
                return "*0x" + pointer.Address.ToString("X");
            default:
                return "";
        }
    }

    private string FormatScalar(ScalarPattern scalar)
    {
        var value = ScalarValue(scalar);
        switch (scalar.Kind)
        {
            case ScalarKind.Bool:
                return value.Integer != 0 ? "true" : "false";
            case ScalarKind.Char:
            case ScalarKind.Char16:
            {
                int code = (int)value.Integer;
                // Control codes below 32 and codes 127 to 160 print as escapes, such as 10
                // becoming '\x0A'. Codes above 160 print as the character itself.
                if ((code < 32 || code >= 127) && code <= 160) return $"'\\x{code:X2}'";
                return ((char)code).ToString();
            }
            // Four-byte floats are narrowed before printing, so "R" gives the shortest
            // single-precision text. For example, 0.1f prints as "0.1" rather than the widened
            // 0.10000000149011612.
            case ScalarKind.Float:
                return scalar.Size == 4
                    ? ((float)value.Float).ToString("R", CultureInfo.InvariantCulture)
                    : value.Float.ToString("R", CultureInfo.InvariantCulture);
            default:
                return value.ToString();
        }
    }
}
