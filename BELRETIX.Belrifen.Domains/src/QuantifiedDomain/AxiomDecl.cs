/*
 * Turns the three-string form of an axiom into parsed expressions through a single shared
 * ExpressionParser instance. The constructor parses the formula, then the comma-separated typed
 * symbols into bound variables, their argument and return types and a symbol table, then the
 * trigger patterns into groups of typed terms. Every parsed term and the formula pass through
 * ExprGetter.changeDerefToArrayRead, so all of them use the same array-read representation.
 */
using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// Raw text of one axiom: Symbols such as "a:int, b:int", Patterns such as "{{t1:type,
    /// t2:type};{t3:type}}", and the formula itself.
    /// </summary>
    public class AxiomStr
    {
        public String Symbols
        { get; set; }
        public String Patterns
        { get; set; }
        public String Axiom
        { get; set; }
    }

    public class AxiomDecl
    {
        public Expr Axiom
        { get; set; }
        /// <summary>
        /// One inner list for each semicolon-separated group, holding that group's terms in their
        /// written order.
        /// </summary>
        public List<List<Expr>> Patterns
        { get; set; }
        /// <summary>
        /// Dictionary.Add throws if a term compares equal to one already added from any group.
        /// </summary>
        public Dictionary<Expr, Types> PatternTypes
        { get; set; }
        public List<Variable> Bound
        { get; set; }
        /// <summary>
        /// For each symbol, VarRet holds the type after the last "-&gt;", and VarArg holds the
        /// types before it, which is an empty list for a plain "x:int".
        /// </summary>
        public Dictionary<Expr, Types> VarRet
        { get; set; }
        public Dictionary<Expr, List<Types>> VarArg
        { get; set; }
        public Dictionary<Expr, ProgramType> SymbolTable
        { get { return symbolTable; } }

        ExpressionParser parser;
        Dictionary<Expr, ProgramType> symbolTable;

        /// <summary>
        /// All three strings must be non-null, and Patterns must begin with '{' and end with '}',
        /// or parsing throws.
        /// </summary>
        public AxiomDecl(AxiomStr s)
        {
            parser = ExpressionParser.GetInstance();
            symbolTable = new Dictionary<Expr, ProgramType>();
            initAxiom(s.Axiom);
            initBoundVars(s.Symbols);
            initPatterns(s.Patterns);
        }

        void initPatterns(string pStr)
        {
            // On an empty string the pStr[0] index throws before the brace check can report the
            // missing braces.
            if (pStr[0] != '{' || pStr[pStr.Length - 1] != '}')
                throw new Exception("Pattern missing enclosing braces");
            Patterns = new List<List<Expr>>();
            PatternTypes = new Dictionary<Expr, Types>();
            // For example, "{{(a _min b):int}}" becomes "{(a _min b):int}", which gives one group,
            // while "{}" becomes "" and leaves Patterns empty.
            pStr = pStr.Substring(1, pStr.Length - 2).Trim();
            var parts = pStr.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var tPStr in parts)
                Patterns.Add(getPattern(tPStr.Trim()));
        }

        List<Expr> getPattern(string pStr)
        {
            if (pStr[0] != '{' || pStr[pStr.Length - 1] != '}')
                throw new Exception("Pattern missing enclosing braces");
            var pattern = new List<Expr>();
            pStr = pStr.Substring(1, pStr.Length - 2).Trim();
            foreach (var t in pStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A term such as "(x ~> y):bool" splits into "(x ~> y)" and the type name "bool".
                var vT = t.Split(':');
                var v = ExprGetter.changeDerefToArrayRead(parser.Parse(vT[0].Trim()));
                pattern.Add(v);
                PatternTypes.Add(v, getType(vT[1].Trim()));
            }
            return pattern;
        }

        void initBoundVars(string vStr)
        {
            Bound = new List<Variable>();
            VarRet = new Dictionary<Expr, Types>();
            VarArg = new Dictionary<Expr, List<Types>>();
            foreach (var v in vStr.Split(','))
            {
                var parts = v.Split(':');
                var vExpr = parser.Parse(parts[0].Trim());
                if (vExpr is Variable)
                    Bound.Add(vExpr as Variable);
                // For "f:int->bool" this yields ["int", "bool"]: the loop stores "int" as an
                // argument type and stops with i at the last index, so "bool" becomes the return
                // type.
                var retType = parts[1].Trim().Split(new string[] { "->" }, StringSplitOptions.None);
                int i = 0;
                var argTypes = new List<Types>();
                for (; i < retType.Length - 1; ++i)
                    argTypes.Add(getType(retType[i].Trim()));
                VarArg.Add(vExpr, argTypes);
                VarRet.Add(vExpr, getType(retType[i].Trim()));
                addToSymbolTable(vExpr, VarArg[vExpr], VarRet[vExpr]);
            }
        }

        /// <summary>
        /// Only zero-argument symbols of type int or bool get a symbol-table entry, and a repeated
        /// symbol makes Dictionary.Add throw.
        /// </summary>
        void addToSymbolTable(Expr v, List<Types> args, Types ret)
        {
            v = ExprGetter.changeDerefToArrayRead(v);
            if (args.Count == 0)
            {
                switch (ret)
                {
                    case Types.Int:
                        symbolTable.Add(v, ProgramType.Int);
                        break;
                    case Types.Bool:
                        symbolTable.Add(v, ProgramType.Boolean);
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
            else if (args.Count == 1)
            {
                // A symbol with exactly one argument type stops construction here.
                throw new Exception("Unreachable");
            }
        }

        /// <summary>
        /// Accepts only "int" and "bool"; any other type name throws NotImplementedException.
        /// </summary>
        Types getType(string t)
        {
            switch (t)
            {
                case "int":
                    return Types.Int;
                case "bool":
                    return Types.Bool;
                default:
                    throw new NotImplementedException();
            }
        }

        void initAxiom(string aStr)
        { Axiom = ExprGetter.changeDerefToArrayRead(parser.Parse(aStr)); }
    }
}
