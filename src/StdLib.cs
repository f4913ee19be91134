/*
 * Holds the library's function names, the numeric values of its enum constants and the std::format
 * implementation. Format walks the format string, picks an argument for each '{...}' field and
 * passes it, with the text after the colon, to FormatOne. FormatOne parses fill, alignment, sign,
 * '#', zero padding, width, precision and kind, then renders integers, floats or text. The caller
 * supplies how a value becomes text and how a pattern is read.
 */
using System.Globalization;
using System.Text;

namespace HexpatSharp;

/// <summary>
/// The standard library functions (<c>std::print</c>, <c>std::format</c>, the string
/// helpers, ...): their names, the constants they declare and the format string rules.
/// </summary>
internal static class StdLib
{
    /// <summary>Gets whether <paramref name="name"/> is a standard-library function.</summary>
    public static bool Has(string name) => Functions.Contains(name);

    /// <summary>
    /// The value of an enum constant the library declares (for example
    /// <c>std::mem::Endian::Big</c>), or <c>false</c> for an unknown name.
    /// </summary>
    public static bool TryConstant(string name, out Value value)
    {
        // Both endian spellings and both bit order spellings map to 0 or 1, and 'Native' counts as
        // little.
        switch (name)
        {
            case "std::mem::Endian::Native": case "std::mem::Endian::Little": case "std::core::Endian::Little":
                value = Value.FromInt(0); return true;
            case "std::mem::Endian::Big": case "std::core::Endian::Big":
                value = Value.FromInt(1); return true;
            case "std::core::BitfieldOrder::LeastToMostSignificant": case "std::core::BitfieldOrder::RightToLeft":
                value = Value.FromInt(0); return true;
            case "std::core::BitfieldOrder::MostToLeastSignificant": case "std::core::BitfieldOrder::LeftToRight":
                value = Value.FromInt(1); return true;
            default:
                value = Value.Void; return false;
        }
    }

