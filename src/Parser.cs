namespace HexpatSharp;

/// <summary>How the length of an array is given.</summary>
public enum ArrayKind { None, Sized, While, Unsized }
