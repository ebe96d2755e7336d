using System;
using System.Collections.Generic;
using System.Linq;

using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;

namespace BELRETIX.Belrifen.Domains.Paths
{
    /// <summary>
    /// Makes the copy of an ant that takes the true side of a fork.
    /// </summary>
    public delegate Ants CloneFn();

    /// <summary>
    /// One ant follows one path of a procedure, statement by statement, keeping each variable's
    /// current version and the facts that hold along the path. Version 0 is the entry state; an
    /// assignment gives its target one more than the highest version in use.
    /// </summary>
    public class Ants
    {
        protected List<Expr> IN, OUT, MID, ASSERT;
        protected AntPosition position;
        protected Path path;
        protected Dictionary<Variable, int> versions;
        /// <summary>
        /// Set when no side of a conditional, or an assumption, can hold: the ant then never ends
        /// and its step count is past every bound, so the traverser drops it.
        /// </summary>
        private bool dead;

        public Path Path { get { return path; } }
        public List<Fact> Facts { get { return path.GetFacts; } }
        public List<Expr> In { get { return IN; } }
        public List<Expr> Out { get { return OUT; } }
        public List<Expr> Assert { get { return ASSERT; } }
        public int Steps { get { return dead ? int.MaxValue : position.Steps; } }
        public bool ReachedEnd { get { return !dead && !position.CanTakeStep; } }

        public Ants(AntPosition pos)
            : this(new List<Expr>(), new List<Expr>(), new List<Expr>(), new List<Expr>(), pos, new Path(), new Dictionary<Variable, int>())
        {
            if (pos == null) return;
            Procedure p = pos.StartingPosition.Procedure;
            foreach (Variable v in p.LocalVariables.Concat(p.Parameters).Concat(p.GlobalsRW))
                versions[v] = 0;
        }

        public Ants(List<Expr> IN, List<Expr> OUT, List<Expr> MID, List<Expr> ASSERT, AntPosition pos, Path path,
            Dictionary<Variable, int> ver)
        {
            this.IN = IN;
            this.OUT = OUT;
            this.MID = MID;
            this.ASSERT = ASSERT;
            this.position = pos;
            this.path = path;
            this.versions = ver;
        }

        private Ants Clone()
        {
            return new Ants(new List<Expr>(IN), new List<Expr>(OUT), new List<Expr>(MID), new List<Expr>(ASSERT),
                position.Clone(), path.Clone(), new Dictionary<Variable, int>(versions));
        }

        /// <summary>
        /// Executes the current statement and moves on; newAnt is the ant of the true side when a
        /// conditional forks, else null.
        /// </summary>
        public void TakeStep(out Ants newAnt)
        {
            Statement st = position.GetStatement;
            newAnt = null;
            if (st.IsAssignmentStmt)
                addFactFromStmt(st.AsAssignmentStmt);
            else if (st.IsCallStmt)
                processCallStmt(st.AsCallStmt);
            else if (st.IsConditionalStmt)
            {
                ConditionalStatement cs = st.AsConditionalStmt;
                Expr p = cs.Predicate.AsExpr;
                handleConditional(cs, p, p, new List<Path> { path }, new CloneFn(Clone), out newAnt);
                return;
            }
            else if (!st.IsNopStmt && !st.IsBranchStmt)
                throw new NotImplementedException("Unrecognized statement: " + st);
            position.TakeStep();
        }

        /// <summary>
        /// Brings every variable to the highest version in use, recording y:m = y:old for those
        /// behind, and returns that version. A second call adds nothing.
        /// </summary>
        public int createVersionBarrier()
        {
            int m = maxVersion();
            List<Variable> behind = versions.Keys.Where(v => versions[v] < m).ToList();
            behind.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            foreach (Variable v in behind)
            {
                addFact(Fact.GetFact(GDCandUFSElement.ParseExpr(ExpressionFactory.GetInstance().GetCompoundExpr(
                    OperatorsFactory.GetInstance().EqualsOp, verVar(v, m), verVar(v, versions[v])))));
                versions[v] = m;
            }
            return m;
        }

