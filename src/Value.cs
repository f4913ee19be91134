using System.Globalization;

namespace HexpatSharp;

/// <summary>The runtime type of a <see cref="Value"/>.</summary>
public enum ValueKind { Void, Integer, Float, Boolean, Char, String, Pattern, Section, List }

/// <summary>
/// A value the interpreter works with.
/// </summary>
public sealed class Value
{
    /// <summary>This value’s runtime type.</summary>
    public ValueKind Kind { get; }
    /// <summary>The integer value, or its 0/1 for booleans and code point for characters.</summary>
    public Int128 Integer { get; }
    /// <summary>Whether an integer is unsigned.</summary>
    public bool Unsigned { get; }
    /// <summary>The floating point value.</summary>
    public double Float { get; }
    /// <summary>The text of a string value.</summary>
    public string Text { get; } = "";
    /// <summary>The pattern a pattern value refers to.</summary>
    public Pattern? Pattern { get; }
    /// <summary>The identifier of a section a section value refers to.</summary>
    public int SectionId { get; }
    /// <summary>The items of a list value.</summary>
    public List<Value> Items { get; }

    private Value(ValueKind kind) => Kind = kind;
    private Value(double value) : this(ValueKind.Float) => Float = value;
    /// <summary>
    /// Integer holds the bits of integers, booleans and characters; Unsigned says how to read them.
    /// </summary>
    private Value(ValueKind kind, Int128 integer, bool unsigned) : this(kind) { Integer = integer; Unsigned = unsigned; }

    /// <summary>A signed or unsigned integer value.</summary>
    public static Value FromInt(Int128 value, bool unsigned = false) => new(ValueKind.Integer, value, unsigned);
    /// <summary>An unsigned integer value.</summary>
    public static Value FromUnsigned(UInt128 value) => new(ValueKind.Integer, (Int128)value, true);
    /// <summary>A boolean.</summary>
    public static Value FromBool(bool value) => new(ValueKind.Boolean, value ? 1 : 0, true);
    /// <summary>A character, by its code point.</summary>
    public static Value FromChar(int code) => new(ValueKind.Char, code, true);
    /// <summary>A floating point number.</summary>
    public static Value FromFloat(double value) => new(value);
    /// <summary>A string.</summary>
    public static Value FromString(string text) => new(ValueKind.String, text);
    /// <summary>A pattern, for example an array or a single item of one.</summary>
    public static Value FromPattern(Pattern pattern) => new(ValueKind.Pattern, pattern);
    /// <summary>A reference to a data section.</summary>
    public static Value FromSection(int id) => new(ValueKind.Section, id);
    /// <summary>A list.</summary>
    public static Value FromList(List<Value> items) => new(ValueKind.List, items);

    private Value(ValueKind kind, string text) : this(kind) => Text = text;
    private Value(ValueKind kind, Pattern pattern) : this(kind) => Pattern = pattern;
    private Value(ValueKind kind, int sectionId) : this(kind) => SectionId = sectionId;
    /// <summary>
    /// Only list values set Items; for every other kind it stays null.
    /// </summary>
    private Value(ValueKind kind, List<Value> items) : this(kind) => Items = items;

    /// <summary>Whether the value is an integer, boolean, character or floating point number.</summary>
    public bool IsNumeric => Kind is ValueKind.Integer or ValueKind.Boolean or ValueKind.Char or ValueKind.Float;

    /// <summary>A printable rendering of the value.</summary>
    public override string ToString() => Kind switch
    {
        ValueKind.Integer => Unsigned ? ((UInt128)Integer).ToString() : Integer.ToString(),
        ValueKind.Boolean => Integer != 0 ? "true" : "false",
        ValueKind.Char => ((char)Integer).ToString(),
        ValueKind.Float => Float.ToString("R", CultureInfo.InvariantCulture),
        ValueKind.String => Text,
        ValueKind.Pattern => Pattern?.TypeName ?? "pattern",
        ValueKind.Section => $"section {SectionId}",
        ValueKind.List => "[" + string.Join(", ", Items.Select(item => item.ToString())) + "]",
        _ => "void",
    };

    /// <summary>The void value.</summary>
    public static readonly Value Void = new(ValueKind.Void);
}
