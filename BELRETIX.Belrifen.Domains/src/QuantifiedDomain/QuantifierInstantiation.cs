/*
 * Strengthens a heap fact by instantiating its quantified facts at array indices that its
 * unquantified facts use. Instantiate first files every quantified fact under each (array, index)
 * pair read in its body. Each pair read in an unquantified fact's guard or body on a filed array
 * then goes to unifyIndices. There, an index equality is met into a copy of the quantified guard,
 * and the resulting GuardedFact is met into a clone of the input. The input LIAHeapDom is only
 * read; new facts go to the clone.
 */
namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    using System;

    using System.Collections.Generic;

    using BELRETIX.Belrifen.ProgramDS;

    public class QuantifierInstantiation
    {
        /// <summary>
        /// Example: a quantified fact with K = [k] and body A[k] &gt; 0 registers (A, k). An
        /// unquantified A[i] = 5 gives (A, i), so a GuardedFact with guard G ∧ i = k and body A[k]
        /// &gt; 0 is added. Reads of arrays that no quantified body reads produce nothing.
        /// </summary>
        public LIAHeapDom Instantiate(LIAHeapDom facts)
        {
            //for the new facts
            LIAHeapDom newFacts = facts.Clone() as LIAHeapDom;

            //get the facts
            LIAHeapDom.TaggedFacts tFacts = facts.AllFacts;

            //collision index-> all indices
            Dictionary<Expr, Dictionary<Expr, List<QuantifiedFact>>> qAccesses =
                new Dictionary<Expr, Dictionary<Expr, List<QuantifiedFact>>>();

            //go over the quantified facts to add the access 
            foreach (QuantifiedFact quant in tFacts.Quantified)
            {
                // Only the body's known part is scanned, so array reads in a quantified guard are
                // never used as instantiation points.
                List<Expr[]> accesses = this.getMemoryAccesses(quant.F.Known);

                // qAccesses is nested as array name, then index expression, then every quantified
                // fact reading that array at that index; a fact reading two indices is listed
                // under both.
                accesses.ForEach(
                    delegate(Expr[] acc)
                    {
                        //create the dictionary elements as necessary
                        if (!qAccesses.ContainsKey(acc[0]))
                            qAccesses[acc[0]] = new Dictionary<Expr, List<QuantifiedFact>>();

                        if (!qAccesses[acc[0]].ContainsKey(acc[1]))
                            qAccesses[acc[0]][acc[1]] = new List<QuantifiedFact>();

                        //add the fact that this quantified PHI refers to this access
                        qAccesses[acc[0]][acc[1]].Add(quant);
                    }
                );
            }

            List<Expr[]> uqAccesses = new List<Expr[]>();

            foreach (GuardedFact quant in tFacts.Unquantified)
            {
                // Both guard and body of unquantified facts contribute accesses, unlike the
                // quantified facts above.
                uqAccesses.AddRange(this.getMemoryAccesses(quant.F.Known));
                uqAccesses.AddRange(this.getMemoryAccesses(quant.G.Known));
            }

            List<Expr[]> predAccesses = new List<Expr[]>();
            foreach (PredicateFact pfact in tFacts.Predicated)
            {
                foreach (CDomElem factoid in pfact.Knowns)
                    predAccesses.AddRange(this.getMemoryAccesses(factoid));
            }

            foreach (Expr[] uqAccess in uqAccesses)
            {
                if (qAccesses.ContainsKey(uqAccess[0]))
                {
                    List<GuardedFact> instantiations = this.unifyIndices<GuardedFact>(uqAccess[1], qAccesses[uqAccess[0]], facts.DOM);

                    foreach (GuardedFact newFact in instantiations)
                    {
                        newFacts.Meet(newFact);
                    }
                }
            }

            foreach (Expr[] predAccess in predAccesses)
            {
                if (qAccesses.ContainsKey(predAccess[0]))
                {
                    List<PredicateFact> instantiations = this.unifyIndices<PredicateFact>(predAccess[1], qAccesses[predAccess[0]], facts.DOM);
                    foreach (PredicateFact newFact in instantiations)
                    {
                        newFacts.Meet(newFact);
                    }
                }
            }
            return newFacts;
        }

        /// <summary>
        /// Each index filed for the array yields one equality, reused for every quantified fact
        /// listed under it. In the GuardedFact case, the result therefore holds one fact per entry
        /// across all lists of qIndicesFacts.
        /// </summary>
        private List<T> unifyIndices<T>(Expr uqIndex, Dictionary<Expr, List<QuantifiedFact>> qIndicesFacts, CDom Dom) where T : class
        {
            List<Variable> vars = null;
            List<T> newFacts = new List<T>();

            ExpressionFactory ef = ExpressionFactory.GetInstance();
            OperatorsFactory of = OperatorsFactory.GetInstance();

            //for each collision index that we need to unify with
            foreach (Expr qIndex in qIndicesFacts.Keys)
            {
                CDomElem newFactoid = this.getUnifiedIndices(uqIndex, qIndex);

                //for each quantified fact that can be improved
                foreach (QuantifiedFact fact in qIndicesFacts[qIndex])
                {
                    vars = fact.K;

                    if (typeof(T) == typeof(GuardedFact))
                    {
                        // The guard is copied before the equality is met in because the same
                        // quantified fact can be unified with several indices. The new GuardedFact
                        // takes no quantified variable list, so those variables become free
                        // symbols tied to the unquantified index by the equality.
                        QuantifiedAtom g = fact.G.GetCopy().Meet(newFactoid);
                        QuantifiedAtom f = fact.F.GetCopy();

                        bool wellFormed = true;

                        newFacts.Add(new GuardedFact(Dom, g, f) as T);
                    }
                    else if (typeof(T) == typeof(PredicateFact))
                    {
                        throw new Exception("What do we do here, again?");
                    }
                    else
                        throw new Exception("Invalid Call.");
                }
            }

            return newFacts;
        }

        /// <summary>
        /// Returns the constraint uqIndex = qIndex, e.g. i = k. It is built as an expression and
        /// parsed back into a CDomElem so it can be met into a guard.
        /// </summary>
        private CDomElem getUnifiedIndices(Expr uqIndex, Expr qIndex)
        {
            //Collided index uq_access[1] unifies with q_index to give newFacts
            ExpressionFactory ef = ExpressionFactory.GetInstance();
            OperatorsFactory of = OperatorsFactory.GetInstance();

            Expr operation = ef.GetCompoundExpr(of.EqualsOp, uqIndex, qIndex);
            return GDCandUFSAtomicElement.ParseExpr(operation).ToAbstractElement(false) as CDomElem;
        }

        /// <summary>
        /// Yields one [array, index] pair per array read found in each atomic fact. Pairs from
        /// different atoms are not merged, e.g. atoms A[i] = 0 and A[i] &lt; B[j] give [A,i],
        /// [A,i], [B,j].
        /// </summary>
        private List<Expr[]> getMemoryAccesses(CDomElem cElem)
        {
            ExpressionFactory ef = ExpressionFactory.GetInstance();
            OperatorsFactory of = OperatorsFactory.GetInstance();

            List<Expr[]> dim2accesses = new List<Expr[]>();

            // The cast requires a GDCandUFSElement; any other CDomElem yields null here and the
            // call on it fails.
            List<IAtomicFact> atoms = (cElem as GDCandUFSElement).GetAtomicFacts(SaturationFlag.NoSaturation);
            foreach (IAtomicFact atom in atoms)
            {
                Dictionary<Expr, List<Expr>> accesses = ExprGetter.GetArrayAccess(atom.ToExpr());

                foreach (Expr arrayName in accesses.Keys)
                {
                    foreach (Expr access in accesses[arrayName])
                        dim2accesses.Add(new Expr[] { arrayName, access });
                }
            }
            return dim2accesses;
        }
    }
}
