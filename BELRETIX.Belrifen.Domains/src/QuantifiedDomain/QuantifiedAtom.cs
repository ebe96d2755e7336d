/*
 * Holds one conjunct of a quantified template: an optional known abstract element, an optional
 * unknown conjunct to be solved for, and a map of pending substitutions. Copying, meeting,
 * substitution and negation build new atoms and leave the receiver unchanged. The constructor that
 * takes a dictionary copies it. A substitution rewrites the known part's constraints directly but
 * is only recorded for the unknown, where a later clash on the same key is resolved with a fresh
 * variable.
 */
using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;
using static BELRETIX.Belrifen.ProgramDS.Utils;
namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class QuantifiedAtom
    {
        private CDomElem knownAtom;
        private UnknownConjunct unknownAtom;
        private Dictionary<Expr, Expr> substitutions;
        public CDomElem Known { get { return knownAtom; } }
        public UnknownConjunct Unknown { get { return unknownAtom; } }
        public Dictionary<Expr, Expr> Substitutions { get { return substitutions; } set { substitutions = value; } }

        public QuantifiedAtom(CDomElem knownElem)
        {
            knownAtom = knownElem;
            unknownAtom = null;
            substitutions = new Dictionary<Expr, Expr>();
        }

        public QuantifiedAtom(CDom Dom, IAbstractElement knownElem)
        {
            knownAtom = new GDCandUFSElement(knownElem);
            unknownAtom = null;
            substitutions = new Dictionary<Expr, Expr>();
        }

        public QuantifiedAtom(UnknownConjunct unknownElem)
        {
            knownAtom = null;
            unknownAtom = unknownElem;
            substitutions = new Dictionary<Expr, Expr>();
        }

        public QuantifiedAtom(CDomElem known, UnknownConjunct unknown, Dictionary<Expr,Expr> subst)
        {
            knownAtom = known;
            unknownAtom = unknown;
            substitutions = new Dictionary<Expr, Expr>(subst);
        }

        /// <summary>
        /// If the text inside the brackets names an unknown conjunct, the atom holds only that
        /// unknown, tagged with the three locations. Otherwise the whole bracketed string, brackets
        /// included, goes to the parser, and the result becomes the known part.
        /// </summary>
        internal QuantifiedAtom(AbsElementParser parser, string sbrac, int prgLoc, int disjLoc, int cnjLoc) 
        {
            if (!sbrac.StartsWith("(") || !sbrac.EndsWith(")"))
            {
                throw new Exception("Template contains entry that is not bracketed");
            }
            string term = sbrac.Substring(1, sbrac.Length - 2);
            CDomElem parsedElem = null;
            UnknownConjunct unknownPart = null;
            if (UnknownConjunct.IsUnknownConjunct(term))
                unknownPart = new UnknownConjunct(term, prgLoc, disjLoc, cnjLoc);
            else
                parsedElem = parser(sbrac) as CDomElem;
            knownAtom = parsedElem;
            unknownAtom = unknownPart;
            substitutions = new Dictionary<Expr, Expr>();
        }

        internal QuantifiedAtom GetCopy()
        {
            CDomElem newKnown = null;
            UnknownConjunct newUnknown = null;
            if(knownAtom != null)
                newKnown = knownAtom.GetCopy() as CDomElem;
            if (unknownAtom != null)
                newUnknown = unknownAtom.GetCopy();
            return new QuantifiedAtom(newKnown, newUnknown, new Dictionary<Expr,Expr>(Substitutions));
        }

        /// <summary>
        /// The unknown becomes a copy of its forward image when the bijection maps it, and a plain
        /// copy otherwise. The known part and substitutions are copied as in GetCopy.
        /// </summary>
        internal QuantifiedAtom GetCopy(Bijection<UnknownConjunct, UnknownConjunct> b)
        {
            CDomElem cde = null;
            UnknownConjunct uc = null;
            if (knownAtom != null)
                cde = knownAtom.GetCopy() as CDomElem;
            if (unknownAtom != null)
                uc = (b.ContainsFwdKey(unknownAtom) ? b.LookupFwd(unknownAtom).GetCopy() : unknownAtom.GetCopy());
            return new QuantifiedAtom(cde, uc, new Dictionary<Expr, Expr>(Substitutions));
        }

        /// <summary>
        /// Conjoins the element into the known part only, starting from a copy of the element when
        /// there is no known part yet. The unknown and substitutions carry over, and the
        /// constructor copies the map.
        /// </summary>
        internal QuantifiedAtom Meet(CDomElem additionalFact)
        {
            UnknownConjunct newUnknown = null;
            CDomElem newKnown = null;
            if (knownAtom != null)
                newKnown = knownAtom.Meet(knownAtom, additionalFact);
            else
                newKnown = additionalFact.GetCopy() as CDomElem;
            if (unknownAtom != null)
                newUnknown = unknownAtom.GetCopy();
            return new QuantifiedAtom(newKnown, newUnknown, Substitutions);

        }

        /// <summary>
        /// Known parts are met when both exist, and copied when only one does. At most one side may
        /// hold an unknown, and that side's substitutions come with it. With no unknown on either
        /// side, the result has empty substitutions, even if the receiver had some.
        /// </summary>
        internal QuantifiedAtom Meet(QuantifiedAtom additionalQF)
        {
            UnknownConjunct newUnknown = null;
            CDomElem newKnown = null;
            Dictionary<Expr,Expr> newSubst = new Dictionary<Expr,Expr>();
            if (additionalQF.Known != null)
            {
                if (Known != null)
                    newKnown = Known.Meet(Known, additionalQF.Known);
                else
                    newKnown = additionalQF.Known.GetCopy() as CDomElem;
            }
            else
            {
                if (Known != null)
                    newKnown = Known.GetCopy() as CDomElem;
            }
            if (Unknown != null && additionalQF.Unknown != null)
            {
                throw new Exception("Cannot combined two unknown facts (as of the moment). Just lazy to implement!");
            }
            if (Unknown != null && additionalQF.Unknown == null)
            {
                newUnknown = Unknown.GetCopy();
                newSubst = Substitutions;
            }
            else if (Unknown == null && additionalQF.Unknown != null)
            {
                newUnknown = additionalQF.Unknown.GetCopy();
                newSubst = additionalQF.Substitutions;
            }
            return new QuantifiedAtom(newKnown, newUnknown, newSubst);
        }

        /// <summary>
        /// Works on a copy. The known part is rewritten by putting e for x, while for the unknown
        /// the pair x -&gt; e is only recorded.
        /// </summary>
        internal QuantifiedAtom ApplySubstitution(Expr x, Expr e)
        {
            QuantifiedAtom q1 = GetCopy();
            Dictionary<Expr, Expr> subst = new Dictionary<Expr, Expr>();
            subst.Add(x, e);
            if (q1.Known != null)
                q1.substituteVarIntoKnown(x, e);
            if (q1.Unknown != null)
                q1.substituteIntoUnknown(subst);          
            return q1;
        }

        /// <summary>
        /// Every key must be an array access, a compound expression whose first argument is the
        /// array variable, such as A[i] -&gt; v, and all keys must name the same array. Unlike the
        /// single-variable overload, the pairs are recorded even when the atom has no unknown part,
        /// and recorded pairs take part in Equals.
        /// </summary>
        internal QuantifiedAtom ApplySubstitution(Dictionary<Expr,Expr> subst, CDom Dom)
        {
            if (subst.Count == 0)
                return GetCopy();
            Variable arrName = null;
            foreach (Expr lhs in subst.Keys)
            {
                Variable thisVF = (lhs as CompoundExpression).Arguments[0] as Variable;
                if (arrName == null)
                    arrName = thisVF;
                else if (!arrName.Equals(thisVF))
                    throw new Exception("Array names do not match across substitution list");
            }
            if (arrName == null)
                throw new Exception("Could not find array name");
            QuantifiedAtom q1 = GetCopy();
            // Assumes a non-null Known is a GDCandUFSElement; any other known element fails inside
            // the call.
            if (q1.Known != null)
                q1.substituteArrIntoKnown(arrName, subst, Dom);
            q1.substituteIntoUnknown(subst);
            return q1;
        }

        private IPredicate EqualityPredicate(Variable alias, Expr expr)
        {
            return ExpressionFactory.GetInstance().GetCompoundExpr(OperatorsFactory.GetInstance().EqualsOp, alias.AsExpr, expr).AsPredicate;
        }

        private void printSubst(CDomElem cd, CDomElem cdNew, Dictionary<Expr, Expr> subst, string delim)
        {
            Console.WriteLine(delim);
            Console.Write("Applying, substitution:");
            foreach (Expr lhs in subst.Keys)
                Console.Write(lhs + " -> " + subst[lhs] + ";");
            Console.WriteLine();
            Console.WriteLine(delim);
            Console.WriteLine(cd);
            Console.WriteLine(delim);
            Console.WriteLine(cdNew);
            Console.WriteLine(delim);
        }
        /// <summary>
        /// An unmapped key is simply added. For a key already mapped, a fresh variable is created,
        /// and every current value is rewritten by ExprGetter.SubstituteExpr with that key and the
        /// fresh variable. The new value is then stored under the fresh variable. For example, {x
        /// -&gt; y} plus a new x -&gt; z gives x -&gt; (y rewritten) and v -&gt; z for a fresh v.
        /// </summary>
        private void substituteIntoUnknown(Dictionary<Expr, Expr> subst)
        {
            foreach (Expr k in subst.Keys)
            {
                if (!Substitutions.ContainsKey(k))
                    Substitutions.Add(k, subst[k]);
                else
                {
                    Expr freshVar = ExpressionFactory.GetInstance().GetFreshVariable();
                    Dictionary<Expr, Expr> nsubst = new Dictionary<Expr, Expr>();
                    foreach (Expr key in Substitutions.Keys)
                        nsubst[key] = ExprGetter.SubstituteExpr(Substitutions[key], k, freshVar);
                    nsubst[freshVar] = subst[k];
                    Substitutions = nsubst;
                }
            }
        }

        /// <summary>
        /// Rebuilds the known part from its unsaturated atomic facts. The array accesses are
        /// substituted into each fact's expression, and the result is reparsed into an atomic
        /// element.
        /// </summary>
        private void substituteArrIntoKnown(Variable arr, Dictionary<Expr, Expr> subst, CDom Dom)
        {
            GDCandUFSElement b = knownAtom as GDCandUFSElement;
            List<GDCandUFSAtomicElement> newfacts = new List<GDCandUFSAtomicElement>();
            foreach (IAtomicFact fact in b.GetAtomicFacts(SaturationFlag.NoSaturation))
            {
                Expr newf = ExprGetter.SubstituteInto(fact.ToExpr(), arr, subst);
                newfacts.Add(GDCandUFSAtomicElement.ParseExpr(newf));
            }
            knownAtom = new GDCandUFSElement(newfacts);
        }
        /// <summary>
        /// Replaces x by e throughout the known part, and leaves it as is when x does not occur
        /// there.
        /// </summary>
        private void substituteVarIntoKnown(Variable x, Expr e)
        {
            CDomElem Known = this.Known;
            if (!Known.IsVariablePresent(x))
                return;
            Variable pVarInConstr = null;
            CDomElem proj1 = null;
            CDomElem proj2 = null;
            // When e mentions x, as in x := x + 1, x is first renamed to a fresh variable in the
            // known part. The next step then puts e for a name that e itself does not contain.
            if (ExprGetter.GetVariables(e).Contains(x))
            {
                Dictionary<Variable, Variable> freshMapping = new Dictionary<Variable, Variable>();
                pVarInConstr = ExpressionFactory.GetInstance().GetFreshVariable() as Variable;
                freshMapping.Add(x, pVarInConstr);
                proj1 = Known.SubstituteVariables(freshMapping);
            }
            else
            {
                pVarInConstr = x;
                proj1 = Known;
            }
            bool u = true;
            if (u)
            {
                Dictionary<Variable, Expr> m = new Dictionary<Variable, Expr>();
                m[pVarInConstr] = e;
                proj2 = proj1.SubstituteVariables(m);
            }
            else
            {
                IPredicate eq = EqualityPredicate(pVarInConstr, e);
                List<Variable> varL = new List<Variable>();
                varL.Add(pVarInConstr);
                CDomElem postMeet = proj1.PostPredicate(eq);
                proj2 = postMeet.EliminateVariables(postMeet, varL);
            }
            knownAtom = proj2;
        }
        private void substituteVarIntoKnown(Expr x, Expr e)
        {
            // Only a plain variable can be the target here; any other left-hand side throws.
            if (x is Variable)
                substituteVarIntoKnown(x as Variable, e);
            else
                throw new Exception("Unexpected LHS. Can only substitute variable types: eg x:=e");
        }


        /// <summary>
        /// Parts are joined with &amp;&amp;, and substitutions print only after an unknown: a known
        /// part printing as P, an unknown U and {x -&gt; y} give "P &amp;&amp; U[x-&gt;y]".
        /// </summary>
        public override string ToString()
        {
            string subst = "";
            string first = "";
            string sec = "";
            if (Known != null)
                first = first + Known.ToString();
            if (Unknown != null)
            {
                sec = sec + Unknown.ToString();
                foreach (Expr x in Substitutions.Keys)
                    subst += (subst == "" ? "" : ", ") + x + "->" + Substitutions[x];
                if (subst != "")
                    sec = sec + "[" + subst + "]";
            }
            return first + ((first != "" && sec!="")?" && ":"") + sec;
        }

        /// <summary>
        /// Any unknown part makes the atom not provably true. Otherwise it is true when the
        /// domain's top implies the known part.
        /// </summary>
        internal bool IsTrue(CDom dom)
        {
            if (Unknown != null)
                return false;
            CDomElem top = dom.GetTop();
            return Known.Implies(top, Known);
        }

        /// <summary>
        /// It is false when the known part implies the domain's bottom; an atom with an unknown is
        /// never reported false.
        /// </summary>
        internal bool IsFalse(CDom dom)
        {
            if (Unknown != null)
                return false;
            CDomElem bottom = dom.GetBottom();
            return Known.Implies(Known, bottom);
        }

        /// <summary>
        /// Returns one atom per negated atomic fact of the unsaturated known part, then one per
        /// conjunct from the unknown's Negate. Each result gets its own copy of the current
        /// substitutions.
        /// </summary>
        internal List<QuantifiedAtom> Negate()
        {
            List<IAtomicFact> knownNegAtoms = null;
            List<UnknownConjunct> unknownNegAtoms = null;
            if (knownAtom != null)
                knownNegAtoms = knownAtom.GetAtomicFacts(SaturationFlag.NoSaturation).ConvertAll<IAtomicFact>(delegate(IAtomicFact posFact) { return posFact.Negate(); });
            if (unknownAtom != null)
                unknownNegAtoms = unknownAtom.Negate();
            List<QuantifiedAtom> negFacts = new List<QuantifiedAtom>();
            if (knownNegAtoms != null)
            {
                foreach (IAtomicFact negFact in knownNegAtoms)
                    negFacts.Add(new QuantifiedAtom(negFact.ToAbstractElement(false) as CDomElem, null, Substitutions));
            }
            if (unknownNegAtoms != null)
            {
                foreach (UnknownConjunct negUnknown in unknownNegAtoms)
                    negFacts.Add(new QuantifiedAtom(null, negUnknown, Substitutions));
            }
            return negFacts;
        }

        /// <summary>
        /// Whether a known part exists decides the comparison. Atoms with one compare known parts
        /// and substitutions; the others compare unknowns and substitutions. An unknown beside a
        /// known part is therefore not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is QuantifiedAtom))
                return false;
            QuantifiedAtom q2 = obj as QuantifiedAtom;
            bool isKnown = (Known != null);
            if (isKnown != !(q2.Known == null))
                return false;
            if (isKnown)
                return Known.Equals(q2.Known) && substitutionsEqual(Substitutions, q2.Substitutions);
            else
                return Unknown.Equals(q2.Unknown) && substitutionsEqual(Substitutions, q2.Substitutions);
        }

        /// <summary>
        /// Same size and, for each key of d1, an equal value under that key in d2, so entry order
        /// does not matter.
        /// </summary>
        private bool substitutionsEqual(Dictionary<Expr, Expr> d1, Dictionary<Expr, Expr> d2)
        {
            if (d1.Count != d2.Count)
                return false;
            foreach (Expr s1 in d1.Keys)
                if (!d2.ContainsKey(s1) || !d1[s1].Equals(d2[s1]))
                    return false;
            return true;
        }

        public override int GetHashCode()
        {
            bool isKnown = (Known != null);
            if (isKnown)
                return Known.GetHashCode() ^ getHashCode(Substitutions);
            else
                return Unknown.GetHashCode() ^ getHashCode(Substitutions);
        }

        /// <summary>
        /// XOR over key-value pairs makes the result independent of enumeration order, in line with
        /// substitutionsEqual.
        /// </summary>
        private int getHashCode(Dictionary<Expr, Expr> dictionary)
        {
            int hashCode = "".GetHashCode();
            foreach (Expr s1 in dictionary.Keys)
                hashCode ^= s1.GetHashCode() ^ dictionary[s1].GetHashCode();
            return hashCode;
        }

        /// <summary>
        /// Replaces the map with the one cleanupFV returns. Unlike the other operations, this
        /// changes the atom in place.
        /// </summary>
        public void cleanupSubstitutions()
        {
            substitutions = SubstitutionsUtil.cleanupFV(substitutions);
        }
    }
}
