/*
 * Holds shared settings and bookkeeping for a multi-threaded search. MultiThreadedParams fixes
 * worker, prover and epoch counts as read-only static values. QStatistics is a single, lazily
 * created recorder: threads feed it counts and prover query records under a lock on the instance,
 * and it can summarize them or write them to a file. CallBacks_SAT bundles a solutions callback
 * with acquire and release Permission callbacks.
 */
using System;
using Microsoft.Z3;
using BELRETIX.Belrifen.ProgramDS;

using System.Collections.Generic;
namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// Static initializers run in textual order, so the derived values use the ones above them.
    /// This gives 10 workers, 15 provers, child epoch 1, parent epoch 3, pull timeout 5 and
    /// recompute timeout 5000.
    /// </summary>
    public class MultiThreadedParams
    {
        private static int numWorkers = 10;
        private static int numProvers = numWorkers + 5;
        private static int childEpoch = 1;
        private static int parentEpoch = 3 * childEpoch;
        private static int recomputeEpoch = 5000;
        private static int childPullEpoch = 5 * childEpoch;

        public static int NUM_PROVERS
        {
            get => numProvers;
        }
        public static int NUM_WORKERS
        {
            get => numWorkers;
        }

        public static int CHILD_EPOCH { get => childEpoch; }
        public static int PULL_TIMEOUT { get => childPullEpoch; }

        public static int PARENT_EPOCH { get => parentEpoch; }
        public static int RECOMPUTE_TIMEOUT { get => recomputeEpoch; }
    }

    public class QStatistics
    {
        private static bool STATS_ON = true;
        private List<int> optNegSolutions;
        private List<int> optSolutions;
        private List<int> candidates;
        private List<Four<long, LIAHeapDom, LIAHeapDom, bool>> queries;

        private static QStatistics instance = null;

        private bool debug;

        public bool IsLogging { get => STATS_ON; }

        /// <summary>
        /// The first call creates the instance; later calls return that same instance and ignore
        /// their debug argument.
        /// </summary>
        public static QStatistics GetInstance(bool debug)
        {
            if (instance == null)
                instance = new QStatistics(debug);

            return instance;
        }

        private QStatistics(bool debug)
        {
            this.debug = debug;
            Reset();
        }

        /// <summary>
        /// Replaces all four lists with new empty ones, discarding everything recorded so far.
        /// </summary>
        public void Reset()
        {
            optNegSolutions = new List<int>();
            optSolutions = new List<int>();
            queries = new List<Four<long, LIAHeapDom, LIAHeapDom, bool>>();
            candidates = new List<int>();
        }

        /// <summary>
        /// Appends one count per topology node in t: the size of that node's set.
        /// </summary>
        public void addOptNeg(Map<TopologyNode, Set<IAbstractElement>> t)
        {
            if (!STATS_ON)
                return;

            lock (this)
            {
                foreach (TopologyNode n in t.Keys)
                {
                    int count = t[n].Count;
                    optNegSolutions.Add(count);
                }
            }
        }
        /// <summary>
        /// Appends one entry per call, holding the candidate count. ToString reports the number of
        /// these entries as the number of steps.
        /// </summary>
        public void addCandidates(Set<CandidateSolution> candidates)
        {
            if (!STATS_ON)
                return;

            log<int>(this.candidates, candidates.Count);
        }
        public void addOptSol(Set<Map<TopologyNode, Set<IAbstractElement>>> optSols) 
        {
            if (!STATS_ON)
                return;

            log<int>(optSolutions, optSols.Count);
        }

        /// <summary>
        /// Stores a (time, l, r, decision) tuple; time is the tuple's First field, which
        /// orderByTime sorts on.
        /// </summary>
        public void queryStats(LIAHeapDom l, LIAHeapDom r, bool decision, long time)
        {
            if (!STATS_ON)
                return;

            log<Four<long, LIAHeapDom, LIAHeapDom, bool>>(queries,
                new Four<long, LIAHeapDom, LIAHeapDom, bool>(time, l, r, decision));
        }

        private void log<T>(List<T> log, T item)
        {
            lock (this)
            {
                log.Add(item);
            }
        }

        /// <summary>
        /// Reports only how many entries each list holds, not the recorded values. The lock keeps
        /// the four counts consistent with concurrent writers.
        /// </summary>
        public override string ToString()
        {
            string dashLine = new string('=', 79) + "\n";
            if (!STATS_ON)
                return dashLine + "STATS ARE OFF\n" + dashLine;

            string msg = "";
            msg += "# Statistics: " + "\n";
            lock (this)
            {
                msg += "# Number of Queries to Prover: " + queries.Count + "\n";
                msg += "# Optimal Solutions Count: " + optSolutions.Count + "\n";
                msg += "# Optimal Negative Solutions Count: " + optNegSolutions.Count + "\n";
                msg += "# Number of steps: " + candidates.Count + "\n";
            }

            return msg;
        }

        /// <summary>
        /// Writes the summary first. Then come sections of query records and of OPT, NEG and CND
        /// lines, one per recorded count, with blank lines between sections.
        /// </summary>
        public void ToFile(string filename)
        {
            string msg = ToString() + "\n";

            string optSolCounts = "";
            string optNegCounts = "";
            string candCounts = "";
            string tpts = "";
            bool written = false;
            lock (this)
            {
                if (written)
                {
                    List<long> times = queries.ConvertAll<long>(tuple => tuple.First);
                    foreach (long time in times)
                        tpts += "TPT\t" + time + "\n";
                }
                else
                {
                    // Sorts a copy, so the shared queries list keeps its recording order. Each
                    // record is printed through its own ToString.
                    List<Four<long, LIAHeapDom, LIAHeapDom, bool>> decisionList = new
                            List<Four<long, LIAHeapDom, LIAHeapDom, bool>>(queries);
                    decisionList.Sort(orderByTime);
                    foreach (var entry in decisionList)
                        tpts += entry + "\n";
                }

                foreach (int optSol in optSolutions)
                    optSolCounts += "OPT\t" + optSol + "\n";

                foreach (int optNeg in optNegSolutions)
                    optNegCounts += "NEG\t" + optNeg + "\n";

                foreach (int cand in candidates)
                    candCounts += "CND\t" + cand + "\n";

            }

            writeToFile(filename, msg + "\n" + tpts + "\n" + optSolCounts + "\n" + optNegCounts + "\n" + candCounts + "\n");
        }

        /// <summary>
        /// Compares b to a, which sorts in descending order of time. Example: times 2, 9, 5 come
        /// out as 9, 5, 2.
        /// </summary>
        private int orderByTime(Four<long, LIAHeapDom, LIAHeapDom, bool> a, Four<long, LIAHeapDom, LIAHeapDom, bool> b)
        {
            return b.First.CompareTo(a.First);
        }

        /// <summary>
        /// Removes any existing file before writing. NewLine only affects the final line break
        /// added by WriteLine; the "\n" breaks inside content stay as they are.
        /// </summary>
        private static void writeToFile(string filename, string content)
        {
            if (System.IO.File.Exists(filename))
                System.IO.File.Delete(filename);
            System.IO.StreamWriter logFile = new System.IO.StreamWriter(filename);
            logFile.NewLine = "\r\n";
            logFile.WriteLine(content);
            logFile.Close();
        }
    }

    /// <summary>
    /// Holds the solutions callback alongside the acquire and release permissions as settable
    /// properties. The constructor assigns all three through those properties.
    /// </summary>
    public class CallBacks_SAT
    {
        private SolverRecvVC solutionsCB;
        private Permission acquire, release;
        public SolverRecvVC SolutionsCB { get => solutionsCB; set => solutionsCB = value; }
        public Permission Acquire { get => acquire; set => acquire = value; }
        public Permission Release { get => release; set => release = value; }

        public CallBacks_SAT(SolverRecvVC s, Permission a, Permission r)
        {
            SolutionsCB = s;
            Acquire = a;
            Release = r;
        }
    }
}
