// Stand-in for the Phoenix compiler's C front end (part of the `cl` stand-in): reads the output of
// Debian's cpp, with its line markers, and parses the C subset that scaffolds use into a small tree.
using System;
using System.Collections.Generic;
using System.Text;

namespace Phx.StandIn
{
    class CompileError : Exception
    {
        public CompileError(string file, int line, string message) : base(file + "(" + line + "): error: " + message) { }
    }

    class Token
    {
        public string Kind, Text, File;   // Kind: id, number, string, punct, eof
        public int Value, Line;
    }

    /// <summary>
    /// A node of the tree. Kind is a statement (block, decl, expr, if, while, do, for, return, break,
    /// continue, function) or an expression (number, string, id, call, index, unary, binary, assign,
    /// increment); Text holds a name or an operator, Type a declared type written as a string of
    /// i (int), c (char), v (void), p (pointer to) and a (array of), e.g. "pc" for char*.
    /// </summary>
    class Node
    {
        public string Kind, Text, Type, File;
        public int Value, Line;
        public List<Node> Kids = new List<Node>();
    }

    class CParser
    {
        static readonly string[] Punctuators = { "<<=", ">>=", "==", "!=", "<=", ">=", "&&", "||", "++", "--", "+=", "-=", "*=",
            "/=", "%=", "&=", "|=", "^=", "<<", ">>", "->" };
        static readonly string[] TypeWords = { "int", "char", "void", "short", "long", "signed", "unsigned", "const", "volatile",
            "static", "extern", "register", "auto", "inline" };
        static readonly string[] AssignOps = { "=", "+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=", "<<=", ">>=" };

        private readonly List<Token> tokens = new List<Token>();
        private int pos;

