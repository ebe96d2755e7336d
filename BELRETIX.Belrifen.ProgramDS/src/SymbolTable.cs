/*
 * A single process-wide instance that holds per-procedure maps from expressions to ProgramType,
 * plus a separately stored user-specified map to theorem-prover Types. Type queries look only at
 * the "_main" and "_axioms" procedure tables. isTypable finds which of them holds an expression,
 * and extractType turns the result into a Types value, falling back to Types.Any. ProgramType and
 * Types convert both ways, but Array and Pointer both map to IntArray, which maps back to Pointer,
 * so a round trip loses the Array case.
 */
using System;
using System.Collections.Generic;

namespace BELRETIX.Belrifen.ProgramDS
{
    public class SymbolTable
    {
        /// <summary>
        /// Built on first use by GetInstance, with no locking; every caller shares this one table.
        /// </summary>
        private static SymbolTable instance = null;
        private Dictionary<String, Dictionary<Expr, ProgramType>> SymTable;
        private Dictionary<Expr, Types> UserTable;

        /// <summary>
        /// Replaces the whole user table instead of merging into it.
        /// </summary>
        public Dictionary<Expr, Types> UserSpecifiedTable
        {
            set {
                UserTable = value;
            }
        }

        private SymbolTable()
        {
            this.SymTable = new Dictionary<String, Dictionary<Expr, ProgramType>>();
            UserTable = new Dictionary<Expr, Types>();
        }

        public static SymbolTable GetInstance()
        {
            if (instance == null)
                instance = new SymbolTable();
            return instance;
        }

        public bool ContainsTableForProc(String proc)
        {
            return SymTable.ContainsKey(proc);
        }

        //In case we are trying to be safe. Else throws out of bound exception.
        public Dictionary<Expr, ProgramType> GetTableForProc(String proc)
        {
            return SymTable[proc];
        }

        public Dictionary<Expr, Types> GetUserSpecifiedTable()
        {
            return UserTable;
        }

        public Dictionary<Expr, ProgramType> GetGlobalTable()
        {
            // Merges all procedure tables. When a key has been seen before, the entry kept first
            // wins and the duplicate is only printed, so the result depends on the enumeration
            // order of SymTable.
            Dictionary<Expr, ProgramType> globSym = new Dictionary<Expr, ProgramType>();
            foreach (Dictionary<Expr, ProgramType> t in SymTable.Values)
            {
                foreach (Expr k in t.Keys)
                {
                    if (!globSym.ContainsKey(k))
                        globSym.Add(k, t[k]);
                    else
                        Console.WriteLine("Duplicate entry: {0}", k);
                }
            }
            return globSym;
        }

        public void AddProcEntry(String procName, Dictionary<Expr, ProgramType> procSyms)
        {
            // Uses Dictionary.Add, so registering the same procedure name twice throws
            // ArgumentException.
            SymTable.Add(procName, procSyms);
        }

        public void AddType(Expr e, Types type)
        {
            // Added to whichever of "_main" and "_axioms" exist; an expression that is already in
            // one of them makes Add throw.
            if(SymTable.ContainsKey("_main"))
                SymTable["_main"].Add(e, theoremProverTypeToProgramType(type));
            if (SymTable.ContainsKey("_axioms"))
                SymTable["_axioms"].Add(e, theoremProverTypeToProgramType(type));
        }

        public bool isTypable(Expr e, out Expr sane, out Dictionary<Expr, ProgramType> symbolTable, out ProgramType constType)
        {
            // The raw expression decides which table is used, with "_main" checked before
            // "_axioms"; the rewritten form is tested only after that.
            if (SymTable.ContainsKey("_main") && SymTable["_main"].ContainsKey(e))
                symbolTable = SymTable["_main"];
            else if (SymTable.ContainsKey("_axioms") && SymTable["_axioms"].ContainsKey(e))
                symbolTable = SymTable["_axioms"];
            else
            {
                symbolTable = null; constType = ProgramType.Unknown; sane = null;
                return false;
            }
            // Lookup continues with the result of ExprGetter.changeDerefToArrayRead. The result is
            // true when that form is in the chosen table, or else when it is an Int32 or Boolean
            // constant, in which case constType holds the constant's type.
            sane = ExprGetter.changeDerefToArrayRead(e);
            constType = ProgramType.Unknown;
            if (!symbolTable.ContainsKey(sane) && !isConstant(sane, out constType))
                return false;
            return true;
        }

        public Types extractType(Expr a)
        {
            ProgramType ta = ProgramType.Unknown;
            // Names that start with "fv-" are typed Any without consulting any table.
            if (a is Variable && isTempVariable(a as Variable)) return Types.Any;
            Expr sane; Dictionary<Expr, ProgramType> symbolTable;
            if (!isTypable(a, out sane, out symbolTable, out ta))
            {
                return Types.Any;
            } 
            // Unknown means no constant type was taken, so the type comes from the table; a
            // constant absent from the table, such as 5, gives Int directly.
            if (ta == ProgramType.Unknown)
                ta = symbolTable[sane];
            return programTypeToTheoremProverType(ta);
        }

        /// <summary>
        /// Unknown, and any value not listed, throws, so callers must resolve the type first.
        /// </summary>
        public Types programTypeToTheoremProverType(ProgramType t)
        {
            switch (t)
            {
                case ProgramType.Int:
                    return Types.Int;
                case ProgramType.Array:
                    return Types.IntArray;
                case ProgramType.Pointer:
                    return Types.IntArray;
                case ProgramType.Boolean:
                    return Types.Bool;
                default:
                    throw new Exception("Unrecognized type");
            }
        }

        private ProgramType theoremProverTypeToProgramType(Types t)
        {
            switch (t)
            {
                case Types.Int:
                    return ProgramType.Int;
                case Types.IntArray:
                    // Types.IntArray comes back as Pointer, never as Array.
                    return ProgramType.Pointer;
                case Types.Bool:
                    return ProgramType.Boolean;
                default:
                    throw new Exception("Unrecognized type");
            }
        }

        private bool isConstant(Expr a, out ProgramType ta)
        {
            if (a is ConstantExpr<Int32>) ta = ProgramType.Int;
            else if (a is ConstantExpr<Boolean>) ta = ProgramType.Boolean;
            else { ta = ProgramType.Unknown; return false; }
            return true;
        }

        private bool isTempVariable(Variable v)
        {
            return v.Name.StartsWith("fv-");
        }
    }
}
