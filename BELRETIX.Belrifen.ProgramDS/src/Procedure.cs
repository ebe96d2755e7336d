/*
 * Holds one procedure of the program model: its name, owning program, parameters, locals, the
 * globals it touches, per-variable field data, per-expression types, and its basic blocks with
 * designated entry, exit and unwind blocks. Blocks are appended through AddBlock. Once EntryBlock
 * is set and every successor is in the block list, TagHeaders copies the control-flow edges into a
 * TopologyMap, asks GenerateSCC for headers starting at the entry node, and flags those blocks.
 * Equality and hashing use the name alone.
 */
using System;
using System.Collections.Generic;

using Program=BELRETIX.Belrifen.ProgramDS.Program;


namespace BELRETIX.Belrifen.ProgramDS
{
    [Serializable]
    public class Procedure
    {

        List<Variable> locals;
        List<Variable> arguments;
        List<Variable> globalsRW; // List of Globals that are read/modified in the procedure

        /// <summary>
        /// Stays null until the Fields setter runs; the setter stores a copy of the given
        /// dictionary, while the getter hands out the stored dictionary itself.
        /// </summary>
        Dictionary<Variable, List<FieldData>> fields; 
        Dictionary<Expr, ProgramType> types;
        
        Program program;
        string procName;

        BasicBlock entryBlk;
        BasicBlock exitBlk;
        BasicBlock unwindBlk;
        List<BasicBlock> basicBlockList;


        uint srcLno;

        public Procedure(string proc, Program prog, List<Variable> locals, List<Variable> args)
        {
            procName = proc;
            program = prog;
            this.locals = locals;
            this.arguments = args;
            globalsRW = new List<Variable>();
            basicBlockList = new List<BasicBlock>();
            
            srcLno = 0;
        }


        /// <summary>
        /// Setting a block also raises its IsEntryBlock flag, so assigning null throws
        /// NullReferenceException at that step; the exit and unwind setters behave the same way.
        /// </summary>
        public BasicBlock EntryBlock
        {
            get { return entryBlk; }
            set 
            { 
                entryBlk = value;
                entryBlk.IsEntryBlock = true;
            }
        }

        public BasicBlock ExitBlock
        {
            get { return exitBlk; }
            set
            {
                exitBlk = value;
                exitBlk.IsExitBlock = true;
            }
        }

        public BasicBlock UnwindBlock
        {
            get { return unwindBlk; }
            set
            {
                unwindBlk = value;
                unwindBlk.IsUnwindBlock = true;
            }
        }

        public uint SrcLineNumber
        {
            get { return srcLno; }
            set { srcLno = value; }
        }

        public List<Variable> GlobalsRW
        {
            get { return globalsRW; }
            set { globalsRW = value; }
        }

        public string Name
        {
            get { return procName; }
        }

        public List<BasicBlock> BasicBlocks
        {
            get { return basicBlockList; }
        }

        /// <summary>
        /// The getter returns a read-only view over the stored list; the setter copies the given
        /// items into a new list, so later changes to the source do not reach this procedure.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<Variable> Parameters
        {
            get { return arguments.AsReadOnly(); }
            set { arguments = new List<Variable>(value); }
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<Variable> LocalVariables
        {
            get { return locals.AsReadOnly(); }
            set { locals = new List<Variable>(value); }
        }

        public Dictionary<Variable,List<FieldData>> Fields
        {
            get { return fields; }
            set { fields = new Dictionary<Variable,List<FieldData>>(value); }
        }

        public Dictionary<Expr, ProgramType> Types
        {
            get { return types; }
            set { types = new Dictionary<Expr,ProgramType>(value); }
        }

        /// <summary>
        /// Rejects null and any block already present as judged by Contains, so each block appears
        /// once and getBBTopology can key its node dictionary by block without a duplicate-key
        /// error.
        /// </summary>
        public void AddBlock(BasicBlock bb)
        {
            if (bb == null || basicBlockList.Contains(bb))
                throw new Exception("Null BB or already present.");
            basicBlockList.Add(bb);
        }

        /// <summary>
        /// Builds the block graph, passes it to GenerateSCC, and sets IsHeader on each block behind
        /// a node that GetAllHeaders returns when started from the entry node; flags already set on
        /// other blocks are left as they are.
        /// </summary>
        public void TagHeaders()
        {
            INode start;
            TopologyMap<GraphNode, GraphEdge> topology = getBBTopology(out start);
            GenerateSCC<GraphNode, GraphEdge> algo = new GenerateSCC<GraphNode,GraphEdge>(topology);
            IEnumerable<BasicBlock> headers = algo.GetAllHeaders(start as GraphNode).ConvertAll<BasicBlock>(getBasicBlockFromNode);
            foreach (BasicBlock header in headers)
                header.IsHeader = true;
        }

        private BasicBlock getBasicBlockFromNode(INode node)
        {
            return node.Data as BasicBlock;
        }

        /// <summary>
        /// Creates one GraphNode per block and one weight-1 edge per successor link; for example,
        /// blocks A and B with A→B and B→A give two nodes and two edges. Every successor and the
        /// entry block must be in the block list, or the dictionary lookup throws
        /// KeyNotFoundException.
        /// </summary>
        private TopologyMap<GraphNode, GraphEdge> getBBTopology(out INode startNode)
        {
            TopologyMap<GraphNode, GraphEdge> tmap = new TopologyMap<GraphNode, GraphEdge>();

            Dictionary<BasicBlock, INode> allNodes = new Dictionary<BasicBlock, INode>();

            INode n;
            foreach (BasicBlock bb in basicBlockList)
            {
                n = new GraphNode(bb);
                allNodes.Add(bb, n);
                tmap.addNode(n);
            }

            foreach (BasicBlock bb in basicBlockList)
            {
                
                foreach(BasicBlock succ in bb.Successors)
                    tmap.addEdge(allNodes[bb],allNodes[succ],1);
              

            }

            startNode = allNodes[entryBlk];

            return tmap;
            

        }

        /// <summary>
        /// Two procedures are equal when their names match, whatever their blocks;
        /// Program.AddProcedure relies on this to reject a second procedure with the same name.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj == null || GetType() != obj.GetType())
                return false;

            return procName == (obj as Procedure).procName;
        }

        public override int GetHashCode()
        {
            return procName.GetHashCode();
        }

        /// <summary>
        /// Reads Id from the entry, exit and unwind blocks, so all three must be set before
        /// calling.
        /// </summary>
        public override string ToString()
        {
            String toRet = "Procedure " + procName;

            toRet += "\nEntryBlk: " + EntryBlock.Id;
            toRet += "\nExitBlk: " + ExitBlock.Id;
            toRet += "\nUnwindBlk: " + UnwindBlock.Id;

            toRet += "\nBasicBlocks:";
            foreach (BasicBlock bb in basicBlockList)
                toRet = toRet + "\n" +bb.ToString();
            return toRet;
        }
    }//End of class Procedure

}
