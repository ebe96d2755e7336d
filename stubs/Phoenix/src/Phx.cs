// Stand-in for the Phoenix compiler framework's types (namespaces Phx, Phx.Controls, Phx.Phases):
// plain data classes with only what the compiler plug-in (BELRETIX.Belrifen.PhxPlugin) uses, filled in by the `cl` stand-in.
using System;
using System.Collections.Generic;
using System.Text;
using Phx.Graphs;
using Phx.IR;

namespace Phx
{
    public struct Name
    {
        private readonly string text;
        public Name(string text) { this.text = text; }
        public bool IsNull { get { return text == null; } }
        public static explicit operator string(Name name) { return name.text; }
        public override string ToString() { return text; }
    }

    public abstract class PlugIn
    {
        public abstract void RegisterObjects();
        public abstract void BuildPhases(Phases.PhaseConfiguration config);
        public abstract string NameString { get; }
    }

    public static class Output
    {
        public static void Write(string s) { Console.Write(s); }
        public static void WriteLine(string s) { Console.WriteLine(s); }
    }

    public enum CondCode
    {
        Equals, NotEquals, Less, LessEquals, Greater, GreaterEquals,
        UnsignedLess, UnsignedLessEquals, UnsignedGreater, UnsignedGreaterEquals
    }

    public static class Utility
    {
        /// <summary>Decodes a C string: the bytes up to the first NUL, at most count of them.</summary>
        public static unsafe string Utf8Decode(byte* data, int count)
        {
            int n = 0;
            while (n < count && data[n] != 0) n++;
            return Encoding.UTF8.GetString(data, n);
        }
    }

    /// <summary>A compilation unit: the module (named after the source file) or one of its functions.</summary>
    public class Unit
    {
        public string NameString;
        public Unit ParentUnit;
        public FlowGraph FlowGraph;
        public bool IsFunctionUnit { get { return this is FunctionUnit; } }
        public FunctionUnit AsFunctionUnit { get { return this as FunctionUnit; } }
        public override string ToString() { return NameString; }
    }

    public class FunctionUnit : Unit
    {
        public Symbols.Table SymbolTable = new Symbols.Table();
        public Instruction FirstInstruction;

        public void DeleteFlowGraph() { FlowGraph = null; }

        /// <summary>
        /// Splits the instruction list into blocks: a label starts a block unless the block holds only
        /// labels so far; a branch, switch, EXITFUNCTION or UNWIND ends one. Edges go to every label a
        /// branch or switch names, else to the next block (none after EXITFUNCTION and UNWIND).
        /// </summary>
        public void BuildFlowGraphWithoutEH()
        {
            FlowGraph = new FlowGraph();
            List<BasicBlock> blocks = FlowGraph.BasicBlocks;
            Dictionary<uint, BasicBlock> labels = new Dictionary<uint, BasicBlock>();
            BasicBlock block = null;
            bool ends = true;
            for (Instruction instr = FirstInstruction; instr != null; instr = instr.Next)
            {
                if (ends || (instr.IsLabelInstruction && !block.Instructions.TrueForAll(i => i.IsLabelInstruction)))
                {
                    block = new BasicBlock();
                    block.Id = (uint)blocks.Count + 1;
                    blocks.Add(block);
                }
                block.Instructions.Add(instr);
                instr.BasicBlock = block;
                if (instr.IsLabelInstruction) labels[instr.AsLabelInstruction.LabelId] = block;
                ends = instr.IsBranchInstruction || instr.IsSwitchInstruction || instr.IsExitFunction || instr.IsUnwind;
            }
            for (int k = 0; k < blocks.Count; k++)
            {
                Instruction last = blocks[k].Instructions[blocks[k].Instructions.Count - 1];
                if (last.IsBranchInstruction || last.IsSwitchInstruction)
                {
                    foreach (Operand opnd in Operand.Iterator(last.SourceOperandList))
                        if (opnd.IsLabelOperand) blocks[k].AddSuccessor(labels[opnd.LabelId]);
                }
                else if (!last.IsExitFunction && !last.IsUnwind && k + 1 < blocks.Count)
                    blocks[k].AddSuccessor(blocks[k + 1]);
            }
        }
    }
}

namespace Phx.Controls
{
    public class ComponentControl
    {
        public static ComponentControl New(string name, string description, string source) { return new ComponentControl(); }
    }

    public class StringControl
    {
        public static StringControl New(string name, string description, string source) { return new StringControl(); }
        /// <summary>The cl stand-in takes no option that sets a control, so every value is the empty default.</summary>
        public string GetValue(Unit unit) { return ""; }
    }
}

namespace Phx.Phases
{
    public class PhaseConfiguration
    {
        public PhaseList PhaseList = new PhaseList();
    }

    public class PhaseList
    {
        public List<Phase> Phases = new List<Phase>();
        public Phase FindByName(string name) { return Phases.Find(p => p.NameString == name); }
    }

    /// <summary>A pass of the compiler; the host runs each phase of the list, in order, on every unit.</summary>
    public abstract class Phase
    {
        public string NameString;
        public PhaseConfiguration Configuration;
        public Controls.ComponentControl PhaseControl;

        public void Initialize(PhaseConfiguration config, string name)
        {
            Configuration = config;
            NameString = name;
        }

        public void InsertAfter(Phase phase)
        {
            List<Phase> phases = Configuration.PhaseList.Phases;
            phases.Insert(phases.IndexOf(this) + 1, phase);
        }

        public void DoPhase(Unit unit) { Execute(unit); }

        protected abstract void Execute(Unit unit);
    }
}
