/*
 * Translates one Phoenix function unit at a time into a Belrifen procedure and collects those
 * procedures into a single program. analyzeFunctionUnit drives the work. It gathers locals,
 * parameters and globals from the symbol table. It then maps each Phoenix basic block either to a
 * new Belrifen block or, for blocks with no real instruction, to the block reached by following
 * single successors. Finally it converts instructions to statements and links successors and
 * predecessors. Instruction conversion dispatches on instruction kind and opcode id, and turns
 * operands into expressions through the shared expression and statement factories. Three maps are
 * cleared per unit and filled in a fixed order, so later lookups depend on earlier passes having
 * run.
 */
using System;
using System.Collections.Generic;
using Phx;
using Phx.IR;
using Phx.Graphs;
using BELRETIX.Belrifen.ProgramDS;
using Phx.Symbols;
using Phx.Targets.Architectures;

using Phx.Types;
using BasicBlock = Phx.Graphs.BasicBlock;

namespace BELRETIX.Belrifen.PhxPlugin
{
    /// <summary>
    /// One instance accumulates procedures across calls to analyzeFunctionUnit. The block, label
    /// and predicate maps are reset per unit, so two units cannot be converted interleaved on one
    /// instance.
    /// </summary>
    public class PhoenixToBelrifen
    {
        private StatementFactory stmtFactory;
	private ExpressionFactory exprFactory;
	private Program program;
	/// <summary>
	/// Exposes the program that analyzeFunctionUnit fills. Each converted procedure is added to it,
	/// and GetLocalVariables adds globals with external or module visibility.
	/// </summary>
	internal Program GetProgram {get{return program;}}

	internal PhoenixToBelrifen()
	{
	    // The factories come from GetInstance and are used for every expression and statement
	    // built by this class.
	    program = new Program();
	    exprFactory = ExpressionFactory.GetInstance();
	    stmtFactory = StatementFactory.GetInstance();
	}

	/// <summary>
	/// Maps each Phoenix block to its Belrifen block. CreateBasicBlocks stores null for blocks
	/// without real instructions, and analyzeFunctionUnit then overwrites those nulls with the
	/// block reached through single successors. After that step several Phoenix blocks can share
	/// one Belrifen block.
	/// </summary>
	private Dictionary<BasicBlock,BELRETIX.Belrifen.ProgramDS.BasicBlock> basicBlockMap =
	    new Dictionary<BasicBlock, BELRETIX.Belrifen.ProgramDS.BasicBlock>();
	/// <summary>
	/// Maps a label id to the Phoenix block holding that label instruction. CreateBasicBlocks fills
	/// it, and it is read when resolving switch cases and conditional true and false targets.
	/// </summary>
	private Dictionary<int, BasicBlock> labelId2BlockMap =
	    new Dictionary<int, BasicBlock>();
	/// <summary>
	/// Maps the temporary id of a compare's destination to the predicate computed there. When a
	/// later operand names that temporary, GetExpr and GetDestAsLValue return the predicate's
	/// expression instead of a tmp_ variable, so the compare result is inlined where it is used.
	/// </summary>
	private Dictionary<uint,IPredicate> tmpPredicateMap =
	    new Dictionary<uint, IPredicate>();


	#region Convert Phx Instruction to Belrifen Statement
	
	/// <summary>
	/// Builds a predicate from a compare. Both sources are converted first, then the condition code
	/// picks a binary operator. For example, a compare with condition Less on x and 5 yields x
	/// LessThanOp 5. Signed and unsigned codes map to distinct operators, and any other code is
	/// logged and raises ArgumentException.
	/// </summary>
	private IPredicate GetPredicateFromCmpInstr(CompareInstruction instr)
	{
            if (phxDebugLevel >= PhxDebugLevel.ExprDetails) log.Debug("----Parsing instruction:" + instr.ToString());
            Expr e1 = GetExpr(instr.SourceOperand1);
            if (phxDebugLevel >= PhxDebugLevel.ExprDetails) log.Debug("----Got Expr1:" + e1);
	    Expr e2 = GetExpr(instr.SourceOperand2);
	    if (phxDebugLevel >= PhxDebugLevel.ExprDetails) log.Debug("----Got Expr2:" + e2);
	    if (phxDebugLevel >= PhxDebugLevel.ExprDetails) log.Debug("----Finding operator:" +instr.ConditionCode);

	    Operator op;
            switch(instr.ConditionCode)
            {
                case CondCode.Equals:
		    op = exprFactory.Operators.EqualsOp;
                    break;

                case CondCode.NotEquals:
		    op = exprFactory.Operators.NotEqualsOp;
                    break;
                case CondCode.Less:
		    op = exprFactory.Operators.LessThanOp;
                    break;
                case CondCode.LessEquals:
		    op = exprFactory.Operators.LessEqualsOp;
                    break;
                case CondCode.Greater:
		    op = exprFactory.Operators.GreaterThanOp;
                    break;
                case CondCode.GreaterEquals:
		    op = exprFactory.Operators.GreaterEqualsOp;
                    break;
                case CondCode.UnsignedLess:
		    op = exprFactory.Operators.UnsignedLessThanOp;
                    break;
                case CondCode.UnsignedLessEquals:
		    op = exprFactory.Operators.UnsignedLessEqualsOp;
                    break;
                case CondCode.UnsignedGreater:
		    op = exprFactory.Operators.UnsignedGreaterThanOp;
                    break;
                case CondCode.UnsignedGreaterEquals:
		    op = exprFactory.Operators.UnsignedGreaterEqualsOp;
                    break;

                default:
                    log.Error("** Unsupported Condition Code: " + instr.ConditionCode);
                    throw new ArgumentException("This Condition code is not supported now: " +instr.ConditionCode);
	    }
            if (phxDebugLevel >= PhxDebugLevel.ExprDetails) log.Debug("----Got op:" +op);
	    // The compound is cast with as, so if the factory returns something that is not an
	    // IPredicate the method returns null instead of throwing.
	    IPredicate pred = exprFactory.GetCompoundExpr(op, e1, e2) as IPredicate;
            if (phxDebugLevel >= PhxDebugLevel.ExprDetails) log.Debug("----Got Predicate:"+pred);
	    return pred;
	}

	/// <summary>
	/// Recovers a string literal behind a global variable operand. If the global's data carries a
	/// fixup whose target lives in data, the target's bytes are decoded as UTF-8. Without a fixup,
	/// an array-typed global's own bytes are decoded. Non-variable operands, local symbols, globals
	/// without a location and all other cases return null. The method is unsafe because it reads
	/// raw data pointers.
	/// </summary>
	private unsafe static string GetStringFromOperand(Phx.IR.Operand operand)
	{
            if (!operand.IsVariableOperand)
                return null;

	    Symbol opnd_sym = operand.Symbol;
	    if (opnd_sym ==null || !opnd_sym.IsNonLocalVariableSymbol)
		return null;

	    // Only non-local symbols pass the check above, so from here on the operand refers to a
	    // global.
	    GlobalVariableSymbol sym = opnd_sym.AsNonLocalVariableSymbol.GlobalSymbol;

	    // A global without a location has no data instruction to read, so null is returned.
	    if (sym.Location == null)
		return null;
	    DataInstruction data = sym.Location.AsDataLocation.DataInstruction;

	    Fixup fixup = data.FixupList;

	    if (fixup != null) {
	        if (fixup.TargetSymbol != null) {
		    Symbol target = fixup.TargetSymbol;
	            if (target.Location != null &&
			target.Location.IsDataLocation) {
	                // Reads through the fixup target rather than the global's own data: the global
	                // holds a reference, and the bytes are taken from the target's data.
	                DataInstruction sourceData = 
		            data.FixupList.TargetSymbol.Location.AsDataLocation.DataInstruction;

		        // The length passed is the target's full ByteSize, cast to int, starting from
		        // offset 0 of its data.
		        return Utility.Utf8Decode(sourceData.GetDataPointer(0),
				          (int) sourceData.ByteSize);
		    }
		}
	    } else if (sym.Type.IsArray) {
	    	return Utility.Utf8Decode(data.GetDataPointer(0),
		                      (int) data.ByteSize);
	    }

	    return null;
	}

