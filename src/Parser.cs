/*
 * Builds the syntax tree from the token list by recursive descent. ParseProgram reads namespaces,
 * functions, type declarations and statements at top level. Inside bodies, ParseStatement tries a
 * declaration first and falls back to an expression by rewinding _pos. Two flags change what an
 * operator token means: _noGreater while template arguments are read, and _noBitOr inside match
 * patterns; every bracketed sub-expression clears them and then restores them. _namespace holds
 * the enclosing namespace path and is stamped onto each type and function declaration.
 */
namespace HexpatSharp;

public sealed class Parser
{
    private List<Token> _tokens;

    /// <summary>
    /// Index of the current token; backtracking saves and restores it.
    /// </summary>
    private int _pos;

    /// <summary>Inside a template-argument list, where `&gt;` closes rather
    /// than shifting right.</summary>
    private bool _noGreater;

    /// <summary>Inside a match pattern, where `|` separates alternatives
    /// rather than being an operator.</summary>
    private bool _noBitOr;

    /// <summary>
    /// Enclosing namespace path, such as 'std::mem', set while a namespace block is read.
    /// </summary>
    private string _namespace;

    public Parser(List<Token> tokens)
    {
        _tokens = tokens;
        _namespace = "";
    }

    private Token Cur => _tokens[_pos];

    /// <summary>
    /// Clamped to the last token, End, so lookahead never runs past the input.
    /// </summary>
    private Token PeekAt(int offset) =>
        _tokens[Math.Min(_pos + offset, _tokens.Count - 1)];

    /// <summary>
    /// Never moves past End, so loops that stop at End cannot overrun.
    /// </summary>
    private Token Next() =>
        _tokens[_pos < _tokens.Count - 1 ? _pos++ : _pos];

    /// <summary>
    /// Matches punctuation or a name with this text; AtPunct and AtIdent narrow the match to one
    /// kind.
    /// </summary>
    private bool At(string text) =>
        Cur.Kind is TokenKind.Punct or TokenKind.Ident && Cur.Text == text;

    private bool AtPunct(string text) =>
        Cur.Kind == TokenKind.Punct && Cur.Text == text;

    private bool AtIdent(string text) =>
        Cur.Kind == TokenKind.Ident && Cur.Text == text;

    private bool Eat(string text)
    {
        if (!At(text)) return false;
        Next();
        return true;
    }

    private Exception Error(string message, Token? at = null)
    {
        var t = at ?? Cur;
        return new HexpatException(message, t.Line, t.Column);
    }

    private Token Expect(string text)
    {
        if (!At(text))
            throw Error($"expected '{text}' but found '{Describe(Cur)}'");
        return Next();
    }

    private static string Describe(Token t) =>
        t.Kind == TokenKind.End ? "the end of the file" : t.Text;

    private string ExpectIdent()
    {
        if (Cur.Kind != TokenKind.Ident)
            throw Error("expected a name but found '" + Describe(Cur) + "'");
        return Next().Text;
    }

    // -------------------------------------------------------------------
    // Program and declaration level
    // -------------------------------------------------------------------

    public Program ParseProgram()
    {
        var program = new Program();
        while (Cur.Kind != TokenKind.End)
        {
            if (Eat(";")) continue;
            program.Items.AddRange(ParseTopLevel());
        }
        return program;
    }

    /// <summary>
    /// Returns one top-level item as a list, so an empty statement adds nothing.
    /// </summary>
    private List<object> ParseTopLevel()
    {
        if (AtIdent("namespace")) return new() { ParseNamespace() };
        if (AtIdent("fn")) return new() { ParseFunction() };
        if (IsTypeDeclStart()) return new() { ParseTypeDecl() };
        var stmt = ParseStatement();
        return stmt is not null ? new() { stmt } : new();
    }

    private bool IsTypeDeclStart() =>
        Cur.Kind == TokenKind.Ident && Cur.Text is "struct" or "union" or "enum"
            or "bitfield" or "using";

    /// <summary>
    /// Accepts a qualified name such as 'a::b'. _namespace is extended for the body and put back
    /// afterwards, and a trailing ';' is allowed.
    /// </summary>
    private NamespaceDecl ParseNamespace()
    {
        Expect("namespace");
        var name = ExpectIdent();
        while (Eat("::"))
            name += "::" + ExpectIdent();
        Expect("{");
        var previous = _namespace;
        _namespace = previous.Length > 0 ? previous + "::" + name : name;

        var ns = new NamespaceDecl { Name = name };
        while (!AtPunct("}") && Cur.Kind != TokenKind.End)
        {
            if (Eat(";")) continue;
            ns.Items.AddRange(ParseTopLevel());
        }
        Expect("}");
        _namespace = previous;
        Eat(";");
        return ns;
    }

