namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// An abstract domain; CDom gives its bottom, top and parser.
    /// </summary>
    public interface IDomain
    {
    }
}
