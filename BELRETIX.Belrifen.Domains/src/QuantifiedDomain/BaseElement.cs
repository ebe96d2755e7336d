/*
 * Contract for elements that list referenced variables, take substitutions and negated statements,
 * negate, clone, and report whether they are true or false.
 */
namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    using System.Collections.Generic;

    using BELRETIX.Belrifen.ProgramDS;

    public interface BaseElement
    {
        List<Variable> VariablesReferenced { get; }
        void applySubstitution(ILValue sub, Expr with);
        void applyNegatedStatements(List<Statement> stmts);
        string ToString();

        void Negate();
        BaseElement Clone();
        bool IsTrue { get; }
        bool IsFalse { get; }
    }
}
