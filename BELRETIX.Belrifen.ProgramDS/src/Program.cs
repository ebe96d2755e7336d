/*
 * Models a whole program as lists of global variables and procedures plus an optional main
 * procedure. Alongside it, TemporaryVariableRemover rewrites each procedure so that reads of
 * temporaries (variables whose names start with "tmp") are replaced by the expressions last
 * assigned to them. The remover walks blocks in list order and statements in order, keeping a map
 * from temporary to expression that is rebuilt empty for each block, so substitution never crosses
 * a block boundary. Assignments to temporaries stay in place; only their later uses are rewritten.
 */
using System;
using System.Collections.Generic;

using Procedure = BELRETIX.Belrifen.ProgramDS.Procedure;

namespace BELRETIX.Belrifen.ProgramDS
{
    [Serializable]
    public class Program
    {
        List<Variable> globals;
        List<Procedure> procedures;

        Procedure main=null;

        public List<Variable> Globals
        {
            get { return globals; }
        }

        public List<Procedure> Procedures
        {
            get { return procedures; }
        }

        public Procedure MainProcedure
        {
            get { return main; }
            set { main = value; }
        }

        public Program()
        {
            globals = new List<Variable>();
            procedures = new List<Procedure>();
        }

        /// <summary>
        /// List.Contains compares with Equals, so a repeated variable throws instead of being added
        /// twice.
        /// </summary>
        public void AddGlobal(Variable gVar)
        {
            if (globals.Contains(gVar))
                throw new Exception("Global list already contains" + gVar);
            globals.Add(gVar);
        }

        /// <summary>
        /// Procedures compare by name, so adding a different procedure that shares a name with one
        /// already present also throws.
        /// </summary>
        public void AddProcedure(Procedure p)
        {
            if (procedures.Contains(p))
                throw new Exception("Procedure already in program" + p);
            procedures.Add(p);
        }

        /// <summary>
        /// With no main procedure set, the name part is empty; each procedure's text then follows
        /// directly, with no separator between procedures.
        /// </summary>
        public override string ToString()
        {
            string retString = "Program _main: " + (MainProcedure==null? null:MainProcedure.Name);
            foreach (Procedure p in procedures)
                retString +=p.ToString();

            return retString;
        }

        /// <summary>
        /// Tags procedures one at a time; each needs its entry block set and all successors listed,
        /// or the call throws partway and the procedures handled before it stay tagged.
        /// </summary>
        public void TagHeaders()
        {
           
            foreach (Procedure p in procedures)
                p.TagHeaders();
        }
    }


    #region Utitlity classes


    public class TemporaryVariableRemover
    {
        /// <summary>
        /// Maps each temporary to the expression it stands for at the current point of the current
        /// block; a temporary mapped to itself means its value has no expression form here.
        /// </summary>
        Dictionary<Variable, Expr> tmpExprs;
        Program program;

        ExpressionFactory exprFactory = ExpressionFactory.GetInstance();
        StatementFactory stmtFactory = StatementFactory.GetInstance();

        public TemporaryVariableRemover(Program program)
        {
            this.program = program;
            tmpExprs = new Dictionary<Variable, Expr>(); 
        }

        /// <summary>
        /// True only for a Variable whose Name starts with "tmp": tmp3 and tmpA qualify, while x or
        /// a constant do not.
        /// </summary>
        public static bool IsTemporary(Expr expr)
        {
            Variable var = expr as Variable;
            
            if(var == null)
                return false;
            
            if (!var.Name.StartsWith("tmp"))
                return false;
            
            return true;
        }

        /// <summary>
        /// Reading returns the recorded expression, or the temporary itself when nothing is
        /// recorded; both reading and writing throw ArgumentException for a non-temporary index.
        /// </summary>
        public Expr this[Variable tmp]
        {
            get 
            {
                if (!IsTemporary(tmp))
                    throw new ArgumentException(String.Format("Index {0} is not a temporary variable", tmp));
                
                if (tmpExprs.ContainsKey(tmp))
                    return tmpExprs[tmp];
                else 
                    return tmp;
            }
            set
            {
                if (!IsTemporary(tmp))
                    throw new ArgumentException(String.Format("{0} is not a temporary variable. We can not add it to the explanation", tmp)); 
                tmpExprs[tmp] = value;
            }
        }

