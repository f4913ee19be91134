namespace HexpatSharp;

/// <summary>
/// Turns a script into tokens and carries out its <c>#include</c>, <c>#pragma</c> and
/// <c>#define</c> directives.
/// </summary>
internal sealed class Preprocessor(Func<string, string?>? resolveInclude)
{
    private readonly Func<string, string?>? _resolveInclude = resolveInclude;
    private readonly HashSet<string> _included = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<Token>> _defines = new(StringComparer.Ordinal);

    /// <summary>The value of each <c>#pragma</c>, by its name.</summary>
    public Dictionary<string, string> Pragmas { get; } = new(StringComparer.Ordinal);

    /// <summary>What could not be done, such as an include that was not found.</summary>
    public List<string> Warnings { get; } = [];

    /// <summary>The tokens of <paramref name="source"/> with its directives carried out, ending in one End token.</summary>
    public List<Token> Process(string source)
    {
        var tokens = Expand(source);
        tokens.Add(new Token { Kind = TokenKind.End, Line = tokens.Count > 0 ? tokens[^1].Line : 1 });
        return tokens;
    }

    private List<Token> Expand(string source)
    {
        var result = new List<Token>();
        foreach (var token in new Lexer(source).Tokenize())
        {
            if (token.Kind == TokenKind.End) break;
            if (token.Kind == TokenKind.Directive)
                result.AddRange(Directive(token.Text));
            else if (token.Kind == TokenKind.Ident && _defines.TryGetValue(token.Text, out var replacement))
                result.AddRange(replacement.Select(part => Copy(part, token)));
            else
                result.Add(token);
        }
        return result;
    }

    private List<Token> Directive(string text)
    {
        var (name, rest) = SplitFirstWord(text);
        switch (name)
        {
            case "include":
                string file = rest.Trim('<', '>', '"');
                if (!_included.Add(file)) return [];
                string? included = _resolveInclude?.Invoke(file);
                if (included != null) return Expand(included);
                Warnings.Add($"'{file}' could not be included");
                return [];
            case "pragma":
                var (pragma, value) = SplitFirstWord(rest);
                if (pragma.Length > 0) Pragmas[pragma] = value;
                return [];
            case "define":
                var (define, replacement) = SplitFirstWord(rest);
                if (define.Length > 0) _defines[define] = Expand(replacement);
                return [];
            default:
                Warnings.Add($"the directive '#{name}' is not supported and was skipped");
                return [];
        }
    }

    private static (string Word, string Remainder) SplitFirstWord(string text)
    {
        var parts = text.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return (parts.Length > 0 ? parts[0] : "", parts.Length > 1 ? parts[1] : "");
    }

    // A token of a #define's replacement, placed where the name it replaces stood.
    private static Token Copy(Token part, Token at) => new()
    {
        Kind = part.Kind,
        Text = part.Text,
        StringValue = part.StringValue,
        IntValue = part.IntValue,
        Unsigned = part.Unsigned,
        FloatValue = part.FloatValue,
        Line = at.Line,
        Column = at.Column,
        Position = at.Position + part.Position,
    };
}
