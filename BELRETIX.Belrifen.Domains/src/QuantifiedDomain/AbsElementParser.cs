/*
 * Delegate type that turns a string into an IAbstractElement.
 */
namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    using BELRETIX.Belrifen.ProgramDS;

    public delegate IAbstractElement AbsElementParser(string s);
}
