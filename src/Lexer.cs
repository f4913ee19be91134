/*
 * Splits script text into tokens, ending with one End token. Whitespace and comments are skipped
 * between tokens. A '#' at the start of a line turns the rest of that line into a single Directive
 * token. Each token records its line, column and character offset. Operators come from a fixed
 * list, so '>>' and '>=' come out as separate '>' tokens for the parser to join.
 */
using System.Globalization;
using System.Text;

namespace HexpatSharp;

/// <summary>
/// One token of any kind; only the fields for its Kind are filled, such as IntValue and Unsigned
/// for integers and chars.
/// </summary>
public sealed class Token
{
    public TokenKind Kind;
    public string Text = "";
    public string StringValue = "";
    public Int128 IntValue;
    public bool Unsigned;
    public double FloatValue;
    public int Line;
    public int Column;
    /// <summary>
    /// Offset in the source. The parser uses it to tell whether two tokens touch.
    /// </summary>
    public int Position;

    public bool Is(string text) => (Kind == TokenKind.Punct || Kind == TokenKind.Ident) && Text == text;
    public override string ToString() => $"{Kind} '{Text}' ({Line}:{Column})";
}

public sealed class Lexer(string source)
{
    private readonly string _source = source;
    private int _pos;
    private int _line = 1;
    /// <summary>
    /// Offset of the current line's first character; a column is _pos - _lineStart + 1.
    /// </summary>
    private int _lineStart;
    /// <summary>
    /// True until the first token of a line, so '#' counts as a directive only there.
    /// </summary>
    private bool _atLineStart = true;

    private char Peek(int offset = 0) => _pos + offset < _source.Length ? _source[_pos + offset] : '\0';

    /// <summary>
    /// Moves one character and counts lines; used wherever a newline may be passed.
    /// </summary>
    private void Advance()
    {
        if (_source[_pos] == '\n')
        {
            _line++;
            _lineStart = _pos + 1;
            _atLineStart = true;
        }
        _pos++;
    }

    private void SkipTrivia()
    {
        while (_pos < _source.Length)
        {
            var c = Peek();
            switch (c)
            {
                case '\n':
                    Advance();
                    break;
                // Only '\n' advances the line count, so a CRLF line ending counts as one line.
                case '\r' or '\t' or ' ':
                    _pos++;
                    break;
                // Stops before the newline, so the next pass counts it.
                case '/' when Peek(1) == '/':
                    while (_pos < _source.Length && Peek() != '\n') _pos++;
                    break;
                // An unterminated block comment runs to the end of the text.
                case '/' when Peek(1) == '*':
                    _pos += 2;
                    while (_pos < _source.Length && !(Peek() == '*' && Peek(1) == '/')) Advance();
                    _pos = Math.Min(_pos + 2, _source.Length);
                    break;
                default:
                    return;
            }
        }
    }

    public List<Token> Tokenize()
    {
        var tokens = new List<Token>();
        while (true)
        {
            SkipTrivia();
            var line = _line;
            var column = _pos - _lineStart + 1;
            var start = _pos;
            if (_pos >= _source.Length)
            {
                tokens.Add(new Token { Kind = TokenKind.End, Line = line, Column = column, Position = start });
                return tokens;
            }
            var c = Peek();
            Token token;
            // '#' is a directive only as a line's first token. A '.' followed by a digit starts a
            // number, so '.5' reads as 0.5.
            if (c == '#' && _atLineStart)
                token = ReadDirective();
            else if (char.IsLetter(c) || c == '_')
                token = ReadIdentifier();
            else if (char.IsAsciiDigit(c) || (c == '.' && char.IsAsciiDigit(Peek(1))))
                token = ReadNumber();
            else if (c == '"')
                token = ReadString();
            else if (c == '\'')
                token = ReadChar();
            else
                token = ReadPunct();
            token.Line = line;
            token.Column = column;
            token.Position = start;
            tokens.Add(token);
            _atLineStart = false;
        }
    }

