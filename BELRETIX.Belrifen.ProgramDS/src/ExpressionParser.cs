/*
 * Turns fully bracketed text such as "((_a [] _k) == 0)" into expression objects, and expressions
 * back into text. Parse starts a recursive walk: getOpAndOperands strips one pair of brackets,
 * getAllTokens splits the inside at top-level whitespace, and each operand string is parsed again
 * until only atoms remain. Atoms become constants or variables through isConstant. Operators are
 * looked up in a table filled once when the shared instance is built, and ExpressionFactory builds
 * every result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BELRETIX.Belrifen.ProgramDS
{
    public class ExpressionParser 
    {
        /// <summary>
        /// Shared instance, created on the first GetInstance call and reused by every later call.
        /// </summary>
        private static ExpressionParser parserInstance = null;     
        /// <summary>
        /// Maps exact token text to its operator. Lookup is by whole token, so "skl", "skl'" and
        /// "skl''" are separate keys, and "!" never matches "!=" or "!~&gt;".
        /// </summary>
        private Dictionary<String, Operator> KnownOperators;

        /// <summary>
        /// Reachable only through GetInstance; registers every supported token against an operator
        /// object taken from the OperatorsFactory singleton.
        /// </summary>
        private ExpressionParser()
        {
            KnownOperators = new Dictionary<string, Operator>();
           OperatorsFactory  opFactory = OperatorsFactory.GetInstance();
            AddKnownOperator("!", opFactory.NegOp);
            AddKnownOperator("&&", opFactory.AndOp);
            AddKnownOperator("||", opFactory.OrOp);
            AddKnownOperator("=>", opFactory.ImpliesOp);
            AddKnownOperator("<=>", opFactory.IffOp);
            AddKnownOperator("+", opFactory.AddOp);
            AddKnownOperator("-", opFactory.SubOp);
            AddKnownOperator("*", opFactory.MulOp);
           AddKnownOperator("==", opFactory.EqualsOp);            
            AddKnownOperator("!=", opFactory.NotEqualsOp);
            AddKnownOperator("<", opFactory.LessThanOp);
            AddKnownOperator(">", opFactory.GreaterThanOp);
            AddKnownOperator("<=", opFactory.LessEqualsOp);
            AddKnownOperator(">=", opFactory.GreaterEqualsOp);
            AddKnownOperator("[]", opFactory.ArrayAccessOp);
            AddKnownOperator("sel", opFactory.ArrayReadOp);
            AddKnownOperator("upd", opFactory.ArrayWriteOp);
            AddKnownOperator("->", opFactory.FieldAccessOp);
            

            AddKnownOperator("~>", opFactory.ReachOp);
            AddKnownOperator("!~>", opFactory.NotReachOp);
            AddKnownOperator("+~>", opFactory.StepReachOp);

            AddKnownOperator("skl", opFactory.SkolemOp);
            AddKnownOperator("skl'", opFactory.Skolem1Op);
            AddKnownOperator("skl''", opFactory.Skolem2Op);

            AddKnownOperator("_min", opFactory.MinOp);
            AddKnownOperator("_max", opFactory.MaxOp);

            AddKnownOperator("forall", opFactory.UniversalOp);
            AddKnownOperator("exists", opFactory.ExistentialOp);
            AddKnownOperator(":pat", opFactory.QuantPatternOp);
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the token is already registered, so each
        /// token maps to exactly one operator; callers can still add tokens after construction.
        /// </summary>
        public void AddKnownOperator(String opStr, Operator op)
        {
            KnownOperators.Add(opStr, op);
        }

        static public ExpressionParser GetInstance()
        {
            if (parserInstance == null)
                parserInstance = new ExpressionParser();

            return parserInstance;
        }
        public Expr Parse(String p)
        {
            return getExprFromComponents(p);
        }

        /// <summary>
        /// An atom with no operator becomes an int, bool or string constant, or otherwise a
        /// variable named by its raw text. A compound becomes the looked-up operator applied to its
        /// recursively parsed operands. An unknown operator or bad bracketing throws.
        /// </summary>
        private Expr getExprFromComponents(String bracExprStr) 
        {
            String opStr;
            List<String> operandStrs;
            ExpressionFactory exprFactory = ExpressionFactory.GetInstance();
            getOpAndOperands(bracExprStr, out opStr, out operandStrs);

            if ( opStr == null)
            {
                if (operandStrs.Count != 1)
                    throw new Exception("Atomic value with more than one operand");

                Type constType;
                object constant;
                // For example "42" gives int 42, "TRUE" gives true and "'ab'" gives the string ab,
                // while "_k" is not a constant and falls through to the variable branch.
                if (isConstant(operandStrs[0], out constType, out constant))
                {
                    if (constType.Equals(typeof(int)))
                    {
                        int? value = constant as int?;
                        if (value == null)
                            throw new Exception("Value missing");
                        return exprFactory.GetConstant(value.Value);
                    }
                    else if (constType.Equals(typeof(bool)))
                    {
                        bool? value = constant as bool?;
                        if (value == null)
                            throw new Exception("Value missing");
                        return exprFactory.GetConstant(value.Value);
                    }
                    else if (constType.Equals(typeof(string)))
                    {
                        return exprFactory.GetConstant((string)constant);
                    }
                    else throw new Exception("Invalid type for constant");
                }
                else 
                {
                    // its a variable
                    return exprFactory.GetVariable(operandStrs[0]);
                }
            }
            else
            {
                // Checked first so that an unknown token is reported by name rather than as a
                // missing-key error.
                if (!KnownOperators.ContainsKey(opStr))
                    throw new Exception("Operator not recognized: " + opStr);

                Operator op = KnownOperators[opStr];

                // Operands are parsed left to right and passed on in written order, so "(a && b &&
                // c)" yields one && over three operands rather than nested pairs.
                List<Expr> operands = operandStrs.ConvertAll<Expr>(getExprFromComponents);
                return exprFactory.GetCompoundExpr(op,operands);
            }
        }

        /// <summary>
        /// Splits one bracketed level into its operator and operand strings. Unbracketed text is
        /// accepted as a lone atom with a null operator if validConstantOrVariable allows it.
        /// Expects a non-empty string.
        /// </summary>
        private void getOpAndOperands(String bracExprStr, out String opStr, out List<String> operandStrs) 
        {
            if (bracExprStr[0] != '(' || bracExprStr[bracExprStr.Length - 1] != ')')
            {
                if (validConstantOrVariable(bracExprStr))
                {
                    opStr = null;
                    operandStrs = new List<string>();
                    operandStrs.Add(bracExprStr);
                    return;
                }
                else
                    throw new Exception("Not properly bracketted");
            }

            String exprStr = bracExprStr.Substring(1, bracExprStr.Length - 2);
            List<String> tokens = getAllTokens(exprStr);
            // Infix text like "a == b" has an odd token count and starts with an operand, while
            // prefix text like "! x" has an even count and starts with the operator. Tokens then
            // alternate, so "(_a [] _k)" gives operands _a and _k with operator [], and "(x)"
            // gives one operand with no operator, which is parsed as an atom.
            bool isOperand = tokens.Count % 2 != 0; //odd number means operand, even means operator
            
            String mainOpStr = null;
            List<String> mainOperandStrs = new List<String>();
            for (int i = 0; i < tokens.Count; i++, isOperand = !isOperand)
            {
                if (isOperand)
                    mainOperandStrs.Add(tokens[i]);
                else
                    if (mainOpStr != null)
                    {
                        // Every operator position must hold the same token, so "(a && b || c)"
                        // throws and mixed operators need their own brackets.
                        if (mainOpStr != tokens[i])
                            throw new Exception("Mismatched operator");
                    }
                    else
                        mainOpStr = tokens[i];
            }

            opStr = mainOpStr;
            operandStrs = mainOperandStrs;
        }

        /// <summary>
        /// Splits text at whitespace outside any brackets, so "(_a [] _k) == 0" gives "(_a [] _k)",
        /// "==" and "0". Letting i reach parseStr.Length emits the final token, and a ')' with no
        /// open '(' throws.
        /// </summary>
        private List<String> getAllTokens(String parseStr)
        {
            List<String> components = new List<String>();
            int numOpenBrackets = 0;
            int lastTokenEnd = 0;
            int i = 0;
            while (i <= parseStr.Length)
            {
                if ((i == parseStr.Length || Char.IsWhiteSpace(parseStr[i])) && numOpenBrackets == 0)
                {
                    String compStr = parseStr.Substring(lastTokenEnd, i - lastTokenEnd);
                    components.Add(compStr);
                    // The whitespace run is skipped in place and the loop falls through, so the
                    // first character of the next token is still checked below if it is a bracket.
                    if (i != parseStr.Length)
                        while (i < parseStr.Length && Char.IsWhiteSpace(parseStr[i])) i++;
                    if (i> parseStr.Length)
                        throw new Exception("Unexpected End of String");
                    lastTokenEnd = i;
                }
                // Stops here so the bracket checks never index past the end.
                if (i == parseStr.Length) break;
                if (parseStr[i] == '(')
                {
                    numOpenBrackets++;
                }
                if (parseStr[i] == ')')
                {
                    if (numOpenBrackets == 0)
                        throw new Exception("Mismatched brackets");
                    numOpenBrackets--;
                }
                i++;
            }

            return components;
        }

        /// <summary>
        /// Accepts quoted text, or text made only of letters, digits, '_', '-' and ':'; the caller
        /// rejects any other unbracketed text.
        /// </summary>
        private bool validConstantOrVariable(String varOrConst)
        {
            if ((varOrConst[0] == '"' && varOrConst[varOrConst.Length - 1] == '"') ||
                (varOrConst[0] == '\'' && varOrConst[varOrConst.Length - 1] == '\'') ||
                (varOrConst.ToCharArray().All(validVarOrConstChar)))
                return true;
            else
                return false;
        }

        private bool validVarOrConstChar(char testChar)
        {
            if (testChar == '_' || testChar == '-' || testChar == ':' || Char.IsLetterOrDigit(testChar))
                return true;
            else
                return false;
        }
    
        /// <summary>
        /// Tries string, then bool, then int readings. A quoted string loses its quotes, and only
        /// the exact spellings true, TRUE, false and FALSE count as booleans.
        /// </summary>
        private bool isConstant(String constStr, out Type constType, out object constant)
        {
            if ((constStr[0] == '"' && constStr[constStr.Length - 1] == '"') ||
                (constStr[0] == '\'' && constStr[constStr.Length - 1] == '\''))
            {
                constType = typeof(String);
                constant = constStr.Substring(1, constStr.Length - 2); // remove quotes, they are not part of the string
                return true;
            }
            else if (constStr.Equals("true") || constStr.Equals("TRUE"))
            {
                constType = typeof(bool);
                constant = true;
                return true;
            }
            else if (constStr.Equals("false") || constStr.Equals("FALSE"))
            {
                constType = typeof(bool);
                constant = false;
                return true;
            }
            else if (constStr.ToCharArray().All(Char.IsDigit))
            {
                constType = typeof(int);
                // Int32.Parse throws OverflowException for digit runs outside the int range.
                constant = Int32.Parse(constStr);
                return true;
            }
            else if (constStr[0] == '-' && constStr.Substring(1).ToCharArray().All(Char.IsDigit))
            {
                // A leading minus followed by digits, e.g. "-5", gives a negative int.
                constType = typeof(int);
                constant = Int32.Parse(constStr);
                return true;

            }
                       
            else
            {
                constType = null;
                constant = null;
                return false;
            }
        }

        /// <summary>
        /// Renders an expression as bracketed text, with the operator's own string form between
        /// operands. Bool constants become "(true)" or "(false)", which Parse reads back as
        /// one-operand atoms. String constants and unhandled expression kinds throw.
        /// </summary>
        public String ToString(Expr e)
        {
            if (e is ConstantExpr<bool>)
                return (e as ConstantExpr<bool>).Value ? "(true)" : "(false)"; 
            else if (e is ConstantExpr<int>)
                return (e as ConstantExpr<int>).Value.ToString();
            else if (e is ConstantExpr<String>)
                throw new Exception("string!?");
            else if (e is Variable)
                return (e as Variable).Name;
            else if (e is CompoundExpression)
            {
                List<Expr> args = (e as CompoundExpression).Arguments;
                Operator op = (e as CompoundExpression).Operator;
                String s = "";
                foreach (Expr child in args)
                    s = s + ((s == "") ? "" : " " + op + " ") + ToString(child);
                // A one-argument expression is written in prefix form, giving "(op x)".
                if (args.Count == 1)
                    s = op + " " + s;
                return "(" + s + ")";
            }
            else throw new NotImplementedException();
        }
        /// <summary>
        /// Parses four sample inputs and prints them. The printed result comes from the
        /// expression's own ToString, not from ToString(Expr) above.
        /// </summary>
        public void DoUnitTest()
        {
            List<String> hSegs = new List<String>();
            hSegs.Add("((_a [] _k) == 0)");
            hSegs.Add("(((_a [] _k) == 0) && ((_b [] _k) == 0))");
            hSegs.Add("((_cc == _tl) && (_hd == _pc) && (_tl <= _hd))");
            hSegs.Add("((_a [] _k) != _value)");
            foreach (String seg in hSegs)
            {
                Console.WriteLine("Parsing: " + seg);
                Console.WriteLine("Result: " + Parse(seg));
            }            
        }
    }
}
