/*
 * Answers Boolean satisfiability questions over the program's expression trees by turning them
 * into Z3 terms. ParseBoolean walks an Expr, maps each Variable to a Z3 Boolean constant and
 * records it in a Bijection, and maps And, Or, Not, Implies and Iff to Context methods called by
 * name through reflection. One shared Context is created lazily and used by every query. Each
 * query pushes a scope, asserts its terms, checks, and pops, so constraints do not carry over
 * between calls. Variable values are then read from the model, forced values are found by testing
 * each variable both ways, and repeated blocking clauses enumerate several distinct solutions.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;
using static BELRETIX.Belrifen.ProgramDS.Utils;
using Microsoft.Z3;

#endregion

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// Exception type for prover failures that carries only a message.
    /// </summary>
    public class TheoremProverFailure : Exception
    {
        public TheoremProverFailure(String msg) : base(msg)
        {
        }
    }

    /// <summary>
    /// Lazily created singleton that owns one Z3 Context; queries go through GetInstance, while
    /// DoUnitTest builds its own instance.
    /// </summary>
    public class BooleanProver
    {
        /// <summary>
        /// Represents a Bound Variable
        /// Bound Variables are variables which are mentioned in the context 
        /// of forall/exists and are bound in the scope of forall / exists.
        /// 
        /// This class encapsulates both the Z3-ized version representation of
        /// the term as well as the string that corresponds to it.
        /// </summary>
        private class BoundVariable
        {
            //Z3 term of the bound variable
            private readonly Term var;

            //Symbols bound to Bound Variables
            private readonly Symbol sym;

            //Type of the bound variable
            private readonly Sort type;
            /// <summary>
            /// Name used for the Z3 symbol, for hashing, and for comparison with plain Variables.
            /// </summary>
            private readonly String varname;

            public String VarName
            {
                get { return varname; }
            }

            public Term Variable
            {
                get { return var; }
            }

            public Symbol Symbol
            {
                get { return sym; }
            }

            public Sort Type
            {
                get { return type; }
            }

            /// <summary>
            /// The term is a de Bruijn-indexed bound reference of the given sort, while the symbol
            /// carries the name that MkForall or MkExists attaches to that binding position.
            /// </summary>
            public BoundVariable(Context z3, String varname, Sort type, uint deBruijnIndex)
            {
                this.varname = varname;
                this.var = z3.MkBound(deBruijnIndex, type);

                //Symbol where var shall be bound
                this.sym = z3.MkSymbol(varname);
                this.type = type;
            }

            public override string ToString()
            {
                return "bound(" + varname + ")";
            }

            /// <summary>
            /// Hashes by name only, so two bound variables with equal names share a bucket even if
            /// their sort or index differs.
            /// </summary>
            public override int GetHashCode()
            {
                return varname.GetHashCode();
            }

            /// <summary>
            /// Equality is asymmetric in kind: against a plain Variable only the name is compared,
            /// while against another BoundVariable the symbol, sort, term and name must all match.
            /// </summary>
            public override bool Equals(Object obj)
            {
                if (obj is Variable)
                    return ((Variable) obj).Name.Equals(varname);
                else if (obj is BoundVariable) {
                    var other = obj as BoundVariable;
                    return other.Symbol.Equals(Symbol) && other.Type.Equals(Type)
                           && other.Variable.Equals(Variable) && other.VarName.Equals(VarName);
                } else
                    return false;
            }
        }

        /// <summary>
        /// Shared Z3 context; created once in Reset and reused by every query on this instance.
        /// </summary>
        private Context z3;
        /// <summary>
        /// Cached true and false terms, used when parsing constants and when reading Boolean values
        /// back from a model.
        /// </summary>
        private Term TRUE;
        private Term FALSE;
        private static BooleanProver proverInstance = null;
        private int verbose = 0;

        public int Verbose
        {
            get { return verbose; }
            set { verbose = value; }
        }

        /// <summary>
        /// Operator-to-method-name tables grouped by arity: map1 holds the unary Not, map2 the
        /// binary Implies and Iff, and map0 the n-ary And and Or, which receive all arguments as
        /// one array.
        /// </summary>
        private Dictionary<Operator, String> operatorMap1 = null;
        private Dictionary<Operator, String> operatorMap2 = null;
        private Dictionary<Operator, String> operatorMap0 = null;

        /// <summary>
        /// When non-null, names in this map parse to bound (quantified) variables instead of free
        /// constants; null means every variable is free.
        /// </summary>
        private Dictionary<Variable, BoundVariable> GlobalBoundVariables;

        /// <summary>
        /// Builds the operator tables before Reset so the context exists before any parse; this
        /// leaves one base scope pushed.
        /// </summary>
        private BooleanProver()
        {
            CreateAndInitOperatorMap();
            Reset();
        }

        private void CreateAndInitOperatorMap()
        {
            operatorMap1 = new Dictionary<Operator, string>();
            operatorMap2 = new Dictionary<Operator, string>();
            operatorMap0 = new Dictionary<Operator, string>();

            OperatorsFactory factory = OperatorsFactory.GetInstance();
            operatorMap1.Add(factory.NegOp, "MkNot");
            operatorMap0.Add(factory.AndOp, "MkAnd");
            operatorMap0.Add(factory.OrOp, "MkOr");

            operatorMap2.Add(factory.ImpliesOp, "MkImplies");
            operatorMap2.Add(factory.IffOp, "MkIff");
        }

        /// <summary>
        /// Creates the context and true/false terms only on the first call; every call, including
        /// the first, pushes a new scope.
        /// </summary>
        private void Reset()
        {
            if (z3 == null) {
                z3 = MakeContext();

                FALSE = z3.MkFalse();
                TRUE = z3.MkTrue();
            }
            z3.Push();
        }

        /// <summary>
        /// Model generation is enabled so that CheckAndGetModel can return a satisfying assignment;
        /// the Config is disposed once the Context has been built from it.
        /// </summary>
        private Context MakeContext()
        {
            Config cfg = new Config();
            cfg.SetParamValue("MODEL", "true");
            var z3 = new Context(cfg);
            cfg.Dispose();
            return z3;
        }

        /// <summary>
        /// Creates the instance on first use and returns the same object afterwards.
        /// </summary>
        public static BooleanProver GetInstance()
        {
            if (proverInstance == null)
                proverInstance = new BooleanProver();
            return proverInstance;
        }

        /// <summary>
        /// A fresh variable map is built per call and thrown away, since only the yes/no answer is
        /// returned.
        /// </summary>
        public bool CheckSAT(Expr expr)
        {
            Bijection<Variable, Term> variableMap = new Bijection<Variable, Term>();
            Term t = ParseBoolean(expr, variableMap);

            Model model;
            return CheckSAT(z3, t, out model, false);
        }

        /// <summary>
        /// On SAT, every variable seen while parsing gets its value from the model; on UNSAT the
        /// assignment is null.
        /// </summary>
        public bool CheckAndGenerateSAT(Expr expr, out Dictionary<Variable, bool> satAssgn)
        {
            Bijection<Variable, Term> variableMap = new Bijection<Variable, Term>();
            Term t = ParseBoolean(expr, variableMap);

            Model model;
            bool ret = CheckSAT(z3, t, out model, true);

            // Example: for "(a && !b)" the result is {a: true, b: false}.
            satAssgn = ret ? new Dictionary<Variable, bool>() : null;
            if (ret) {
                foreach (Variable v in variableMap.FwdKeys)
                    satAssgn[v] = lookupBoolValue(model, variableMap.LookupFwd(v));
            }
            // The model is disposed here after all values have been read, because lookups need it
            // alive.
            if (model != null)
                model.Dispose();
            return ret;
        }

        /// <summary>
        /// Evaluates the term in the model and compares it with the cached true and false terms;
        /// the debug assertion requires one of the two to match.
        /// </summary>
        private bool lookupBoolValue(Model m, Term term)
        {
            Term eval = m.Eval(term);
            bool isTrue = z3.IsEq(eval, TRUE),
                isFalse = z3.IsEq(eval, FALSE);
            Debug.Assert(isTrue || isFalse);
            return isTrue;
        }

        /// <summary>
        /// Same as the single-expression overload, but every expression in the set is asserted
        /// together and the work is done under a lock on the context.
        /// </summary>
        public bool CheckAndGenerateSAT(Set<Expr> cs, out Dictionary<Variable, bool> satAssgn)
        {
            bool ret;
            Model model;

            Bijection<Variable, Term> variableMap = new Bijection<Variable, Term>();
            var terms = new List<Term>();

            lock (z3) {
                foreach (Expr expr in cs)
                    terms.Add(ParseBoolean(expr, variableMap));
                    
                /* By popping out of check-sat and re-invoking it, we pop
                 *  out once the concrete user constraints 
                 */
                ret = CheckSAT(z3, terms, out model, true);
                satAssgn = ret ? new Dictionary<Variable, bool>() : null;
                if (ret) {
                    foreach (Variable v in variableMap.FwdKeys)
                        satAssgn[v] = lookupBoolValue(model, variableMap.LookupFwd(v));
                    model.Dispose();
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns only the variables whose value is forced by the constraints; variables that can
        /// be either true or false are left out of the result.
        /// </summary>
        public Dictionary<Variable, Boolean> CheckPartial(Set<Expr> vc)
        {
            lock (z3) {
                List<Term> terms = new List<Term>();
                Bijection<Variable, Term> variableMap = new Bijection<Variable, Term>();
                foreach (Expr expr in vc)
                    terms.Add(ParseBoolean(expr, variableMap));

                // RevKeys are the Z3 terms, so each variable is tested by its term and translated
                // back by makeReadable.
                var boolV = new List<Term>(variableMap.RevKeys);
                Dictionary<Term, Boolean> decided;
                CheckPartialSAT(z3, terms, boolV, out decided);
                return makeReadable(decided, variableMap);
            }
        }

        /// <summary>
        /// Enumerates up to K distinct solutions by solving, recording the assignment, and adding a
        /// clause that blocks it before solving again. The caller's set is changed, since the
        /// blocking clauses are added to vcs. The return value is the number found, which is less
        /// than K once the constraints become unsatisfiable.
        /// </summary>
        public int GetAtmostKSols(Set<Expr> vcs, int K,
            out List<Dictionary<Variable, Boolean>> candidateSols)
        {
            int cntSol = 0;
            bool okay = true;
            candidateSols = new List<Dictionary<Variable, bool>>();
            while (cntSol < K) {
                Dictionary<Variable, Boolean> asgn;
                okay = CheckAndGenerateSAT(vcs, out asgn);
                if (!okay)
                    break;
                candidateSols.Add(asgn);
                vcs.Add(negateSol(asgn));
                cntSol++;
            }
            return cntSol;
        }

        /// <summary>
        /// Builds a clause that excludes exactly this assignment: each variable becomes itself if
        /// true or its negation if false, the literals are conjoined and the conjunction negated.
        /// Example: {a: true, b: false} gives !(a &amp;&amp; !b).
        /// </summary>
        private Expr negateSol(Dictionary<Variable, bool> sol)
        {
            ExpressionFactory efac = ExpressionFactory.GetInstance();
            Operator andOp = OperatorsFactory.GetInstance().AndOp,
                negOp = OperatorsFactory.GetInstance().NegOp;
            var orExprs = new List<Expr>();
            foreach (var v in sol.Keys)
                orExprs.Add(sol[v] ? v : efac.GetCompoundExpr(negOp, v));
            return efac.GetCompoundExpr(negOp, efac.GetCompoundExpr(andOp, orExprs));
        }

        /// <summary>
        /// Translates Z3 terms back to Variables through the reverse side of the bijection.
        /// </summary>
        private Dictionary<Variable, Boolean> makeReadable(
            Dictionary<Term, Boolean> decided,
            Bijection<Variable, Term> boolV)
        {
            var dec = new Dictionary<Variable, bool>();
            foreach (var x in decided.Keys)
                dec.Add(boolV.LookupRev(x), decided[x]);
            return dec;
        }

        /// <summary>
        /// Asserts every expression of the set in one scope; the matching Pop after the check
        /// removes them again so the next query starts clean.
        /// </summary>
        public bool CheckSAT(Set<Expr> vc)
        {
            var terms = new List<Term>();

            Bijection<Variable, Term> variableMap = new Bijection<Variable, Term>();
            foreach (Expr expr in vc)
                terms.Add(ParseBoolean(expr, variableMap));

            z3.Push();
            foreach (Term t in terms)
                z3.AssertCnstr(t);

            Model model;
            bool ret = checkState(z3, out model, false);

            z3.Pop();

            return ret;
        }

        /// <summary>
        /// First checks that the constraints alone are satisfiable, otherwise it throws
        /// UnsatisfiableException. Then each variable is tested in its own scope, once with v
        /// asserted and once with !v. If v makes the set unsatisfiable, v is forced false; if !v
        /// does, it is forced true. Example: with constraints {a, a || b}, asserting !a is unsat,
        /// so a maps to true, while b is free and omitted.
        /// </summary>
        private void CheckPartialSAT(Context z3, List<Term> context, List<Term> vars, out Dictionary<Term, bool> decided)
        {
            decided = new Dictionary<Term, bool>();

            z3.Push();
            foreach (Term t in context)
                z3.AssertCnstr(t);
            Model m;
            if (!checkState(z3, out m, false)) {
                z3.Pop();
                throw new UnsatisfiableException();
            }

            foreach (Term v in vars) {
                bool unsatIfTrue = false,
                    unsatIfFalse = false;

                z3.Push();
                z3.AssertCnstr(v);
                var status = checkState(z3, out m, false);
                if (!status)
                    unsatIfTrue = true;
                z3.Pop();

                z3.Push();
                z3.AssertCnstr(z3.MkNot(v));
                status = checkState(z3, out m, false);
                if (!status)
                    unsatIfFalse = true;
                z3.Pop();

                // Both tests failing would contradict the base check above, which already found
                // the constraints satisfiable.
                if (unsatIfTrue && unsatIfFalse)
                    throw new Exception("true == false!? or incorrect states manipulated");

                if (unsatIfTrue)
                    decided.Add(v, false);
                if (unsatIfFalse)
                    decided.Add(v, true);
            }

            // Matches the Push before the base constraints; the unsatisfiable-base throw pops its
            // own scope, while the other early throws above skip this Pop and leave a scope on the context.
            z3.Pop();
        }

        /// <summary>
        /// Push, assert, check, pop: the returned model stays readable after the pop, and callers
        /// dispose it.
        /// </summary>
        private bool CheckSAT(Context z3, List<Term> terms, out Model model, bool generateModel)
        {
            z3.Push();
            foreach (Term t in terms)
                z3.AssertCnstr(t);

            bool ret = checkState(z3, out model, generateModel);
            z3.Pop();
            return ret;
        }

        /// <summary>
        /// Single-term form of the scoped check above.
        /// </summary>
        private bool CheckSAT(Context z3, Term r, out Model model, bool generateModel)
        {
            z3.Push();
            z3.AssertCnstr(r);
            bool ret = checkState(z3, out model, generateModel);
            z3.Pop();
            return ret;
        }

        /// <summary>
        /// The model is requested only when generateModel is true; otherwise it stays null. True
        /// and False map to the result, and Undef, where Z3 could not decide, becomes an exception.
        /// </summary>
        private bool checkState(Context z3, out Model model, bool generateModel)
        {
            model = null;
            bool ret;
            LBool res;
            if (generateModel)
                res = z3.CheckAndGetModel(ref model);
            else
                res = z3.Check();
            switch (res) {
                case LBool.False:
                    ret = false;
                    break;
                case LBool.True:
                    ret = true;
                    break;
                case LBool.Undef:
                    throw new Exception("Z3 failed to prove/disprove");
                default:
                    throw new Exception("Unreachable");
            }
            return ret;
        }

        private Sort BoolType(Context z3)
        {
            return z3.MkBoolSort();
        }

        /// <summary>
        /// Names registered as bound variables give their de Bruijn term. Any other name gives a
        /// Boolean constant, and Z3 returns the same constant for the same name and sort, so
        /// repeated occurrences of a name refer to one variable.
        /// </summary>
        private Term MakeVariable(Context z3, String name)
        {
            Variable v = new Variable(name);
            if (GlobalBoundVariables != null && GlobalBoundVariables.ContainsKey(v))
            {
                return GlobalBoundVariables[v].Variable;
            }
            else
                return z3.MkConst(name, BoolType(z3));
        }

        /// <summary>
        /// Passing null clears the bound-variable table so that later parses create only free
        /// constants; otherwise each bound variable is keyed by the Variable the factory returns
        /// for its name.
        /// </summary>
        private void initializeBoundVarGlobals(List<BoundVariable> boundVars)
        {
            if (boundVars == null)
            {
                GlobalBoundVariables = null;
            }
            else
            {
                ExpressionFactory efac = ExpressionFactory.GetInstance();
                GlobalBoundVariables 
                    = new Dictionary<Variable, BoundVariable>();
                foreach (BoundVariable bv in boundVars)
                {
                    GlobalBoundVariables[efac.GetVariable(bv.VarName) as Variable] = bv;
                }
            }
        }

        /// <summary>
        /// Builds a universal quantifier with weight 0 over the sorts and symbols of the bound
        /// variables, in the order given; the body must refer to them through their de Bruijn
        /// terms.
        /// </summary>
        private Term MakeForall(Context z3, BoundVariable[] boundVariables, Pattern[] patterns, Term body)
        {
            var vbles = new List<BoundVariable>(boundVariables);

            Sort[] types = vbles.ConvertAll(bv => bv.Type).ToArray();
            Symbol[] symbols = vbles.ConvertAll(bv => bv.Symbol).ToArray();
            return z3.MkForall(0, patterns, types, symbols, body);
        }

        /// <summary>
        /// Existential counterpart of MakeForall, with the same argument order and weight.
        /// </summary>
        private Term MakeExists(Context z3, BoundVariable[] boundVariables, Pattern[] patterns, Term body)
        {
            List<BoundVariable> vbles = new List<BoundVariable>(boundVariables);

            Sort[] types = vbles.ConvertAll(bv => bv.Type).ToArray();
            Symbol[] symbols = vbles.ConvertAll(bv => bv.Symbol).ToArray();
            return z3.MkExists(0, patterns, types, symbols, body);
        }

        /// <summary>
        /// Records each distinct Variable once in vars, so callers can read back its value or its
        /// forced status. Any expression that is not a Variable, a Boolean constant or a Boolean
        /// compound is rejected.
        /// </summary>
        private Term ParseBoolean(Expr expr, Bijection<Variable, Term> vars)
        {
            Term ret;
            if (expr is Variable)
            {
                ret = MakeVariable(z3, (expr as Variable).Name);
                if (!(vars.ContainsFwdKey(expr as Variable)))
                    vars.Add(expr as Variable, ret);
                return ret;
            } else if (expr is ConstantExpr<bool>)
                return (expr as ConstantExpr<bool>).Value ? TRUE : FALSE;
            else if (expr is BooleanCompoundExpression)
            {
                Operator boperator = (expr as BooleanCompoundExpression).Operator;
                List<Term> args = (expr as BooleanCompoundExpression).Arguments.ConvertAll(e => ParseBoolean(e, vars));

                // The argument list is wrapped as one object so reflection passes it as a single
                // Term[] parameter to MkAnd or MkOr. Example: "(a && (! a))" becomes MkAnd([a,
                // MkNot(a)]).
                if (operatorMap0.ContainsKey(boperator))
                {
                    String fn = operatorMap0[boperator];
                    return invokeMethod(z3, fn, new object[] { (args.Cast<Term>()).ToArray() });
                }
                else if (operatorMap1.ContainsKey(boperator))
                {
                    String fn = operatorMap1[boperator];
                    if (args.Count != 1)
                        throw new Exception("Received more than two args for binary operator");
                    return invokeMethod(z3, fn, args[0]);
                }
                else if (operatorMap2.ContainsKey(boperator))
                {
                    String fn = operatorMap2[boperator];
                    if (args.Count != 2)
                        throw new Exception("Received more than two args for binary operator");
                    return invokeMethod(z3, fn, args[0], args[1]);
                }
                else
                    throw new Exception("Invalid op");
            } else
                throw new Exception("");
        }

        private Term invokeMethod(Context z3, String fn, Term arg)
        {
            object[] args = { arg };
            return invokeMethod(z3, fn, args);
        }

        private Term invokeMethod(Context z3, String fn, Term arg1, Term arg2)
        {
            object[] args = { arg1, arg2 };
            return invokeMethod(z3, fn, args);
        }

        /// <summary>
        /// Calls the Context instance method with this name through reflection and casts its result
        /// to Term; the method names come from the operator tables.
        /// </summary>
        private Term invokeMethod(Context z3, String fn, object[] args)
        {
            Type t = typeof (Context);
            return ((Term) t.InvokeMember(fn, System.Reflection.BindingFlags.InvokeMethod, null, z3, args));
        }
        
        /// <summary>
        /// Runs a few sample queries on a fresh instance, including an unsatisfiable one, and
        /// prints the assignment found for the last formula.
        /// </summary>
        public static void DoUnitTest()
        {
            BooleanProver prover = new BooleanProver();
            prover.CheckSAT(ExpressionParser.GetInstance().Parse("(a && b)"));
            prover.CheckSAT(ExpressionParser.GetInstance().Parse("(a && b && c)"));
            prover.CheckSAT(ExpressionParser.GetInstance().Parse("(a && (! a))"));
            Dictionary<Variable, bool> satAssgn;
            prover.CheckAndGenerateSAT(ExpressionParser.GetInstance().Parse("((a || b || c) && ((! a) || (! b) || (! c)) && (a || b || (! c)))"), out satAssgn);
            System.Console.WriteLine("SAT: "+GenericUtils.DictionaryToStr(satAssgn, "; "));                                   
        }
    }
}