    private TypeDecl ParseTypeDecl()
    {
        // Line and namespace are stamped here for every kind of type declaration.
        var start = Cur;
        TypeDecl decl = Cur.Text switch
        {
            "struct" or "union" => ParseStruct(),
            "enum" => ParseEnum(),
            "bitfield" => ParseBitfield(),
            _ => ParseUsing(),
        };
        decl.Line = start.Line;
        decl.Namespace = _namespace;
        return decl;
    }

    /// <summary>
    /// '&lt;T, auto N, u32 M&gt;' makes T a type parameter and N and M value parameters; a name
    /// followed by another name is a typed value parameter.
    /// </summary>
    private List<TemplateParam> ParseTemplateParams()
    {
        var result = new List<TemplateParam>();
        if (!AtPunct("<")) return result;
        Next();
        while (!AtPunct(">"))
        {
            if (Cur.Kind == TokenKind.End)
                throw Error("unterminated template parameter list");
            var p = new TemplateParam();
            if (AtIdent("auto"))
            {
                Next();
                p.IsValue = true;
                p.Name = ExpectIdent();
            }
            else
            {
                var first = ExpectIdent();
                if (Cur.Kind == TokenKind.Ident && !AtIdent("auto"))
                {
                    p.IsValue = true;
                    p.Name = Next().Text;
                }
                else p.Name = first;
            }
            result.Add(p);
            if (!Eat(",")) break;
        }
        Expect(">");
        return result;
    }

    private StructDecl ParseStruct()
    {
        var decl = new StructDecl { IsUnion = Next().Text == "union" };
        decl.Name = ExpectIdent();
        decl.TemplateParams = ParseTemplateParams();
        if (Eat(":"))
        {
            do
            {
                decl.Bases.Add(ParseTypeRef() ?? throw Error("expected a base type"));
            } while (Eat(","));
        }
        // 'struct X;' gives a declaration with an empty body.
        if (AtPunct(";"))
        {
            Next();
            return decl;
        }
        Expect("{");
        decl.Body = ParseBlockBody();
        // Attributes come after the closing brace, as in '} [[hidden]];'.
        decl.Attributes = ParseAttributes();
        Eat(";");
        return decl;
    }

    private List<Stmt> ParseBlockBody()
    {
        var items = new List<Stmt>();
        while (!AtPunct("}"))
        {
            if (Cur.Kind == TokenKind.End) throw Error("missing '}'");
            if (Eat(";")) continue;
            var stmt = ParseStatement();
            if (stmt is not null) items.Add(stmt);
        }
        Expect("}");
        return items;
    }

    /// <summary>
    /// The base type is required. An entry may have '= value' followed by '... end' for a range,
    /// and a trailing comma before '}' is allowed.
    /// </summary>
    private EnumDecl ParseEnum()
    {
        Expect("enum");
        var decl = new EnumDecl { Name = ExpectIdent() };
        Expect(":");
        decl.BaseType = ParseTypeRef() ?? throw Error("expected the enum's underlying type");
        Expect("{");
        while (!AtPunct("}"))
        {
            if (Cur.Kind == TokenKind.End) throw Error("missing '}' of enum");
            var entry = new EnumEntry { Name = ExpectIdent() };
            if (Eat("="))
            {
                entry.Value = ParseExpression();
                if (Eat("..."))
                    entry.RangeEnd = ParseExpression();
            }
            decl.Entries.Add(entry);
            if (!Eat(",")) break;
        }
        Expect("}");
        decl.Attributes = ParseAttributes();
        Eat(";");
        return decl;
    }

    private BitfieldDecl ParseBitfield()
    {
        Expect("bitfield");
        var decl = new BitfieldDecl { Name = ExpectIdent() };
        decl.TemplateParams = ParseTemplateParams();
        Expect("{");
        decl.Items = ParseBitfieldItems();
        decl.Attributes = ParseAttributes();
        Eat(";");
        return decl;
    }