    /// <summary>
    /// Formats <paramref name="format"/> with std::format rules: <c>{}</c> fields, optional
    /// argument indices, and a width/precision/kind specifier after a colon. An argument
    /// given a specifier is first passed through <paramref name="read"/>.
    /// </summary>
    public static string Format(string format, IReadOnlyList<Value> args, Func<Value, string> text, Func<Value, Value> read)
    {
        // '{{' and '}}' give literal braces. A field without an index takes the next automatic
        // one, which is counted separately from explicit indices: '{1} {}' uses argument 1, then
        // argument 0.
        var builder = new StringBuilder();
        var next = 0;
        for (var i = 0; i < format.Length; i++)
        {
            var c = format[i];
            if (c == '{')
            {
                if (i + 1 < format.Length && format[i + 1] == '{')
                {
                    builder.Append('{');
                    i++;
                    continue;
                }

                // The field ends at the first '}' after it, so a field can't contain '}'.
                var close = format.IndexOf('}', i);
                if (close < 0) throw new HexpatException("format string has an unclosed '{'", 0, 0);
                var field = format[(i + 1)..close];
                i = close;

                string indexText = field, spec = "";
                var colon = field.IndexOf(':');
                if (colon >= 0) { indexText = field[..colon]; spec = field[(colon + 1)..]; }
                var index = indexText.Length > 0 ? int.Parse(indexText, CultureInfo.InvariantCulture) : next++;
                if (index >= args.Count) throw new HexpatException($"the format string uses argument {index} but only {args.Count} were given", 0, 0);
                // read is applied only when a spec is present, so '{:x}' formats the value read
                // from a pattern, while '{}' passes the pattern to text as is.
                builder.Append(FormatOne(spec.Length > 0 ? read(args[index]) : args[index], spec, text));
            }
            else if (c == '}')
            {
                // A lone '}' is copied; '}}' collapses to one brace.
                if (i + 1 < format.Length && format[i + 1] == '}') i++;
                builder.Append('}');
            }
            else builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>
    /// The spec grammar is [[fill]align][sign][#][0][width][.precision][kind]. For example, '08x'
    /// with 255 zero-pads to 8 and gives '000000ff'.
    /// </summary>
    private static string FormatOne(Value value, string spec, Func<Value, string> text)
    {
        char fill = ' ', align = '\0';
        var alternate = false;
        bool zeroPad = false, forceSign = false;
        var width = 0;
        var precision = -1;
        var kind = '\0';

        int index = 0;
        // A fill character needs an alignment right after it, as in '*>5'.
        if (spec.Length >= 2 && spec[1] is '<' or '>' or '^') { fill = spec[0]; align = spec[1]; index = 2; }
        else if (spec.Length >= 1 && spec[0] is '<' or '>' or '^') { align = spec[0]; index = 1; }
        // ' ' and '-' are accepted, but only '+' changes the output.
        if (index < spec.Length && spec[index] is ' ' or '+' or '-') { if (spec[index] == '+') forceSign = true; index++; }
        if (index < spec.Length && spec[index] == '#') { alternate = true; index++; }
        if (index < spec.Length && spec[index] == '0') { zeroPad = true; index++; }
        var start = index;
        while (index < spec.Length && char.IsAsciiDigit(spec[index])) index++;
        if (index > start) width = int.Parse(spec[start..index], CultureInfo.InvariantCulture);
        if (index < spec.Length && spec[index] == '.')
        {
            index++;
            var digits = index;
            while (index < spec.Length && char.IsAsciiDigit(spec[index])) index++;
            precision = index > digits ? int.Parse(spec[digits..index], CultureInfo.InvariantCulture) : 0;
        }
        if (index < spec.Length) kind = spec[index];

        string rendered;
        var numeric = value.Kind is ValueKind.Integer or ValueKind.Boolean or ValueKind.Char or ValueKind.Float;
        // Without a precision, floats use the shortest round-trip form, while 'f', 'e' and 'E'
        // default to 6 digits.
        if (value.Kind == ValueKind.Float && kind is '\0' or 'f' or 'F' or 'e' or 'E' or 'g' or 'G')
        {
            rendered = kind switch
            {
                'f' or 'F' => value.Float.ToString("F" + (precision < 0 ? 6 : precision), CultureInfo.InvariantCulture),
                'e' => value.Float.ToString("e" + (precision < 0 ? 6 : precision), CultureInfo.InvariantCulture),
                'E' => value.Float.ToString("E" + (precision < 0 ? 6 : precision), CultureInfo.InvariantCulture),
                'g' or 'G' when precision >= 0 => value.Float.ToString(kind.ToString() + Math.Max(precision, 1), CultureInfo.InvariantCulture),
                _ => precision < 0 ? value.Float.ToString("R", CultureInfo.InvariantCulture)
                    : value.Float.ToString("F" + precision, CultureInfo.InvariantCulture),
            };
            if (forceSign && value.Float >= 0) rendered = "+" + rendered;
            // Zero padding goes after the sign: -1.5 with '07.2f' gives '-001.50'.
            if (zeroPad && align == '\0' && rendered.Length < width)
                rendered = rendered[0] is '-' or '+' ? rendered[0] + rendered[1..].PadLeft(width - 1, '0') : rendered.PadLeft(width, '0');
        }
        else if (numeric && kind is 'd' or 'x' or 'X' or 'o' or 'b' or 'B' or 'c' || value.Kind == ValueKind.Integer && kind == '\0')
        {
            // Integer kinds also accept floats, which are truncated, as well as booleans and
            // chars. A plain integer with no kind lands here too.
            var integer = value.Kind == ValueKind.Float ? (Int128)value.Float : value.Integer;
            var negative = !value.Unsigned && integer < 0;
            // The sign is split off and the magnitude formatted: -26 with 'x' gives '-1a'.
            var magnitude = negative ? (UInt128)(-integer) : (UInt128)integer;
            var digits = kind switch
            {
                'x' => magnitude.ToString("x", CultureInfo.InvariantCulture),
                'X' => magnitude.ToString("X", CultureInfo.InvariantCulture),
                'b' or 'B' => ToBase(magnitude, 2),
                'o' => ToBase(magnitude, 8),
                'c' => ((char)integer).ToString(),
                _ => magnitude.ToString(CultureInfo.InvariantCulture),
            };
            // '#' adds 0x, 0X, 0b, 0B or 0 before the digits.
            var prefix = alternate ? kind == 'x' ? "0x" : kind == 'X' ? "0X" : kind == 'b' ? "0b" : kind == 'B' ? "0B" : kind == 'o' ? "0" : "" : "";
            var sign = negative ? "-" : forceSign ? "+" : "";
            // Zero padding goes between the sign and prefix and the digits: 26 with '#06x' gets 6
            // - 0 - 2 - 2 = 2 zeros, giving '0x001a'.
            if (zeroPad && width > 0 && align == '\0')
            {
                var pad = width - sign.Length - prefix.Length - digits.Length;
                if (pad > 0) digits = new string('0', pad) + digits;
            }
            rendered = sign + prefix + digits;
        }
        else
        {
            // Everything else goes through text, and a precision cuts the text to that many
            // characters.
            rendered = text(value);
            if (precision >= 0 && rendered.Length > precision) rendered = rendered[..precision];
        }

        if (rendered.Length < width)
        {
            // Numbers default to the right, and text, booleans and chars to the left. A centred
            // value puts the odd pad character on the right, so a pad of 5 splits into 2 and 3.
            var effective = align != '\0' ? align : numeric && value.Kind != ValueKind.Boolean && value.Kind != ValueKind.Char ? '>' : '<';
            var pad = width - rendered.Length;
            rendered = effective switch
            {
                '>' => new string(fill, pad) + rendered,
                '^' => new string(fill, pad / 2) + rendered + new string(fill, pad - pad / 2),
                _ => rendered + new string(fill, pad),
            };
        }
        return rendered;
    }

    /// <summary>
    /// Builds digits from the least significant end: 5 in base 2 gives '101'.
    /// </summary>
    private static string ToBase(UInt128 value, int radix)
    {
        if (value == 0) return "0";
        var builder = new StringBuilder();
        for (; value > 0; value /= (UInt128)radix) builder.Insert(0, (char)('0' + (int)(value % (UInt128)radix)));
        return builder.ToString();
    }

    /// <summary>
    /// The fully qualified names Has accepts; a match must be exact, including the namespace.
    /// </summary>
    private static readonly HashSet<string> Functions = new(StringComparer.Ordinal)
    {
        "std::print", "std::println", "std::error", "std::warning", "std::assert", "std::assert_warn", "std::format",
        "std::mem::eof", "std::mem::size", "std::mem::base_address", "std::mem::read_unsigned", "std::mem::read_signed",
        "std::mem::read_string", "std::mem::find_sequence_in_range", "std::mem::find_string_in_range", "std::mem::align_to",
        "std::mem::create_section", "std::mem::delete_section", "std::mem::get_section_size", "std::mem::set_section_size",
        "std::mem::copy_value_to_section", "std::mem::copy_section_to_section", "std::mem::current_bit_offset",
        "std::core::member_count", "std::core::has_member", "std::core::array_index", "std::core::set_endian", "std::core::get_endian",
        "std::core::formatted_value", "std::core::has_attribute", "std::core::get_attribute_argument", "std::core::is_valid_enum",
        "std::core::set_bitfield_order", "std::core::get_bitfield_order",
        "std::string::length", "std::string::at", "std::string::substr", "std::string::find", "std::string::contains",
        "std::string::starts_with", "std::string::ends_with", "std::string::to_upper", "std::string::to_lower", "std::string::replace",
        "std::string::parse_int", "std::string::parse_float", "std::string::reverse", "std::string::trim",
        "std::math::floor", "std::math::ceil", "std::math::round", "std::math::trunc", "std::math::abs", "std::math::min", "std::math::max",
        "std::math::pow", "std::math::sqrt", "std::math::log", "std::math::log2", "std::math::log10", "std::math::exp", "std::math::sin", "std::math::cos", "std::math::tan", "std::math::clamp",
        "std::sys::is_big_endian",
    };
}