	/// <summary>
	/// Turns a source operand into an expression. Integer immediates become constants, and memory
	/// operands become a dereference of their converted base. Variable operands resolve, in order,
	/// to a string constant, a recorded predicate, or a named variable. An address operand wraps
	/// the variable in an address-of. Any other operand kind throws NotSupportedException that
	/// names the instruction's file and line.
	/// </summary>
	private Expr GetExpr(Phx.IR.Operand opnd)
	{
        if (phxDebugLevel >= PhxDebugLevel.ExprDetails) log.Debug("-----OpndKind is: "+ opnd.OperandKind);
		switch(opnd.OperandKind)
		{
			case OperandKind.ImmediateOperand:
				if(opnd.IsIntImmediate)
				{
					
					// Only the 32-bit integer value is taken; immediates that are not integers
					// fall to the else branch and throw.
					return exprFactory.GetConstant(opnd.AsImmediateOperand.IntValue32);
				}
				else
				{
					log.Warn("Unknown immediate operand " + opnd + " of kind " + opnd.OperandKind);
					log.Warn("Instruction: " + opnd.Instruction);
					throw new ArgumentException("Unknown immediate operand type");
				}
			case OperandKind.MemoryOperand:
				// Only the base operand is converted, and the result is a dereference of it. For a
				// memory operand based on p this produces a dereference of p.
				Expr basePart = GetExpr(opnd.BaseOperand);
				return exprFactory.GetCompoundExpr(exprFactory.Operators.PointerDerefOp, basePart);
			case OperandKind.VariableOperand:
                VariableOperand varOpnd = opnd.AsVariableOperand;
	        string str_cst = GetStringFromOperand(opnd);
		if (phxDebugLevel >= PhxDebugLevel.ExprDetails) log.Debug("Got a String :"+ 
		    (str_cst != null && str_cst != "" ? str_cst.ToString() : "null"));
		// A decoded string becomes a string constant and takes precedence over both the temporary
		// lookup and the naming below.
		if (str_cst != null && str_cst != "")
		    return exprFactory.GetConstant(str_cst);

                else if ((opnd.IsTemporary || opnd.IsTemporaryRegister) && tmpPredicateMap.ContainsKey(opnd.TemporaryId))
                    return tmpPredicateMap[opnd.TemporaryId].AsExpr;


		// Names are chosen by the first matching test: register gives reg_ plus the register name,
		// temporary gives tmp_ plus the id, tool-generated gives $t plus the local id, otherwise
		// the symbol name. For example, temporary 7 that is not a register becomes tmp_7.
		string varName = "null";
		if (opnd.IsRegister)
		    varName = "reg_" + varOpnd.Register.NameString;
		else if (opnd.IsTemporary)
		    varName = "tmp_" + opnd.TemporaryId;
		else if (opnd.Symbol.IsToolGenerated)
		    varName = "$t" + opnd.Symbol.LocalId;
		else
		    varName = (string)opnd.Symbol.Name;

		Expr var = exprFactory.GetVariable(varName);
		// The address flag decides between the variable itself and its address. For example, an
		// address operand naming x yields address-of x.
		if (opnd.IsAddress) {
		    return exprFactory.GetCompoundExpr (exprFactory.Operators.AddrOfOp, var);
		} else 
                    return var;
			default:
				throw new NotSupportedException(String.Format("This operand({0}) is not supported currently. {1}:{2}",
				    opnd.OperandKind, opnd.Instruction.GetFileName(), opnd.Instruction.GetLineNumber()));
		}
	}

	/// <summary>
	/// Converts a destination operand into an assignable expression. It uses the same predicate
	/// lookup and naming rules as GetExpr, but never produces a string constant or address-of. It
	/// accepts only variable operands; any other kind throws NotSupportedException.
	/// </summary>
	private Expr GetDestAsLValue(Phx.IR.Operand opnd)
	{
	    switch(opnd.OperandKind)
	    {
	        case OperandKind.VariableOperand:
		    if ((opnd.IsTemporary || opnd.IsTemporaryRegister) && tmpPredicateMap.ContainsKey(opnd.TemporaryId))
                        return tmpPredicateMap[opnd.TemporaryId].AsExpr;

		    string varName = "null";
		    if (opnd.IsRegister)
		        varName = "reg_" + opnd.AsVariableOperand.Register.NameString;
		    else if (opnd.IsTemporary)
		        varName = "tmp_" + opnd.TemporaryId;
		    else if (opnd.Symbol.IsToolGenerated)
		        varName = "$t" + opnd.Symbol.LocalId;
		    else
		        varName = (string)opnd.Symbol.Name;

		    return exprFactory.GetVariable(varName);
	        default:
			throw new NotSupportedException(String.Format("This operand({0}) is not supported currently. {1}:{2}",
			    opnd.OperandKind, opnd.Instruction.GetFileName(), opnd.Instruction.GetLineNumber()));
	    }
	}
	
