namespace HexpatSharp;

/// <summary>The kind of a scalar value read from the data.</summary>
public enum ScalarKind { Unsigned, Signed, Float, Bool, Char, Char16 }
