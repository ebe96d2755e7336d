// Stand-in for the Phoenix compiler's lowering of C to its IR (part of the `cl` stand-in): each
// function becomes a FunctionUnit whose instructions are shaped the way the plug-in (BELRETIX.Belrifen.PhxPlugin,
// PhoenixToBelrifen.cs) reads them. C names get a leading '_', as the front end decorates them.
using System;
using System.Collections.Generic;
using System.Text;
using Phx.IR;
using Phx.Symbols;
using Phx.Types;

namespace Phx.StandIn
{
    class Lowering
    {
        // The numbers the plug-in tests are its own; COMPARE, CALL, LABEL and the pragmas it knows by kind or name.
        static readonly Opcode Assign = new Opcode(34, "ASSIGN"), Add = new Opcode(8, "ADD"), Subtract = new Opcode(10, "SUBTRACT"),
            Multiply = new Opcode(23, "MULTIPLY"), Negate = new Opcode(12, "NEGATE"), BitComplement = new Opcode(70, "BITCOMPLEMENT"),
            Goto = new Opcode(89, "GOTO"), ConditionalBranch = new Opcode(92, "CONDITIONALBRANCH"), Return = new Opcode(123, "RETURN"),
            CompareOp = new Opcode(200, "COMPARE"), CallOp = new Opcode(201, "CALL"), LabelOp = new Opcode(202, "LABEL"),
            EnterFunction = new Opcode(203, "ENTERFUNCTION"), ExitFunction = new Opcode(204, "EXITFUNCTION"), Unwind = new Opcode(205, "UNWIND");
        static readonly Dictionary<string, Opcode> Arithmetic = new Dictionary<string, Opcode> {
            { "+", Add }, { "-", Subtract }, { "*", Multiply }, { "/", new Opcode(29, "DIVIDE") }, { "%", new Opcode(31, "REMAINDER") },
            { "<<", new Opcode(15, "SHIFTLEFT") }, { ">>", new Opcode(17, "SHIFTRIGHTARITHMETIC") }, { "&", new Opcode(67, "BITAND") },
            { "|", new Opcode(68, "BITOR") }, { "^", new Opcode(69, "BITXOR") } };
        static readonly Dictionary<string, CondCode> Relations = new Dictionary<string, CondCode> {
            { "==", CondCode.Equals }, { "!=", CondCode.NotEquals }, { "<", CondCode.Less }, { "<=", CondCode.LessEquals },
            { ">", CondCode.Greater }, { ">=", CondCode.GreaterEquals } };

        /// <summary>Where a value is: a variable or temporary (or its address), an immediate, or memory at Base.</summary>
        class Place
        {
            public Symbol Symbol;
            public uint Temp;
            public bool IsAddress, IsImmediate;
            public int Immediate;
            public Place Base;
            public string Type;

            public Operand Operand()
            {
                if (Base != null)
                {
                    // The field accessed is the whole of the (scalar) value at Base.
                    Phx.Types.Type type = PhxType(Type);
                    return new MemoryOperand { BaseOperand = Base.Operand(), Field = new Field { IsPrimaryField = true, Type = type, EnclosingType = type } };
                }
                if (IsImmediate) return new ImmediateOperand { IntValue32 = Immediate };
                return new VariableOperand { Symbol = Symbol, IsTemporary = Temp != 0, TemporaryId = Temp, IsAddress = IsAddress };
            }
        }

        private readonly Unit module;
        private readonly Dictionary<string, Symbol> functions = new Dictionary<string, Symbol>();
        private int strings;
        private FunctionUnit unit;
        private Instruction last;
        private uint temps, labels, exitLabel;
        private int line;
        private string file;
        private readonly Dictionary<string, VariableSymbol> variables = new Dictionary<string, VariableSymbol>();
        private readonly Dictionary<string, string> types = new Dictionary<string, string>();
        private readonly Stack<uint> breaks = new Stack<uint>(), continues = new Stack<uint>();

