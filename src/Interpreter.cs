namespace HexpatSharp;

internal enum Flow { Normal, Break, Continue, Return }

internal enum TypeKind { Builtin, Struct, Enum, Bitfield, Alias }