        public CParser(string text)
        {
            int i = 0, line = 1;
            string file = null;
            bool lineStart = true;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '\n') { line++; i++; lineStart = true; continue; }
                if (char.IsWhiteSpace(c)) { i++; continue; }
                int end = text.IndexOf('\n', i);
                if (end < 0) end = text.Length;
                if (c == '#' && lineStart)
                {
                    // cpp's line marker: # <line of the next line> "<file>" <flags>
                    string[] parts = text.Substring(i + 1, end - i - 1).Trim().Split(' ');
                    int n;
                    if (int.TryParse(parts[0], out n)) { line = n - 1; if (parts.Length > 1) file = parts[1].Trim('"'); }
                    i = end;
                    continue;
                }
                lineStart = false;
                Token t = new Token { Line = line, File = file };
                int start = i;
                if (char.IsLetter(c) || c == '_')
                {
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                    t.Kind = "id";
                    t.Text = text.Substring(start, i - start);
                }
                else if (char.IsDigit(c))
                {
                    while (i < text.Length && char.IsLetterOrDigit(text[i])) i++;
                    string s = text.Substring(start, i - start).ToLower().TrimEnd('u', 'l');
                    t.Kind = "number";
                    // Integer literals lose their u and l suffixes and become a 32-bit int, and
                    // there are no floating literals, so 1.5 lexes as 1, '.', 5, unlike C.
                    t.Value = s.StartsWith("0x") ? Convert.ToInt32(s.Substring(2), 16) : s.Length > 1 && s[0] == '0' ? Convert.ToInt32(s, 8) : int.Parse(s);
                }
                else if (c == '"' || c == '\'')
                {
                    StringBuilder sb = new StringBuilder();
                    for (i++; i < end && text[i] != c; )
                        sb.Append(Escaped(text, ref i));
                    if (i >= end) throw new CompileError(file, line, "unterminated literal");
                    i++;
                    t.Kind = c == '"' ? "string" : "number";
                    t.Text = sb.ToString();
                    if (c == '\'') t.Value = t.Text.Length > 0 ? t.Text[0] : 0;
                }
                else
                {
                    t.Kind = "punct";
                    t.Text = Array.Find(Punctuators, p => string.CompareOrdinal(text, i, p, 0, p.Length) == 0) ?? c.ToString();
                    i += t.Text.Length;
                }
                tokens.Add(t);
            }
            tokens.Add(new Token { Kind = "eof", Text = "", Line = line, File = file });
        }

        static char Escaped(string text, ref int i)
        {
            char c = text[i++];
            if (c != '\\') return c;
            c = text[i++];
            int n = "01234567".IndexOf(c);
            if (n >= 0)
            {
                for (int k = 0; k < 2 && "01234567".IndexOf(text[i]) >= 0; k++) n = n * 8 + (text[i++] - '0');
                return (char)n;
            }
            if (c == 'x')
            {
                int start = i;
                while (Uri.IsHexDigit(text[i])) i++;
                return (char)Convert.ToInt32(text.Substring(start, i - start), 16);
            }
            int e = "ntrabfv".IndexOf(c);
            return e >= 0 ? "\n\t\r\a\b\f\v"[e] : c;
        }

        Token Peek(int ahead = 0) { return tokens[Math.Min(pos + ahead, tokens.Count - 1)]; }
        Token Next() { return tokens[pos < tokens.Count - 1 ? pos++ : pos]; }
        CompileError Error(string message) { return new CompileError(Peek().File, Peek().Line, message + " at '" + Peek().Text + "'"); }
        bool Is(string text, int ahead = 0) { Token t = Peek(ahead); return t.Kind != "string" && t.Text == text; }
        bool Accept(string text) { if (!Is(text)) return false; Next(); return true; }
        void Expect(string text) { if (!Accept(text)) throw Error("'" + text + "' expected"); }
        bool IsTypeStart(int ahead = 0) { return Peek(ahead).Kind == "id" && Array.IndexOf(TypeWords, Peek(ahead).Text) >= 0; }
        Node Make(string kind, string text, params Node[] kids)
        {
            Node n = new Node { Kind = kind, Text = text, Line = Peek().Line, File = Peek().File };
            if (kids.Length > 0 && kids[0] != null) { n.Line = kids[0].Line; n.File = kids[0].File; }
            n.Kids.AddRange(kids);
            return n;
        }

        /// <summary>The function definitions of the file; prototypes are skipped.</summary>
        public List<Node> ParseUnit()
        {
            List<Node> functions = new List<Node>();
            while (Peek().Kind != "eof")
            {
                if (Accept(";")) continue;
                Node f = Make("function", null);
                string type;
                f.Text = ParseDeclarator(ParseBaseType(), out type);
                f.Type = type;
                // At file scope only function definitions and prototypes are read: a global
                // variable stops here, and typedef or struct earlier with "type expected", where C
                // accepts them.
                if (!Accept("(")) throw Error("only functions can be defined at file scope");
                if (!Accept(")"))
                {
                    if (Is("void") && Is(")", 1)) Next();
                    else do
                    {
                        Node p = Make("decl", ParseDeclarator(ParseBaseType(), out type));
                        p.Type = type[0] == 'a' ? "p" + type.Substring(1) : type;
                        f.Kids.Add(p);
                    } while (Accept(","));
                    Expect(")");
                }
                if (Is("{")) { f.Kids.Add(ParseStatement()); functions.Add(f); }
                else Expect(";");
            }
            return functions;
        }

        string ParseBaseType()
        {
            string type = null;
            while (IsTypeStart())
            {
                string word = Next().Text;
                // short, long, signed and unsigned all fold into i, so sizes and signedness are
                // not told apart as in C; float, double, struct, union and enum are not type
                // words.
                if (word == "char" || word == "void") type = word.Substring(0, 1);
                else if (type == null && word != "const" && word != "volatile" && word != "static" && word != "extern") type = "i";
            }
            if (type == null) throw Error("type expected");
            return type;
        }

        string ParseDeclarator(string baseType, out string type)
        {
            type = baseType;
            while (Accept("*")) { type = "p" + type; while (Accept("const") || Accept("volatile")) { } }
            if (Peek().Kind != "id") throw Error("name expected");
            string name = Next().Text;
            while (Accept("["))
            {
                // The array bound is parsed and dropped, so the type keeps only 'a', not the
                // length C keeps.
                if (!Accept("]")) { ParseExpression(); Expect("]"); }
                type = "a" + type;
            }
            return name;
        }

        Node ParseStatement()
        {
            Node n = Make(null, null);
            if (Peek().Kind == "string") n.Text = "";
            else n.Text = Peek().Text;
            switch (n.Text)
            {
                case "{":
                    Next();
                    n.Kind = "block";
                    while (!Accept("}"))
                    {
                        if (Peek().Kind == "eof") throw Error("'}' expected");
                        n.Kids.Add(ParseStatement());
                    }
                    return n;
                case ";":
                    Next();
                    n.Kind = "block";
                    return n;
                case "if":
                case "while":
                    Next();
                    n.Kind = n.Text;
                    Expect("(");
                    n.Kids.Add(ParseExpression());
                    Expect(")");
                    n.Kids.Add(ParseStatement());
                    if (n.Kind == "if") n.Kids.Add(Accept("else") ? ParseStatement() : null);
                    return n;
                case "do":
                    Next();
                    n.Kind = "do";
                    n.Kids.Add(ParseStatement());
                    Expect("while");
                    Expect("(");
                    n.Kids.Add(ParseExpression());
                    Expect(")");
                    Expect(";");
                    return n;
                case "for":
                    Next();
                    n.Kind = "for";
                    Expect("(");
                    n.Kids.Add(Is(";") ? ParseStatement() : IsTypeStart() ? ParseStatement() : Make("expr", null, ParseExpression()));
                    if (n.Kids[0].Kind == "expr") Expect(";");
                    n.Kids.Add(Is(";") ? null : ParseExpression());
                    Expect(";");
                    n.Kids.Add(Is(")") ? null : ParseExpression());
                    Expect(")");
                    n.Kids.Add(ParseStatement());
                    return n;
                case "return":
                    Next();
                    n.Kind = "return";
                    if (!Is(";")) n.Kids.Add(ParseExpression());
                    Expect(";");
                    return n;
                case "break":
                case "continue":
                    Next();
                    n.Kind = n.Text;
                    Expect(";");
                    return n;
            }
            if (IsTypeStart())
            {
                // A declaration: one decl node per declarator, with its initializer as kid.
                n.Kind = "block";
                string baseType = ParseBaseType();
                do
                {
                    string type;
                    Node d = Make("decl", ParseDeclarator(baseType, out type));
                    d.Type = type;
                    if (Accept("=")) d.Kids.Add(ParseAssign());
                    n.Kids.Add(d);
                } while (Accept(","));
                Expect(";");
                return n;
            }
            n = Make("expr", null, ParseExpression());
            Expect(";");
            return n;
        }

        /// <summary>
        /// Unlike C there is no comma operator, so "a, b;" is a syntax error; commas only separate
        /// arguments, parameters and declarators.
        /// </summary>
        Node ParseExpression() { return ParseAssign(); }

        Node ParseAssign()
        {
            // Unlike C there is no ?: operator: '?' has precedence 0, so parsing stops before it.
            Node left = ParseBinary(1);
            if (Peek().Kind == "punct" && Array.IndexOf(AssignOps, Peek().Text) >= 0)
                return Make("assign", Next().Text, left, ParseAssign());
            return left;
        }

        static int Precedence(string op)
        {
            switch (op)
            {
                case "||": return 1;
                case "&&": return 2;
                case "|": return 3;
                case "^": return 4;
                case "&": return 5;
                case "==": case "!=": return 6;
                case "<": case "<=": case ">": case ">=": return 7;
                case "<<": case ">>": return 8;
                case "+": case "-": return 9;
                case "*": case "/": case "%": return 10;
                default: return 0;
            }
        }

        Node ParseBinary(int min)
        {
            Node left = ParseUnary();
            while (true)
            {
                int p = Peek().Kind == "punct" ? Precedence(Peek().Text) : 0;
                if (p == 0 || p < min) return left;
                string op = Next().Text;
                left = Make("binary", op, left, ParseBinary(p + 1));
            }
        }

        Node ParseUnary()
        {
            Token t = Peek();
            if (t.Kind == "punct" && "-!~*&+".Contains(t.Text) && t.Text.Length == 1)
            {
                Next();
                return Make("unary", t.Text, ParseUnary());
            }
            if (Is("++") || Is("--"))
            {
                Next();
                Node n = Make("increment", t.Text, ParseUnary());
                n.Value = 1;   // prefix
                return n;
            }
            // Unlike C, where (char)300 gives 44, the value passes through unchanged.
            if (Is("(") && IsTypeStart(1))
            {
                // A cast: the subset has only int-sized values, so it is dropped.
                Next();
                ParseBaseType();
                while (Accept("*")) { }
                Expect(")");
                return ParseUnary();
            }
            return ParsePostfix();
        }

        Node ParsePostfix()
        {
            Node e = ParsePrimary();
            while (true)
            {
                if (Accept("["))
                {
                    e = Make("index", null, e, ParseExpression());
                    Expect("]");
                }
                else if (e.Kind == "id" && Accept("("))
                {
                    e.Kind = "call";
                    if (!Accept(")"))
                    {
                        do e.Kids.Add(ParseAssign()); while (Accept(","));
                        Expect(")");
                    }
                }
                else if (Is("++") || Is("--"))
                    e = Make("increment", Next().Text, e);
                else
                    return e;
            }
        }

        Node ParsePrimary()
        {
            Token t = Peek();
            Node n = Make(t.Kind, t.Text);
            if (t.Kind == "number") { Next(); n.Value = t.Value; return n; }
            if (t.Kind == "string")
            {
                // Adjacent literals are one string.
                StringBuilder sb = new StringBuilder();
                while (Peek().Kind == "string") sb.Append(Next().Text);
                n.Text = sb.ToString();
                return n;
            }
            if (t.Kind == "id" && !IsTypeStart()) { Next(); return n; }
            if (Accept("("))
            {
                n = ParseExpression();
                Expect(")");
                return n;
            }
            throw Error("expression expected");
        }
    }
}
