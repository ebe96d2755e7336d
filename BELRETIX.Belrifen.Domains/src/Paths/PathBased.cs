/*
 * Prepares a compiled scaffold and runs path-based synthesis over it. sanitizeProgramAndGetParams
 * has to run first. It folds temporaries, reads and removes the parameter procedure, replaces hole
 * variables with unknowns, turns branches into nops and inserts the assumptions, and it fills
 * sDATA with the parameters, holes and inputs that Invert reads later. Invert symbolically
 * executes the main procedure and solves the resulting path constraints. It then keeps adding
 * paths that separate the remaining solutions until at most endcount remain or no new constraints
 * appear. Each remaining solution is paired with test inputs taken from the explored paths
 * instantiated with it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Z3;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;

namespace BELRETIX.Belrifen.Domains.Paths
{
    /// <summary>
    /// The path-based synthesis: the compiled scaffold is made walkable, then paths are explored
    /// and solved until at most endcount solutions remain, and each solution gets its tests.
    /// </summary>
    public static class PathBased
    {
        /// <summary>
        /// The scaffold's parameters (the constants _paras_params assigns, by local name without
        /// the leading underscore), its holes by variable name and the inputs of the tests.
        /// </summary>
        public struct SMTConstraintData
        {
            public ConstraintMode Mode;
            /// <summary>
            /// Null when the program has no parameter procedure; values are ints or strings with
            /// trailing NULs trimmed.
            /// </summary>
            public Dictionary<string, object> Params;
            /// <summary>
            /// Keyed by variable name, so each hole name maps to one unknown wherever it is used.
            /// </summary>
            public Dictionary<string, Unknown> Holes;
            /// <summary>
            /// Variables read by the assume calls, or the non-temporary locals when there are none.
            /// </summary>
            public Set<Variable> Inputs;
        }

        // "{NAME:(EXPR)}", as in templates "{_templ_0:(_x - _y)} # {_templ_0:(_x + _y)} # ".
        private const string TemplateRegex = @"\{([^:{}]+):(\(.*?\))\}";

        /// <summary>
        /// On return, procedure holds the main procedure, or the one named _main, and that
        /// procedure also becomes program.MainProcedure.
        /// </summary>
        public static void sanitizeProgramAndGetParams(Program program, bool isLogging, ref Procedure procedure, ref SMTConstraintData sDATA)
        {
            StatementFactory sf = StatementFactory.GetInstance();
            // Temporaries are folded first, so that the parameters read below are constants.
            new TemporaryVariableRemover(program).Convert();
            // Only assignments of an int or string constant to a variable become parameters; for
            // example, _mode := "X" gives Params["mode"] = "X".
            Procedure pp = program.Procedures.Find(p => p.Name == FrontEndParams.PARAS_PARAM_PROCNAME);
            if (pp != null)
            {
                sDATA.Params = new Dictionary<string, object>();
                foreach (AssignmentStatement a in statements(pp).Where(s => s.IsAssignmentStmt && s.AsAssignmentStmt.LValue is Variable).Select(s => s.AsAssignmentStmt))
                    if (a.RValue is ConstantExpr<string> || a.RValue is ConstantExpr<int>)
                        sDATA.Params[(a.LValue as Variable).Name.TrimStart('_')] = a.RValue is ConstantExpr<int> ? (object)(a.RValue as ConstantExpr<int>).Value : (a.RValue as ConstantExpr<string>).Value.TrimEnd('\0');
                program.Procedures.Remove(pp);
                // Enum.Parse throws if the mode text names no ConstraintMode member.
                if (param(sDATA, "mode") != null)
                    sDATA.Mode = (ConstraintMode)Enum.Parse(typeof(ConstraintMode), param(sDATA, "mode"));
            }
            procedure = program.MainProcedure ?? program.Procedures.Find(p => p.Name == "_main");
            program.MainProcedure = procedure;

            // Hole names are the first groups of the template matches; for example, "{_templ_0:(_x
            // - _y)}" gives "_templ_0".
            HashSet<string> holeNames = new HashSet<string>(Regex.Matches(param(sDATA, "templates") ?? "", TemplateRegex).Cast<Match>().Select(m => m.Groups[1].Value));
            Predicate<Variable> isHole = v => holeNames.Contains(v.Name) || v.Name.StartsWith(FrontEndParams.VariableHolePrefix);
            sDATA.Holes = new Dictionary<string, Unknown>();
            // The entry nop also keeps the entry block, which the compiler leaves empty, walkable.
            procedure.EntryBlock.AddStatementAtBeginning(sf.GetNopStatement(FrontEndParams.MAGICBEGINNING));
            foreach (BasicBlock b in procedure.BasicBlocks)
                for (int i = 0; i < b.Statements.Count; i++)
                {
                    Statement s = b.Statements[i];
                    // The nop keeps the branch's text as its label, so Ants steps over it like any
                    // other nop.
                    if (s.IsBranchStmt)
                        b.Statements[i] = sf.GetNopStatement(s.ToString());
                    else if (s.IsAssignmentStmt && s.AsAssignmentStmt.RValue is Variable && isHole(s.AsAssignmentStmt.RValue as Variable))
                    {
                        // The target is typed Int when the global symbol table does not yet know
                        // it.
                        s.AsAssignmentStmt.RValue = hole(sDATA.Holes, s.AsAssignmentStmt.RValue as Variable, false);
                        if (!SymbolTable.GetInstance().GetGlobalTable().ContainsKey(s.AsAssignmentStmt.LValue as Expr))
                            SymbolTable.GetInstance().AddType(s.AsAssignmentStmt.LValue as Expr, Types.Int);
                    }
                    else if (s.IsConditionalStmt && ExprGetter.GetVariables(s.AsConditionalStmt.Predicate.AsExpr).Exists(isHole))
                    {
                        // The whole predicate becomes one predicate unknown, named after the first
                        // hole variable in it. Insert(i++) puts the marker at i and moves the
                        // conditional to i+1, and the loop's own i++ then steps past the
                        // conditional.
                        s.AsConditionalStmt.Predicate = hole(sDATA.Holes, ExprGetter.GetVariables(s.AsConditionalStmt.Predicate.AsExpr).Find(isHole), true) as IPredicate;
                        b.Statements.Insert(i++, sf.GetNopStatement(FrontEndParams.UnknownConditionalNOPMarker));
                    }
                }

            // Assumptions "(e1), (e2)" follow the entry nop as assume calls.
            int at = 1;
            // The text is split only at commas between ")" and "(". For example, "(x > 0), (y <
            // x)" yields two assumptions, inserted at positions 1 and 2 after the entry nop, in
            // order.
            if (param(sDATA, "assumptions") != null)
                foreach (string e in Regex.Split(param(sDATA, "assumptions").Trim(), @"(?<=\))\s*,\s*(?=\()"))
                    procedure.EntryBlock.AddStatementAt(sf.GetCallStatement(FrontEndParams.StmtAssumeName, new List<Expr> { ExpressionParser.GetInstance().Parse(e) }, null), at++);

            sDATA.Inputs = new HybridSet<Variable>();
            // This pass covers every assume call in the procedure, including those just inserted;
            // string arguments are parsed after their trailing NUL is trimmed.
            foreach (CallStatement c in statements(procedure).Where(s => s.IsCallStmt && s.AsCallStmt.CalledProcedureName == FrontEndParams.StmtAssumeName).Select(s => s.AsCallStmt))
                foreach (Expr e in c.Arguments)
                    sDATA.Inputs.AddAll(ExprGetter.GetVariableSet(e is ConstantExpr<string> ? ExpressionParser.GetInstance().Parse((e as ConstantExpr<string>).Value.TrimEnd('\0')) : e));
            if (sDATA.Inputs.Count == 0)
                sDATA.Inputs.AddAll(procedure.LocalVariables.Where(v => !TemporaryVariableRemover.IsTemporary(v)).ToList());

            program.TagHeaders();
            if (isLogging)
                Console.WriteLine(program);
        }

        public static List<SolutionWithTest> Invert(Program program, string irfilename, bool useFastwFirst, bool useFastF, int end_tests, int num_inputs,
            int batch_size_cvc, int cvc_timeout, bool usePreconstructedPath, bool allow_anti_test, bool directUseOfInputInEncoding,
            SMTConstraintData sDATA, bool isLogging, int endcount, int endLengthBound)
        {
            Procedure proc = program.MainProcedure;
            // Walks count statements, so the unrolling bound is scaled by the procedure's size.
            int maxPathLen = endLengthBound * proc.BasicBlocks.Sum(b => b.Statements.Count);

            List<IAbstractElement> predicates = new List<IAbstractElement>();
            Map<Expr, Types> expressions = new Map<Expr, Types>();
            // Predicate templates go to the predicate list; all others become typed expressions.
            foreach (Match m in Regex.Matches(param(sDATA, "templates") ?? "", TemplateRegex))
            {
                Expr e = ExpressionParser.GetInstance().Parse(m.Groups[2].Value);
                if (isPred(e)) predicates.Add(GDCandUFSElement.ParseExpr(e));
                else expressions[e] = typeOf(e);
            }
            string notes = param(sDATA, "NOTES") ?? "";
            Map<Unknown, Set<Fact>> expected = new Map<Unknown, Set<Fact>>();
            // The expected solution is the text between "ExpectedSolution :" and "&&&" in NOTES.
            // Each template in it is keyed by its hole's erased unknown, and a name that is not a
            // hole makes the Holes lookup throw.
            foreach (Match m in Regex.Matches(Regex.Match(notes, "ExpectedSolution :(.*)&&&").Groups[1].Value, TemplateRegex))
            {
                Unknown u = sDATA.Holes[m.Groups[1].Value].Erased();
                Expr e = ExpressionParser.GetInstance().Parse(m.Groups[2].Value);
                if (!expected.ContainsKey(u)) expected.Add(u, new HybridSet<Fact>());
                expected[u].Add(isPred(e) ? Fact.GetFact(GDCandUFSElement.ParseExpr(e)) : Fact.GetFact(e));
            }
            // The benchmark name is empty when NOTES has none.
            string name = Regex.Match(notes, @"Benchmark : (\S+)").Groups[1].Value;

            RePinsStatistics iterStats = RePinsStatistics.GetInstance();
            Statistics stats = Statistics.GetInstance(isLogging);
            SymbolicExecutor executor = new SymbolicExecutor(new GDCandUFSTheory());
            List<Path> explored = new List<Path>();
            int startID = 0;
            List<Cnstr> cnstrs;
            List<Loop> loops;
            long rednTime, solvTime, numClauses;

            Stopwatch watch = Stopwatch.StartNew();
            // explored and startID are passed by ref, so the loop's later runs add to the same
            // path list and continue the numbering.
            executor.execute(out cnstrs, out loops, proc, 1, maxPathLen, false, false, false, ref explored, ref startID);
            long symEx = watch.ElapsedMilliseconds;
            File.WriteAllLines(irfilename + ".pathc", cnstrs.ConvertAll(c => c.ToString()));
            VCSemantics vc = new VCSemantics(irfilename, name, new CnstrSet(cnstrs, loops), predicates, expressions, expected);
            CnstrSolver solver = new CnstrSolver(vc);
            // Every clause stays in the SAT instance, and all its models are enumerated.
            solver.CnstrArithInterpretThreshold = int.MaxValue;
            solver.DoEnumerateSolutions = true;
            List<Solution> sols = solver.Solve(int.MaxValue, out rednTime, out solvTime, out numClauses);
            // Each round records its statistics before the endcount test. Each new batch of
            // constraints is appended to the .pathc file and its unknowns are registered with vc
            // before only that batch is re-solved.
            while (true)
            {
                iterStats.addIterationStats(symEx, rednTime, solvTime, 0);
                stats.addOptSol(new HybridSet<Map<Unknown, Set<Fact>>>(sols.ConvertAll(s => s.Map)));
                if (sols.Count <= endcount) break;
                // A new path, walked under each remaining solution, tells them apart.
                watch.Restart();
                executor.execute(out cnstrs, proc, sols, solver.PRESENT, 1, maxPathLen, ref explored, ref startID);
                symEx = watch.ElapsedMilliseconds;
                // An empty batch ends the loop even though more than endcount solutions remain.
                if (cnstrs.Count == 0) break;
                File.AppendAllLines(irfilename + ".pathc", cnstrs.ConvertAll(c => c.ToString()));
                vc.NewUnksFromCnstrs(new CnstrSet(cnstrs, new List<Loop>()));
                sols = solver.Solve(cnstrs, int.MaxValue, out rednTime, out solvTime, out numClauses);
            }
            Console.WriteLine(iterStats);

            // Tests: inputs along the explored paths, instantiated with the solution.
            List<SolutionWithTest> result = new List<SolutionWithTest>();
            Z3TheoremProver prover = Z3TheoremProver.GetInstance() as Z3TheoremProver;
            Model model;
            foreach (Solution s in sols)
            {
                SolutionWithTest st = new SolutionWithTest(s, sDATA.Holes);
                // The paths are instantiated under this solution's map; paths left without facts
                // are dropped, and each remaining path becomes one conjunction.
                Map<int, Expr> inst = new BisimulationAnts(new AntPosition(proc.EntryBlock), s.Map).OriginalInstMap;
                List<ConjunctiveFact> paths = explored.SelectMany(p => p.Instantiate(inst)).Where(p => p.GetFacts.Count != 0).Select(p =>
                    new ConjunctiveFact(AbstractElementUtils.constructCDomElem(p.GetFacts.ConvertAll(f => f.AsPredicate)), new List<Quantified>())).ToList();
                // Each satisfiable path gives one test, read from its model over Inputs, until
                // end_tests is reached.
                foreach (ConjunctiveFact f in paths)
                    if (st.Tests.Count < end_tests && prover.GetSAT(f, out model))
                        st.Tests.Add(new TestCase(model, sDATA.Inputs));
                // An anti-test is sought only when the solution got no tests at all.
                if (st.Tests.Count == 0 && allow_anti_test && prover.GetNegSAT(paths, out model))
                    st.AntiTests.Add(new TestCase(model, sDATA.Inputs));
                result.Add(st);
            }
            Z3TheoremProver.ReleaseInstanceIfHolding();
            return result;
        }

        /// <summary>
        /// Null when there are no parameters or the key is missing; int values come back as decimal
        /// strings.
        /// </summary>
        private static string param(SMTConstraintData sDATA, string key)
        {
            return sDATA.Params != null && sDATA.Params.ContainsKey(key) ? sDATA.Params[key].ToString() : null;
        }

        private static IEnumerable<Statement> statements(Procedure p)
        {
            return p.BasicBlocks.SelectMany(b => b.Statements);
        }

        private static bool isPred(Expr e)
        {
            return e is RelationalCompoundExpression || e is BooleanCompoundExpression;
        }

        /// <summary>
        /// A variable known to the global table keeps its type; an array write is IntArray, and
        /// everything else is Int.
        /// </summary>
        private static Types typeOf(Expr e)
        {
            Dictionary<Expr, ProgramType> symTab = SymbolTable.GetInstance().GetGlobalTable();
            if (e is Variable && symTab.ContainsKey(e))
                return SymbolTable.GetInstance().programTypeToTheoremProverType(symTab[e]);
            return e is CompoundExpression && (e as CompoundExpression).Operator is ArrayWriteOperator ? Types.IntArray : Types.Int;
        }

        /// <summary>
        /// The kind of unknown is fixed at a name's first use: a name met first in a conditional
        /// stays a predicate unknown even if it is later used in an assignment.
        /// </summary>
        private static Expr hole(Dictionary<string, Unknown> holes, Variable v, bool pred)
        {
            if (!holes.ContainsKey(v.Name))
                holes[v.Name] = (pred ? UnknownsFactory.GetInstance().GetNewUnknownPred() : UnknownsFactory.GetInstance().GetNewUnknownExpr()) as Unknown;
            return holes[v.Name];
        }
    }
}
