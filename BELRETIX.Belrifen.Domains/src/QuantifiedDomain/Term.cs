/*
 * Models one product term of a branch condition, a coefficient times zero or more variables, where
 * a null or empty variable list means a constant. Terms are built from integers and variable
 * lists, or parsed from dotted text such as "3.x.y" with variables looked up through
 * ExpressionFactory. Substitution replaces a variable by an integer, another variable, or a
 * compound expression; the last flattens the expression into a sum of terms and returns one term
 * per combination the enumerator yields. Most operations change the term in place, so callers
 * clone before reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;
/*
 * This module represents the intermediate branch condition terms using Term of the form coeff*product of variables.
 * 
 */
namespace BELRETIX.Belrifen.Domains.QuantifiedDomain.Linear
{
    /// <summary>
    /// Holds a coefficient and a variable list that callers can share, since the list is handed out
    /// and taken in by reference.
    /// </summary>
    public class Term
    {
        public Coefficient Coefficient
        {
            get { return coeff; }
            set { coeff = value; }
        }

        /// <summary>
        /// A null list and an empty list both count as constant, e.g. after parsing "3." or after
        /// every variable is substituted away.
        /// </summary>
        public bool IsConstantTerm
        {
            get { return vars == null || vars.Count == 0; }
        }

        /// <summary>
        /// A known constant of zero or more is true and a known negative one is false (see
        /// IsFalse); an unknown coefficient or any variable makes the term neither.
        /// </summary>
        public bool IsTrue
        {
            get { return IsConstantTerm && this.Coefficient.IsKnown && !(this.Coefficient.IntValue < 0); }
        }
        
        private Coefficient coeff;
        private List<Variable> vars;

        /// <summary>
        /// Returns the live list, so changes a caller makes to it change this term.
        /// </summary>
        public List<Variable> GetVariables
        {
            get { return vars; }
        }

        /// <summary>
        /// Stores the given list itself, not a copy.
        /// </summary>
        public void SetVariables(List<Variable> vars)
        {
            this.vars = vars;
        }

        /// <summary>
        /// Off, so the sanity-check messages in the string constructor are not printed.
        /// </summary>
        private bool debug = false;

        //permit representation of a constant
        public Term(int knownInt)
        {
            vars = null;
            coeff = new Coefficient(knownInt);
        }
        
        //permits representation of a constant times a single variable
        public Term(int knownInt, Variable var)
        {
            vars = new List<Variable>();
            vars.Add(var);
            coeff = new Coefficient(knownInt);
        }

        //permits representation of a constant times a product of variables
        public Term(int knownInt, List<Variable> vars)
        {
            // Keeps the caller's list by reference.
            this.vars = vars;
            coeff = new Coefficient(knownInt);
        }

        //permits representation of a coefficient times a product of variables
        public Term(Coefficient c, List<Variable> vars)
        {
            this.vars = vars;
            coeff = c;
        }
 
        //parses simple terms of the form coeff.var1.var2...
        public Term(String termStr)
        {
            int n;
            // Without a dot the whole text is either an integer ("5" becomes constant 5) or a
            // single variable name ("x" becomes 1.x).
            if (!termStr.Contains("."))
            {
                if (Int32.TryParse(termStr, out n))
                {
                    vars = null;
                    coeff = new Coefficient(n);
                    if (debug)
                        Console.WriteLine("Sanity check: Parsed as single constant: " + DetailedToString());
                }
                else
                {
                    vars = new List<Variable>();
                    vars.Add(ExpressionFactory.GetInstance().GetVariable(termStr) as Variable);
                    coeff = new Coefficient(1);
                    if (debug)
                        Console.WriteLine("Sanity check: Parsed as single variable: " + DetailedToString());
                }

            } 
            else
            {
                // Empty pieces are dropped, so "2..x" parses like "2.x".
                String[] termAr  = termStr.Split(new char[]{'.'}, StringSplitOptions.RemoveEmptyEntries);
                vars = new List<Variable>();
                // A leading integer becomes the coefficient ("3.x.y" gives 3 times x and y);
                // otherwise the coefficient is 1 and every piece is a variable ("x.y" gives
                // 1.x.y).
                if(Int32.TryParse(termAr[0], out n))
                {
                    coeff = new Coefficient(n);
                    for(int i = 1; i < termAr.Length; i++)
                        vars.Add(ExpressionFactory.GetInstance().GetVariable(termAr[i]) as Variable);
                    if (debug)
                        Console.WriteLine("Sanity check: Parsed as factor and multiple vars: " + DetailedToString());

                }
                else
                {
                    coeff = new Coefficient(1);
                    for(int i = 0; i < termAr.Length; i++)
                    {
                        Console.WriteLine("******************************:::"+termAr[i]);
                        vars.Add(ExpressionFactory.GetInstance().GetVariable(termAr[i]) as Variable);
                    }
                    if (debug)
                        Console.WriteLine("Sanity check: Parsed as multiple variables: " + DetailedToString());

                }


            }
        }