    /// <summary>
    /// Reads items up to and including the closing '}': 'if' blocks, 'padding : bits' and fields.
    /// </summary>
    private List<BitfieldItem> ParseBitfieldItems()
    {
        var items = new List<BitfieldItem>();
        while (!AtPunct("}"))
        {
            if (Cur.Kind == TokenKind.End) throw Error("missing '}' of bitfield");
            if (Eat(";")) continue;
            int line = Cur.Line;
            if (AtIdent("if"))
            {
                Next();
                Expect("(");
                var conditional = new BitfieldIf { Line = line, Condition = ParseExpression() };
                Expect(")");
                Expect("{");
                conditional.Then = ParseBitfieldItems();
                if (AtIdent("else"))
                {
                    Next();
                    if (AtIdent("if"))
                    {
                        conditional.Otherwise = ParseSingleBitfieldIf();
                    }
                    else
                    {
                        Expect("{");
                        conditional.Otherwise = ParseBitfieldItems();
                    }
                }
                items.Add(conditional);
                continue;
            }
            // 'padding : n' skips n bits.
            if (AtIdent("padding") && PeekAt(1).Is(":"))
            {
                Next();
                Next();
                items.Add(new BitfieldPadding { Line = line, Bits = ParseExpression() });
                Eat(";");
                continue;
            }
            var field = new BitfieldField { Line = line };
            // A member is `[type] name : bits [@ attrs] ;`; a member without a
            // type is always spelled `name : bits`.
            if (Cur.Kind == TokenKind.Ident && PeekAt(1).Is(":"))
            {
                field.Name = Next().Text;
            }
            else
            {
                field.Type = ParseTypeRef() ?? throw Error("expected a bitfield member");
                field.Name = ExpectIdent();
            }
            Expect(":");
            field.Bits = ParseExpression();
            field.Attributes = ParseAttributes();
            Eat(";");
            items.Add(field);
        }
        Expect("}");
        return items;
    }

    /// <summary>
    /// An 'else if' becomes a one-item list holding a nested conditional, so chains of any length
    /// nest.
    /// </summary>
    private List<BitfieldItem> ParseSingleBitfieldIf()
    {
        int line = Cur.Line;
        Expect("if");
        Expect("(");
        var conditional = new BitfieldIf { Line = line, Condition = ParseExpression() };
        Expect(")");
        Expect("{");
        conditional.Then = ParseBitfieldItems();
        if (AtIdent("else"))
        {
            Next();
            if (AtIdent("if"))
            {
                conditional.Otherwise = ParseSingleBitfieldIf();
            }
            else
            {
                Expect("{");
                conditional.Otherwise = ParseBitfieldItems();
            }
        }
        return new List<BitfieldItem> { conditional };
    }

    /// <summary>
    /// 'using X;' without '=' leaves Target null.
    /// </summary>
    private UsingDecl ParseUsing()
    {
        Expect("using");
        var decl = new UsingDecl { Name = ExpectIdent() };
        decl.TemplateParams = ParseTemplateParams();
        if (Eat("="))
            decl.Target = ParseTypeRef() ?? throw Error("expected the type being aliased");
        decl.Attributes = ParseAttributes();
        Eat(";");
        return decl;
    }

    /// <summary>
    /// 'ref' before a parameter type is accepted and dropped. 'T ... name' marks a variadic
    /// parameter, and '= expr' gives a default.
    /// </summary>
    private FunctionDecl ParseFunction()
    {
        var fn = Expect("fn");
        var decl = new FunctionDecl { Name = ExpectIdent(), Namespace = _namespace, Line = fn.Line };
        Expect("(");
        while (!AtPunct(")"))
        {
            var p = new FunctionParam();
            if (AtIdent("ref")) Next();
            p.Type = ParseTypeRef() ?? throw Error("expected a parameter type");
            if (Eat("...")) p.IsVariadic = true;
            p.Name = ExpectIdent();
            if (Eat("=")) p.Default = ParseExpression();
            decl.Params.Add(p);
            if (!Eat(",")) break;
        }
        Expect(")");
        Expect("{");
        decl.Body = ParseBlockBody();
        Eat(";");
        return decl;
    }

    // -------------------------------------------------------------------
    // Attributes
    // -------------------------------------------------------------------

    private bool AtAttributeStart() =>
        AtPunct("[") && PeekAt(1).Is("[") && PeekAt(1).Kind == TokenKind.Punct;

    /// <summary>
    /// Reads any number of '[[...]]' groups. Each group holds comma-separated names, possibly
    /// containing '::', with optional argument lists, such as '[[name("x"), hidden]]'.
    /// </summary>
    private List<Attribute> ParseAttributes()
    {
        var result = new List<Attribute>();
        while (AtAttributeStart())
        {
            Next();
            Next();
            do
            {
                var name = ExpectIdent();
                while (Eat("::"))
                    name += "::" + ExpectIdent();
                var args = new List<Expr>();
                if (Eat("("))
                {
                    while (!AtPunct(")"))
                    {
                        args.Add(ParseExpression());
                        if (!Eat(",")) break;
                    }
                    Expect(")");
                }
                result.Add(new Attribute(name, args));
            } while (Eat(","));
            Expect("]");
            Expect("]");
        }
        return result;
    }

