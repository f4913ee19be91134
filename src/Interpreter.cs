/*
 * Runs a parsed script over a byte array and builds the tree of patterns it describes. Run first
 * registers every type and function under its namespace-qualified name, then executes the
 * top-level statements. A declaration without an initial value reads data at _cursor in _section
 * using the byte order in _endian, and top-level patterns of the main section go to the result.
 * Eval returns Value objects, and a pattern value is read from the data only when ValueOf or
 * Resolve is called. The cursor, section, byte order, stack of open structures and the depth, step
 * and pattern counters are shared, so temporary placements save and restore them.
 */
using System.Text;

namespace HexpatSharp;

internal sealed partial class Interpreter
{
    /// <summary>
    /// Supplies the limits on steps, patterns, array length and nesting depth, and the default byte
    /// order; passing a limit ends evaluation with a HexpatException.
    /// </summary>
    private readonly EvaluationOptions _options;
    private readonly EvaluationResult _result;
    private readonly Section _main;
    /// <summary>
    /// Sections by id. The main data is id 0, and SectionOf looks sections up here when a
    /// declaration uses '@ ... in'.
    /// </summary>
    private readonly Dictionary<int, Section> _sections = [];
    /// <summary>
    /// Every registered type, keyed by namespace-qualified name such as 'std::Array'. A later
    /// declaration with the same name replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, TypeDef> _types = new(StringComparer.Ordinal);
    private readonly Dictionary<string, FunctionDecl> _functions = new(StringComparer.Ordinal);
    /// <summary>
    /// One scope per namespace, made on first use by NamespaceScope and parented to _global, so
    /// variables set there are shared by that namespace's structures and functions. The empty name
    /// maps to _global itself.
    /// </summary>
    private readonly Dictionary<string, Scope> _namespaceScopes = new(StringComparer.Ordinal);
    private readonly Scope _global;
    /// <summary>
    /// Structures whose bodies are still running, innermost on top. Every new pattern takes the top
    /// one as its Parent.
    /// </summary>
    private readonly Stack<StructPattern> _building = new();
    /// <summary>
    /// Id for the next section made; id 0 already belongs to the main section.
    /// </summary>
    private int _nextSectionId = 1;
    /// <summary>
    /// Greater than zero while a function runs or SizeOfType places a type on scratch data.
    /// KeepPartial keeps nothing while it is raised.
    /// </summary>
    private int _quiet;
    /// <summary>
    /// Byte offset in _section where the next pattern is placed; this is what '$' reads.
    /// </summary>
    private ulong _cursor;
    private Section _section;
    private Endian _endian;
    /// <summary>
    /// Patterns made so far, checked against PatternLimit. SizeOfType puts it back, so a trial
    /// placement costs nothing.
    /// </summary>
    private ulong _patternCount;
    /// <summary>
    /// Nesting depth shared by function calls and structure placement; both check it against
    /// EvalDepth.
    /// </summary>
    private int _depth;
    private long _steps;
    /// <summary>
    /// Position of the statement being run. Fail uses it when an error has no position of its own.
    /// </summary>
    private int _line, _column;
    /// <summary>
    /// Index of the array element being placed. PlaceElements restores the outer value, so nested
    /// arrays don't disturb it.
    /// </summary>
    private ulong _arrayIndex;
    /// <summary>
    /// When null, PlaceBitfield puts the first field at the most significant bit only for big
    /// endian data.
    /// </summary>
    private bool? _mostSignificantFirst;

    // where a union is doing its members, which places tell where the union ends
    private readonly Dictionary<StructPattern, ulong> _unionEnds = [];

    /// <summary>
    /// The global scope is registered under the empty namespace, so a namespace search that strips
    /// every part ends at global names.
    /// </summary>
    public Interpreter(byte[] data, EvaluationOptions options, EvaluationResult result)
    {
        _options = options;
        _result = result;
        // The main section wraps the caller's byte array. Only patterns made on it can reach the
        // result.
        _main = new Section(0, "main", data);
        _sections[0] = _main;
        _section = _main;
        _endian = options.DefaultEndian;
        _global = new Scope(null);
        _namespaceScopes[""] = _global;
    }

    /// <summary>
    /// Registration happens before any statement runs, so a statement can use a type or function
    /// declared further down the script. A 'return' at top level stops the remaining statements.
    /// </summary>
    public void Run(Program program)
    {
        var code = new List<Stmt>();
        Register(program.Items, "", code);
        foreach (var statement in code)
        {
            if (Exec(statement, _global, null) == Flow.Return) break;
        }
    }

    /// <summary>
    /// Walks the items recursively, and statements inside namespace blocks join one flat list in
    /// source order. Types and functions are keyed by the namespace the parser stored on them; ns
    /// only builds the nested name passed down.
    /// </summary>
    private void Register(List<object> items, string ns, List<Stmt> code)
    {
        foreach (var item in items)
        {
            switch (item)
            {
                case TypeDecl type:
                    RegisterType(type);
                    break;
                case FunctionDecl fn:
                    _functions[Qualify(fn.Namespace, fn.Name)] = fn;
                    break;
                case NamespaceDecl nsd:
                    // Nested blocks join their names with '::', so 'a' inside 'b' is walked as
                    // 'b::a'.
                    Register(nsd.Items, ns.Length > 0 ? ns + "::" + nsd.Name : nsd.Name, code);
                    break;
                case Stmt stmt:
                    code.Add(stmt);
                    break;
            }
        }
    }

    private static string Qualify(string ns, string name) => ns.Length > 0 ? ns + "::" + name : name;

    /// <summary>
    /// A 'using X;' with no target is skipped entirely, so it never shadows a type. Each of the
    /// other four declaration kinds gets a TypeDef whose Kind follows its class.
    /// </summary>
    private void RegisterType(TypeDecl decl)
    {
        string name = Qualify(decl.Namespace, decl.Name);
        var def = new TypeDef { Name = decl.Name, Namespace = decl.Namespace, Decl = decl };
        switch (decl)
        {
            case StructDecl:
                def.Kind = TypeKind.Struct;
                break;
            case EnumDecl:
                def.Kind = TypeKind.Enum;
                break;
            case BitfieldDecl:
                def.Kind = TypeKind.Bitfield;
                break;
            case UsingDecl { Target: not null }:
                def.Kind = TypeKind.Alias;
                break;
            case UsingDecl:
                return;
        }
        _types[name] = def;
    }

    /// <summary>
    /// Returns the shared scope for a namespace, creating it under _global the first time it is
    /// asked for.
    /// </summary>
    private Scope NamespaceScope(string ns)
    {
        if (_namespaceScopes.TryGetValue(ns, out var scope)) return scope;
        scope = new Scope(_global) { Namespace = ns };
        _namespaceScopes[ns] = scope;
        return scope;
    }

    // --- Type resolution ---

    private ResolvedType ResolveType(TypeRef type, Scope scope)
    {
        // Only a single-part name can be a template parameter or a builtin. 'u8' or 'T' is checked
        // against these first, while 'std::u8' goes straight to the namespace search below.
        if (type.Path.Count == 1)
        {
            string name = type.Path[0];
            // Template parameters shadow everything else
            for (var s = scope; s != null; s = s.Parent)
            {
                if (s.TypeParams != null && s.TypeParams.TryGetValue(name, out var binding))
                {
                    // The argument is resolved in the scope where it was written, not where the
                    // parameter is used. An endian prefix on the use, as in 'be T', overrides the
                    // argument's own.
                    var inner = ResolveType(binding.Type, binding.Scope);
                    if (type.Endian != EndianOverride.None) inner.Endian = type.Endian;
                    return inner;
                }
            }
            if (Builtins.TryGetValue(name, out var builtin))
            {
                // A fresh TypeDef per lookup carries the builtin's kind and byte size from the
                // Builtins table.
                var def = new TypeDef { Kind = TypeKind.Builtin, Name = name, Scalar = builtin.Scalar, Size = builtin.Size };
                return new ResolvedType { Def = def, Ref = type, Scope = scope, Endian = type.Endian };
            }
        }
        string joined = type.Joined;
        string ns = scope.Namespace;
        // Tries the name in the current namespace, then in each enclosing one. From namespace
        // 'a::b', name 'X' tries 'a::b::X', then 'a::X', then 'X'.
        for (; ; )
        {
            string qualified = Qualify(ns, joined);
            if (_types.TryGetValue(qualified, out var def))
                return new ResolvedType { Def = def, Ref = type, Scope = scope, Endian = type.Endian };
            // Once the global name has been tried, the search stops and the name is reported
            // unknown.
            if (ns.Length == 0) break;
            int cut = ns.LastIndexOf("::", StringComparison.Ordinal);
            ns = cut < 0 ? "" : ns[..cut];
        }
        throw new HexpatException($"unknown type '{joined}'", type.Line, type.Column);
    }

    /// <summary>
    /// Turns an unknown type into false instead of an error.
    /// </summary>
    private bool TypeExists(TypeRef type, Scope scope)
    {
        try { ResolveType(type, scope); return true; }
        catch (HexpatException) { return false; }
    }

    // --- Errors and bookkeeping ---

    private HexpatException Fail(string message, int line = 0, int column = 0)
        => new(message, line <= 0 ? _line : line, line <= 0 ? _column : column);

    /// <summary>
    /// These overloads take the position from the node. The overload above falls back to the
    /// running statement's position when given a line of zero or less.
    /// </summary>
    private HexpatException Fail(string message, Expr at) => new(message, at.Line, at.Column);
    private HexpatException Fail(string message, Stmt at) => new(message, at.Line, at.Column);

    /// <summary>
    /// Each statement, each loop pass and each element-by-element array step calls this, so an
    /// unbounded loop ends in an error once StepLimit is passed.
    /// </summary>
    private void Step()
    {
        if (++_steps > _options.StepLimit)
            throw Fail("evaluation took too many steps (is there a loop that never ends?)");
    }

    /// <summary>
    /// Called for each scalar, structure, bitfield, padding statement and scalar array placed. The
    /// line only positions the error.
    /// </summary>
    private void CountPattern(int line = 0)
    {
        if (++_patternCount > _options.PatternLimit)
            throw Fail($"more than {_options.PatternLimit} patterns were made; raise it with '#pragma pattern_limit'", line);
    }

    // --- Reading values out of the data ---