        public void Convert()
        {

            foreach (Procedure proc in program.Procedures)
            {
                Convert(proc);
            }

        }

        /// <summary>
        /// A null conversion removes the statement, and j is decremented so the statement shifted
        /// into slot j is still visited. The map is reset after each block, because an expression
        /// recorded in one block need not hold on entry to another.
        /// </summary>
        private void Convert(Procedure proc)
        {
            for (int i=0;i<proc.BasicBlocks.Count;i++)
            {
                for (int j = 0; j < proc.BasicBlocks[i].Statements.Count; j++)
                {
                    Statement converted = Convert(proc.BasicBlocks[i].Statements[j]);
                    if (converted == null)
                    {
                        proc.BasicBlocks[i].Statements.RemoveAt(j);
                        j--;
                    }
                    else
                        proc.BasicBlocks[i].Statements[j] = converted;
                }

                tmpExprs = new Dictionary<Variable, Expr>();
            }
        }

        /// <summary>
        /// Dispatches on statement kind; branches and nops carry no expressions and come back
        /// unchanged, and any other kind throws ArgumentException.
        /// </summary>
        private Statement Convert(Statement s)
        {
            if (s.IsAssignmentStmt)
                return ConvertAssignmentStmt(s.AsAssignmentStmt);

            if (s.IsCallStmt)
                return ConvertCallStmt(s.AsCallStmt);

            if (s.IsConditionalStmt)
                return ConvertConditionalStmt(s.AsConditionalStmt);

            if (s.IsSwitchStmt)
                return ConvertSwitchStmt(s.AsSwitchStmt);

            if (s.IsBranchStmt || s.IsNopStmt)
                return s;

            throw new ArgumentException(String.Format("Statement <{0}> of type {1} is not supported currently", s, s.GetType()));
        }


        /// <summary>
        /// Rebuilds the switch with its selector and each case expression substituted, keeping the
        /// case order, and passes on the same successor list.
        /// </summary>
        private Statement ConvertSwitchStmt(SwitchStatement switchStatement)
        {
            Expr switchExpr = TraverseExpr(this, switchStatement.SwitchExpr);
            
            List<Expr> caseExprs = new List<Expr>();

            foreach (Expr e in switchStatement.CaseExprs)
            {
                Expr convertedExpr = TraverseExpr(this, e);
                caseExprs.Add(convertedExpr);
            }
            List<BasicBlock> successors = switchStatement.Successors;
            return stmtFactory.GetSwitchStatement(switchExpr, caseExprs, successors);
            
        }

        /// <summary>
        /// The substituted predicate must still implement IPredicate, otherwise
        /// NotSupportedException is thrown; the true and false successors are copied from the old
        /// statement onto the new one.
        /// </summary>
        private Statement ConvertConditionalStmt(ConditionalStatement conditionalStatement)
        {
                   
            Expr traversed = TraverseExpr(this, conditionalStatement.Predicate.AsExpr);          
            IPredicate traversedPred = traversed as IPredicate;
            if (traversedPred == null)
                throw new NotSupportedException(
            String.Format("The Expression {0} can not be converted into a predicate", traversed));

            ConditionalStatement stmt = stmtFactory.GetConditionalStatement(traversedPred) as ConditionalStatement;
            stmt.TrueSuccessor = conditionalStatement.TrueSuccessor;
            stmt.FalseSuccessor = conditionalStatement.FalseSuccessor;
            return stmt;
           
        }

        /// <summary>
        /// Arguments are substituted with the mappings in force before the call. The output is then
        /// treated as freshly written: recorded expressions reading it fall back to their own
        /// temporaries, and a temporary output is mapped to itself, since the call's result has no
        /// expression form.
        /// </summary>
        private Statement ConvertCallStmt(CallStatement callStatement)
        {


            List<Expr> args = new List<Expr>();
            foreach (Expr arg in callStatement.Arguments)
            {
                Expr converted = TraverseExpr(this, arg);
                System.Diagnostics.Debug.Assert(converted != null);
                args.Add(converted);
            }


            forgetExprsReading(callStatement.Output as Variable);

            if (IsTemporary(callStatement.Output as Expr))
            {
                Variable tmp = callStatement.Output as Variable;

                this[tmp] = tmp;
            }

            return stmtFactory.GetCallStatement(callStatement.CalledProcedureName, args, callStatement.Output);
        }

