/*
 * Writes the tree of placed patterns as a JSON array. ToJson sets up a UTF-8 writer and passes the
 * top-level patterns to WritePatterns, which writes one object per pattern and recurses through
 * Members for its children. Hidden patterns and their subtrees are dropped unless IncludeHidden is
 * set. An inline pattern with children is replaced by those children. Each value is formatted by
 * the interpreter, and a formatting error becomes null.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace HexpatSharp;

/// <summary>Writes the tree of placed patterns as JSON.</summary>
public static class PatternJson
{
    /// <summary>What the JSON holds and how it is laid out.</summary>
    public sealed class Options
    {
        /// <summary>Whether <c>[[hidden]]</c> patterns are written too.</summary>
        public bool IncludeHidden { get; set; }
        /// <summary>Whether the JSON is indented.</summary>
        public bool Indented { get; set; } = true;
    }

    /// <summary>The patterns of <paramref name="result"/> as a JSON array, one object a pattern.</summary>
    public static string ToJson(EvaluationResult result, Options? options = null)
    {
        options ??= new Options();
        using var stream = new MemoryStream();
        // The writer is disposed, which flushes it, at the end of this block, before the stream is
        // read. The relaxed encoder leaves non-ASCII text unescaped.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = options.Indented, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartArray();
            WritePatterns(writer, result.Patterns, result.Interpreter, options);
            writer.WriteEndArray();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WritePatterns(Utf8JsonWriter writer, IEnumerable<Pattern> patterns, Interpreter? interpreter, Options options)
    {
        foreach (var pattern in patterns)
        {
            if (pattern.Hidden && !options.IncludeHidden) continue;
            var members = Members(pattern);
            // An inline pattern writes no object of its own, so its members appear as siblings at
            // this level; an inline pattern with no members is written normally.
            if (pattern.Inline && members != null)
            {
                WritePatterns(writer, members, interpreter, options);
                continue;
            }
            writer.WriteStartObject();
            writer.WriteString("name", pattern.DisplayName ?? pattern.Name);
            writer.WriteString("type", pattern.TypeName);
            writer.WriteNumber("offset", pattern.Offset);
            writer.WriteNumber("size", pattern.Size);
            // With no interpreter, or when formatting fails, the value is written as JSON null.
            writer.WriteString("value", FormattedValue(pattern, interpreter));
            if (pattern.Comment != null) writer.WriteString("comment", pattern.Comment);
            if (pattern.Color != null) writer.WriteString("color", pattern.Color);
            if (members != null)
            {
                writer.WriteStartArray("members");
                WritePatterns(writer, members, interpreter, options);
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
    }

    private static string? FormattedValue(Pattern pattern, Interpreter? interpreter)
    {
        // Only HexpatException is caught; any other exception passes out of ToJson.
        try { return interpreter?.FormatPattern(pattern); }
        catch (HexpatException) { return null; }
    }

    /// <summary>
    /// A scalar array's elements are built on demand, so an array at offset 16 of 4-byte elements
    /// yields element [2] at offset 24. A pointer's only child is its pointee; the address number
    /// is not written.
    /// </summary>
    private static IEnumerable<Pattern>? Members(Pattern pattern) => pattern switch
    {
        StructPattern structure => structure.Members,
        BitfieldPattern bitfield => bitfield.Fields,
        ArrayPattern { IsScalar: true } array => Enumerable.Range(0, (int)array.Count).Select(i => array.ScalarAt((ulong)i)),
        ArrayPattern array => array.Elements,
        PointerPattern { Pointee: not null } pointer => [pointer.Pointee],
        _ => null,
    };
}
