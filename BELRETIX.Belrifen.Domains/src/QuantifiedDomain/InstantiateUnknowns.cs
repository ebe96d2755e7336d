/*
 * Fills the unknowns of a quantified heap fact with candidate predicates chosen per unknown.
 * InstantiateUsing walks the scaffold's quantified, guarded and predicate facts. For each atom, it
 * replaces the unknown by the combined predicates mapped to it, then meets the rebuilt facts into
 * a fresh LIAHeapDom. If the heuristic flag is set, QuantifierInstantiation then adds
 * index-unified copies of the quantified facts. The scaffold is fixed at construction and each
 * call builds a new result, so one instance can be instantiated with many different predicate
 * maps.
 */
namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    using System;
    using System.Collections.Generic;

    using BELRETIX.Belrifen.ProgramDS;

    public class OutofCandidatesException : Exception
    {
        public OutofCandidatesException()
          : base()
        { }
    }

    public class InvalidSolutionException : Exception
    {
        public InvalidSolutionException()
          : base()
        { }
    }

    public class InstantiateUnknowns
    {
        #region Instance Variables
        /// <summary>
        /// Template fact whose atoms may carry unknowns; it is assigned only in the constructor and
        /// read by every InstantiateUsing call.
        /// </summary>
        private LIAHeapDom scaffold;
        #endregion

        #region Properties
        /// <summary>
        /// Write-only switch; when true, InstantiateUsing passes its result through
        /// QuantifierInstantiation.Instantiate before returning it.
        /// </summary>
        public bool DoQuantifierInstantiationHeuristic
        {
            set
            {
                this.doQuantifiedInstantiationHeuristic = value;
            }
        }

        //flag that determines whether we want to do the quantifier instantiation heuristic
        private bool doQuantifiedInstantiationHeuristic = false;
        #endregion

        #region Constructors
        public InstantiateUnknowns(LIAHeapDom factWithHoles)
        {
            this.scaffold = factWithHoles;
        }
        #endregion

        /// <summary>
        /// Keys are TopologyNodes built from each atom's unknown; an unknown absent from the map
        /// falls back to an empty candidate set, so its atom is copied unchanged.
        /// </summary>
        public LIAHeapDom InstantiateUsing(Map<TopologyNode, Set<IAbstractElement>> preds)
        {
            // With no unknowns there is nothing to fill, so a clone is returned and the quantifier
            // heuristic below is skipped.
            if (this.scaffold.Unknowns.Count == 0)
            {
                return this.scaffold.Clone() as LIAHeapDom;
            }

            LIAHeapDom instantiatedFactoid = new LIAHeapDom(this.scaffold.DOM, true);

            LIAHeapDom.TaggedFacts facts = this.scaffold.AllFacts;

            foreach (QuantifiedFact fact in facts.Quantified)
            {
                // Guard and body are instantiated independently while the quantified variables
                // fact.K are carried over as they are.
                instantiatedFactoid.Meet(new QuantifiedFact(
                    fact.K,
                    this.InstantiateUsing(fact.G, preds),
                    this.InstantiateUsing(fact.F, preds)
                ));
            }

            foreach (GuardedFact fact in facts.Unquantified)
            {
                instantiatedFactoid.Meet(new GuardedFact(
                    this.scaffold.DOM,
                    this.InstantiateUsing(fact.G, preds),
                    this.InstantiateUsing(fact.F, preds)
                ));
            }

            foreach (PredicateFact fact in facts.Predicated)
            {
                // ApplyToEachAtom passes extra arguments as an object array, so the wrapper below
                // unpacks the single predicate map from it.
                instantiatedFactoid.Meet(fact.ApplyToEachAtom(InstantiateUsingWrapper, new object[] { preds }));
            }

            if (doQuantifiedInstantiationHeuristic)
                return new QuantifierInstantiation().Instantiate(instantiatedFactoid);
            else
                return instantiatedFactoid;
        }

        private QuantifiedAtom InstantiateUsingWrapper(QuantifiedAtom atom, object[] obj)
        {
            if(obj.Length != 1)
                throw new Exception("Invalid params");
            return this.InstantiateUsing(atom, obj[0] as Map<TopologyNode, Set<IAbstractElement>>);
        }

        private QuantifiedAtom InstantiateUsing(QuantifiedAtom atom, Map<TopologyNode, Set<IAbstractElement>> preds)
        {
            Set<IAbstractElement> atomSet;
            TopologyNode unknownTN;

            // The assignment inside the condition builds the lookup key only when the atom has an
            // unknown.
            if (atom.Unknown != null && preds.ContainsKey(unknownTN = new TopologyNode(atom.Unknown)))
            {
                atomSet = preds[unknownTN];
            }
            else
            {
                atomSet = new HybridSet<IAbstractElement>();
            }

            return this.instantiate(atom, atomSet);
        }

        private QuantifiedAtom instantiate(QuantifiedAtom atom, Set<IAbstractElement> preds)
        {
            // Fully known atoms, and atoms with no candidate predicates, are returned as copies
            // rather than the scaffold's own instances.
            if ((atom.Unknown == null && atom.Known != null) || preds.Count == 0)
                return atom.GetCopy();

            if (atom.Unknown != null)
            {
                // Each candidate must reduce to a single atomic fact; the atoms are then combined
                // by removeWeakerFacts into one CDomElem.
                List<IAtomicFact> atomicPreds = preds.ToList().ConvertAll<IAtomicFact>(AbstractElementUtils.extractSingleAtomFromAE);

                CDomElem combinedPreds = AbstractElementUtils.removeWeakerFacts(atomicPreds) as CDomElem;

                CDomElem result;

                // Substitutions recorded on the atom are applied to the combined predicates before
                // the atom's known part is met in.
                if (atom.Substitutions.Count > 0)
                    result = this.applySubstitutions(combinedPreds, atom.Substitutions);
                else
                    result = combinedPreds;

                // The known part is conjoined with the instantiated unknown, e.g. known i < n and
                // predicate a[i] = 0 give i < n ∧ a[i] = 0.
                if(atom.Known != null)
                    result = result.Meet(result, atom.Known);

                return new QuantifiedAtom(result);
            }

            throw new Exception("Should never get here.");
        }

        /// <summary>
        /// Apply substitutions as specified by quantifier instantiateion heuristic.
        /// Outcome should never contain unknowns!
        /// </summary>
        private CDomElem applySubstitutions(CDomElem known, Dictionary<Expr, Expr> substitutions)
        {
            // Substitutions are applied one at a time in dictionary enumeration order, each to the
            // previous result, so a later substitution can rewrite a term an earlier one
            // introduced.
            QuantifiedAtom atom = new QuantifiedAtom(known);
            foreach (Expr before in substitutions.Keys)
            {
                atom = atom.ApplySubstitution(before, substitutions[before]);
            }

            if (atom.Unknown != null)
                throw new Exception("Unknown resurrected!");

            return atom.Known;
        }


    }
}