    // -------------------------------------------------------------------
    // Type references
    // -------------------------------------------------------------------

    private TypeRef? ParseTypeRef()
    {
        // 'be' or 'le' is an endian prefix only when a non-reserved name follows, so 'be u32'
        // reads as a big endian u32. On failure the position is restored and null is returned, so
        // callers can try another reading. 'padding' is allowed as a type name.
        int save = _pos;
        var type = new TypeRef { Line = Cur.Line, Column = Cur.Column };
        if (Cur.Kind == TokenKind.Ident && Cur.Text is "be" or "le" &&
            PeekAt(1).Kind == TokenKind.Ident && !Reserved.Contains(PeekAt(1).Text))
        {
            type.Endian = Cur.Text == "be" ? EndianOverride.Big : EndianOverride.Little;
            Next();
        }
        if (Cur.Kind != TokenKind.Ident ||
            (Reserved.Contains(Cur.Text) && Cur.Text != "padding"))
        {
            _pos = save;
            return null;
        }
        type.Path.Add(Next().Text);
        while (AtPunct("::") && PeekAt(1).Kind == TokenKind.Ident)
        {
            Next();
            type.Path.Add(Next().Text);
        }
        // Template arguments are tried and undone if they don't parse, so 'a < b' stays a
        // comparison.
        if (AtPunct("<"))
        {
            int s = _pos;
            if (!TryParseTemplateArgs(type.TemplateArgs))
            {
                _pos = s;
                type.TemplateArgs.Clear();
            }
        }
        return type;
    }

    /// <summary>
    /// An argument is taken as a type when a ',' or '&gt;' follows it; otherwise it is read as an
    /// expression, with '&gt;' disabled as an operator. A ';', a brace or End before the closing
    /// '&gt;' means this is no argument list, and false is returned.
    /// </summary>
    private bool TryParseTemplateArgs(List<Expr> args)
    {
        Expect("<");
        bool saved = _noGreater;
        _noGreater = true;
        try
        {
            while (!AtPunct(">"))
            {
                if (Cur.Kind == TokenKind.End || AtPunct(";") || AtPunct("{") || AtPunct("}"))
                    return false;
                int s = _pos;
                var type = ParseTypeRef();
                if (type is not null && (AtPunct(",") || AtPunct(">")))
                {
                    args.Add(new TypeExpr(type));
                }
                else
                {
                    _pos = s;
                    try
                    {
                        args.Add(ParseExpression());
                    }
                    catch (HexpatException)
                    {
                        return false;
                    }
                }
                if (!Eat(",")) break;
            }
            if (!AtPunct(">")) return false;
            Next();
            return true;
        }
        finally
        {
            _noGreater = saved;
        }
    }

    // -------------------------------------------------------------------
    // Statements
    // -------------------------------------------------------------------

    private Stmt? ParseStatement()
    {
        // A statement takes the position of its first token.
        var start = Cur;
        var stmt = ParseStatementCore();
        if (stmt is not null)
        {
            stmt.Line = start.Line;
            stmt.Column = start.Column;
        }
        return stmt;
    }

    private Stmt? ParseStatementCore()
    {
        // A lone ';' is an empty statement and yields null.
        if (AtPunct(";"))
        {
            Next();
            return null;
        }
        if (AtPunct("{"))
        {
            Next();
            return new BlockStmt(ParseBlockBody());
        }
        if (Cur.Kind == TokenKind.Ident)
        {
            switch (Cur.Text)
            {
                case "if":
                    return ParseIf();
                case "while":
                    return ParseWhile();
                case "for":
                    return ParseFor();
                case "match":
                    return ParseMatch();
                case "break":
                    Next();
                    Eat(";");
                    return new BreakStmt();
                case "continue":
                    Next();
                    Eat(";");
                    return new ContinueStmt();
                case "return":
                {
                    Next();
                    var value = AtPunct(";") ? null : ParseExpression();
                    Eat(";");
                    return new ReturnStmt(value);
                }
                case "padding":
                    // 'padding[n]' skips n bytes. 'padding' in any other form falls through to the
                    // declaration attempt below.
                    if (PeekAt(1).Is("["))
                    {
                        Next();
                        Next();
                        var size = ParseExpression();
                        Expect("]");
                        Eat(";");
                        return new PaddingStmt(size);
                    }
                    break;
                case "struct":
                case "union":
                case "enum":
                case "bitfield":
                case "using":
                    return new TypeDeclStmt(ParseTypeDecl());
                // Functions are read only by ParseTopLevel, at file or namespace level.
                case "fn":
                    throw Error("functions can only be declared outside of structs");
                case "catch":
                case "try":
                    throw Error("'" + Cur.Text + "' is not supported");
            }
        }
        // A declaration is tried first and abandoned without side effects if it fails; what
        // remains is read as an expression or assignment.
        int save = _pos;
        var declaration = TryParseDeclaration();
        if (declaration is not null) return declaration;
        _pos = save;
        var expr = ParseExpressionOrAssignment();
        Eat(";");
        return new ExprStmt(expr);
    }

