/*
 * Defines the nodes the parser builds and the interpreter walks. Program and NamespaceDecl hold
 * namespaces, type and function declarations and statements as plain objects, which the
 * interpreter sorts by type test. Expressions and statements carry the position of their first
 * token for error messages, and declarations carry the namespace path they were written in.
 */
namespace HexpatSharp;

/// <summary>How the length of an array is given.</summary>
public enum ArrayKind { None, Sized, While, Unsized }

/// <summary>A parsed script: its declarations and statements, in order.</summary>
public sealed class Program
{
    /// <summary>The namespaces, types, functions and statements of the script.</summary>
    public List<object> Items { get; } = [];
}

/// <summary>
/// Name is the path written after 'namespace', which may itself contain '::'.
/// </summary>
internal sealed class NamespaceDecl
{
    public string Name { get; set; } = "";
    public List<object> Items { get; } = [];
}

/// <summary>
/// Namespace is the full enclosing path, set by the parser; Line is the line of the keyword.
/// </summary>
internal abstract class TypeDecl
{
    public string Name { get; set; } = "";
    public string Namespace { get; set; } = "";
    public int Line { get; set; }
    public List<TemplateParam> TemplateParams { get; set; } = [];
    public List<Attribute> Attributes { get; set; } = [];
}

/// <summary>
/// Bases run before Body, into the same pattern. Body is empty for 'struct X;'.
/// </summary>
internal sealed class StructDecl : TypeDecl
{
    public bool IsUnion { get; set; }
    public List<TypeRef> Bases { get; } = [];
    public List<Stmt> Body { get; set; } = [];
}

internal sealed class EnumDecl : TypeDecl
{
    public TypeRef BaseType { get; set; } = null!;
    public List<EnumEntry> Entries { get; } = [];
}

/// <summary>
/// An entry without a Value takes the previous entry's end plus one. RangeEnd is set only for 'low
/// ... high'.
/// </summary>
internal sealed class EnumEntry
{
    public string Name { get; set; } = "";
    public Expr? Value { get; set; }
    public Expr? RangeEnd { get; set; }
}

internal sealed class BitfieldDecl : TypeDecl
{
    public List<BitfieldItem> Items { get; set; } = [];
}

/// <summary>
/// Target is null for 'using X;', which registers no type.
/// </summary>
internal sealed class UsingDecl : TypeDecl
{
    public TypeRef? Target { get; set; }
}

internal abstract class BitfieldItem
{
    public int Line { get; set; }
}

/// <summary>
/// Type is null for 'name : bits', and the field is then read as unsigned.
/// </summary>
internal sealed class BitfieldField : BitfieldItem
{
    public string Name { get; set; } = "";
    public TypeRef? Type { get; set; }
    public Expr Bits { get; set; } = null!;
    public List<Attribute> Attributes { get; set; } = [];
}

internal sealed class BitfieldPadding : BitfieldItem
{
    public Expr Bits { get; set; } = null!;
}

/// <summary>
/// Otherwise is empty when there is no 'else'; an 'else if' is a one-item list holding another
/// BitfieldIf.
/// </summary>
internal sealed class BitfieldIf : BitfieldItem
{
    public Expr Condition { get; set; } = null!;
    public List<BitfieldItem> Then { get; set; } = [];
    public List<BitfieldItem> Otherwise { get; set; } = [];
}

internal sealed class FunctionDecl
{
    public string Name { get; set; } = "";
    public string Namespace { get; set; } = "";
    public int Line { get; set; }
    public List<FunctionParam> Params { get; } = [];
    public List<Stmt> Body { get; set; } = [];
}

internal sealed class FunctionParam
{
    public TypeRef Type { get; set; } = null!;
    public string Name { get; set; } = "";
    /// <summary>
    /// A variadic parameter receives the remaining arguments as one list value.
    /// </summary>
    public bool IsVariadic { get; set; }
    public Expr? Default { get; set; }
}

internal sealed class TemplateParam
{
    public string Name { get; set; } = "";
    /// <summary>
    /// True for 'auto N' and 'u32 N'; false for a type parameter.
    /// </summary>
    public bool IsValue { get; set; }
}

internal sealed class Attribute(string name, List<Expr> args)
{
    public string Name { get; } = name;
    public List<Expr> Args { get; } = args;
}

/// <summary>A type as written: <c>be std::Array&lt;u8, 4&gt;</c>.</summary>
internal sealed class TypeRef
{
    /// <summary>
    /// The name parts, such as 'std' and 'Array' for 'std::Array'.
    /// </summary>
    public List<string> Path { get; set; } = [];
    public List<Expr> TemplateArgs { get; set; } = [];
    /// <summary>
    /// Set by a 'be' or 'le' prefix; None keeps the surrounding byte order.
    /// </summary>
    public EndianOverride Endian { get; set; }
    public int Line { get; set; }
    public int Column { get; set; }

    /// <summary>The path joined with <c>::</c>.</summary>
    public string Joined => string.Join("::", Path);

    public override string ToString() => Joined;
}

/// <summary>An expression of the pattern language.</summary>
public abstract class Expr
{
    /// <summary>The line the expression starts on.</summary>
    public int Line { get; set; }
    /// <summary>The column the expression starts at.</summary>
    public int Column { get; set; }
}

internal sealed class LiteralExpr(Value value) : Expr
{
    public Value Value { get; } = value;
}

/// <summary><c>$</c>, the current offset.</summary>
internal sealed class CursorExpr : Expr;

