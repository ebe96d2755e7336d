/*
 * Three-address statements for the control flow graph: an abstract Statement with a source
 * location and type tests, and concrete assignment, two-way conditional, multi-way switch, call,
 * unconditional branch and no-op kinds. Control statements refer to their target BasicBlocks
 * directly, so serializing a statement also carries those blocks. StatementFactory is a single
 * instance built on first use; it checks for null only in assignments and conditionals.
 * Conditionals come out with no targets, which callers set afterwards through TrueSuccessor and
 * FalseSuccessor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.Contracts;

namespace BELRETIX.Belrifen.ProgramDS
{
    /// <summary>
    /// S ::= x := e | x := fn(args..) | goto(L1,L2,..) | assert(i,x) | assume(i,x) | skip
    /// </summary>
    [Serializable]
    public abstract class Statement
    {
        /// <summary>
        /// Source position of the statement; 0 and null until set.
        /// </summary>
        private uint lno;
        private string srcFileName;

        public uint LineNumber
        {
            get { return lno; }
            set { lno = value; }
        }

        public string SourceFileName
        {
            get { return srcFileName; }
            set { srcFileName = value; }
        }

        /// <summary>
        /// Each Is* test pairs with an As* cast below, which returns null when the statement is of
        /// a different kind.
        /// </summary>
        public bool IsAssignmentStmt
        {
            get { return this is AssignmentStatement; }
        }

        public bool IsConditionalStmt
        {
            get { return this is ConditionalStatement; }
        }

        public bool IsSwitchStmt
        {
            get { return this is SwitchStatement; }
        }

        public bool IsCallStmt
        {
            get { return this is CallStatement; }
        }

        public bool IsBranchStmt
        {
            get { return this is BranchStatement; }
        }

        public bool IsNopStmt
        {
            get { return this is NopStatement; }
        }

        public AssignmentStatement AsAssignmentStmt
        {
            get { return this as AssignmentStatement; }
        }

        public ConditionalStatement AsConditionalStmt
        {
            get { return this as ConditionalStatement; }
        }

        public SwitchStatement AsSwitchStmt
        {
            get { return this as SwitchStatement; }
        }
        
        public CallStatement AsCallStmt
        {
            get { return this as CallStatement; }
        }

        public BranchStatement AsBranchStmt
        {
            get { return this as BranchStatement; }
        }

        public NopStatement AsNopStmt
        {
            get { return this as NopStatement; }
        }
    }

    [Serializable]
    public class AssignmentStatement : Statement
    {
        private ILValue lhs;
        private Expr rhs;

        /// <summary>
        /// Leaves both sides null; they must be set before ToString is called.
        /// </summary>
        public AssignmentStatement()
        {
        }

        public AssignmentStatement(ILValue lhs, Expr rhs)
        {
            this.lhs = lhs;
            this.rhs = rhs;
        }

        public ILValue LValue
        {
            get { return lhs; }
            set { lhs = value; }
        }

        public Expr RValue
        {
            get { return rhs; }
            set { rhs = value; }
        }

        public override string ToString()
        {
            return lhs.ToString() + " := " + rhs.ToString();
        }
    }

    [Serializable]
    public class ConditionalStatement : Statement
    {
        /// <summary>
        /// Targets may stay null, in which case ToString leaves out the THEN or ELSE line.
        /// </summary>
        private IPredicate guard;
        private BasicBlock trueBB;
        private BasicBlock falseBB;

        public ConditionalStatement()
        {
        }

        public ConditionalStatement(IPredicate pred, BasicBlock trueSucc, BasicBlock falseSucc)
        {
            this.guard = pred;
            this.trueBB = trueSucc;
            this.falseBB = falseSucc;
        }

        public IPredicate Predicate { get { return guard; } set { guard = value; } }
        public BasicBlock TrueSuccessor { get { return trueBB; } set { trueBB = value; } }
        public BasicBlock FalseSuccessor { get { return falseBB; } set { falseBB = value; } }

        public override string ToString()
        {
            // e.g. "IF (x < y)" followed by a "THEN BB3" line and an "ELSE BB4" line.
            string ret = "IF (" + guard.ToString() + ")";
            if (trueBB != null) ret += "\n\t THEN BB" + trueBB.Id;
            if (falseBB != null) ret += "\n\t ELSE BB" + falseBB.Id;
            return ret;
        }
    }

    [Serializable]
    public class SwitchStatement : Statement
    {
        private Expr guard;
        /// <summary>
        /// cases[i] selects branches[i], so the two lists must line up by index.
        /// </summary>
        private List<Expr> cases;
        private List<BasicBlock> branches;

        public SwitchStatement()
        {
        }

        /// <summary>
        /// Constructor to initialize the guard, cases and the successors.
        /// </summary>
        /// <param name="switchGuard">The switch condition (guard expression)</param>
        /// <param name="cases">List of cases</param>
        /// <param name="succs">Corresponding targets to jumps made on those cases.</param>
        public SwitchStatement(Expr switchGuard, List<Expr> cases, List<BasicBlock> succs)
        {
            this.guard = switchGuard;
            this.cases = cases;
            this.branches = succs;
        }

        public Expr SwitchExpr { get { return guard; } }
        public List<Expr> CaseExprs { get { return cases; } }
        public List<BasicBlock> Successors { get { return branches; } }

        public override string ToString()
        {
            string ret = "SWITCH (" + guard + ")";
            // One line per case, e.g. "0: BB5"; branches must have at least as many items as
            // cases.
            for (int i = 0; i < cases.Count; ret +="\n\t"+ cases[i] + ": BB" + branches[i].Id, i++);
            return ret;
        }
    }

    [Serializable]
    public class CallStatement : Statement
    {
        private ILValue retVal;
        /// <summary>
        /// Fixed from retVal at construction; assigning Output later does not change it.
        /// </summary>
        private bool hasRetVal;
        private string procName;
        private List<Expr> fnArgs;
 
        public CallStatement(string proc, List<Expr> args, ILValue retVal)
        {
            this.procName = proc;
            this.fnArgs = args;
            this.retVal = retVal;
            this.hasRetVal = (retVal != null);
        }

        public string CalledProcedureName
        {
            get { return procName; }
        }

        public List<Expr> Arguments
        {
            get { return fnArgs; }
            set { fnArgs = value; }
        }

        public bool HasReturnValue
        {
            get { return hasRetVal; }
        }

        public ILValue Output
        {
            get { return retVal; }
            set { retVal = value; }
        }

        /// <summary>
        /// e.g. "r := CALL f (a,b)" when there is an output and "CALL f (a,b)" when there is none;
        /// an empty argument list gives "()".
        /// </summary>
        public override string ToString()
        {
            string s = "CALL " + procName + " ";
            string a = "";
            foreach (Expr arg in fnArgs)
                a += (a == "" ? "" : ",") + arg.ToString();
            a = "(" + a + ")";
            s += a;
            if (hasRetVal)
                s = retVal.ToString() + " := " + s;
            return s;
        }
    }

    /// <summary>
    /// To represent control transfer from one basic block to another.
    /// Unlike its namesake in unstructured programs, this cannot branch on conditionals.
    /// </summary>
    [Serializable]
    public class BranchStatement : Statement
    {
        private List<BasicBlock> succs;

        public BranchStatement()
        {
        }

        public BranchStatement(List<BasicBlock> bbs)
        {
            this.succs = bbs;
        }

        public List<BasicBlock> Successors { get { return succs; } }

        public override string ToString()
        {
            string r = "";
            // Lists the target ids, e.g. "BRANCH (3, 5)".
            foreach(BasicBlock n in succs)
                r+=(r==""?"":", ") + n.Id;
            return "BRANCH (" + r + ")";
        }
    }

    [Serializable]
    public class NopStatement : Statement
    {
        /// <summary>
        /// Free-form tag carried by the no-op and printed as "NOP (tag)".
        /// </summary>
        private string opcode;

        public NopStatement()
        {
        }

        public NopStatement(string opcode)
        {
            this.opcode = opcode;
        }

        public string Opcode { get { return opcode; } }

        public override string ToString()
        {
            return "NOP (" + opcode + ")";
        }
    }

    public class StatementFactory
    {
        /// <summary>
        /// Created on the first GetInstance call, with no locking.
        /// </summary>
        private static StatementFactory factoryInstance = null;

        private StatementFactory()
        {
        }

        public static StatementFactory GetInstance()
        {
            if (factoryInstance == null)
                factoryInstance = new StatementFactory();
            return factoryInstance;
        }

        /// <summary>
        /// A null retVal gives a call with no return value.
        /// </summary>
        public Statement GetCallStatement(string proc, List<Expr> args, ILValue retVal)
        {
            return new CallStatement(proc, args, retVal);
        }

        public Statement GetAssignmentStatement(ILValue lhs, Expr rhs)
        {
            if (lhs == null || rhs == null)
                throw new ArgumentException("lhs or rhs is null");
            return new AssignmentStatement(lhs, rhs);
        }

        public Statement GetSwitchStatement(Expr switchGuard, List<Expr> cases, List<BasicBlock> nexts)
        {
            return new SwitchStatement(switchGuard, cases, nexts);
        }

        /// <summary>
        /// Both successors start null and must be assigned on the returned statement.
        /// </summary>
        public Statement GetConditionalStatement(IPredicate pred)
        {
            if (pred == null) throw new ArgumentException("Predicate is Null");
            return new ConditionalStatement(pred, null, null);
        }

        public Statement GetBranchStatement(List<BasicBlock> nexts)
        {
            return new BranchStatement(nexts);
        }

        public Statement GetNopStatement(string opcode)
        {
            return new NopStatement(opcode);
        }
    }
}
