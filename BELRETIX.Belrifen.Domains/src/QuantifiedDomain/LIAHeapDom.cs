/*
 * Represents one conjunction of heap facts over a linear-arithmetic base domain, held as three
 * lists: guarded (unquantified) facts, quantified facts and predicate facts, plus a record of
 * every unknown conjunct the facts mention. Elements start from a single top or bottom guarded
 * fact and grow through the Meet overloads. Each overload first drops the lone trivially-true
 * fact, so a fresh element does not keep a redundant true conjunct. applyNegatedStatement rewrites
 * all facts in place by substituting an assignment's right side for its target.
 * CreateUnknownUsingTemplate builds elements whose facts are unknown conjuncts numbered by
 * conjunct position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using static BELRETIX.Belrifen.ProgramDS.Utils;
using BELRETIX.Belrifen.Domains;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    using BELRETIX.Belrifen.ProgramDS;

    /// <summary>
    /// A disjunct representing a heap whose logic is expressible in the linear arithmetic logic
    /// </summary>
    public class LIAHeapDom : CompositeDomain
    {
        /// <summary>
        /// Base domain used to build, parse and test every fact. It is passed unchanged to every
        /// element derived from this one.
        /// </summary>
        private CDom Dom;
        private AbsElementParser parser;
        /// <summary>
        /// Quantified facts. isTriviallyTrue counts each one as true when its guard G is false or
        /// its body F is true in Dom.
        /// </summary>
        private List<QuantifiedFact> qFacts;
        /// <summary>
        /// Unquantified guarded facts. A fresh element holds exactly one, which is true or false.
        /// Meet(GuardedFact) with a false fact collapses the element back to a single false fact.
        /// </summary>
        private List<GuardedFact> uqFact;
        private List<PredicateFact> predFacts;
        /// <summary>
        /// Unknown conjuncts in order of registration. Meet(GuardedFact) skips ones already
        /// present. The quantified and predicate Meet overloads append without checking.
        /// </summary>
        private List<UnknownConjunct> containedUnknownConjuncts;
        /// <summary>
        /// Per-unknown data: a polarity, a string (the template's Regexp when built from a
        /// template) and a domain element. Meet(QuantifiedFact) stores the fact body's known part
        /// there. Dictionary.Add throws if an unknown is registered twice.
        /// </summary>
        private Dictionary<UnknownConjunct, Tuple<Polarity, string, CDomElem>> containedUnknownConjunctsData;

        public CDom DOM { get { return Dom; } }

        /// <summary>
        /// Wraps the live field lists rather than copies, so changes made through the returned
        /// TaggedFacts alter this element.
        /// </summary>
        public TaggedFacts AllFacts { get { return new TaggedFacts(qFacts, uqFact, predFacts); } }

        internal AbsElementParser Parser { get { return parser; } }



        public List<UnknownConjunct> Unknowns { get { return containedUnknownConjuncts; } }
        public Dictionary<UnknownConjunct, Tuple<Polarity, string, CDomElem>> UnknownData { get { return containedUnknownConjunctsData; } }


        /// <summary>
        /// Check whether the facts available are trivially true.
        /// </summary>
        /// <returns>True if every unquantified, quantified and predicate fact is trivially true</returns>
        public bool isTriviallyTrue
        {
            // An empty list passes TrueForAll, so an element with no facts at all counts as
            // trivially true. Each Meet overload tests this before adding a fact and, if it holds,
            // discards the existing guarded facts.
            get
            {
                var uq = uqFact.TrueForAll(gf => gf.IsTrue);
                var q = qFacts.TrueForAll(qf => qf.G.IsFalse(Dom) || qf.F.IsTrue(Dom));
                var p = predFacts.TrueForAll(pf => pf.IsTrue(Dom));
                return q && uq && p;
            }
        }

        /// <summary>
        /// Initialize the Quantified disjunct with the alphaCoeffs domain and the path condition.
        /// </summary>
        /// <param name="dom">The alphaCoeffs domain.</param>
        public LIAHeapDom(CDom dom, bool topOrBot)
        {
            // The single starting guarded fact is built from topOrBot, so true gives a top element
            // and false gives a bottom element.
            this.Dom = dom;
            this.parser = new AbsElementParser(Dom.Parse);
            this.uqFact = new List<GuardedFact>();
            this.qFacts = new List<QuantifiedFact>();
            this.predFacts = new List<PredicateFact>();
            containedUnknownConjuncts = new List<UnknownConjunct>();
            containedUnknownConjunctsData = new Dictionary<UnknownConjunct, Tuple<Polarity, string, CDomElem>>();
            uqFact.Add(new GuardedFact(Dom, topOrBot));
        }

        /// <summary>
        /// The fact lists may be null and are then left empty. The unknown list and dictionary are
        /// copied into new containers, but their entries are shared with the caller's.
        /// </summary>
        private LIAHeapDom(CDom dom, List<GuardedFact> uqElem, List<QuantifiedFact> qElems, List<PredicateFact> pElems, List<UnknownConjunct> UCs, Dictionary<UnknownConjunct, Tuple<Polarity, string, CDomElem>> UCsData)
        {
            this.Dom = dom;
            this.parser = new AbsElementParser(Dom.Parse);
            this.uqFact = new List<GuardedFact>();
            this.qFacts = new List<QuantifiedFact>();
            this.predFacts = new List<PredicateFact>();
            if (uqElem != null) uqFact.AddRange(uqElem);
            if (qElems != null) qFacts.AddRange(qElems);
            if (pElems != null) predFacts.AddRange(pElems);
            containedUnknownConjuncts = new List<UnknownConjunct>(UCs);
            containedUnknownConjunctsData = new Dictionary<UnknownConjunct, Tuple<Polarity, string, CDomElem>>(UCsData);
        }


        /// <summary>
        /// Parse a string representation into a heap element
        /// </summary>
        /// <param name="s">String representation of a heap. Needs to conform to the normal programming convention</param>
        /// <returns>A QuantifiedDomain element</returns>
        public CompositeDomain Parse(string s, int prgLoc, int disjLoc, int cnjLoc)
        {
            // Exactly one of three shapes is produced. A quantified fact or a predicate fact is
            // each paired with a top guarded fact. Any other string is handed to Parser and
            // becomes a single guarded fact. The lists left null are treated as empty by the
            // private constructor.
            List<GuardedFact> gfList;
            List<QuantifiedFact> qfList;
            List<PredicateFact> pfList;
            if (QuantifiedFact.IsQuantifiedFact(s))
            {
                //There is only a quantified fact without any unquantified facts
                gfList = new List<GuardedFact>();
                qfList = new List<QuantifiedFact>();
                pfList = null;
                gfList.Add(new GuardedFact(Dom, Dom.GetTop()));
                qfList.Add(QuantifiedFact.ParseQuantified(Parser, s, prgLoc, disjLoc, cnjLoc));
            }
            else if (PredicateFact.IsPredicateFact(s))
            {
                //there is only a predicated fact without any unquantfied or quantfied facts
                qfList = null;
                gfList = new List<GuardedFact>();
                pfList = new List<PredicateFact>();
                gfList.Add(new GuardedFact(Dom, Dom.GetTop()));
                pfList.Add(PredicateFact.ParsePredicated(Dom, Parser, s, prgLoc, disjLoc, cnjLoc));            
            }
            else
            {
                qfList = null;
                pfList = null;
                gfList = new List<GuardedFact>();
                gfList.Add(new GuardedFact(Dom, Parser(s)));
            }
            // Debug.Assert is evaluated only in debug builds, so in release builds any prgLoc is
            // accepted here.
            Debug.Assert(prgLoc == -1);
            // A parsed element always starts with no registered unknowns, even if the parsed text
            // contains them.
            return new LIAHeapDom(Dom, gfList, qfList, pfList, new List<UnknownConjunct>(), new Dictionary<UnknownConjunct, Tuple<Polarity, string, CDomElem>>());
        }

        /// <summary>
        /// Makes a copy of the element. This copy is obtained by calling GetCopy on every element it contains
        /// </summary>
        /// <returns>Returns a deep copy of this element</returns>
        public CompositeDomain Clone()
        {
            // Each fact is copied through its own GetCopy or Clone. The unknown bookkeeping is
            // passed to the private constructor, which copies the containers but not the tuples.
            List<GuardedFact> copyList = new List<GuardedFact>();
            List<QuantifiedFact> qfList = new List<QuantifiedFact>();
            List<PredicateFact> pfList = new List<PredicateFact>();
            foreach (GuardedFact gf in uqFact)
                copyList.Add(gf.GetCopy());
            foreach (QuantifiedFact qf in qFacts)
                qfList.Add(qf.Clone());
            foreach (PredicateFact pf in predFacts)
                pfList.Add(pf.Clone());
            return new LIAHeapDom(Dom, copyList, qfList, pfList, this.containedUnknownConjuncts, this.containedUnknownConjunctsData);
        }

        /// <summary>
        /// Clones the Element. All the unknown conjuncts are replaced based on the bijection passed in.
        /// </summary>
        /// <param name="b">The dictionary mapping unknown conjuncts to replace, and what to replace them with</param>
        /// <returns>A deep copy of this element with the unknown conjunct substitutions</returns>
        public CompositeDomain Clone(Bijection<UnknownConjunct, UnknownConjunct> b)
        {
            // Same as Clone(), except each fact copy receives the bijection b so its unknowns are
            // renamed.
            List<GuardedFact> copyList = new List<GuardedFact>();
            List<QuantifiedFact> qfList = new List<QuantifiedFact>();
            List<PredicateFact> pfList = new List<PredicateFact>();
            foreach (GuardedFact gf in uqFact)
                copyList.Add(gf.GetCopy(b));
            foreach (QuantifiedFact qf in qFacts)
                qfList.Add(qf.Clone(b));
            foreach (PredicateFact pf in predFacts)
                pfList.Add(pf.Clone(b));
            // The unknown bookkeeping is renamed through the bijection as the facts are.
            List<UnknownConjunct> ucList = containedUnknownConjuncts.ConvertAll(uc => b.ContainsFwdKey(uc) ? b.LookupFwd(uc) : uc);
            // Keys not in b keep their name. If two old keys map to the same new unknown,
            // Dictionary.Add throws.
            Dictionary<UnknownConjunct, Tuple<Polarity, string, CDomElem>> ucData = new Dictionary<UnknownConjunct, Tuple<Polarity, string, CDomElem>>();
            foreach (UnknownConjunct uc in containedUnknownConjunctsData.Keys)
                ucData.Add(b.ContainsFwdKey(uc) ? b.LookupFwd(uc) : uc, containedUnknownConjunctsData[uc]);
            return new LIAHeapDom(Dom, copyList, qfList, pfList, ucList, ucData);
        }


        /// <summary>
        /// Computes the meet with the element passed in
        /// </summary>
        /// <param name="elem">a Quantified element to be met with</param>

        public void Meet(CompositeDomain elem)
        {
            // The type test makes the 'as' cast below non-null.
            if (!(elem is LIAHeapDom))
                throw new Exception("Can only perform a meet with Quantified element");
            // A lone true guarded fact is removed, which can leave all three lists empty until
            // elem's facts arrive.
            if (qFacts.Count == 0 && predFacts.Count == 0 && uqFact.Count == 1 && uqFact[0].IsTrue)
                uqFact.RemoveAt(0);

            // A lone false fact means this element is already bottom, and meeting cannot change
            // it.
            if (qFacts.Count == 0 && predFacts.Count == 0 && uqFact.Count == 1 && uqFact[0].IsFalse)
                return;

            LIAHeapDom it = elem as LIAHeapDom;

            // Unknowns from elem are copied wholesale only when elem has quantified or predicate
            // facts. Unknowns held only in elem's guarded facts are registered by
            // Meet(GuardedFact) below, with Positive polarity and no data.
            if (it.qFacts.Count != 0 || it.predFacts.Count != 0)
            {
                containedUnknownConjuncts.AddRange(it.containedUnknownConjuncts);
                foreach (UnknownConjunct uc in it.UnknownData.Keys)
                    containedUnknownConjunctsData.Add(uc, it.UnknownData[uc]);
                predFacts.AddRange(it.predFacts);
                foreach (QuantifiedFact qf in it.qFacts)
                    qFacts.Add(qf);
            }

            foreach (GuardedFact gf in it.uqFact)
                Meet(gf);
        }

        /// <summary>
        /// Used as the typing callback for classifyDerefs. The symbol table's out results (name,
        /// type map, type) are discarded and only the typability answer is returned.
        /// </summary>
        public bool typeExists(Expr e)
        {
            ProgramType t;
            Dictionary<Expr, ProgramType> typeMap;
            Expr name;
            return SymbolTable.GetInstance().isTypable(e, out name, out typeMap, out t);
        }

        /// <summary>
        /// Meet this element with the IPredicate passed in.
        /// </summary>
        /// <param name="iPred">The predicate to meet this with.</param>
        /// <param name="positive">If true, <c>iPred</c> is a positive predicate. If false, <c>iPred</c> is negated.</param>
        public void Meet(IPredicate iPred, bool positive)
        {
            // The predicate's expression is normalised in three steps: cleanupMult, then
            // classifyDerefs using typeExists, then conversion of dereferences into array reads.
            // Only after that is it negated when positive is false.
            Expr freshVariableAsNeeded = QuantifiedCG.cleanupMult(iPred.AsExpr);
            Expr typedExpr = ExprGetter.classifyDerefs(freshVariableAsNeeded, typeExists);
            freshVariableAsNeeded = ExprGetter.changeDerefToArrayRead(typedExpr);
            if (!positive)
                freshVariableAsNeeded = ExpressionFactory.GetInstance().GetCompoundExpr(OperatorsFactory.GetInstance().NegOp, freshVariableAsNeeded);
            // The expression is posted onto the base domain's top element and wrapped as a guarded
            // fact. This path registers no unknown conjuncts.
            IAbstractElement p = Dom.GetTop().PostPredicate(freshVariableAsNeeded.AsPredicate);
            GuardedFact gf = new GuardedFact(Dom, new GDCandUFSElement(p));
            if (isTriviallyTrue)
                uqFact = new List<GuardedFact>();
            uqFact.Add(gf);
        }

        /// <summary>
        /// Meet this element with the existential fact passed in.
        /// </summary>
        /// <param name="qf">The existential fact to meet this with.</param>
        public void Meet(QuantifiedFact qf)
        {
            // Every unknown of qf is recorded with Negative polarity and qf.F.Known as its data,
            // unlike guarded facts, which get Positive and null.
            if (isTriviallyTrue)
                uqFact = new List<GuardedFact>();
            qFacts.Add(qf);
            containedUnknownConjuncts.AddRange(qf.Unknowns);
            foreach (UnknownConjunct uc in qf.Unknowns)
                containedUnknownConjunctsData.Add(uc, new Tuple<Polarity, string, CDomElem>(Polarity.Negative, null, qf.F.Known));

        }

        /// <summary>
        /// Meet with the guarded fact passed case
        /// </summary>
        public void Meet(GuardedFact gf)
        {
            // A true fact adds nothing to a conjunction.
            if (gf.IsTrue)
                return;

            //turn it into false
            if (gf.IsFalse)
            {
                // Meeting with false yields bottom: all three fact lists are replaced by one false
                // guarded fact. The unknown bookkeeping is left as it was.
                uqFact = new List<GuardedFact>();
                qFacts = new List<QuantifiedFact>();
                predFacts = new List<PredicateFact>();
                uqFact.Add(new GuardedFact(Dom, false));
                return;
            }

            if (isTriviallyTrue)
                uqFact = new List<GuardedFact>();
            uqFact.Add(gf);
            //maintain the unknown consts
            foreach (UnknownConjunct uc in gf.Unknowns)
            {
                if (containedUnknownConjuncts.Contains(uc)) continue;
                containedUnknownConjuncts.Add(uc);
                containedUnknownConjunctsData.Add(uc, new Tuple<Polarity, string, CDomElem>(Polarity.Positive, null, null));
            }
        }

        /// <summary>
        /// Meet with the predicate fact <c>pf</c>.
        /// </summary>
        /// <param name="pf">The predicate fact to be met with <c>this</c>.</param>
        public void Meet(PredicateFact pf)
        {
            // The polarity recorded for each unknown is read from pf's own Polarity map, keyed by
            // that unknown.
            if (isTriviallyTrue)
                uqFact = new List<GuardedFact>();
            predFacts.Add(pf);
            containedUnknownConjuncts.AddRange(pf.Unknowns);
            foreach (UnknownConjunct uc in pf.Unknowns)
                containedUnknownConjunctsData.Add(uc, new Tuple<Polarity, string, CDomElem>(pf.Polarity[uc], null, null));

        }

        /// <summary>
        /// Performs an inplace substitution for the statment of form <c>abstract store[x=e]</c>.
        /// </summary>
        public void applyNegatedStatement(Statement stmt)
        {
            // Only assignments are handled. For x = e, every fact F is rewritten to F[e/x], which
            // is the order the caller's negated-statement processing relies on. The right side's
            // dereferences are first turned into array reads so they match the facts' form.
            if (!stmt.IsAssignmentStmt)
                throw new Exception("Unexpected statement");
            AssignmentStatement assignment = stmt.AsAssignmentStmt;
            Expr RHS = ExprGetter.changeDerefToArrayRead(assignment.RValue);
           
            if (assignment.LValue is Variable)
            {
                Expr lhsVar = assignment.LValue as Expr;
                // New lists are built and swapped in only after every fact is rewritten. A
                // substitution that throws partway leaves this element's facts unchanged.
                List<QuantifiedFact> newFacts = new List<QuantifiedFact>();
                List<GuardedFact> newUnquantFacts = new List<GuardedFact>();
                List<PredicateFact> newPredFacts = new List<PredicateFact>();
                foreach (GuardedFact gf in uqFact)
                    newUnquantFacts.Add(substituteVar(gf, lhsVar, RHS));
                foreach (QuantifiedFact qf in qFacts)
                    newFacts.Add(substituteVar(qf, lhsVar, RHS));
                foreach (PredicateFact pf in predFacts)
                    newPredFacts.Add(substituteVar(pf, lhsVar, RHS));
                uqFact = newUnquantFacts;
                qFacts = newFacts;
                predFacts = newPredFacts;
            }
            else if (assignment.LValue is DerefExpression || assignment.LValue is MemoryAccessExpression)
            {
                Expr array, index;
                getArrayAndIndex(assignment.LValue as CompoundExpression, out array, out index);
                List<GuardedFact> newUQFacts = new List<GuardedFact>();
                List<QuantifiedFact> newFacts = new List<QuantifiedFact>();
                List<PredicateFact> newPreds = new List<PredicateFact>();
                ExpressionFactory ef = ExpressionFactory.GetInstance();
                OperatorsFactory df = OperatorsFactory.GetInstance();
                //First substitute the array with a fresh variable, which is then replaced by the array write
                Expr arraySub = ef.GetFreshVariable();
                //If we have a deref, the write will be an array write
                MemoryAccessExpression write = ef.GetCompoundExpr(df.ArrayWriteOp, array, index, RHS) as MemoryAccessExpression;
                foreach (GuardedFact gf in uqFact)
                    newUQFacts.AddRange(substituteArr(substituteVar(gf, array, arraySub), arraySub as Variable, write));
                foreach (QuantifiedFact qf in qFacts)
                    newFacts.AddRange(substituteArr(substituteVar(qf, array, arraySub), arraySub as Variable, write));
                foreach (PredicateFact pf in predFacts)
                    newPreds.AddRange(substituteArr(substituteVar(pf, array, arraySub), arraySub as Variable, write));
                uqFact = newUQFacts;
                qFacts = newFacts;
                predFacts = newPreds;
            }
            else
                throw new Exception("Something other than a Variable or Array is being assigned to:" + stmt);
        }

        private void getArrayAndIndex(CompoundExpression lhs, out Expr array, out Expr index)
        {
            // A dereference must have the shape *(base + offset). The base becomes the array and
            // the offset becomes the index, each with inner dereferences turned into array reads.
            if (lhs is DerefExpression)
            {
                CompoundExpression offset = lhs.Arguments[0] as CompoundExpression;
                Debug.Assert(lhs.Operator is PointerDereferenceOperator, "Not a proper deref");
                Debug.Assert(offset.Operator is AdditionOperator, "Not an array offset");
                array = ExprGetter.changeDerefToArrayRead(offset.Arguments[0]);
                index = ExprGetter.changeDerefToArrayRead(offset.Arguments[1]);
            }
            else if (lhs is MemoryAccessExpression)
            {
                // A memory access must reduce to an array read. Its two arguments are taken as
                // array and index, and any other shape throws.
                Expr read = ExprGetter.changeDerefToArrayRead(lhs);
                if (!(read is CompoundExpression) || !((read as CompoundExpression).Operator is ArrayReadOperator))
                    throw new Exception("Could not parse");
                array = (read as CompoundExpression).Arguments[0];
                index = (read as CompoundExpression).Arguments[1];
            }
            else
                throw new Exception("Unexpected Expression");
        }

        /// <summary>
        /// Substitutes every occurence of an Expr in the bottom level with an expr.
        /// </summary>
        internal GuardedFact substituteVar(GuardedFact gf, Expr x, Expr e)
        {
            if(!(x is Variable) && !(x is MemoryAccessExpression))
                throw new Exception("only variables or field accesses allowed here");
            // Guard and fact are rewritten independently and rebuilt into a new guarded fact over
            // the same Dom.
            return new GuardedFact(Dom, substituteVar(gf.G, x, e), substituteVar(gf.F, x, e));
        }

        internal QuantifiedFact substituteVar(QuantifiedFact f, Expr x, Expr rhs)
        {
            if (!(x is Variable))
                throw new Exception("only variables allowed here");
            // Despite the local names, lhsVar holds the variables of the replacement rhs and
            // rhsVar holds those of the substituted x. The replacement may not mention x.
            List<Variable> lhsVar = ExprGetter.GetVariables(rhs);
            List<Variable> rhsVar = ExprGetter.GetVariables(x);

            if (ListUtils.ListIntersect(lhsVar, rhsVar).Count != 0)
                throw new Exception("Variable appears on both lhs and rhs");
            // A replacement variable that is also a quantified variable in f.K would be captured
            // by the quantifier, so this case throws. The loop below repeats the same test with a
            // message naming the replacement.
            if (ListUtils.ListIntersect(lhsVar, f.K).Count != 0)
                throw new Exception("Variable being substituted is bound (as being quantifying variable)");

            foreach (Variable v in f.K)
                if (lhsVar.Contains(v))
                    throw new Exception("A variable exists in the substitutee [" + rhs + "] that will end up being bound.");
            QuantifiedAtom G = substituteVar(f.G, x, rhs);
            QuantifiedAtom F = substituteVar(f.F, x, rhs);

            // The quantified-variable list is copied so the new fact does not share it with f.
            return new QuantifiedFact(new List<Variable>(f.K), G, F);
        }

        internal PredicateFact substituteVar(PredicateFact p, Expr x, Expr e)
        {
            if (!(x is Variable))
                throw new Exception("only variables allowed here");
            return p.ApplyToEachAtom(substituteVarWrapper, x, e);
        }

        /// <summary>
        /// Adapts substituteVar to the params-array callback shape that
        /// PredicateFact.ApplyToEachAtom expects. It requires exactly two Expr arguments: the
        /// variable, then its replacement.
        /// </summary>
        internal QuantifiedAtom substituteVarWrapper(QuantifiedAtom f, params Object[] args)
        {
            if (args.Length != 2 || !(args[0] is Expr) || !(args[1] is Expr))
                throw new Exception("Incorrect parameters");
            return substituteVar(f, args[0] as Expr, args[1] as Expr);
        }
        internal QuantifiedAtom substituteVar(QuantifiedAtom f, Expr x, Expr e)
        {
            if (!(x is Variable))
                throw new Exception("only variables allowed here");

            // The rewrite of the atom itself is delegated to QuantifiedAtom.ApplySubstitution.
            return f.ApplySubstitution(x, e);
        }

        /// <summary>
        /// Builds the binary expression a op b and returns it as a predicate. EqualityPredicate and
        /// DisequalityPredicate fix op to = and ≠.
        /// </summary>
        private IPredicate EqOrDisPredicate(Expr a, Expr b, Operator op)
        {
            return ExpressionFactory.GetInstance().GetCompoundExpr(op, a, b).AsPredicate;
        }

        private IPredicate EqualityPredicate(Expr a, Expr b)
        {
            return EqOrDisPredicate(a, b, OperatorsFactory.GetInstance().EqualsOp);
        }

        private IPredicate DisequalityPredicate(Expr a, Expr b)
        {
            return EqOrDisPredicate(a, b, OperatorsFactory.GetInstance().NotEqualsOp);
        }

        /// <summary>
        /// For guarded and predicate facts, an array substitution is an ordinary variable
        /// substitution, returned as a one-element list.
        /// </summary>
        private List<GuardedFact> substituteArr(GuardedFact gf, Variable array, Expr write)
        {
            return new List<GuardedFact>() { substituteVar(gf, array, write) };
        }

        private List<PredicateFact> substituteArr(PredicateFact pf, Variable array, Expr write)
        {
            return new List<PredicateFact>() { substituteVar(pf, array, write) };
        }

        private List<QuantifiedFact> substituteArr(QuantifiedFact qf, Variable array, Expr write)
        {
            // The array and every variable of the write term must stay free. If any is a bound
            // variable of qf, substitution would capture it, so this throws.
            if(qf.K.Contains(array) || ExprGetter.GetVariables(write).Exists(qf.K.Contains))
                throw new Exception("This substitution will result in an external variable being bound.");
            return new List<QuantifiedFact>() { substituteVar(qf, array, write) };
        }


        public List<BaseElement> GetBaseElements()
        {
            // Only guarded facts can be returned. Trivially-true ones are filtered out, so a top
            // element yields an empty list.
            if (qFacts.Count != 0 || predFacts.Count != 0)
                throw new Exception("Cannot return quantified or predicated BaseElements.");
            var uqCopy = new List<BaseElement>();
            uqFact.ForEach(gf => { if (!gf.IsTrue) uqCopy.Add(gf); });
            return uqCopy;
        }

        public void Meet(BaseElement elem)
        {
            if (!(elem is GuardedFact))
                throw new Exception("Unimplemented: Something other than a guarded fact is not expected on this path.");
            this.Meet((GuardedFact)elem);
        }

        /// <summary>
        /// This test is syntactic: it is true only if some guarded fact is itself the false fact.
        /// It does not search for contradictions between facts.
        /// </summary>
        public bool TriviallyImpliesFalse()
        {
            if (qFacts.Count != 0 || predFacts.Count != 0)
                throw new Exception("Cannot check implication for quantified facts");
            foreach (var fact in uqFact)
                if (fact.IsFalse)
                    return true;
            return false;
        }

        public DisjunctElement Wrapper
        {
            // Each access creates a new QuantifiedDisjunct around this same element, with null as
            // the second argument.
            get { return new QuantifiedDisjunct(this, null); }
        }

        public CompositeDomain CreateUnknownUsingTemplate(List<TemplateParameters> Templates, int prgLoc, int disjLoc)
        {
            // The local qFacts shadows the field, so the element built here never touches this
            // element's facts.
            List<GuardedFact> uqFacts = new List<GuardedFact>();
            List<QuantifiedFact> qFacts = new List<QuantifiedFact>();
            List<PredicateFact> pFacts = new List<PredicateFact>();
            List<UnknownConjunct> ucs = new List<UnknownConjunct>();
            Dictionary<UnknownConjunct, Tuple<Polarity, string, CDomElem>> ucsD = new Dictionary<UnknownConjunct, Tuple<Polarity, string, CDomElem>>();
            // ucc numbers the unknowns in creation order through the ref counter: the unquantified
            // one first, then each null predicate slot, then one per quantified template. Example:
            // one unquantified template, a predicate template [null, e, null] and one quantified
            // template give conjunct numbers 0, 1, 2 and 3.
            int ucc = 0;
            UnknownConjunct uc;
            List<TemplateParameters> uqTemps = new List<TemplateParameters>();
            List<TemplateParameters> qTemps = new List<TemplateParameters>();
            List<TemplateParameters> pTemps = new List<TemplateParameters>();
            foreach (TemplateParameters tp in Templates)
            {
                switch (tp.GetType)
                {
                    case TemplateParameters.Type.Unquantified:
                        uqTemps.Add(tp);
                        break;
                    case TemplateParameters.Type.Quantified:
                        qTemps.Add(tp);
                        break;
                    case TemplateParameters.Type.Predicated:
                        pTemps.Add(tp);
                        break;
                    default:
                        throw new Exception("Unreachable");
                }
            }
            if (uqTemps.Count != 0)
            {
                // At most one unquantified template is accepted. With none, the element has no
                // guarded facts and is trivially true in that part.
                if (uqTemps.Count != 1)
                    throw new Exception("There is no need to have more than one unquantified template");
                TemplateParameters t = uqTemps[0];
                uc = getNextUnknownConjunct(t.Vars, t.Coeffs, prgLoc, disjLoc, ref ucc);
                uqFacts.Add(new GuardedFact(Dom, new QuantifiedAtom(uc)));
                ucs.Add(uc);
                ucsD.Add(uc, new Tuple<Polarity, string, CDomElem>(t.Polarity, t.Regexp, null));
            }
            foreach (TemplateParameters t in pTemps)
            {
                List<QuantifiedAtom> preds = new List<QuantifiedAtom>();
                Dictionary<UnknownConjunct, Polarity> p = new Dictionary<UnknownConjunct, Polarity>();
                foreach (CDomElem e in t.PredicateTemplates)
                {
                    // A null predicate-template entry marks a slot to fill with a fresh unknown,
                    // which is recorded with the template's polarity. A non-null entry is kept as
                    // a fixed atom.
                    if (e == null)
                    {
                        uc = getNextUnknownConjunct(t.Vars, t.Coeffs, prgLoc, disjLoc, ref ucc);
                        preds.Add(new QuantifiedAtom(uc));
                        ucs.Add(uc);
                        ucsD.Add(uc, new Tuple<Polarity, string, CDomElem>(t.Polarity, t.Regexp, null));
                        p.Add(uc, t.Polarity);
                    }
                    else
                    {
                        preds.Add(new QuantifiedAtom(e));
                    }
                }
                pFacts.Add(PredicateFact.InstantiateFact(Dom, preds, p));
            }
            foreach (TemplateParameters t in qTemps)
            {
                // The template's quantified element is paired with a fresh unknown over the
                // template's quantified variables. That element is also stored as the unknown's
                // data.
                CDomElem Q = t.QuantifiedTemplate;
                QuantifiedAtom G = new QuantifiedAtom(Q);
                uc = getNextUnknownConjunct(t.Vars, t.Coeffs, prgLoc, disjLoc, ref ucc);
                QuantifiedAtom F = new QuantifiedAtom(uc);
                ucs.Add(uc);
                ucsD.Add(uc, new Tuple<Polarity, string, CDomElem>(t.Polarity, t.Regexp, Q));
                qFacts.Add(new QuantifiedFact(t.QuantifiedVars, F, G));
            }
            return new LIAHeapDom(Dom, uqFacts, qFacts, pFacts, ucs, ucsD);
        }

        private UnknownConjunct getNextUnknownConjunct(List<Variable> vars, Dictionary<Variable, int> coeffs, int prgLoc, int disjLoc, ref int cnjLoc)
        {
            // Post-increment: the unknown gets the current counter value, and the caller's counter
            // advances by one.
            return new UnknownConjunct(vars, coeffs, prgLoc, disjLoc, cnjLoc++, false);
        }

        public CompositeDomain mapExprArraysToTheoremProverArrays()
        {
            // Starts from top. The first Meet finds it trivially true and discards the starting
            // fact, so only the sanitized facts remain.
            LIAHeapDom newLIADom = new LIAHeapDom(DOM,true);
            foreach(GuardedFact gf in uqFact)
                newLIADom.Meet(new GuardedFact(DOM, sanitizeArrays(gf.G), sanitizeArrays(gf.F)));
            foreach(QuantifiedFact qf in qFacts)
                newLIADom.Meet(new QuantifiedFact(qf.K, sanitizeArrays(qf.G), sanitizeArrays(qf.F)));
            foreach (PredicateFact pf in predFacts)
                newLIADom.Meet(pf.ApplyToEachAtom(sanitizeArraysWrapper));
            // The bookkeeping filled in by the Meets above is replaced by copies of this
            // element's, keeping the original order and data tuples.
            newLIADom.containedUnknownConjunctsData = new Dictionary<UnknownConjunct,Tuple<Polarity,string,CDomElem>>(this.containedUnknownConjunctsData);
            newLIADom.containedUnknownConjuncts = new List<UnknownConjunct>(this.containedUnknownConjuncts);
            return newLIADom;
        }

        private QuantifiedAtom sanitizeArraysWrapper(QuantifiedAtom qAtom, params Object[] args )
        {
            // This wrapper takes no extra arguments, and any supplied through ApplyToEachAtom
            // cause a throw.
            if (args == null || args.Length != 0)
                throw new Exception();
            return sanitizeArrays(qAtom);
        }

        private QuantifiedAtom sanitizeArrays(QuantifiedAtom qAtom)
        {
            return AbstractElementUtils.sanitizeArrays(DOM, qAtom);
        }

        /// <summary>
        /// A plain grouping of the three fact lists. It holds whatever list references it is given.
        /// </summary>
        public class TaggedFacts
        {
            public List<QuantifiedFact> Quantified;
            public List<GuardedFact> Unquantified;
            public List<PredicateFact> Predicated;
            public TaggedFacts (List<QuantifiedFact> q, List<GuardedFact> g, List<PredicateFact> p)
            {
                Predicated = p;
                Quantified = q; Unquantified = g;
            }

        }


        public bool ImpliesFalse()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public bool SyntacticallyEquals(CompositeDomain constr)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void applyNegatedStatements(List<Statement> stmts)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        /// <summary>
        /// Facts print in order quantified, predicate, guarded, each parenthesised. "(empty)"
        /// appears only when all three lists are empty.
        /// </summary>
        public override string ToString()
        {
            string s = "";
            foreach (QuantifiedFact qfs in qFacts)
                s += "(" + qfs + ")";
            foreach (PredicateFact pfs in predFacts)
                s += "(" + pfs + ")";
            foreach (GuardedFact ufs in uqFact)
                s += "(" + ufs + ")";
            if (s == "")
                return "(empty)";
            return s;
        }
    }

}
