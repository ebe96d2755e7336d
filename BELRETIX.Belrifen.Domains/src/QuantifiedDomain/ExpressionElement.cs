/*
 * Holds a conjunction of Expression constraints, each meaning sum >= 0, written with " & " between
 * them. Elements come from a string parsed by ParseStr, from a boolean, or from given elements.
 * Meet adds cloned elements or a predicate, rewriting an equality as a >= and <= pair.
 * applyNegatedStatements substitutes assignments backwards into every conjunct, and
 * TriviallyImpliesFalse looks for a false conjunct or a false sum of two. Many casts assume that
 * each base element is an Expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class ExpressionElement :CompositeDomain
    {
        /// <summary>
        /// The conjuncts. The two base-element Meet overloads prune always-true entries via
        /// RemoveRedundantBaseElements, leaving a single true expression rather than an empty list.
        /// </summary>
        private List<BaseElement> expressions;

        #region CompositeDomain
        public List<UnknownConjunct> Unknowns
        {
            get { throw new Exception("unknowns is never initialized"); }
        }

        public Dictionary<UnknownConjunct, BELRETIX.Belrifen.ProgramDS.Tuple<Polarity, string, CDomElem>> UnknownData
        {
            get { throw new Exception("unknowns is never initialized"); }
        }
        #endregion

        public List<BaseElement> GetBaseElements()
        {
            return expressions;
        }

        #region Constructors
        public ExpressionElement(BaseElement e)
        {
            expressions = new List<BaseElement>();
            expressions.Add(e);
        }

        /// <summary>
        /// Uses the given list itself, without copying it.
        /// </summary>
        public ExpressionElement(List<BaseElement> exps)
        {
            expressions = exps;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="exp">Each expression terminated by >=</param>
        public ExpressionElement(string exp)
        {
            if (exp[0] == '(')
            {
                if (exp[exp.Length - 1] != ')')
                    throw new Exception("Brackets not properly nested");
                ParseStr(exp.Substring(1, exp.Length - 2));
            }
            else
                ParseStr(exp);
        }

        /// <summary>
        /// Splits on '&amp;' and parses each conjunct in verbose mode. A conjunct with one "=="
        /// becomes two constraints, so "x == 0" yields "x &gt;= 0" and "x &lt;= 0"; a second "=="
        /// in the same conjunct throws.
        /// </summary>
        public void ParseStr(string str)
        {
            string[] toks = str.Split( new char[]{'&'},StringSplitOptions.RemoveEmptyEntries);
            // Empty input, or input made only of '&', leaves no tokens and throws.
            if (toks == null || toks.Length == 0) throw new Exception("ExpressionElement: Could not parse "+str);
            expressions = new List<BaseElement>();
            foreach (string s in toks)
            {
                if (s.Contains("=="))
                {
                    int x = s.IndexOf("==");
                    if (s.IndexOf("==", x + 2) != -1)
                        throw new Exception("Equality reappeared!");
                    expressions.Add(new Expression(s.Trim().Replace("==", ">="),true));
                    expressions.Add(new Expression(s.Trim().Replace("==", "<="), true));
                }
                else
                    expressions.Add(new Expression(s.Trim(),true));
            }
        }

        /// <summary>
        /// value false: create expression false
        /// value true create expression true
        /// </summary>
        /// <param name="topOrBottom"></param>
        public ExpressionElement(bool topOrBottom)
        {
            expressions = new List<BaseElement>();
            expressions.Add(new Expression(topOrBottom));
        }

        #endregion

        #region CompositeDomain methods

        /// <summary>
        /// Deep copy of every conjunct; the count check confirms that nothing was lost.
        /// </summary>
        public CompositeDomain Clone()
        {
            List<BaseElement> clnExp = new List<BaseElement>();
            foreach (BaseElement b in this.expressions)
                clnExp.Add(b.Clone());
            ExpressionElement b1 = new ExpressionElement(clnExp);
            if (b1.GetBaseElements().Count != this.GetBaseElements().Count)
                throw new Exception("Crazy");
            return b1;
        }

        /// <summary>
        /// Conjuncts of extra are cloned in, and then true conjuncts are pruned.
        /// </summary>
        public void Meet(CompositeDomain extra)
        {
            foreach (BaseElement b in extra.GetBaseElements())
                expressions.Add(b.Clone()); //it is necessary that these expressions not be the same objects as in the argument!!
            RemoveRedundantBaseElements();
        }

        public void Meet(BaseElement extra)
        {
            expressions.Add(extra.Clone()); //it is necessary that these expressions not be the same objects as in the argument!!
            RemoveRedundantBaseElements();
        }

        /// <summary>
        /// Tries the predicate directly. On EqualityException, the a == b tree is rebuilt as a
        /// &gt;= b and a &lt;= b, each turned into an Expression with the same polarity. Unlike the
        /// other overloads, the result is appended without pruning true conjuncts.
        /// </summary>
        public void Meet(IPredicate iPredicate, bool positivePredicate)
        {
            List<BaseElement> predEl = new List<BaseElement>();
	        try
	        {
		        Expression e = new Expression(iPredicate,positivePredicate);
                predEl.Add(e);
	        }
	        catch (Expression.EqualityException)
	        {
                try
                {
                    Expression e = new Expression(this.replaceEquality(iPredicate.AsExpr, true), positivePredicate);
                    predEl.Add(e);
                
                    e = new Expression(this.replaceEquality(iPredicate.AsExpr, false), positivePredicate);
                    predEl.Add(e);
                }
                catch (Expression.EqualityException e)
                {
                    Console.WriteLine("Crazy @#$% happening. Replaced equality morphed back to itself!");
                    throw e;
                }
	        }
	        foreach (BaseElement e in predEl)
                expressions.Add(e);
        }

        /// <summary>
        /// Builds a new predicate with the same two arguments and &gt;= or &lt;= in place of ==.
        /// Anything other than a top-level == throws EqualityException, which Meet then rethrows.
        /// </summary>
        private IPredicate replaceEquality(Expr pred, bool replaceWithGTE)
        {
            CompoundExpression c = pred as CompoundExpression;
            if (!(pred is CompoundExpression) || !c.Operator.Equals(OperatorsFactory.GetInstance().EqualsOp))
                throw new Expression.EqualityException("Replacing equality in vacuum");
            Operator op;
            if (replaceWithGTE)
                op = OperatorsFactory.GetInstance().GreaterEqualsOp;
            else
                op = OperatorsFactory.GetInstance().LessEqualsOp;
            return ExpressionFactory.GetInstance().GetCompoundExpr(op,c.Arguments[0],c.Arguments[1]).AsPredicate;
        }

        public bool Implies(CompositeDomain rhs)
        {
            foreach (BaseElement b in rhs.GetBaseElements())
            {
                //for every B in RHS we have to check whether there exists A in LHS such that A => B.
                throw new Exception("Unimplemented");
            }
            throw new Exception("Unimplemented");
        }

        /// <summary>
        /// Substitutes the assignment's right side for its left side in every conjunct;
        /// non-assignments throw.
        /// </summary>
        public void applyNegatedStatement(Statement stmt)
        {
            if (!stmt.IsAssignmentStmt)
                throw new Exception("Unexpected statement:" + stmt);
            foreach (BaseElement boolExpr in expressions)
            {
                boolExpr.applySubstitution(stmt.AsAssignmentStmt.LValue, stmt.AsAssignmentStmt.RValue);
            }
        }

        /// <summary>
        /// Applies the last statement first, in the same backwards order as
        /// Expression.applyNegatedStatements; a null list is ignored.
        /// </summary>
        public void applyNegatedStatements(List<Statement> stmts)
        {
            if (stmts == null)
                return;
            List<Statement> tmp = new List<Statement>(stmts);
            tmp.Reverse();
            foreach(Statement s in tmp)
                applyNegatedStatement(s);
        }

        public bool ImpliesFalse()
        {
            throw new Exception("Unimplemented");
        }

        /// <summary>
        /// Since e1 &gt;= 0 and e2 &gt;= 0 give e1 + e2 &gt;= 0, a pair whose sum is a negative
        /// constant is contradictory: x - 1 &gt;= 0 and -x &gt;= 0 sum to -1 &gt;= 0. The left
        /// conjunct is cloned before adding, and only single conjuncts and pairs are checked.
        /// </summary>
        public bool TriviallyImpliesFalse()
        {
            for (int i = 0; i < expressions.Count; i++)
            {
                if ((expressions[i] as Expression).IsFalse)
                    return true;
                for (int j = i+1; j < expressions.Count; j++)
                {
                    Expression cln1 = expressions[i].Clone() as Expression;
                    Expression cln2 = expressions[j] as Expression;
                    cln1.Add(cln2);
                    if (cln1.IsFalse)
                        return true;
                }
            }
            return false;
        }
        #endregion

        public CompositeDomain Parse(string s, int prgLoc, int disjLoc, int cnjLoc)
        {
            throw new Exception("Does not use prgLoc, disjLoc");
        }

        /// <summary>
        /// Joins the conjuncts with " &amp; ", the separator ParseStr splits on.
        /// </summary>
        public override string ToString()
        {
            string str = "";
            for (int i = 0; i < expressions.Count; i++)
                str += (i == 0 ? "" : " & ")+expressions[i];
            return str;
        }

        /// <summary>
        /// Handy when a statement like if(null), null declared as true is there.
        /// </summary>
        /// <returns></returns>
        private int RemoveRedundantBaseElements()
        {
            int cntr = 0;
            List<BaseElement> temp = new List<BaseElement>();
            for (int i = 0; i < expressions.Count; i++)
            {
                Expression e = expressions[i] as Expression;
                if(!e.IsTrue)
                    temp.Add(e);
                else
                    cntr++;
            }
            if(temp.Count == 0)
            {
                temp.Add(new Expression(true));
            }
            expressions = temp;
            return cntr;
        }

        #region Public Domain (Unlikely) Methods
        /// <summary>
        /// One-directional: each conjunct here needs a syntactic match somewhere in ePrime, but
        /// extra conjuncts in ePrime are not checked.
        /// </summary>
        public bool SyntacticallyEquals(CompositeDomain ePrime)
        {
            bool flag;
            foreach (Expression e1 in expressions)
            {
                flag = false;
                foreach (BaseElement e in ePrime.GetBaseElements()) //hope these bases elements are sanitized!!
                {
                    if (e1.SyntacticallyEquals(e))
                    {
                        flag = true;
                        break;
                    }
                }
                if (!flag)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Each access wraps this element in a new TypedDisjunct.
        /// </summary>
        public DisjunctElement Wrapper
        {
            get { return new TypedDisjunct(this, null); }
        }

        public CompositeDomain CreateUnknownUsingTemplate(List<TemplateParameters> Templates, int prgLoc, int disjLoc)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion

    }
}
