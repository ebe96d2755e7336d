// Stand-in for the Phoenix compiler framework's intermediate representation (namespaces Phx.IR and
// Phx.Graphs): instructions with linked operand lists, and the flow graph of a function.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Phx.Symbols;
using Phx.Targets.Architectures;

namespace Phx.IR
{
    public enum OperandKind { VariableOperand, ImmediateOperand, MemoryOperand, LabelOperand, FunctionOperand }

    public enum InstructionKind { Value, Compare, Branch, Call, Switch, Label, Pragma }

    public class Opcode
    {
        public int Id;
        public string NameString;
        public Opcode(int id, string name) { Id = id; NameString = name; }
    }

    /// <summary>An operand of one instruction; the operands of a list are chained through Next.</summary>
    public class Operand
    {
        public OperandKind OperandKind;
        public Symbol Symbol;
        public Instruction Instruction;
        public Operand Next;
        public bool IsAddress, IsTemporary, IsRegister, IsTemporaryRegister;
        public bool IsExplicit = true, IsDataflow = true;
        public uint TemporaryId;
        public Operand BaseOperand;
        public uint LabelId;

        public bool IsVariableOperand { get { return OperandKind == OperandKind.VariableOperand; } }
        public bool IsLabelOperand { get { return OperandKind == OperandKind.LabelOperand; } }
        public bool IsIntImmediate { get { return this is ImmediateOperand; } }
        public VariableOperand AsVariableOperand { get { return this as VariableOperand; } }
        public ImmediateOperand AsImmediateOperand { get { return this as ImmediateOperand; } }
        public MemoryOperand AsMemoryOperand { get { return this as MemoryOperand; } }

        public static IEnumerable<Operand> Iterator(Operand first)
        {
            for (Operand opnd = first; opnd != null; opnd = opnd.Next)
                yield return opnd;
        }

        public override string ToString()
        {
            switch (OperandKind)
            {
                case OperandKind.ImmediateOperand: return AsImmediateOperand.IntValue32.ToString();
                case OperandKind.MemoryOperand: return "[" + BaseOperand + "]";
                case OperandKind.LabelOperand: return "$L" + LabelId;
                default: return (IsAddress ? "&" : "") + (IsTemporary ? "t" + TemporaryId : Symbol.NameString);
            }
        }
    }

    public class VariableOperand : Operand
    {
        public Register Register;
        public VariableOperand() { OperandKind = OperandKind.VariableOperand; }
    }

    public class ImmediateOperand : Operand
    {
        public int IntValue32;
        public ImmediateOperand() { OperandKind = OperandKind.ImmediateOperand; }
    }

    public class MemoryOperand : Operand
    {
        public Types.Field Field;
        public MemoryOperand() { OperandKind = OperandKind.MemoryOperand; }
    }

    public class LabelOperand : Operand
    {
        public int LowerBoundValue;
        public bool IsCaseReference;
        public LabelOperand() { OperandKind = OperandKind.LabelOperand; }
    }

    public class FunctionOperand : Operand
    {
        public FunctionOperand() { OperandKind = OperandKind.FunctionOperand; }
    }

    /// <summary>
    /// One instruction of a function's list (chained through Next). Its first destination and first
    /// sources are the heads of the operand lists. ENTERFUNCTION, EXITFUNCTION and UNWIND are Pragma
    /// instructions known by their opcode name.
    /// </summary>
    public class Instruction
    {
        public InstructionKind InstructionKind;
        public Opcode Opcode;
        public Operand DestinationOperandList, SourceOperandList;
        public Instruction Next;
        public Graphs.BasicBlock BasicBlock;
        public FunctionUnit FunctionUnit;
        public uint LineNumber;
        public string FileName;

        public Instruction(InstructionKind kind, Opcode opcode) { InstructionKind = kind; Opcode = opcode; }

        public Operand DestinationOperand { get { return DestinationOperandList; } }
        public Operand SourceOperand1 { get { return SourceOperandList; } }
        public Operand SourceOperand2 { get { return SourceOperand1 == null ? null : SourceOperand1.Next; } }
        public Operand SourceOperand3 { get { return SourceOperand2 == null ? null : SourceOperand2.Next; } }

