namespace HexpatSharp;

/// <summary>The kind of a token.</summary>
public enum TokenKind
{
    /// <summary>An identifier or keyword.</summary>
    Ident,
    /// <summary>An integer literal.</summary>
    Integer,
    /// <summary>A floating point literal.</summary>
    Float,
    /// <summary>A double-quoted string literal.</summary>
    String,
    /// <summary>A single-quoted character literal.</summary>
    Char,
    /// <summary>Punctuation or an operator.</summary>
    Punct,
    /// <summary>A preprocessor directive.</summary>
    Directive,
    /// <summary>The end of the input.</summary>
    End,
}