        /// <summary>
        /// Calls Negate on the coefficient and returns this same object so it can be used inline,
        /// as the subtraction case below does.
        /// </summary>
        public Term Negate()
        {
            coeff.Negate();
            return this;
        }

        /// <summary>
        /// Multiplies the coefficients and appends the other term's variables, e.g. 2.x into 3.y
        /// gives 6.x.y; when this term has no list it copies the other's rather than sharing it.
        /// </summary>
        public void MultiplyInto(Term term)
        {
            coeff = coeff.MultiplyWith(term.Coefficient);
            if(term.GetVariables != null)
                if (vars != null)
                    vars.AddRange(term.GetVariables);
                else
                    vars = new List<Variable>(term.GetVariables);
        }

        /// <summary>
        /// Copies the variable list so later changes to the clone leave this term's list alone; the
        /// Variable objects themselves are shared.
        /// </summary>
        internal Term Clone()
        {
            Coefficient c = coeff.Clone();
            List<Variable> vs = (vars == null) ? null : new List<Variable>(vars);
            return new Term(c, vs);
        }
       
        /// <summary>
        /// Each occurrence of lv folds rv into the coefficient, e.g. 2.x.x.y with x = 3 gives
        /// coeffNum 9 and the term 18.y; constant terms are left as they are.
        /// </summary>
        public void applySubstitution(Variable lv, int rv)
        {
            if (vars != null)
            {
                int coeffNum = 1;
                List<Variable> newVars = new List<Variable>();
                foreach (Variable v in vars)
                {
                    if (v.Equals(lv))
                        coeffNum *= rv;
                    else
                        newVars.Add(v);
                }
                vars = newVars;
                coeff = coeff.MultiplyWith(new Coefficient(coeffNum));
            }
        }

        /// <summary>
        /// Renames each occurrence of lv to rv, keeping order and count.
        /// </summary>
        public void applySubstitution(Variable lv, Variable rv)
        {
            if (vars != null)
            {
                List<Variable> newVars = new List<Variable>();
                foreach (Variable v in vars)
                {
                    if (v.Equals(lv))
                        newVars.Add(rv);
                    else
                        newVars.Add(v);
                }
                vars = newVars;
            }
        }

