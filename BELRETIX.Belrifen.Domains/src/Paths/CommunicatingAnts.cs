/*
 * Explores several processes together as one interleaved symbolic run. A list of positions holds
 * one program point per process, and pcIndex names the process whose statement runs next. Each
 * TakeStep executes that statement: it records facts, branches at conditionals, or collects clock
 * and end-assertion markers from special calls. moveToNextLoc then counts the step and moves to
 * the next process that can still step, and when no process can step the ant sets ReachedEnd.
 * Clones share the send/receive pairs but copy the positions, lists, versions and path.
 */
namespace BELRETIX.Belrifen.Domains.Paths
{
    using BELRETIX.Belrifen.ProgramDS;
    using System;
    using System.Collections.Generic;

    public class CommunicatingAnts : Ants
    {
        private bool reachedEnd;
        public bool ReachedEnd { get { return this.reachedEnd; } }
        protected List<AntPosition> positions;
        public List<AntPosition> Positions { get { return this.positions; } }
        protected int steps;
        public int Steps { get { return this.steps; } }

        protected Bijection<string, string> sndRcvFns;
        protected int pcIndex;
        private List<Variable> clocks;
        public List<Variable> Clocks { get { return this.clocks; } }
        private List<Expr> endAsserts;
        public List<Expr> EndAsserts { get { return this.endAsserts; } }

        /// <summary>
        /// The sndRcvFns pairs are stored by their string forms. Clocks, end assertions and MID
        /// start empty so markers can append to them.
        /// </summary>
        public CommunicatingAnts(List<AntPosition> starts, Map<Expr, Expr> sndRcvFns) : base(null)
        {
            // The base receives a null single position; this class works from the positions list
            // instead, starting at process 0.
            this.steps = 0;
            this.pcIndex = 0;
            this.reachedEnd = false;
            this.positions = starts;
            this.sndRcvFns = getPairs(sndRcvFns);
            this.MID = new List<Expr>();
            this.clocks = new List<Variable>();
            this.endAsserts = new List<Expr>();
        }

        /// <summary>
        /// Used by Clone; reachedEnd is set to false here rather than copied.
        /// </summary>
        protected CommunicatingAnts(List<Expr> IN, List<Expr> OUT, List<Expr> MID, List<Expr> ASSERT,
            List<AntPosition> starts, Path path, Dictionary<Variable, int> ver, int steps, int pcIndex,
            Bijection<string, string> sndRcvFns, List<Variable> clocks, List<Expr> endAsserts)
            : base(IN, OUT, MID, ASSERT, null, path, ver)
        {     
            this.reachedEnd = false;
            this.steps = steps;
            this.pcIndex = pcIndex;
            this.positions = starts;
            this.sndRcvFns = sndRcvFns;
            this.clocks = clocks;
            this.endAsserts = endAsserts;
        }

        private Bijection<string,string> getPairs(Map<Expr,Expr> sndRcvFns)
        {
            Bijection<string, string> bij = new Bijection<string, string>();
            foreach (Expr e in sndRcvFns.Keys)
                bij.Add(e.ToString(), sndRcvFns[e].ToString());
            return bij;
        }
     
        /// <summary>
        /// Executes the statement at pcIndex for one process. Assignments, calls and nops advance
        /// that position before any fact is added, whereas a conditional's position is moved inside
        /// handleConditional. Every branch ends in moveToNextLoc, so each call adds one step, while
        /// an unrecognized statement throws before the schedule changes.
        /// </summary>
        public void TakeStep(out Ants ant)
        {
            AntPosition pos = positions[pcIndex];
            Statement st = pos.GetStatement;
            if (st.IsAssignmentStmt)
            {
                pos.TakeStep();
                ant = null;
                addFactFromStmt(st.AsAssignmentStmt);
            }
            else if (st.IsConditionalStmt)
            {
                
                ConditionalStatement cs = st.AsConditionalStmt;
                Expr pred = cs.Predicate.AsExpr;
                List<Path> paths = new List<Path> { path };
                handleConditional(cs, pred, pred, paths, out ant);
            }
            else if (st.IsCallStmt)
            {
                pos.TakeStep();
                ant = null;
                // Calls named _PARAS_CLOCK and _PARAS_OUTASSERT are markers whose arguments are
                // collected rather than processed as calls.
                if (st.AsCallStmt.CalledProcedureName.Equals("_PARAS_CLOCK"))
                    processClockMarker(st.AsCallStmt.Arguments);
                else if (st.AsCallStmt.CalledProcedureName.Equals("_PARAS_OUTASSERT"))
                    processEndAssertMarker(st.AsCallStmt.Arguments); 
                else
                    processCallStmt(st.AsCallStmt);
            }
            else if (st.IsNopStmt)
            {
                pos.TakeStep();
                ant = null;
            }
            else throw new Exception("Unrecognized statement.");
            moveToNextLoc();
            
        }

