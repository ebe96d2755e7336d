/*
 * Bundles the six delegates that ImproveSolutions uses to work with whatever drives it. Acquire
 * and Release bracket each Improve run, and IsFinished is polled between its stages so a stopped
 * search skips the remaining work. CurrentSols supplies the solutions reported so far for the
 * redundancy check, SolutionsCB receives each new candidate, and EndCB receives the candidate the
 * run started from.
 */
using BELRETIX.Belrifen.ProgramDS;
namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class CallBacks_AI
    {
        SolverRecvCallBack solCB;
        SolverRecvCallBack endCB;
        CurrentSolutions currSol;
        CheckFlag isFinished;
        Permission acquire;
        Permission release;
        public SolverRecvCallBack SolutionsCB { get => solCB; set => solCB = value; }
        public SolverRecvCallBack EndCB { get => endCB; set => endCB = value; }
        public CurrentSolutions CurrentSols { get => currSol; set => currSol = value; }
        public CheckFlag IsFinished { get => isFinished; set => isFinished = value; }
        public Permission Acquire { get => acquire; set => acquire = value; }
        public Permission Release { get => release; set => release = value; }

        public CallBacks_AI(SolverRecvCallBack s,
                            SolverRecvCallBack e,
                            CurrentSolutions c,
                            CheckFlag f,
                            Permission a,
                            Permission r)
        {
            SolutionsCB = s;
            EndCB = e;
            CurrentSols = c;
            IsFinished = f;
            Acquire = a;
            Release = r;
        }
    }
}
