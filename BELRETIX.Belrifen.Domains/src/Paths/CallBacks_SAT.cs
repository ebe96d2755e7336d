/**
 * The callback is used by the SATFacade to add acquire/release information when it is going down the path multiple times. 
 * 
 **/

using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;


namespace BELRETIX.Belrifen.Domains.Paths
    {
    /// <summary>
    /// Holds the solver callback together with the acquire and release permissions the SAT facade
    /// uses when the same path is walked more than once.
    /// </summary>
    public class CallBacks_SAT
        {
        private SolverRecvVC solutionsCB;
        private Permission acquire;

        private Permission release;

        public SolverRecvVC SolutionsCB
            {
            get
                {
                return solutionsCB;
                }
            set
                {
                solutionsCB = value;
                }
            }

        public Permission Acquire
            {
            get
                {
                return acquire;
                }
            set
                {
                acquire = value;
                }
            }

        public Permission Release
            {
            get
                {
                return release;
                }
            set
                {
                release = value;
                }
            }

        
        //constructor it should have all the three fields
        public CallBacks_SAT(SolverRecvVC s, Permission a, Permission r)
            {
            // All three values are stored as given; no null check is made, so callers must supply
            // each one.
            this.SolutionsCB = s;
            this.Acquire = a;
            this.Release = r;
            }
        }
    }
