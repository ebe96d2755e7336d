/*
 * Anything that can present itself as an expression.
 */
namespace BELRETIX.Belrifen.ProgramDS
{
    public interface IPredicate
    {
        Expr AsExpr { get; }
    }
}