        public Lowering(Unit module) { this.module = module; }

        /// <summary>
        /// ENTERFUNCTION, the body, then the EXITFUNCTION block that returns branch to and an UNWIND
        /// block of its own.
        /// </summary>
        public FunctionUnit LowerFunction(Node f)
        {
            unit = new FunctionUnit { NameString = "_" + f.Text, ParentUnit = module };
            last = null;
            temps = labels = 0;
            variables.Clear();
            types.Clear();
            line = f.Line;
            file = f.File;
            Emit(new Instruction(InstructionKind.Pragma, EnterFunction), null);
            for (int k = 0; k < f.Kids.Count - 1; k++) Declare(f.Kids[k], true);
            exitLabel = ++labels;
            Statement(f.Kids[f.Kids.Count - 1]);
            if (!last.IsBranchInstruction) Jump(exitLabel);
            Label(exitLabel);
            Emit(new Instruction(InstructionKind.Pragma, ExitFunction), null);
            Label(++labels);
            Emit(new Instruction(InstructionKind.Pragma, Unwind), null);
            return unit;
        }

        void Statement(Node s)
        {
            if (s == null) return;
            line = s.Line;
            file = s.File;
            uint yes, no, end, next;
            // Statement handles only block, decl, expr, if, while, do, for, return, break and
            // continue nodes, and any other kind produces no instructions at all; the real cl
            // compiles every C statement, switch and goto among them.
            switch (s.Kind)
            {
                case "block":
                    foreach (Node k in s.Kids) Statement(k);
                    break;
                case "decl":
                    Declare(s, false);
                    break;
                case "expr":
                    Value(s.Kids[0], null, false);
                    break;
                case "if":
                    yes = ++labels; no = ++labels;
                    end = s.Kids[2] == null ? no : ++labels;
                    Condition(s.Kids[0], yes, no);
                    Label(yes);
                    Statement(s.Kids[1]);
                    if (s.Kids[2] != null) { Jump(end); Label(no); Statement(s.Kids[2]); }
                    Label(end);
                    break;
                case "while":
                    next = ++labels; yes = ++labels; end = ++labels;
                    Label(next);
                    Condition(s.Kids[0], yes, end);
                    Label(yes);
                    Loop(s.Kids[1], end, next);
                    Jump(next);
                    Label(end);
                    break;
                case "do":
                    yes = ++labels; next = ++labels; end = ++labels;
                    Label(yes);
                    Loop(s.Kids[0], end, next);
                    Label(next);
                    Condition(s.Kids[1], yes, end);
                    Label(end);
                    break;
                case "for":
                    Statement(s.Kids[0]);
                    uint head = ++labels;
                    yes = ++labels; next = ++labels; end = ++labels;
                    Label(head);
                    if (s.Kids[1] != null) Condition(s.Kids[1], yes, end);
                    Label(yes);
                    Loop(s.Kids[3], end, next);
                    Label(next);
                    if (s.Kids[2] != null) Value(s.Kids[2], null, false);
                    Jump(head);
                    Label(end);
                    break;
                case "return":
                    if (s.Kids.Count == 0) Jump(exitLabel);
                    else Emit(new Instruction(InstructionKind.Branch, Return), null, Value(s.Kids[0], null).Operand(), new LabelOperand { LabelId = exitLabel });
                    break;
                case "break":
                case "continue":
                    if (breaks.Count == 0) throw new CompileError(s.File, s.Line, s.Kind + " outside a loop");
                    Jump(s.Kind == "break" ? breaks.Peek() : continues.Peek());
                    break;
            }
        }

        void Loop(Node body, uint end, uint next)
        {
            breaks.Push(end);
            continues.Push(next);
            Statement(body);
            breaks.Pop();
            continues.Pop();
        }

