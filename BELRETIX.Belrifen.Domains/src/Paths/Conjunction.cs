/*
 * Represents a fact as a conjunction of plain atomic facts and universally quantified
 * implications, and rewrites such facts by substituting sets of facts for unknowns. Quantified
 * holds bound variables, an antecedent, a consequent and optional instantiation patterns.
 * ConjunctiveFact holds one unquantified element and a list of Quantified, and collects the
 * unknowns occurring in all of them when it is constructed. Instantiation reads the atomic facts
 * of each element without saturation, maps each unknown to the conjunction of its facts, splits
 * the substituted results back into atoms and rebuilds an element. Every element handled here is
 * cast to GDCandUFSElement, so any other element kind raises an invalid cast.
 */
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;
using static BELRETIX.Belrifen.ProgramDS.Utils;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;

namespace BELRETIX.Belrifen.Domains.Paths
{
    /// <summary>
    /// Quantified facts in conjunction form
    /// You cannot add facts to this element; elements are added only in the constructor;
    /// This is to avoid aliasing bugs; maintain discipline, as this is done only for efficiency reasons.
    /// </summary>

    public class Quantified
    {
        /// <summary>
        /// Bound variables; Clone and both instantiation methods pass this same list on rather than
        /// copying it.
        /// </summary>
        List<Expr> qVars;
        CDomElem ante;
        CDomElem cnsq;
        /// <summary>
        /// Each element in the outer list represents a set of patterns,
        /// that are to be used to infer an instiantiation of the variables.
        /// For eg, if the pattern list has two elements p1 and p2, then
        /// the verifier should search the antecedents for patterns
        /// of type p1 and p2, infer instiantiations for the variables
        /// in both patterns (if the logically follow the variable names
        /// must occur in p1 too) and instiantiate a single quantified fact.
        /// But it should not instiatiate the quantified fact multiple
        /// times if there are different instiantiations for p1 and p2.
        /// The instiantiations have to be exactly the same for p1 and p1.
        /// </summary>
        List<List<Expr>> pat;
        public CDomElem GetAntecedent
        {
            get
            {
                return ante;
            }
        }
        public CDomElem GetConsequent
        {
            get
            {
                return cnsq;
            }
        }
        public System.Collections.Generic.List<Expr> GetQuantifiers
        {
            get { return qVars; }
        }
        public List<List<Expr>> GetPatterns
        {
            get { return pat; }
        }
        /// <summary>
        /// Leaves the patterns null, which ToString uses to leave out the :pat suffix.
        /// </summary>
        public Quantified(List<Expr> q, CDomElem a, CDomElem c)
        {
            qVars = q;
            ante = a;
            cnsq = c;
            pat = null;
        }
        public Quantified(List<Expr> q, CDomElem a, CDomElem c, List<List<Expr>> p)
        {
            qVars = q;
            ante = a;
            cnsq = c;
            pat = p;
        }
        /// <summary>
        /// Antecedent and consequent are copied through GetCopy, but the quantifier and pattern
        /// lists are shared with the original, so changing those lists in place affects both
        /// objects.
        /// </summary>
        public Quantified Clone()
        {
            return new Quantified(qVars, ante.GetCopy() as CDomElem, cnsq.GetCopy() as CDomElem, pat);
        }
        /// <summary>
        /// Uses a true element as the left side: when true implies the antecedent, the fact counts
        /// as false exactly when true does not imply the consequent; otherwise it is never reported
        /// false.
        /// </summary>
        internal bool IsFalse()
        {
            GDCandUFSElement f = new GDCandUFSElement(AbstractElementUtils.GetTrue() as GDCandUFSAtomicElement);
            if (ante.Implies(f, ante)) return !cnsq.Implies(f, cnsq);
            return false;
        }
        internal bool IsTrue()
        {
            GDCandUFSElement f = new GDCandUFSElement(AbstractElementUtils.GetFalse() as GDCandUFSAtomicElement);
            // The antecedent implying false makes the implication hold for every instance,
            // whatever the consequent.
            return ante.Implies(ante, f);
        }
        public override string ToString()
        {
            return "forall " + ListUtils.GenericListToStr(qVars, ",") + ":" + ante.ToString() + " => " + cnsq.ToString() +
                (pat == null ? "" : " :pat " + ToString(pat));
        }
        /// <summary>
        /// Each pattern group is written in braces with no separator between groups, e.g. patterns
        /// [[p1,p2],[p3]] give {p1,p2}{p3}.
        /// </summary>
        private string ToString(List<List<Expr>> pat)
        {
            string s = "";
            foreach (List<Expr> l in pat) s += "{" + ListUtils.GenericListToStr(l, ",") + "}";
            return s;
        }
    }
    //Invariant : uqFacts contains a GDC and UFS element, all elements of which are atomic
    public class ConjunctiveFact
    {
        CDomElem uqFacts;
        List<Quantified> qFacts;
        /// <summary>
        /// Union of expression and relational unknowns, with versions kept; the constructors fill
        /// it once and it is never recomputed, so it reflects the facts given at construction.
        /// </summary>
        Set<Unknown> unknowns;
        public CDomElem UnQuantFacts
        {
            get
            {
                return uqFacts;
            }
        }
        public List<Quantified> QuantFacts
        {
            get
            {
                return qFacts;
            }
        }
        public Set<Unknown> Unknowns
        {
            get
            {
                return unknowns;
            }
        }
        /// <summary>
        /// Both fields must be assigned before GetAllUnknowns runs, because it reads uqFacts and
        /// qFacts; the type map it returns is discarded here.
        /// </summary>
        public ConjunctiveFact(CDomElem unquantified, List<Quantified> quantified)
        {
            uqFacts = unquantified;
            qFacts = quantified;
            Set<Unknown> exprUnknowns;
            Set<Unknown> predUnknowns;
            Map<Unknown, Types> unkTypes;
            GetAllUnknowns(out exprUnknowns, out unkTypes, out predUnknowns, false);
            unknowns = exprUnknowns | predUnknowns;
        }
        /// <summary>
        /// Passing true builds the top fact and false the bottom fact, each with no quantified
        /// facts and no unknowns.
        /// </summary>
        public ConjunctiveFact(bool topOrBot)
        {
            CDomAtomicFact cdomAtom = topOrBot ? AbstractElementUtils.GetTrue() : AbstractElementUtils.GetFalse();
            uqFacts = new GDCandUFSElement(cdomAtom as GDCandUFSAtomicElement);
            qFacts = new List<Quantified>();
            unknowns = new HybridSet<Unknown>();
        }
        /// <summary>
        /// The unquantified part defaults to the true element and, as in the first constructor, is
        /// assigned before the unknowns are gathered.
        /// </summary>
        public ConjunctiveFact(List<Quantified> quant)
        {
            qFacts = quant;
            uqFacts = new GDCandUFSElement(AbstractElementUtils.GetTrue() as GDCandUFSAtomicElement);
            Set<Unknown> exprUnknowns;
            Set<Unknown> predUnknowns;
            Map<Unknown, Types> unkTypes;
            GetAllUnknowns(out exprUnknowns, out unkTypes, out predUnknowns, false);
            unknowns = exprUnknowns | predUnknowns;
        }
        public override string ToString()
        {
            return uqFacts.ToString() + ListUtils.GenericListToStr(qFacts, "&&");
        }
        /// <summary>
        /// The new fact's elements can change without touching this one, apart from the shared
        /// quantifier and pattern lists; its unknowns are recomputed by the constructor.
        /// </summary>
        public ConjunctiveFact Clone()
        {
            List<Quantified> quants = new List<Quantified>();
            foreach (Quantified q in qFacts) quants.Add(q.Clone());
            return new ConjunctiveFact(uqFacts.GetCopy() as CDomElem, quants);
        }
        /// <summary>
        /// Gathers unknowns from the unquantified element and from the antecedent and consequent of
        /// every quantified fact, merging each partial result; with eraseVersions set, unknowns are
        /// collected in erased form, so different versions of one unknown coincide.
        /// </summary>
        public void GetAllUnknowns(out Set<Unknown> exprUnk, out Map<Unknown, Types> exprUnkTypes, out Set<Unknown> predUnk, bool eraseVersions)
        {
            exprUnk = new HybridSet<Unknown>();
            predUnk = new HybridSet<Unknown>();
            exprUnkTypes = new Map<Unknown, Types>();
            Set<Unknown> ue, up;
            Map<Unknown, Types> uet;
            GetAllUnknowns(uqFacts, out ue, out uet, out up, eraseVersions);
            exprUnk |= ue;
            predUnk |= up;
            exprUnkTypes.AddAll(uet);
            foreach (Quantified q in qFacts)
            {
                GetAllUnknowns(q.GetAntecedent, out ue, out uet, out up, eraseVersions);
                exprUnk |= ue;
                predUnk |= up;
                exprUnkTypes.AddAll(uet);
                GetAllUnknowns(q.GetConsequent, out ue, out uet, out up, eraseVersions);
                exprUnk |= ue;
                predUnk |= up;
                exprUnkTypes.AddAll(uet);
            }
        }
        private void GetAllUnknowns(CDomElem elem, out Set<Unknown> e, out Map<Unknown, Types> t, out Set<Unknown> p, bool eraseVersions)
        {
            Dictionary<Expr,ProgramType> compilerSymbols = SymbolTable.GetInstance().GetGlobalTable();
            Dictionary<Expr, Types> userSymbols = SymbolTable.GetInstance().GetUserSpecifiedTable();
            // The cast requires a GDCandUFSElement; facts are read unsaturated, so only the stated
            // atoms are scanned.
            List<Expr> atomicFacts = ((GDCandUFSElement)elem).GetAtomicFacts(SaturationFlag.NoSaturation).ConvertAll<Expr>(
                a => ((GDCandUFSAtomicElement)a).ToExpr());
            e = new HybridSet<Unknown>();
            p = new HybridSet<Unknown>();
            t = new Map<Unknown, Types>();
            foreach (Expr expr in atomicFacts) {
                List<Unknown> us = ExprGetter.GetUnknowns(expr);
                if (us.Count == 0) { continue; }
                List<Unknown> eus = us.FindAll(u => u is UnknownExpression);
                List<Unknown> pus = us.FindAll(u => u is UnknownRelationalExpression);
                e |= eraseVersions ? eraseVers(eus) : new HybridSet<Unknown>(eus);
                p |= eraseVersions? eraseVers(pus) : new HybridSet<Unknown>(pus);
                foreach (Unknown u in eus)
                {
                    // Types are keyed the same way as the sets; the first fact that mentions an
                    // unknown fixes its type within this element, and later facts are skipped.
                    Unknown ur = eraseVersions ? u.Erased() : u;
                    if (t.ContainsKey(ur)) { continue; }
                    // The type comes from the whole fact, not from the unknown itself: for x = u
                    // with x a variable, u gets the type of x.
                    t.Add(ur, getType(expr,userSymbols,compilerSymbols));
                }
            }
        }
        static Types getType(Expr expr, Dictionary<Expr, Types> usrSyms, Dictionary<Expr, ProgramType> cmplSyms)
        {
            Expr unversioned = ExprGetter.makeUnversioned(expr);
            // Only an equality with a variable on one side gives a type, looked up first in the
            // user table and then in the compiler table; any other fact gives Any.
            if (unversioned is CompoundExpression && ((unversioned as CompoundExpression).Operator is EqualsOperator))
            {
                Expr var;

                CompoundExpression eqclause = unversioned as CompoundExpression;
                // The left side is tried first, so when both sides are variables the left one
                // decides the type; an equality with no variable on either side raises an
                // exception.
                if (eqclause.Arguments[0] is Variable) var = eqclause.Arguments[0];
                else if (eqclause.Arguments[1] is Variable) var = eqclause.Arguments[1];
                else throw new System.Exception("Unacceptable path.");
                // The user table takes precedence; a variable found in neither table raises an
                // exception.
                if (usrSyms.ContainsKey(var)) return usrSyms[var];
                else if (cmplSyms.ContainsKey(var)) return SymbolTable.GetInstance().programTypeToTheoremProverType(cmplSyms[var]);
                else throw new System.Exception("Symbol table does not contain reference to key.");
            }
            return Types.Any;
        }
        Set<Unknown> eraseVers(List<Unknown> us)
        {
            // Building a set merges unknowns that differ only in version.
            return new HybridSet<Unknown>(us.ConvertAll(u => u.Erased()));
        }
        /// <summary>
        /// Each unknown still appears in the result because getMap adds the unknown itself to its
        /// facts; quantifiers and patterns are passed through unchanged.
        /// </summary>
        public ConjunctiveFact NonDestructiveInstantiateUsing(Map<Unknown, Set<Fact>> substMap)
        {
            CDomElem uqF = InstantiateUsing(uqFacts, substMap, true);
            List<Quantified> qF = new List<Quantified>();
            foreach (Quantified q in qFacts)
                qF.Add(new Quantified(q.GetQuantifiers, InstantiateUsing(q.GetAntecedent, substMap, true), InstantiateUsing(q.GetConsequent, substMap, true), q.GetPatterns));
            return new ConjunctiveFact(uqF, qF);
        }
        /// <summary>
        /// Unknowns are replaced entirely by their facts; an unknown mapped to an empty set raises
        /// an exception in getExprFromSetFact.
        /// </summary>
        public ConjunctiveFact InstantiateUsing(Map<Unknown, Set<Fact>> substMap)
        {
            CDomElem uqF = InstantiateUsing(uqFacts, substMap, false);
            List<Quantified> qF = new List<Quantified>();
            foreach (Quantified q in qFacts)
                qF.Add(new Quantified(q.GetQuantifiers, InstantiateUsing(q.GetAntecedent, substMap, false), InstantiateUsing(q.GetConsequent, substMap, false), q.GetPatterns));
            return new ConjunctiveFact(uqF, qF);
        }
        private CDomElem InstantiateUsing(CDomElem elem, Map<Unknown, Set<Fact>> substMap, bool retainUnknown)
        {
            List<Expr> originalExpr = ((GDCandUFSElement)elem).GetAtomicFacts(SaturationFlag.NoSaturation).ConvertAll<Expr>(
                    a => ((GDCandUFSAtomicElement)a).ToExpr());

            List<Expr> newExpr = new List<Expr>();
            // The map is built once per element and applied to every atom; one substituted atom
            // may yield several atoms.
            Map<Expr, Expr> map = getMap(substMap, retainUnknown);
            foreach (Expr e in originalExpr) newExpr.AddRange(substituted(e,map));

            return getGDCElement(newExpr);
        }
        private List<Expr> substituted(Expr e, Map<Expr, Expr> map)
        {
            Expr ret = ExprGetter.SubstituteVerExpr(e, map);

            // Atoms that remain a relation, an unknown relation or a boolean constant are kept as
            // a single fact.
            if (ret is RelationalCompoundExpression || ret is UnknownRelationalExpression || ret is ConstantExpr<bool>)
                return new List<Expr> { ret };
            else if (ret is BooleanCompoundExpression)
            {
                CompoundExpression ceRet = ret as CompoundExpression;
                // A negation is kept whole only around a single relation or unknown relation. A
                // conjunction is split into its arguments, e.g. u replaced by a<b && c=d yields
                // the two facts a<b and c=d, and each argument must be a relation or unknown
                // relation. Any other shape raises an exception.
                if (ceRet.Operator is NegationOperator && validRelnOrUnkReln(ceRet.Arguments[0])) return new List<Expr> { ret };
                else if (ceRet.Operator is AndOperator && ceRet.Arguments.TrueForAll(validRelnOrUnkReln)) return new List<Expr>(ceRet.Arguments);
                else throw new System.Exception("Not reachable");
            }
            else throw new System.Exception("Not reachable");
        }
        private bool validRelnOrUnkReln(Expr ee)
        {
            return ee is RelationalCompoundExpression || ee is UnknownRelationalExpression;
        }
        private CDomElem getGDCElement(List<Expr> newExpr)
        {
            List<GDCandUFSAtomicElement> li = new List<GDCandUFSAtomicElement>();
            GDCandUFSAtomicElement trueEl = null;
            foreach (Expr ee in newExpr)
            {
                GDCandUFSAtomicElement el = new GDCandUFSAtomicElement(ee);
                // A false atom makes the whole conjunction false, so the remaining atoms are
                // dropped.
                if (el.IsFalse()) return new GDCandUFSElement(el);
                else if (el.IsTrue())
                {
                    // True atoms add nothing to a conjunction and are kept only as a fallback, the
                    // last one seen winning.
                    trueEl = el;
                }
                else li.Add(el);
            }
            // For example [true, a<b] gives [a<b] and [true] gives [true]; an empty list has no
            // fallback and raises an exception.
            if (li.Count == 0)
            {
                if(trueEl == null) throw new System.Exception("Unexpected");
                li.Add(trueEl);
            }
            return new GDCandUFSElement(li);
        }
        private Map<Expr, Expr> getMap(Map<Unknown, Set<Fact>> substMap, bool retainUnknown)
        {
            Map<Expr, Expr> map = new Map<Expr,Expr>();
            foreach (Unknown unk in substMap.Keys)
            {
                Set<Fact> setF = substMap[unk];
                // Adding the unknown's own fact keeps the unknown inside what replaces it: u
                // mapped to {f} becomes the conjunction of f and u.
                if (retainUnknown)
                {
                    Set<Fact> unkSet = new HybridSet<Fact>();
                    unkSet.Add(Fact.GetFact(unk));
                    setF = setF | unkSet;
                }
                map.Add(unk, getExprFromSetFact(setF));
            }
            return map;
        }
        private Expr getExprFromSetFact(Set<Fact> setF)
        {
            // Predicate facts are converted with PredToExpr and all others with ToExpr.
            List<Expr> exprs = setF.ToList().ConvertAll<Expr>(f => (f.IsPred) ? f.PredToExpr() : f.ToExpr());
            // One fact is used as it stands and two or more become a single conjunction; an empty
            // set raises an exception, which cannot occur when the unknown itself was added.
            switch (exprs.Count)
            {
                case 0:
                    throw new System.Exception("No facts in set");
                case 1:
                    return exprs[0];
                default:
                    return ExpressionFactory.GetInstance().GetCompoundExpr(OperatorsFactory.GetInstance().AndOp, exprs);
            }
        }
    }
}