        /// <summary>
        /// Expands the product when lv is replaced by the sum of terms of rv; each enumerated list
        /// picks one expression term per occurrence of lv. For 2.x.x.y with x := a+1 the picks give
        /// 2.y.a.a, 2.y.a, 2.y.a and 2.y; like terms are not merged.
        /// </summary>
        public List<Term> applySubstitution(Variable lv, CompoundExpression rv)
        {
            bool foundAny = false;
            List<Variable> vars2 = null;
            List<Term> terms = new List<Term>();
            if (vars != null)
            {
                vars2 = new List<Variable>();
                int numLVFound = 0;
                foreach (Variable v in vars)
                    if (lv.Equals(v))
                        numLVFound++;
                    else
                        vars2.Add(v);
                List<Term> exprTerms = this.termsForCompoundExpression(rv);
                AllPossibleEnumerator<Term> allPossibleCombos = getEnumerator(numLVFound, exprTerms.ToArray());
                Term temp;
                foreach (List<Term> tmList in allPossibleCombos)
                {
                    // Each combination starts from its own copy of the coefficient and the
                    // remaining variables so the resulting terms share nothing.
                    temp = new Term(this.Coefficient.Clone(), new List<Variable>(vars2));
                    foreach (Term t in tmList)
                    {
                        temp.Coefficient = temp.Coefficient.MultiplyWith(t.Coefficient);
                        if (t.vars != null)
                            temp.vars.AddRange(t.vars);
                    }
                    terms.Add(temp);
                    foundAny = true;
                }
            }
            // If the term is constant or the enumerator yields nothing, a single copy of the term
            // with lv removed is returned.
            if(!foundAny)
                terms.Add(new Term(this.Coefficient.Clone(), vars2 == null ? null : new List<Variable>(vars2)));
            return terms;
        }

        /// <summary>
        /// Joins the elements' ToString with delim between them; an empty array gives "".
        /// </summary>
        public string ListToStr<T>(T[] elems, string delim)
        {
            string ret = "";
            for (int i = 0; i < elems.Length; i++)
                ret += (i == 0 ? "" : delim) + elems[i].ToString();
            return ret;
        }

        /// <summary>
        /// Flattens an expression into a sum of terms: a variable becomes 1.v, an int constant a
        /// constant term, + concatenates, - negates the right side's terms and * multiplies each
        /// left term with each right term. For (x+1)*(y-2) this gives x.y, -2.x, y and -2; unary,
        /// ternary and other operators throw.
        /// </summary>
        private List<Term> termsForCompoundExpression(Expr e)
        {
            if (e is Variable)
            {
                List<Variable> t = new List<Variable>();
                t.Add(e as Variable);
                List<Term> ret = new List<Term>();
                ret.Add(new Term(new Coefficient(1), t));
                return ret;
            }
            if (e is ConstantExpr<int>)
            {
                List<Term> ret = new List<Term>();
                ret.Add(new Term(new Coefficient(((e as ConstantExpr<int>).Value)), null));
                return ret;
            }
            if (e is CompoundExpression)
            {
                CompoundExpression ce = e as CompoundExpression;
                if (ce.IsUnaryExpr)
                {
                    throw new Exception("Unknown CE");
                }
                else if (ce.IsBinaryExpr)
                {
                    List<Expr> args = ce.Arguments;
                    List<Term> ret = new List<Term>();
                    if (ce.Operator.Equals(OperatorsFactory.GetInstance().AddOp))
                    {
                        ret.AddRange(termsForCompoundExpression(args[0]));
                        ret.AddRange(termsForCompoundExpression(args[1]));
                    }
                    else if (ce.Operator.Equals(OperatorsFactory.GetInstance().SubOp))
                    {
                        ret.AddRange(termsForCompoundExpression(args[0]));
                        List<Term> termsForSubtractee = termsForCompoundExpression(args[1]);
                        foreach (Term t in termsForSubtractee)
                            ret.Add(t.Negate());
                    }
                    else if (ce.Operator.Equals(OperatorsFactory.GetInstance().MulOp))
                    {
                        List<Term> lhs = termsForCompoundExpression(args[0]);
                        List<Term> rhs = termsForCompoundExpression(args[1]);
                        List<Term[]> args2 = new List<Term[]>();
                        args2.Add(lhs.ToArray());
                        args2.Add(rhs.ToArray());
                        AllPossibleEnumerator<Term> allCombos = new AllPossibleEnumerator<Term>(args2);
                        Term tmTk;
                        foreach (List<Term> tmList in allCombos)
                        {
                            // Cloned because MultiplyInto changes its receiver and the same left
                            // term appears in several combinations.
                            tmTk = tmList[0].Clone();
                            tmTk.MultiplyInto(tmList[1]);
                            ret.Add(tmTk);
                        }

                    }
                    else
                        throw new Exception("Unknown Binary operator");
                    return ret;
                }
                else if (ce.IsTernaryExpr)
                {
                    throw new Exception("Unknown Ternary Expr: the operations are trivial to " +
                        "extend to 3 but not done as yet.");
                }
            }
            throw new Exception("Unknown CE");

        }

