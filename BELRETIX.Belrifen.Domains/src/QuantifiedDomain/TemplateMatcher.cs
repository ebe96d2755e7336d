/*
 * Decides whether constraint elements match a template, either by pattern-matching single atomic
 * facts or by asking a TheoremProver for implication, and caches answers per argument pair. The
 * list overload searches subsets of left-hand elements for the one whose meet implies a right-hand
 * template. Helpers reshape facts before matching: they collapse a variable shared by two atoms,
 * strip array updates, and pick unconditional facts that read the same array cells as a template.
 * The only constructor is private and fixes the prover every check uses.
 */
namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    using System;
    using System.Collections.Generic;

    using static BELRETIX.Belrifen.ProgramDS.Utils;
    using BELRETIX.Belrifen.ProgramDS;

    public class TemplateMatcher
    {
        #region Instance Variables
        /// <summary>
        /// Answers the implication queries of tryMatchingStrategies and of the subset search.
        /// </summary>
        private TheoremProver Prover;

        /// <summary>
        /// Cache of single-atom template verdicts keyed by the (candidate, matchbase) pair; false
        /// verdicts are stored too.
        /// </summary>
        private Dictionary<Pair<CDomElem, CDomElem>, bool> MemoizedSingletonMatches;

        /// <summary>
        /// Cache of subset-search results keyed by the right-hand template and the left-hand list;
        /// the value holds the verdict and the matching subset, or null when none matched.
        /// </summary>
        private Dictionary<Pair<CDomElem, EqList<CDomElem>>, Pair<bool, List<CDomElem>>> MemoizedTransitiveMatches;
        #endregion

        #region Private Constructors
        private TemplateMatcher(TheoremProver prover)
        {
            this.MemoizedSingletonMatches = new Dictionary<Pair<CDomElem, CDomElem>, bool>();
            this.MemoizedTransitiveMatches = new Dictionary<Pair<CDomElem, EqList<CDomElem>>, Pair<bool, List<CDomElem>>>();
            this.Prover = prover;
        }
        #endregion

        #region Private Methods Which Try Matching
        /// <summary>
        /// The syntactic check runs first and the prover is asked only if it fails. Because
        /// CheckTemplateMatch throws unless both sides have exactly one atomic fact, multi-atom
        /// inputs raise an exception before the prover is reached.
        /// </summary>
        private bool tryMatchingStrategies(CDomElem left, CDomElem right)
        {
            bool matches = false;

            if (!matches)
                matches = this.CheckTemplateMatch(left, right);

            if (!matches)
                matches = this.Prover.CheckImplication(left, right);

            return matches;
        }

        private bool CheckTemplateMatch(List<CDomElem> lhs, CDomElem rhs, out List<CDomElem> outLHS)
        {
            Pair<CDomElem, EqList<CDomElem>> memoArgs = new Pair<CDomElem, EqList<CDomElem>>(rhs, new EqList<CDomElem>(lhs));
            if (this.MemoizedTransitiveMatches.ContainsKey(memoArgs))
            {
                // A cache hit hands back the stored list itself, so a caller that changes outLHS
                // also changes what later hits return.
                Pair<bool, List<CDomElem>> result = this.MemoizedTransitiveMatches[memoArgs];
                outLHS = result.R;
                return result.L;
            }

            bool matched = false;
            List<CDomElem> outIfMatched = null;

            // Each enumerated subset is met into one element and checked against rhs; reading
            // subset[0] requires every enumerated subset to be non-empty. Example: for lhs [a, b]
            // where only a ∧ b implies rhs, outLHS is [a, b]; a second implying subset throws
            // instead.
            foreach (List<CDomElem> subset in new SubsetEnumerator<CDomElem>(lhs, false))
            {
                CDomElem subSetsMeet = subset[0];
                for (int i = 1; i < subset.Count; i++)
                    subSetsMeet = subSetsMeet.Meet(subSetsMeet, subset[i]);

                if (this.Prover.CheckImplication(subSetsMeet, rhs))
                {
                    if (matched)
                        throw new Exception("Already matched. More than one not supported as yet.");

                    outIfMatched = new List<CDomElem>(subset);
                    matched = true;
                }
            }

            // Failures are cached as well, so repeating a query with the same arguments does not
            // run the prover again.
            outLHS = matched ? outIfMatched : null;

            this.MemoizedTransitiveMatches.Add(memoArgs, new Pair<bool,List<CDomElem>>(matched, outLHS));

            return matched;
        }

        private bool CheckTemplateMatch(CDomElem candidateElem, CDomElem matchbaseElem)
        {
            Pair<CDomElem, CDomElem> memoArgs = new Pair<CDomElem, CDomElem>(candidateElem, matchbaseElem);

            // A verdict is cached only after it is computed; the multi-atom exception below leaves
            // no entry, so such inputs throw on every call.
            if (this.MemoizedSingletonMatches.ContainsKey(memoArgs))
                return this.MemoizedSingletonMatches[memoArgs];

            GDCandUFSElement candidate = candidateElem as GDCandUFSElement;
            GDCandUFSElement matchbase = matchbaseElem as GDCandUFSElement;
            

            if (matchbase.GetAtomicFacts(SaturationFlag.NoSaturation).Count != 1
                ||
                candidate.GetAtomicFacts(SaturationFlag.NoSaturation).Count != 1
                )
                throw new Exception("We do not know how to match more than one atomic fact." +
                    "Although, this should not be too difficult if you allow for checking permutations." +
                    "Basically, given exponential time, we can do anything!");

            GDCandUFSAtomicElement candidateFact = candidate.GetAtomicFacts(SaturationFlag.NoSaturation)[0] as GDCandUFSAtomicElement;
            GDCandUFSAtomicElement matchbaseFact = matchbase.GetAtomicFacts(SaturationFlag.NoSaturation)[0] as GDCandUFSAtomicElement;
            // The single atom of each side is converted to an expression and compared by
            // ExprGetter.matchTemplate with its flag set to false.
            bool verdict = ExprGetter.matchTemplate(candidateFact.ToExpr(), matchbaseFact.ToExpr(), false);

            this.MemoizedSingletonMatches.Add(memoArgs, verdict);

            return verdict;
        }

        private List<TopologyNode> getActualNodeAssumingDisjoint(TopologyNode node, ProgramConstraint c)
        {
            throw new Exception("This is an unsound optimization. Never called");
        }

        /// <summary>
        /// Requires exactly two atoms, each a compound expression with at least two arguments. If
        /// one variable fills an argument slot in both atoms, it is replaced in both by a fresh
        /// variable that EliminateVariables then removes. Otherwise, the input is returned
        /// unchanged.
        /// </summary>
        private CDomElem collapseTwoFacts(CDomElem factoid)
        {
            //Magic. If it does not work, just return it as is
            List<Expr> atoms = (factoid as GDCandUFSElement).GetAtomicFacts(SaturationFlag.NoSaturation).ConvertAll<Expr>(
                delegate(IAtomicFact atom) { return atom.ToExpr(); }
            );

            //its an invalid fact
            if (atoms.Count != 2)
                throw new Exception("Num atoms != 2");

            CompoundExpression atom0 = atoms[0] as CompoundExpression; //NOTE it should not be possible for the operator to != store or (select = )
            CompoundExpression atom1 = atoms[1] as CompoundExpression;

            Expr arg00 = atom0.Arguments[0];
            Expr arg10 = atom1.Arguments[0];
            Expr arg01 = atom0.Arguments[1];
            Expr arg11 = atom1.Arguments[1];

            ExpressionFactory ef = ExpressionFactory.GetInstance();
            OperatorsFactory of = OperatorsFactory.GetInstance();

            Variable newVar = ef.GetFreshVariable() as Variable;
            Expr new1 = null;
            Expr new2 = null;

            bool collapsed = false;

            // Four slot pairings are checked and at most one may match. Example: x = 3 and x = y
            // share x in their first slots, giving v = 3 and v = y with fresh v. Identical atoms
            // such as x = y twice match two pairings and throw.
            if (arg00.Equals(arg10) && arg00 is Variable)
            {
                collapsed = true;
                new1 = ef.GetCompoundExpr(atom0.Operator, newVar, arg01);
                new2 = ef.GetCompoundExpr(atom1.Operator, newVar, arg11);
            }

            // Here the shared variable is atom0's first argument and atom1's second, so newVar
            // takes exactly those positions and the other arguments keep theirs.
            if (arg00.Equals(arg11) && arg00 is Variable)
            {
                if (collapsed)
                    throw new Exception("");
                collapsed = true;
                new1 = ef.GetCompoundExpr(atom0.Operator, newVar, arg01);
                new2 = ef.GetCompoundExpr(atom1.Operator, arg10, newVar);
            }

            if (arg01.Equals(arg10) && arg01 is Variable)
            {
                if (collapsed)
                    throw new Exception("");
                collapsed = true;
                new1 = ef.GetCompoundExpr(atom0.Operator, arg00, newVar);
                new2 = ef.GetCompoundExpr(atom1.Operator, newVar, arg11);
            }

            if (arg01.Equals(arg11) && arg01 is Variable)
            {
                if (collapsed)
                    throw new Exception("");
                collapsed = true;
                new1 = ef.GetCompoundExpr(atom0.Operator, arg00, newVar);
                new2 = ef.GetCompoundExpr(atom1.Operator, arg10, newVar);
            }

            //can't collapse it, just return it as is
            if (!collapsed)
                return factoid;

            List<Expr> newFactoidExpr = new List<Expr> { new1, new2 };

            List<GDCandUFSAtomicElement> newAtoms = newFactoidExpr.ConvertAll(
                delegate(Expr e) { return GDCandUFSAtomicElement.ParseExpr(e); }
            );

            GDCandUFSElement newGDCandUFSElem = new GDCandUFSElement(newAtoms);

            return newGDCandUFSElem.EliminateVariables(newGDCandUFSElem, new List<Variable> { newVar });
        }

        /// <summary>
        /// Each atom is converted to an expression, rewritten by ExprGetter.filterArrayUpdates and
        /// parsed back, so the result has as many atoms as the input, in the same order.
        /// </summary>
        private CDomElem filterArrayUpdates(CDomElem factsCD)
        {
            List<IAtomicFact> atomFacts = (factsCD as GDCandUFSElement).GetAtomicFacts(SaturationFlag.NoSaturation);
            List<Expr> exprFacts = atomFacts.ConvertAll<Expr>(delegate(IAtomicFact fact) { return (fact as GDCandUFSAtomicElement).ToExpr(); });
            List<Expr> filteredFacts = exprFacts.ConvertAll<Expr>(ExprGetter.filterArrayUpdates);

            List<GDCandUFSAtomicElement> newAtoms = filteredFacts.ConvertAll(
                delegate(Expr e) { return GDCandUFSAtomicElement.ParseExpr(e); }
            );

            return new GDCandUFSElement(newAtoms);
        }

        /// <summary>
        /// Collects the bodies of facts whose guard is true and that read some array at an index
        /// the template also reads on that array. They are appended to lhsTemplates and the result
        /// tells whether any were added. Example: template a[i] &gt; 0 and fact a[i] = 5 share (a,
        /// i), so a[i] = 5 is added.
        /// </summary>
        private bool addUnquantified(List<GuardedFact> lhsUQ, CDomElem rhsTemplate, ref List<CDomElem> lhsTemplates)
        {
            Dictionary<Expr, List<Expr>> rhsArrayAccesses =
                        this.getArraysFromCDomElem(rhsTemplate);

            List<CDomElem> matchCandidates = new List<CDomElem>();

            foreach (GuardedFact uq in lhsUQ)
            {
                // A fact with a non-trivial guard holds only under that guard, so it is skipped.
                if (!uq.G.IsTrue(uq.DOM))
                    continue;

                CDomElem factoid = uq.F.Known;

                Dictionary<Expr, List<Expr>> arrays =
                    this.getArraysFromCDomElem(factoid);

                foreach (Expr array in arrays.Keys)
                {
                    if (!rhsArrayAccesses.ContainsKey(array))
                        continue;

                    // A body sharing indices on several arrays is added once per such array, so
                    // lhsTemplates can receive the same body more than once.
                    if (ListUtils.ListIntersect(rhsArrayAccesses[array], arrays[array]).Count != 0)
                        matchCandidates.Add(factoid);
                }
            }

            lhsTemplates.AddRange(matchCandidates);

            return matchCandidates.Count != 0;
        }

        /// <summary>
        /// Merges the array reads of all atoms per array name, e.g. atoms a[i] = 0 and a[i] &lt;
        /// a[j] give a → [i, i, j] before each list passes through UniqueFilter.Filter.
        /// </summary>
        private Dictionary<Expr, List<Expr>> getArraysFromCDomElem(CDomElem rhsTemplate)
        {
            Dictionary<Expr, List<Expr>> accesses = new Dictionary<Expr, List<Expr>>();
            Dictionary<Expr, List<Expr>> currAccesses;
            Dictionary<Expr, List<Expr>> result = new Dictionary<Expr, List<Expr>>();

            List<IAtomicFact> facts = (rhsTemplate as GDCandUFSElement).GetAtomicFacts(SaturationFlag.NoSaturation);
            foreach (IAtomicFact fact in facts)
            {
                currAccesses = ExprGetter.GetArrayAccess((fact as GDCandUFSAtomicElement).ToExpr());

                foreach (Expr arrayName in currAccesses.Keys)
                {
                    if (!accesses.ContainsKey(arrayName))
                        accesses[arrayName] = new List<Expr>();
                    
                    accesses[arrayName].AddRange(currAccesses[arrayName]);
                }
            }

            foreach (Expr arrayName in accesses.Keys)
            {
                result[arrayName] = UniqueFilter<Expr>.Filter(accesses[arrayName]);
            }

            return result;
        }
        #endregion
    }
}