	/// <summary>
	/// Builds an assignment from a value instruction. Opcode ids 169 and 170 take their target from
	/// the first source and their value from the second. For every other id the destination operand
	/// is the target, and the right side is built by one branch per opcode id. Unlisted ids are
	/// logged and throw ArgumentException that names the source location.
	/// </summary>
	private Statement ConvertAssignmentInstruction(ValueInstruction instr)
	{

	    Expr lhsExpr = null;
	    Expr rhsExpr = null;

	    Statement belrifenStatement = null;

	    if(phxDebugLevel >= PhxDebugLevel.Statements) log.Debug ("--Converting Assignment Instruction " + instr);

	    if (instr.Opcode.Id == 169
	     || instr.Opcode.Id == 170) {
		
		// A missing symbol is only logged. GetDestAsLValue reads the symbol only when the operand
		// is neither a register nor a temporary.
		if (instr.SourceOperand1.Symbol == null) {
		    log.Warn ("Ooops, symbol is null for SourceOperand1: "+instr);
		    log.Warn ("Source: " + instr.GetFileName() + ":"+instr.GetLineNumber());
		    log.Warn ("Could it be "+GetExpr(instr.SourceOperand1));
		}
		lhsExpr = GetDestAsLValue(instr.SourceOperand1);
		if (phxDebugLevel >= PhxDebugLevel.StatementDetails) log.Debug("---Lvalue: " + lhsExpr);
                rhsExpr = GetExpr(instr.SourceOperand2);
		if (phxDebugLevel >= PhxDebugLevel.StatementDetails) log.Debug("---Rvalue: " + rhsExpr);
                // lhsExpr is cast to ILValue with as, so an expression that is not assignable
                // reaches the factory as null.
                belrifenStatement = stmtFactory.GetAssignmentStatement(lhsExpr as ILValue, rhsExpr);
		log.Warn("--Statement: " + instr + " => " + belrifenStatement);
		return belrifenStatement;
	    }

	    // A null destination is logged with its source location, and conversion then continues.
	    if (instr.DestinationOperand == null) {
		    log.Warn ("Ooops, destination operand is null for: "+instr);
		    log.Warn ("Source: " + instr.GetFileName() + ":"+instr.GetLineNumber());
	    }

	    lhsExpr = GetExpr(instr.DestinationOperand);

	    string lhsName;
	    Expr lhsVar;
	    // GetExpr can return a string constant, a predicate or an address-of for the destination.
	    // In those cases the target is rebuilt as a plain variable from the destination symbol's
	    // name.
	    if (lhsExpr == null || ! (lhsExpr is ILValue)) {
		lhsName = (string) instr.DestinationOperand.Symbol.Name;
                lhsVar = exprFactory.GetVariable(lhsName);
		lhsExpr = lhsVar;
	    }


	    if (phxDebugLevel >= PhxDebugLevel.StatementDetails) log.Debug("---Lvalue: " + lhsExpr);
	    // Ids 34 and 85 copy the first source unchanged into the destination.
	    if (instr.Opcode.Id == 34)
	    {
                    // Ofcourse assignments!
                rhsExpr = GetExpr(instr.SourceOperand1);
	    }
	    else if (instr.Opcode.Id == 85)
	    {

                rhsExpr = GetExpr(instr.SourceOperand1);
	    }

	    else if (instr.Opcode.Id == 8)
	    {
                // Adds a base and an offset. The block below can replace a constant offset with a
                // field name.
                Operator op = exprFactory.Operators.AddOp;
                Expr basePart = GetExpr(instr.SourceOperand1);
		Expr offset = GetExpr(instr.SourceOperand2);
		// With a constant offset on a pointer to a struct, the byte offset is replaced by the
		// field name found at that exact offset. For example, base p with offset 8 becomes p +
		// _fieldAtOffset8. When no field starts at that offset, the byte offset is kept.
		if (offset is ConstantExpr<int>) {		
		
		  Predicate<FieldData> exactoffset = null;
		  Predicate<FieldData> withoffset = null;
		  int offsetVal = (offset as ConstantExpr<int>).Value;
		  string aggr_field_name;

		  // For a variable base, the field list comes from the variable symbol's own type. The
		  // lookup runs only when that type is a pointer to an aggregate.
		  if (instr.SourceOperand1.OperandKind == OperandKind.VariableOperand) {
		    Symbol sym = instr.SourceOperand1.AsVariableOperand.Symbol;
		    if (sym is VariableSymbol && sym.Type.TypeKind == TypeKind.Pointer
			&& sym.Type.AsPointerType.ReferentType is AggregateType) {
		    List<FieldData> fields = GetFields(sym.Type);
		    exactoffset = delegate(FieldData fd) { return fd.offset == offsetVal; };
		    if (fields.Exists(exactoffset)) {
		    // Find returns the first field whose offset matches, so at most one field name
		    // replaces the constant.
		    aggr_field_name = fields.Find(exactoffset).fieldname;
		    offset = ExpressionFactory.GetInstance().GetVariable(aggr_field_name);
		    }
		    }
		  } else if (instr.SourceOperand1.OperandKind == OperandKind.MemoryOperand) {
		    // For a memory base, the field list comes from the type that encloses the accessed
		    // field, again only when it is a pointer to an aggregate.
		    MemoryOperand mop = instr.SourceOperand1.AsMemoryOperand;
		    Phx.Types.Type enclosing_type = mop.Field.EnclosingType;
		    if (enclosing_type.TypeKind == TypeKind.Pointer
			&& enclosing_type.AsPointerType.ReferentType is AggregateType) {
		    List<FieldData> fields = GetFields(enclosing_type);
		    withoffset = delegate(FieldData fd) { return fd.offset == offsetVal; };
		    if (fields.Exists(withoffset)) {
		    aggr_field_name = fields.Find(withoffset).fieldname;
		    offset = ExpressionFactory.GetInstance().GetVariable(aggr_field_name);
		    }
		    }
		  }
		}

                rhsExpr = exprFactory.GetCompoundExpr(op, basePart, offset);
	    }
	    else if (instr.Opcode.Id == 10)
	    {
                // Ids 10, 23, 29 and 31 map directly to subtraction, multiplication, division and
                // remainder over both converted sources.
                Operator op = exprFactory.Operators.SubOp;
                rhsExpr = exprFactory.GetCompoundExpr(op, GetExpr(instr.SourceOperand1), GetExpr(instr.SourceOperand2));
	    }
	    else if (instr.Opcode.Id == 23)
	    {
                Operator op = exprFactory.Operators.MulOp;
                rhsExpr = exprFactory.GetCompoundExpr(op, GetExpr(instr.SourceOperand1), GetExpr(instr.SourceOperand2));
	    }
	    else if (instr.Opcode.Id == 29)
	    {
                Operator op = exprFactory.Operators.DivOp;
                rhsExpr = exprFactory.GetCompoundExpr(op, GetExpr(instr.SourceOperand1), GetExpr(instr.SourceOperand2));
	    }
	    else if (instr.Opcode.Id == 64)
	    {
                // Id 64 applies the negation operator to the single first source.
                Operator op = exprFactory.Operators.NegOp;
                rhsExpr = exprFactory.GetCompoundExpr(op, GetExpr(instr.SourceOperand1));
		log.Warn("NOT: " + rhsExpr);
	    }
	    else if (instr.Opcode.Id == 12)
	    {
                // Id 12 is written as subtraction from zero. For example, source x becomes 0 - x.
                Operator op = exprFactory.Operators.SubOp;
                rhsExpr = exprFactory.GetCompoundExpr(op, 
		     exprFactory.GetConstant(0), GetExpr(instr.SourceOperand1));
	    }
	    else if (instr.Opcode.Id == 31)
	    {
                Operator op = exprFactory.Operators.RemOp;
                rhsExpr = exprFactory.GetCompoundExpr(op, GetExpr(instr.SourceOperand1), GetExpr(instr.SourceOperand2));
	    }
	    else if (instr.Opcode.Id == 17) // shiftRightArithmetic	
	    {
                // A right shift by a constant is written as division by two to the shift amount.
                // For example, x shifted by 3 becomes x / 8. The amount is read through
                // AsImmediateOperand, so the second source must be an immediate.
                Operator op = exprFactory.Operators.DivOp;
		int shiftAmount = instr.SourceOperand2.AsImmediateOperand.IntValue32;
		int divIntVal = 1;
		// The loop doubles once per shift position. An amount of 0 or less leaves the divisor at
		// 1, and amounts of 31 or more exceed the int range.
		for (int i=0; i<shiftAmount; i++){

		    divIntVal = divIntVal * 2;
		}
		rhsExpr = exprFactory.GetCompoundExpr(op, 
		    GetExpr(instr.SourceOperand1), exprFactory.GetConstant(divIntVal));
	    }
	    else if (instr.Opcode.Id == 15) // shiftLeftLogical
	    {
                    // A left shift by a constant becomes multiplication by two to the amount,
                    // computed by the same doubling loop. For example, x shifted by 4 becomes x *
                    // 16.
                    Operator op = exprFactory.Operators.MulOp;
		    // what if opcode1 is not an intImmediate? CL?
		    int shiftAmount = instr.SourceOperand2.AsImmediateOperand.IntValue32;
		    int mulIntVal = 1;
		    for (int i=0; i<shiftAmount; i++){

		    mulIntVal = mulIntVal * 2;
		}
		rhsExpr = exprFactory.GetCompoundExpr(op, 
		    GetExpr(instr.SourceOperand1), exprFactory.GetConstant(mulIntVal));
	    }
	    else if (instr.Opcode.Id == 67)
	    {
                // Ids 67, 68 and 69 map to bitwise and, or and xor over two sources. Id 70 is a
                // unary bitwise complement.
                Operator op = exprFactory.Operators.BandOp;
                rhsExpr = exprFactory.GetCompoundExpr(op, GetExpr(instr.SourceOperand1), GetExpr(instr.SourceOperand2));
	    }
	    else if (instr.Opcode.Id == 68)
	    {
                Operator op = exprFactory.Operators.BorOp;
                rhsExpr = exprFactory.GetCompoundExpr(op, GetExpr(instr.SourceOperand1), GetExpr(instr.SourceOperand2));
	    }
	    else if (instr.Opcode.Id == 69)
	    {
                Operator op = exprFactory.Operators.BxorOp;
                rhsExpr = exprFactory.GetCompoundExpr(op, GetExpr(instr.SourceOperand1), GetExpr(instr.SourceOperand2));
	    }
	    else if (instr.Opcode.Id == 70)
	    {
                Operator op = exprFactory.Operators.BcompOp;
                rhsExpr = exprFactory.GetCompoundExpr(op, GetExpr(instr.SourceOperand1));
	    }
	    else if (instr.Opcode.Id == 146)
	    {
		// Id 146 takes three sources, condition first, and builds a ternary. For example, sources
		// c, a and b give c ? a : b.
		Expr predExpr = GetExpr(instr.SourceOperand1);
		Expr trueExpr = GetExpr(instr.SourceOperand2);
		Expr falseExpr = GetExpr(instr.SourceOperand3);
		if (phxDebugLevel >= PhxDebugLevel.ExprDetails) log.Debug("----In question operator: pred:" + predExpr + ", trueVal:" + trueExpr + " falseVal:" + falseExpr);
                Operator op = exprFactory.Operators.TernaryOp;
                rhsExpr = exprFactory.GetCompoundExpr(op, predExpr, trueExpr, falseExpr);
	    }
	    else if (instr.Opcode.Id == 147)
	    {
                // Id 147 adds its two sources like id 8, but without rewriting the offset into a
                // field name.
                rhsExpr = exprFactory.GetCompoundExpr(exprFactory.Operators.AddOp, GetExpr(instr.SourceOperand1), GetExpr(instr.SourceOperand2));
	    }
	    else
	    {
                log.Error("** Unsupported value operator in Value Expression:" + instr.Opcode.NameString + "\n");
                throw new ArgumentException("Unsupported value operator in Value Expression:" + instr + ":" + instr.GetFileName() + ":"+instr.GetLineNumber());
	    }
	    if(phxDebugLevel >= PhxDebugLevel.StatementDetails) log.Debug("---Rvalue: "+rhsExpr);
            // Every branch above falls through to this single assignment, with the target fixed
            // before the opcode was examined.
            belrifenStatement = stmtFactory.GetAssignmentStatement(lhsExpr as ILValue, rhsExpr);
	    if(phxDebugLevel >= PhxDebugLevel.Statements) log.Debug("--Statement: "+belrifenStatement);

	    return belrifenStatement;
	}