    /// <summary>The value of a pattern: the number itself, the text, and so on.</summary>
    public Value ValueOf(Pattern pattern, bool applyTransform = true)
    {
        // A [[transform]] function receives the untransformed value, hence applyTransform false in
        // the inner call. Its result is resolved in case it returns a pattern.
        if (applyTransform && pattern.Transform != null)
        {
            var result = CallNamedFunction(pattern.Transform, [ValueOf(pattern, applyTransform: false)], _global, null);
            return Resolve(result, null);
        }
        switch (pattern)
        {
            case ScalarPattern scalar:
                return ScalarValue(scalar);
            case EnumPattern en:
                return ScalarValue(en.Underlying);
            case BitfieldFieldPattern field:
                return BitfieldFieldValue(field);
            case PointerPattern ptr:
                return ScalarValue(ptr.Pointer);
            case PaddingPattern:
                return Value.FromInt(0);
            // Arrays of char or char16 read as text up to the first zero. Other arrays, structures
            // and bitfields stay pattern values.
            case ArrayPattern { ScalarElement: ScalarKind.Char or ScalarKind.Char16 } charArray:
                return Value.FromString(ArrayText(charArray));
            default:
                return Value.FromPattern(pattern);
        }
    }

    /// <summary>
    /// Reads Size bytes in the pattern's byte order. Signed values are sign-extended from their
    /// width: an s16 holding 0xFFFE gives 65534 - 65536 = -2. A float kind of 4 bytes is read as
    /// single precision, and any other size as double.
    /// </summary>
    private Value ScalarValue(ScalarPattern scalar)
    {
        UInt128 raw = scalar.ReadRaw();
        int bytes = (int)scalar.Size;
        return scalar.Kind switch
        {
            ScalarKind.Unsigned => Value.FromUnsigned(raw),
            ScalarKind.Signed => Value.FromInt(SignExtend((Int128)raw, bytes)),
            ScalarKind.Bool => Value.FromBool(raw != 0),
            ScalarKind.Char or ScalarKind.Char16 => Value.FromChar((int)raw),
            _ => Value.FromFloat(bytes == 4
                ? BitConverter.UInt32BitsToSingle((uint)raw)
                : BitConverter.UInt64BitsToDouble((ulong)raw)),
        };
    }

    /// <summary>
    /// A signed field whose top bit is set loses 2^BitSize: a 3-bit field holding 0b101 gives 5 - 8
    /// = -3. Bool fields report whether any bit is set, and other kinds give the bits unchanged.
    /// </summary>
    private Value BitfieldFieldValue(BitfieldFieldPattern field)
    {
        UInt128 raw = field.ReadBits();
        return field.Kind switch
        {
            ScalarKind.Signed => Value.FromInt(
                field.BitSize < 127 && (raw >> (field.BitSize - 1) & 1) != 0
                    ? (Int128)raw - (Int128.One << field.BitSize)
                    : (Int128)raw),
            ScalarKind.Bool => Value.FromBool(raw != 0),
            _ => Value.FromUnsigned(raw),
        };
    }

    /// <summary>
    /// Reads each element at Offset + i * ElementSize in the array's byte order and stops at a zero
    /// code, so a terminating null never reaches the text.
    /// </summary>
    private string ArrayText(ArrayPattern array)
    {
        var builder = new StringBuilder();
        ulong elementSize = array.ElementSize;
        for (ulong i = 0; i < array.Count; i++)
        {
            int code = (int)array.Source.ReadUnsigned(array.Offset + i * elementSize, (int)elementSize, array.Endian);
            if (code == 0) break;
            builder.Append((char)code);
        }
        return builder.ToString();
    }

    /// <summary>
    /// A pattern value becomes the value read from the data, after any transform. Every other kind
    /// passes through unchanged.
    /// </summary>
    public Value Resolve(Value value, Expr? at) => value.Kind == ValueKind.Pattern ? ValueOf(value.Pattern!) : value;

    /// <summary>
    /// Patterns are read first. Floats are cast, which drops the fraction (2.9 gives 2), and
    /// booleans and chars give their stored 0/1 or code point.
    /// </summary>
    private Int128 ToInteger(Value value)
    {
        value = value.Kind == ValueKind.Pattern ? ValueOf(value.Pattern!) : value;
        return value.Kind switch
        {
            ValueKind.Integer or ValueKind.Boolean or ValueKind.Char => value.Integer,
            ValueKind.Float => (Int128)value.Float,
            _ => throw Fail($"expected a number but found {Describe(value)}"),
        };
    }

    /// <summary>
    /// An unsigned integer is reinterpreted as UInt128 before conversion, so a large unsigned value
    /// stays positive instead of turning negative.
    /// </summary>
    private double ToDouble(Value value)
    {
        value = value.Kind == ValueKind.Pattern ? ValueOf(value.Pattern!) : value;
        return value.Kind switch
        {
            ValueKind.Float => value.Float,
            ValueKind.Integer or ValueKind.Boolean or ValueKind.Char
                => value.Unsigned ? (double)(UInt128)value.Integer : (double)value.Integer,
            _ => throw Fail($"expected a number but found {Describe(value)}"),
        };
    }

    /// <summary>
    /// An error that carries no position is given the position of at, when at is known.
    /// </summary>
    private ulong ToUnsigned(Value value, Expr? at)
    {
        try { return (ulong)ToInteger(value); }
        catch (HexpatException e) when (at != null && e.Line == 0) { throw Fail(e.PlainMessage, at); }
    }

    /// <summary>
    /// Patterns are read first. Numbers are true when non-zero, strings when non-empty, and void is
    /// false.
    /// </summary>
    private bool Truthy(Value value, Expr? at)
    {
        value = value.Kind == ValueKind.Pattern ? ValueOf(value.Pattern!) : value;
        return value.Kind switch
        {
            ValueKind.Float => value.Float != 0,
            ValueKind.String => value.Text!.Length > 0,
            ValueKind.Void => false,
            _ => value.Integer != 0,
        };
    }

    /// <summary>
    /// A short phrase for error messages; a pattern is named by its type.
    /// </summary>
    private static string Describe(Value value) => value.Kind switch
    {
        ValueKind.Pattern => $"a {value.Pattern!.TypeName}",
        ValueKind.Void => "nothing",
        ValueKind.String => "a string",
        ValueKind.Section => "a section",
        ValueKind.List => "a list",
        _ => "a value",
    };

    /// <summary>
    /// Patterns are read first. A char becomes a one-character string, and numbers use
    /// Value.ToString.
    /// </summary>
    private string ToText(Value value)
    {
        value = value.Kind == ValueKind.Pattern ? ValueOf(value.Pattern!) : value;
        return value.Kind switch
        {
            ValueKind.String => value.Text!,
            ValueKind.Char => ((char)value.Integer).ToString(),
            ValueKind.Pattern => value.Pattern!.TypeName,
            _ => value.ToString(),
        };
    }

    // --- Expressions ---

    public Value Eval(Expr expr, Scope scope) => expr switch
    {
        LiteralExpr lit => lit.Value,
        CursorExpr => Value.FromUnsigned(_cursor),
        PathExpr path => EvalPath(path, scope),
        MemberExpr member => EvalMember(member, scope),
        IndexExpr index => EvalIndex(index, scope),
        CallExpr call => EvalCall(call, scope),
        UnaryExpr unary => EvalUnary(unary, scope),
        BinaryExpr binary => EvalBinary(binary, scope),
        TernaryExpr ternary => Truthy(Eval(ternary.Condition, scope), ternary.Condition)
            ? Eval(ternary.Then, scope) : Eval(ternary.Otherwise, scope),
        AssignExpr assign => EvalAssign(assign, scope),
        IntrinsicExpr intrinsic => EvalIntrinsic(intrinsic, scope),
        TypeExpr typeExpr => throw Fail($"'{typeExpr.Type}' is a type, not a value", expr),
        _ => throw Fail("unsupported expression", expr),
    };

    /// <summary>
    /// 'this' is the structure whose body encloses the scope, and 'parent' is that structure's
    /// enclosing structure. Any other single name is looked up with TryGetVariable.
    /// </summary>
    private Value EvalPath(PathExpr path, Scope scope)
    {
        if (path.Parts.Count == 1)
        {
            string name = path.Parts[0];
            switch (name)
            {
                case "this":
                case "parent":
                {
                    if (name == "this")
                    {
                        var owner = scope.FindThisScope()?.This;
                        if (owner == null) throw Fail("'this' can only be used inside a struct", path);
                        return Value.FromPattern(owner);
                    }
                    var parent = scope.FindThisScope()?.ParentPattern;
                    return parent != null ? Value.FromPattern(parent) : throw Fail("this struct has no parent", path);
                }
                default:
                    if (scope.TryGetVariable(name, out var value, out _)) return value;
                    throw Fail($"unknown name '{name}'", path);
            }
        }
        // 'Color::Red'
        var enumName = new TypeRef { Path = path.Parts[..^1], Line = path.Line, Column = path.Column };
        // The path minus its last part is tried as an enum type, and the last part as an entry of
        // it. A range entry gives its low end.
        if (TryResolveType(enumName, scope, out var resolved) && resolved.Def.Kind == TypeKind.Enum)
        {
            var enumDef = GetEnum(resolved.Def);
            foreach (var entry in enumDef.Entries)
            {
                if (entry.Name == path.Parts[^1]) return Value.FromInt(entry.Low);
            }
            throw Fail($"'{enumName}' has no member '{path.Parts[^1]}'", path);
        }
        // Covers names the library declares, such as 'std::mem::Endian::Big', which gives 1.
        if (StdLib.TryConstant(path.Joined, out var constant)) return constant;
        throw Fail($"unknown name '{path.Joined}'", path);
    }

    private bool TryResolveType(TypeRef type, Scope scope, out ResolvedType resolved)
    {
        try { resolved = ResolveType(type, scope); return true; }
        catch (HexpatException) { resolved = null!; return false; }
    }

    /// <summary>
    /// On a structure, the name is looked up first as a member pattern, then as a local variable of
    /// its body, then as 'parent'.
    /// </summary>
    private Value EvalMember(MemberExpr member, Scope scope)
    {
        var target = Eval(member.Target, scope);
        if (target.Kind != ValueKind.Pattern)
            throw Fail($"'{member.Name}' cannot be read from {Describe(target)}", member);
        switch (target.Pattern)
        {
            case StructPattern structure:
                var found = structure.Find(member.Name);
                if (found != null) return Value.FromPattern(found);
                if (structure.Locals.TryGetValue(member.Name, out var local)) return local;
                if (member.Name == "parent")
                {
                    // Arrays in between are skipped, so the parent of an element is the structure
                    // that holds its array.
                    var parent = structure.Parent;
                    while (parent is ArrayPattern ap) parent = ap.Parent;
                    if (parent != null) return Value.FromPattern(parent);
                    throw Fail("this struct has no parent", member);
                }
                throw Fail($"'{structure.TypeName}' has no member '{member.Name}'", member);
            case BitfieldPattern bits:
                // Fields are found through ByName, which LayoutBitfield fills as the fields are
                // laid out.
                if (!bits.ByName.TryGetValue(member.Name, out var field))
                    throw Fail($"'{bits.TypeName}' has no field '{member.Name}'", member);
                return Value.FromPattern(field);
            // '.address' on a pointer gives the computed target address. Other names are searched
            // in a pointed-at structure.
            case PointerPattern { Pointee: not null } pointer when member.Name == "address":
                return Value.FromUnsigned(pointer.Address);
            case PointerPattern { Pointee: StructPattern pointee }:
                var inside = pointee.Find(member.Name);
                return inside != null ? Value.FromPattern(inside) : throw Fail($"no member '{member.Name}'", member);
            case EnumPattern or ScalarPattern:
                // Enums and scalars have no members and must be read as values.
                throw Fail($"'{target.Pattern.TypeName}' has no members", member);
            default:
                throw Fail($"'{member.Name}' cannot be read from this", member);
        }
    }

