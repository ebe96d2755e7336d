/*
 * Static helpers over conjunctions of atomic facts, where a GDCandUFSElement holds
 * GDCandUFSAtomicElement atoms. They build true and false facts, print and check per-node
 * predicate sets against expected sets, prune facts implied by others through Z3 implication
 * checks, meet and split combined elements, subtract and intersect fact lists, rewrite
 * dereferences as array reads, and add or strip versions. Most methods cast their IAbstractElement
 * argument to GDCandUFSElement, read its atoms with SaturationFlag.NoSaturation, and build a new
 * GDCandUFSElement from the result. Subtraction and intersection fall back to a single true atom
 * when nothing is left, so the result is never an empty conjunction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;
using static BELRETIX.Belrifen.ProgramDS.Utils;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class AbstractElementUtils
    {
        /// <summary>
        /// Result of compareFacts(a, b): Stronger when a implies b, Weaker when only b implies a,
        /// Incomparable when neither implies the other.
        /// </summary>
        public enum LatticeCompareOrder
        {
            Weaker = 0,
            Stronger = 1,
            Incomparable = 2,
        };
        /// <summary>
        /// A single atom over the boolean constant true, used as the fallback when subtracting or
        /// intersecting facts leaves nothing.
        /// </summary>
        public static CDomAtomicFact GetTrue()
        {
            return new GDCandUFSAtomicElement(ExpressionFactory.GetInstance().GetConstant(true));
        }

        public static CDomAtomicFact GetFalse()
        {
            return new GDCandUFSAtomicElement(ExpressionFactory.GetInstance().GetConstant(false));
        }

        /// <summary>
        /// For each node in predicatesMap, skipping known nodes unless printKnown is set, prints
        /// facts that are both found and expected with a tab prefix, facts found but not expected
        /// with "x", and facts expected but not found with "-". After printing everything, it
        /// throws InvalidSolutionException if strict is set and any printed node had an "x" or "-"
        /// line. It also throws if expectedMap is given and the two maps differ in size.
        /// </summary>
        public static void printNodePredicates(bool strict, bool printKnown, BELRETIX.Belrifen.ProgramDS.Map<TopologyNode, BELRETIX.Belrifen.ProgramDS.Set<IAbstractElement>> predicatesMap, BELRETIX.Belrifen.ProgramDS.Map<TopologyNode, BELRETIX.Belrifen.ProgramDS.Set<IAbstractElement>> expectedMap)
        {
            bool anyMismatch = false;
            string breakLine = new string('-', 79) + "\n";
            string s = breakLine;
            bool missing;
            Set<IAbstractElement> e;
            Set<IAbstractElement> left, extra;

            foreach (TopologyNode n in predicatesMap.Keys)
            {
                if (!printKnown && n.IsKnown)
                    continue;
                s = s + "Node " + n + ":" + "\n";
                // A node absent from expectedMap, or a null expectedMap, is compared with its own
                // predicates, so wrong and extra come out empty and only the "(missing from
                // expected)" line marks it.
                missing = expectedMap != null && !expectedMap.ContainsKey(n);
                e = ((missing) || (expectedMap == null)) ? predicatesMap[n] : expectedMap[n];
                // Example: found {a, b} and expected {b, c} give left {b}, extra {c} and wrong
                // {a}.
                left = predicatesMap[n] & e;
                extra = e - left;
                Set<IAbstractElement> wrong = predicatesMap[n] - left;
                if (missing)
                    s += "(missing from expected)\n";
                foreach (IAbstractElement p in left)
                {
                    s = s + "\t" + p + "\n";
                }
                foreach (IAbstractElement p in wrong)
                {
                    s = s + "x\t" + p + "\n";
                }
                foreach (IAbstractElement p in extra)
                {
                    s = s + "-\t" + p + "\n";
                }
                s = s + breakLine;
                anyMismatch |= (strict && ((extra.Count != 0) || (wrong.Count != 0)));
            }
            Console.WriteLine(s);
            // The size check is not gated on strict, and nodes skipped as known still count in
            // predicatesMap.Count.
            if (anyMismatch || ((expectedMap != null) && (predicatesMap.Count != expectedMap.Count)))
                throw new InvalidSolutionException();
        }

        /// <summary>
        /// Reads the atoms without saturation, then prunes them through the list overload.
        /// </summary>
        public static IAbstractElement removeWeakerFacts(IAbstractElement dirty)
        {
            List<IAtomicFact> list = (dirty as GDCandUFSElement).GetAtomicFacts(SaturationFlag.NoSaturation);
            return removeWeakerFacts(list);
        }

        /// <summary>
        /// Folds the facts into reducedList one at a time, checking each new fact against every
        /// kept one with two prover calls per pair. A kept fact that the new fact implies is
        /// dropped. The new fact is left out if some kept fact implies it. Example: [x&gt;0,
        /// x&gt;5] first keeps x&gt;0; then x&gt;5 implies x&gt;0, so x&gt;0 is dropped and the
        /// result is [x&gt;5]. Of two equivalent facts, the later one survives.
        /// </summary>
        public static IAbstractElement removeWeakerFacts(List<IAtomicFact> facts)
        {
            List<GDCandUFSAtomicElement> reducedList = new List<GDCandUFSAtomicElement>();
            foreach (IAtomicFact i in facts)
            {
                bool impliedByKept = false;
                List<GDCandUFSAtomicElement> nextReducedList = new List<GDCandUFSAtomicElement>();
                foreach (GDCandUFSAtomicElement f in reducedList)
                {
                    // Stronger means i implies f, so f is not carried into nextReducedList.
                    LatticeCompareOrder ret = compareFacts(i, f);
                    switch (ret)
                    {
                        case AbstractElementUtils.LatticeCompareOrder.Stronger:
                            {
                                break;
                            }
                        case AbstractElementUtils.LatticeCompareOrder.Weaker:
                            {
                                impliedByKept = true;
                                nextReducedList.Add(f);
                                break;
                            }
                        case AbstractElementUtils.LatticeCompareOrder.Incomparable:
                            {
                                nextReducedList.Add(f);
                                break;
                            }
                    }
                }

                if (!impliedByKept)
                    nextReducedList.Add(i as GDCandUFSAtomicElement);
                reducedList = nextReducedList;
            }
            return new GDCandUFSElement(reducedList);
        }

        /// <summary>
        /// Wraps each fact as a one-atom element and asks Z3 about both directions. Equivalent
        /// facts return Stronger, because firstImpl is tested first.
        /// </summary>
        private static LatticeCompareOrder compareFacts(IAtomicFact fact1, IAtomicFact fact2)
        {
            CDomElem e1 = fact1.ToAbstractElement(false) as CDomElem;
            CDomElem e2 = fact2.ToAbstractElement(false) as CDomElem;
            bool firstImpl = Z3TheoremProver.GetInstance().CheckImplication(e1, e2);
            bool secondImpl = Z3TheoremProver.GetInstance().CheckImplication(e2, e1);
            if (!firstImpl && !secondImpl)
                return AbstractElementUtils.LatticeCompareOrder.Incomparable;
            else if (firstImpl)
                return LatticeCompareOrder.Stronger;
            else //secondImpl
                return LatticeCompareOrder.Weaker;
        }

        /// <summary>
        /// Meets the elements left to right into one conjunction. It throws if any element is not a
        /// CDomElem, and an empty list fails on the index 0 access.
        /// </summary>
        public static CDomElem constructCDomElem(List<IAbstractElement> iaPreds)
        {
            List<CDomElem> cDomElements = iaPreds.ConvertAll<CDomElem>(iaPred =>
                        {
                            if (!(iaPred is CDomElem))
                                throw new Exception("Some element is not a combined element");
                            return iaPred as CDomElem;
                        });
            CDomElem ret = cDomElements[0];
            for (int i = 1; i < cDomElements.Count; ++i)
                ret = ret.Meet(ret, cDomElements[i]);
            return ret;
        }

        /// <summary>
        /// Splits a conjunction into a set of one-atom elements, one for each unsaturated atom.
        /// </summary>
        public static Set<IAbstractElement> destructCDomElem(CDomElem cd)
        {
            return new HybridSet<IAbstractElement>(cd.GetAtomicFacts(SaturationFlag.NoSaturation).
                                                        ConvertAll<IAbstractElement>
                                                    (fact =>
                                                        fact.ToAbstractElement(false)));
        }

        /// <summary>
        /// The atom argument must hold exactly one atom, or extractSingleAtomFromAE throws.
        /// Containment uses structural Equals on expressions, not implication.
        /// </summary>
        public static bool checkIfAtomContained(IAbstractElement container, IAbstractElement atom)
        {
            return AbstractElementUtils.extractGDCAtoms(container).Contains(AbstractElementUtils.extractSingleAtomFromAE(atom));
        }

        /// <summary>
        /// extract an atom from an abstract element which contains just one atom.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static GDCandUFSAtomicElement extractSingleAtomFromAE(IAbstractElement element)
        {
            List<GDCandUFSAtomicElement> gdcAtomList = AbstractElementUtils.extractGDCAtoms(element);
            // Zero atoms throw here as well as two or more.
            if (gdcAtomList.Count != 1)
                throw new Exception("More than one fact present. We will loose it.");
            return gdcAtomList[0];
        }

        public static bool hasFalseAtom(IAbstractElement containsFalseAtom)
        {
            List<GDCandUFSAtomicElement> gdcAtomList = AbstractElementUtils.extractGDCAtoms(containsFalseAtom);
            // Only the first atom is tested. An empty element fails on the index, and a false
            // first atom together with other atoms throws.
            bool ret = gdcAtomList[0].IsFalse();
            if (ret && gdcAtomList.Count != 1)
                throw new Exception("more than one fact alongside the False.");
            return ret;
        }

        public static bool isTrue(IAbstractElement singletonTrue)
        {
            List<GDCandUFSAtomicElement> gdcAtomList = AbstractElementUtils.extractGDCAtoms(singletonTrue);

            // True only for exactly one atom that the prover finds valid. An atom with unknowns
            // always reads as not true.
            if (gdcAtomList.Count == 1 && gdcAtomList[0].IsTrue())
                return true;
            else
                return false;
        }

        /// <summary>
        /// Despite the parameter name, this takes a whole element and returns its unsaturated atoms
        /// cast to GDCandUFSAtomicElement.
        /// </summary>
        public static List<GDCandUFSAtomicElement> extractGDCAtoms(IAbstractElement atom)
        {
            return (atom as GDCandUFSElement).GetAtomicFacts(SaturationFlag.NoSaturation).ConvertAll<GDCandUFSAtomicElement>(a => a as GDCandUFSAtomicElement);
        }


        /// <summary>
        /// Delegates to subtractFactsHelper with the atoms of setAE and wraps the survivors as a
        /// new conjunction.
        /// </summary>
        public static CDomElem subtractFacts(IAbstractElement setAE, IAbstractElement subtracteeAE, TheoremProver prover)
        {
            List<GDCandUFSAtomicElement> ret = subtractFactsHelper(extractGDCAtoms(setAE), subtracteeAE);
            return new GDCandUFSElement(ret);
        }

        /// <summary>
        /// Keeps every atom that still has variables after ListSubtract removes the subtrahend's
        /// variables. An atom whose variables are all covered is dropped when Z3 shows the
        /// subtrahend implies it. Example: [x&gt;0, y&gt;0] minus x&gt;1 keeps y&gt;0 because of y,
        /// and drops x&gt;0 because x&gt;1 implies it, giving [y&gt;0].
        /// </summary>
        public static List<GDCandUFSAtomicElement> subtractFactsHelper(List<GDCandUFSAtomicElement> origAtoms, IAbstractElement subtracteeAE)
        {
            List<Variable> subtracteeVar = subtracteeAE.GetVariables();
            List<GDCandUFSAtomicElement> ret = origAtoms.FindAll(atom =>
                        {
                            List<Variable> atomVar = atom.GetVariables();
                            if (ListUtils.ListSubtract<Variable>(atomVar, subtracteeVar).Count != 0)
                                return true;

                            if (Z3TheoremProver.GetInstance().CheckImplication(subtracteeAE as CDomElem, atom.ToAbstractElement(false) as CDomElem))
                                return false;
                            return true;
                        });
            // An empty result becomes the single true atom.
            if (ret.Count == 0)
                ret.Add(AbstractElementUtils.GetTrue() as GDCandUFSAtomicElement);
            return ret;
        }

        /// <summary>
        /// Collects the atoms that occur in every negative element and also among the positives.
        /// Each positive must hold exactly one atom. Membership is structural equality. Example:
        /// negatives [{a,b},{b,c}] with positives [b,c] give {b}. With no negatives, or no shared
        /// atom, the result is the single true atom.
        /// </summary>
        public static CDomElem getSharedPositivePreds(List<IAbstractElement> negatives, List<IAbstractElement> positivesAE, TheoremProver prover)
        {
            List<GDCandUFSAtomicElement> ret = new List<GDCandUFSAtomicElement>();
            List<GDCandUFSAtomicElement> positives = positivesAE.ConvertAll<GDCandUFSAtomicElement>(extractSingleAtomFromAE);
            Dictionary<int, List<GDCandUFSAtomicElement>> currAtomsPerList = new Dictionary<int, List<GDCandUFSAtomicElement>>();
            for (int i = 0; i < negatives.Count; ++i)
                currAtomsPerList[i] = AbstractElementUtils.extractGDCAtoms(negatives[i]);

            for (int i = 0; i < negatives.Count; ++i)
            {
                foreach (GDCandUFSAtomicElement gdcAtom in currAtomsPerList[i])
                {
                    bool inAll;
                    // Skips atoms already collected, so an atom found while scanning several lists
                    // is added once.
                    if (ret.Contains(gdcAtom))
                        continue;
                    if (!positives.Contains(gdcAtom))
                        continue;

                    inAll = true;
                    for (int j = 0; j < negatives.Count; ++j)
                    {
                        // The list being scanned is skipped, so with a single negative every atom
                        // of it that is also a positive qualifies.
                        if (j == i)
                            continue;
                        if (!currAtomsPerList[j].Contains(gdcAtom))
                        {
                            inAll = false;
                            break;
                        }
                    }
                    if (inAll)
                        ret.Add(gdcAtom);
                }
            }
            if (ret.Count == 0)
                ret.Add(AbstractElementUtils.GetTrue() as GDCandUFSAtomicElement);
            return new GDCandUFSElement(ret);
        }

        #region deref sanitize
        /// <summary>
        /// The cast gives the argument the static type GDCandUFSElement, so overload resolution
        /// picks the private overload below instead of recursing.
        /// </summary>
        public static IAbstractElement sanitizeArrays(IAbstractElement element)
        {
            return AbstractElementUtils.sanitizeArrays(element as GDCandUFSElement);
        }

        private static CDomElem sanitizeArrays(GDCandUFSElement element)
        {
            List<IAtomicFact> atomicFacts = element.GetAtomicFacts(SaturationFlag.NoSaturation);
            List<GDCandUFSAtomicElement> allAtomicFacts = new List<GDCandUFSAtomicElement>();
            // Each atom's expression has its dereferences turned into array reads and is then
            // re-parsed, so ParseExpr also folds a negated relation into the negated operator. An
            // atom that is not a GDCandUFSAtomicElement fails the foreach cast.
            foreach (GDCandUFSAtomicElement atom in atomicFacts)
                allAtomicFacts.Add(GDCandUFSAtomicElement.ParseExpr(ExprGetter.changeDerefToArrayRead(atom.ToExpr())));
            return new GDCandUFSElement(allAtomicFacts); 
        }

        /// <summary>
        /// An atom with only an unknown part is copied unchanged. A known part that is not a
        /// GDCandUFSElement, or an atom with both known and unknown parts, throws
        /// NotImplementedException. Otherwise the atom is rebuilt from the sanitized known part
        /// with the same substitutions.
        /// </summary>
        public static QuantifiedAtom sanitizeArrays(CDom dom, QuantifiedAtom atom)
        {
            CDomElem known = atom.Known;
            UnknownConjunct unknown = atom.Unknown;
            if (known == null && unknown != null)
                return atom.GetCopy();
            if (!(known is GDCandUFSElement) || unknown != null)
                throw new NotImplementedException();
            return new QuantifiedAtom(sanitizeArrays(known as GDCandUFSElement), null, atom.Substitutions);
        }

        #endregion

        /// <summary>
        /// Meets the list into one conjunction and checks that it implies falseE. An empty list
        /// throws in constructCDomElem.
        /// </summary>
        public static bool isFalse(List<IAbstractElement> list, IAbstractElement falseE)
        {
            CDomElem combinedAE = AbstractElementUtils.constructCDomElem(list);
            return Z3TheoremProver.GetInstance().CheckImplication(combinedAE, falseE as CDomElem);
        }

        /// <summary>
        /// Rewrites each atom with ExprGetter.makeVersioned for the given version. It wraps the
        /// result through the constructor rather than ParseExpr, so expressions are not normalized.
        /// </summary>
        public static IAbstractElement makeVersioned(IAbstractElement pred, int version)
        {
            List<Expr> exprs = extractGDCAtoms(pred).ConvertAll<Expr>(atom => atom.ToExpr());
            List<GDCandUFSAtomicElement> namesWithVers = new List<GDCandUFSAtomicElement>();
            foreach (Expr expr in exprs)
                namesWithVers.Add(new GDCandUFSAtomicElement(ExprGetter.makeVersioned(expr, version)));
            return new GDCandUFSElement(namesWithVers);
        }

        /// <summary>
        /// Counterpart of makeVersioned: strips versions from each atom with
        /// ExprGetter.makeUnversioned.
        /// </summary>
        public static IAbstractElement makeUnversioned(IAbstractElement pred)
        {
            List<Expr> exprs = extractGDCAtoms(pred).ConvertAll<Expr>(atom => atom.ToExpr());
            List<GDCandUFSAtomicElement> namesWithoutVers = new List<GDCandUFSAtomicElement>();
            foreach (Expr expr in exprs)
                namesWithoutVers.Add(new GDCandUFSAtomicElement(ExprGetter.makeUnversioned(expr)));
            return new GDCandUFSElement(namesWithoutVers);
        }
    }
}
