using System;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.Paths
{
    public class AntPosition
    {
        private Procedure p;
        private BasicBlock b;
        private int stmtIndex;
        private int steps;

        private BasicBlock start;

        public int Steps { get { return steps; } }
        public bool CanTakeStep 
        {
            get
            {
                // True while statements remain in the current block, or when the block has a
                // successor to move to. A block with no successors and no remaining statements is
                // the end.
                return stmtIndex < b.Statements.Count || b.Successors.Count != 0;
            }
        }

        public Statement GetStatement 
        {
            get
            {
                // Only valid while stmtIndex is less than the statement count. After TakeStep has
                // jumped to an empty exit block, this would throw.
                return b.Statements[stmtIndex];
            }
        }

        public bool AtLoopHeader { get { return b.IsHeader; } }
        /// <summary>
        /// Compares against the block the walker started from, which is how a walk detects it has
        /// come back round a loop.
        /// </summary>
        public bool BackToStart { get { return start.Equals(b); } }

        public BasicBlock StartingPosition { get { return start; } }

        /// <summary>
        /// This constructor is used to create an ant from an existing
        /// ant, but say at a loop header.
        /// </summary>
        /// <param name="bb"></param>
        /// <param name="stmtIndex"></param>
        /// <param name="stepsAlreadyTaken"></param>
        /// <param name="start"></param>
        public AntPosition(BasicBlock bb, int stmtIndex, int stepsAlreadyTaken, BasicBlock start)
        {
            this.p = bb.Procedure;
            this.b = bb;
            this.stmtIndex = stmtIndex;
            this.steps = stepsAlreadyTaken;
            this.start = start;
        }

        /// <summary>
        /// This constructor is used to create a new ant from the initial
        /// block of a Procedure.
        /// </summary>
        /// <param name="startingBB"></param>
        public AntPosition(BasicBlock startingBB)
        {
            this.p = startingBB.Procedure;
            this.b = startingBB;
            this.stmtIndex = 0;
            this.steps = 0;
            this.start = startingBB;
        }

        public AntPosition Clone()
        {
            // Copies position, step count and starting block. The result moves independently of
            // this one.
            return new AntPosition(b, stmtIndex, steps, start);
        }

        /// <summary>
        /// Counts every statement executed, whatever block it is in. Only when the current block is
        /// exhausted does the walker move to another block.
        /// </summary>
        public void TakeStep(BasicBlock optionalNextBB = null)
        {
            stmtIndex++;
            steps++;

            if (stmtIndex >= b.Statements.Count)
            {
                /* Now we have to move the pointer to the appropriate location. */
                BasicBlock nextBB;
                if (optionalNextBB != null) 
                {
                    /* There has been some jump-inducing intermediate code (for loops).
                     * Please read comment in AssignAnt TakeStep for more info. */
                    nextBB = optionalNextBB;
                }
                else
                {
                    // Without an explicit target, a block must have exactly one successor. Branch
                    // choice has to be made by the caller through optionalNextBB.
                    if (b.Successors.Count != 1) throw new Exception("No unique successor to proceed to.");
                    nextBB = b.Successors[0];
                }
                // Empty blocks are skipped so the pointer always lands on a statement. A block
                // with no successors is the exit and is kept even if empty, so that CanTakeStep
                // can report the end.
                if (nextBB.Successors.Count != 0)
                {
                    while (nextBB.Statements.Count == 0 && nextBB.Successors.Count != 0)
                    {
                        // Empty intermediate blocks must also have a single successor. Any branch
                        // inside them cannot be resolved here.
                        if (nextBB.Successors.Count != 1) throw new Exception("No unique successor to proceed to.");
                        nextBB = nextBB.Successors[0];
                    }
                }
                JumpToBB(nextBB);
            }
        }

        private void JumpToBB(BasicBlock bb)
        {
            this.b = bb;
            this.stmtIndex = 0;
        }
    }
}