        void Declare(Node d, bool parameter)
        {
            // Names are tracked per function, not per block. A name declared again, even in an
            // inner block, keeps its first symbol and type, and it stays usable after its block
            // ends. In C, an inner declaration gets a variable of its own that hides the outer one
            // and goes out of scope with its block.
            if (!variables.ContainsKey(d.Text))
            {
                VariableSymbol sym = new VariableSymbol { Name = new Name("_" + d.Text), SymbolKind = SymbolKind.Local, Type = PhxType(d.Type),
                    IsAuto = !parameter, IsParameter = parameter, LocalId = (uint)unit.SymbolTable.AllSymbols.Count + 1 };
                unit.SymbolTable.AllSymbols.Add(sym);
                variables[d.Text] = sym;
                types[d.Text] = d.Type;
            }
            if (d.Kids.Count > 0)
            {
                Place target = Variable(d);
                Place v = Value(d.Kids[0], target);
                if (v != target) Move(target, v);
            }
        }

        static Phx.Types.Type PhxType(string type)
        {
            if (type[0] == 'p') return new PointerType { TypeKind = TypeKind.Pointer, ByteSize = 4, ReferentType = PhxType(type.Substring(1)) };
            if (type[0] == 'a') return new Phx.Types.Type { TypeKind = TypeKind.Array, SizeKind = SizeKind.Unsized };
            return new Phx.Types.Type { TypeKind = TypeKind.Int, ByteSize = Size(type) };
        }

        static uint Size(string type) { return type[0] == 'c' ? 1u : 4u; }

        Place Variable(Node id)
        {
            if (!variables.ContainsKey(id.Text)) throw new CompileError(id.File, id.Line, "'" + id.Text + "' undeclared");
            return new Place { Symbol = variables[id.Text], Type = types[id.Text] };
        }

        /// <summary>
        /// Emits e and returns where its value is. An operation or call writes its result to dest when
        /// one is given (and returns dest); a call whose value is not used has no destination.
        /// </summary>
        Place Value(Node e, Place dest, bool used = true)
        {
            line = e.Line;
            switch (e.Kind)
            {
                case "number":
                    return Immediate(e.Value);
                case "string":
                    return StringLiteral(e.Text);
                case "id":
                    Place v = Variable(e);
                    if (v.Type[0] == 'a') return Address(e);   // an array stands for its address
                    return v;
                case "index":
                    return LValue(e);
                case "call":
                    return Call(e, dest, used);
                case "assign":
                    Place target = LValue(e.Kids[0]);
                    if (e.Text == "=")
                    {
                        Place value = Value(e.Kids[1], target);
                        if (value != target) Move(target, value);
                        return target;
                    }
                    string op = e.Text.Substring(0, e.Text.Length - 1);
                    return Compute(Arithmetic[op], target, target, Scale(Value(e.Kids[1], null), target.Type, op));
                case "increment":
                    target = LValue(e.Kids[0]);
                    Place old = null;
                    if (used && e.Value == 0) { old = Temp(target.Type); Move(old, target); }
                    op = e.Text.Substring(1);
                    Compute(Arithmetic[op], target, target, Scale(Immediate(1), target.Type, op));
                    return old ?? target;
                case "unary":
                    switch (e.Text)
                    {
                        case "*": return LValue(e);
                        case "&": return Address(e.Kids[0]);
                        case "+": return Value(e.Kids[0], dest);
                        case "-": return Compute(Negate, dest, Value(e.Kids[0], null));
                        case "~": return Compute(BitComplement, dest, Value(e.Kids[0], null));
                        default: return Truth(e, dest);
                    }
                default:
                    if (e.Text == "&&" || e.Text == "||") return Truth(e, dest);
                    if (Relations.ContainsKey(e.Text))
                    {
                        // Copied, so that the compare is never directly followed by a branch (e.g. a RETURN).
                        Place c = Compare(e), d = dest ?? Temp("i");
                        Move(d, c);
                        return d;
                    }
                    Place left = Value(e.Kids[0], null);
                    return Compute(Arithmetic[e.Text], dest, left, Scale(Value(e.Kids[1], null), left.Type, e.Text));
            }
        }

