using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.Paths
{
    public class CallBacks
    {
        public AntReceiver Worker { get; set; }
        public AntReceiver Success { get; set; }

        public CallBacks(AntReceiver worker, AntReceiver success)
        {
            this.Worker = worker;
            this.Success = success;
        }
    }

    public class SymbolicTraverser
    {
        /// <summary>
        /// Shared across all traversers, so walker IDs are unique within the process and never
        /// reused.
        /// </summary>
        private static int _AntID = 0;
        private static object _AntIDLock = new object();

        private CallBacks CB;
        private int MaxWalkLen;
        private bool terminated;

        private List<Path> ExcludePaths;

        public bool Terminate { set { lock (this) { terminated = value; } } }

        public SymbolicTraverser(int maxWalkLen, CallBacks cb)
        {
            CB = cb;
            MaxWalkLen = maxWalkLen;
            ExcludePaths = new List<Path>();
            terminated = false;
        }

        public SymbolicTraverser(int maxWalkLen, CallBacks cb, List<Path> excl)
        {
            CB = cb;
            MaxWalkLen = maxWalkLen;
            // The exclusion list is copied, so later changes to the caller's list do not affect
            // this traverser.
            ExcludePaths = new List<Path>(excl);
            terminated = false;
        }

        public void WalkAnt(object ant)
        {
            int id;
            lock (_AntIDLock) { id = _AntID++; }
            // The order of the type tests matters when one walker class derives from another; a
            // more derived type must be tested before its base. Anything unmatched is tagged "S".
            string type = ant is BisimulationAnts ? "I" : ant is LivenessAnts ? "L" : ant is CommBisimulationAnts ? "CI" : ant is CommunicatingAnts ? "C" : "S";
            WalkAnt(ant as Ants, id, type);
        }

        public void WalkAnt(Ants ant, int id, string type)
        {
            while (!hasReachedEnd(ant))
            {
                bool stop;
                // The flag is read under the same lock the Terminate setter takes, so a stop
                // request from another thread is seen on the next loop iteration.
                lock (this)
                {
                    stop = terminated;
                }
                if (stop)
                {
                    // Every exit path releases the prover instance held by this thread, so that a
                    // stopped walker does not keep it.
                    Domains.QuantifiedDomain.Z3TheoremProver.ReleaseInstanceIfHolding();
                    return;
                }
                // Checked before taking a step, so a walker stops as soon as its step count
                // reaches the limit. A walker stopped here never reaches the success callback,
                // even if it is one step short of the end.
                if (stepsTaken(ant) >= MaxWalkLen) 
                {
                    Domains.QuantifiedDomain.Z3TheoremProver.ReleaseInstanceIfHolding();
                    return;
                }

                /* Here, we take a step forward in the graph, essentially being equal to executing the
                 * statement currently pointed by the pointer, and then the pointer moves ahead by one.
                 * There can be three types of statements: assign Vi, ei ; pred qj(e1,...,ek); and some
                 * special statements like join primitives, communication primitives, etc. */
                Ants newWorker;
                takeStep(ant, out newWorker);
                // A step may fork off a second walker, for example at a branch. It is handed to
                // the worker callback rather than walked here, so this loop only ever follows one
                // path.
                if (newWorker != null) CB.Worker(newWorker);
            }

            /* If we have returned from here, then it means that the ant has gone upto the end
             * of the path. If its path is excluded, we will not call the success callback. */
            ant.createVersionBarrier();
            // Excluded paths are matched with Path.Equals, which compares facts in order. A walker
            // whose path equals an excluded one still finishes and releases the prover, but it is
            // not reported.
            if (!ExcludePaths.Contains(ant.Path))
            {
                CB.Success(ant);
            }
            Domains.QuantifiedDomain.Z3TheoremProver.ReleaseInstanceIfHolding();
            return;
        }

        private int stepsTaken(Ants ant)
        {
            if (ant is CommBisimulationAnts) return (ant as CommBisimulationAnts).Steps;
            else if (ant is CommunicatingAnts) return (ant as CommunicatingAnts).Steps;
            else return ant.Steps;
        }

        /// <summary>
        /// Dispatch is by runtime type to each subclass's own TakeStep. The order of these tests
        /// must match hasReachedEnd and stepsTaken.
        /// </summary>
        private void takeStep(Ants ant, out Ants newWorker)
        {
            if (ant is LivenessAnts) (ant as LivenessAnts).TakeStep(out newWorker);
            else if (ant is BisimulationAnts) (ant as BisimulationAnts).TakeStep(out newWorker);
            else if (ant is CommBisimulationAnts) (ant as CommBisimulationAnts).TakeStep(out newWorker);
            else if (ant is CommunicatingAnts) (ant as CommunicatingAnts).TakeStep(out newWorker);
            else ant.TakeStep(out newWorker);
        }

        private bool hasReachedEnd(Ants ant)
        {
            if (ant is LivenessAnts) return (ant as LivenessAnts).ReachedEnd;
            else if (ant is BisimulationAnts) return (ant as BisimulationAnts).ReachedEnd;
            else if (ant is CommBisimulationAnts) return (ant as CommBisimulationAnts).ReachedEnd;
            else if (ant is CommunicatingAnts) return (ant as CommunicatingAnts).ReachedEnd;
            else return ant.ReachedEnd;
        }
    }
}