	/// <summary>
	/// Builds a call statement. The callee name comes from the call target: a variable target uses
	/// its string form, a function target uses its symbol name, and anything else keeps ?? and is
	/// logged. A result variable is taken only when the destination list has exactly two operands,
	/// and more than two throws. Arguments are the explicit source operands after the first, which
	/// is the call target.
	/// </summary>
	private Statement ConvertCallInstruction(CallInstruction instr)
	{
	    string funcName = "??"; // Unidentified!
	    if (instr.CallTargetOperand is VariableOperand)
		funcName = instr.CallTargetOperand.ToString();
	    else if (instr.CallTargetOperand is FunctionOperand)
		funcName = instr.FunctionSymbol.NameString;
	    else log.Warn("Cannot get function name from " +instr);

	    if(phxDebugLevel >= PhxDebugLevel.Statements) 
	    {
	        log.Debug("--Converting Call statement: "+funcName);
	    }

	    Phx.IR.Operand currOperand = instr.SourceOperandList;

	    int count = 0;
	    foreach (Phx.IR.Operand opnd in Phx.IR.Operand.Iterator(instr.DestinationOperandList))
		count++;

	    if(phxDebugLevel >= PhxDebugLevel.StatementDetails) log.Debug("---Number of Destination Operands: "+count);
	    if (count > 2) throw new NotSupportedException("Invalid number of Dst operands");

	    /*
	     * Converting the destination of the call.
	     */

	    Expr dstVar = null;

	    // With two destinations, the first one, DestinationOperand, becomes the result. With
	    // fewer, dstVar stays null and the call assigns nothing.
	    if (count == 2)
	    {
		if(phxDebugLevel >= PhxDebugLevel.StatementDetails) log.Debug("Converting destination");
		dstVar = GetExpr(instr.DestinationOperand);
		if(phxDebugLevel >= PhxDebugLevel.StatementDetails) log.Debug(". Dst is:" + dstVar);
	    }

	    count = 0;
	    foreach (Phx.IR.Operand opnd in Phx.IR.Operand.Iterator(instr.SourceOperandList))
		count++;

	    if(phxDebugLevel >= PhxDebugLevel.StatementDetails) log.Debug("---Number of src operands: "+count);

	    /*
	     * Converting the sources of the call.
	     */

	    currOperand = currOperand.Next; // Skip first src operand which is just function name
	    List<Expr> args = new List<Expr>();
	    // The loop starts at 1 because the target was skipped, so it visits count - 1 operands.
	    // Implicit operands advance currOperand but add no argument. For example, a target plus
	    // explicit a and b gives count 3 and arguments a, b.
	    for (int i = 1; i < count; i++)
	    {
		if(phxDebugLevel >= PhxDebugLevel.StatementDetails) log.Debug("---Converting source number:"+i+"="+currOperand);
		if(phxDebugLevel >= PhxDebugLevel.StatementDetails) log.Debug("IsDataflow?="+currOperand.IsDataflow+" IsExplicit?="+currOperand.IsExplicit);
		if (currOperand.IsExplicit)
		{
		    Expr srcVar = GetExpr(currOperand);
		    if(phxDebugLevel >= PhxDebugLevel.StatementDetails)
		    {
			log.Debug(". Src is:" + srcVar);
		log.Debug("IsDataflow?="+currOperand.IsDataflow);
		    }
		    args.Add(srcVar);
		}
		currOperand = currOperand.Next;
	    }

            // dstVar is cast with as, so a result expression that is not assignable becomes null.
            Statement callStmt=stmtFactory.GetCallStatement(funcName, args, dstVar as ILValue);
	    if(phxDebugLevel >= PhxDebugLevel.Statements) log.Debug("--Statement: " + callStmt);

            return callStmt;

	}

	/// <summary>
	/// Builds a switch on the first source. Label operands are found by skipping forward from the
	/// second source. Each label adds its mapped block as a successor, and case-reference labels
	/// also add their lower bound as a case constant. Labels that are not case references add a
	/// successor without a constant, so successorList can be longer than caseList.
	/// </summary>
	private Statement ConvertSwitchInstruction(SwitchInstruction instr)
	{
	    if(phxDebugLevel >= PhxDebugLevel.Statements) log.Debug("--Converting Switch statement");

	    int num = 0;
	    
	    Phx.IR.Operand currOperand = instr.SourceOperandList.Next;
	    while (!currOperand.IsLabelOperand)
		currOperand = currOperand.Next;

	    List<Expr> caseList = new List<Expr>();
	    List<BELRETIX.Belrifen.ProgramDS.BasicBlock> successorList = new List<BELRETIX.Belrifen.ProgramDS.BasicBlock>();


	    foreach (LabelOperand lblOpnd in LabelOperand.Iterator(currOperand))
	    {
		if(phxDebugLevel >= PhxDebugLevel.StatementDetails) log.Debug("---Working on label number: " + num + "  Lowerbound value:" + lblOpnd.LowerBoundValue);
		if (lblOpnd.IsCaseReference) {
		      if(phxDebugLevel >= PhxDebugLevel.StatementDetails) log.Debug("---IsCaseRef is true");
		      if (num >= 1)if (!lblOpnd.IsCaseReference){
		          log.Warn("** Only the first case is allowed to be a default label. All others have to be case labels");
                	  throw new ArgumentException("Only the first case is allowed to be a default label. All others have to be case labels");
	          	}
	
		      // The lower bound is cast to int. For example, a case label with lower bound 3 adds
		      // the constant 3.
		      caseList.Add(exprFactory.GetConstant((int) lblOpnd.LowerBoundValue));
		}

		// Resolves a label id to a Phoenix block and then to a Belrifen block. By the time
		// statements are converted, analyzeFunctionUnit has already redirected null entries, so a
		// label in a dropped block resolves to its replacement. An id missing from either map
		// throws KeyNotFoundException.
		successorList.Add(basicBlockMap[labelId2BlockMap[(int)lblOpnd.LabelId]]);
		num++;
	    }

	    if(phxDebugLevel >= PhxDebugLevel.StatementDetails) log.Debug("Num cases: " + caseList.Count + ", Num Successors: " + successorList.Count);

	    return stmtFactory.GetSwitchStatement(GetExpr(instr.SourceOperand1), caseList, successorList);
	}

