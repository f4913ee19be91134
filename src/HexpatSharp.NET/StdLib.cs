using System.Globalization;
using System.Text;

namespace HexpatSharp;

internal sealed partial class Interpreter
{
    // --- Byte helpers ---

    private byte[] BytesOf(List<Value> values, Expr? at)
    {
        var bytes = new List<byte>();
        foreach (var value in values)
        {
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
        if (value.Kind == ValueKind.Pattern)
        {
            var pattern = value.Pattern!;
            if (!pattern.Source.InRange(pattern.Offset, pattern.Size)) throw Fail("the value is outside the data", at);
            return pattern.Source.Data.AsSpan((int)pattern.Offset, (int)pattern.Size).ToArray();
        }
        return BytesOf([value], at);
    }

    private Value FindInRange(Int128 occurrence, ulong start, ulong end, byte[] needle)
    {
        Int128 seen = 0;
        end = Math.Min(end, (ulong)_section.Data.Length);
        if (needle.Length == 0) return Value.FromInt(-1);
        for (ulong offset = start; offset + (ulong)needle.Length <= end; offset++)
        {
            if (!_section.Data.AsSpan((int)offset, needle.Length).SequenceEqual(needle)) continue;
            if (seen == occurrence) return Value.FromUnsigned(offset);
            seen++;
        }
        return Value.FromInt(-1);
    }

    // --- Formatting ---

    private string FormatForText(Value value)
        => value.Kind == ValueKind.Pattern ? FormatPattern(value.Pattern!) : ToText(value);

    public string FormatPattern(Pattern pattern)
    {
        if (pattern.Format != null)
        {
            var result = CallNamedFunction(pattern.Format, [Value.FromPattern(pattern)], _global, null);
            return ToText(result);
        }
        return DefaultFormat(pattern);
    }

    public string DefaultFormat(Pattern pattern)
    {
        switch (pattern)
        {
            case ScalarPattern scalar:
                return FormatScalar(scalar);
            case EnumPattern en:
            {
                Int128 value = ToInteger(ScalarValue(en.Underlying));
                string? name = en.Def.NameOf(value);
                return name != null ? $"{name} ({value})" : $"{value} (unknown)";
            }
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
            case ArrayPattern { ScalarElement: ScalarKind.Char or ScalarKind.Char16 } charArray:
                return ArrayText(charArray);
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
                if ((code < 32 || code >= 127) && code <= 160) return $"'\\x{code:X2}'";
                return ((char)code).ToString();
            }
            case ScalarKind.Float:
                return scalar.Size == 4
                    ? ((float)value.Float).ToString("R", CultureInfo.InvariantCulture)
                    : value.Float.ToString("R", CultureInfo.InvariantCulture);
            default:
                return value.ToString();
        }
    }
}