        Place LValue(Node e)
        {
            if (e.Kind == "id" && Variable(e).Type[0] != 'a') return Variable(e);
            if (e.Kind == "index")
            {
                Place address = Address(e);
                return new Place { Base = address, Type = address.Type.Substring(1) };
            }
            if (e.Kind == "unary" && e.Text == "*")
            {
                Place address = InRegister(Value(e.Kids[0], null));
                return new Place { Base = address, Type = address.Type.Substring(1) };
            }
            throw new CompileError(e.File, e.Line, "not an lvalue");
        }

        /// <summary>The address of a variable, of an array element (base ADD scaled index) or of *p.</summary>
        Place Address(Node e)
        {
            if (e.Kind == "id")
            {
                Place v = Variable(e);
                v.IsAddress = true;
                v.Type = "p" + (v.Type[0] == 'a' ? v.Type.Substring(1) : v.Type);
                return v;
            }
            if (e.Kind == "unary" && e.Text == "*") return InRegister(Value(e.Kids[0], null));
            if (e.Kind != "index") throw new CompileError(e.File, e.Line, "not an lvalue");
            Place b = Value(e.Kids[0], null);
            return Compute(Add, null, b, Scale(Value(e.Kids[1], null), b.Type, "+"));
        }

        /// <summary>An offset added to or taken from a pointer counts elements, so it is scaled to bytes.</summary>
        Place Scale(Place offset, string type, string op)
        {
            // Scaling looks only at the type of the left operand (or of an index's base), so 1 + p
            // or i[a] adds the integer unscaled. C scales the integer whichever side the pointer
            // is on.
            uint size = type.Length > 1 ? Size(type.Substring(1)) : 1;
            if (type[0] != 'p' || (op != "+" && op != "-") || size == 1) return offset;
            if (offset.IsImmediate) return Immediate(offset.Immediate * (int)size);
            return Compute(Multiply, null, offset, Immediate((int)size));
        }

        Place InRegister(Place p)
        {
            if (p.Base == null && !p.IsImmediate) return p;
            Place t = Temp(p.Type);
            Move(t, p);
            return t;
        }

        Place Compute(Opcode opcode, Place dest, params Place[] sources)
        {
            Place d = dest ?? Temp(sources[0].Type);
            Emit(new ValueInstruction(opcode), new[] { d.Operand() }, Array.ConvertAll(sources, s => s.Operand()));
            return d;
        }

        void Move(Place dest, Place source) { Compute(Assign, dest, source); }

        Place Temp(string type) { return new Place { Temp = ++temps, Type = type }; }

        static Place Immediate(int value) { return new Place { IsImmediate = true, Immediate = value, Type = "i" }; }

        /// <summary>A comparison writes a temporary; the plug-in reads it as a predicate.</summary>
        Place Compare(Node e) { return Compare(Relations[e.Text], Value(e.Kids[0], null), Value(e.Kids[1], null)); }

        Place Compare(CondCode code, Place left, Place right)
        {
            Place t = Temp("i");
            Emit(new CompareInstruction(CompareOp) { ConditionCode = code }, new[] { t.Operand() }, left.Operand(), right.Operand());
            return t;
        }

        /// <summary>Branches to yes or no: a compare directly followed by its conditional branch, with && and || short-circuited.</summary>
        void Condition(Node e, uint yes, uint no)
        {
            if (e.Kind == "unary" && e.Text == "!") { Condition(e.Kids[0], no, yes); return; }
            if (e.Kind == "binary" && (e.Text == "&&" || e.Text == "||"))
            {
                uint next = ++labels;
                if (e.Text == "&&") Condition(e.Kids[0], next, no);
                else Condition(e.Kids[0], yes, next);
                Label(next);
                Condition(e.Kids[1], yes, no);
                return;
            }
            Place c = e.Kind == "binary" && Relations.ContainsKey(e.Text) ? Compare(e) : Compare(CondCode.NotEquals, Value(e, null), Immediate(0));
            Emit(new Instruction(InstructionKind.Branch, ConditionalBranch), null, c.Operand(),
                 new LabelOperand { LabelId = yes }, new LabelOperand { LabelId = no });
        }