    /// <summary>
    /// A body that is a lone ';' becomes an empty block.
    /// </summary>
    private Stmt ParseBody() => ParseStatement() ?? new BlockStmt(new List<Stmt>());

    private IfStmt ParseIf()
    {
        Expect("if");
        Expect("(");
        var condition = ParseExpression();
        Expect(")");
        var then = ParseBody();
        Stmt? elseStmt = null;
        if (AtIdent("else"))
        {
            Next();
            elseStmt = ParseBody();
        }
        return new IfStmt(condition, then, elseStmt);
    }

    private WhileStmt ParseWhile()
    {
        Expect("while");
        Expect("(");
        var condition = ParseExpression();
        Expect(")");
        return new WhileStmt(condition, ParseBody());
    }

    /// <summary>
    /// Sections may be separated by ',' or ';', as in 'for (u8 i = 0, i &lt; 4, i += 1)'. Any part
    /// may be empty, and a declaration in the init stops at the separator.
    /// </summary>
    private ForStmt ParseFor()
    {
        Expect("for");
        Expect("(");
        Stmt? initStmt = null;
        if (!AtPunct(",") && !AtPunct(";"))
        {
            int save = _pos;
            initStmt = TryParseDeclaration(forContext: true);
            if (initStmt is null)
            {
                _pos = save;
                initStmt = new ExprStmt(ParseExpressionOrAssignment());
            }
        }
        if (!Eat(",")) Expect(";");
        Expr? condition = AtPunct(",") || AtPunct(";") ? null : ParseExpression();
        if (!Eat(",")) Expect(";");
        Expr? step = AtPunct(")") ? null : ParseExpressionOrAssignment();
        Expect(")");
        return new ForStmt(initStmt, condition, step, ParseBody());
    }

    /// <summary>
    /// In 'match (a, b) { (1 | 2, _): ...; (3 ... 5, 0): ... }', each arm holds one list of
    /// alternatives per matched value, with alternatives separated by '|'.
    /// </summary>
    private MatchStmt ParseMatch()
    {
        Expect("match");
        Expect("(");
        var values = new List<Expr>();
        do
        {
            values.Add(ParseExpression());
        } while (Eat(","));
        Expect(")");
        Expect("{");
        var arms = new List<MatchArm>();
        while (!AtPunct("}"))
        {
            if (Cur.Kind == TokenKind.End) throw Error("missing '}' of match");
            var arm = new MatchArm();
            Expect("(");
            do
            {
                var alternative = new List<MatchPattern>();
                do
                {
                    alternative.Add(ParseMatchPattern());
                } while (Eat("|"));
                arm.Patterns.Add(alternative);
            } while (Eat(","));
            Expect(")");
            Expect(":");
            arm.Body = ParseBody();
            arms.Add(arm);
        }
        Expect("}");
        Eat(";");
        return new MatchStmt(values, arms);
    }

    private MatchPattern ParseMatchPattern()
    {
        // '_' matches anything.
        if (AtIdent("_"))
        {
            Next();
            return new MatchPattern { Wildcard = true };
        }
        bool saved = _noBitOr;
        // Here '|' separates alternatives, so it can't be read as bitwise or.
        _noBitOr = true;
        try
        {
            var low = ParseExpression();
            Expr? high = null;
            if (Eat("...")) high = ParseExpression();
            return new MatchPattern { Low = low, High = high };
        }
        finally
        {
            _noBitOr = saved;
        }
    }

