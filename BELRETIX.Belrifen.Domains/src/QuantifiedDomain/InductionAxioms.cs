/*
 * Recognises a quantified fact of the form "for k >= n0, a[k] g a[k+1]" (or "for k <= n0, a[k] g
 * a[k-1]"). From it, the class builds an induction axiom relating a[k] to a[T] for every T beyond
 * k, and a step axiom relating a[k] to its neighbour. isInductionHypothesis caches the parsed
 * parts g, f, n0, k and the direction. The constructor and canInduct both read that cache, so a
 * fact must be accepted first on the same thread. The cache is a static dictionary keyed by the
 * calling thread's hash code, so each thread keeps its own entries until resetHypotheses sets them
 * to null. canInduct uses Z3 to decide whether a theorem's guard lies inside the range the
 * hypothesis covers.
 */
using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class InductionAxioms
    {
        /// <summary>
        /// Holds two templates, with the induction axiom first and the step axiom second.
        /// </summary>
        public AxiomStr[] Axioms;

        /// <summary>
        /// g is the relation, f the array read a[k], n0 the guard bound and k the quantified
        /// variable. dir is true for the guard k &gt;= n0 with successor k+1, and false for the
        /// guard k &lt;= n0 with predecessor k-1.
        /// </summary>
        class Hypothesis
        {
            public Operator g;
            public Expr f, n0;
            public Variable k;
            public bool dir;
            public Hypothesis(Operator g, Expr f, Expr n0, Variable k, bool dir)
            {
                this.g = g;
                this.f = f;
                this.n0 = n0;
                this.k = k;
                this.dir = dir;
            }
        }
        /// <summary>
        /// Maps a thread hash code to that thread's accepted hypotheses; it is used only through
        /// ValidHypotheses, which locks it.
        /// </summary>
        static Dictionary<int, Dictionary<QuantifiedFact, Hypothesis>> validHypothesis =
            new Dictionary<int, Dictionary<QuantifiedFact, Hypothesis>>();

        /// <summary>
        /// isInductionHypothesis also stores the parsed parts, and parseParams reads them back, so
        /// the check must run before parseParams.
        /// </summary>
        public InductionAxioms(QuantifiedFact hypothesis)
        {
            if (!isInductionHypothesis(hypothesis))
                throw new Exception("Not a valid induction hypothesis");
            Operator g;
            Expr f, n0;
            Variable k;
            bool dir;
            parseParams(hypothesis, out k, out g, out f, out n0, out dir);
            Axioms = new AxiomStr[] { createInd(k, g, f, n0, dir), createStep(k, g, f, n0, dir) };
        }

        /// <summary>
        /// Needs exactly one bound variable k, and a guard with exactly one atom that matches k
        /// &gt;= __n0 or k &lt;= __n0, where the placeholder __n0 captures n0. The fact must be a
        /// relation between a[k] and a[k+1] (or a[k-1]). For example, the guard k &gt;= 0 with the
        /// fact a[k] &lt;= a[k+1] gives n0 = 0, g = &lt;=, f = a[k] and dir = true.
        /// </summary>
        public static bool isInductionHypothesis(QuantifiedFact hypo)
        {
            var efact = ExpressionFactory.GetInstance();
            var opFact = OperatorsFactory.GetInstance();
            // A fact already cached on this thread is accepted again without re-matching, which
            // also keeps the Add below from meeting a duplicate key.
            if (ValidHypotheses != null && ValidHypotheses.ContainsKey(hypo))
                return true;
            if (hypo.K.Count != 1) return false;
            var k = hypo.K[0];
            var n = efact.GetVariable("__n0") as Variable;
            var ge_n0 = efact.GetCompoundExpr(opFact.GreaterEqualsOp, k, n);
            var le_n0 = efact.GetCompoundExpr(opFact.LessEqualsOp, k, n);
            Expr en0;
            Operator g;
            Expr f;
            bool flag;
            // The upward guard is tried first; if it matches but the fact does not, the method
            // returns false without trying the downward form.
            if (matchGuardFor_n0(n, getGuardExpr(hypo.G), ge_n0, out en0))
            {
                // The assignment inside the argument records the direction that is cached below.
                if (!matchFactFor_gf(getFactExpr(hypo.F), k, flag=true, out g, out f))
                    return false;
            }
            else if(matchGuardFor_n0(n, getGuardExpr(hypo.G), le_n0, out en0))
            {
                if (!matchFactFor_gf(getFactExpr(hypo.F), k, flag=false, out g, out f))
                    return false;
            }
            else
                return false;

            // This thread's cache is created on its first accepted hypothesis.
            if (ValidHypotheses == null)
                ValidHypotheses = new Dictionary<QuantifiedFact, Hypothesis>();
            ValidHypotheses.Add(hypo, new Hypothesis(g, f, en0, k, flag));
            return true;
        }

        /// <summary>
        /// Sets only the calling thread's entry to null; other threads' entries stay.
        /// </summary>
        public static void resetHypotheses() { ValidHypotheses = null; }

        static Dictionary<QuantifiedFact, Hypothesis> ValidHypotheses
        {
            get
            {
                // The key is the calling thread's hash code, so a hypothesis cached on one thread
                // is not found from another.
                int tid = System.Threading.Thread.CurrentThread.GetHashCode();
                lock (validHypothesis)
                {
                    if (validHypothesis.ContainsKey(tid))
                        return validHypothesis[tid];
                    return null;
                }
            }
            set
            {
                int tid = System.Threading.Thread.CurrentThread.GetHashCode();
                lock (validHypothesis)
                {
                    validHypothesis[tid] = value;
                }
            }
        }

        /// <summary>
        /// The hypothesis must have been accepted on this thread, or this throws; the result is
        /// true when at least one theorem passes.
        /// </summary>
        public static bool canInduct(QuantifiedFact hypothesis, List<QuantifiedFact> theorems)
        {
            if (ValidHypotheses == null || !ValidHypotheses.ContainsKey(hypothesis))
                throw new Exception("Unreachable by semantics of calls");
            return theorems.Exists(t => canInduct(InductionAxioms.ValidHypotheses[hypothesis], t));
        }

        /// <summary>
        /// The theorem's single atom must be g(f, a[j]), and its guard must imply k &gt;= n0 and k
        /// &lt; j (or k &lt;= n0 and k &gt; j when dir is false). For example, with hypothesis a[k]
        /// &lt;= a[k+1] for k &gt;= 0, the theorem a[k] &lt;= a[m] holds when its guard implies k
        /// &gt;= 0 and k &lt; m.
        /// </summary>
        static bool canInduct(Hypothesis hypothesis, QuantifiedFact theorem)
        {
            var z3 = Z3TheoremProver.GetInstance();
            var efact = ExpressionFactory.GetInstance();
            var opFact = OperatorsFactory.GetInstance();
            var att = AbstractElementUtils.extractSingleAtomFromAE(theorem.F.Known).ToExpr();
            // The theorem's atom must be a compound expression whose operator is the hypothesis
            // relation g.
            if (!(att is CompoundExpression) || (att as CompoundExpression).Operator != hypothesis.g)
                return false;
            // extracted relational expression
            var args = (att as CompoundExpression).Arguments;
            // match thm-f(arr_k) -> hyp-f(arr_k)
            if (args[0] != hypothesis.f)
                return false;
            // replace thm-n0 with hyp.n0 and thm-k with hyp.k
            Dictionary<Expr, Expr> result;
            // Matching f = a[k] against the second argument binds k to the theorem's index; for
            // a[m], result maps k to m.
            if (!ExprGetter.tryMatchTemplate(hypothesis.f, args[1], out result))
                return false;

            // upD: hyp.k >= n0 && hyp.k < subst(hpy.k) else hyp.k <= n0 && hyp.k > subst(hyp.k)
            var upD = efact.GetCompoundExpr(hypothesis.dir?opFact.GreaterEqualsOp:opFact.LessEqualsOp, 
                hypothesis.k, hypothesis.n0);
            // Together with upD, this gives the two range conditions, such as k >= n0 and k < m
            // when dir is true.
            var lowD = efact.GetCompoundExpr(hypothesis.dir?opFact.LessThanOp:opFact.GreaterThanOp,
                hypothesis.k, result[hypothesis.k]);

            // Each condition becomes an abstract element, so Z3 can check that the theorem's known
            // guard implies it.
            var gUp = new GDCandUFSAtomicElement(upD).ToAbstractElement(false) as CDomElem;
            var gLow = new GDCandUFSAtomicElement(lowD).ToAbstractElement(false) as CDomElem;
            if(!z3.CheckImplication(theorem.G.Known, gUp) || !z3.CheckImplication(theorem.G.Known, gLow))
                return false;
            return true;
        }

        /// <summary>
        /// Builds "((T &gt; k) &amp;&amp; (k &gt;= n0)) =&gt; (arr[k] g arr[T])", or with the
        /// comparisons reversed when dir is false. The guard and the fact each form their own
        /// single-term pattern group, and both T and k are bound.
        /// </summary>
        AxiomStr createInd(Variable k, Operator g, Expr f, Expr n0, bool dir)
        {
            string guard, fact;
            Variable arr;
            string n0Str = ExpressionParser.GetInstance().ToString(n0);
            if (dir)
                guard = "((T > " + k + ") && (" + k + " >= " + n0Str + "))";
            else
                guard = "((T < " + k + ") && (" + k + " <= " + n0Str + "))";
            toArrAccess(f, k, out arr);
            fact = "((" + arr + " [] " + k + ") " + g + " (" + arr + " [] T))";
            return new AxiomStr
            {
                Symbols = "T:int, " + k.Name + ":int",
                Patterns = "{{" + guard + ":bool};{" + fact + ":bool}}",
                Axiom = "(" + guard + " => " + fact + ")"
            };
        }

        /// <summary>
        /// Builds "(k &gt;= n0) =&gt; (arr[k] g arr[k + 1])", or "(k &lt;= n0) =&gt; (arr[k] g
        /// arr[k - 1])" when dir is false, with only k bound.
        /// </summary>
        AxiomStr createStep(Variable k, Operator g, Expr f, Expr n0, bool dir)
        {
            string guard, fact;
            Variable arr;
            string n0Str = ExpressionParser.GetInstance().ToString(n0);
            toArrAccess(f, k, out arr);
            if (dir)
            {
                guard = "(" + k + " >= " + n0Str + ")";
                fact = "((" + arr + " [] " + k + ") " + g + " (" + arr + " [] (" + k + " + 1)))";
            }
            else
            {
                guard = "(" + k + " <= " + n0Str + ")";
                fact = "((" + arr + " [] " + k + ") " + g + " (" + arr + " [] (" + k + " - 1)))";
            }
            return new AxiomStr
            {
                Symbols = k.Name + ":int",
                Patterns = "{{" + guard + ":bool};{" + fact + ":bool}}",
                Axiom = "(" + guard + " => " + fact + ")"
            };
        }

        /// <summary>
        /// f must be an array read whose index is exactly index, otherwise this throws; arr is the
        /// array's first argument.
        /// </summary>
        void toArrAccess(Expr f, Expr index, out Variable arr)
        {
            if (!(f is MemoryAccessExpression) || !(((f as MemoryAccessExpression).Operator is ArrayReadOperator))
                || (f as MemoryAccessExpression).Arguments[1] != index)
                throw new Exception("not sel(a,k)");
            arr = (f as MemoryAccessExpression).Arguments[0] as Variable;
        }

        /// <summary>
        /// Copies the cached parts for the hypothesis, and throws when it is not in this thread's
        /// cache.
        /// </summary>
        void parseParams(QuantifiedFact hypothesis, 
            out Variable k, out Operator g, out Expr f, out Expr n0, out bool dir)
        {
            if (ValidHypotheses.ContainsKey(hypothesis))
            {
                var result = ValidHypotheses[hypothesis];
                g = result.g;
                f = result.f;
                n0 = result.n0;
                k = result.k;
                dir = result.dir;
            }
            else
                throw new Exception("Unreachable due to semantics of calls");
            return;
        }

        /// <summary>
        /// Returns null when the guard has an unknown part or does not consist of exactly one atom.
        /// </summary>
        static Expr getGuardExpr(QuantifiedAtom atom)
        {
            if (atom.Unknown != null)
                return null; // guards shouldn't have unknowns
            var atomGDC = AbstractElementUtils.extractGDCAtoms(atom.Known);
            if (atomGDC.Count != 1)
                return null; // currently no support for conjunctive/disjunctive guards
            return atomGDC[0].ToExpr();
        }

        /// <summary>
        /// Returns the first relational atom whose two sides differ by replacing some variable v
        /// with v + 1 in either side. For example, in a[k] &lt;= a[k+1], replacing k in a[k] gives
        /// a[k+1]; the same holds for a[k+1] &gt;= a[k].
        /// </summary>
        static Expr getFactExpr(QuantifiedAtom atom)
        {
            if (atom.Unknown != null)
                return null;
            var atomGDC = AbstractElementUtils.extractGDCAtoms(atom.Known);
            for (int n = 0; n < atomGDC.Count; n++)
            {
                var exp = atomGDC[n].ToExpr();
                if (!(exp is RelationalCompoundExpression))
                    continue;
                var rexp0 = (exp as CompoundExpression).Arguments[0];
                var rexp1 = (exp as CompoundExpression).Arguments[1];
                // check offset by 1
                var vars = ExprGetter.GetVariables(rexp0);
                foreach (var v in vars)
                {
                    var succ_v = ExpressionFactory.GetInstance().GetCompoundExpr(OperatorsFactory.GetInstance().AddOp, v, ExpressionFactory.GetInstance().GetConstant(1));
                    var vs = new Dictionary<Variable, Expr>() { { v, succ_v } };
                    if (rexp1 == ExprGetter.SubstituteVar(rexp0, vs) || rexp0 == ExprGetter.SubstituteVar(rexp1, vs))
                        return exp;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches the guard against a template such as k &gt;= __n0; for the guard k &gt;= 5 this
        /// sets n0 to 5. A match that binds anything other than exactly the placeholder throws
        /// instead of returning false.
        /// </summary>
        static bool matchGuardFor_n0(Variable pattern_n0, Expr hypo, Expr pattern, out Expr n0)
        {
            n0 = null;
            Dictionary<Expr, Expr> result;
            if (!ExprGetter.tryMatchTemplate(pattern, hypo, out result))
                return false;
            if (result.Count != 1 || !result.ContainsKey(pattern_n0))
                throw new Exception("More than one substitutions || Outside pattern.");
            n0 = result[pattern_n0];
            return true;
        }

        /// <summary>
        /// g is taken from the fact's own operator, and the fact is then matched against __a[k] g
        /// __a[k±1] to bind the array. For example, the fact a[k] &lt; a[k+1] with upOrDown true
        /// binds __a to a and gives f = a[k].
        /// </summary>
        static bool matchFactFor_gf(Expr assumption, Variable indVar, bool upOrDown,
            out Operator g, out Expr f)
        {
            var efact = ExpressionFactory.GetInstance();
            var opFact = OperatorsFactory.GetInstance();
            if (!(assumption is RelationalCompoundExpression))
            {
                g = null; f = null;
                return false;
            }
            Dictionary<Expr, Expr> result = new Dictionary<Expr, Expr>();
            g = (assumption as CompoundExpression).Operator;
            Expr k = indVar;
            Expr k1 = efact.GetCompoundExpr(upOrDown?opFact.AddOp:opFact.SubOp, indVar, efact.GetConstant(1));
            Expr arrVar = efact.GetVariable("__a");
            if (ExprGetter.tryMatchTemplate(getInductionPattern(arrVar, g, k, k1), assumption, out result))
            {
                if(result.Count!=1 && !result.ContainsKey(arrVar)) throw new Exception("Could not match array");
                f = efact.GetCompoundExpr(opFact.ArrayReadOp, result[arrVar], k);
                return true;
            }
            f = null;
            return false;
        }

        /// <summary>
        /// Builds g(arr[k], arr[succ_k]), the template that matchFactFor_gf matches facts against.
        /// </summary>
        static Expr getInductionPattern(Expr arr, Operator g, Expr k, Expr succ_k)
        {
            var efact = ExpressionFactory.GetInstance();
            var opFact = OperatorsFactory.GetInstance();
            return efact.GetCompoundExpr(g, efact.GetCompoundExpr(opFact.ArrayReadOp, arr, k),
                efact.GetCompoundExpr(opFact.ArrayReadOp, arr, succ_k));
        }
    }
}