        /// <summary>The value (1 or 0) of a logical expression.</summary>
        Place Truth(Node e, Place dest)
        {
            Place d = dest ?? Temp("i");
            uint yes = ++labels, no = ++labels, end = ++labels;
            Condition(e, yes, no);
            Label(yes);
            Move(d, Immediate(1));
            Jump(end);
            Label(no);
            Move(d, Immediate(0));
            Label(end);
            return d;
        }

        /// <summary>
        /// The target and the arguments are the sources; a used result has two destinations, the value
        /// and an implicit one.
        /// </summary>
        Place Call(Node e, Place dest, bool used)
        {
            if (!functions.ContainsKey(e.Text))
                functions[e.Text] = new Symbol { Name = new Name("_" + e.Text), SymbolKind = SymbolKind.Function };
            List<Operand> sources = new List<Operand> { new FunctionOperand { Symbol = functions[e.Text] } };
            foreach (Node a in e.Kids) sources.Add(Value(a, null).Operand());
            // Every used call result goes to a temporary of type "i", whatever the callee returns,
            // so a returned pointer is not scaled in later arithmetic. In C the call has the
            // return type given by the function's declaration.
            Place d = used ? dest ?? Temp("i") : null;
            Operand[] dsts = d == null ? null : new[] { d.Operand(), new VariableOperand { IsTemporary = true, TemporaryId = ++temps, IsExplicit = false } };
            Emit(new CallInstruction(CallOp), dsts, sources.ToArray());
            return d;
        }

        /// <summary>A string literal is a tool-generated global whose data holds its bytes.</summary>
        Place StringLiteral(string text)
        {
            GlobalVariableSymbol global = new GlobalVariableSymbol { Name = new Name("$SG" + ++strings), SymbolKind = SymbolKind.GlobalVariable,
                IsToolGenerated = true, Visibility = Visibility.Private, Type = PhxType("ac"),
                Location = new DataLocation { DataInstruction = new DataInstruction(Encoding.UTF8.GetBytes(text + "\0")) } };
            NonLocalVariableSymbol proxy = new NonLocalVariableSymbol { Name = global.Name, SymbolKind = SymbolKind.NonLocalVariable,
                GlobalSymbol = global, IsToolGenerated = true, Type = global.Type, LocalId = (uint)unit.SymbolTable.AllSymbols.Count + 1 };
            unit.SymbolTable.AllSymbols.Add(proxy);
            return new Place { Symbol = proxy, IsAddress = true, Type = "pc" };
        }

        void Label(uint id) { Emit(new LabelInstruction(LabelOp) { LabelId = id }, null); }

        void Jump(uint id) { Emit(new Instruction(InstructionKind.Branch, Goto), null, new LabelOperand { LabelId = id }); }

        void Emit(Instruction instr, Operand[] destinations, params Operand[] sources)
        {
            instr.DestinationOperandList = Link(instr, destinations);
            instr.SourceOperandList = Link(instr, sources);
            instr.LineNumber = (uint)line;
            instr.FileName = file;
            instr.FunctionUnit = unit;
            if (last == null) unit.FirstInstruction = instr;
            else last.Next = instr;
            last = instr;
        }

        static Operand Link(Instruction instr, Operand[] operands)
        {
            if (operands == null || operands.Length == 0) return null;
            for (int k = 0; k < operands.Length; k++)
            {
                for (Operand o = operands[k]; o != null; o = o.BaseOperand) o.Instruction = instr;
                if (k > 0) operands[k - 1].Next = operands[k];
            }
            return operands[0];
        }
    }
}