    private Token ReadDirective()
    {
        // directive runs to end of line (unless continued with a backslash)
        _pos++; // '#'
        var sb = new StringBuilder();
        while (_pos < _source.Length && Peek() != '\n')
        {
            // A backslash before a line break continues the directive on the next line, joined
            // with a space.
            if (Peek() == '\\' && (Peek(1) == '\n' || (Peek(1) == '\r' && Peek(2) == '\n')))
            {
                _pos += Peek(1) == '\r' ? 3 : 2;
                _line++;
                _lineStart = _pos;
                sb.Append(' ');
                continue;
            }
            if (Peek() == '/' && Peek(1) == '/')
            {
                while (_pos < _source.Length && Peek() != '\n') _pos++;
                break;
            }
            if (Peek() == '/' && Peek(1) == '*')
            {
                _pos += 2;
                while (_pos < _source.Length && !(Peek() == '*' && Peek(1) == '/')) Advance();
                _pos = Math.Min(_pos + 2, _source.Length);
                sb.Append(' ');
                continue;
            }
            sb.Append(Peek());
            _pos++;
        }
        return new Token { Kind = TokenKind.Directive, Text = sb.ToString().Trim() };
    }

    private Token ReadIdentifier()
    {
        var start = _pos;
        while (char.IsLetterOrDigit(Peek()) || Peek() == '_') _pos++;
        return new Token { Kind = TokenKind.Ident, Text = _source[start.._pos] };
    }

    private Token ReadNumber()
    {
        var start = _pos;
        var isFloat = false;
        var radix = 10;
        // '0b' is a prefix only when a 0 or 1 follows it, so '0bX' reads as the number 0 followed
        // by the name 'bX'.
        if (Peek() == '0' && Peek(1) is 'x' or 'X')
        {
            radix = 16;
            _pos += 2;
        }
        else if (Peek() == '0' && Peek(1) is 'b' or 'B' && Peek(2) is '0' or '1')
        {
            radix = 2;
            _pos += 2;
        }
        else if (Peek() == '0' && Peek(1) is 'o' or 'O')
        {
            radix = 8;
            _pos += 2;
        }

        var digitStart = _pos;
        if (radix == 10)
        {
            while (char.IsAsciiDigit(Peek()) || Peek() == '_') _pos++;
            // A '.' followed by another '.' is not a fraction, so '1...5' reads as 1, '...', 5.
            if (Peek() == '.' && Peek(1) != '.')
            {
                isFloat = true;
                _pos++;
                while (char.IsAsciiDigit(Peek()) || Peek() == '_') _pos++;
            }
            if (Peek() is 'e' or 'E' && (char.IsAsciiDigit(Peek(1)) || (Peek(1) is '+' or '-' && char.IsAsciiDigit(Peek(2)))))
            {
                isFloat = true;
                _pos += 2;
                while (char.IsAsciiDigit(Peek())) _pos++;
            }
        }
        else
        {
            while ((System.Uri.IsHexDigit(Peek()) && (radix == 16 || char.IsAsciiDigit(Peek()))) || Peek() == '_') _pos++;
        }

        // Hex accepts letters as digits, and other radixes accept only 0 to 9 here; a digit too
        // large for the radix, like the 9 in '0o19', is rejected below. Underscores separate
        // digits, so 1_000 is 1000.
        var digits = _source[digitStart.._pos].Replace("_", "");
        var token = new Token { Kind = isFloat ? TokenKind.Float : TokenKind.Integer };

        // type suffixes (u, l, f, d)
        var sufStart = _pos;
        while (Peek() is 'u' or 'U' or 'f' or 'F' or 'l' or 'L' or 'd' or 'D')
            _pos++;
        var suffix = _source[sufStart.._pos].ToLowerInvariant();
        // An f or d suffix makes a float, so '2f' is 2.0.
        if (suffix.Contains('f') || suffix.Contains('d'))
        {
            isFloat = radix == 10;
            token.Kind = TokenKind.Float;
        }
        token.Unsigned = suffix.Contains('u');
        token.Text = _source[start.._pos];

        if (token.Kind == TokenKind.Float)
            token.FloatValue = double.Parse(digits, NumberStyles.Float, CultureInfo.InvariantCulture);
        else
        {
            Int128 value = 0;
            foreach (var ch in digits)
            {
                // Each digit is checked against the radix, and the value is accumulated: '0o17'
                // gives 1 * 8 + 7 = 15.
                var digit = Convert.ToInt32(ch.ToString(), 16);
                if (digit >= radix)
                    throw new HexpatException($"invalid digit '{ch}' in number", _line, _pos - _lineStart + 1);
                value = value * radix + digit;
            }
            token.IntValue = value;
            // Values past the signed 64-bit range are marked unsigned even without a 'u' suffix.
            token.Unsigned |= value > long.MaxValue;
        }
        return token;
    }