        public bool IsValueInstruction { get { return InstructionKind == InstructionKind.Value; } }
        public bool IsCompareInstruction { get { return InstructionKind == InstructionKind.Compare; } }
        public bool IsBranchInstruction { get { return InstructionKind == InstructionKind.Branch; } }
        public bool IsCallInstruction { get { return InstructionKind == InstructionKind.Call; } }
        public bool IsSwitchInstruction { get { return InstructionKind == InstructionKind.Switch; } }
        public bool IsLabelInstruction { get { return InstructionKind == InstructionKind.Label; } }
        public bool IsEnterFunction { get { return Opcode.NameString == "ENTERFUNCTION"; } }
        public bool IsExitFunction { get { return Opcode.NameString == "EXITFUNCTION"; } }
        public bool IsUnwind { get { return Opcode.NameString == "UNWIND"; } }
        public LabelInstruction AsLabelInstruction { get { return this as LabelInstruction; } }

        public uint GetLineNumber() { return LineNumber; }
        public Name GetFileName() { return new Name(FileName); }
        public string OpcodeToString() { return Opcode.NameString; }

        public static IEnumerable<Instruction> Iterator(Graphs.BasicBlock block) { return block.Instructions; }

        public override string ToString()
        {
            string dsts = string.Join(", ", Operand.Iterator(DestinationOperandList));
            return (dsts == "" ? "" : dsts + " = ") + (Opcode.NameString + " " + string.Join(", ", Operand.Iterator(SourceOperandList))).TrimEnd();
        }
    }

    public class ValueInstruction : Instruction
    {
        public ValueInstruction(Opcode opcode) : base(InstructionKind.Value, opcode) { }
    }

    public class CompareInstruction : Instruction
    {
        public CondCode ConditionCode;
        public CompareInstruction(Opcode opcode) : base(InstructionKind.Compare, opcode) { }
    }

    /// <summary>The first source is the call target; the arguments follow it.</summary>
    public class CallInstruction : Instruction
    {
        public CallInstruction(Opcode opcode) : base(InstructionKind.Call, opcode) { }
        public Operand CallTargetOperand { get { return SourceOperand1; } }
        public Symbol FunctionSymbol { get { return CallTargetOperand.Symbol; } }
    }

    public class SwitchInstruction : Instruction
    {
        public SwitchInstruction(Opcode opcode) : base(InstructionKind.Switch, opcode) { }
    }

    public class LabelInstruction : Instruction
    {
        public uint LabelId;
        public LabelInstruction(Opcode opcode) : base(InstructionKind.Label, opcode) { }
        public override string ToString() { return "$L" + LabelId + ":"; }
    }

    /// <summary>The initial data of a global: its bytes, kept at a fixed address.</summary>
    public class DataInstruction
    {
        private readonly IntPtr data;
        public uint ByteSize;
        public Fixup FixupList;

        public DataInstruction(byte[] bytes)
        {
            data = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, data, bytes.Length);
            ByteSize = (uint)bytes.Length;
        }

        public unsafe byte* GetDataPointer(uint offset) { return (byte*)data + offset; }
    }

    public class Fixup
    {
        public Symbol TargetSymbol;
    }
}

namespace Phx.Graphs
{
    public class Node
    {
        public uint Id;
        public FlowEdge SuccessorEdgeList;

        public uint SuccessorCount
        {
            get { uint n = 0; for (FlowEdge e = SuccessorEdgeList; e != null; e = e.NextSuccessorEdge) n++; return n; }
        }

        public Node NthSuccessorNode(uint n)
        {
            FlowEdge e = SuccessorEdgeList;
            for (; n > 0; n--) e = e.NextSuccessorEdge;
            return e.SuccessorNode;
        }

        /// <summary>Appends an edge to block, unless there is one already.</summary>
        public void AddSuccessor(BasicBlock block)
        {
            FlowEdge last = null;
            for (FlowEdge e = SuccessorEdgeList; e != null; last = e, e = e.NextSuccessorEdge)
                if (e.SuccessorNode == block) return;
            FlowEdge edge = new FlowEdge { SuccessorNode = block };
            if (last == null) SuccessorEdgeList = edge; else last.NextSuccessorEdge = edge;
        }
    }

    public class BasicBlock : Node
    {
        public List<IR.Instruction> Instructions = new List<IR.Instruction>();
        public static IEnumerable<BasicBlock> Iterator(FlowGraph graph) { return graph.BasicBlocks; }
        public override string ToString() { return "Block " + Id; }
    }

    public class FlowEdge
    {
        public BasicBlock SuccessorNode;
        public FlowEdge NextSuccessorEdge;
    }

    public class FlowGraph
    {
        public List<BasicBlock> BasicBlocks = new List<BasicBlock>();
        public BasicBlock LastBlock { get { return BasicBlocks[BasicBlocks.Count - 1]; } }
    }
}
