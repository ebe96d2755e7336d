/*
 * Ranks debug verbosity in seven steps, from None (0) to All (6).
 */
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.PhxPlugin
{
    enum PhxDebugLevel
    {
        None = 0,
        Functions = 1,
        BasicBlocks = 2,
        Statements = 3,
        StatementDetails = 4,
        ExprDetails = 5,
        All = 6
    };
}
