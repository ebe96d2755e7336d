/*
 * Walks one program path symbolically like its base ant, but at each conditional it first
 * substitutes a fixed map from unknown IDs to expressions into the predicate and the path, then
 * decides which branches are feasible. The constructor turns each unknown's set of facts into one
 * expression. After construction the map is never reassigned, and it is passed by reference to
 * every clone. Assignments, calls and nops go to the base step. A conditional hands the
 * substituted predicate, the original predicate, the substituted paths and a clone delegate to the
 * base branch handler, which may hand back a second ant.
 */
namespace BELRETIX.Belrifen.Domains.Paths
{
    using BELRETIX.Belrifen.ProgramDS;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class BisimulationAnts : Ants
    {
        private Map<int, Expr> InstMap;
        public Map<int, Expr> OriginalInstMap { get { return this.InstMap; } }

        public BisimulationAnts(AntPosition pos, Map<Unknown, Set<Fact>> instMap)
            : base(pos)
        {
            // store the instantiation map
            this.InstMap = new Map<int, Expr>();
            foreach (Unknown u in instMap.Keys)
                this.InstMap.Add(u.ID, getSingleExpr(instMap[u]));
        }

        /// <summary>
        /// A single fact becomes its expression, in predicate form when it is a predicate. Several
        /// facts must all be predicates and are joined with AND; for example {p, q} gives p AND q.
        /// </summary>
        private Expr getSingleExpr(Set<Fact> set)
        {
            List<Fact> input = set.ToList();
            Expr result;

            if (set.Count == 1)
            {
                Fact f = input[0];
                result = (f.IsPred) ? f.PredToExpr() : f.ToExpr();
            }
            else
            {
                if (!input.TrueForAll(f => f.IsPred))
                    throw new Exception("Too many or too few elements for expression unknown.");

                List<Expr> preds = new List<Expr>();
                foreach (Fact f in input)
                    preds.Add(f.PredToExpr());
                result = ExpressionFactory.GetInstance().GetCompoundExpr(OperatorsFactory.GetInstance().AndOp, preds);
            }
            return result;
        }
        
        /// <summary>
        /// Constructor to make a copy of any given parasimulation ant.
        /// </summary>
        public BisimulationAnts(List<Expr> IN, List<Expr> OUT, List<Expr> MID, List<Expr> ASSERT, AntPosition pos, Path path,
            Dictionary<Variable, int> ver, Map<int, Expr> instMap)
            : base(IN, OUT, MID, ASSERT, pos, path, ver)
        {
            this.InstMap = instMap;
        }

        /// <summary>
        /// take a builtin step of a single ant if possible; otherwise, take its completely instantiated path.
        /// </summary>
        /// <param name="ant">any newly created ant</param>
        public void TakeStep(out Ants ant)
        {
            Statement st = position.GetStatement;
            if (st.IsAssignmentStmt || st.IsCallStmt || st.IsNopStmt)
            {
                base.TakeStep(out ant);
            }
            else if(st.IsConditionalStmt)
            {
                ConditionalStatement cs = st.AsConditionalStmt;
                Expr pred = cs.Predicate.AsExpr;
                Expr newPred = Path.InstantiateSingle(InstMap, pred);
                List<Path> newPaths = path.Instantiate(InstMap);
                handleConditional(cs, newPred, pred, newPaths, new CloneFn(Clone), out ant);
            }
            else throw new NotImplementedException();
        }
        
        /// <summary>
        /// Copies the lists and version counters so the two ants can diverge independently, clones
        /// the position and path, and shares InstMap.
        /// </summary>
        private BisimulationAnts Clone()
        {
            List<Expr> IN = new List<Expr>(this.IN);
            List<Expr> OUT = (this.OUT == null) ? null : new List<Expr>(this.OUT);
            List<Expr> MID = (this.MID == null) ? null : new List<Expr>(this.MID);
            List<Expr> ASSERT = (this.ASSERT == null) ? null : new List<Expr>(this.ASSERT);
            Dictionary<Variable, int> cloneVer = new Dictionary<Variable, int>(this.versions);
            // instMap is not cloned since it is readonly
            return new BisimulationAnts(IN, OUT, MID, ASSERT, position.Clone(), path.Clone(), cloneVer, InstMap);
        }
    }
}
