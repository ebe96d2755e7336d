/*
 * Domain that supplies bottom and top elements and parses elements from strings.
 */
namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    using BELRETIX.Belrifen.ProgramDS;

    public interface CDom : IDomain
    {
        CDomElem GetBottom();

        CDomElem GetTop();

        CDomElem Parse(string p);
    }
}