	/// <summary>
	/// Turns a compare into a conditional when the next instruction is a branch, and otherwise into
	/// an assignment of the predicate to the destination. In both cases the predicate is recorded
	/// under the destination's temporary id, so later uses of that temporary convert to the
	/// predicate itself.
	/// </summary>
	private Statement ConvertCompareInstruction(CompareInstruction instr)
	{
	    Statement belrifenStatement = null;
      if (phxDebugLevel >= PhxDebugLevel.Statements) log.Debug("--Converting CMP instruction:" + instr.ToString() +" Dst=" + instr.DestinationOperand );

	    IPredicate pred = GetPredicateFromCmpInstr(instr);
      if (phxDebugLevel >= PhxDebugLevel.StatementDetails) log.Debug("---Predicate:"+pred);
           if (instr.Next.IsBranchInstruction)
                    belrifenStatement = stmtFactory.GetConditionalStatement(pred);
            else
		belrifenStatement = stmtFactory.GetAssignmentStatement(GetExpr(instr.DestinationOperand) as ILValue, pred as Expr);
	       // The predicate is recorded after the assignment is built, so the assignment's own
	       // destination converts to a variable rather than to the predicate, unless that id was
	       // already recorded by an earlier compare.
	       tmpPredicateMap[instr.DestinationOperand.TemporaryId] = pred;
	    if(phxDebugLevel >= PhxDebugLevel.Statements) log.Debug("--Statement: " + belrifenStatement);
            return belrifenStatement;
	}

	/// <summary>
	/// Builds a branch statement whose successors are the mapped blocks of every outgoing edge of
	/// the instruction's block, in edge order. Opcode id 123 instead becomes an assignment of the
	/// first source to a variable named after the function with _RET appended, for example foo_RET.
	/// Id 92 is logged with its whole block and then handled like the default.
	/// </summary>
	private Statement ConvertBranchInstruction(Phx.IR.Instruction instr)
	{
	    List<BELRETIX.Belrifen.ProgramDS.BasicBlock> successorList = new List<BELRETIX.Belrifen.ProgramDS.BasicBlock>();

	    // Successors are looked up before the opcode is checked, so every successor block must be
	    // a key in basicBlockMap even for id 123.
	    for (FlowEdge outEdge = instr.BasicBlock.SuccessorEdgeList; outEdge != null; outEdge = outEdge.NextSuccessorEdge)
	    	successorList.Add(basicBlockMap[outEdge.SuccessorNode]);

	    if(phxDebugLevel >= PhxDebugLevel.BasicBlocks) log.Debug("Instr " + instr + " has branching targets " + successorList);

	    switch(instr.Opcode.Id)
	    {
	        case 123:
			Expr e1 = exprFactory.GetVariable(instr.FunctionUnit.NameString + "_RET");
			Expr e2 = GetExpr(instr.SourceOperand1);
			return stmtFactory.GetAssignmentStatement(e1 as ILValue, e2);
		case 92:
			log.Warn("Why do I keep seeing a conditional branch?!");
			log.Warn(instr);
			foreach (Phx.IR.Instruction instr2 in instr.BasicBlock.Instructions) log.Warn(instr2);
	    		return stmtFactory.GetBranchStatement(successorList);
		default:
	    		return stmtFactory.GetBranchStatement(successorList);
	    }
	}

	/// <summary>
	/// Dispatches by instruction kind. Value instructions are split further by opcode id: 128 goes
	/// to the branch converter, 159 and 162 become no-op statements carrying the opcode text, and
	/// all others go to the assignment converter. Any other kind logs an error and throws
	/// ArgumentException.
	/// </summary>
	internal Statement ConvertInstrToStatement(Phx.IR.Instruction instr)
	{
      if (phxDebugLevel > PhxDebugLevel.Statements)  log.Debug("---Converting instruction: " + instr);

	    switch(instr.InstructionKind)
	    {
		case InstructionKind.Compare:
		    return ConvertCompareInstruction( instr as CompareInstruction);
		case InstructionKind.Call:
		    return ConvertCallInstruction( instr as CallInstruction);
		case InstructionKind.Switch:
		    return ConvertSwitchInstruction( instr as SwitchInstruction);
		case InstructionKind.Value:
		    switch(instr.Opcode.Id)
		    {
			case 128:
		    		return ConvertBranchInstruction( instr);
			case 159:
			case 162:
		    		return stmtFactory.GetNopStatement(instr.OpcodeToString());
			default:
		    		return ConvertAssignmentInstruction( instr as ValueInstruction);
		    }
		case InstructionKind.Branch:
		    return ConvertBranchInstruction( instr);
	    }
	    log.Error("Unknown Instruction Kind is:" + instr.InstructionKind + ". Throwing exception.");
	    throw new ArgumentException("Unexpected instr");

	}
	#endregion

	/// <summary>
	/// Sorts the symbols of one function's table into three caller-supplied lists. Unnamed symbols
	/// and symbols that are not variables are skipped. Non-local symbols with external or module
	/// visibility are added to both the program's globals and globalsRW. Private ones that are
	/// neither DLL-import pointers nor tool-generated go only to globalsRW, and all others are
	/// dropped.
	/// </summary>
	internal void GetLocalVariables(Phx.Symbols.Table symTable, List<Variable> locals, List<Variable> paramList, List<Variable> globalsRW)
	{
      	    foreach(Phx.Symbols.Symbol item in symTable.AllSymbols)
	    {
    		if(phxDebugLevel >= PhxDebugLevel.ExprDetails) 
    		{
		    log.Debug("Symbol: " + item + ", Type: " + item.Type);

		}
	    	if(item.Name.IsNull)
    		{
            	    if(phxDebugLevel >= PhxDebugLevel.ExprDetails) log.Warn("Unnamed symbol .. ignoring");
            	    continue;
    		}
    		VariableSymbol vSym = item as VariableSymbol;
    		if (vSym == null) {
	            if(phxDebugLevel >= PhxDebugLevel.ExprDetails) log.Warn("Wrong assumption, sym "+item+ " not a variable symbol!");
		    continue;
	    	}

      {
		switch(item.SymbolKind)
		{
		    case SymbolKind.Local:
			Variable locVar = exprFactory.GetVariable(vSym.NameString) as Variable;
			// A local already present in either list is skipped, so a name seen earlier in the
			// table is not added again.
			if (locals.Contains(locVar) || paramList.Contains(locVar))
			    continue;
			// Auto and parameter are tested separately, so a symbol with both flags lands in both
			// lists and one with neither flag in none.
			if(vSym.IsAuto)
			    locals.Add(locVar);
			if(vSym.IsParameter)
			    paramList.Add(locVar);
			break;
		    case SymbolKind.NonLocalVariable:
			GlobalVariableSymbol globalSym = item.AsNonLocalVariableSymbol.GlobalSymbol;
			switch(globalSym.Visibility)
			{
            		    case Visibility.External:
            		    case Visibility.ModuleVisible:
			    {
		                Variable glbVar = exprFactory.GetVariable(globalSym.NameString) as Variable;
	                        program.AddGlobal(glbVar);
				globalsRW.Add(glbVar);
            		        if(phxDebugLevel >= PhxDebugLevel.ExprDetails) log.Debug("Added global symbol " + globalSym);
            		        break;
            		    }
            		    default:
            		        if (globalSym.Visibility == Visibility.Private
				    && ! globalSym.IsDllImportPointer
				    && ! globalSym.IsToolGenerated)
				    globalsRW.Add (exprFactory.GetVariable(globalSym.NameString) as Variable);
            		        if(phxDebugLevel >= PhxDebugLevel.ExprDetails) 
            		        {
                		    log.Debug("Not adding symbol " + globalSym);
				    log.Debug("Visibility " + globalSym.Visibility
					+ " DllImport " + globalSym.IsDllImportPointer
					+ " ToolGen " + globalSym.IsToolGenerated);
            		        }
            		        break;
			}
			break;
		    default:
            	        // Symbols of any other kind, such as non-variable kinds that passed the
            	        // cast, are only logged.
            	        log.Warn("Ignoring symbol " + item + " kind " + item.SymbolKind);
            		break;
		} //switch
	    }
	    } 
	}
    	
	/// <summary>
	/// Returns true as soon as any statement in the block is a call. A block with no statements
	/// gives false.
	/// </summary>
	private bool HasCallStmt(BELRETIX.Belrifen.ProgramDS.BasicBlock b)
	{
	    foreach (BELRETIX.Belrifen.ProgramDS.Statement stmt in b.Statements)
		if (stmt.IsCallStmt) return true;

	    return false;
	}

