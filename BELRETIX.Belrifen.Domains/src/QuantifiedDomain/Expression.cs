/*
 * Holds one integer constraint as a list of product terms whose sum must be >= 0, so x - 3 >= 0 is
 * held as the terms x and -3. It can be built from a string, from a predicate tree via
 * ParsePredicate, from a boolean, or from ready-made terms. The string and predicate paths end in
 * sanitizeTerms, which merges like terms, drops known-zero coefficients and moves the single
 * constant term to the end. Negate, Add, AddTerm, MultiplyInto and applySubstitution change the
 * terms in place. varsReferenced caches the sorted variable list until AddTerm or sanitizeTerms
 * clears it, and applyNegatedStatements pushes the constraint backwards through a list of
 * assignments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain.Linear;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class Expression : BaseElement
    {
        /// <summary>
        /// invariants:
        ///   only one constant term in terms
        ///   terms with identical non-constant parts are sanitized into one
        ///   no term has a coefficient that is certain to be non-positive
        /// </summary>
        private List<Term> terms;
        /// <summary>
        /// Lazily filled cache behind VariablesReferenced; null means it must be rebuilt from
        /// terms.
        /// </summary>
        private List<Variable> varsReferenced;

        public Expression(Term term)
        {
            terms = new List<Term>();
            terms.Add(term);
            varsReferenced = null;
        }

        /// <summary>
        /// The list is used as is, neither copied nor sanitized, so later changes to it show up in
        /// this expression; Clone relies on this by passing freshly cloned terms.
        /// </summary>
        public Expression(List<Term> terms)
        {
            this.terms = terms;
            varsReferenced = null;
        }

        /// <summary>
        /// Converts the predicate tree to terms, sanitizes them and, for a negative predicate,
        /// negates the result. For example, a &lt; b with positivePredicate false becomes b - a - 1
        /// &gt;= 0, which is then negated into a - b &gt;= 0. An equality throws EqualityException
        /// out of ParsePredicate.
        /// </summary>
        public Expression(IPredicate iPredicate, bool positivePredicate)
        {
            terms = new List<Term>();
            List<Term> a = ParsePredicate(iPredicate.AsExpr);
            foreach (Term t in a)
                terms.Add(t);
            sanitizeTerms();
            if (!positivePredicate)
                this.Negate();
            varsReferenced = null;
        }

        /// <summary>
        /// Equalities are refused here with EqualityException; ExpressionElement.ParseStr rewrites
        /// "==" into a &gt;= string and a &lt;= string before calling this.
        /// </summary>
        public Expression(string exprStr, bool verbose)
        {
            varsReferenced = null;
            if (exprStr.Contains("=="))
                throw new EqualityException("Cannot parse equality: " + exprStr);
            Parse(exprStr, verbose);
            if (terms == null)
                throw new Exception();
        }

        /// <summary>
        /// value true: makes expression whose only term is 0 (equal to true)
        /// value false: makes expression whose only term is -1 (equal to false)
        /// </summary>
        /// <param name="top"></param>
        public Expression(bool top)
        {
            terms = new List<Term>();
            terms.Add(new Term((top ? "0" : "-1"))); //if TRUE then 0 >= 0 if FALSE then -1 >=0
            varsReferenced = null;
        }

        /// <summary>
        /// Terms are separated by + and must have the format a*b*c... >= 0  
        /// whitespaces seperate variables
        /// </summary>
        /// <param name="exprStr"></param>
        private void Parse(string exprStr, bool verbose)
        {
            // Strips one pair of outer brackets per recursive call, so "((x >= 0))" reaches the
            // term parser as "x >= 0".
            if (exprStr[0]== '(')
            {
                if (exprStr[exprStr.Length - 1] != ')')
                    throw new Exception("Brackets not properly nested");
                Parse(exprStr.Substring(1, exprStr.Length - 2), verbose);
            }
            else
            {
                // In verbose mode the string must end with one of four comparisons against 0, each
                // rewritten into the >= 0 form: <= negates every term, > adds -1 because over
                // integers e > 0 means e - 1 >= 0, and < negates and then adds -1. Non-verbose
                // strings are taken as bare term lists.
                if (verbose && !(exprStr.EndsWith(">= 0") || exprStr.EndsWith("<= 0") || exprStr.EndsWith("> 0") || exprStr.EndsWith("< 0")))
                    throw new NotImplementedException("Old style Exprs are not parsed now");
                else if (!verbose || exprStr.EndsWith(">= 0"))
                {
                    ParseHelper(exprStr, verbose);
                }
                else if (verbose && exprStr.EndsWith("<= 0"))
                {
                    ParseHelper(exprStr, verbose);
                    //then negate the expression
                    foreach (Term t in this.terms)
                        t.Negate();
                }
                else if (verbose && exprStr.EndsWith("> 0")) //replace > x with >= x + 1
                {
                    ParseHelper(exprStr, verbose);
                    AddTerm(new Term(-1));
                }
                else if (verbose && exprStr.EndsWith("< 0"))
                {
                    // Example: "x < 0" parses to x, negates to -x, then gains -1, giving -x - 1 >=
                    // 0.
                    ParseHelper(exprStr, verbose);
                    foreach (Term t in this.terms)
                        t.Negate();
                    AddTerm(new Term(-1));
                }
                // Sanitizing after the rewrites merges the added -1 with any constant the string
                // already had.
                sanitizeTerms();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="str">string terminated with its comparison against 0 when verbose</param>
        private void ParseHelper(string str, bool verbose)
        {
            // ">= 0".Length is 4, so for "> 0" and "< 0" the cut also removes the space before the
            // operator: "x > 0" leaves "x" and "x >= 0" leaves "x ".
            string strtrim = verbose ? str.Remove(str.Length - ">= 0".Length) : str;
            // Tokens are separated by spaces. Standalone "+" tokens are skipped, and every other
            // token becomes one Term; the result replaces any terms parsed before.
            string[] terms = strtrim.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            this.terms = new List<Term>();
            foreach (string s in terms)
            {
                if (s == "+")
                    continue;
                Term t = new Term(s);
                this.terms.Add(t);
            }
        }

        /// <summary>
        /// Recursively turns a comparison tree into terms whose sum is &gt;= 0, without sanitizing
        /// them. A variable becomes 1*v and an int constant becomes a term with no variables. For a
        /// comparison, the side being subtracted is negated and appended. Strict comparisons also
        /// get a -1, so a &lt; b gives b - a - 1 and a &lt;= b gives b - a.
        /// </summary>
        public List<Term> ParsePredicate(Expr e)
        {
            if (e is Variable)
            {
                List<Variable> v = new List<Variable>();
                v.Add(e as Variable);
                List<Term> t = new List<Term>();
                t.Add(new Term(new Coefficient(1), v));
                return (t);
            }
            else if (e is ConstantExpr<int>)
            {
                List<Term> t = new List<Term>();
                t.Add(new Term(new Coefficient((e as ConstantExpr<int>).Value), null));
                return (t);
            }
            else if (e is CompoundExpression)
            {
                CompoundExpression ce = e as CompoundExpression;
                if (ce.IsUnaryExpr)
                {
                    throw new Exception("Unknown CE");
                }
                else if (ce.IsBinaryExpr)
                {
                    List<Expr> es = ce.Arguments;
                    List<Term> t = new List<Term>();
                    // Example: x < 5 yields [5, -x, -1], which the constructor sanitizes to -x + 4
                    // >= 0.
                    if (ce.Operator.Equals(OperatorsFactory.GetInstance().LessThanOp))
                    {
                        List<Term> args1 = ParsePredicate(es[0]);
                        List<Term> args2 = ParsePredicate(es[1]);
                        t.AddRange(args2);
                        foreach (Term temp in args1)
                        {
                            temp.Negate();
                            t.Add(temp);
                        }
                        t.Add(new Term(-1));
                    }
                    else if (ce.Operator.Equals(OperatorsFactory.GetInstance().GreaterThanOp))
                    {
                        List<Term> args1 = ParsePredicate(es[0]);
                        List<Term> args2 = ParsePredicate(es[1]);
                        t.AddRange(args1);
                        foreach (Term temp in args2)
                        {
                            temp.Negate();
                            t.Add(temp);
                        }
                        t.Add(new Term(-1));
                    }
                    else if (ce.Operator.Equals(OperatorsFactory.GetInstance().GreaterEqualsOp))
                    {
                        List<Term> args1 = ParsePredicate(es[0]);
                        List<Term> args2 = ParsePredicate(es[1]);
                        t.AddRange(args1);
                        foreach (Term temp in args2)
                        {
                            temp.Negate();
                            t.Add(temp);
                        }
                    }
                    else if (ce.Operator.Equals(OperatorsFactory.GetInstance().LessEqualsOp))
                    {
                        List<Term> args1 = ParsePredicate(es[0]);
                        List<Term> args2 = ParsePredicate(es[1]);
                        t.AddRange(args2);
                        foreach (Term temp in args1)
                        {
                            temp.Negate();
                            t.Add(temp);
                        }
                    }
                    else if (ce.Operator.Equals(OperatorsFactory.GetInstance().NotEqualsOp))
                    {
                        // Only != between two int constants is accepted; any other != throws.
                        if (checkIfTrivialPredicate(ce, out t)) 
                            return t;
                        else
                            throw new Exception("Inequality passed as predicate. Consider rewriting."+ce);
                    }
                    else if (ce.Operator.Equals(OperatorsFactory.GetInstance().EqualsOp))
                    {
                        // ExpressionElement.Meet catches this and splits the equality into a >=
                        // half and a <= half.
                        throw new EqualityException("Predicate is an equality");
                    }
                    else
                        throw new Exception("Unknown Binary operator");
                    return t;
                }
                else if (ce.IsTernaryExpr)
                {
                    throw new Exception("Unknown Ternary Expr: the operations are trivial to extend to 3 but not done as yet.");
                }
            }
            throw new Exception("Unknown Expr Type");
        }

        /// <summary>
        /// handles while(+c) if(+c) trivial terms
        /// </summary>
        /// <param name="ce"></param>
        /// <returns></returns>
        private bool checkIfTrivialPredicate(CompoundExpression ce, out List<Term> terms)
        {
            if (!ce.IsBinaryExpr)
            {
                terms = null;
                return false;
            }
            if (!ce.Operator.Equals(OperatorsFactory.GetInstance().NotEqualsOp))
                throw new Exception("Dont know how to handle anything other than while(+c) if(+c) right now");
            if (ce.Arguments[0] is ConstantExpr<int> && ce.Arguments[1] is ConstantExpr<int>)
            {
                terms = new List<Term>();
                if ((ce.Arguments[0] as ConstantExpr<int>).Value != (ce.Arguments[1] as ConstantExpr<int>).Value)
                    terms.Add(new Term(1));
                else
                    terms.Add(new Term(-1));
                return true;
            }
            terms = null;
            return false;
        }

        /// <summary>
        /// Appends without sanitizing, so a second constant term can exist until sanitizeTerms
        /// runs; only the variable cache is cleared.
        /// </summary>
        public void AddTerm(Term term)
        {
            terms.Add(term);
            varsReferenced = null;
        }

        /// <summary>
        /// Sums two constraints, since e1 &gt;= 0 and e2 &gt;= 0 give e1 + e2 &gt;= 0. The Term
        /// objects of extra are appended as they are, and sanitizeTerms then merges like terms into
        /// whichever occurrence comes first.
        /// </summary>
        public void Add(Expression extra)
        {
            terms.AddRange(extra.Terms);
            sanitizeTerms();
        }

        /// <summary>
        /// Deep copy: each term is cloned, so edits on the copy leave this expression unchanged;
        /// the variable cache is not carried over.
        /// </summary>
        public BaseElement Clone()
        {
            List<Term> clnTerms = new List<Term>();
            foreach (Term t in this.terms)
                clnTerms.Add(t.Clone());
            return new Expression(clnTerms);
        }

        /// <summary>
        /// Relies on the single-constant invariant and throws if it is broken. Null means there is
        /// no constant term, which is the same as a constant of 0.
        /// </summary>
        public Term findConstantTerm()
        {
            Term constantTerm = null;
            foreach (Term t in terms)
            {
                if(t.IsConstantTerm)
                {
                    if (constantTerm != null)
                        throw new Exception("More than one constant term in expression");
                    constantTerm = t;
                }
            }
            return constantTerm;
        }

        /// <summary>
        /// Makes the same single-constant check as findConstantTerm, but also hands back the other
        /// terms in their current order.
        /// </summary>
        public void splitByConstantAndNot(out Term constantTerm, out List<Term> nonConstTerms)
        {
            nonConstTerms = new List<Term>();
            constantTerm = null;
            foreach (Term t in terms)
            {
                if (t.IsConstantTerm)
                {
                    if (constantTerm != null)
                        throw new Exception("More than one constant term in expression");
                    constantTerm = t;
                }
                else
                    nonConstTerms.Add(t);
            }
        }

        /// <summary>
        /// Negates the expression and keeps it in the same form,
        /// -1*e1*e2*.. >= 0 or e1*e2*.. + (-1) >= 0
        /// </summary>
        public void Negate()
        {
            // Over integers, not(e >= 0) is e <= -1, which is -(e + 1) >= 0, so the constant is
            // raised by 1 and then every term is negated: x - 3 >= 0 becomes -x + 2 >= 0. The
            // result is not re-sanitized, so a constant that reaches 0 stays as a term.
            Term constTerm = findConstantTerm();
            if (constTerm == null)
                terms.Add(new Term("1"));
            else
                constTerm.Coefficient.Add(new Coefficient(1));
            foreach (Term t in terms)
                t.Negate();
        }

        /// <summary>
        /// Multiplies every term by tMul and re-sanitizes, since products of different terms can
        /// become alike and then need merging.
        /// </summary>
        public void MultiplyInto(Term tMul)
        {
            foreach (Term t in terms)
            {
                t.MultiplyInto(tMul);
            }
            sanitizeTerms();
        }

        /// <summary>
        /// Each case goes to the matching Term.applySubstitution overload. For a compound
        /// expression, each term returns a list of terms, and their concatenation replaces the
        /// whole term list. The result is sanitized because substitution can make terms alike or
        /// cancel them.
        /// </summary>
        public void applySubstitution(ILValue toSubst, Expr withSubst)
        {
            //do not touch the constant term as it remains the same
            if (withSubst is Variable)
            {
                foreach (Term t in terms)
                    t.applySubstitution(toSubst as Variable, withSubst as Variable);
            }
            else if (withSubst is ConstantExpr<int>)
            {
                foreach (Term t in terms)
                    t.applySubstitution(toSubst as Variable, (withSubst as ConstantExpr<int>).Value);
            }
            else if (withSubst is CompoundExpression)
            {
                List<Term> toAdd = new List<Term>();
                for (int i = 0; i < terms.Count; i++)
                {
                    List<Term> t = terms[i].applySubstitution(toSubst as Variable,withSubst as CompoundExpression);
                    toAdd.AddRange(t);
                }
                terms = toAdd;
            }
            else
                throw new Exception("Cannot handle Expr:" + withSubst);
            sanitizeTerms();
        }

        /// <summary>
        /// Assignments are applied last to first because substitution runs backwards. For x = y; z
        /// = x and the constraint z &gt;= 0, z := x is applied first, giving x &gt;= 0, and then x
        /// := y gives y &gt;= 0. A null list does nothing, and a non-assignment throws.
        /// </summary>
        public void applyNegatedStatements(List<Statement> stmts)
        {
            if (stmts == null)
                return;
            List<Statement> tmp = new List<Statement>(stmts);
            tmp.Reverse();
            foreach (Statement stmt in tmp)
            {
                if (!stmt.IsAssignmentStmt)
                    throw new Exception("Unexpected statement:" + stmt);
                applySubstitution(stmt.AsAssignmentStmt.LValue, stmt.AsAssignmentStmt.RValue);
            }
        }

        /// <summary>
        /// Joins each element's ToString with delim between them; an empty list gives "".
        /// </summary>
        public string ListToStr<T>(List<T> elems, string delim)
        {
            string str = "";
            for (int i = 0; i < elems.Count; i++)
                str += (i == 0 ? "" : delim) + elems[i].ToString();
            return str;
        }

        /// <summary>
        /// Restores the invariants in three passes. Pass one folds the coefficient of each later
        /// term that differs only in coefficient into the first such term, changing that term's
        /// Coefficient in place. Pass two drops terms whose coefficient is known to be 0, and pass
        /// three gathers constant terms into one and moves it to the end. Example: [2*x, 3, -2*x,
        /// y] becomes [0*x, 3, y], then [3, y], then [y, 3].
        /// </summary>
        public void sanitizeTerms()
        {
            bool[] ignore = new bool[terms.Count];
            int i;
            for (i = 0; i < terms.Count; i++) ignore[i] = false;
            List<Term> temp = new List<Term>();
            for (i = 0; i < terms.Count; i++)
            {
                if (ignore[i]) continue;
                Term t = terms[i];
                for (int j = i + 1; j < terms.Count; j++)
                {
                    if (terms[i].differsOnlyInCoeff(terms[j]))
                    {
                        t.Coefficient.Add(terms[j].Coefficient);
                        ignore[j] = true;
                    }
                }
                temp.Add(t);
                ignore[i] = true;
            }
            terms = temp;
            temp = new List<Term>();
            for (i = 0; i < terms.Count; i++)
            {
                var coeff = terms[i].Coefficient;
                if (coeff.IsKnown && coeff.IntValue == 0) continue;
                temp.Add(terms[i]);
            }
            terms = temp;
            temp = new List<Term>();
            Term tempConst = null;
            for (i = 0; i < terms.Count; i++)
            {
                if (terms[i].IsConstantTerm) 
                    if (tempConst == null)
                        tempConst = terms[i];
                    else
                        tempConst.Coefficient.Add(terms[i].Coefficient);
                else
                    temp.Add(terms[i]);
            }
            if (tempConst != null)
                temp.Add(tempConst);
            terms = temp;
            // The terms may have changed, so the cached variable list is dropped.
            varsReferenced = null;
        }


        /// <summary>
        /// Renders the expression as "terms >= 0", with the constant term first,
        /// or as "true"/"false" when only a constant remains.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            Term constTerm = this.findConstantTerm();
            string s = (constTerm != null ? constTerm.ToString() : "");
            string result = s == "0" ? "" : s;
            for (int i = 0; i < terms.Count; i++)
            {
                if (terms[i] == constTerm)
                    continue;
                string termStr = terms[i].ToString();
                if (termStr == "0") continue;
                // Terms other than the constant get a " +" prefix unless they already start with
                // '-'. For example, constant 3 with x gives "3 +x >= 0".
                result += " " + ((termStr[0] == '-' || (result == "" && i == 0)) ? "" : "+") + termStr;
            }
            int j = 0;
            // Text that is empty or only a non-negative integer means the constraint holds
            // trivially. A lone negative constant such as "-1" is shown as "false".
            if (result.Trim() == "" || (Int32.TryParse(result, out j) && j >=0)) 
                return "true";
            else if (Int32.TryParse(result, out j) && j < 0)
                return "false";
            return result + " >= 0";
        }

        /// <summary>
        /// Debug form: the constant (or "0") comes first, and every other term follows in braces
        /// via Term.DetailedToString.
        /// </summary>
        public string DetailedToString()
        {
            Term vrConst = findConstantTerm();
            string result = (vrConst != null ? vrConst.ToString() : "0");
            for(int i = 0; i < terms.Count;i++)
            {
                if (terms[i] == vrConst)
                    continue;
                string s = terms[i].DetailedToString();
                result += " +{" + s + "} ";
            }
            return result + " >= 0";
        }

        #region Public Domain Unlikely methods
        /// <summary>
        /// Class Invariant: terms are always sanitized so
        ///     if e.terms.Count == this.terms.Count
        ///         this and e are syntactically same.
        /// </summary>
        /// <param name="expPrime"></param>
        /// <returns></returns>
        internal bool SyntacticallyEquals(BaseElement expPrime)
        {
            if (this.terms.Count != (expPrime as Expression).terms.Count)
                return false;
            for (int i = 0; i < this.terms.Count; i++)
            {
                if (!this.terms[i].SyntacticallyEquals((expPrime as Expression).terms[i]))
                    return false;
            }
            return true;

        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Built on first access from the non-constant terms, without duplicates, sorted by
        /// Term.VariableCompareFunction and then cached. The cached list itself is returned, so a
        /// caller's changes to it remain until the cache is cleared.
        /// </summary>
        public List<Variable> VariablesReferenced
        {
            get 
            {
                if (varsReferenced != null)
                    return varsReferenced;
                varsReferenced = new List<Variable>();
                foreach (Term t in terms)
                {
                    if (t.IsConstantTerm)
                        continue;
                    foreach (Variable v in t.GetVariables)
                    {
                        if (varsReferenced.Contains(v))
                            continue;
                        varsReferenced.Add(v);
                    }
                }
                varsReferenced.Sort(Term.VariableCompareFunction);
                return varsReferenced;
            }
        }

        /// <summary>
        /// Exposes the live list, so edits made through it bypass sanitizeTerms and the variable
        /// cache.
        /// </summary>
        public List<Term> Terms
        {
            get { return terms; }
        }
        /// <summary>
        /// An empty list means 0 &gt;= 0; otherwise only a single term can make this true, and
        /// expressions with two or more terms are never reported true.
        /// </summary>
        public bool IsTrue
        {
            get 
            {
                return terms.Count == 0 || 
                    (terms.Count == 1 && terms[0].IsTrue);
            }
        }

        /// <summary>
        /// Only a single term can be false; an empty list and lists of two or more terms are never
        /// reported false.
        /// </summary>
        public bool IsFalse
        {
            get 
            {
                return (terms.Count == 1 && terms[0].IsFalse); 
            }
        }
        #endregion

        #region EqaulityException
        /// <summary>
        /// Prints its message to the console when created; ExpressionElement catches it to split an
        /// equality into &gt;= and &lt;= constraints.
        /// </summary>
        public class EqualityException :Exception
	    {
            public EqualityException(string mesg)
            {
                Console.WriteLine("Equalities cannot be represented as Expressions. Split up as >=0 & <=0."+mesg);
            }
	    }
        #endregion
    }
}
