/*
 * Rewrites a Program so that each non-entry procedure is reasoned about through pre/post summary
 * unknowns instead of direct calls. Construction first merges several return points into one
 * through a proxy variable. It then reverses the arguments of calls to the program's own
 * procedures, and only after that records a ProcedureInfo per procedure: formals, returned
 * expression, return variable, locals, read/written globals, and each call site with its block.
 * The passes removeGlobals, renameConflictingLocals, renameParameters and removeProcedureCalls
 * edit the Program's blocks and the shared procInfo table together, so whichever runs later sees
 * the earlier one's changes in both. removeProcedureCalls brackets each callee body with
 * _PARAS_UNKNOWN markers and swaps every call site for fresh-variable copies plus _PARAS_ASSUME
 * calls that carry summary IDs and formal/actual equalities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// 1) At some cost of generality, we require that all procedures end in a single return statement
    /// 2) We require all functions (excluding entry point/main) to be non-void and have unique return statements. 
    /// 3) We also dont handle procedures with non primitive return types at present
    /// 
    /// 4) xy := f(xy,x,ab); is handled. as is f() or f(), ie calls with void return values. This is achieved
    ///    by keeping a record of void functions in the ProcedureInfo structure which is checked during the process.
    /// 5) A call that is syntactically identical to another call but having a different call site is currently not distinguished. ie summaries are identical for two synactically identical call statements.        
    ///  
    /// </summary>
    
    public class InterproceduralAnalysis
    {
        /// <summary>
        /// Per-procedure record built once in the constructor; later passes mutate the records in
        /// place rather than rebuilding them, so the table and the Program's blocks must be kept in
        /// step by every pass.
        /// </summary>
        private Dictionary<Procedure, ProcedureInfo> procInfo;
        private Program program;
        /// <summary>
        /// Null until removeProcedureCalls stores the Inv it is given; createSummaryUnknowns
        /// dereferences it, so summaries can only be created through that method.
        /// </summary>
        private Inv invariant;
        /// <summary>
        /// How many pre/post pairs createSummaryUnknowns makes per procedure; addPreAndPostToBodies
        /// throws unless this produced exactly one pair.
        /// </summary>
        private int numSummaryComponents;

        /// <summary>
        /// The order of steps matters: removeMultipleReturns must run before getProcedureInfo,
        /// because isVoidProcedure only recognises a return when the exit block has exactly one
        /// predecessor ending in the _RET assignment. Argument reversal also happens before any
        /// call sites are recorded.
        /// </summary>
        public InterproceduralAnalysis(Program prog, int numSummary)
        {
            this.program = prog;
            removeMultipleReturns();
            reorderFormalArgs();
            this.procInfo = getProcedureInfo(prog);
            this.invariant = null;
            this.numSummaryComponents = numSummary;
        }

        public Program Program
        {
            get { return program; }
        }

        /// <summary>
        /// Builds the info table by calling getProcInfo once per procedure; each call scans every
        /// statement of the whole program for call sites, so cost grows with procedures times
        /// statements.
        /// </summary>
        private Dictionary<Procedure, ProcedureInfo> getProcedureInfo(Program prog)
        {
            Dictionary<Procedure,ProcedureInfo> procInfoTable = new Dictionary<Procedure,ProcedureInfo>();

            foreach (Procedure proc in prog.Procedures)
            {
                procInfoTable.Add(proc, getProcInfo(proc, prog.Procedures));
            }

            return procInfoTable;
            
        }

        /// <summary>
        /// Returns false (non-void) only when all of these hold: the exit block has exactly one
        /// predecessor, that block is non-empty, its last statement is an assignment to the
        /// variable named after the procedure plus "_RET", and the right-hand side is an lvalue or
        /// an int constant. Any other shape, for example two predecessors of the exit block or a
        /// return of x+1, is classified void. The out parameters are filled only in the non-void
        /// case.
        /// </summary>
        private bool isVoidProcedure (Procedure proc, out AssignmentStatement retStmt, out BasicBlock retBlock)
        {
            retBlock = null;
            Statement retstmt = null;
            Variable v = ExpressionFactory.GetInstance().GetVariable(proc.Name + "_RET") as Variable;
            // retBlock and retstmt are assigned inside the short-circuit chain, so they are only
            // set once the first two checks have passed; the later tests read them.
            bool isVoid = (proc.ExitBlock.Predecessors.Count != 1 || proc.ExitBlock.Predecessors[0].Statements.Count < 1 || (retstmt = (retBlock = proc.ExitBlock.Predecessors[0]).Statements[retBlock.Statements.Count-1]).IsAssignmentStmt == false || !(retstmt.AsAssignmentStmt.LValue is Variable && (retstmt.AsAssignmentStmt.LValue as Variable).Equals(v)) || ( retstmt.AsAssignmentStmt.RValue.IsLValue == false && (retstmt.AsAssignmentStmt.RValue is ConstantExpr<int>) == false) );

            // On the void path both outputs are forced to null, even if retBlock had been set
            // partway through the chain.
            retStmt = (isVoid ? null : retstmt.AsAssignmentStmt);
            if (isVoid)
                retBlock = null;
            return isVoid;
            
        }
        /// <summary>
        /// Gathers every call to proc, from any procedure including proc itself, keyed by the
        /// CallStatement with the block that holds it. Dictionary.Add throws if a call statement
        /// equal to one already recorded is met again.
        /// </summary>
        private ProcedureInfo getProcInfo(Procedure proc, List<Procedure> progProcs)
        {
            Dictionary<CallStatement, BasicBlock> calls = new Dictionary<CallStatement, BasicBlock>();

            foreach (Procedure procFragment in progProcs)
            {
              foreach (BasicBlock block in procFragment.BasicBlocks)
                foreach (Statement s in block.Statements)
                    if (s.IsCallStmt && s.AsCallStmt.CalledProcedureName.Equals(proc.Name))
                        calls.Add(s.AsCallStmt, block);
            }

            // Copies the procedure's collections, so later AddRange/replace edits on the info
            // lists, such as in glbsUpdateProcedureBody, do not alter the Procedure's own lists.
            List<Variable> formals = new List<Variable>(proc.Parameters);
            List<Variable> locals = new List<Variable>(proc.LocalVariables);
            List<Variable> glbrws = new List<Variable>(proc.GlobalsRW);
            
            List<Expr> returns;
            List<Variable> returnVars;

            AssignmentStatement retAssign;
            BasicBlock retBlock;
            
            // A void procedure gets empty returns and returnVars; ProcedureInfo.IsVoid is exactly
            // the test that both are empty.
            if (isVoidProcedure(proc, out retAssign, out retBlock))
            {
                Console.WriteLine("Affirm that {0} is a void fn", proc.Name);
                returns = new List<Expr>();
                returnVars = new List<Variable>();
            }
            else
            {                
                returns = new List<Expr>();
                returnVars = new List<Variable>();
                // For a procedure ending in f_RET := y, returns becomes [y] and returnVars becomes
                // [f_RET]; only one return is ever recorded here.
                if (retAssign.RValue is Variable)
                    returns.Add(retAssign.RValue as Variable);
                else if (retAssign.RValue is ConstantExpr<int>)
                {
                    returns.Add(retAssign.RValue as ConstantExpr<int>);
                }
                else throw new Exception("Unknown rValue in return statement");

                returnVars.Add(retAssign.LValue as Variable);
                
            }
            
            return new ProcedureInfo(proc, formals, returns, returnVars, locals, glbrws, calls);
        }


        /// <summary>
        /// Every entry, including the first, is preceded by delim; keys and values are formatted
        /// through the caller's Printer delegates.
        /// </summary>
        private string DictionaryToStr<S, T>(Dictionary<S, T> dict, string delim, Printer fnKeys, Printer fnVals)
        {
          string str = "";
          
          foreach (S key in dict.Keys)
            str+= delim+fnKeys(key) + " -> " + fnVals(dict[key]);

          return str;
        }

        /// <summary>
        /// Mutable record of one procedure's interface. Its lists are replaced or extended by
        /// removeGlobals, renaming and renameParameters, and summary stays null until
        /// createSummaryUnknowns runs (the entry procedure never gets one).
        /// </summary>
        private class ProcedureInfo
        {
            private Procedure proc;
            private List<Variable> formals; 
            private List<Expr> returns;
            private List<Variable> returnVars;
            private List<Variable> locals;
            private List<Variable> globalrw;
            private List<Pair<Inv, Inv>> summary;
            private Dictionary<CallStatement, BasicBlock> calls;

            public ProcedureInfo(Procedure p, List<Variable> formals, List<Expr> rets, List<Variable> retVars, List<Variable> locals, List<Variable> glbrws, Dictionary<CallStatement, BasicBlock> calls)
            {
                this.proc = p;
                this.formals = formals;
                this.returns = rets;
                this.returnVars = retVars;
                this.locals = locals;
                this.globalrw = glbrws;                
                this.calls = calls;
                this.summary = null;
            }

            public Procedure Proc
            { get { return this.proc; } }
            public List<Variable> Formals
            { get { return this.formals; } set { this.formals = value; } }
            public List<Expr> Returns
            { get { return this.returns; } set { this.returns = value; } }

            public List<Variable> ReturnVars
            { get { return this.returnVars; } set { this.returnVars = value; } }
            public List<Variable> Locals
            { get { return this.locals; } set { this.locals = value; } }
            public List<Variable> GlobalRW
            { get { return this.globalrw; } set { this.globalrw = value; } }
            public List<Pair<Inv,Inv>> ProcSummary
            { get {return summary;} set { this.summary = value; } }
            public Dictionary<CallStatement, BasicBlock> Calls
            { get { return calls; } }

            /// <summary>
            /// After removeGlobals, a void procedure that touched globals gains returns and return
            /// variables, so it no longer counts as void.
            /// </summary>
            public bool IsVoid
            { get { return this.returns.Count == 0 && this.returnVars.Count == 0; } }

            /// <summary>
            /// Unlike DictionaryToStr, the delimiter only goes between elements, so an empty list
            /// gives "".
            /// </summary>
            private string ListToStr<T>(List<T> elems, String delim)
            {

                String s = "";
                for (int i = 0; i < elems.Count; i++)
                    s+=(i!=0?delim:"")+elems[i].ToString();

                return s;
            }

            private string DictionaryToStr<S, T>(Dictionary<S, T> dict, string delim, Printer fnKeys, Printer fnVals)
            {
                string str = "";

                foreach (S key in dict.Keys)
                    str += delim + fnKeys(key) + " -> " + fnVals(dict[key]);

                return str;
            }
            
            /// <summary>
            /// One labelled line per field; a null summary is printed as a placeholder rather than
            /// dereferenced.
            /// </summary>
            override public String ToString()
            {
                string s = "";
                foreach (string str in new List<String>{
                            "Info for procedure: "+this.Proc.Name,
                            "Formals:"+ListToStr<Variable>(this.Formals,","),
                            "Returns:"+ListToStr<Expr>(this.Returns,","),
                            "Return Vars:"+ListToStr<Variable>(this.ReturnVars,","),
                            "Locals:"+ListToStr<Variable>(this.Locals,","),
                            "GlobalRWs:"+ListToStr<Variable>(this.GlobalRW,","),
                            "Call Locations:"+DictionaryToStr<CallStatement, BasicBlock>(this.Calls, "; ", 
                                                                                                (stmt) => (stmt as Statement).ToString(),
                                                                                                (b) => "BB"+(b as BasicBlock).Id.ToString()),
                            "Summary Unknowns:"+(this.summary == null ? "<null> Is this _main?" :ListToStr<Pair<Inv, Inv>>(this.summary, "; "))
                            })
                    s += (str + "\n");
                return s;
            }

            /// <summary>
            /// Separate delegate type for the nested class's own DictionaryToStr; the outer class
            /// declares its own Printer.
            /// </summary>
            private delegate string Printer(object o);
        }


        // Crude but effective
        private void reorderFormalArgs()
        {
          // Reverses the argument list of every call whose callee is a procedure in the program;
          // calls to other names are left alone. List<T>.Reverse works in place, so running this
          // twice restores the original order. createPreFresh later pairs args[i] with formals[i]
          // by position, so it sees the reversed order.
          List< String > procnames = new List<String>();
          
          foreach (Procedure p in this.program.Procedures)
            procnames.Add(p.Name);

          foreach (Procedure p in this.program.Procedures)
            foreach (BasicBlock b in p.BasicBlocks)
              foreach (Statement s in b.Statements)
                if (s is CallStatement && procnames.Contains( s.AsCallStmt.CalledProcedureName ))
                    s.AsCallStmt.Arguments.Reverse();
        }

        /// <summary>
        /// For each procedure, collects the last statement of each exit-block predecessor that
        /// writes the _RET variable, either by assignment or as a call's output. Only when every
        /// predecessor ends that way and there is more than one does it redirect them to a
        /// _RET_PROXY variable, put "_RET := _RET_PROXY" at the start of the old exit block, and
        /// hang a fresh empty block after it as the new exit. An exit block with no predecessors
        /// also takes that branch, since 0 equals 0.
        /// </summary>
        internal void removeMultipleReturns()
        {
          foreach (Procedure p in this.program.Procedures)
          {
              List<Statement> retStmts = new List<Statement>();

              Variable ret = ExpressionFactory.GetInstance().GetVariable(p.Name + "_RET") as Variable;

              foreach (BasicBlock pred in p.ExitBlock.Predecessors)
                if (pred.Statements.Count == 0) { }
                else
                {
                    Statement stmt = pred.Statements[pred.Statements.Count-1];
                    
                    if (stmt is AssignmentStatement &&
                        stmt.AsAssignmentStmt.LValue is Variable &&
                        (stmt.AsAssignmentStmt.LValue as Variable).Equals(ret))
                        retStmts.Add(stmt);
                    else if ( stmt is CallStatement && stmt.AsCallStmt.HasReturnValue &&
                                                        (stmt.AsCallStmt.Output as Variable).Equals(ret))
                        retStmts.Add(stmt);
                }


              
              // Example: two predecessors both ending in f_RET := ... give two matches, so both
              // are rewritten to write the proxy. The old exit block then becomes the single
              // predecessor of the new exit, which is the shape isVoidProcedure accepts.
              if (retStmts.Count == p.ExitBlock.Predecessors.Count)
              {
                  if (retStmts.Count == 1)
                  {
                      Console.WriteLine("{0} has a single return point so no need for transforms", p.Name);
                      continue;
                  }

                  Variable backup = ExpressionFactory.GetInstance().GetVariable(p.Name + "_RET_PROXY") as Variable;
                  foreach (Statement stmt in retStmts)
                  {
                      if (stmt is AssignmentStatement)
                          stmt.AsAssignmentStmt.LValue = backup;
                      else if (stmt is CallStatement)
                          stmt.AsCallStmt.Output = backup;
                  }
                  

                  // The assignment must be the only statement of the old exit block, because
                  // isVoidProcedure reads the last statement of that block.
                  if (p.ExitBlock.Statements.Count != 0) throw new Exception("Non empty exitblock");
                  p.ExitBlock.AddStatementAtBeginning(StatementFactory.GetInstance().GetAssignmentStatement(ret, backup.AsExpr));

                  BasicBlock newBlock = new BasicBlock(p);
                  p.AddBlock(newBlock);
                  // Edges are added on both sides by hand; BasicBlock does not link the reverse
                  // direction in the calls used here.
                  p.ExitBlock.AddSuccessor(newBlock);
                  newBlock.AddPredecessor(p.ExitBlock);
                  p.ExitBlock = newBlock;

                  continue;
              }
              
              Console.WriteLine("{0} is either a void function or does not return a value on some path!", p.Name);
              continue;

          }
        }


        /// <summary>
        /// Maps each parameter or local variable to the procedures that declare it. Any variable
        /// listed more than once is renamed in each of those procedures. A variable that is both a
        /// parameter and a local of the same procedure appears twice and is renamed too.
        /// </summary>
        public void renameConflictingLocals()
        {
            Dictionary<Variable, List<Procedure>> procVars = new Dictionary<Variable, List<Procedure>>();

            foreach (Procedure p in this.program.Procedures)
            {
                getAllLocalsAndParams(p, procVars);
            }
            
            foreach (Variable v in procVars.Keys)
            {
                List<Procedure> procs = procVars[v];

                if (procs.Count <= 1) continue;
                
                    // conflicting
                renameVariable(v, procs);

            }
        }

        /// <summary>
        /// The new name is the procedure name concatenated with the variable's string form, so x
        /// shared by f and g becomes separate variables for f and for g. The renamed variable is
        /// appended at the end of the procedure's local or parameter list, while
        /// renameAllFieldsInProcInfo keeps its position in the info lists.
        /// </summary>
        private void renameVariable(Variable v, List<Procedure> conflictingProcs)
        {
            foreach (Procedure p in conflictingProcs)
            {
                Variable newV = ExpressionFactory.GetInstance().GetVariable(p.Name + v) as Variable;

                if (p.LocalVariables.Contains(v))
                {
                    List<Variable> newl = new List<Variable>(p.LocalVariables);
                    newl.Remove(v);
                    newl.Add(newV);
                    p.LocalVariables = newl.AsReadOnly();
                }
                else if (p.Parameters.Contains(v))
                {
                    List<Variable> newf = new List<Variable>(p.Parameters);
                    newf.Remove(v);
                    newf.Add(newV);
                    p.Parameters = newf.AsReadOnly();
                }
                else throw new Exception("conflicting var not found in either");

                renameInProcBody(v, newV, p);
                // Indexing throws KeyNotFoundException for a procedure missing from the info
                // table.
                renameAllFieldsInProcInfo(v, newV, this.procInfo[p]);
            }

        }

        private Expr varToExpr(Variable v)
        {
            return v.AsExpr;
        }
        private void renameAllFieldsInProcInfo(Variable v, Variable newV, ProcedureInfo info)
        {
            // Variable lists are widened to Expr for renaming and narrowed back with `as`, so any
            // element that does not come back as the target type becomes null.
            info.Formals = renameList<Variable>(v, newV, info.Formals.ConvertAll<Expr>(varToExpr));
            info.Locals = renameList<Variable>(v, newV, info.Locals.ConvertAll<Expr>(varToExpr));
            info.GlobalRW = renameList<Variable>(v, newV, info.GlobalRW.ConvertAll<Expr>(varToExpr));
            info.ReturnVars = renameList<Variable>(v, newV, info.ReturnVars.ConvertAll<Expr>(varToExpr));            
            info.Returns = renameList<Expr>(v, newV, info.Returns);
        }

        private List<T> renameList<T>(Variable v, Variable newV, List<Expr> oldList) where T : class
        {
            List<T> newlist = new List<T>();
            
            foreach (Expr e in oldList)
                newlist.Add(renameAllInExpr(v, newV, e) as T);

            return newlist;
        }

        private void renameInProcBody(Variable v, Variable newV, Procedure p)
        {
            foreach (BasicBlock bb in p.BasicBlocks)
                foreach (Statement s in bb.Statements)
                    renameInStmt(v, newV, s);
        }

        /// <summary>
        /// Handles assignments, conditionals and calls only; any other statement kind throws.
        /// Renaming is purely syntactic via Variable.Equals.
        /// </summary>
        private void renameInStmt(Variable v, Variable newV, Statement s)
        {
            if (s.IsAssignmentStmt)
            {
                AssignmentStatement astmt = s.AsAssignmentStmt;
                // Both the right-hand side and a matching left-hand side variable are renamed here.
                astmt.RValue = renameAllInExpr(v, newV, s.AsAssignmentStmt.RValue);
                // Only a left-hand side that is exactly the variable is replaced; other lvalue
                // kinds keep their form, though their right-hand side was already rewritten.
                if (astmt.LValue is Variable && (astmt.LValue as Variable).Equals(v))
                    astmt.LValue = newV;
                
            }
            else if(s.IsConditionalStmt)
            {
                ConditionalStatement cstmt = s.AsConditionalStmt;
                // note : renameAllInExpr returns Expr!
                cstmt.Predicate = renameAllInExpr(v, newV, cstmt.Predicate.AsExpr).AsPredicate;
            }
            else if (s.IsCallStmt)
            {
                CallStatement cstmt = s.AsCallStmt;

                if ( cstmt.Output != null && (cstmt.Output as Variable).Equals(v))
                    cstmt.Output = newV;

                // A new argument list is built and assigned, so the call ends up with a different
                // list object from the one it had.
                List<Expr> args = new List<Expr>();
                foreach (Expr e in cstmt.Arguments)
                    args.Add(renameAllInExpr(v,newV,e));

                cstmt.Arguments = args;
            }
            else throw new Exception("Cannot handle statement: " + s);
        }

        /// <summary>
        /// Variables are compared with Equals and swapped for newV; int constants pass through;
        /// compound expressions of one to three arguments are rebuilt bottom-up through
        /// ExpressionFactory, so a new expression object is returned rather than the old one being
        /// edited.
        /// </summary>
        private Expr renameAllInExpr(Variable v, Variable newV, Expr expr)
        {
            if (expr is Variable)
            {
                if ((expr as Variable).Equals(v))
                    return newV.AsExpr;
                
                    return expr;
            }
            else if (expr is ConstantExpr<int>)
            {
                return expr;
            }
            else if (expr is ConstantExpr<String>)
            {
                // SPECIAL : Due to the way Cilly renames things, our global var are sometimes included in these constant expressions.. Bad.
                // Hack below fixes this problem partially

                String sConstant = (expr as ConstantExpr<String>).Value;
                // The full string form is tried first; failing that, when the name starts with
                // '_', the underscore-less name is replaced by newV's name minus its first
                // character.
                String sVar = v.ToString(), sNewVar = newV.ToString();
                
                // if contains
                if (sConstant.IndexOf(sVar) != -1) return replaceVarInStr(sConstant, sVar, sNewVar);

                // if doesnt contain, contains without the _ prefix
                if (sVar[0] == '_' && sConstant.IndexOf(sVar.Substring(1)) != -1) return replaceVarInStr(sConstant, sVar.Substring(1), sNewVar.Substring(1));

                // else return unchanged
                return expr;

            }
            else if (expr is CompoundExpression)
            {
                CompoundExpression cExpr = expr as CompoundExpression;
                
                if (cExpr.IsUnaryExpr)
                {
                    Expr subExpr = renameAllInExpr(v, newV, cExpr.Arguments[0]);
                    return ExpressionFactory.GetInstance().GetCompoundExpr(cExpr.Operator, subExpr);
                }
                else if(cExpr.IsBinaryExpr)
                {
                    Expr subExpr1 = renameAllInExpr(v, newV, cExpr.Arguments[0]);
                    Expr subExpr2 = renameAllInExpr(v, newV, cExpr.Arguments[1]);
                    return ExpressionFactory.GetInstance().GetCompoundExpr(cExpr.Operator, subExpr1, subExpr2);
                }
                else if (cExpr.IsTernaryExpr)
                {
                    Expr subExpr1 = renameAllInExpr(v, newV, cExpr.Arguments[0]);
                    Expr subExpr2 = renameAllInExpr(v, newV, cExpr.Arguments[1]);
                    Expr subExpr3 = renameAllInExpr(v, newV, cExpr.Arguments[2]);
                    return ExpressionFactory.GetInstance().GetCompoundExpr(cExpr.Operator, subExpr1, subExpr2, subExpr3);
                }
                else throw new Exception("CompoundExpression has more than 3 elements!!?");

            }
            else throw new Exception("Cannot rename inside unknown Expr:" + expr);
        }

        /// <summary>
        /// Replaces only whole-identifier occurrences: a match whose neighbour on either side is a
        /// letter, digit or underscore (the sep set) is skipped. Example: replacing x by fx in
        /// "x+xy" yields "fx+xy". The match at 0 is taken and the search resumes at 2; the x at 3
        /// is skipped because 'y' follows it. The result is always a new string constant.
        /// </summary>
        private Expr replaceVarInStr(string exprStr, string var, string newvar)
        {
            int startidx = 0, idx;
            string curstr = exprStr;
            string sep = "_0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
                            
            while (startidx < exprStr.Length && (idx = curstr.IndexOf(var, startidx)) != -1 )
            {
                Nullable<char> before=null, after=null;
                if (idx != 0)
                    before = curstr[idx - 1];
                if (idx + var.Length < curstr.Length)
                    after = curstr[idx + var.Length];

                // match must be full var 
                if (before.HasValue && sep.IndexOf(before.Value) != -1 || after.HasValue && sep.IndexOf(after.Value) != -1)
                {
                    startidx = idx + 1;
                    continue;
                }
                curstr = curstr.Substring(0, idx) + newvar + curstr.Substring(idx + var.Length);
                // The search start advances by the replacement's length from the previous start,
                // not from idx.
                startidx += newvar.Length;
            }
            Console.WriteLine("Subst inside string ({2})[{0}->{1}] == {3}. Make sure this is correct.", var, newvar, exprStr, curstr);
            return ExpressionFactory.GetInstance().GetConstant(curstr);
        }

        /// <summary>
        /// Parameters and locals are registered the same way; a procedure is added once per
        /// declaration, so counts reflect declarations rather than distinct procedures.
        /// </summary>
        private void getAllLocalsAndParams(Procedure p, Dictionary<Variable, List<Procedure>> procVars)
        {
            foreach (Variable v in p.Parameters)
            {
                List<Procedure> procs;
                if (!procVars.ContainsKey(v))
                {
                    procs = new List<Procedure>();
                    procVars.Add(v, procs);
                }
                else
                {
                    procs = procVars[v];
                }
                procs.Add(p);
            }

            foreach (Variable v in p.LocalVariables)
            {
                List<Procedure> procs;
                if (!procVars.ContainsKey(v))
                {
                    procs = new List<Procedure>();
                    procVars.Add(v, procs);
                }
                else
                {
                    procs = procVars[v];
                }
                procs.Add(p);
            }

            return;
        }

        
        private String ListToStr<T>(List<T> elems, String delim)
        {

            String s = "";
            for (int i = 0; i < elems.Count; i++)
                s += (i != 0 ? delim : "") + elems[i].ToString();

            return s;
        }
        /// <summary>
        /// Stores inv for createSummaryUnknowns, then treats the single uncalled procedure as the
        /// entry point. Every other procedure gets summary unknowns, pre/post markers in its body,
        /// and each of its call sites rewritten into assumes. Call-site rewrites edit the caller's
        /// blocks, whichever procedure the caller is.
        /// </summary>
        public void removeProcedureCalls(Inv inv, ConstraintMode mode)
        {
            invariant = inv;
            Procedure mainProc = tryFindMain();
                        
            ProcedureInfo info;
            foreach (Procedure p in this.procInfo.Keys)
            {
                // If every procedure has a call site, tryFindMain returns null and no procedure is
                // skipped.
                if (p.Equals(mainProc))
                {
                    Console.WriteLine("{1}\n{0} is the entry point for the program so ignoring pre/post conditions.\n{1}", mainProc.Name, new string('#', 79));
                    addTrueAsPrecondition(mainProc);
                    continue;
                }
                info = this.procInfo[p];
                createSummaryUnknowns(info,mode);
                addPreAndPostToBodies(info);
                replaceCallsWithSummaryAssumes(info);
            }

                       
        }

        /// <summary>
        /// Puts a Nop labelled PROCBEGIN at the start of the entry procedure's entry block in place
        /// of a summary precondition.
        /// </summary>
        private void addTrueAsPrecondition(Procedure main)
        {
            Statement trueCheckPointStmt = StatementFactory.GetInstance().GetNopStatement("PROCBEGIN");
            main.EntryBlock.AddStatementAtBeginning(trueCheckPointStmt);
        }

        /// <summary>
        /// The entry candidate is a procedure with no recorded call sites; more than one such
        /// procedure throws, and none returns null.
        /// </summary>
        private Procedure tryFindMain()
        {
            Procedure main = null;
            foreach (Procedure p in this.procInfo.Keys)
            {
                if (this.procInfo[p].Calls.Count == 0)
                {
                    if (main == null)
                        main = p;
                    else throw new Exception("More than one candidate for main");
                }
            }

            return main;
        }
        /// <summary>
        /// Requires exactly one summary pair. A new entry block holds _PARAS_UNKNOWN(pre ID) with
        /// edges to the unwind block and the old entry. The old exit block gets _PARAS_UNKNOWN(post
        /// ID) appended, edges to the unwind block and to a new empty block, which becomes the
        /// exit.
        /// </summary>
        private void addPreAndPostToBodies(ProcedureInfo pinfo)
        {
            if (pinfo.ProcSummary.Count != 1) throw new Exception("We currently do not handle more than one summary for a procedure");

            Pair<Inv, Inv> proc_pre_post = pinfo.ProcSummary[0];

            // Entry                 
            Statement check;
            List<Expr> exprs = new List<Expr>();
            exprs.Add(ExpressionFactory.GetInstance().GetConstant(proc_pre_post.L.ID));
            check = StatementFactory.GetInstance().GetCallStatement("_PARAS_UNKNOWN", exprs, null);

            BasicBlock newBlock = new BasicBlock(pinfo.Proc);
            newBlock.AddStatement(check);

            // connect block
            newBlock.AddSuccessor(pinfo.Proc.UnwindBlock);

            pinfo.Proc.AddBlock(newBlock);
            newBlock.AddSuccessor(pinfo.Proc.EntryBlock);
            pinfo.Proc.EntryBlock.AddPredecessor(newBlock);
            pinfo.Proc.EntryBlock = newBlock;

            // Exit

            exprs = new List<Expr>();
            exprs.Add(ExpressionFactory.GetInstance().GetConstant(proc_pre_post.R.ID));
            check = StatementFactory.GetInstance().GetCallStatement("_PARAS_UNKNOWN", exprs, null);

            // insert the stmt into the exit block
            pinfo.Proc.ExitBlock.AddStatement(check);
            pinfo.Proc.ExitBlock.AddSuccessor(pinfo.Proc.UnwindBlock);

            // new bb to mirror entry
            newBlock = new BasicBlock(pinfo.Proc);

            // move edges around
            pinfo.Proc.ExitBlock.AddSuccessor(newBlock);
            newBlock.AddPredecessor(pinfo.Proc.ExitBlock);

            // new block becomes new exit
            pinfo.Proc.AddBlock(newBlock);
            pinfo.Proc.ExitBlock = newBlock;

        }

        private void replaceCallsWithSummaryAssumes(ProcedureInfo pinfo)
        {

            Console.WriteLine("Procedure summary:"+ListToStr<Pair<Inv,Inv>>(pinfo.ProcSummary, " && "));
            
            foreach (CallStatement call in pinfo.Calls.Keys)
            {
                BasicBlock bbstmt = pinfo.Calls[call];
                Console.WriteLine("Need to modify {0} in BB{1}", call, bbstmt.Id);
                Console.WriteLine("Type: ({0}) -> ({1})==({2})", ListToStr<Variable>(pinfo.Formals, ","), ListToStr<Variable>(pinfo.ReturnVars, ","), ListToStr<Expr>(pinfo.Returns, ","));

                List<Expr> args = call.AsCallStmt.Arguments;

                // for params in args, create prefresh for the formals
                List<Statement> preCallStmts;
                Dictionary<Variable, Variable> preSubs;
                createPreFresh(args, pinfo.Formals, out preCallStmts, out preSubs);

                List<Variable> retVars = getAndRemoveRetAssigns(call, bbstmt, bbstmt.Procedure);

                List<Statement> postCallStmts;
                Dictionary<Variable, Variable> postSubs;
                createPostFresh(retVars, pinfo.ReturnVars, out postCallStmts, out postSubs);
                
                List<Expr> pinfoSubs = getSubstitutions(preSubs, postSubs);

                List<List<Expr>> assumeParams = getAssumeParams(pinfo, pinfoSubs);

                changeCallToAssume(bbstmt.Procedure, call, bbstmt, preCallStmts, postCallStmts, assumeParams);
            }
       }

        /// <summary>
        /// Equalities for the formals come first, then those for the return variables, each as
        /// formal == fresh variable.
        /// </summary>
        private List<Expr> getSubstitutions(Dictionary<Variable, Variable> preMaps, Dictionary<Variable,Variable> postMaps)
        {
            List<Expr> substitutions = new List<Expr>();

            Operator eqop = OperatorsFactory.GetInstance().EqualsOp;
            foreach (Variable v in preMaps.Keys)
            {
                substitutions.Add(ExpressionFactory.GetInstance().GetCompoundExpr(eqop, v, preMaps[v]));
            }

            foreach (Variable v in postMaps.Keys)
            {
                substitutions.Add(ExpressionFactory.GetInstance().GetCompoundExpr(eqop, v, postMaps[v]));
            }

            return substitutions;
        }

        /// <summary>
        /// One argument list per summary pair: pre ID, post ID, then the same substitution
        /// equalities.
        /// </summary>
        private List<List<Expr>> getAssumeParams(ProcedureInfo pinfo, List<Expr> substitutions)
        {
            List<List<Expr>> assumeParams = new List<List<Expr>>();

            foreach (Pair<Inv,Inv> summary in pinfo.ProcSummary)
            {
                List<Expr> exprs = new List<Expr>();
                exprs.Add(ExpressionFactory.GetInstance().GetConstant(summary.L.ID));
                exprs.Add(ExpressionFactory.GetInstance().GetConstant(summary.R.ID));
                // replace formals by actuals (pre) and return vals
                exprs.AddRange(substitutions);
                
                assumeParams.Add(exprs);
            }

            return assumeParams;
        }

        /// <summary>
        /// Requires exactly one statement equal to the call in the block. New statements go right
        /// after it in the order copies, assumes, result assignments; the call is removed last, so
        /// its index stays valid during insertion.
        /// </summary>
        private void changeCallToAssume(Procedure procIn, Statement call, 
                                        BasicBlock bb, 
                                        List<Statement> preStmts,
                                        List<Statement> postStmts,
                                        List<List<Expr>> assumesList)
        {
            int idx = bb.Statements.FindAll(delegate(Statement s) { return s.Equals(call); }).Count;

            if (idx != 1) throw new Exception("Could not find the call in the BB");

            idx = bb.Statements.FindIndex(delegate(Statement s) { return s.Equals(call); });
            
            int startidx = idx+1;
            foreach (Statement stmt in preStmts)
                bb.AddStatementAt(stmt, startidx++);

            foreach (List<Expr> exprsForAssume in assumesList)            
            bb.AddStatementAt(StatementFactory.GetInstance().GetCallStatement("_PARAS_ASSUME", exprsForAssume, null), startidx++);

            foreach (Statement stmt in postStmts)
                bb.AddStatementAt(stmt, startidx++);

            bb.Statements.Remove(call);
        }

       /// <summary>
       /// Looks up the callee by name; indexing [0] throws if no procedure has that name. A void
       /// callee must not assign a result; a non-void one must. The result assignments are expected
       /// in the call block's non-unwind successor. Each must copy the call's output variable;
       /// their left-hand sides are collected, the block is emptied, and the list is reversed.
       /// </summary>
       private List<Variable> getAndRemoveRetAssigns(CallStatement call, BasicBlock container, Procedure proc)
        {
            Procedure calledproc =  procInfo.Keys.ToList().FindAll(delegate(Procedure p) { return p.Name == call.CalledProcedureName; })[0];
            if (procInfo[calledproc].IsVoid)
            {
                if (call.HasReturnValue) throw new Exception("Void return value being assigned");
                return new List<Variable>();
            }

            if (!call.HasReturnValue) throw new Exception("Call does not have an output assignment. Earlier transforms were flawed");
            Variable ret = call.Output as Variable;
            
            if (container.Successors.Count != 2) throw new Exception("Unexpected number of successors"); // Once for backup, other for return

            BasicBlock retBlock = container.Successors[ container.Successors[0].Equals( proc.UnwindBlock ) ? 1:0 ];

            List<Variable> vs = new List<Variable>();
            foreach (Statement s in retBlock.Statements)
            {
                if (! ( s is AssignmentStatement && ( ( (s.AsAssignmentStmt.RValue as Variable).Equals(ret) ) ) ) )
                    throw new Exception("Previous tranforms did not maintain the invariant of keeping all returns in a single BB");
                vs.Add((s.AsAssignmentStmt.LValue as Variable));
            }
            retBlock.Statements.Clear();
            // createPostFresh pairs these targets with the callee's return variables by position,
            // so this ordering decides which caller variable receives which result.
            vs.Reverse();
            return vs;
        }

        
        /// <summary>
        /// The counts must match; each caller target rets[i] receives a fresh variable that stands
        /// for the callee's formalRets[i] in the assume.
        /// </summary>
        private void createPostFresh(List<Variable> rets, List<Variable> formalRets, out List<Statement> postStmts, out Dictionary<Variable, Variable> postMaps)
        {
            postStmts = new List<Statement>();
            postMaps = new Dictionary<Variable,Variable>();
            if (rets.Count != formalRets.Count) throw new Exception("Formal rets count does not match returned var assignments");
            
            for (int i = 0; i < formalRets.Count; i++)
            {
                Variable freshVar = (ExpressionFactory.GetInstance().GetFreshVariable() as Variable);
                ILValue lhs = rets[i];
                Expr rhs = freshVar.AsExpr;

                postMaps.Add(formalRets[i], freshVar);
                
                postStmts.Add(StatementFactory.GetInstance().GetAssignmentStatement(lhs, rhs));
            }
        }

        /// <summary>
        /// Each actual argument is copied into a fresh variable before the assume, and formals[i]
        /// is mapped to that variable; arguments and formals must have equal counts.
        /// </summary>
        private void createPreFresh(List<Expr> args, List<Variable> formals, out List<Statement> preStmts, out Dictionary<Variable, Variable> preMaps)
        {
            preStmts = new List<Statement>();
            preMaps = new Dictionary<Variable,Variable>();

            if (formals.Count != args.Count) throw new Exception("Formals count does not match args count. Abort");
            for (int i = 0; i < formals.Count; i++)
            {
                Variable freshVar = (ExpressionFactory.GetInstance().GetFreshVariable() as Variable);
                ILValue lhs = freshVar;
                Expr rhs = args[i];

                preMaps.Add(formals[i], freshVar);
                
                preStmts.Add(StatementFactory.GetInstance().GetAssignmentStatement(lhs, rhs));
            }
        }


        /// <summary>
        /// Makes numSummaryComponents pairs. The pre unknown ranges over the formals; the post
        /// unknown ranges over the formals plus return variables, because liminput is extended
        /// after the pre template is built.
        /// </summary>
        private void createSummaryUnknowns(ProcedureInfo pinfo, ConstraintMode mode)
        {
            List<Pair<Inv, Inv>> summary = new List<Pair<Inv,Inv>>(); 

            for (int i = 0; i < this.numSummaryComponents; i++)
            {
                List<Variable> liminput = new List<Variable>(pinfo.Formals);
                Inv pre = this.invariant.CreateNewUnknown(pinfo.Proc.Name, this.createTemplateFrom(liminput), mode);

                liminput.AddRange(pinfo.ReturnVars);
                Inv post = this.invariant.CreateNewUnknown(pinfo.Proc.Name, this.createTemplateFrom(liminput), mode);

                summary.Add(new Pair<Inv,Inv>(pre, post));
            }
            pinfo.ProcSummary = summary;
        }

        /// <summary>
        /// Drops the first character of each variable's string form and marks it with ":?", then
        /// adds a "1:?" constant term. Variables printing as _a and _b give ["a:?", "b:?", "1:?"].
        /// </summary>
        private List<String> createTemplateFrom(List<Variable> vars)
        {
                // remove the _ prefix
            List<String> fmls = vars.ConvertAll(
                                    delegate(Variable v)
                                    {
                                        return v.ToString().Substring(1) + ":?";
                                    });
            fmls.Add("1:?");
            return fmls;
        }

        /// <summary>
        /// The main procedure only has its GlobalsRW emptied. Every other procedure turns its
        /// read/written globals into extra parameters and returned values, and its callers are
        /// updated to pass and receive them. Finally every global is removed from the program.
        /// </summary>
        public void removeGlobals()
        {            
            bool wasVoid;
            List<Variable> glbsRemoved;
            foreach (Procedure p in program.Procedures)
            {
                if(p.Equals(program.MainProcedure))
                {
                    // main's globals are all local                    
                    program.MainProcedure.GlobalsRW = new List<Variable>();
                    continue;
                }

                ProcedureInfo info;

                // Every non-main procedure must have an info record, or this throws.
                if (!procInfo.TryGetValue(p, out info))
                    throw new Exception("Corrupt info hashtable");
                
                glbsUpdateProcedureBody(p, info, out wasVoid, out glbsRemoved);
                glbsUpdateCallLocations(p, info.Calls, wasVoid, glbsRemoved);
            }

            // Globals are copied first so the removals do not modify the collection being
            // enumerated.
            List<Variable> globals = new List<Variable>(program.Globals);

            foreach (Variable v in globals)
                program.Globals.Remove(v);
        }

        /// <summary>
        /// Nothing to do for a void callee with no globals. For each call site, a new block is
        /// spliced between the call block and its non-unwind continuation. A void call is replaced
        /// by a call writing a fresh output. For a non-void call, the result assignment moves from
        /// the continuation to the new block. The removed globals are appended as arguments, and
        /// each global is assigned from the output at the start of the new block.
        /// </summary>
        private void glbsUpdateCallLocations(Procedure calledProc, Dictionary<CallStatement, BasicBlock> callLocs, bool wasVoid, List<Variable> glbsRemoved)
        {
            if (wasVoid && (glbsRemoved == null || glbsRemoved.Count == 0))
                return;

            Dictionary<CallStatement, Pair<CallStatement, BasicBlock>> callMap = new Dictionary<CallStatement, Pair<CallStatement, BasicBlock>>();

            foreach (CallStatement stmt in callLocs.Keys)
            {
                BasicBlock container = callLocs[stmt];                
                
                if (container.Successors.Count != 2) throw new Exception("Unexpected number of successors");

                BasicBlock returnBlockStmt;


                // The continuation is whichever successor is not the unwind block.
                if (container.Successors[0].Equals(container.Procedure.UnwindBlock))
                    returnBlockStmt = container.Successors[1];
                else returnBlockStmt = container.Successors[0];

                // splice
                BasicBlock newblk;

                spliceABlockIn(container.Procedure, container, returnBlockStmt, out newblk);
                CallStatement call = stmt.AsCallStmt;

                CallStatement newcall;
                Variable newOutput;

                // Replaced calls are collected in callMap rather than swapped in the Calls
                // dictionary here, because that dictionary's keys are being enumerated.
                if (wasVoid)
                {
                    newOutput = (ExpressionFactory.GetInstance().GetFreshVariable() as Variable);
                    
                    newcall = StatementFactory.GetInstance().GetCallStatement(call.CalledProcedureName, call.Arguments, newOutput) as CallStatement;

                    container.Statements.Remove(stmt);
                    container.AddStatement(newcall);

                    callMap.Add(stmt, new Pair<CallStatement, BasicBlock>(newcall, container));
                }
                else
                {
                    newOutput = stmt.AsCallStmt.Output as Variable;

                    // Assume invariant to contain Call; Assign; Rets in container, Assoc[Assign]-> newb
                    if (returnBlockStmt.Statements.Count == 0
                        || !(returnBlockStmt.Statements[0].AsAssignmentStmt.RValue as Variable).Equals(newOutput))
                        throw new Exception("Unexpected return assignment");

                    Statement rassign = returnBlockStmt.Statements[0];
                    returnBlockStmt.Statements.Remove(rassign);
                    newblk.AddStatementAtBeginning(rassign);
                }

                Console.WriteLine("For {0} the retVal var: {1}", call, newOutput);
                call.Arguments.AddRange(glbsRemoved.ConvertAll<Expr>(delegate(Variable v) { return v.AsExpr; }));

                // Each assignment goes at the beginning, so with globals g1 then g2 and a result
                // assignment rassign, the new block reads g2 := out; g1 := out; rassign.
                foreach (Variable reg in glbsRemoved)
                {
                    Statement newAssgn = StatementFactory.GetInstance().GetAssignmentStatement(reg, newOutput.AsExpr);
                    newblk.AddStatementAtBeginning(newAssgn);
                }

            }

            // Swaps old call statements for the replacements in the callee's call-site table, so
            // later passes find the call actually present in the block.
            foreach (CallStatement call in callMap.Keys)
            {
                this.procInfo[calledProc].Calls.Remove(call);
                this.procInfo[calledProc].Calls.Add(callMap[call].L, callMap[call].R);
            }
            return;
        }

        /// <summary>
        /// Three cases. With both blocks given, they must be linked both ways; the edge is cut and
        /// the new block placed between. With only the preceding block, it must have no successors.
        /// With only the succeeding block, it must have no predecessors. The new block is added to
        /// the procedure and returned.
        /// </summary>
        private void spliceABlockIn(Procedure p, BasicBlock preceeding, BasicBlock succeeding, out BasicBlock outBlk)
        {
            if (succeeding == null && preceeding == null) throw new Exception("Nowhere to insert !");

            if (succeeding != null && preceeding == null)
            {
                if (succeeding.Predecessors.Count != 0) throw new Exception("Was expecting that the block would be entry. Is not");
            }
            else if (succeeding == null && preceeding != null)
            {
                if (preceeding.Successors.Count != 0) throw new Exception("Was expecting that the block would be terminal. Is not");
            }
            else
            {
                if (!preceeding.Successors.Contains(succeeding) || !succeeding.Predecessors.Contains(preceeding)) throw new Exception("Attempting to splice a new block in between disconnected blocks");
                preceeding.RemoveSuccessor(succeeding);
                succeeding.RemovePredecessor(preceeding);
            }

            BasicBlock newBlk = new BasicBlock(p);

            if (succeeding != null)
            {
                newBlk.AddSuccessor(succeeding);
                succeeding.AddPredecessor(newBlk);
            }
            
            if (preceeding != null)
            {
                newBlk.AddPredecessor(preceeding);
                preceeding.AddSuccessor(newBlk);
            }

            p.AddBlock(newBlk);
            outBlk = newBlk;
        }

        private void glbsUpdateProcedureBody(Procedure proc, ProcedureInfo info, out bool wasVoid, out List<Variable> glbsRemoved)
        {
                        
            AssignmentStatement ret;
            BasicBlock containerBlk;

            // Voidness is decided on the unmodified body, before extra returns are added.
            wasVoid = isVoidProcedure(proc, out ret, out containerBlk);

            List<Variable> procGlbs = proc.GlobalsRW;

            // A procedure with no globals is left as is and reports an empty removed list.
            if (procGlbs.Count != 0)
            {
                // proc has non empty global read/writes
                proc.GlobalsRW = new List<Variable>();

                // add procGlobals as formal params
                List<Variable> formals = new List<Variable>(proc.Parameters);
                // Globals are appended after the existing parameters, matching the order call
                // sites use when appending them as arguments.
                formals.AddRange(procGlbs);
                proc.Parameters = formals.AsReadOnly();

                // for every param in procGlobal, create a proGlobal_RET and 
                // return this value

                List<Variable> glbsVars;
                
                List<Statement> rets = constructGlobalsReturns(proc.Name, procGlbs, out glbsVars);


                // A void procedure gets the global copies in its old exit block and a new empty
                // exit after it. A non-void one gets them after the _RET assignment in the block
                // that holds it.
                if (wasVoid)
                {
                    BasicBlock newb;
                    spliceABlockIn(proc, proc.ExitBlock, null, out newb);
                    foreach (Statement r in rets)
                        proc.ExitBlock.AddStatement(r);

                    proc.ExitBlock = newb;
                }
                else
                {
                    foreach (Statement r in rets)
                        containerBlk.AddStatement(r);
                }
                // modify proc summary
                if (!info.GlobalRW.TrueForAll(delegate(Variable v) { return procGlbs.Contains(v); })) throw new Exception("Sanity check failed");
                info.GlobalRW = new List<Variable>();
                info.Formals.AddRange(procGlbs);                
                info.Returns.AddRange(procGlbs.ConvertAll<Expr>(delegate(Variable v) { return v.AsExpr; }));
                info.ReturnVars.AddRange(glbsVars);
            }
            // Returns the procedure's original global list object; proc.GlobalsRW was reassigned,
            // so that list is not cleared here.
            glbsRemoved = procGlbs;
        }

        /// <summary>
        /// For each global g of procedure f, makes a variable named from f, g and "_RET", and a
        /// statement assigning g to it. The variables come back in the same order as the globals.
        /// </summary>
        private List<Statement> constructGlobalsReturns(String procName, List<Variable> procGlbs, out List<Variable> glbsVars)
        {
            List<Statement> rets = new List<Statement>();
            glbsVars = new List<Variable>();
            foreach (Variable glb in procGlbs)
            {
                Variable vl;
                AssignmentStatement stmt;
                // create arg for each param in procGlobals, called procGlobals_RET    
                vl = (ExpressionFactory.GetInstance().GetVariable(procName + glb + "_RET") as Variable);

                glbsVars.Add(vl);

                // assign this to the global
                stmt = StatementFactory.GetInstance().GetAssignmentStatement(vl, glb.AsExpr) as AssignmentStatement;
                // add to return
                rets.Add(stmt);
            }

            return rets;
        }
        internal void PrintProcInfo()
        {
            Console.WriteLine("Procedure Info:{0}", DictionaryToStr<Procedure, ProcedureInfo>(procInfo, "\n\n",
                                                                                                (key) => (key as Procedure).Name,
                                                                                                (arg) => (arg as ProcedureInfo).ToString()));
        }

        public void PrintAll()
        {            
            
            Console.WriteLine("\n{0}\n{1}\n{0}\n", new String('*', 79), this.program);
            PrintProcInfo();
        }

        /// <summary>
        /// For each procedure name, collects locals, then formals, then return variables, skipping
        /// duplicates. Dictionary.Add throws if two procedures share a name.
        /// </summary>
        internal Dictionary<string, List<Variable>> GetSystemVariables()
        {
            Dictionary<string, List<Variable>> sysVars = new Dictionary<string,List<Variable>>();

            List<Variable> vars;

            ProcedureInfo pinfo;
            foreach (Procedure p in this.procInfo.Keys)
            {
                vars = new List<Variable>();
                pinfo = this.procInfo[p];

                addUnique(vars, pinfo.Locals);
                addUnique(vars, pinfo.Formals);
                addUnique(vars, pinfo.ReturnVars);

                sysVars.Add(p.Name,vars);                                        
            }
            return sysVars;
        }

        private void addUnique(List<Variable> sysVars, List<Variable> list)
        {
            foreach (Variable v in list)
                if (!sysVars.Contains(v))
                    sysVars.Add(v);
        }

        /// <summary>
        /// For each procedure with formals in its info, makes a variable named from the formal plus
        /// "_INP" and a new entry block that copies v := v_INP for each. The old formals move to
        /// info.Locals and the _INP variables become info.Formals. Procedure.Parameters is not
        /// changed here. Procedures without formals are skipped.
        /// </summary>
        internal void renameParameters()
        {
            
            // Create a copy of the params in local
            List<Statement> initStmts;
            List<Variable> newformals;
            Variable freshvar;
            BasicBlock newInit;

            foreach (Procedure proc in this.program.Procedures)
            {
                initStmts = new List<Statement>();
                newformals = new List<Variable>();

                foreach (Variable v in procInfo[proc].Formals)
                {
                    freshvar = ExpressionFactory.GetInstance().GetVariable(v + "_INP") as Variable;
                        
                    newformals.Add(freshvar);

                    initStmts.Add(StatementFactory.GetInstance().GetAssignmentStatement(v, freshvar.AsExpr));                
                }

                if (initStmts.Count == 0) continue;

                procInfo[proc].Locals.AddRange(procInfo[proc].Formals);
                procInfo[proc].Formals = newformals;
                newInit = new BasicBlock(proc);
                
                foreach (Statement s in initStmts)
                    newInit.AddStatement(s);

                newInit.AddSuccessor(proc.EntryBlock);
                proc.EntryBlock.AddPredecessor(newInit);
                proc.AddBlock(newInit);
                proc.EntryBlock = newInit;
            }
        }
        /// <summary>
        /// Formats one key or value for DictionaryToStr; callers cast the object back to the
        /// expected type.
        /// </summary>
        private delegate string Printer(object o);
    }
}
