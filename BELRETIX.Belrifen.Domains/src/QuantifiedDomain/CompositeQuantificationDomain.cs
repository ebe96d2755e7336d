/*
 * Declares the element contract for the composite quantified domain. CDomElem extends
 * IAbstractElement; its transformers (Meet, PostPredicate, both substitutions and elimination)
 * return a CDomElem, while Implies answers with a bool.
 */
using System.Collections.Generic;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public enum SaturationFlag { NoSaturation, FullSaturation, SoloSaturation }

    public interface CDomElem : IAbstractElement
    {
        bool Implies(CDomElem left, CDomElem right);

        CDomElem Meet(CDomElem oldElem, CDomElem addElem);
        CDomElem PostPredicate(BELRETIX.Belrifen.ProgramDS.IPredicate additionalPred);
        /// <summary>
        /// The flag picks one of three modes: NoSaturation, FullSaturation or SoloSaturation.
        /// </summary>
        List<IAtomicFact> GetAtomicFacts(SaturationFlag saturationFlag);
        /// <summary>
        /// This overload maps variables to variables; the next maps variables to whole expressions.
        /// </summary>
        CDomElem SubstituteVariables(Dictionary<BELRETIX.Belrifen.ProgramDS.Variable, BELRETIX.Belrifen.ProgramDS.Variable> map);
        CDomElem SubstituteVariables(Dictionary<BELRETIX.Belrifen.ProgramDS.Variable, BELRETIX.Belrifen.ProgramDS.Expr> map);
        CDomElem SubstituteExpr(BELRETIX.Belrifen.ProgramDS.Expr x, BELRETIX.Belrifen.ProgramDS.Expr e);
        /// <summary>
        /// Takes an element argument and the variables to remove, besides the receiver.
        /// </summary>
        CDomElem EliminateVariables(CDomElem cdomElem, List<BELRETIX.Belrifen.ProgramDS.Variable> elim);

        Dictionary<BELRETIX.Belrifen.ProgramDS.Expr, List<BELRETIX.Belrifen.ProgramDS.Expr>> InstantiatedUFSs();
    }
}