	/// <summary>
	/// Any block without successors counts here, whatever its instructions.
	/// </summary>
	private bool IsErrorBlock(BasicBlock phxBlock)
	{
	    return ((Node)phxBlock).SuccessorCount == 0;
	}

	/// <summary>
	/// First pass over the flow graph. For each Phoenix block it records the blocks holding the
	/// entry, exit and unwind instructions and maps label ids to their blocks. It creates a new
	/// Belrifen block only when the block has a real instruction; otherwise the map entry is null
	/// until analyzeFunctionUnit fills it. The out parameters start as null and stay null if no
	/// such instruction is found.
	/// </summary>
	internal void CreateBasicBlocks(out BasicBlock entry_block, out BasicBlock exit_block, out BasicBlock unwind_block,
					     FlowGraph flowGraph, Procedure proc)
	{
		entry_block = null;
		exit_block = null;
		unwind_block = null;
        	foreach (BasicBlock phxBlock in BasicBlock.Iterator(flowGraph)) 
		{
		    bool hasRealInstrs = false; // drop orig phx block if hasRealInstrs==false, i.e, if block only has jmps and labels
		    foreach (Phx.IR.Instruction instr in Phx.IR.Instruction.Iterator(phxBlock))
		    {
			if (instr.IsExitFunction)
				exit_block = phxBlock;
			if (instr.IsEnterFunction)
				entry_block = phxBlock;
			if (instr.IsUnwind)
				unwind_block = phxBlock;
	                if (instr.IsLabelInstruction)
        	        {
            		    if(phxDebugLevel >= PhxDebugLevel.StatementDetails) log.Debug("Label found: "+instr.AsLabelInstruction.LabelId + " points to: " + phxBlock.Id);
                	    labelId2BlockMap[(int)instr.AsLabelInstruction.LabelId] = phxBlock;
		    	}

            		// The scan stops at the first real instruction, so labels and markers after it
            		// in the same block are not recorded. Branches with opcode id 89 do not count,
            		// so a block holding only labels and such branches is dropped.
            		if ( instr.IsExitFunction || instr.IsEnterFunction || instr.IsUnwind
			    ||   instr.IsValueInstruction || instr.IsCallInstruction || instr.IsCompareInstruction || instr.IsSwitchInstruction || 
				(instr.IsBranchInstruction
					     && instr.Opcode.Id != 89) )
			{
			    hasRealInstrs = true;
                	    	break;
            		}
			if (!instr.IsLabelInstruction) if (phxDebugLevel >= PhxDebugLevel.BasicBlocks) log.Warn ("What is this strange instruction? "+instr);
        	    }
		    if (hasRealInstrs) {
                      basicBlockMap[phxBlock] = new BELRETIX.Belrifen.ProgramDS.BasicBlock(proc);
                    } else {
		      basicBlockMap[phxBlock]=null;
		      // A dropped block with more than one successor is only warned about here.
		      // analyzeFunctionUnit throws when its successor-following pass reaches such a block.
		      if (((Node)phxBlock).SuccessorCount > 1 && phxDebugLevel >= PhxDebugLevel.BasicBlocks) log.Warn("Found a block with id="+((Node)phxBlock).Id+" without a CMP instruction but more than one successor");
		    }
               	}

            if(phxDebugLevel >= PhxDebugLevel.BasicBlocks) log.Info("-- Got list of basic blocks");

	}

	/// <summary>
	/// Block headers and the start and end markers go to the debug log, while each instruction is
	/// written to the console.
	/// </summary>
	internal static void DumpBasicBlocks(Phx.FunctionUnit unit)
	{
	    log.Debug ("This is the original Phoenix IR: ");
	    foreach (Phx.Graphs.BasicBlock bb in unit.FlowGraph.BasicBlocks)
	    {
		log.Debug ("Basic block: "+bb);
		foreach (Phx.IR.Instruction instr in bb.Instructions)
		{
		    System.Console.WriteLine (instr);
		}
	    }
	    log.Debug ("Finished Phoenix IR");


	}