    /// <summary>Tries to read `[const] TypeRef ...` as a declaration. Returns
    /// null (restoring the position) when the tokens are not a declaration.
    /// Inside a `for` header the declarator list stops at the `,` that
    /// separates the init, condition and step sections.</summary>
    private Stmt? TryParseDeclaration(bool forContext = false)
    {
        int save = _pos;
        if (AtIdent("const")) Next();
        var type = ParseTypeRef();
        if (type is null) return null;

        var decl = new VarDecl { Type = type };
        // 'T *name : SizeType' declares a pointer; the size type after ':' is required.
        if (AtPunct("*") && PeekAt(1).Kind == TokenKind.Ident)
        {
            Next();
            decl.IsPointer = true;
            decl.Name = Next().Text;
            Expect(":");
            decl.PointerSize = ParseTypeRef() ?? throw Error("expected the pointer's size type");
        }
        else if (Cur.Kind == TokenKind.Ident && !Reserved.Contains(Cur.Text))
        {
            decl.Name = Next().Text;
        }
        else if (AtPunct(";") && !forContext)
        {
            decl.Name = ""; // e.g. padding
        }
        else
        {
            _pos = save;
            return null;
        }

        var decls = new List<VarDecl> { decl };
        ParseDeclaratorTail(decl, forContext);

        // Further declarators, as in 'u8 a, b, c;', share the type. The token after each name must
        // be punctuation, such as ',', ';' or '['.
        while (AtPunct(",") && !forContext && PeekAt(1).Kind == TokenKind.Ident &&
               PeekAt(2).Kind == TokenKind.Punct)
        {
            Next();
            var more = new VarDecl { Type = type, Name = Next().Text };
            ParseDeclaratorTail(more, forContext);
            decls.Add(more);
        }
        if (!forContext) Eat(";");

        // Several declarators come back as one block of declarations.
        return decls.Count == 1
            ? decl
            : new BlockStmt(decls.Cast<Stmt>().ToList()) { Line = decl.Line };
    }

    /// <summary>`arr[n]`, `@ addr`, `in`/`out`, `= init` and attributes.</summary>
    private void ParseDeclaratorTail(VarDecl decl, bool forContext)
    {
        // '[]' is an unsized array, '[while(cond)]' one that grows while cond holds, and '[n]' a
        // sized one. A '[[' here starts attributes instead.
        if (AtPunct("[") && !AtAttributeStart())
        {
            Next();
            if (AtPunct("]"))
            {
                decl.ArrayKind = ArrayKind.Unsized;
            }
            else if (AtIdent("while"))
            {
                Next();
                Expect("(");
                decl.ArrayKind = ArrayKind.While;
                decl.ArrayCondition = ParseExpression();
                Expect(")");
            }
            else
            {
                decl.ArrayKind = ArrayKind.Sized;
                decl.ArraySize = ParseExpression();
            }
            Expect("]");
        }
        // '@ addr' places the declaration at an address, optionally followed by 'in section'.
        if (Eat("@"))
        {
            decl.At = ParseExpression();
            if (AtIdent("in"))
            {
                Next();
                decl.InSection = ParseExpression();
            }
        }
        if (AtIdent("in") || AtIdent("out"))
        {
            Next();
            decl.IsInOut = true;
        }
        if (Eat("=")) decl.Init = ParseExpression();
        decl.Attributes = ParseAttributes();
    }

    // -------------------------------------------------------------------
    // Expressions
    // -------------------------------------------------------------------

    private Expr ParseExpressionOrAssignment()
    {
        // Assignment isn't part of the expression grammar. It is read only at statement level and
        // in for headers, with a plain expression on the right, so 'a = b = c' isn't read as a
        // chain.
        var left = ParseExpression();
        switch (PeekAssignmentOperator(out int tokens))
        {
            case null:
                return left;
            case var op:
                var token = Cur;
                for (int i = 0; i < tokens; i++) Next();
                var right = ParseExpression();
                return new AssignExpr(op, left, right) { Line = token.Line, Column = token.Column };
        }
    }

    /// <summary>Assignment operators, including `&gt;&gt;=` which is lexed as
    /// the three tokens `&gt; &gt; =`.</summary>
    private string? PeekAssignmentOperator(out int tokenCount)
    {
        // The lexer makes '>>=' three tokens; they count as one operator only when they touch.
        tokenCount = 1;
        if (Cur.Kind != TokenKind.Punct) return null;
        switch (Cur.Text)
        {
            case "+=":
            case "-=":
            case "*=":
            case "/=":
            case "%=":
            case "|=":
            case "&=":
            case "^=":
            case "<<=":
            case "=":
                return Cur.Text;
            case ">":
                if (PeekAt(1).Is(">") && PeekAt(2).Is("=") && Touching(0, 1) && Touching(1, 2))
                {
                    tokenCount = 3;
                    return ">>=";
                }
                break;
        }
        return null;
    }