        protected void addFact(Fact f)
        {
            path.NextStep(f);
        }

        /// <summary>
        /// x := e gives x a new version and the fact x:new = e, with e at the current versions.
        /// </summary>
        protected void addFactFromStmt(AssignmentStatement s)
        {
            Variable x = s.LValue as Variable;
            if (x == null) throw new NotImplementedException("Only assignments to variables: " + s);
            Expr rhs = versioned(s.RValue);
            addFact(Fact.GetFact(GDCandUFSElement.ParseExpr(ExpressionFactory.GetInstance().GetCompoundExpr(
                OperatorsFactory.GetInstance().EqualsOp, newVersion(x), rhs))));
        }

        protected void processCallStmt(CallStatement s)
        {
            switch (s.CalledProcedureName)
            {
                case FrontEndParams.StmtAssumeName:
                    foreach (Expr a in s.Arguments)
                        foreach (Expr c in conjuncts(versioned(argPredicate(a))))
                        {
                            if (c is ConstantExpr<bool>) dead = true;
                            else addFact(Fact.GetFact(GDCandUFSElement.ParseExpr(c)));
                        }
                    break;
                case FrontEndParams.StmtAssertName:
                    foreach (Expr a in s.Arguments)
                        ASSERT.AddRange(conjuncts(versioned(argPredicate(a))));
                    break;
                case FrontEndParams.StmtInName:
                    IN.AddRange(s.Arguments);
                    break;
                case FrontEndParams.StmtOutName:
                    OUT.AddRange(s.Arguments);
                    break;
                default:
                    // _PARAS_NONDET and every other call: the output takes an unconstrained value.
                    if (s.Output is Variable) newVersion(s.Output as Variable);
                    break;
            }
        }

        /// <summary>
        /// Forks when both sides are feasible: the clone takes the true side and is handed out,
        /// this ant the false side. With no feasible side the ant is dead.
        /// </summary>
        protected void handleConditional(ConditionalStatement cs, Expr pred, Expr predOld, List<Path> paths, CloneFn clone, out Ants newWorkerAnt)
        {
            bool trueSideFeasible, falseSideFeasible;
            Fact trueSideFact, falseSideFact;
            getFeasibleSides(paths, pred, predOld, out trueSideFeasible, out falseSideFeasible, out trueSideFact, out falseSideFact);
            newWorkerAnt = null;
            if (trueSideFeasible && falseSideFeasible)
            {
                Ants ant = clone();
                ant.addFact(trueSideFact);
                ant.position.TakeStep(cs.TrueSuccessor);
                newWorkerAnt = ant;
                this.addFact(falseSideFact);
                this.position.TakeStep(cs.FalseSuccessor);
            }
            else if (trueSideFeasible || falseSideFeasible)
            {
                this.addFact(trueSideFeasible ? trueSideFact : falseSideFact);
                this.position.TakeStep(trueSideFeasible ? cs.TrueSuccessor : cs.FalseSuccessor);
            }
            else dead = true;
        }

        /// <summary>
        /// trueSideFact and falseSideFact are the facts of predOld and of its negation. A side of
        /// pred is feasible when it is satisfiable with the unknown-free facts of one of the paths;
        /// a pred that holds an unknown leaves both sides feasible.
        /// </summary>
        protected void getFeasibleSides(List<Path> paths, Expr pred, Expr predOld, out bool trueSideFeasible, out bool falseSideFeasible,
            out Fact trueSideFact, out Fact falseSideFact)
        {
            trueSideFeasible = falseSideFeasible = true;
            if (ExprGetter.GetUnknowns(pred).Count == 0)
            {
                // Versioned before predOld, whose unknowns may move the versions to a barrier.
                List<Expr> atoms = conjuncts(versioned(pred));
                trueSideFeasible = paths.Exists(p => isFeasible(p, atoms));
                falseSideFeasible = atoms.Exists(a => paths.Exists(p => isFeasible(p, new List<Expr> { negate(a) })));
            }
            Expr old = versioned(predOld);
            trueSideFact = Fact.GetFact(GDCandUFSElement.ParseExpr(old));
            falseSideFact = Fact.GetFact(GDCandUFSElement.ParseExpr(negate(old)));
        }