    /// <summary>
    /// A scalar array makes the element pattern on demand with ScalarAt, and other arrays return
    /// the stored element. Strings give a char and lists give their item. An index below zero or
    /// past the end is an error.
    /// </summary>
    private Value EvalIndex(IndexExpr index, Scope scope)
    {
        var target = Eval(index.Target, scope);
        Int128 i = ToInteger(Eval(index.Index, scope));
        if (target.Kind == ValueKind.Pattern && target.Pattern is ArrayPattern array)
        {
            if (i < 0 || (ulong)i >= array.Count) throw Fail($"index {i} is outside the array of {array.Count}", index);
            return array.IsScalar ? Value.FromPattern(array.ScalarAt((ulong)i)) : Value.FromPattern(array.Elements![(int)i]);
        }
        target = target.Kind == ValueKind.Pattern ? ValueOf(target.Pattern!) : target;
        return target.Kind switch
        {
            ValueKind.String => i < 0 || i >= target.Text!.Length
                ? throw Fail($"index {i} is outside the string", index)
                : Value.FromChar(target.Text[(int)i]),
            ValueKind.List => i < 0 || i >= target.Items!.Count
                ? throw Fail($"index {i} is outside the list", index)
                : target.Items[(int)i],
            _ => throw Fail($"{Describe(target)} cannot be indexed", index),
        };
    }

    /// <summary>
    /// The operand is resolved first. Integer negation always yields a signed value, so -(5u) is
    /// -5, while '~' keeps the operand's unsignedness.
    /// </summary>
    private Value EvalUnary(UnaryExpr unary, Scope scope)
    {
        var operand = Resolve(Eval(unary.Operand, scope), unary.Operand);
        switch (unary.Op)
        {
            case "!": return Value.FromBool(!Truthy(operand, unary));
            case "-":
                if (operand.Kind == ValueKind.Float) return Value.FromFloat(-operand.Float);
                return Value.FromInt(-ToInteger(operand));
            case "+": return operand;
            case "~": return Value.FromInt(~ToInteger(operand), operand.Unsigned);
            default: throw Fail($"unknown operator '{unary.Op}'", unary);
        }
    }

    private Value EvalBinary(BinaryExpr binary, Scope scope)
    {
        // Logical operators stop early
        if (binary.Op == "&&")
        {
            return Value.FromBool(Truthy(Eval(binary.Left, scope), binary.Left) && Truthy(Eval(binary.Right, scope), binary.Right));
        }
        if (binary.Op == "||")
        {
            return Value.FromBool(Truthy(Eval(binary.Left, scope), binary.Left) || Truthy(Eval(binary.Right, scope), binary.Right));
        }
        // Both sides are evaluated and read from the data before the operator runs. Errors thrown
        // by BinaryOp without a position get this expression's position.
        var left = Resolve(Eval(binary.Left, scope), binary.Left);
        var right = Resolve(Eval(binary.Right, scope), binary.Right);
        try { return BinaryOp(binary.Op, left, right); }
        catch (HexpatException e) when (e.Line == 0) { throw Fail(e.PlainMessage, binary); }
    }

    /// <summary>
    /// If either side is a string, both are compared as text, so the string "5" equals the number
    /// 5. Otherwise the comparison goes through Compare.
    /// </summary>
    private bool ValuesEqual(Value a, Value b)
    {
        a = Resolve(a, null); b = Resolve(b, null);
        if (a.Kind == ValueKind.String || b.Kind == ValueKind.String) return ToText(a) == ToText(b);
        return Compare(a, b) == 0;
    }

    /// <summary>
    /// Picks one comparison for both sides: text if either is a string, floating point if either is
    /// a float, UInt128 if either is unsigned, otherwise signed. So -1 compared with 1u is greater,
    /// because -1 becomes the largest UInt128.
    /// </summary>
    private int Compare(Value a, Value b)
    {
        a = Resolve(a, null); b = Resolve(b, null);
        if (a.Kind == ValueKind.String || b.Kind == ValueKind.String)
            return string.CompareOrdinal(ToText(a), ToText(b));
        if (a.Kind == ValueKind.Float || b.Kind == ValueKind.Float) return ToDouble(a).CompareTo(ToDouble(b));
        if (a.Unsigned || b.Unsigned) return ((UInt128)ToInteger(a)).CompareTo((UInt128)ToInteger(b));
        return ToInteger(a).CompareTo(ToInteger(b));
    }

    /// <summary>
    /// Operand kinds choose the arithmetic. Any string makes a text operation, where '+' joins
    /// ToText of both sides ("a" + 1 gives "a1"). Next come comparisons, then floating point when
    /// either side is a float, and otherwise 128-bit integers.
    /// </summary>
    private Value BinaryOp(string op, Value left, Value right)
    {
        bool text = left.Kind == ValueKind.String || right.Kind == ValueKind.String;
        if (text)
        {
            switch (op)
            {
                case "+": return Value.FromString(ToText(left) + ToText(right));
                case "==": return Value.FromBool(ToText(left) == ToText(right));
                case "!=": return Value.FromBool(ToText(left) != ToText(right));
                case "<": return Value.FromBool(string.CompareOrdinal(ToText(left), ToText(right)) < 0);
                case ">": return Value.FromBool(string.CompareOrdinal(ToText(left), ToText(right)) > 0);
                case "<=": return Value.FromBool(string.CompareOrdinal(ToText(left), ToText(right)) <= 0);
                case ">=": return Value.FromBool(string.CompareOrdinal(ToText(left), ToText(right)) >= 0);
                default: throw Fail($"'{op}' cannot be used on strings");
            }
        }
        switch (op)
        {
            case "==": return Value.FromBool(Compare(left, right) == 0);
            case "!=": return Value.FromBool(Compare(left, right) != 0);
            case "<": return Value.FromBool(Compare(left, right) < 0);
            case ">": return Value.FromBool(Compare(left, right) > 0);
            case "<=": return Value.FromBool(Compare(left, right) <= 0);
            case ">=": return Value.FromBool(Compare(left, right) >= 0);
            // '^^' is logical exclusive or on truthiness.
            case "^^": return Value.FromBool(Truthy(left, null) ^ Truthy(right, null));
        }
        bool floats = left.Kind == ValueKind.Float || right.Kind == ValueKind.Float;
        if (floats)
        {
            double a = ToDouble(left), b = ToDouble(right);
            switch (op)
            {
                case "+": return Value.FromFloat(a + b);
                case "-": return Value.FromFloat(a - b);
                case "*": return Value.FromFloat(a * b);
                case "/": return Value.FromFloat(a / b);
                case "%": return Value.FromFloat(a % b);
                default: throw Fail($"'{op}' cannot be used on floating point numbers");
            }
        }
        // The result is unsigned if either operand is. It is kept at 128 bits and not trimmed to
        // any declared width.
        Int128 x = ToInteger(left), y = ToInteger(right);
        bool unsigned = left.Unsigned || right.Unsigned;
        switch (op)
        {
            case "+": return Value.FromInt(x + y, unsigned);
            case "-": return Value.FromInt(x - y, unsigned);
            case "*": return Value.FromInt(x * y, unsigned);
            case "/":
                if (y == 0) throw Fail("division by zero");
                // Unsigned division reinterprets both sides as UInt128. Signed division truncates
                // toward zero.
                return unsigned ? Value.FromUnsigned((UInt128)x / (UInt128)y) : Value.FromInt(x / y);
            case "%":
                if (y == 0) throw Fail("division by zero");
                return unsigned ? Value.FromUnsigned((UInt128)x % (UInt128)y) : Value.FromInt(x % y);
            case "&": return Value.FromInt(x & y, unsigned);
            case "|": return Value.FromInt(x | y, unsigned);
            case "^": return Value.FromInt(x ^ y, unsigned);
            // A shift count of 128 or more gives 0 instead of wrapping the count.
            case "<<": return y >= 128 ? Value.FromInt(0, unsigned) : Value.FromInt(x << (int)y, unsigned);
            // A right shift fills with zeros for unsigned values and copies the sign bit for
            // signed ones.
            case ">>": return y >= 128 ? Value.FromInt(0, unsigned)
                : (unsigned ? Value.FromUnsigned((UInt128)x >> (int)y) : Value.FromInt(x >> (int)y));
            default: throw Fail($"unknown operator '{op}'");
        }
    }

    /// <summary>
    /// A compound operator drops its trailing '=' and applies BinaryOp to the target's current
    /// value: '+=' becomes '+' and '&gt;&gt;=' becomes '&gt;&gt;'.
    /// </summary>
    private Value EvalAssign(AssignExpr assign, Scope scope)
    {
        var value = Resolve(Eval(assign.Value, scope), assign.Value);
        if (assign.Op != "=")
        {
            var current = Resolve(Eval(assign.Target, scope), assign.Target);
            string op = assign.Op[..^1];
            value = BinaryOp(op, current, value);
        }
        switch (assign.Target)
        {
            case CursorExpr:
                // Assigning to '$' moves the cursor, so the next placement starts there.
                _cursor = (ulong)ToInteger(value);
                return value;
            case PathExpr { Parts.Count: 1 } path:
                // The variable is written in the scope that owns it. Names bound to patterns are
                // data and refuse assignment. If the owning scope belongs to a structure body, its
                // Locals copy is updated too, so member access sees the new value.
                if (!scope.TryGetVariable(path.Parts[0], out var existing, out var owner))
                    throw Fail($"unknown name '{path.Parts[0]}'", path);
                if (existing.Kind == ValueKind.Pattern)
                    throw Fail($"'{path.Parts[0]}' is part of the data and cannot be assigned", path);
                owner.Vars[path.Parts[0]] = KeepKind(existing, value);
                if (owner.This is { } structure && structure.Locals.ContainsKey(path.Parts[0]))
                    structure.Locals[path.Parts[0]] = owner.Vars[path.Parts[0]];
                return value;
            case MemberExpr member:
                var target = Eval(member.Target, scope);
                // Member access can only assign local variables of a structure; members read from
                // the data cannot be assigned.
                if (target.Pattern is StructPattern owning && owning.Locals.ContainsKey(member.Name))
                {
                    owning.Locals[member.Name] = KeepKind(owning.Locals[member.Name], value);
                    return value;
                }
                throw Fail($"'{member.Name}' cannot be assigned", member);
            default:
                throw Fail("cannot assign to this", assign);
        }
    }