        /// <summary>
        /// Converts one function unit and appends the result to the program. Variables are
        /// collected first so the procedure can be built with its locals and parameters. Then
        /// blocks are created, null block entries are redirected, and entry, exit and unwind blocks
        /// are resolved. Only after that are instructions converted, because switch and conditional
        /// targets read the final block map. A missing flow graph is built without exception
        /// handling, and the graph is deleted at the end.
        /// </summary>
        internal void analyzeFunctionUnit(Phx.FunctionUnit funcUnit)
        {
	    if (funcUnit.FlowGraph == null) funcUnit.BuildFlowGraphWithoutEH();
	    System.Console.WriteLine ("Dumping FunctionUnit ****************");
	    DumpBasicBlocks (funcUnit);
	    System.Console.WriteLine ("Dumping FunctionUnit ENDS ****************");
	    
	    /*
	     * STEP 1: 
	     * 	1. Identify local and global variables.
	     * 	   - Assumes: Symbol table of a function does not have local variables of other functions
	     * 	2. Identify types of variables.
	     * 	   - Identitied: int, bool, pointerType
	     */
	    List<Variable> locals = new List<Variable>();
	    List<Variable> paramList = new List<Variable>();
	    List<Variable> globalsRW = new List<Variable>();
	    GetLocalVariables(funcUnit.SymbolTable, locals, paramList, globalsRW);
	    System.Console.WriteLine("locals: {0}\nparameters: {1}\nglobals: {2}", 
		    BELRETIX.Belrifen.ProgramDS.Utils.ListUtils.GenericListToStr<Variable>(locals, ", "),
		    BELRETIX.Belrifen.ProgramDS.Utils.ListUtils.GenericListToStr<Variable>(paramList, ", "),
		    BELRETIX.Belrifen.ProgramDS.Utils.ListUtils.GenericListToStr<Variable>(globalsRW, ", "));
	    // reversing param order
	    paramList.Reverse();
	    /*
	     * STEP 2: Identify all instructions
	     */
	    FlowGraph flowGraph = funcUnit.FlowGraph;
	    // Lookups go by block, label id and temporary id alone, so clearing here keeps entries
	    // from a previous unit out of this one.
	    basicBlockMap.Clear();
	    labelId2BlockMap.Clear();
	    tmpPredicateMap.Clear();
	    if(phxDebugLevel >= PhxDebugLevel.Functions) log.Info("Parsing function: " + funcUnit.NameString);
	    Procedure procedure = new Procedure(funcUnit.NameString, GetProgram, locals, paramList);
	    // The procedure's source line is the line number of the unit's first instruction.
	    procedure.SrcLineNumber = funcUnit.FirstInstruction.GetLineNumber();

	    procedure.GlobalsRW = globalsRW;
	    // Fields and types are computed only for locals; getAggregateVars and getTypes both match
	    // symbols to that list by name.
	    procedure.Fields = getAggregateVars (funcUnit, locals);
        procedure.Types = getTypes(funcUnit, locals);

        BasicBlock entry_block;
        BasicBlock exit_block;
        BasicBlock unwind_block;
	    CreateBasicBlocks(out entry_block, out exit_block, out unwind_block, flowGraph, procedure);

	    // Second pass: for each block with a null entry, follow the single-successor chain until a
	    // block with a Belrifen block or no successors is reached, and reuse that block. For
	    // example, if B2 leads to B3 and B3 leads to real B4, both B2 and B3 map to B4's block.
	    // Entries are updated in place, so later chains can reuse earlier results.
	    foreach (Phx.Graphs.BasicBlock baseBlock in BasicBlock.Iterator(flowGraph))
	    {
		Phx.Graphs.BasicBlock testBaseBlock = baseBlock;
		Dictionary<Phx.Graphs.BasicBlock, bool> visited = new Dictionary<Phx.Graphs.BasicBlock,bool>();
		while (basicBlockMap[testBaseBlock] == null && testBaseBlock.SuccessorCount != 0) 
		{
		    if (visited.ContainsKey(testBaseBlock)){ 
			break;
		    }
		    visited[testBaseBlock] = true;
		    // A chain block with two or more successors cannot be redirected to one block, so
		    // conversion of the unit stops here.
		    if (testBaseBlock.SuccessorCount != 1) {
			throw new Exception ("Unexpected: # of successors is not 1");
		    }
		    Phx.Graphs.BasicBlock oldBlock = testBaseBlock;
		    testBaseBlock = testBaseBlock.NthSuccessorNode(0) as Phx.Graphs.BasicBlock;
		    if(phxDebugLevel > PhxDebugLevel.BasicBlocks) log.Debug ("Mapping successor from "+oldBlock+" to "+testBaseBlock);
		}
		// A chain that ends at a block without successors, or that loops back, falls back to the
		// last block's entry, which may itself be null.
		if ( basicBlockMap[testBaseBlock]==null) {
		    basicBlockMap[testBaseBlock] = basicBlockMap[flowGraph.LastBlock];
		}
		basicBlockMap[baseBlock] = basicBlockMap[testBaseBlock];
	    }
	    // The entry, exit and unwind blocks can resolve to a replacement block. A function without
	    // such an instruction makes the lookup throw, and its unit is discarded.
	    procedure.EntryBlock = basicBlockMap[entry_block];
	    procedure.ExitBlock = basicBlockMap[exit_block];
	    procedure.UnwindBlock = basicBlockMap[unwind_block];
	    
	    if(phxDebugLevel >= PhxDebugLevel.BasicBlocks) log.Debug ("-- Rearranged predecessors and successors");

	    // Third pass, using the same real-instruction test as CreateBasicBlocks, so exactly the
	    // blocks that received a new Belrifen block are converted and added to the procedure.
	    foreach (Phx.Graphs.BasicBlock baseBlock in BasicBlock.Iterator(flowGraph))
	    {
		bool hasRealInstrs = false;
		foreach (Phx.IR.Instruction instr in baseBlock.Instructions)
		{
		    if ( instr.IsExitFunction || instr.IsEnterFunction || instr.IsUnwind
			|| instr.IsValueInstruction || instr.IsCallInstruction || instr.IsCompareInstruction 
			|| instr.IsSwitchInstruction || (instr.IsBranchInstruction&& instr.Opcode.Id != 89) )
		    {
			hasRealInstrs = true;
			break;
		    }
		}
		if (hasRealInstrs) {

	            BELRETIX.Belrifen.ProgramDS.BasicBlock currBlock = basicBlockMap[baseBlock];
		    procedure.AddBlock(currBlock);

		    if(phxDebugLevel >= PhxDebugLevel.BasicBlocks) 
		    {
                	foreach(Phx.IR.Instruction instr in Phx.IR.Instruction.Iterator(baseBlock))
                    	    log.Debug(instr);
		    }
		    // isSkipped makes the loop skip exactly one following instruction: the branch already
		    // consumed by a conditional built from a compare.
		    bool isSkipped = false;
		    foreach(Phx.IR.Instruction instr in Phx.IR.Instruction.Iterator(baseBlock))
		    {
            	    	if (isSkipped) {
                    	    isSkipped = false;
                    	    continue;
            	    	}
            	    	// Only these instructions become statements. Entry, exit and unwind
            	    	// markers, labels and opcode-89 branches are left out here, even though
            	    	// the markers make a block real.
            	    	if(instr.IsValueInstruction 
			    || instr.IsCallInstruction 
			    || instr.IsCompareInstruction 
			    || instr.IsSwitchInstruction 
			    || (instr.IsBranchInstruction && instr.Opcode.Id != 89) 
			     )
            	    	{
			    bool dropStatement = false;
			    Statement currBelrifenStatement = ConvertInstrToStatement(instr);
			    // Line and file are taken from the Phoenix instruction for every converted
			    // statement, including ones later dropped.
			    currBelrifenStatement.LineNumber = instr.GetLineNumber();
			    currBelrifenStatement.SourceFileName = (string)instr.GetFileName();
				
			    if (instr.IsCompareInstruction)
			    {
			    if (instr.Next.IsBranchInstruction 
				    && instr.Next.IsBranchInstruction) {
		        BELRETIX.Belrifen.ProgramDS.ConditionalStatement conditionalStmt = currBelrifenStatement as BELRETIX.Belrifen.ProgramDS.ConditionalStatement;
			// The branch after a compare holds its true and false label ids in its second and
			// third sources. Each id resolves through labelId2BlockMap and then basicBlockMap, and
			// an id missing from the label map leaves that successor null.
			int label_t = (int) instr.Next.SourceOperand2.LabelId;
            		int label_f = (int) instr.Next.SourceOperand3.LabelId;
            	    	if(phxDebugLevel >= PhxDebugLevel.StatementDetails) log.Debug("---True label is "+label_t + " false label is "+label_f);
	  		if (labelId2BlockMap.ContainsKey(label_t)) {
			    
				BasicBlock targetBlock = labelId2BlockMap[label_t];
				conditionalStmt.TrueSuccessor = basicBlockMap[targetBlock];
			} else conditionalStmt.TrueSuccessor = null;

	  		if (labelId2BlockMap.ContainsKey(label_f)) {
			    
				BasicBlock targetBlock = labelId2BlockMap[label_f];
				conditionalStmt.FalseSuccessor = basicBlockMap[targetBlock];
			} else conditionalStmt.FalseSuccessor = null;


                    	    // If neither label resolves, the conditional is not added at all and
                    	    // the branch after it is converted as usual.
                    	    if (conditionalStmt.TrueSuccessor == null
                    	        && conditionalStmt.FalseSuccessor == null)

                    	    {
                    		dropStatement = true;
                    	    }
                    	    else
                    	    isSkipped = true;
			    }
			    }
			
			
			    // Dropped conditionals never reach the block; every other statement is appended in
			    // instruction order.
			    if (! dropStatement) {
				currBlock.AddStatement(currBelrifenStatement);
			    }
			    
            	        }
		    }
		    // Edges follow the Phoenix successors. For example, if B1 leads to dropped B2, which
		    // maps to B4's block, then B1's block gets B4's block as successor and B4's block gets
		    // B1's block as predecessor. Successors mapped to null are ignored.
		    for (int i = 0; i < baseBlock.SuccessorCount; ++ i) {
			Phx.Graphs.BasicBlock succBlock = (Phx.Graphs.BasicBlock) baseBlock.NthSuccessorNode((uint)i);
			/*if succBlock is the same as old block or if both basic blocks map to the same replacements,
			then skip this successor/predecessor mapping by cfg-simplification */
			if ( ((Node)baseBlock).Id == ((Node)succBlock).Id )
			    continue;
			if (basicBlockMap[baseBlock] == basicBlockMap[succBlock])
			    continue;
			BELRETIX.Belrifen.ProgramDS.BasicBlock succ = basicBlockMap[succBlock];
			if (succ != null) {
			    currBlock.AddSuccessor(succ);
			    succ.AddPredecessor(currBlock);
			}

		    }
	            if(phxDebugLevel >= PhxDebugLevel.BasicBlocks) log.Debug("--Converted Basic block\n"+currBlock);
		}
	    }
	    System.Console.WriteLine ("*** Done iterating over BBs");
    	    // The flow graph is deleted once conversion is done, so analyzeFunctionUnit builds a
    	    // new one for the unit if it is called on it again.
    	    funcUnit.DeleteFlowGraph();
    	    if(phxDebugLevel >= PhxDebugLevel.BasicBlocks) log.Info("-- Finished Converting All basic blocks");
    	    if(phxDebugLevel >= PhxDebugLevel.Functions) log.Info("-Function Done.\n" + procedure);
	    
	    System.Console.WriteLine ("*** Adding procedure to program:" + procedure.Name);
	    // The procedure is added only after all blocks converted, so an exception at any earlier
	    // step leaves the program without it.
	    program.AddProcedure(procedure);

        }

