/*
 * Checks one pass through a loop body: the ant enters the loop through its guard, explores the
 * body branch by branch, and stops when it reaches a loop header again. At that header it either
 * finishes, if it is back at its starting position, or starts a fresh ant on the header's false
 * successor with all local versions reset to 0. Ordinary statements go to the base step, and inner
 * conditionals go to the base branch handler with a clone delegate.
 */
namespace BELRETIX.Belrifen.Domains.Paths
{
    using BELRETIX.Belrifen.ProgramDS;
    using System;
    using System.Collections.Generic;

    public class LivenessAnts : Ants
    {
        private bool reachedEnd;
        public bool ReachedEnd { get { return this.reachedEnd; } }
        private List<Variable> allVars;

        private Loop loop;
        public Loop Loop { get { return this.loop; } }
        public bool EndAtStart { get { return this.position.BackToStart; } }

        /// <summary>
        /// Every local starts at version 0, so fresh ants, including those created at a loop
        /// header, begin from the same numbering.
        /// </summary>
        public LivenessAnts(AntPosition pos, List<Variable> locals, Loop l) : base(pos)
        {
            this.reachedEnd = false;
            this.allVars = locals;
            foreach (Variable v in locals)
                this.versions[v] = 0;
            this.loop = l;
        }

        private LivenessAnts(List<Expr> IN, List<Expr> OUT, List<Expr> MID, List<Expr> ASSERT,AntPosition pos, Path path,
            Dictionary<Variable, int> ver, List<Variable> locals, Loop l) : base(IN, OUT, MID, ASSERT, pos, path, ver)
        {
            this.reachedEnd = false;
            this.allVars = locals;
            this.loop = l;
        }

        /// <summary>
        /// Requires a nop followed by a conditional and throws otherwise. It steps over the nop,
        /// then takes the conditional's true successor to land inside the loop body.
        /// </summary>
        public void MoveIntoLoop()
        {
            if (!position.GetStatement.IsNopStmt)
                throw new NotImplementedException("A liveness ant always starts at a loop with unknown guard");
            position.TakeStep();
            if (!position.GetStatement.IsConditionalStmt)
                throw new NotImplementedException("A liveness ant always starts at a loop with unknown guard");
            BasicBlock next = position.GetStatement.AsConditionalStmt.TrueSuccessor;
            position.TakeStep(next);
        }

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
                // A loop header ends this ant instead of branching; any other conditional may
                // fork.
                if (!position.AtLoopHeader)
                {
                    List<Path> paths = new List<Path>();
                    paths.Add(path);
                    handleConditional(cs, cs.Predicate.AsExpr, cs.Predicate.AsExpr, paths, new CloneFn(Clone), out ant);
                }
                else
                {
                    this.reachedEnd = true;   
                    if (position.BackToStart)
                    {
                        ant = null;
                    }
                    else
                    {
                        // The new ant gets fresh facts and versions but keeps the starting
                        // position, and it shares allVars and the loop object with this one.
                        AntPosition newPos = new AntPosition(cs.FalseSuccessor, 0, 0, position.StartingPosition);
                        ant = new LivenessAnts(newPos, this.allVars, loop);
                    }
                }
            }
            else throw new NotImplementedException();
            
        }

        private LivenessAnts Clone()
        {
            List<Expr> IN = (this.IN == null) ? null : new List<Expr>(this.IN);
            List<Expr> OUT = (this.OUT == null) ? null : new List<Expr>(this.OUT);
            List<Expr> MID = (this.MID == null) ? null : new List<Expr>(this.MID);
            List<Expr> ASSERT = (this.ASSERT == null) ? null : new List<Expr>(this.ASSERT);
            Dictionary<Variable, int> cloneVer = new Dictionary<Variable,int>(this.versions);
            List<Variable> cloneVars = new List<Variable>(this.allVars);
            AntPosition clonePos = this.position.Clone();
            return new LivenessAnts(IN,OUT, MID, ASSERT,clonePos, this.path.Clone(),cloneVer, cloneVars, this.loop);
        }
    }
}