    // A variable keeps the kind it was given when first set, so a string that
    // is read from the data and put back doesn't become a number.
    private static Value KeepKind(Value existing, Value value)
        => existing.Kind == ValueKind.String && value.Kind != ValueKind.String
            ? Value.FromString(value.ToString()) : value;

    /// <summary>
    /// Decides whether the operand is a type: an explicit type, a TypeExpr, or a name that is not a
    /// variable, 'this' or 'parent' and that resolves as a type. So 'sizeof(u32)' gives 4 without
    /// reading, while 'sizeof(x)' for a placed x gives that pattern's size.
    /// </summary>
    private Value EvalIntrinsic(IntrinsicExpr intrinsic, Scope scope)
    {
        // 'sizeof(str)', 'sizeof(color_rgba_t)' -- the name may be a type or a value
        var typeArg = intrinsic.Type;
        if (typeArg is null && intrinsic.Operand is PathExpr name
            && !(name.Parts.Count == 1 && (scope.TryGetVariable(name.Parts[0], out _, out _) || name.Parts[0] is "this" or "parent")))
        {
            var typeRef = new TypeRef { Path = name.Parts, Line = name.Line, Column = name.Column };
            if (TryResolveType(typeRef, scope, out _)) typeArg = typeRef;
        }
        if (typeArg is null && intrinsic.Operand is TypeExpr typeOperand) typeArg = typeOperand.Type;
        if (typeArg != null)
        {
            var type = ResolveType(typeArg, scope);
            return intrinsic.Name switch
            {
                "sizeof" => Value.FromUnsigned(SizeOfType(type, scope)),
                "typenameof" => Value.FromString(DisplayTypeName(type)),
                _ => throw Fail("addressof needs a value, not a type", intrinsic),
            };
        }
        // In value form, sizeof and addressof need a pattern, while typenameof falls back to a
        // description for plain values.
        var result = Eval(intrinsic.Operand!, scope);
        var pattern = result.Pattern;
        switch (intrinsic.Name)
        {
            case "sizeof":
                if (pattern == null) throw Fail("sizeof needs a value that is part of the data", intrinsic);
                return Value.FromUnsigned(SizeOfPattern(pattern));
            case "addressof":
                // addressof gives the pattern's offset within its section.
                return pattern != null ? Value.FromUnsigned(pattern.Offset)
                    : throw Fail("addressof needs a value that is part of the data", intrinsic);
            default:
                return Value.FromString(pattern?.TypeName ?? Describe(result));
        }
    }

    // How long a pattern is, including a structure that is still being filled in.
    private ulong SizeOfPattern(Pattern pattern)
        => pattern is StructPattern { Building: true } building ? _cursor - building.Offset : pattern.Size;

    /// <summary>How long a type would be, without keeping the patterns.</summary>
    private ulong SizeOfType(ResolvedType type, Scope scope)
    {
        // Builtins, non-template aliases and enums have a fixed size. Any other type is placed
        // quietly on scratch data, and the cursor, section and pattern count are restored
        // afterwards. Sizes that depend on the data therefore see zeros: 'u8 n; u8 d[n];' measures
        // 1. The scratch section isn't the main one, so nothing placed there reaches the result.
        switch (type.Def.Kind)
        {
            case TypeKind.Builtin:
                return (ulong)type.Def.Size;
            case TypeKind.Alias:
            {
                var alias = (UsingDecl)type.Def.Decl!;
                if (alias.TemplateParams.Count > 0) break; // placed below, which binds its arguments
                return SizeOfType(ResolveType(alias.Target!, NamespaceScope(alias.Namespace)), scope);
            }
            case TypeKind.Enum:
            {
                var decl = (EnumDecl)type.Def.Decl!;
                return SizeOfType(ResolveType(decl.BaseType, NamespaceScope(decl.Namespace)), scope);
            }
        }
        ulong savedCursor = _cursor;
        var savedSection = _section;
        ulong savedCount = _patternCount;
        _quiet++;
        try
        {
            // A section of 65536 zero bytes with id -1. It is never entered in _sections.
            _section = new Section(-1, "sizeof", new byte[1 << 16]);
            _cursor = 0;
            var placed = PlaceType(type, "sizeof", scope);
            return placed.Size;
        }
        finally
        {
            _quiet--;
            _cursor = savedCursor;
            _section = savedSection;
            _patternCount = savedCount;
        }
    }

    /// <summary>
    /// A list argument passed by name is spread into separate arguments, which forwards a variadic
    /// parameter. The callee is then tried as a script function, then as a library function, and
    /// finally, for a builtin type name with one argument, as a conversion such as 'u32(x)'.
    /// </summary>
    private Value EvalCall(CallExpr call, Scope scope)
    {
        var args = new List<Value>();
        foreach (var argument in call.Args)
        {
            var value = Eval(argument, scope);
            if (value.Kind == ValueKind.List && argument is PathExpr)
                args.AddRange(value.Items!);
            else
                args.Add(value);
        }
        switch (call.Callee)
        {
            case PathExpr path:
            {
                string name = path.Joined;
                if (TryFindFunction(name, scope, out var function))
                    return CallFunction(function, args, call);
                if (StdLib.Has(name)) return CallBuiltin(name, args, scope, call);
                // A type used as a function converts its argument: 'u32(x)'
                var type = new TypeRef { Path = path.Parts, Line = path.Line, Column = path.Column };
                if (TryResolveType(type, scope, out var resolved) && resolved.Def.Kind == TypeKind.Builtin && args.Count == 1)
                    return ConvertToDeclared(type, args[0], scope, new ExprStmt(call));
                throw Fail($"unknown function '{name}'", call);
            }
            // A templated name called with one argument, such as 'Foo<u8>(x)', arrives as a
            // TypeExpr. It goes to ConvertToDeclared, which changes the value only for builtin and
            // 'str' names.
            case TypeExpr { Type.Path.Count: 1 } typeApply when args.Count == 1:
                return ConvertToDeclared(typeApply.Type, args[0], scope, new ExprStmt(call));
            case TypeExpr typeExpr:
                throw Fail($"'{typeExpr.Type}' cannot be called", call);
            // 's.f(...)' calls a method on a value; CallMethod supports only string methods.
            case MemberExpr { Target: var target } member:
                return CallMethod(Eval(target, scope), member.Name, args, call);
            default:
                throw Fail("this cannot be called", call);
        }
    }

    /// <summary>
    /// Strings support length, size, starts_with, ends_with and contains, compared ordinally. Every
    /// other method or target is an error.
    /// </summary>
    private Value CallMethod(Value target, string name, List<Value> args, Expr at)
    {
        target = Resolve(target, at);
        if (target.Kind == ValueKind.String)
        {
            switch (name)
            {
                case "length": case "size":
                    return Value.FromUnsigned((ulong)target.Text!.Length);
                case "starts_with":
                    return Value.FromBool(target.Text!.StartsWith(ToText(args[0]), StringComparison.Ordinal));
                case "ends_with":
                    return Value.FromBool(target.Text!.EndsWith(ToText(args[0]), StringComparison.Ordinal));
                case "contains":
                    return Value.FromBool(target.Text!.Contains(ToText(args[0]), StringComparison.Ordinal));
            }
        }
        throw Fail($"no function '{name}' on {Describe(target)}", at);
    }

    /// <summary>
    /// Searches the same way as type names: the current namespace first, then each enclosing one,
    /// ending at global names.
    /// </summary>
    private bool TryFindFunction(string joined, Scope scope, out FunctionDecl function)
    {
        string ns = scope.Namespace;
        while (true)
        {
            if (_functions.TryGetValue(Qualify(ns, joined), out function)) return true;
            if (ns.Length == 0) break;
            int cut = ns.LastIndexOf("::", StringComparison.Ordinal);
            ns = cut < 0 ? "" : ns[..cut];
        }
        function = null!;
        return false;
    }

    /// <summary>
    /// Used for function names held in strings, such as [[transform]] and [[pointer_base]]. Script
    /// functions are tried from the given scope, then from global scope, then library functions.
    /// </summary>
    public Value CallNamedFunction(string name, List<Value> args, Scope scope, Expr? at)
    {
        if (TryFindFunction(name, scope, out var function)) return CallFunction(function, args, at);
        if (TryFindFunction(name, _global, out function)) return CallFunction(function, args, at);
        if (StdLib.Has(name)) return CallBuiltin(name, args, scope, at);
        throw Fail($"unknown function '{name}'", at ?? new LiteralExpr(Value.Void));
    }

    /// <summary>
    /// The depth check shares _depth with structure nesting. _quiet is raised so patterns placed
    /// inside the function are not kept as partial results.
    /// </summary>
    private Value CallFunction(FunctionDecl fn, List<Value> args, Expr? at)
    {
        if (++_depth > _options.EvalDepth)
            throw Fail($"functions nested too deeply ({_options.EvalDepth})", at ?? new LiteralExpr(Value.Void));
        _quiet++;
        try
        {
            // A function sees its own namespace, not the namespace of whoever
            // called it.
            var scope = new Scope(NamespaceScope(fn.Namespace)) { IsFunction = true, Frame = new Frame(), Namespace = fn.Namespace };
            int index = 0;
            foreach (var param in fn.Params)
            {
                // A variadic parameter takes every remaining argument as one list, so later
                // parameters only receive their defaults.
                if (param.IsVariadic)
                {
                    scope.Vars[param.Name] = Value.FromList(args.Skip(index).ToList());
                    index = args.Count;
                    continue;
                }
                Value value;
                // Defaults are evaluated in the function's scope after earlier parameters are
                // bound, so they can use those parameters. Each value is converted to its declared
                // type, so a u8 parameter given 300 holds 44.
                if (index < args.Count) value = args[index++];
                else if (param.Default != null) value = Eval(param.Default, scope);
                else throw Fail($"'{fn.Name}' needs {fn.Params.Count(p => p.Default == null && !p.IsVariadic)} argument(s) but was given {args.Count}", at ?? new LiteralExpr(Value.Void));
                scope.Vars[param.Name] = ConvertToDeclared(param.Type, value, scope, new ExprStmt(at ?? new LiteralExpr(Value.Void)));
            }
            ExecBody(fn.Body, scope, null);
            return scope.Frame!.ReturnValue;
        }
        finally { _quiet--; _depth--; }
    }