        /// <summary>
        /// The right side is substituted before the map changes, so tmp1 = tmp1 + 1 with tmp1
        /// mapped to a records a + 1. A temporary target is kept as written, because substituting
        /// it would replace the target with its old expression; other targets are traversed so that
        /// temporaries inside them are replaced.
        /// </summary>
        private Statement ConvertAssignmentStmt(AssignmentStatement assignmentStatement)
        {
            

            Expr rvalue = TraverseExpr(this, assignmentStatement.RValue);
           
            ILValue lvalue =
                IsTemporary(assignmentStatement.LValue as Expr) ?
                    assignmentStatement.LValue :
                    TraverseExpr(this, assignmentStatement.LValue as Expr) as ILValue;

            // Forgetting runs before the new entry is stored. Example: tmp2 = f() maps tmp2 to
            // itself, and tmp3 = tmp2 + 1 records tmp2 + 1; a later tmp2 = g() resets tmp3 to
            // tmp3, so later reads of tmp3 are not rewritten to a sum over the new tmp2.
            forgetExprsReading(assignmentStatement.LValue as Variable);

            if (IsTemporary(assignmentStatement.LValue as Expr))
            {
                tmpExprs[lvalue as Variable] = rvalue;
            }

            return stmtFactory.GetAssignmentStatement(lvalue, rvalue);
           
        }

        /// <summary>
        /// Temporaries whose expression reads the assigned variable keep the variable itself,
        /// since that expression no longer holds its earlier value.
        /// </summary>
        private void forgetExprsReading(Variable assigned)
        {
            if (assigned == null)
                return;
            foreach (Variable key in new List<Variable>(tmpExprs.Keys))
                if (Mentions(tmpExprs[key], assigned))
                    tmpExprs[key] = key;
        }

        /// <summary>
        /// Searches recursively through compound arguments; a variable matches by Equals, and
        /// constants and other expressions never match.
        /// </summary>
        private static bool Mentions(Expr expr, Variable v)
        {
            if (expr is Variable)
                return expr.Equals(v);
            CompoundExpression cexpr = expr as CompoundExpression;
            if (cexpr != null)
                foreach (Expr e in cexpr.Arguments)
                    if (Mentions(e, v))
                        return true;
            return false;
        }

        /// <summary>
        /// Uses the map and expression factory of parent rather than those of this instance.
        /// Temporaries are looked up, compounds are rebuilt bottom-up with the same operator, and
        /// every other non-null expression, constants included, is returned as is; only a null
        /// expression reaches the exception.
        /// </summary>
        public  Expr TraverseExpr(TemporaryVariableRemover parent, Expr expr)
        {
           

            if (expr is Variable)
            {
                Variable newVar = expr as Variable;
                //check if newVar corresponds to a temporary
                if (IsTemporary(newVar))
                    return parent[newVar];
                return newVar;
            }

            if (expr is CompoundExpression)
            {
                CompoundExpression newCexpr = expr as CompoundExpression;
                List<Expr> args = new List<Expr>();
                foreach (Expr e in newCexpr.Arguments)
                    args.Add(TraverseExpr(parent, e));

              
                return parent.exprFactory.GetCompoundExpr(newCexpr.Operator, args);
            }

            if (expr is ConstantExpr<int>)
            {
                return expr as ConstantExpr<int>;
            }

            if (expr is ConstantExpr<bool>)
            {
                return expr as ConstantExpr<bool>;
            }

            if (expr is ConstantExpr<string>)
            {
                return expr as ConstantExpr<string>;
            }

            if (expr != null)
                return expr;

            throw new Exception("Unknown Type encountered");

        }
    }


    #endregion

}
