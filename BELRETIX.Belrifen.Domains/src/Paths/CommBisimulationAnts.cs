/*
 * Checks bisimulation over several communicating processes. Like the single-path variant, it
 * builds a map from unknown IDs to expressions once and substitutes it into conditional predicates
 * and the path, but stepping follows the round-robin scheduling of its base class. Non-conditional
 * statements use the base step, which also advances the scheduler; conditionals are handled here
 * and then call moveToNextLoc explicitly. When both branches are feasible the ant splits into
 * itself and a clone, and the clone carries the same instantiation map.
 */
namespace BELRETIX.Belrifen.Domains.Paths
{
    using BELRETIX.Belrifen.ProgramDS;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class CommBisimulationAnts : CommunicatingAnts
    {
        private Map<int, Expr> InstMap;
        public Map<int, Expr> OriginalInstMap { get { return this.InstMap; } }

        public CommBisimulationAnts(List<AntPosition> pos, Map<Expr,Expr> sndRcvFns, Map<Unknown, Set<Fact>> instMap)
            : base(pos, sndRcvFns)
        {
            // store the instantiation map
            this.InstMap = new Map<int, Expr>();
            foreach (Unknown u in instMap.Keys)
                this.InstMap.Add(u.ID, getSingleExpr(instMap[u]));
        }

        /// <summary>
        /// With one fact the result is that fact's expression. With more, every fact must be a
        /// predicate and they are combined by AND; for instance three predicate facts a, b, c yield
        /// one compound AND of a, b and c.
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
        public CommBisimulationAnts(List<Expr> IN, List<Expr> OUT, List<Expr> MID, List<Expr> ASSERT, List<AntPosition> pos, Path path,
            Dictionary<Variable, int> ver, int steps, int pcIndex, Bijection<string,string> sndRcvFns,
            List<Variable> clocks, List<Expr> endAsserts, Map<int, Expr> instMap)
            : base(IN, OUT, MID, ASSERT, pos, path, ver,steps, pcIndex, sndRcvFns, clocks, endAsserts)
        {
            this.InstMap = instMap;
        }

        /// <summary>
        /// take a builtin step of a single ant if possible; otherwise, take its completely instantiated path.
        /// </summary>
        /// <param name="ant">any newly created ant</param>
        public void TakeStep(out Ants ant)
        {
            Statement st = positions[pcIndex].GetStatement;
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
                handleConditional(cs, newPred, pred, newPaths, out ant);
                // Advances the step count and schedule after the branch. Only this ant is
                // advanced, so a clone created in handleConditional keeps the step count and
                // pcIndex from before the conditional.
                moveToNextLoc();
            }
            else throw new NotImplementedException();
        }
        
        /// <summary>
        /// getFeasibleSides decides from the substituted paths and both predicate forms which
        /// branches can be taken. If both can, the clone follows the true successor with the
        /// true-side fact and is returned, while this ant follows the false successor. Otherwise
        /// this ant takes the one feasible side and no new ant is returned.
        /// </summary>
        private void handleConditional(ConditionalStatement cs, Expr pred, Expr predOld, List<Path> paths, out Ants newWorkerAnt)
        {
            bool trueSideFeasible;
            bool falseSideFeasible;

            Fact trueSideFact;
            Fact falseSideFact;
            getFeasibleSides(paths, pred, predOld, out trueSideFeasible, out falseSideFeasible, out trueSideFact, out falseSideFact);

            if (!trueSideFeasible && !falseSideFeasible) throw new Exception("Not possible");

            if (trueSideFeasible && falseSideFeasible)
            {
                CommBisimulationAnts clone = this.Clone();
                clone.addFact(trueSideFact);
                clone.Positions[this.pcIndex].TakeStep(cs.TrueSuccessor);
                newWorkerAnt = clone;

                this.addFact(falseSideFact);
                this.positions[this.pcIndex].TakeStep(cs.FalseSuccessor);
            }
            else
            {
                this.addFact(trueSideFeasible ? trueSideFact : falseSideFact);
                this.positions[this.pcIndex].TakeStep(trueSideFeasible ? cs.TrueSuccessor : cs.FalseSuccessor);
                newWorkerAnt = null;
            }
        }

        /// <summary>
        /// Copies the lists, the version counters and every position so the split ants move
        /// independently; the path is cloned, while sndRcvFns and InstMap are shared.
        /// </summary>
        private CommBisimulationAnts Clone()
        {
            List<Expr> IN = (this.IN == null) ? null : new List<Expr>(this.IN);
            List<Expr> OUT = (this.OUT == null) ? null : new List<Expr>(this.OUT);
            List<Expr> MID = (this.MID == null) ? null : new List<Expr>(this.MID);
            List<Expr> ASSERT = (this.ASSERT == null) ? null : new List<Expr>(this.ASSERT);
            Dictionary<Variable, int> cloneVer = new Dictionary<Variable, int>(this.versions);
            List<AntPosition> starts = new List<AntPosition>();
            foreach (AntPosition p in this.Positions) 
                starts.Add(p.Clone());
            // note that sndRcvFns is not cloned since it is a readonly dictionary
            List<Variable> cloneClocks = new List<Variable>(this.Clocks);
            List<Expr> cloneEnds = new List<Expr>(this.EndAsserts);
            // instMap is not cloned since it is readonly
            return new CommBisimulationAnts(IN, OUT, MID, ASSERT, starts,
                this.path.Clone(), cloneVer,this.Steps,this.pcIndex, this.sndRcvFns,
                cloneClocks, cloneEnds, this.InstMap);
        }
    }
}