        /// <summary>
        /// Assigns a type to each local found by name in the symbol table, testing pointer, int,
        /// boolean and array in that order. Pointers to aggregates also get entries for their field
        /// accesses through addFieldsFrom. A symbol of any other type is printed, breaks into the
        /// debugger and gets no entry. Only the first symbol with a given name is typed.
        /// </summary>
        private Dictionary<Expr, BELRETIX.Belrifen.ProgramDS.ProgramType> getTypes(Phx.FunctionUnit funcUnit, List<Variable> locals)
        {
            // First we'll create a more efficient search structure.
            Dictionary<Expr, BELRETIX.Belrifen.ProgramDS.ProgramType> retval = new Dictionary<Expr, BELRETIX.Belrifen.ProgramDS.ProgramType>();
            Dictionary<string, Variable> lookup = new Dictionary<string, Variable>();
            // Dictionary.Add throws ArgumentException if two locals share a name.
            foreach (Variable v in locals) lookup.Add(v.Name, v);

            // For each symbol identify it by name in locals and add its type
            string st;
            foreach (Symbol sym in funcUnit.SymbolTable.AllSymbols)
            {
                VariableSymbol vsym = (sym as VariableSymbol);
                if (vsym != null)
                {
                    if (lookup.ContainsKey(st = vsym.NameString))
                    {
                        if (retval.ContainsKey(lookup[st])) continue;
                        // Only bother to do restricted types:
                        // int
                        // array
                        // pointer
                        // bool
                        //
                        // Everything else we'll treat as opaque and hope it is sound.

                        if (sym.Type.IsPointerType)
                        {
                            retval.Add(lookup[st], BELRETIX.Belrifen.ProgramDS.ProgramType.Pointer);
                            if (sym.Type.AsPointerType.ReferentType.IsAggregateType)
                                addFieldsFrom(lookup[st], sym.Type.AsPointerType.ReferentType.AsAggregateType, retval, 0);
                        } else if (sym.Type.IsInt)
                        { retval.Add(lookup[st], BELRETIX.Belrifen.ProgramDS.ProgramType.Int); }
                        else if (sym.Type.IsBoolean)
                        { retval.Add(lookup[st], BELRETIX.Belrifen.ProgramDS.ProgramType.Boolean); }
                        else if (sym.Type.IsArray)
                        { retval.Add(lookup[st], BELRETIX.Belrifen.ProgramDS.ProgramType.Array); }
                        else
                        {
                            System.Console.WriteLine("Unrecognized type: {0} for variable {1}", sym.Type, st);
                            System.Diagnostics.Debugger.Break();
                        }
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Adds the fields of given variable (parent) and given structure to the given dictionary
        /// </summary>
        /// <param name="parent">The parent variable</param>
        /// <param name="type">structure definition</param>
        /// <param name="types">the dictionary for type information</param>
        private void addFieldsFrom(Expr parent, Phx.Types.AggregateType type, Dictionary<Expr, ProgramType> types, int depth)
        {
            // Depth 0 covers the struct a variable points to, and depth 1 covers structs one
            // pointer field away. Recursion stops at depth 2, so a struct that points to its own
            // type still ends.
            if (depth >= 2) return;
            for (Phx.Types.Field field = type.FieldList; field != null; field = field.Next)
            {
                if (!field.IsPrimaryField)
                {
                    // Each non-primary field becomes ArrayReadOp applied to a variable named
                    // _field* and the parent. For example, field next of p gives
                    // ArrayReadOp(_next*, p), and one level down field val gives
                    // ArrayReadOp(_val*, ArrayReadOp(_next*, p)).
                    Variable fieldvar = ExpressionFactory.GetInstance().GetVariable("_" + field.FieldSymbol.NameString + "*") as Variable;
                    Expr fieldacc = ExpressionFactory.GetInstance().GetCompoundExpr(OperatorsFactory.GetInstance().ArrayReadOp, fieldvar, parent);
                    System.Console.WriteLine("{0}, type {1}", fieldacc, field.Type);
                    // Unknown is kept for field types outside the four recognised kinds, and the
                    // entry is still added.
                    ProgramType type1 = ProgramType.Unknown;
                    if (field.Type.IsPointerType) type1 = ProgramType.Pointer;
                    else if (field.Type.IsInt) type1 = ProgramType.Int;
                    else if (field.Type.IsBoolean) type1 = ProgramType.Boolean;
                    else if (field.Type.IsArray) type1 = ProgramType.Array;
                    else
                    {
                        System.Console.WriteLine("Unrecognized type: {0} for variable {1}", field.Type, fieldacc);
                        System.Diagnostics.Debugger.Break();
                    }
                    System.Console.WriteLine("This is highly redundant. We do not need to type the entire expression.");
                    System.Console.WriteLine("The types are only required to populate QuantifiedCG.SymbolTable");
                    System.Console.WriteLine("And there only the return type of a field is relevant. Therefore (TODO),");
                    System.Console.WriteLine("We can use tags for fields and then just store their type instead of storing");
                    System.Console.WriteLine("each indirection, which causes a blowup in the .phx and the symboltable size");
                    types.Add(fieldacc, type1);
                    // Only pointer fields to aggregates recurse, passing this field access as the
                    // new parent and one more level of depth.
                    if (type1 == ProgramType.Pointer && field.Type.AsPointerType.ReferentType.IsAggregateType)
                    {
                        Phx.Types.AggregateType t = field.Type.AsPointerType.ReferentType.AsAggregateType;
                        addFieldsFrom(fieldacc, t, types, depth + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Maps each local that is a pointer to an aggregate to the list of its fields from
        /// GetFields, matching symbols to locals by name. Other locals and non-variable symbols are
        /// skipped.
        /// </summary>
        private Dictionary<Variable, List<FieldData>> getAggregateVars(Phx.FunctionUnit f, List<Variable> locals)
        {
            Dictionary<Variable, List<FieldData>> retval = new Dictionary<Variable, List<FieldData>>();
            List<string> lookup = locals.ConvertAll<string>(delegate(Variable v1) { return v1.Name; });
            foreach (Symbol sym in f.SymbolTable.AllSymbols)
            {
                VariableSymbol vsym = (sym as VariableSymbol);
                if (vsym != null)
                {
                    if (lookup.Contains(vsym.NameString))
                    {
                        if (!sym.Type.IsPointerType || !sym.Type.AsPointerType.ReferentType.IsAggregateType) continue;
                        Variable svar = ExpressionFactory.GetInstance().GetVariable(vsym.NameString) as Variable;
                        retval.Add(svar, GetFields(sym.Type));
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Lists the non-primary fields of the aggregate that a pointer type points to, each with
        /// an underscore-prefixed name, byte offset and byte size. The type must be a pointer to an
        /// aggregate, since it is read through AsPointerType and AsAggregateType. The assignment
        /// converter matches constant add offsets against these offsets.
        /// </summary>
        public List<FieldData> GetFields(Phx.Types.Type type)
        {
            List<FieldData> retval = new List<FieldData>();
            uint pSize = (type.SizeKind == SizeKind.Size) ? type.ByteSize : 0;
            string pName = (type.TypeSymbol != null) ? type.TypeSymbol.NameString : type.ToString();
            Phx.Types.AggregateType ag = type.AsPointerType.ReferentType.AsAggregateType;
            string aName = (ag.TypeSymbol != null) ? ag.TypeSymbol.NameString : ag.ToString();
            for (Phx.Types.Field field = ag.FieldList; field != null; field = field.Next)
            {
                if (!field.IsPrimaryField)
                {
                    // The name gets the underscore prefix used by addFieldsFrom, without its
                    // trailing asterisk. For example, field next gives _next at its ByteOffset.
                    string fieldname = "_" + field.FieldSymbol.NameString;
                    System.Console.WriteLine("Field {0}, offset {1} size {2}", fieldname, field.ByteOffset, field.Type.ByteSize);
                    retval.Add(new FieldData { fieldname = fieldname, offset = field.ByteOffset, size = field.Type.ByteSize });
                }
            }
            return retval;
        }

        /// <summary>
        /// Every phxDebugLevel check in this class reads this one static value.
        /// </summary>
        private static PhxDebugLevel phxDebugLevel = PhxDebugLevel.All;

        // Create a logger for use in this class
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Phase));
    }
}
