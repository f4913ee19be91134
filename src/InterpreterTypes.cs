/*
 * Holds the interpreter's bookkeeping types: type definitions, generic type bindings, resolved
 * types, call frames, scopes and enum value ranges. Scopes chain through Parent, and the variable,
 * this and frame lookups walk outward from the innermost scope, returning the first match.
 */
namespace HexpatSharp;

internal enum Flow { Normal, Break, Continue, Return }

internal enum TypeKind { Builtin, Struct, Enum, Bitfield, Alias }

internal sealed class TypeDef
{
    public string Name = "";
    public string Namespace = "";
    public TypeKind Kind;
    public TypeDecl? Decl;
    public ScalarKind Scalar;
    public int Size;
    public EnumDef? EnumDef;
}

internal sealed class TypeBinding(TypeRef type, Scope scope)
{
    public TypeRef Type { get; } = type;
    public Scope Scope { get; } = scope;
}

internal sealed class ResolvedType
{
    public TypeDef? Def;
    public TypeRef? Ref;
    public Scope Scope = null!;
    public EndianOverride Endian;
}

internal sealed class Frame
{
    public Value ReturnValue = Value.Void;
}

internal sealed class Scope(Scope? parent)
{
    public Scope? Parent { get; } = parent;
    public Dictionary<string, Value> Vars { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, TypeBinding>? TypeParams { get; set; }

    /// <summary><c>this</c> — the structure currently being filled.</summary>
    public StructPattern? This { get; set; }

    /// <summary><c>parent</c> — the pattern that embedded the current one.</summary>
    public Pattern? ParentPattern { get; set; }

    /// <summary>Namespace inherited when the scope is created.</summary>
    public string Namespace { get; set; } = parent?.Namespace ?? "";

    public bool IsFunction { get; set; }
    public Frame? Frame { get; set; }

    /// <summary>
    /// An inner variable shadows an outer one of the same name, and owner reports which scope holds
    /// it. On a miss, value is Void and owner is null.
    /// </summary>
    public bool TryGetVariable(string name, out Value value, out Scope owner)
    {
        for (var scope = this; scope != null; scope = scope.Parent)
        {
            if (scope.Vars.TryGetValue(name, out value!))
            {
                owner = scope;
                return true;
            }
        }
        value = Value.Void;
        owner = null!;
        return false;
    }

    /// <summary>
    /// Returns the nearest scope with This set, or null if no scope in the chain has one.
    /// </summary>
    public Scope? FindThisScope()
    {
        for (var scope = this; scope != null; scope = scope.Parent)
            if (scope.This != null)
                return scope;
        return null;
    }

    /// <summary>
    /// A scope without its own Frame reaches the nearest enclosing one, or null when none exists.
    /// </summary>
    public Frame? FindFrame()
    {
        for (var scope = this; scope != null; scope = scope.Parent)
            if (scope.Frame != null)
                return scope.Frame;
        return null;
    }
}

internal sealed class EnumDef
{
    public string Name = "";
    public List<(string Name, Int128 Low, Int128 High)> Entries { get; } = [];

    /// <summary>The name of the entry whose range holds <paramref name="value"/>, or null.</summary>
    public string? NameOf(Int128 value)
    {
        // Entries are checked in list order, so overlapping ranges resolve to the earliest; value
        // 5 with A 0..9 then B 5..5 yields A.
        foreach (var entry in Entries)
            if (value >= entry.Low && value <= entry.High) return entry.Name;
        return null;
    }
}