/// <summary>
/// Also carries 'this', 'parent' and enum members such as 'Color::Red'.
/// </summary>
internal sealed class PathExpr(List<string> parts) : Expr
{
    public List<string> Parts { get; } = parts;
    public string Joined => string.Join("::", Parts);
}

internal sealed class MemberExpr(Expr target, string name) : Expr
{
    public Expr Target { get; } = target;
    public string Name { get; } = name;
}

internal sealed class IndexExpr(Expr target, Expr index) : Expr
{
    public Expr Target { get; } = target;
    public Expr Index { get; } = index;
}

internal sealed class CallExpr(Expr callee, List<Expr> args) : Expr
{
    public Expr Callee { get; } = callee;
    public List<Expr> Args { get; } = args;
}

internal sealed class UnaryExpr(string op, Expr operand) : Expr
{
    public string Op { get; } = op;
    public Expr Operand { get; } = operand;
}

internal sealed class BinaryExpr(string op, Expr left, Expr right) : Expr
{
    public string Op { get; } = op;
    public Expr Left { get; } = left;
    public Expr Right { get; } = right;
}

internal sealed class TernaryExpr(Expr condition, Expr then, Expr otherwise) : Expr
{
    public Expr Condition { get; } = condition;
    public Expr Then { get; } = then;
    public Expr Otherwise { get; } = otherwise;
}

internal sealed class AssignExpr(string op, Expr target, Expr value) : Expr
{
    public string Op { get; } = op;
    public Expr Target { get; } = target;
    public Expr Value { get; } = value;
}

/// <summary><c>sizeof</c>, <c>addressof</c> or <c>typenameof</c> of a type or a value.</summary>
internal sealed class IntrinsicExpr(string name, TypeRef? type, Expr? operand) : Expr
{
    public string Name { get; } = name;
    public TypeRef? Type { get; } = type;
    public Expr? Operand { get; } = operand;
}

/// <summary>
/// A type in expression position: a template argument or the callee of 'Foo&lt;u8&gt;(x)'.
/// </summary>
internal sealed class TypeExpr(TypeRef type) : Expr
{
    public TypeRef Type { get; } = type;
}

internal abstract class Stmt
{
    public int Line { get; set; }
    public int Column { get; set; }
}

/// <summary>
/// Which fields are set depends on the form: ArraySize for '[n]', ArrayCondition for
/// '[while(...)]', PointerSize for pointers, and an empty Name for a bare type.
/// </summary>
internal sealed class VarDecl : Stmt
{
    public TypeRef Type { get; set; } = null!;
    public string Name { get; set; } = "";
    public bool IsPointer { get; set; }
    public TypeRef? PointerSize { get; set; }
    public ArrayKind ArrayKind { get; set; }
    public Expr? ArraySize { get; set; }
    public Expr? ArrayCondition { get; set; }
    public Expr? At { get; set; }
    public Expr? InSection { get; set; }
    /// <summary>
    /// Set by 'in' or 'out' after the name; such a declaration is a variable, not data.
    /// </summary>
    public bool IsInOut { get; set; }
    public Expr? Init { get; set; }
    public List<Attribute> Attributes { get; set; } = [];
}

/// <summary>
/// Also used for several declarators in one statement, such as 'u8 a, b;'.
/// </summary>
internal sealed class BlockStmt(List<Stmt> body) : Stmt
{
    public List<Stmt> Body { get; } = body;
}

internal sealed class ExprStmt(Expr expr) : Stmt
{
    public Expr Expr { get; } = expr;
}

internal sealed class IfStmt(Expr condition, Stmt then, Stmt? otherwise) : Stmt
{
    public Expr Condition { get; } = condition;
    public Stmt Then { get; } = then;
    public Stmt? Otherwise { get; } = otherwise;
}

internal sealed class WhileStmt(Expr condition, Stmt body) : Stmt
{
    public Expr Condition { get; } = condition;
    public Stmt Body { get; } = body;
}

/// <summary>
/// A null Condition loops until break or return.
/// </summary>
internal sealed class ForStmt(Stmt? init, Expr? condition, Expr? step, Stmt body) : Stmt
{
    public Stmt? Init { get; } = init;
    public Expr? Condition { get; } = condition;
    public Expr? Step { get; } = step;
    public Stmt Body { get; } = body;
}

internal sealed class MatchStmt(List<Expr> scrutinees, List<MatchArm> arms) : Stmt
{
    public List<Expr> Scrutinees { get; } = scrutinees;
    public List<MatchArm> Arms { get; } = arms;
}

/// <summary>One arm: a list of alternatives for each matched value, and its body.</summary>
internal sealed class MatchArm
{
    /// <summary>
    /// One list of alternatives per matched value, in order.
    /// </summary>
    public List<List<MatchPattern>> Patterns { get; } = [];
    public Stmt Body { get; set; } = null!;
}

/// <summary><c>_</c>, a value, or a range <c>low ... high</c>.</summary>
internal sealed class MatchPattern
{
    public bool Wildcard { get; set; }
    public Expr? Low { get; set; }
    public Expr? High { get; set; }
}

internal sealed class BreakStmt : Stmt;

internal sealed class ContinueStmt : Stmt;

internal sealed class ReturnStmt(Expr? value) : Stmt
{
    public Expr? Value { get; } = value;
}

/// <summary>
/// Number of bytes to skip, from 'padding[n]'.
/// </summary>
internal sealed class PaddingStmt(Expr size) : Stmt
{
    public Expr Size { get; } = size;
}

/// <summary>
/// A type declared inside a body; it is registered when the statement is executed.
/// </summary>
internal sealed class TypeDeclStmt(TypeDecl decl) : Stmt
{
    public TypeDecl Decl { get; } = decl;
}