    /// <summary>
    /// Tokens touch when b starts right after a. This works because '&gt;' and '=' are one
    /// character each.
    /// </summary>
    private bool Touching(int a, int b) =>
        PeekAt(b).Position == PeekAt(a).Position + 1;

    public Expr ParseExpression() => ParseTernary();

    private Expr ParseTernary()
    {
        var condition = ParseBinary(0);
        if (AtPunct("?"))
        {
            var q = Next();
            // The middle of '?:' is enclosed by '?' and ':', so both flags are cleared there; the
            // part after ':' keeps the surrounding settings.
            bool saveGreater = _noGreater;
            bool saveBitOr = _noBitOr;
            _noGreater = false;
            _noBitOr = false;
            var whenTrue = ParseTernary();
            _noGreater = saveGreater;
            _noBitOr = saveBitOr;
            Expect(":");
            var whenFalse = ParseTernary();
            return new TernaryExpr(condition, whenTrue, whenFalse) { Line = q.Line, Column = q.Column };
        }
        return condition;
    }

    /// <summary>Combines adjacent `&gt;` `&gt;` into `&gt;&gt;` and adjacent
    /// `&gt;` `=` into `&gt;=`. A `&gt;` is no operator inside a template-argument
    /// list, and `|` is none inside a match pattern.</summary>
    private string? PeekBinaryOperator(out int tokenCount)
    {
        // Any punctuation other than these is returned as is. ParseBinary decides whether it is an
        // operator at the current level, and a non-operator ends the expression.
        tokenCount = 1;
        if (Cur.Kind != TokenKind.Punct) return null;
        switch (Cur.Text)
        {
            case ">" when _noGreater:
                return null;
            case ">":
                if (PeekAt(1).Is(">") && Touching(0, 1))
                {
                    // `>> =` at adjacent positions would be `>>=`, but that
                    // only arises outside expressions.
                    if (PeekAt(2).Is("=") && Touching(1, 2)) return null;
                    tokenCount = 2;
                    return ">>";
                }
                if (PeekAt(1).Is("=") && Touching(0, 1) && !PeekAt(2).Is("="))
                {
                    tokenCount = 2;
                    return ">=";
                }
                break;
        }
        if (Cur.Text == "|" && _noBitOr) return null;
        return Cur.Text;
    }

    private Expr ParseBinary(int level)
    {
        // Precedence climbing over Levels, loosest first, with each level left-associative: '1 + 2
        // * 3 - 4' parses as ((1 + (2 * 3)) - 4).
        if (level >= Levels.Length) return ParseUnary();
        var left = ParseBinary(level + 1);
        while (true)
        {
            string? op = PeekBinaryOperator(out int tokenCount);
            if (op is null || Array.IndexOf(Levels[level], op) < 0) return left;
            var token = Cur;
            for (int i = 0; i < tokenCount; i++) Next();
            var right = ParseBinary(level + 1);
            left = new BinaryExpr(op, left, right) { Line = token.Line, Column = token.Column };
        }
    }

    private Expr ParseUnary()
    {
        // Prefix operators nest right to left, so '-~x' is -(~x).
        if (Cur.Kind == TokenKind.Punct && Cur.Text is "-" or "+" or "!" or "~")
        {
            var token = Next();
            var expr = ParseUnary();
            return new UnaryExpr(token.Text, expr) { Line = token.Line, Column = token.Column };
        }
        return ParsePostfix(ParsePrimary());
    }

    private Expr ParsePostfix(Expr expr)
    {
        while (true)
        {
            var token = Cur;
            // Postfix forms chain left to right, as in 'a.b[0].c(1)'.
            if (AtPunct(".") && PeekAt(1).Kind == TokenKind.Ident)
            {
                Next();
                expr = new MemberExpr(expr, Next().Text) { Line = token.Line, Column = token.Column };
            }
            else if (AtPunct("[") && !AtAttributeStart())
            {
                Next();
                bool saveGreater = _noGreater;
                bool saveBitOr = _noBitOr;
                _noGreater = false;
                _noBitOr = false;
                var index = ParseExpression();
                _noGreater = saveGreater;
                _noBitOr = saveBitOr;
                Expect("]");
                expr = new IndexExpr(expr, index) { Line = token.Line, Column = token.Column };
            }
            else if (AtPunct("(") && expr is PathExpr or MemberExpr or TypeExpr)
            {
                Next();
                bool saveGreater = _noGreater;
                bool saveBitOr = _noBitOr;
                _noGreater = false;
                _noBitOr = false;
                var args = new List<Expr>();
                while (!AtPunct(")"))
                {
                    args.Add(ParseExpression());
                    if (!Eat(",")) break;
                }
                _noGreater = saveGreater;
                _noBitOr = saveBitOr;
                Expect(")");
                expr = new CallExpr(expr, args) { Line = token.Line, Column = token.Column };
            }
            else break;
        }
        return expr;
    }