    // --- Placing types in the data ---

    private string DisplayTypeName(ResolvedType type)
    {
        // Shows the short name with its template arguments: 'std::Array<u8, 4>' displays as
        // 'Array<u8, 4>'. A type argument shows only its path.
        string name = type.Def.Name;
        if (type.Ref.TemplateArgs.Count == 0) return name;
        return name + "<" + string.Join(", ", type.Ref.TemplateArgs.Select(a => a switch
        {
            TypeExpr te => te.Type.ToString(),
            LiteralExpr le => le.Value.ToString(),
            PathExpr pe => pe.Joined,
            _ => "?",
        })) + ">";
    }

    /// <summary>
    /// An endian override on the type switches _endian for this placement only. The finally block
    /// restores it, so sibling members keep the surrounding order.
    /// </summary>
    private Pattern PlaceType(ResolvedType type, string name, Scope scope)
    {
        var savedEndian = _endian;
        if (type.Endian != EndianOverride.None) _endian = type.Endian == EndianOverride.Big ? Endian.Big : Endian.Little;
        try
        {
            switch (type.Def.Kind)
            {
                case TypeKind.Builtin:
                    return PlaceScalar(type.Def.Name, type.Def.Scalar, type.Def.Size, name);
                case TypeKind.Alias:
                {
                    var alias = (UsingDecl)type.Def.Decl!;
                    var aliasScope = NamespaceScope(alias.Namespace);
                    // A fresh child scope for each use keeps one use's template arguments from
                    // leaking into another.
                    if (alias.TemplateParams.Count > 0)
                    {
                        aliasScope = new Scope(aliasScope);
                        BindTemplateArguments(alias.TemplateParams, type.Ref.TemplateArgs, aliasScope, type.Scope, alias.Line);
                    }
                    var target = ResolveType(alias.Target!, aliasScope);
                    // An endian given on the alias use, as in 'be MyAlias', passes to the target
                    // when the alias body sets none.
                    if (target.Endian == EndianOverride.None) target.Endian = type.Endian;
                    var placed = PlaceType(target, name, aliasScope);
                    placed.TypeName = alias.Name;
                    return placed;
                }
                case TypeKind.Struct:
                    return PlaceStruct(type, name, scope);
                case TypeKind.Enum:
                    return PlaceEnum(type, name);
                case TypeKind.Bitfield:
                    return PlaceBitfield(type, name, scope);
                default:
                    throw Fail($"cannot place a value of type '{type.Def.Name}'", type.Ref.Line, type.Ref.Column);
            }
        }
        finally { _endian = savedEndian; }
    }

    /// <summary>
    /// Takes offset, byte order, section and parent from the current state, then moves the cursor
    /// past the value. Nothing is read from the data yet.
    /// </summary>
    private ScalarPattern PlaceScalar(string typeName, ScalarKind kind, int size, string name)
    {
        CountPattern();
        var pattern = new ScalarPattern
        {
            Name = name,
            TypeName = typeName,
            Kind = kind,
            Offset = _cursor,
            Size = (ulong)size,
            Endian = _endian,
            Source = _section,
        };
        pattern.Parent = _building.Count > 0 ? _building.Peek() : null;
        _cursor += (ulong)size;
        return pattern;
    }

    /// <summary>
    /// Value parameters are evaluated in the caller's scope and stored as variables. Type
    /// parameters are stored unevaluated, together with the caller's scope, for ResolveType. Fewer
    /// arguments than parameters is an error.
    /// </summary>
    private void BindTemplateArguments(List<TemplateParam> parameters, List<Expr> arguments, Scope target, Scope callerScope, int line)
    {
        target.TypeParams ??= new Dictionary<string, TypeBinding>(StringComparer.Ordinal);
        for (int i = 0; i < parameters.Count; i++)
        {
            var parameter = parameters[i];
            if (i >= arguments.Count)
                throw Fail($"template argument '{parameter.Name}' is missing", line);
            var argument = arguments[i];
            if (parameter.IsValue)
            {
                // A value argument may have been read as a type name; it is looked up as a name instead.
                var argumentValue = Resolve(Eval(argument is TypeExpr te ? new PathExpr(te.Type.Path) : argument, callerScope), argument);
                target.Vars[parameter.Name] = argumentValue;
            }
            else
            {
                var typeRef = argument switch
                {
                    TypeExpr te => te.Type,
                    PathExpr pe => new TypeRef { Path = pe.Parts, Line = pe.Line, Column = pe.Column },
                    _ => throw Fail($"template argument '{parameter.Name}' must be a type", argument),
                };
                // Bound lazily: the argument is resolved again each time the parameter name is
                // used.
                target.TypeParams[parameter.Name] = new TypeBinding(typeRef, callerScope);
            }
        }
    }

    /// <summary>
    /// Runs the body with this pattern on _building, so members become its children. The
    /// structure's scope hangs under its namespace scope, not the caller's, so the body cannot see
    /// the caller's local variables directly.
    /// </summary>
    private Pattern PlaceStruct(ResolvedType type, string name, Scope callerScope)
    {
        var decl = (StructDecl)type.Def.Decl!;
        if (decl.Body.Count == 0 && decl.Bases.Count == 0 && decl.Attributes.Count == 0 && IsForwardOnly(decl))
            throw Fail($"'{decl.Name}' was declared but never defined", decl.Line);
        // Structure nesting and function calls share this depth limit, which stops endlessly
        // recursive types.
        if (++_depth > _options.EvalDepth)
            throw Fail($"nested too deeply ({_options.EvalDepth}); raise it with '#pragma eval_depth'", decl.Line);
        // The structure counts as one pattern before any of its members are counted.
        CountPattern(decl.Line);
        var pattern = new StructPattern
        {
            Name = name,
            TypeName = DisplayTypeName(type),
            IsUnion = decl.IsUnion,
            Offset = _cursor,
            Endian = _endian,
            Source = _section,
            Parent = _building.Count > 0 ? _building.Peek() : null,
            Building = true,
        };
        var scope = new Scope(NamespaceScope(decl.Namespace)) { This = pattern, ParentPattern = pattern.Parent, Namespace = decl.Namespace };
        BindTemplateArguments(decl.TemplateParams, type.Ref.TemplateArgs, scope, type.Scope, decl.Line);
        ulong start = _cursor;
        _building.Push(pattern);
        try
        {
            ExecStructBody(decl, scope, pattern, type);
        }
        catch (HexpatException)
        {
            // Keep what was read so far: a later part defines what follows, so
            // the structures already placed are still shown.
            pattern.Size = _cursor > start ? _cursor - start : 0;
            pattern.Building = false;
            KeepPartial(pattern);
            throw;
        }
        finally
        {
            _building.Pop();
            _depth--;
        }
        // A union's size is the furthest end of its members, recorded by PlaceDeclaration. For
        // members u8 and u32 placed at 10, the ends are 11 and 14, so the size is 4 and the cursor
        // ends at 14.
        ulong end = decl.IsUnion
            ? Math.Max(_unionEnds.GetValueOrDefault(pattern, start), start)
            : _cursor;
        _unionEnds.Remove(pattern);
        // If the cursor was moved back before the start, the size becomes 0.
        pattern.Size = end >= start ? end - start : 0;
        pattern.Building = false;
        // The members rewound the cursor to the union's start, so it is moved past the union here.
        if (decl.IsUnion) _cursor = start + pattern.Size;
        // Attributes written after the type's closing brace are applied once the size is known.
        ApplyDeclAttributes(pattern, decl, scope);
        return pattern;
    }

    private static bool IsForwardOnly(StructDecl decl) => false;

    /// <summary>
    /// Attaches a pattern that failed midway, once only, to its parent structure or, at top level
    /// in the main section, to the result. Nothing is kept inside functions or sizeof trials.
    /// </summary>
    private void KeepPartial(Pattern pattern)
    {
        if (_quiet > 0) return;
        switch (pattern.Parent)
        {
            case StructPattern parent when !parent.Members.Contains(pattern):
                parent.Add(pattern);
                break;
            case not StructPattern when pattern.Source == _main && !_result.Patterns.Contains(pattern):
                _result.Patterns.Add(pattern);
                break;
        }
    }

    /// <summary>
    /// Base types run first into the same pattern, each in a child scope with its own template
    /// arguments. Each base's variables are then copied to the derived scope, except its template
    /// parameters, so the derived body can use them.
    /// </summary>
    private void ExecStructBody(StructDecl decl, Scope scope, StructPattern pattern, ResolvedType type)
    {
        // Bases come first
        foreach (var baseRef in decl.Bases)
        {
            var baseType = ResolveType(baseRef, NamespaceScope(decl.Namespace));
            if (baseType.Def.Kind != TypeKind.Struct) throw Fail($"'{baseRef}' cannot be inherited from", baseRef.Line, baseRef.Column);
            var baseDecl = (StructDecl)baseType.Def.Decl!;
            var baseScope = new Scope(scope) { Namespace = baseDecl.Namespace };
            BindTemplateArguments(baseDecl.TemplateParams, baseRef.TemplateArgs, baseScope, scope, decl.Line);
            ExecStructBody(baseDecl, baseScope, pattern, baseType);
            foreach (var (memberName, value) in baseScope.Vars)
            {
                if (baseDecl.TemplateParams.All(t => t.Name != memberName)) scope.Vars[memberName] = value;
            }
        }
        ExecBody(decl.Body, scope, pattern);
    }

    /// <summary>
    /// Built on first use and cached on the TypeDef. An entry without a value follows the previous
    /// entry's high end: 'A, B = 5, C, D = 10 ... 12, E' gives 0, 5, 6, 10 to 12, and 13. Each
    /// entry becomes a variable, so later values can name earlier ones.
    /// </summary>
    private EnumDef GetEnum(TypeDef def)
    {
        if (def.EnumDef != null) return def.EnumDef;
        var decl = (EnumDecl)def.Decl!;
        var result = new EnumDef { Name = decl.Name };
        var scope = new Scope(NamespaceScope(decl.Namespace));
        Int128 next = 0;
        foreach (var entry in decl.Entries)
        {
            Int128 value = entry.Value != null ? ToInteger(Resolve(Eval(entry.Value, scope), entry.Value)) : next;
            Int128 high = entry.RangeEnd != null ? ToInteger(Resolve(Eval(entry.RangeEnd, scope), entry.RangeEnd)) : value;
            result.Entries.Add((entry.Name, value, high));
            scope.Vars[entry.Name] = Value.FromInt(value);
            next = high + 1;
        }
        def.EnumDef = result;
        return result;
    }