        private bool isFeasible(Path p, List<Expr> side)
        {
            List<IAbstractElement> elems = new List<IAbstractElement>();
            foreach (Fact f in p.GetFacts)
                if (ExprGetter.GetUnknowns(f.PredToExpr()).Count == 0) elems.Add(f.AsPredicate);
            foreach (Expr e in side) elems.Add(GDCandUFSElement.ParseExpr(e));
            if (elems.Count == 0) return true;
            return !Z3TheoremProver.GetInstance().CheckImplication(AbstractElementUtils.constructCDomElem(elems),
                AbstractElementUtils.constructCDomElem(new List<IAbstractElement> { AbstractElementUtils.GetFalse().ToAbstractElement(false) }));
        }

        /// <summary>
        /// A string argument is parsed (it may end with the NUL of a C string), any other is taken
        /// as the predicate.
        /// </summary>
        private Expr argPredicate(Expr a)
        {
            if (!(a is ConstantExpr<string>)) return a;
            return ExpressionParser.GetInstance().Parse((a as ConstantExpr<string>).Value.TrimEnd('\0'));
        }

        /// <summary>
        /// The atoms of a conjunction, without true.
        /// </summary>
        private List<Expr> conjuncts(Expr e)
        {
            List<Expr> ret = new List<Expr>();
            if (e is CompoundExpression && (e as CompoundExpression).Operator is AndOperator)
                foreach (Expr a in (e as CompoundExpression).Arguments) ret.AddRange(conjuncts(a));
            else if (!(e is ConstantExpr<bool> && (e as ConstantExpr<bool>).Value)) ret.Add(e);
            return ret;
        }

        private Expr negate(Expr e)
        {
            if (e is ConstantExpr<bool>) return ExpressionFactory.GetInstance().GetConstant(!(e as ConstantExpr<bool>).Value);
            if (e is CompoundExpression && (e as CompoundExpression).Operator is NegationOperator) return (e as CompoundExpression).Arguments[0];
            return ExpressionFactory.GetInstance().GetCompoundExpr(OperatorsFactory.GetInstance().NegOp, e);
        }

        /// <summary>
        /// Variables at their current versions; unknowns at a barrier, where every variable stands
        /// at the unknown's version.
        /// </summary>
        private Expr versioned(Expr e)
        {
            return versioned(e, ExprGetter.GetUnknowns(e).Count == 0 ? -1 : createVersionBarrier());
        }

        private Expr versioned(Expr e, int barrier)
        {
            ExpressionFactory factory = ExpressionFactory.GetInstance();
            if (e is UnknownExpression) return factory.GetUnknownExpression((e as Unknown).ID, barrier);
            if (e is UnknownRelationalExpression) return factory.GetUnknownPredicate((e as Unknown).ID, barrier);
            if (e is CompoundExpression)
                return factory.GetCompoundExpr((e as CompoundExpression).Operator,
                    (e as CompoundExpression).Arguments.ConvertAll(a => versioned(a, barrier)));
            // A variable first met here (an ant without a position starts with none) is at its entry version.
            if (e is Variable && !versions.ContainsKey(e as Variable)) versions[e as Variable] = 0;
            return ExprGetter.changeToVersionedVars(e, versions);
        }

        private Expr newVersion(Variable x)
        {
            versions[x] = maxVersion() + 1;
            return verVar(x, versions[x]);
        }

        private int maxVersion()
        {
            return versions.Count == 0 ? 0 : versions.Values.Max();
        }

        private Expr verVar(Variable v, int version)
        {
            return ExpressionFactory.GetInstance().GetVersionedVariable(v.Name, version);
        }
    }
}
