/*
 * Atomic fact that can also report being true or false.
 */
namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    using BELRETIX.Belrifen.ProgramDS;

    public interface CDomAtomicFact : IAtomicFact
    {
        bool IsTrue();
        bool IsFalse();
    }
}