        /// <summary>
        /// Builds width copies of the array, one per occurrence being replaced; width 0 passes an
        /// empty list to the enumerator.
        /// </summary>
        public AllPossibleEnumerator<Term> getEnumerator(int width, Term[] array)
        {
            List<Term[]> tmpList = new List<Term[]>();
            for (int i = 0; i < width; i++)
            {
                Term[] tmpArray = new Term[array.Length];
                array.CopyTo(tmpArray, 0);
                tmpList.Add(tmpArray);
            }
            return new AllPossibleEnumerator<Term>(tmpList);
        }


        /// <summary>
        /// When set, a zero coefficient prints as "0" alone, dropping the variables.
        /// </summary>
        private bool supressRedundancyInTerm = true;

        /// <summary>
        /// Produces "coeff.var1.var2", the same dotted shape the string constructor reads when the
        /// coefficient is an integer.
        /// </summary>
        public override string ToString()
        {
            string ret = coeff.ToString();
            if (supressRedundancyInTerm)
            {
                if (ret == "0")
                    return "0";
            }
            if (vars != null)
            {
                foreach (Variable v in vars)
                    ret = ret + "." + v;
            }
            return ret;
        }

        /// <summary>
        /// Two constants always match; a constant against a non-constant, or different variable
        /// counts, never do. Otherwise both lists are sorted by name in place, which changes both
        /// terms' order, and compared position by position with ==.
        /// </summary>
        internal bool differsOnlyInCoeff(Term term)
        {
            if(term.IsConstantTerm && IsConstantTerm)
                return true;
            else if (!term.IsConstantTerm && IsConstantTerm || term.IsConstantTerm && !IsConstantTerm
                || term.vars.Count != vars.Count)
                return false;
            else
            {
                sanitizeOrdering();
                term.sanitizeOrdering();
                for (int i = 0; i < vars.Count; i++)
                    if(!(vars[i] == term.vars[i]))
                        return false;
                return true;
            }
        }

        /// <summary>
        /// Orders variables by Name using string CompareTo.
        /// </summary>
        public static int VariableCompareFunction(BELRETIX.Belrifen.ProgramDS.Variable a, BELRETIX.Belrifen.ProgramDS.Variable b)
        {
            return a.Name.CompareTo(b.Name);
        }

        private void sanitizeOrdering()
        {
            vars.Sort(VariableCompareFunction);
        }

        public bool IsFalse
        {
            get { return IsConstantTerm && coeff.IsKnown && coeff.IntValue < 0; }
        }

        /// <summary>
        /// Like ToString but brackets the coefficient and never shortens a zero term, e.g.
        /// "[3].x.y".
        /// </summary>
        internal string DetailedToString()
        {
            string ret = "[" + coeff.ToString()+ "]";
            if (vars != null)
            {
                foreach (Variable v in vars)
                    ret = ret + "." + v;
            }
            return ret;

        
        }


        /// <summary>
        /// Checks the coefficients first, then only that each variable of this term appears in the
        /// other; the check runs one way and ignores how often a variable occurs, so 1.x matches
        /// 1.x.y. A constant term matches any term with an equal coefficient.
        /// </summary>
        internal bool SyntacticallyEquals(Term term)
        {
            if (!coeff.SyntacticallyEquals(term.coeff))
                return false;
            else if (IsConstantTerm)
                return true;
            else if (term.IsConstantTerm)
                return false;
            else
            {
                foreach (Variable v in GetVariables)
                {
                    if (!term.GetVariables.Contains(v))
                        return false;
                }
            }
            return true;
        }

      
    }
}