    /// <summary>
    /// Reads the base type, which must resolve to a builtin, as a scalar. The enum pattern shares
    /// the scalar's offset, size, byte order and parent.
    /// </summary>
    private Pattern PlaceEnum(ResolvedType type, string name)
    {
        var decl = (EnumDecl)type.Def.Decl!;
        var enumDef = GetEnum(type.Def);
        var baseType = ResolveType(decl.BaseType, NamespaceScope(decl.Namespace));
        if (baseType.Def.Kind != TypeKind.Builtin) throw Fail($"the base type of enum '{decl.Name}' must be a number", decl.Line);
        var underlying = PlaceScalar(baseType.Def.Name, baseType.Def.Scalar, baseType.Def.Size, name);
        return new EnumPattern
        {
            Name = name,
            TypeName = decl.Name,
            Def = enumDef,
            Underlying = underlying,
            Offset = underlying.Offset,
            Size = underlying.Size,
            Endian = underlying.Endian,
            Source = underlying.Source,
            Parent = underlying.Parent,
        };
    }

    /// <summary>
    /// Fields are laid out in bits from the bitfield's start, and the size is the bit count rounded
    /// up to bytes: 3 + 5 + 4 = 12 bits gives 2 bytes. The cursor is then set past those bytes.
    /// </summary>
    private Pattern PlaceBitfield(ResolvedType type, string name, Scope callerScope)
    {
        var decl = (BitfieldDecl)type.Def.Decl!;
        // The bitfield counts as one pattern; its fields add nothing to the count.
        CountPattern(decl.Line);
        var pattern = new BitfieldPattern
        {
            Name = name,
            TypeName = DisplayTypeName(type),
            Offset = _cursor,
            Endian = _endian,
            Source = _section,
            Parent = _building.Count > 0 ? _building.Peek() : null,
        };
        var scope = new Scope(NamespaceScope(decl.Namespace)) { ParentPattern = pattern.Parent, Namespace = decl.Namespace };
        BindTemplateArguments(decl.TemplateParams, type.Ref.TemplateArgs, scope, type.Scope, decl.Line);
        // Default: in big endian the first field is the most significant bit
        pattern.MostSignificantFirst = _mostSignificantFirst ?? pattern.Endian == Endian.Big;
        int? declaredSize = null;
        foreach (var attribute in decl.Attributes)
        {
            // 'bitfield_order(order, size)': an order of 1 puts the first field at the most
            // significant bit, and an optional second argument fixes the size in bits. An argument
            // that fails to evaluate becomes Void, which counts as least significant first.
            if (attribute.Name == "bitfield_order")
            {
                var order = attribute.Args.Count > 0 ? Evaluate(attribute.Args[0], scope) : Value.Void;
                pattern.MostSignificantFirst = order.Kind == ValueKind.Integer && order.Integer == 1;
                if (attribute.Args.Count > 1)
                {
                    var size = Evaluate(attribute.Args[1], scope);
                    if (size?.Kind == ValueKind.Integer) declaredSize = (int)size.Integer;
                }
            }
        }
        int totalBits = 0;
        LayoutBitfield(decl.Items, scope, pattern, ref totalBits);
        // A size given to bitfield_order wins over the bits used: 12 bits with a declared 16 gives
        // 2 bytes, and with a declared 24 gives 3.
        pattern.Size = (ulong)(((declaredSize ?? totalBits) + 7) / 8);
        _cursor = pattern.Offset + pattern.Size;
        ApplyDeclAttributes(pattern, decl, scope);
        return pattern;
    }

    /// <summary>
    /// position counts bits from the bitfield's start and grows through nested if blocks and
    /// padding, so later fields follow whichever branch was taken.
    /// </summary>
    private void LayoutBitfield(List<BitfieldItem> items, Scope scope, BitfieldPattern pattern, ref int position)
    {
        foreach (var item in items)
        {
            switch (item)
            {
                case BitfieldIf conditional:
                {
                    // The condition can use earlier fields, which are stored as variables once
                    // read.
                    LayoutBitfield(Truthy(Resolve(Eval(conditional.Condition, scope), conditional.Condition), conditional.Condition)
                        ? conditional.Then : conditional.Otherwise, scope, pattern, ref position);
                    break;
                }
                case BitfieldPadding padding:
                    position += (int)ToInteger(Resolve(Eval(padding.Bits, scope), padding.Bits));
                    break;
                case BitfieldField field:
                    // The width is an expression, evaluated with earlier fields in scope.
                    int bits = (int)ToInteger(Resolve(Eval(field.Bits, scope), field.Bits));
                    var fieldPattern = new BitfieldFieldPattern
                    {
                        Name = field.Name,
                        TypeName = field.Type?.ToString() ?? $"u{bits}",
                        Owner = pattern,
                        BitOffset = position,
                        BitSize = bits,
                        Kind = ScalarKind.Unsigned,
                        Endian = pattern.Endian,
                        Source = pattern.Source,
                        Parent = pattern.Parent,
                        Offset = pattern.Offset + (ulong)(position / 8),
                        Size = (ulong)((position + bits + 7) / 8 - position / 8),
                    };
                    if (field.Type != null)
                    {
                        var fieldType = ResolveType(field.Type, scope);
                        // An enum type keeps its definition for display. A builtin type changes
                        // how the bits are read, so 's8' reads signed. Other types keep the
                        // unsigned reading.
                        if (fieldType.Def.Kind == TypeKind.Enum) fieldPattern.Enum = GetEnum(fieldType.Def);
                        else if (fieldType.Def.Kind == TypeKind.Builtin) fieldPattern.Kind = fieldType.Def.Scalar;
                        fieldPattern.TypeName = DisplayTypeName(fieldType);
                    }
                    // Make room for this field in the bitfield's own footprint
                    pattern.Size = (ulong)((position + bits + 7) / 8);
                    ApplyAttributes(fieldPattern, field.Attributes, scope);
                    pattern.Fields.Add(fieldPattern);
                    pattern.ByName[field.Name] = fieldPattern;
                    position += bits;
                    // The value is stored for later conditions only when the bitfield's bytes so
                    // far lie inside the section.
                    if (_section.InRange(pattern.Offset, pattern.Size))
                        scope.Vars[field.Name] = BitfieldFieldValue(fieldPattern);
                    break;
            }
        }
    }

    /// <summary>
    /// An endian prefix on the element type, as in 'be u16 a[4]', applies to the whole array.
    /// </summary>
    private Pattern PlaceArray(VarDecl d, ResolvedType elementType, Scope scope, StructPattern? owner)
    {
        var saved = _endian;
        if (elementType.Endian != EndianOverride.None) _endian = elementType.Endian == EndianOverride.Big ? Endian.Big : Endian.Little;
        try { return PlaceArrayCore(d, elementType, scope); }
        finally { _endian = saved; }
    }

    /// <summary>The builtin kind of a type, or none if it has to be read member by member.</summary>
    private bool IsScalarType(ResolvedType type, out ScalarKind kind, out int size, out string name)
    {
        // Non-template aliases are unwrapped until a builtin or another kind is reached; a
        // template alias stops the unwrapping.
        var resolved = type;
        while (resolved.Def.Kind == TypeKind.Alias)
        {
            var alias = (UsingDecl)resolved.Def.Decl!;
            if (alias.TemplateParams.Count > 0) break;
            resolved = ResolveType(alias.Target!, NamespaceScope(alias.Namespace));
        }
        if (resolved.Def.Kind == TypeKind.Builtin)
        {
            kind = resolved.Def.Scalar;
            size = resolved.Def.Size;
            // A name made with 'using' is remembered by name; otherwise the builtin's name is used.
            name = type.Def.Kind == TypeKind.Alias ? type.Def.Name : resolved.Def.Name;
            return true;
        }
        kind = ScalarKind.Unsigned; size = 0; name = "";
        return false;
    }

    private Pattern PlaceArrayCore(VarDecl d, ResolvedType elementType, Scope scope)
    {
        ulong start = _cursor;
        string elementName = DisplayTypeName(elementType);
        // The array's parent is the innermost structure being filled, as for any other pattern.
        var array = new ArrayPattern
        {
            Name = d.Name,
            TypeName = elementName,
            ElementTypeName = elementName,
            Offset = start,
            Endian = _endian,
            Source = _section,
            Parent = _building.Count > 0 ? _building.Peek() : null,
        };
        if (IsScalarType(elementType, out var kind, out int size, out string scalarName))
        {
            // Fast path: plain numbers are handled without asking each one
            array.ScalarElement = kind;
            array.ElementSize = (ulong)size;
            array.ElementTypeName = scalarName;
            array.TypeName = scalarName;
            ulong count;
            switch (d.ArrayKind)
            {
                case ArrayKind.Sized:
                    count = ToUnsigned(Eval(d.ArraySize!, scope), d.ArraySize);
                    break;
                // The cursor advances one element per pass, so '$' in the condition sees the
                // progress: 'u8 a[while($ < 8)]' starting at 5 gives a count of 3. The cursor then
                // returns to the start and is set past the array below.
                case ArrayKind.While:
                    count = 0;
                    while (Truthy(Resolve(Eval(d.ArrayCondition!, scope), d.ArrayCondition), d.ArrayCondition))
                    {
                        Step();
                        _cursor += (ulong)size;
                        if (++count > _options.ArrayLimit)
                            throw Fail($"array is longer than {_options.ArrayLimit}; raise it with '#pragma array_limit'", d.Line);
                    }
                    _cursor = start;
                    break;
                // An unsized array ends after its first all-zero element, which is counted, or at
                // the end of the section without error. Chars 'h', 'i', 0 give a count of 3, and
                // the text read later is "hi".
                default:
                    count = 0;
                    ulong offset = start;
                    for (;;)
                    {
                        if (!_section.InRange(offset, (ulong)size)) break;
                        bool allZero = true;
                        for (int i = 0; i < size; i++) allZero &= _section.Data[offset + (uint)i] == 0;
                        offset += (ulong)size;
                        count++;
                        if (allZero) break;
                        if (count > _options.ArrayLimit)
                            throw Fail($"array is longer than {_options.ArrayLimit}; raise it with '#pragma array_limit'", d.Line);
                    }
                    break;
            }
            if (count > _options.ArrayLimit)
                throw Fail($"array of {count} is longer than {_options.ArrayLimit}; raise it with '#pragma array_limit'", d.Line);
            // For example, 5 u16 elements give 10 bytes.
            ulong totalSize = count * (ulong)size;
            CountPattern(d.Line);
            // A scalar array is one pattern whatever its length.
            array.Count = count;
            array.Size = totalSize;
            _cursor = start + totalSize;
            return array;
        }
        // Other element types are placed one at a time. If one fails, the array keeps the elements
        // made so far and is attached as a partial result, then the error is rethrown.
        try { PlaceElements(d, elementType, scope, array, _options.ArrayLimit); }
        catch (HexpatException)
        {
            array.Count = (ulong)array.Elements.Count;
            array.Size = _cursor > start ? _cursor - start : 0;
            KeepPartial(array);
            throw;
        }
        array.Count = (ulong)array.Elements.Count;
        array.Size = _cursor - start;
        return array;
    }

