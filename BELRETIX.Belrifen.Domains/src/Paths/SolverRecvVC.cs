/*
 * Callback types: one receives an expression set with a Cnstr, one receives an ant.
 */
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.Paths
{
    public delegate void SolverRecvVC(Set<Expr> vcs, Cnstr pc);

    public delegate void AntReceiver(Ants ant);
}