    private Expr ParsePrimary()
    {
        var token = Cur;
        switch (token.Kind)
        {
            case TokenKind.Integer:
                Next();
                return new LiteralExpr(Value.FromInt(token.IntValue, token.Unsigned))
                    { Line = token.Line, Column = token.Column };
            case TokenKind.Float:
                Next();
                return new LiteralExpr(Value.FromFloat(token.FloatValue))
                    { Line = token.Line, Column = token.Column };
            case TokenKind.String:
                Next();
                return new LiteralExpr(Value.FromString(token.StringValue))
                    { Line = token.Line, Column = token.Column };
            case TokenKind.Char:
                Next();
                return new LiteralExpr(Value.FromChar((int)token.IntValue))
                    { Line = token.Line, Column = token.Column };
            case TokenKind.Punct when token.Text == "$":
                Next();
                return new CursorExpr { Line = token.Line, Column = token.Column };
            case TokenKind.Punct when token.Text == "(":
                Next();
                bool saveGreater = _noGreater;
                bool saveBitOr = _noBitOr;
                _noGreater = false;
                _noBitOr = false;
                var inner = ParseExpression();
                _noGreater = saveGreater;
                _noBitOr = saveBitOr;
                Expect(")");
                // A parenthesised expression is returned as is.
                return inner;
            case TokenKind.Ident:
                return ParseIdentifierExpression();
        }
        throw Error("unexpected '" + Describe(token) + "'");
    }

    private Expr ParseIdentifierExpression()
    {
        var token = Cur;
        switch (token.Text)
        {
            case "true" or "false":
                Next();
                return new LiteralExpr(Value.FromBool(token.Text == "true"))
                    { Line = token.Line, Column = token.Column };
            // The operand is tried as an expression and, failing that, as a type. 'sizeof(be u32)'
            // doesn't parse as an expression, so it becomes a TypeRef.
            case "sizeof" or "addressof" or "typenameof" when PeekAt(1).Is("("):
                Next();
                Next();
                Expr? sizeExpr = null;
                TypeRef? sizeType = null;
                int save = _pos;
                try
                {
                    sizeExpr = ParseExpression();
                    if (!AtPunct(")")) throw Error("expected ')'");
                }
                catch (HexpatException)
                {
                    _pos = save;
                    sizeExpr = null;
                    sizeType = ParseTypeRef() ?? throw Error("expected a value or type in " + token.Text + "()");
                }
                Expect(")");
                return new IntrinsicExpr(token.Text, sizeType, sizeExpr)
                    { Line = token.Line, Column = token.Column };
        }
        // A name, possibly scoped and possibly with template arguments.
        var path = new List<string> { Next().Text };
        while (AtPunct("::") && PeekAt(1).Kind == TokenKind.Ident)
        {
            Next();
            path.Add(Next().Text);
        }
        // 'Name<...>' is a template call only if '(' follows the arguments; otherwise the position
        // is restored and '<' stays a comparison.
        if (AtPunct("<") && !_noGreater)
        {
            int s = _pos;
            var args = new List<Expr>();
            if (TryParseTemplateArgs(args) && AtPunct("("))
            {
                var type = new TypeRef { Path = path, TemplateArgs = args, Line = token.Line, Column = token.Column };
                return new TypeExpr(type) { Line = token.Line, Column = token.Column };
            }
            _pos = s;
        }
        return new PathExpr(path) { Line = token.Line, Column = token.Column };
    }

    /// <summary>Keywords that are never taken as a type or a declared name.</summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
    {
        "struct", "union", "enum", "bitfield", "using", "namespace", "fn",
        "if", "else", "while", "for", "match", "break", "continue", "return",
        "in", "out", "sizeof", "addressof", "typenameof", "true", "false",
        "padding", "ref", "try", "catch",
    };

    /// <summary>Binary operator precedence levels, tightest last.</summary>
    private static readonly string[][] Levels = new[]
    {
        new[] { "||" },
        new[] { "^^" },
        new[] { "&&" },
        new[] { "==", "!=" },
        new[] { "<", ">", "<=", ">=" },
        new[] { "|" },
        new[] { "^" },
        new[] { "&" },
        new[] { "<<", ">>" },
        new[] { "+", "-" },
        new[] { "*", "/", "%" },
    };
}
