/*
 * Explores procedures symbolically by handing walk states ("ants") to a SymbolicTraverser on the
 * thread pool, then turns each walk that reports success into a verification constraint. Safety
 * constraints say that a path's facts imply its assertions and input/output equalities, and
 * liveness constraints say that a loop's rank does not grow. Each run first sets up its shared
 * fields under lock(this) and queues its start ants. It then blocks on a ManualResetEvent, which
 * is set either when enough non-trivial paths are kept or when the Walks counter drops to zero.
 * Afterwards it marks the run done, stops the traverser, appends the kept paths to the caller's
 * exclude list and numbers the constraints from startID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;

namespace BELRETIX.Belrifen.Domains.Paths
{
    public partial class SymbolicExecutor
    {

        #region Constants

        /// <summary>
        /// Name of the index variable bound in the quantified equalities built by
        /// constructQuantifiedEquality; the factory is asked for it by this name on each use.
        /// </summary>
        private const String BOUND_VAR_NAME = "[k]";

        /// <summary>
        /// Counts every constraint built from a successful safety ant, trivial ones included,
        /// across all runs; it is incremented inside lock(this) and printed only by
        /// addParSuccessAnt.
        /// </summary>
        private static int ExploredCount = 0;
        /// <summary>
        /// Started by every safety run and never stopped or reset here, so Start on an already
        /// running watch has no effect and Elapsed keeps growing across runs.
        /// </summary>
        private static Stopwatch stopwatch = new Stopwatch();

        #endregion

        #region Fields

        private CDom DOM;
        /// <summary>
        /// Per run kind, the ants whose constraints were kept; their paths are added to the exclude
        /// list when the run ends, and LivenessAnts holds every successful liveness ant unfiltered.
        /// </summary>
        private List<Ants> SafetyAnts;
        private List<Ants> LivenessAnts;
        private List<Ants> IncrSafetyAnts;
        private List<Ants> ParSafetyAnts;
        private List<Ants> ParIncrSafetyAnts;
        /// <summary>
        /// Maps each kept ant to its constraint; getSafetyCnstrFromAnts sorts the keys by steps and
        /// writes IDs into these stored constraints.
        /// </summary>
        private Dictionary<Ants, Cnstr> SafetyCnstr;
        private Dictionary<Ants, Cnstr> IncrSafetyCnstr;
        private Dictionary<Ants, Cnstr> ParSafetyCnstr;
        private Dictionary<Ants, Cnstr> ParIncrSafetyCnstr;
        /// <summary>
        /// Distinct OriginalInstMap values of bisimulation ants whose constraints were kept, one
        /// entry per map as judged by Contains.
        /// </summary>
        private List<Map<int, Expr>> IncrEvaluatedSolns;
        private List<Map<int, Expr>> ParIncrEvaluatedSolns;
        /// <summary>
        /// Target number of kept paths; the matching success handler sets the run's end event when
        /// its list reaches this count.
        /// </summary>
        private int NumPathsDesired;
        private int IncrNumPathsDesired;
        private int ParNumPathsDesired;
        private int ParIncrNumPathsDesired;
        /// <summary>
        /// One event per run kind: the exploring thread waits on it, and it is set by a success
        /// handler or by queueWalk when the last walk ends.
        /// </summary>
        private System.Threading.ManualResetEvent EndEvent;
        private System.Threading.ManualResetEvent LivenessEndEvent;
        private System.Threading.ManualResetEvent IncrEndEvent;
        private System.Threading.ManualResetEvent ParEndEvent;
        private System.Threading.ManualResetEvent ParIncrEndEvent;
        /// <summary>
        /// Rebuilt for each run with maxPathLen and the run's callbacks; Terminate is set once the
        /// wait is over.
        /// </summary>
        private SymbolicTraverser Interpreter;
        private SymbolicTraverser LivenessInterpreter;
        private SymbolicTraverser IncrInterpreter;
        private SymbolicTraverser ParInterpreter;
        private SymbolicTraverser ParIncrInterpreter;
        /// <summary>
        /// Walks queued and not yet ended in the current run (one counter per run).
        /// </summary>
        private int[] Walks;
        /// <summary>
        /// Unknowns with their fact sets; isTrivial instantiates only the lhs unknowns found among
        /// these keys, so an empty map leaves all of them to be erased.
        /// </summary>
        private Map<Unknown, Set<Fact>> PRESENT;
        /// <summary>
        /// Set under lock once the end event has fired; the success handlers check it first and
        /// drop late reports.
        /// </summary>
        private bool SafetyDone;
        private bool IncrSafetyDone;
        private bool ParSafetyDone;
        private bool ParIncrSafetyDone;

        #endregion

        #region Constructor
        /// <summary>
        /// Only stores the domain; every run resets its own state in the explore methods.
        /// </summary>
        public SymbolicExecutor(CDom dom)
        {
            this.DOM = dom;
        }
        #endregion

        #region MultiThreading Methods

        #region Unspecialized
        /// <summary>
        /// Runs safety over all procedures together, collects the loops of each procedure into
        /// procLoops, and adds liveness constraints only when addLiveness is set.
        /// </summary>
        public void executeParallel(out List<Cnstr> procVCs, out List<Loop> procLoops, List<Procedure> procs, Map<Expr, Expr> cFns, int numPaths, int maxPathLen, bool addLiveness, bool addInvariant, bool addGuards, ref List<Path> exclude, ref int startID)
        {
            Dictionary<Loop, BasicBlock> allLoops = null;

            procVCs = new List<Cnstr>();
            procLoops = new List<Loop>();
            // An empty PRESENT makes isTrivial erase every unknown, so triviality is judged on the
            // path facts alone.
            this.PRESENT = new Map<Unknown, Set<Fact>>();
            this.ParSafetyDone = false;

            // exclude gains each kept path, and startID advances by the number of constraints
            // returned, so later constraints continue the numbering.
            List<Cnstr> cnstrs = exploreParallelSafety(procs, cFns, numPaths, maxPathLen, ref exclude, ref startID);
            procVCs.AddRange(cnstrs);

            foreach (Procedure p in procs) {
                allLoops = getAllLoops(p);
                
                procLoops.AddRange(allLoops.Keys);
            }

            if (addLiveness)
            {
                cnstrs = exploreParallelLiveness(procs, allLoops, cFns, maxPathLen, addInvariant, addGuards, ref startID);
                procVCs.AddRange(cnstrs);
                if(addInvariant)
                    throw new NotImplementedException("We need to assert (incomplete) constraints to ensure the soundness of the invariants.");
            }            
        }
        /// <summary>
        /// Single-procedure form: safety first, then loop discovery, then liveness if requested,
        /// with both constraint lists sharing one startID sequence.
        /// </summary>
        public void execute(out List<Cnstr> procVCs, out List<Loop> procLoops, Procedure proc, int numPaths, int maxPathLen, bool addLiveness, bool addInvariant, bool addGuards, ref List<Path> exclude, ref int startID)
        {
            procVCs = new List<Cnstr>();
            procLoops = new List<Loop>();
            this.PRESENT = new Map<Unknown, Set<Fact>>();
            this.SafetyDone = false;

            Dictionary<Loop, BasicBlock> allLoops;
            List<Cnstr> cnstrs = exploreSafety(proc, numPaths, maxPathLen, ref exclude, ref startID);
            procVCs.AddRange(cnstrs);

            allLoops = getAllLoops(proc);
            procLoops.AddRange(allLoops.Keys);

            if (addLiveness)
            {
                cnstrs = exploreLiveness(proc, allLoops, maxPathLen, addInvariant, addGuards, ref startID);
                procVCs.AddRange(cnstrs);
                if(addInvariant)
                    throw new NotImplementedException("We need to assert (incomplete) constraints to ensure the soundness of the invariants.");
            }            
        }
        #endregion

        #region Specialized
        /// <summary>
        /// Specialized parallel run: one walk per solution over all procedures, with triviality
        /// judged against the caller's present map.
        /// </summary>
        public void executeParallel(out List<Cnstr> procVCs, List<Procedure> proc, Map<Expr,Expr> cFns, List<Solution> maps, Map<Unknown, Set<Fact>> present, int numPaths, int maxPathLen, ref List<Path> exclude, ref int startID)
        {
            this.ParIncrSafetyDone = false;
            this.PRESENT = present;
            procVCs = exploreParIncrSafety(proc, cFns, maps, numPaths, maxPathLen, ref exclude, ref startID);
        }
        /// <summary>
        /// Specialized run for one procedure: one BisimulationAnts per solution, with PRESENT
        /// replaced by the caller's map before any success handler runs.
        /// </summary>
        public void execute(out List<Cnstr> procVCs, Procedure proc, List<Solution> maps, Map<Unknown, Set<Fact>> present, int numPaths, int maxPathLen, ref List<Path> exclude, ref int startID)
        {
            this.IncrSafetyDone = false;
            this.PRESENT = present;
            procVCs = exploreIncrSafety(proc, maps, numPaths, maxPathLen, ref exclude, ref startID);
        }
        #endregion

        #region Exploration
        private List<Cnstr> exploreParallelLiveness(List<Procedure> proc, Dictionary<Loop, BasicBlock> loops, Map<Expr, Expr> cFns,
                                                           int maxPathLen, bool addInvariant, bool addGuards, ref int startID)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Starts one ant inside each loop and waits until every ant spawned from them has ended.
        /// One constraint is then built per ant that reported success.
        /// </summary>
        private List<Cnstr> exploreLiveness(Procedure proc, Dictionary<Loop, BasicBlock> loops,
                                                   int maxPathLen, bool addInvariant, bool addGuards, ref int startID)
        {
            // Each liveness ant gets the procedure's local variables.
            List<Variable> vars = new List<Variable>(proc.LocalVariables);

            // Caps both worker and completion-port threads of the process-wide pool at NUM_WORKERS
            // for every later queued walk.
            ThreadPool.SetMaxThreads(MultiThreadedParams.NUM_WORKERS, MultiThreadedParams.NUM_WORKERS);

            // The traverser receives these callbacks; the first queues ants forked during a walk
            // and the second records an ant that succeeded.
            CallBacks cb = new CallBacks(addLivenessWorkerAnt, addLivenessSuccessAnt);
            lock (this)
            {
                LivenessAnts = new List<Ants>();
                LivenessInterpreter = new SymbolicTraverser(maxPathLen, cb);
                LivenessEndEvent = new System.Threading.ManualResetEvent(false);
                // Starts at one so the counter cannot return to zero while loop ants are still
                // being queued; that extra count is released once all of them are queued.
                this.Walks = new int[] { 1 };
            }

            // One ant is created at each loop's header and moved into the loop before it is
            // queued.
            foreach (Loop l in loops.Keys)
                addLivenessWorkerAnt(getNewAnt(l, loops[l], vars));
            // Releases the extra starting count. If every loop walk has already ended, or there
            // are no loops, this sets the event itself; for example, with zero loops the count
            // goes from 1 to 0 here and WaitOne returns at once.
            if (Interlocked.Decrement(ref Walks[0]) == 0)
                LivenessEndEvent.Set();
            LivenessEndEvent.WaitOne(Timeout.Infinite, true);

            System.Console.WriteLine("Finished LIVENESS.");

            // Liveness IDs continue from wherever the safety run left startID.
            return getLivenessCnstr(addInvariant, addGuards, ref startID);
        }

        /// <summary>
        /// Starts one CommunicatingAnts ant holding every procedure's entry block, then waits until
        /// numPaths non-trivial paths have been collected or every walk has ended.
        /// </summary>
        private List<Cnstr> exploreParallelSafety(List<Procedure> proc, Map<Expr,Expr> cFns, int numPaths, int maxPathLen,
                                                  ref List<Path> excludePaths, ref int startID)
        {
            ThreadPool.SetMaxThreads(MultiThreadedParams.NUM_WORKERS, MultiThreadedParams.NUM_WORKERS);
            stopwatch.Start();
            CallBacks cb = new CallBacks(addParWorkerAnt, addParSuccessAnt);
            lock (this) {
                this.ParSafetyAnts = new List<Ants>();
                this.ParSafetyCnstr = new Dictionary<Ants, Cnstr>();
                this.ParNumPathsDesired = numPaths;
                this.ParInterpreter = new SymbolicTraverser(maxPathLen, cb, excludePaths);
                this.ParEndEvent = new System.Threading.ManualResetEvent(false);
                // With a single start ant there is no queuing loop, so the count starts at zero
                // and the first queueWalk raises it to one.
                this.Walks = new int[1];
            }

            // One start position per procedure entry block, in list order.
            List<AntPosition> startPts = proc.ConvertAll<AntPosition>(delegate(Procedure p) { return new AntPosition(p.EntryBlock); });

            addParWorkerAnt(new CommunicatingAnts(startPts, cFns));
            this.ParEndEvent.WaitOne(Timeout.Infinite, true);
            // Setting the flag under the same lock as the success handlers means any handler that
            // runs after this line returns without keeping its ant.
            lock (this) { this.ParSafetyDone = true; }
            System.Console.WriteLine("Finished SAFETY.");
            // Asks the traverser to stop the walks still running now that the result is fixed.
            ParInterpreter.Terminate = true;
            // Must run before the constraint selection below, because it reads every kept ant,
            // including those beyond numPaths.
            addPathsAlreadyExplored(ref excludePaths, this.ParSafetyAnts);

            // Reports that arrive after the target is reached but before ParSafetyDone is set are
            // still kept in ParSafetyCnstr; only the numPaths with the fewest steps are returned.
            return getSafetyCnstrFromAnts(this.ParSafetyCnstr, numPaths, ref startID);
        }
        private List<Cnstr> exploreSafety(Procedure proc, int numPaths, int maxPathLen, ref List<Path> excludePaths, ref int startID)
        {
            ThreadPool.SetMaxThreads(MultiThreadedParams.NUM_WORKERS, MultiThreadedParams.NUM_WORKERS);
            stopwatch.Start();
            CallBacks cb = new CallBacks(addWorkerAnt, addSuccessAnt);
            lock (this)
            {
                this.SafetyAnts = new List<Ants>();
                this.SafetyCnstr = new Dictionary<Ants, Cnstr>();
                this.NumPathsDesired = numPaths;
                this.Interpreter = new SymbolicTraverser(maxPathLen, cb, excludePaths);
                this.EndEvent = new System.Threading.ManualResetEvent(false);
                this.Walks = new int[1];
            }
            // The only start ant is at the entry block; every other walk is forked from it.
            addWorkerAnt(new Ants(new AntPosition(proc.EntryBlock)));
            // Blocks until addSuccessAnt has counted enough paths, or every walk has ended.
            EndEvent.WaitOne(Timeout.Infinite, true);
            lock (this) { this.SafetyDone = true; }
            System.Console.WriteLine("Finished SAFETY.");
            Interpreter.Terminate = true; 
            addPathsAlreadyExplored(ref excludePaths, this.SafetyAnts);
            return getSafetyCnstrFromAnts(this.SafetyCnstr, numPaths, ref startID);
        }
        private List<Cnstr> exploreIncrSafety(Procedure proc, List<Solution> maps, int numPaths, int maxPathLen,  ref List<Path> excludePaths, ref int startID)
        {
            ThreadPool.SetMaxThreads(MultiThreadedParams.NUM_WORKERS, MultiThreadedParams.NUM_WORKERS);
            stopwatch.Start();
            CallBacks cb = new CallBacks(addIncrWorkerAnt, addIncrSuccessAnt);
            lock (this)
            {
                this.IncrSafetyAnts = new List<Ants>();
                this.IncrSafetyCnstr = new Dictionary<Ants, Cnstr>();
                this.IncrEvaluatedSolns = new List<Map<int, Expr>>();
                this.IncrNumPathsDesired = numPaths;
                this.IncrInterpreter = new SymbolicTraverser(maxPathLen, cb, excludePaths);
                this.IncrEndEvent = new System.Threading.ManualResetEvent(false);
                // One count is held while the start walks are queued, so the first cannot end the run.
                this.Walks = new int[] { 1 };
            }

            // One BisimulationAnts per solution, each carrying that solution's map; with an empty
            // maps list the decrement below sets the event at once.
            foreach (Solution m in maps)
                addIncrWorkerAnt(new BisimulationAnts(new AntPosition(proc.EntryBlock), m.Map));
            if (Interlocked.Decrement(ref Walks[0]) == 0)
                IncrEndEvent.Set();

            IncrEndEvent.WaitOne(Timeout.Infinite, true);
            lock (this) { this.IncrSafetyDone = true; }
            System.Console.WriteLine("Finished SAFETY.");
            IncrInterpreter.Terminate = true;
            addPathsAlreadyExplored(ref excludePaths, this.IncrSafetyAnts);
            return getSafetyCnstrFromAnts(this.IncrSafetyCnstr, numPaths, ref startID);
        }
        private List<Cnstr> exploreParIncrSafety(List<Procedure> proc, Map<Expr, Expr> cFns, List<Solution> maps, int numPaths, int maxPathLen, ref List<Path> excludePaths, ref int startID)
        {
            ThreadPool.SetMaxThreads(MultiThreadedParams.NUM_WORKERS, MultiThreadedParams.NUM_WORKERS);
            stopwatch.Start();
            CallBacks cb = new CallBacks(addParIncrWorkerAnt, addParIncrSuccessAnt);
            lock (this) {
                this.ParIncrSafetyAnts = new List<Ants>();
                this.ParIncrSafetyCnstr = new Dictionary<Ants, Cnstr>();
                this.ParIncrEvaluatedSolns = new List<Map<int, Expr>>();
                this.ParIncrNumPathsDesired = numPaths;
                this.ParIncrInterpreter = new SymbolicTraverser(maxPathLen, cb, excludePaths);
                this.ParIncrEndEvent = new System.Threading.ManualResetEvent(false);
                // One count is held while the start walks are queued, so the first cannot end the run.
                this.Walks = new int[] { 1 };
            }

            List<AntPosition> startPts = proc.ConvertAll<AntPosition>(delegate(Procedure p) { return new AntPosition(p.EntryBlock); });

            // Every solution starts its own walk over all procedure entries, sharing the same
            // cFns.
            foreach (Solution m in maps)
                addParIncrWorkerAnt(new CommBisimulationAnts(startPts, cFns, m.Map));
            if (Interlocked.Decrement(ref Walks[0]) == 0)
                ParIncrEndEvent.Set();

            ParIncrEndEvent.WaitOne(Timeout.Infinite, true);
            lock (this) { this.ParIncrSafetyDone = true; }
            System.Console.WriteLine("Finished SAFETY.");
            ParIncrInterpreter.Terminate = true;

            addPathsAlreadyExplored(ref excludePaths, this.ParIncrSafetyAnts);

            return getSafetyCnstrFromAnts(this.ParIncrSafetyCnstr, numPaths, ref startID);
        }
        #endregion

        #region Utilities

        /// <summary>
        /// Appends each kept ant's Path to the caller's list without checking for duplicates; the
        /// list is the one later passed to each new traverser.
        /// </summary>
        private void addPathsAlreadyExplored(ref List<Path> excludePaths, List<Ants> ants)
        {
            foreach(Ants a in ants)
                excludePaths.Add(a.Path);
        }

        /// <summary>
        /// Builds the liveness ant at the loop header with the local variables and its loop, and
        /// moves it into the loop before it is queued.
        /// </summary>
        private Ants getNewAnt(Loop l, BasicBlock loopHdrBlk, List<Variable> vars)
        {
            Ants ant = new LivenessAnts(new AntPosition(loopHdrBlk), vars, l);
            (ant as LivenessAnts).MoveIntoLoop();
            return ant;
        }
        /// <summary>
        /// Instantiates the lhs unknowns known in PRESENT, erases the remaining unknown atoms and
        /// all quantified facts, and asks Z3 whether the plain path facts alone imply the rhs. If
        /// so, the constraint holds whatever the unknowns are and is dropped. Example: lhs x=1 ∧ U1
        /// with U1 absent from PRESENT, and rhs x&gt;0: U1 is erased, x=1 implies x&gt;0, so the
        /// result is true.
        /// </summary>
        private bool isTrivial(Cnstr cnstr)
        {
            Map<Unknown, Set<Fact>> evalUnknowns;
            // The GetInstance/ReleaseInstance pair brackets the single prover call.
            Z3TheoremProver prover = (Z3TheoremProver.GetInstance() as Z3TheoremProver);
            // IDs of the unknowns that have facts in PRESENT; intersectUnk matches lhs unknowns
            // against these by ID.
            List<int> unk = PRESENT.Keys.ToList().ConvertAll(delegate(Unknown u) { return u.ID; });
            // get ipath facts and compute icnstr lhs
            ConjunctiveFact lInst = new InstantiateUnknowns(cnstr.Lhs).Instantiate(this.PRESENT, intersectUnk(unk, cnstr.Lhs.Unknowns), out evalUnknowns);
            // null out the unknowns
            ConjunctiveFact iPathFacts = eraseUnknownAndQuant(lInst);
            bool res = prover.CheckImplication(iPathFacts, cnstr.Rhs);
            Z3TheoremProver.ReleaseInstance();
            if (res)
                Console.WriteLine("Trivial constraint from Symbolic Executor. Will ignore.");
            return res;
        }
        /// <summary>
        /// Keeps the unknowns of verUnk whose ID is in unk, with a linear Contains per unknown.
        /// </summary>
        private Set<Unknown> intersectUnk(List<int> unk, Set<Unknown> verUnk)
        {
            Set<Unknown> setU = new HybridSet<Unknown>();
            foreach (Unknown u in verUnk)
                if (unk.Contains(u.ID))
                    setU.Add(u);

            return setU;
        }

        /// <summary>
        /// Keeps the unquantified atoms that are not unknown relations, negated unknown relations
        /// or equalities whose second argument is an unknown expression; every quantified fact is
        /// dropped. Any atom that is neither an unknown relation nor compound throws.
        /// </summary>
        private ConjunctiveFact eraseUnknownAndQuant(ConjunctiveFact lInst)
        {
            List<GDCandUFSAtomicElement> cFacts = lInst.UnQuantFacts.GetAtomicFacts(SaturationFlag.NoSaturation).FindAll(delegate(IAtomicFact atom)
                         { Expr expr = (atom as GDCandUFSAtomicElement).ToExpr();
                           if (expr is UnknownRelationalExpression) return false;
                           if (!(expr is CompoundExpression)) throw new Exception("Only other expressions expected are CE");
                           CompoundExpression ce = expr as CompoundExpression;
                           if ((ce is BooleanCompoundExpression) && (ce.Operator is NegationOperator))
                           { if (ce.Arguments[0] is UnknownRelationalExpression) return false; }
                           // Only the second argument is checked, so an equality with the unknown
                           // expression on its left is kept.
                           if (ce.Operator is EqualsOperator)
                           { 
                               if (ce.Arguments[1] is UnknownExpression) return false; 
                           }
                           return true; }).ConvertAll<GDCandUFSAtomicElement>(delegate(IAtomicFact atom) { return atom as GDCandUFSAtomicElement; });
            return new ConjunctiveFact(new GDCandUFSElement(cFacts), new List<Quantified>());
        }
        #endregion

        #region Anthill Methods

        /// <summary>
        /// Queued under the lock so that the Interpreter, EndEvent and Walks read by queueWalk all
        /// belong to the same run.
        /// </summary>
        public void addWorkerAnt(Ants ant)
        {
            lock (this) { queueWalk(Interpreter, EndEvent, ant); }
        }
        /// <summary>
        /// Example with NumPathsDesired = 3: the third non-trivial ant sets EndEvent, and a fourth
        /// that arrives before SafetyDone is set returns at the first check.
        /// </summary>
        public void addSuccessAnt(Ants ant)
        {
            Cnstr cnstr;
            lock (this)
            {
                // Late reports from walks that were still running when the end event fired are
                // dropped here, also before SafetyDone is set: a path kept beyond numPaths would be
                // excluded from later runs without its constraint.
                if (this.SafetyDone || SafetyAnts.Count >= NumPathsDesired) return;
                // The prover call inside isTrivial runs while the lock is held, so success
                // handlers and ant queuing wait for it.
                cnstr = antToSafetyCnstr(ant);
                // Counted before the triviality test, so dropped constraints are included.
                ++ExploredCount;
                if (isTrivial(cnstr))
                {
                    return;
                }

                // Dictionary.Add throws if the same ant is reported twice.
                SafetyCnstr.Add(ant, cnstr);
                SafetyAnts.Add(ant);
                if (SafetyAnts.Count >= NumPathsDesired)
                {
                    this.EndEvent.Set();
                }
            }
        }

        public void addParWorkerAnt(Ants ant)
        {
            lock (this) { queueWalk(ParInterpreter, ParEndEvent, ant); }
        }
        public void addParSuccessAnt(Ants ant)
        {
            Cnstr cnstr;
            lock (this)
            {
                if (this.ParSafetyDone) return;
                cnstr = antToSafetyCnstr(ant);
                ++ExploredCount;
                if (isTrivial(cnstr))
                {
                    // Logs the running count, the total stopwatch time and the dropped constraint.
                    System.Console.WriteLine("[[{0}: {1}]] Explored constraint is trivial: {2} \n",
                                             ExploredCount, stopwatch.Elapsed.ToString(), cnstr);
                    return;
                }

                ParSafetyCnstr.Add(ant, cnstr);
                ParSafetyAnts.Add(ant);
                if (ParSafetyAnts.Count >= ParNumPathsDesired)
                    ParEndEvent.Set();
            }
        }
        public void addIncrWorkerAnt(Ants ant)
        {
            lock (this) { queueWalk(IncrInterpreter, IncrEndEvent, ant); }
        }
        /// <summary>
        /// The end event is also set when the run's last walk ends, so a run with fewer paths than
        /// desired ends. A walk forking another queues it before it ends itself.
        /// </summary>
        private void queueWalk(SymbolicTraverser walker, ManualResetEvent end, Ants ant)
        {
            // Captures the current run's counter array, so a walk that ends after a later run has
            // replaced Walks still decrements its own run's counter and sets its own end event.
            int[] walks = Walks;
            Interlocked.Increment(ref walks[0]);
            // The increment happens before the walk is queued, so the count cannot reach zero
            // while that walk is pending. Example: start ant 0→1, it forks two 1→3, it ends 3→2,
            // both forks end 2→0 and the event is set.
            ThreadPool.QueueUserWorkItem(a => { walker.WalkAnt(a); if (Interlocked.Decrement(ref walks[0]) == 0) end.Set(); }, ant);
        }
        public void addIncrSuccessAnt(Ants ant)
        {
            Cnstr cnstr;
            Map<int, Expr> currSubsts;
            lock (this)
            {
                // Dropped the same way as in addSuccessAnt once the run is done or the target
                // count is reached.
                if (this.IncrSafetyDone || IncrSafetyAnts.Count >= IncrNumPathsDesired) return;
                cnstr = antToSafetyCnstr(ant);
                ++ExploredCount;
                if (isTrivial(cnstr))
                {
                    return;
                }
                // Each ant in this run starts as a BisimulationAnts carrying the solution it was
                // created from; that map is recorded once per distinct value.
                currSubsts = (ant as BisimulationAnts).OriginalInstMap;
                if (!IncrEvaluatedSolns.Contains(currSubsts))
                    IncrEvaluatedSolns.Add(currSubsts);
                IncrSafetyCnstr.Add(ant,cnstr);
                IncrSafetyAnts.Add(ant);
                if (IncrSafetyAnts.Count >= IncrNumPathsDesired)
                    IncrEndEvent.Set();
            }
        }

        public void addParIncrWorkerAnt(Ants ant)
        {
            lock (this) { queueWalk(ParIncrInterpreter, ParIncrEndEvent, ant); }
        }
        public void addParIncrSuccessAnt(Ants ant)
        {
            Cnstr cnstr;
            Map<int, Expr> currSubsts;
            lock (this) {
                // Only the done flag is checked, so reports keep being kept until
                // ParIncrSafetyDone is set after the wait.
                if (this.ParIncrSafetyDone) return;
                cnstr = antToSafetyCnstr(ant);
                ++ExploredCount;
                if (isTrivial(cnstr)) {
                    return;
                }

                // The solution map a CommBisimulationAnts was created with; it is recorded once
                // per distinct value.
                currSubsts = (ant as CommBisimulationAnts).OriginalInstMap;
                if (!ParIncrEvaluatedSolns.Contains(currSubsts))
                    ParIncrEvaluatedSolns.Add(currSubsts);
                ParIncrSafetyCnstr.Add(ant, cnstr);
                ParIncrSafetyAnts.Add(ant);
                if (ParIncrSafetyAnts.Count >= ParIncrNumPathsDesired)
                    ParIncrEndEvent.Set();
            }
        }

        /// <summary>
        /// Each ended walk lowers the count, also one stopped at the length limit that never
        /// reports success. Ants spawned during walks add to it first, so zero means every ant has
        /// finished.
        /// </summary>
        public void addLivenessWorkerAnt(Ants ant)
        {
        #region LocksAndEvents
            // Uses the same counting walk queue as the safety runs, so the end event fires when
            // the last liveness walk ends.
            lock (this) { queueWalk(LivenessInterpreter, LivenessEndEvent, ant); }
        #endregion
        }
        public void addLivenessSuccessAnt(Ants ant)
        {
            #region LocksAndEvents
            // Every successful liveness ant is kept, with no triviality check and no count limit.
            lock (this)
            {
                LivenessAnts.Add(ant);
            }
            #endregion
        }

        /// <summary>
        /// Builds one LIVENESS constraint per kept ant, in list order, with IDs consecutive from
        /// startID.
        /// </summary>
        private List<Cnstr> getLivenessCnstr(bool addInvariant, bool addGuards, ref int startID)
        {
            List<Cnstr> cnstrs = new List<Cnstr>();
            ConjunctiveFact lhs, rhs;
            foreach(Ants ant in LivenessAnts)
            {
                this.getLivenessFromAnt(ant as LivenessAnts, addInvariant, addGuards, out lhs, out rhs);
                cnstrs.Add(new Cnstr(lhs, rhs, startID++, Cnstr.Type.LIVENESS));
            }

            return cnstrs;
        }

        /// <summary>
        /// lhs is the conjunction of the ant's facts plus, on request, the loop invariant and guard
        /// unknowns at version 0. rhs compares the rank at the barrier version with the rank at
        /// version 0: strictly less when EndAtStart, otherwise less or equal. Example: barrier 3
        /// and rank ID 7 give rank7@3 &lt; rank7@0.
        /// </summary>
        private void getLivenessFromAnt(LivenessAnts ant, bool addInvariant, bool addGuards, out ConjunctiveFact lhs, out ConjunctiveFact rhs)
        {
            ExpressionFactory factory = ExpressionFactory.GetInstance();
            OperatorsFactory opFactory = OperatorsFactory.GetInstance();

            Expr lhsExpr, rhsExpr;
            
            // The returned version names values at the walk's end; version 0 names values on
            // entry.
            int ver = ant.createVersionBarrier();
            List<Expr> exprs = getFacts(ant).ConvertAll<Expr>(delegate(Fact f) { return f.PredToExpr(); });
            if (addInvariant)
                exprs.Add(factory.GetUnknownPredicate(ant.Loop.Invariant.ID, 0));
            if (addGuards)
                exprs.Add(factory.GetUnknownPredicate(ant.Loop.Guard.ID, 0));
            lhsExpr = factory.GetCompoundExpr(opFactory.AndOp, exprs);
            lhs = new ConjunctiveFact(GDCandUFSElement.ParseExpr(lhsExpr), new List<Quantified>());

            rhsExpr = factory.GetCompoundExpr(ant.EndAtStart ? opFactory.LessThanOp : opFactory.LessEqualsOp,
                                              factory.GetUnknownExpression(ant.Loop.Rank.ID, ver), factory.GetUnknownExpression(ant.Loop.Rank.ID, 0));
            rhs = new ConjunctiveFact(GDCandUFSElement.ParseExpr(rhsExpr), new List<Quantified>());
        }
        /// <summary>
        /// Sorts the kept ants by steps taken and returns the constraints of the first numPaths,
        /// assigning IDs in that order. List.Sort is not stable, so ties may come out in either
        /// order. Example: steps 9,4,7,4,12 and numPaths 3 keep the ants with 4, 4 and 7 steps, IDs
        /// startID to startID+2, and startID ends 3 higher.
        /// </summary>
        private List<Cnstr> getSafetyCnstrFromAnts(Dictionary<Ants, Cnstr> ants, int numPaths, ref int startID)
        {
            List<Ants> allAnts = new List<Ants>();
            foreach (Ants a in ants.Keys)
              allAnts.Add(a);
            allAnts.Sort(delegate(Ants a, Ants b)
                           { return stepsTaken(a).CompareTo(stepsTaken(b)); });
            List<Cnstr> cnstrs = new List<Cnstr>();
            for (int i = 0; i < numPaths && i < allAnts.Count; i++) {
                // Writes the ID into the constraint object stored in the dictionary, replacing the
                // -1 set by antToSafetyCnstr.
                ants[allAnts[i]].ID = startID++;
                cnstrs.Add(ants[allAnts[i]]);
            }
            return cnstrs;
        }

        /// <summary>
        /// CommunicatingAnts are read through their own Steps member and every other ant through
        /// Ants.Steps.
        /// </summary>
        private int stepsTaken(Ants ant) { if (ant is CommunicatingAnts) return (ant as CommunicatingAnts).Steps; else return ant.Steps; }
        /// <summary>
        /// Facts are read through BisimulationAnts when the ant is one, else through Ants.
        /// </summary>
        private List<Fact> getFacts(Ants a) { if (a is BisimulationAnts) return (a as BisimulationAnts).Facts; else return a.Facts; }

        /// <summary>
        /// lhs is the conjunction of the path facts at their recorded versions, and rhs comes from
        /// getIDFacts, using the barrier version for end values. The constraint keeps ID -1 until
        /// getSafetyCnstrFromAnts numbers it.
        /// </summary>
        private Cnstr antToSafetyCnstr(Ants ant)
        {
            ConjunctiveFact lhs, rhs;
            Expr lhsExpr, rhsExpr;
            List<Quantified> quantifiedFacts;
            int ver;
            List<Variable> clks = null;
            List<Expr> endAsserts = null;

            ExpressionFactory factory = ExpressionFactory.GetInstance();
            OperatorsFactory opFactory = OperatorsFactory.GetInstance();
            
            ver = ant.createVersionBarrier();

            lhsExpr = factory.GetCompoundExpr(opFactory.AndOp, getFacts(ant).ConvertAll<Expr>(delegate(Fact f) { return f.PredToExpr(); }));
            lhs = new ConjunctiveFact(GDCandUFSElement.ParseExpr(lhsExpr), new List<Quantified>());
            // Only CommunicatingAnts supply clocks and end assertions; for other ants both stay
            // null and getIDFacts skips them.
            if (ant is CommunicatingAnts)
            {
                clks = (ant as CommunicatingAnts).Clocks;
                endAsserts = (ant as CommunicatingAnts).EndAsserts;
            }

            this.getIDFacts(ant.Assert, ant.In, ant.Out, clks, endAsserts, ver, out rhsExpr, out quantifiedFacts);

            rhs = new ConjunctiveFact(GDCandUFSElement.ParseExpr(rhsExpr), quantifiedFacts);
            
            return new Cnstr(lhs, rhs, -1, Cnstr.Type.SAFETY);

        }

        /// <summary>
        /// Builds the safety rhs. Each IN/OUT pair becomes either a quantified array equality, when
        /// IN is a _BOUND expression, or IN@0 = OUT@ver. Assertions are added unversioned,
        /// consecutive clocks are set equal at ver, and end assertions are versioned at ver. The
        /// facts are joined with And unless there is exactly one.
        /// </summary>
        private void getIDFacts(List<Expr> ASSERT, List<Expr> IN, List<Expr> OUT, List<Variable> clks, List<Expr> endAssert, int ver,
                                out Expr UQ, out List<Quantified> Q)
        {
            ExpressionFactory factory = ExpressionFactory.GetInstance();
            OperatorsFactory opFactory = OperatorsFactory.GetInstance();
            Q = new List<Quantified>();

            Variable arr1, arr2;
            Expr bound1, bound2, canBound1, canBound2;
            Operator op1, op2;

            List<Expr> uqFacts = new List<Expr>();

            if (IN != null)
            {
                if (IN.Count != OUT.Count)
                    throw new Exception("IN should match OUT");
                // IN and OUT are paired by index, so position i of each list describes the same
                // value.
                for (int i = 0; i < IN.Count; i++)
                {
                    // A _BOUND expression is recognised by the text of its uninterpreted-function
                    // operator.
                    if ((IN[i] is CompoundExpression) && ((IN[i] as CompoundExpression).Operator is ArithmeticUFS) && ((IN[i] as CompoundExpression).Operator.ToString().Equals("_BOUND")))
                    {
                        getArrayAndBound(IN[i] as CompoundExpression, out arr1, out bound1, out canBound1, out op1);
                        getArrayAndBound(OUT[i] as CompoundExpression, out arr2, out bound2, out canBound2, out op2);
                        // The bounds must sit at the same index in IN and OUT, or be absent from
                        // both, where IndexOf gives -1 for each. Example: IN = [_BOUND(A,0,n), n]
                        // and OUT = [_BOUND(B,0,m), m]: 0 is in neither list, so -1 equals -1, and
                        // n and m are both at index 1, so no exception is thrown.
                        if ((!IN.IndexOf(bound1).Equals(OUT.IndexOf(bound2))) || (!IN.IndexOf(canBound1).Equals(OUT.IndexOf(canBound2))) || (!op1.Equals(op2)))
                            throw new Exception("Array sizes/operators should be asserted to equal as well.");
                        // The array pair becomes only a quantified fact in Q and adds no plain
                        // equality to uqFacts.
                        Q.Add(constructQuantifiedEquality(op1, bound1, canBound1, arr1, arr2, ver));
                    }
                    else
                    {
                        //obsolete
                        if ((IN[i] is MemoryAccessExpression) && (OUT[i] is MemoryAccessExpression))
                        {
                            throw new Exception("You are using old style quantified equality indicators A[n] etc, use bound(A,0,n)");
                        }
                        // Input read at entry, output at the end version; example with IN x, OUT y
                        // and ver 3 gives x@0 = y@3.
                        uqFacts.Add(factory.GetCompoundExpr(opFactory.EqualsOp, versioned(IN[i], 0), versioned(OUT[i], ver)));
                    }
                }
            }
            if (ASSERT != null)
            {
                for (int i = 0; i < ASSERT.Count; i++)
                {
                    if (ASSERT[i] is QuantifiedCompoundExpression)
                        throw new NotImplementedException("We need to construct a quantified equality and add to Q. But need to check sanity when we have an instance of this.");
                    // Assertions are added as they stand, without changing their variable
                    // versions.
                    uqFacts.Add(ASSERT[i]);
                }
            }
            if (clks != null)
            {
                // Chains adjacent clocks: three clocks c0, c1, c2 give c0=c1 and c1=c2 at ver, and
                // fewer than two clocks give none.
                for (int i = 0; i < clks.Count - 1; i++)
                    uqFacts.Add(factory.GetCompoundExpr(opFactory.EqualsOp, versioned(clks[i], ver), versioned(clks[i+1], ver)));
            }
            if (endAssert != null)
            {
                foreach(Expr ea in endAssert)
                {
                    if (ea is QuantifiedCompoundExpression)
                        throw new NotImplementedException("We need to construct a quantified equality and add to Q. But need to check sanity when we have an instance of this.");
                   uqFacts.Add(versioned(ea, ver));
                }
            }
            if (uqFacts.Count == 1)
                UQ = uqFacts[0];
            else
                UQ = factory.GetCompoundExpr(opFactory.AndOp, uqFacts);
        }

        /// <summary>
        /// Builds forall k: lower@0 &lt;= k &lt; upper@0 implies op(arr1@0, k) =
        /// op(arr2@outVersion, k). Both bounds are read at version 0, so they use the entry values.
        /// </summary>
        private Quantified constructQuantifiedEquality(Operator op, Expr lowerBound, Expr upperBound, Variable arr1, Variable arr2, int outVersion)
        {

            ExpressionFactory factory = ExpressionFactory.GetInstance();
            OperatorsFactory opFactory = OperatorsFactory.GetInstance();

            Variable boundVar = factory.GetVariable(BOUND_VAR_NAME) as Variable;
            Expr lhsExpr = versioned(arr1, 0);
            Expr rhsExpr = versioned(arr2, outVersion);

            Expr eqExpr = factory.GetCompoundExpr(opFactory.EqualsOp,
                                                  factory.GetCompoundExpr(op, lhsExpr, boundVar),
                                                  factory.GetCompoundExpr(op, rhsExpr, boundVar));
            Expr boundsExpr = factory.GetCompoundExpr(opFactory.AndOp,
                                                      factory.GetCompoundExpr(opFactory.GreaterEqualsOp, boundVar, versioned(lowerBound, 0)),
                                                      factory.GetCompoundExpr(opFactory.LessThanOp, boundVar, versioned(upperBound,0)));
            return new Quantified(new List<Expr> { boundVar },
                              GDCandUFSElement.ParseExpr(boundsExpr),
                              GDCandUFSElement.ParseExpr(eqExpr));
        }

        private void getArrayAndBound(CompoundExpression ce, out Variable arr, out Expr bound)
        {
            if (!(ce.Operator is ArrayReadOperator))
                throw new Exception("Array's should be specified as Array[Bound]");
            arr = ce.Arguments[0] as Variable;
            bound = ce.Arguments[1];
        }

        /// <summary>
        /// Reads _BOUND(A, lower, upper): the array, its bounds and the operator reading it.
        /// </summary>
        private void getArrayAndBound(CompoundExpression ce, out Variable arr, out Expr lower, out Expr upper, out Operator op)
        {
            // The operator returned is always ArrayReadOp rather than ce's own _BOUND operator, so
            // the quantified body reads arr[k].
            arr = ce.Arguments[0] as Variable;
            lower = ce.Arguments[1];
            upper = ce.Arguments[2];
            op = OperatorsFactory.GetInstance().ArrayReadOp;
        }

        private Expr versioned(Expr expr, int ver)
        {
            // Rewrites the variables in expr to version ver; version 0 is used for entry values
            // and the barrier version for end values.
            return ExprGetter.changeToVersionedVars(expr, ver);
        }

        /// <summary>
        /// Finds each header block whose first statement is a nop with the "Unknown Conditional
        /// Follows" opcode. It takes the guard from the second statement's conditional predicate
        /// and creates a fresh invariant and rank unknown for each such loop.
        /// </summary>
        private Dictionary<Loop, BasicBlock> getAllLoops(Procedure proc)
        {
            Dictionary<Loop, BasicBlock> dict = new Dictionary<Loop, BasicBlock>();
            foreach (BasicBlock b in proc.BasicBlocks)
            {
                // Non-header blocks are skipped, and headers without that marker below produce no
                // Loop.
                if (!b.IsHeader) continue;
                if (!(b.Statements[0].IsNopStmt &&
                      (b.Statements[0].AsNopStmt.Opcode.Equals("Unknown Conditional Follows"))))
                {
                    continue;
                }
                
                Expr guard =  b.Statements[1].AsConditionalStmt.Predicate.AsExpr;
                // Fresh unknowns are made on every call, so calling this twice for one procedure
                // gives each loop new invariant and rank unknowns.
                Expr invariant = UnknownsFactory.GetInstance().GetNewUnknownPred();
                Expr rank = UnknownsFactory.GetInstance().GetNewUnknownExpr();
                // The casts use 'as', so the guard must be an UnknownRelationalExpression to be
                // kept as the loop's guard.
                Loop l = new Loop(guard as UnknownRelationalExpression, rank as UnknownExpression, invariant as UnknownRelationalExpression);
                dict.Add(l, b);
            }

            return dict;
        }
        #endregion

        #endregion
    }
}