        /// <summary>
        /// If no other process can step, the loop wraps round to the current index last, so a
        /// single runnable process keeps running. With none runnable, pcIndex stays where it is and
        /// ReachedEnd becomes true.
        /// </summary>
        protected void moveToNextLoc()
        {
            steps++;
            // change pc to next ant that is not at end
            bool found = false;
            // Starting at pcIndex and adding 1 before each test means the first candidate is
            // pcIndex+1. With 3 processes and pcIndex 0, the checks go 1, 2, 0.
            int next = pcIndex;
            for (int i = 0; i < this.positions.Count; i++)
            {
                next = (next + 1) % this.positions.Count;
                if (positions[next].CanTakeStep)
                {
                    found = true;
                    break;
                }
            }
            if (found) this.pcIndex = next;
            else
                reachedEnd = true;
        }


        private void processClockMarker(List<Expr> clks)
        {
            // Arguments that are not Variable instances become null entries, since the conversion
            // uses as.
            List<Variable> conv = clks.ConvertAll((Expr e) => e as Variable);
            this.clocks.AddRange(conv);
        }

        private void processEndAssertMarker(List<Expr> assert)
        {
            // ConvertAll builds the whole list before AddRange, so one non-string argument throws
            // and leaves endAsserts unchanged.
            this.endAsserts.AddRange(
                assert.ConvertAll((Expr str) => 
                {
                    if (str is ConstantExpr<string>)
                        return ExpressionParser.GetInstance().Parse((str as ConstantExpr<string>).Value);
                    else throw new Exception("The end assertion needs to provided as a string.");
                }));
        }


        /// <summary>
        /// getFeasibleSides evaluates the predicate over the given paths. If both sides are
        /// feasible, the clone takes the true successor and is handed back while this ant takes the
        /// false successor. With only one feasible side there is no clone and the out ant is null;
        /// with none feasible it throws.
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
                // The clone is made before either fact is added, so it keeps the pre-branch facts
                // and gains only the true-side one.
                CommunicatingAnts clone = this.Clone();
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
        /// Positions, lists and version counters are copied and the path is cloned, so the copies
        /// diverge freely; sndRcvFns is shared.
        /// </summary>
        private CommunicatingAnts Clone()
        {
            List<Expr> IN = (this.IN == null) ? null : new List<Expr>(this.IN);
            List<Expr> OUT = (this.OUT == null) ? null : new List<Expr>(this.OUT);
            List<Expr> MID = (this.MID == null) ? null : new List<Expr>(this.MID);
            List<Expr> ASSERT = (this.ASSERT == null) ? null : new List<Expr>(this.ASSERT);
            Dictionary<Variable, int> cloneVer = new Dictionary<Variable, int>(this.versions);
            List<AntPosition> starts = new List<AntPosition>();
            foreach (AntPosition st in this.Positions) 
                starts.Add(st.Clone());            
            List<Variable> cloneClocks = new List<Variable>(this.clocks);
            List<Expr> cloneEnds = new List<Expr>(this.endAsserts);
            return new CommunicatingAnts(IN, OUT, MID, ASSERT, starts,this.path.Clone(), cloneVer,
                this.steps, this.pcIndex, this.sndRcvFns, cloneClocks, cloneEnds);

        }
    }
}