    /// <summary>
    /// Reads from the opening delimiter to the matching one, turning escapes into characters.
    /// Reaching the end of the text first is an error.
    /// </summary>
    private string ReadEscaped(char delimiter)
    {
        var sb = new StringBuilder();
        int line = _line, column = _pos - _lineStart + 1;
        _pos++; // opening
        while (true)
        {
            if (_pos >= _source.Length)
                throw new HexpatException("unterminated string or character literal", line, column);
            var c = Peek();
            if (c == delimiter)
            {
                _pos++;
                break;
            }
            if (c == '\\')
            {
                var escaped = Peek(1);
                _pos += 2;
                switch (escaped)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case '0': sb.Append('\0'); break;
                    case 'a': sb.Append('\a'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'v': sb.Append('\v'); break;
                    case 'x':
                    {
                        // '\x' takes one or two hex digits, so '\x41' is the character with code
                        // 0x41.
                        var hexStart = _pos;
                        while (_pos - hexStart < 2 && System.Uri.IsHexDigit(Peek())) _pos++;
                        if (_pos == hexStart) throw new HexpatException("'\\x' needs a hex digit", _line, _pos - _lineStart + 1);
                        sb.Append((char)Convert.ToInt32(_source[hexStart.._pos], 16));
                        break;
                    }
                    case '\n': sb.Append(escaped); _line++; _lineStart = _pos; break;
                    // Any other escaped character stands for itself, which covers '\\', '\"' and
                    // '\''.
                    default: sb.Append(escaped); break;
                }
                continue;
            }
            sb.Append(c);
            Advance();
        }
        return sb.ToString();
    }

    private Token ReadString()
    {
        var text = ReadEscaped('"');
        return new Token { Kind = TokenKind.String, Text = text, StringValue = text };
    }

    private Token ReadChar()
    {
        var text = ReadEscaped('\'');
        // Checked after escapes are processed, so '\n' counts as one character.
        if (text.Length != 1)
            throw new HexpatException("a character literal must be one character", _line, _pos - _lineStart + 1);
        return new Token { Kind = TokenKind.Char, Text = text, IntValue = text[0] };
    }

    /// <summary>
    /// Longer operators that share a prefix come first, so '&lt;&lt;=' is found before '&lt;&lt;'.
    /// Anything not listed becomes a one-character token.
    /// </summary>
    private static readonly string[] Operators =
    [
        "<<=", "...", "::", "&&", "||", "^^", "!=", "==", "<=", "<<", "+=", "-=", "*=", "/=", "%=", "|=", "&=", "^=", "->", "++", "--"
    ];

    private Token ReadPunct()
    {
        foreach (var op in Operators)
        {
            if (string.CompareOrdinal(_source, _pos, op, 0, op.Length) == 0)
            {
                _pos += op.Length;
                return new Token { Kind = TokenKind.Punct, Text = op };
            }
        }
        return new Token { Kind = TokenKind.Punct, Text = _source[_pos++].ToString() };
    }
}
