/*
 * Defines IAbstractElement, the base of CDomElem, which exposes its variables and a copy. It also
 * defines IAtomicFact, a single fact that can be negated, turned into an element or an Expr, and
 * tested for variable equality.
 */
using System.Collections.Generic;

using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
	public interface IAbstractElement
	{
		List<Variable> GetVariables();
		bool IsVariablePresent(Variable v);
		IAbstractElement GetCopy();
	}

	public interface IAtomicFact
	{
		IAtomicFact Negate();
		IAbstractElement ToAbstractElement(bool under);
		bool IsVariableEquality(out Variable v, out Expr e);
		bool IsVariableDisequality(out Variable v, out Expr e);
		Operator Predicate();
		Expr ToExpr();
	}
}
