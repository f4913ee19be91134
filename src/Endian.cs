namespace HexpatSharp;

/// <summary>The byte order of data.</summary>
public enum Endian { Little, Big }

/// <summary>A byte order that replaces the default one, if any.</summary>
public enum EndianOverride { None, Little, Big }