    /// <summary>
    /// Saves _arrayIndex and restores it after the loop. Sized arrays check the count up front; the
    /// other kinds check before each new element.
    /// </summary>
    private void PlaceElements(VarDecl d, ResolvedType elementType, Scope scope, ArrayPattern array, ulong limit)
    {
        ulong outerIndex = _arrayIndex;
        switch (d.ArrayKind)
        {
            case ArrayKind.Sized:
            {
                ulong count = ToUnsigned(Eval(d.ArraySize!, scope), d.ArraySize);
                if (count > limit) throw Fail($"array of {count} is longer than {limit}; raise it with '#pragma array_limit'", d.Line);
                for (ulong i = 0; i < count; i++)
                {
                    Step();
                    _arrayIndex = i;
                    // Each element is named by its index: '[0]', '[1]' and so on.
                    array.Elements!.Add(PlaceType(elementType, $"[{i}]", scope));
                }
                break;
            }
            case ArrayKind.While:
                while (Truthy(Resolve(Eval(d.ArrayCondition!, scope), d.ArrayCondition), d.ArrayCondition))
                {
                    Step();
                    if ((ulong)array.Elements!.Count >= limit) throw Fail($"array is longer than {limit}; raise it with '#pragma array_limit'", d.Line);
                    _arrayIndex = (ulong)array.Elements.Count;
                    array.Elements.Add(PlaceType(elementType, $"[{array.Elements.Count}]", scope));
                }
                break;
            default:
            {
                bool allZero;
                do
                {
                    Step();
                    if ((ulong)array.Elements!.Count >= limit) throw Fail($"array is longer than {limit}; raise it with '#pragma array_limit'", d.Line);
                    ulong before = _cursor;
                    _arrayIndex = (ulong)array.Elements.Count;
                    var element = PlaceType(elementType, $"[{array.Elements.Count}]", scope);
                    array.Elements.Add(element);
                    allZero = true;
                    // Bytes past the end of the data are not examined. An element lying beyond it,
                    // or one of size zero, therefore counts as all zero and ends the array.
                    for (ulong i = before; i < _cursor && i < (ulong)_section.Data.Length && allZero; i++) allZero &= _section.Data[i] == 0;
                } while (!allZero);
                break;
            }
        }
        _arrayIndex = outerIndex;
    }

    /// <summary>
    /// Reads the pointer with its size type, computes the target as pointer_base plus the raw
    /// value, places the pointee there and puts the cursor back just past the pointer. The pointee
    /// gets a copy of the declaration without '@' or attributes; PlaceDeclaration applies those to
    /// the pointer itself.
    /// </summary>
    private Pattern PlacePointer(VarDecl d, ResolvedType pointee, Scope scope, StructPattern? owner)
    {
        var sizeType = ResolveType(d.PointerSize!, scope);
        if (sizeType.Def.Kind != TypeKind.Builtin) throw Fail("the size type of a pointer must be a number", d.Line);
        var pointer = new PointerPattern
        {
            Name = d.Name,
            TypeName = DisplayTypeName(pointee) + "*",
            Offset = _cursor,
            Endian = _endian,
            Source = _section,
        };
        // The pointer has its own byte order
        var savedEndian = _endian;
        if (sizeType.Endian != EndianOverride.None) _endian = sizeType.Endian == EndianOverride.Big ? Endian.Big : Endian.Little;
        try
        {
            // The pointer value is a scalar pattern in the size type's byte order, which may
            // differ from the pointee's.
            pointer.Pointer = PlaceScalar(sizeType.Def.Name, sizeType.Def.Scalar, sizeType.Def.Size, d.Name);
        }
        finally { _endian = savedEndian; }
        pointer.Size = pointer.Pointer.Size;
        pointer.Parent = pointer.Pointer.Parent;

        ulong after = _cursor;
        UInt128 raw = pointer.Pointer.ReadRaw();
        ulong pointerBase = 0;
        foreach (var attribute in d.Attributes)
        {
            // With several [[pointer_base]] attributes, the last one is used.
            if (attribute.Name == "pointer_base" && attribute.Args.Count > 0) pointerBase = PointerBase(attribute, pointer.Pointer, scope);
        }
        // For example, a base of 0x100 and a stored value of 0x20 place the pointee at 0x120.
        pointer.Address = pointerBase + (ulong)raw;
        _cursor = pointer.Address;
        try
        {
            // The thing pointed at can be placed something like another variable would
            var decl = new VarDecl { Type = d.Type, Name = d.Name, ArrayKind = d.ArrayKind, ArraySize = d.ArraySize, ArrayCondition = d.ArrayCondition, Line = d.Line };
            // An array pointee is placed like an array declaration, at the target address.
            pointer.Pointee = decl.ArrayKind != ArrayKind.None ? PlaceArray(decl, pointee, scope, owner) : PlaceType(pointee, d.Name, scope);
        }
        finally { _cursor = after; }
        return pointer;
    }

    /// <summary>
    /// A string argument names a function that is called with the pointer pattern, and its result
    /// is the base. Any other argument is the base itself.
    /// </summary>
    private ulong PointerBase(Attribute attribute, ScalarPattern pointer, Scope scope)
    {
        var value = Evaluate(attribute.Args[0], scope);
        if (value.Kind == ValueKind.String)
        {
            var result = CallNamedFunction(value.Text!, [Value.FromPattern(pointer)], scope, attribute.Args[0]);
            return (ulong)ToInteger(Resolve(result, null));
        }
        return (ulong)ToInteger(value);
    }

    /// <summary>
    /// Accepts a section value or a plain integer id. Anything else, or an unknown id, is an error.
    /// </summary>
    private Section SectionOf(Value value, Expr at)
    {
        if (value.Kind == ValueKind.Section && _sections.TryGetValue(value.SectionId, out var section)) return section;
        if (value.Kind == ValueKind.Integer && _sections.TryGetValue((int)value.Integer, out var byId)) return byId;
        throw Fail("expected a section", at);
    }

    /// <summary>
    /// Walks outward and stops at the first function or structure scope. A structure placed from
    /// inside a function therefore still places its members as data.
    /// </summary>
    private bool InFunction(Scope scope)
    {
        for (var s = scope; s != null; s = s.Parent)
        {
            if (s.IsFunction) return true;
            if (s.This != null) return false;
        }
        return false;
    }

    // --- Statements ---

    private Flow ExecBody(List<Stmt> body, Scope scope, StructPattern? owner)
    {
        // Any flow other than Normal (break, continue, return) stops the body and is passed to the
        // caller.
        foreach (var statement in body)
        {
            var flow = Exec(statement, scope, owner);
            if (flow != Flow.Normal) return flow;
        }
        return Flow.Normal;
    }

    private Flow Exec(Stmt statement, Scope scope, StructPattern? owner)
    {
        // Errors thrown without a position take this statement's position.
        try { return ExecCore(statement, scope, owner); }
        catch (HexpatException e) when (e.Line == 0 && statement.Line > 0)
        {
            throw new HexpatException(e.PlainMessage, statement.Line, statement.Column);
        }
    }

    private Flow ExecCore(Stmt statement, Scope scope, StructPattern? owner)
    {
        Step();
        // Recorded before the statement runs, so errors raised deeper down without a position
        // report this statement.
        _line = statement.Line;
        _column = statement.Column;
        switch (statement)
        {
            case VarDecl decl:
                ExecVarDecl(decl, scope, owner);
                return Flow.Normal;

            case PaddingStmt padding:
            {
                // Padding only moves the cursor. It counts against the pattern limit but makes no
                // pattern.
                ulong bytes = ToUnsigned(Eval(padding.Size!, scope), padding.Size);
                CountPattern(statement.Line);
                _cursor += bytes;
                return Flow.Normal;
            }

            case ExprStmt es:
                Eval(es.Expr, scope);
                return Flow.Normal;

            case BlockStmt block:
                return ExecBody(block.Body, scope, owner);

            case IfStmt iff:
                if (Truthy(Eval(iff.Condition, scope), iff.Condition)) return Exec(iff.Then, scope, owner);
                if (iff.Otherwise != null) return Exec(iff.Otherwise, scope, owner);
                return Flow.Normal;

            case WhileStmt loop:
                // Continue needs no case here: it stops the body, and the loop goes on to its next
                // test.
                while (Truthy(Eval(loop.Condition, scope), loop.Condition))
                {
                    Step();
                    var flow = Exec(loop.Body, scope, owner);
                    if (flow == Flow.Break) break;
                    if (flow == Flow.Return) return flow;
                }
                return Flow.Normal;

            case ForStmt loop:
                // The init runs in the same scope as the loop statement, so a variable it declares
                // lives on after the loop. A continue from the body still runs the step.
                if (loop.Init != null) Exec(loop.Init, scope, owner);
                while (loop.Condition == null || Truthy(Eval(loop.Condition, scope), loop.Condition))
                {
                    Step();
                    var flow = Exec(loop.Body, scope, owner);
                    if (flow == Flow.Break) break;
                    if (flow == Flow.Return) return flow;
                    if (loop.Step != null) Eval(loop.Step, scope);
                }
                return Flow.Normal;

            case MatchStmt match:
                return ExecMatch(match, scope, owner);

            case BreakStmt: return Flow.Break;
            case ContinueStmt: return Flow.Continue;
            // The value goes to the frame FindFrame returns, if there is one. At top level Run
            // stops on this flow, and inside a structure body the remaining members are not
            // placed.
            case ReturnStmt ret:
            {
                var frame = scope.FindFrame();
                var value = ret.Value != null ? Eval(ret.Value, scope) : Value.Void;
                if (frame != null) frame.ReturnValue = value;
                return Flow.Return;
            }
            // A type declared inside a body is registered when the statement runs, under the
            // namespace the parser recorded.
            case TypeDeclStmt typeDecl:
                RegisterType(typeDecl.Decl);
                return Flow.Normal;
            default:
                throw Fail("unsupported statement", statement);
        }
    }

