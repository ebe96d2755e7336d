namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// A conjunct of an unknown template: an UnknownConjunct hole or a QuantifiedFact.
    /// </summary>
    public abstract class UnknownConvexElement
    {
    }
}
