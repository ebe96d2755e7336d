/*
 * A control-flow-graph node: an ordered list of statements, the owning procedure, successor and
 * predecessor lists, and role flags for entry, exit, unwind and loop header. Each block takes its
 * id from a static counter when it is built. Equality and hashing rest on that id alone, which
 * lets blocks serve as dictionary and set keys. Edges are not linked both ways: AddSuccessor and
 * AddPredecessor each change one list, so callers must update both ends.
 */
using System;
using System.Collections.Generic;

namespace BELRETIX.Belrifen.ProgramDS
{
    /// <summary>
    /// A sequence of statements bundled together
    /// </summary>
    [Serializable]
    public class BasicBlock
    {
        private int id;
        private Procedure procedure;
        private List<Statement> statements;
        private List<BasicBlock> successors;
        private List<BasicBlock> predecessors;
        private bool isHeader;

        private bool isEntryBlock;
        private bool isExitBlock;
        private bool isUnwindBlock;

        /// <summary>
        /// Next id to hand out, shared by every block in the process; ids rise in construction
        /// order, e.g. three new blocks after SetGlobalID = 10 get ids 10, 11 and 12.
        /// </summary>
        private static int GlobalID = 0;


        /// <summary>
        /// Write-only; moving the counter back to an id already in use gives new blocks that
        /// compare Equal to older ones.
        /// </summary>
        public static int SetGlobalID
        {
            set
            {
                GlobalID = value;
            }
        }
        public int Id { get { return id; } }

        public List<Statement> Statements { get { return statements; } }

        public Procedure Procedure{ get{ return procedure; } }

        public List<BasicBlock> Successors
        {
            get { return successors; }
        }

        public List<BasicBlock> Predecessors
        {
            get { return predecessors; }
        }

        public bool IsEntryBlock
        {
            get { return isEntryBlock; }
            set { isEntryBlock = value; }
        }

        public bool IsExitBlock
        {
            get { return isExitBlock; }
            set { isExitBlock = value; }
        }

        public bool IsUnwindBlock
        {
            get { return isUnwindBlock; }
            set { isUnwindBlock = value; }
        }

        public bool IsHeader
        {
            get { return isHeader; }
            set { isHeader = value; }
        }
        
		public BasicBlock(Procedure proc)
        {
            this.id = GlobalID++;
            this.procedure = proc;

            this.statements = new List<Statement>();
            this.predecessors = new List<BasicBlock>();
            this.successors = new List<BasicBlock>();

            this.isEntryBlock = false;
            this.isExitBlock = false;
            this.isUnwindBlock = false;
            this.isHeader = false;
        }

		/// <summary>
		/// Shifts every existing statement one place later.
		/// </summary>
		public void AddStatementAtBeginning(Statement s)
		{
			statements.Insert(0, s);
		}
		
		public void AddStatement(Statement s)
		{
			statements.Add(s);
		}
		
		/// <summary>
		/// loc must lie in 0..Count, otherwise List.Insert throws ArgumentOutOfRangeException.
		/// </summary>
		public void AddStatementAt(Statement s, int loc)
		{
			statements.Insert(loc, s);
		}

        public void AddSuccessor(BasicBlock bb)
        {
            successors.Add(bb);
        }

        public void AddPredecessor(BasicBlock bb)
        {
            predecessors.Add(bb);
        }

        /// <summary>
        /// Removes only the first match, found through Equals and therefore by id; a block that is
        /// not in the list is ignored.
        /// </summary>
        public void RemoveSuccessor(BasicBlock bb)
        {
            successors.Remove(bb);
        }

        public void RemovePredecessor(BasicBlock bb)
        {
            predecessors.Remove(bb);
        }

        /// <summary>
        /// Requires the exact same runtime type, so an instance of a subclass never equals a plain
        /// BasicBlock, even with the same id.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }
            return this.id == (obj as BasicBlock).id;
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        /// <summary>
        /// Multi-line dump, e.g. "BB4 (header)", then "Predecessors: BB1 BB3", then "Successors:
        /// BB5", then one tab-indented line per statement.
        /// </summary>
        public override string ToString()
        {
            string ret = "BB" + id + ((this.isHeader) ? " (header)":" (not header)");
            ret += "\nPredecessors:";
            foreach (BasicBlock bb in predecessors)
            {
                ret += " BB" + bb.id;
            }
            ret += "\nSuccessors:";
            foreach (BasicBlock bb in successors)
            {
                ret += " BB" + bb.id;
            }
            ret += "\nStatements:\n";
            foreach (Statement s in statements)
            {
                ret += "\t" + s + "\n";
            }
            return ret;
        }
    }
}