    /// <summary>
    /// The matched values are evaluated once. An arm matches when every position matches any of its
    /// alternatives; the first such arm runs and the rest are skipped. If no arm matches, nothing
    /// happens.
    /// </summary>
    private Flow ExecMatch(MatchStmt match, Scope scope, StructPattern? owner)
    {
        var values = match.Scrutinees.Select(e => Resolve(Eval(e, scope), e)).ToList();
        foreach (var arm in match.Arms)
        {
            if (arm.Patterns.Count != values.Count)
                throw Fail($"a match arm needs {values.Count} pattern(s) but has {arm.Patterns.Count}", match);
            bool all = true;
            for (int i = 0; i < values.Count && all; i++)
                all = arm.Patterns[i].Any(p => MatchesPattern(values[i], p, scope));
            if (all) return Exec(arm.Body, scope, owner);
        }
        return Flow.Normal;
    }

    /// <summary>
    /// A range 'low ... high' is inclusive at both ends and uses the same kind rules as Compare.
    /// </summary>
    private bool MatchesPattern(Value value, MatchPattern pattern, Scope scope)
    {
        if (pattern.Wildcard) return true;
        var low = Resolve(Eval(pattern.Low!, scope), pattern.Low);
        if (pattern.High == null) return ValuesEqual(value, low);
        var high = Resolve(Eval(pattern.High, scope), pattern.High);
        return Compare(value, low) >= 0 && Compare(value, high) <= 0;
    }

    /// <summary>
    /// A declaration is an ordinary variable when it has an initial value, is marked in or out, or
    /// sits in a function without '@', array or pointer syntax; otherwise it reads data. So 'u32
    /// x;' in a function is a variable holding 0, while at top level it places 4 bytes.
    /// </summary>
    private void ExecVarDecl(VarDecl d, Scope scope, StructPattern? owner)
    {
        bool inFunction = InFunction(scope);
        if (d.Init != null || d.IsInOut || (inFunction && d.At == null && d.ArrayKind == ArrayKind.None && !d.IsPointer))
        {
            // A declaration with an initial value is an ordinary variable
            var value = d.Init != null ? Eval(d.Init, scope) : DefaultValue(d.Type, scope);
            value = ConvertToDeclared(d.Type, value, scope, d);
            scope.Vars[d.Name] = value;
            // Inside a structure body the variable is also stored as a local, readable later as
            // 's.name'.
            if (owner != null) owner.Locals[d.Name] = value;
            return;
        }
        PlaceDeclaration(d, scope, owner, inFunction);
    }

    /// <summary>
    /// '@' and 'in' set the cursor and section for this declaration only; without '@' the cursor
    /// stays after what was placed. The parser accepts 'in' only after '@'. The resulting pattern
    /// joins its owner structure or, at top level outside functions in the main section, the
    /// result.
    /// </summary>
    private void PlaceDeclaration(VarDecl d, Scope scope, StructPattern? owner, bool inFunction)
    {
        ulong savedCursor = _cursor;
        var savedSection = _section;
        ulong unionStart = _cursor;
        // The address after '@' is an offset within the chosen section.
        if (d.InSection != null) _section = SectionOf(Resolve(Eval(d.InSection, scope), d.InSection), d.InSection);
        if (d.At != null) _cursor = ToUnsigned(Eval(d.At, scope), d.At);
        var type = ResolveType(d.Type, scope);
        Pattern pattern;
        if (d.IsPointer)
        {
            pattern = PlacePointer(d, type, scope, owner);
        }
        else if (d.ArrayKind != ArrayKind.None)
        {
            pattern = PlaceArray(d, type, scope, owner);
        }
        else
        {
            pattern = PlaceType(type, d.Name, scope);
        }
        pattern.Name = d.Name;
        ApplyAttributes(pattern, d.Attributes, scope);
        // After an '@' placement the cursor goes back to where it was, so the following members
        // continue in sequence.
        if (d.At != null) _cursor = savedCursor;
        _section = savedSection;
        if (owner != null)
        {
            owner.Add(pattern);
            // Members placed with '@' take no part in the union's size or rewind.
            if (owner.IsUnion && d.At == null)
            {
                // In a union every member starts where the union starts
                _unionEnds[owner] = Math.Max(_unionEnds.GetValueOrDefault(owner), _cursor);
                _cursor = unionStart;
            }
        }
        else if (!inFunction && pattern.Source == _main)
        {
            // Only top-level patterns of the main section, placed outside functions, reach the
            // result list.
            _result.Patterns.Add(pattern);
        }
        // A nameless declaration (a bare type) is placed but not bound to any name.
        if (d.Name.Length > 0) scope.Vars[d.Name] = Value.FromPattern(pattern);
    }

    /// <summary>
    /// Gives a zero of the declared kind. Unsigned builtins get an unsigned 0, while names outside
    /// the table and multi-part types get a signed 0.
    /// </summary>
    private Value DefaultValue(TypeRef type, Scope scope) => type.Path.Count == 1 ? type.Path[0] switch
    {
        "str" => Value.FromString(""),
        "float" or "double" => Value.FromFloat(0),
        "bool" => Value.FromBool(false),
        "char" => Value.FromChar(0),
        "auto" => Value.FromInt(0),
        var name when Builtins.TryGetValue(name, out var b) => Value.FromInt(0, b.Scalar == ScalarKind.Unsigned),
        _ => Value.FromInt(0),
    } : Value.FromInt(0);

    /// <summary>Converts a value to the type it was declared as (for number declarations).</summary>
    private Value ConvertToDeclared(TypeRef type, Value value, Scope scope, Stmt? at)
    {
        // Qualified names and non-builtin types pass the value through unchanged. Numbers are
        // fitted to the declared width: u8 of 300 gives 44 and s8 of 200 gives -56. Chars keep the
        // low 16 bits.
        if (type.Path.Count != 1) return value;
        string name = type.Path[0];
        if (name == "auto") return value;
        if (name == "str") return Value.FromString(ToText(value));
        if (!Builtins.TryGetValue(name, out var builtin)) return value;
        value = Resolve(value, null);
        return builtin.Scalar switch
        {
            ScalarKind.Float => Value.FromFloat(ToDouble(value)),
            ScalarKind.Bool => Value.FromBool(Truthy(value, null)),
            ScalarKind.Char or ScalarKind.Char16 => Value.FromChar((int)(ToInteger(value) & 0xFFFF)),
            ScalarKind.Unsigned => Value.FromUnsigned(Mask(ToInteger(value), builtin.Size)),
            _ => Value.FromInt(SignExtend(ToInteger(value), builtin.Size)),
        };
    }

    /// <summary>
    /// Keeps the low bytes * 8 bits: 300 with 1 byte gives 300 &amp; 0xFF = 44. Sixteen bytes or
    /// more keep everything.
    /// </summary>
    private static UInt128 Mask(Int128 value, int bytes)
    {
        var raw = (UInt128)value;
        return bytes >= 16 ? raw : raw & (((UInt128)1 << (bytes * 8)) - 1);
    }

    /// <summary>
    /// Keeps the low bits, then subtracts 2^bits when the top one is set: 200 with 1 byte has bit 7
    /// set, giving 200 - 256 = -56.
    /// </summary>
    private static Int128 SignExtend(Int128 value, int bytes)
    {
        if (bytes >= 16) return value;
        int bits = bytes * 8;
        var raw = value & ((Int128.One << bits) - 1);
        return (raw & (Int128.One << (bits - 1))) != 0 ? raw - (Int128.One << bits) : raw;
    }

    /// <summary>Attributes are kept on the pattern so std::format can read them.</summary>
    private void ApplyAttributes(Pattern pattern, List<Attribute> attributes, Scope scope)
    {
        // Every attribute is kept, and the value of its first argument, if any, is stored under
        // its name. Known names also set pattern fields. An argument that fails to evaluate gives
        // Void rather than an error.
        foreach (var attribute in attributes)
        {
            pattern.Attributes.Add(attribute);
            var first = attribute.Args.Count > 0 ? Evaluate(attribute.Args[0], scope) : null;
            string? Text() => first == null ? "" : ToText(first);
            if (first != null) pattern.AttributeValues[attribute.Name] = first;
            switch (attribute.Name)
            {
                case "hidden": pattern.Hidden = true; break;
                case "inline": pattern.Inline = true; break;
                case "format": case "format_read": pattern.Format = Text(); break;
                case "transform": pattern.Transform = Text(); break;
                case "comment": pattern.Comment = Text(); break;
                case "color": pattern.Color = Text(); break;
                case "name": pattern.DisplayName = Text(); break;
            }
        }
    }

    /// <summary>
    /// Errors are swallowed and give Void, so a bad attribute argument never stops placement.
    /// </summary>
    private Value Evaluate(Expr expr, Scope scope)
    {
        try { return Resolve(Eval(expr, scope), expr); }
        catch (HexpatException) { return Value.Void; }
    }

    /// <summary>
    /// Type attributes are evaluated in the declaration's namespace scope, not in the structure's
    /// own scope.
    /// </summary>
    private void ApplyDeclAttributes(Pattern pattern, TypeDecl decl, Scope scope)
        => ApplyAttributes(pattern, decl.Attributes, NamespaceScope(decl.Namespace));

    /// <summary>
    /// Builtin names with their kind and byte size. Odd widths such as u24 (3 bytes) and u96 (12
    /// bytes) read exactly that many bytes.
    /// </summary>
    private static readonly Dictionary<string, (ScalarKind Scalar, int Size)> Builtins = new(StringComparer.Ordinal)
    {
        ["u8"] = (ScalarKind.Unsigned, 1),
        ["u16"] = (ScalarKind.Unsigned, 2),
        ["u24"] = (ScalarKind.Unsigned, 3),
        ["u32"] = (ScalarKind.Unsigned, 4),
        ["u48"] = (ScalarKind.Unsigned, 6),
        ["u64"] = (ScalarKind.Unsigned, 8),
        ["u96"] = (ScalarKind.Unsigned, 12),
        ["u128"] = (ScalarKind.Unsigned, 16),
        ["s8"] = (ScalarKind.Signed, 1),
        ["s16"] = (ScalarKind.Signed, 2),
        ["s24"] = (ScalarKind.Signed, 3),
        ["s32"] = (ScalarKind.Signed, 4),
        ["s48"] = (ScalarKind.Signed, 6),
        ["s64"] = (ScalarKind.Signed, 8),
        ["s96"] = (ScalarKind.Signed, 12),
        ["s128"] = (ScalarKind.Signed, 16),
        ["float"] = (ScalarKind.Float, 4),
        ["double"] = (ScalarKind.Float, 8),
        ["char"] = (ScalarKind.Char, 1),
        ["char16"] = (ScalarKind.Char16, 2),
        ["bool"] = (ScalarKind.Bool, 1),
    };
}
