/*
 * Represents an abstract-domain element as a conjunction of relational atoms, and implements meet,
 * implication, substitution, variable elimination and parsing over it. The empty conjunction
 * (True) and the contradiction (False) are each stored as a list holding one trivial atom, and the
 * other operations test for these two cases before doing real work. Implication and satisfiability
 * questions are sent to the Z3 prover singleton. Variable elimination relies on saturation, which
 * builds every pairwise relation between the element's literals, keeps those the prover proves
 * implied, and then reduces the kept set back to its strongest facts. Operations return new
 * elements and leave the receiver's list unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;
using static BELRETIX.Belrifen.ProgramDS.Utils;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{    
    public class GDCandUFSElement : CDomElem, IAbstractElement
    {
        public const bool SaturationHandlesCommutativity = true;
        
        /// <summary>
        /// Copy constructor: it throws unless initFact is a GDCandUFSElement, then takes the list
        /// of a deep copy made by GetCopy, so the new element shares no list or atom objects with
        /// initFact.
        /// </summary>
        public GDCandUFSElement(IAbstractElement initFact)
        {
            if (!(initFact is GDCandUFSElement))
                throw new Exception("Unexpected instantiation of IAbstractElement encountered");
            GDCandUFSElement clonedInitFact = (GDCandUFSElement)((GDCandUFSElement)initFact).GetCopy();
            this.atomicFacts = clonedInitFact.atomicFacts;
        }

        /// <summary>
        /// Keeps the given list reference as it is, so the caller's list becomes this element's
        /// state; no triviality check is done here, only later in GetAtomicFacts.
        /// </summary>
        public GDCandUFSElement(List<GDCandUFSAtomicElement> atoms)
        {
            atomicFacts = atoms;
        }
        
        public GDCandUFSElement(GDCandUFSAtomicElement atom)
        {
            atomicFacts = new List<GDCandUFSAtomicElement>();
            atomicFacts.Add(atom);
        }

        #region Implementing IAbstractElement
        /// <summary>
        /// Uses only left and right, not this. Because &amp;&amp; binds tighter than ||, the
        /// shortcut fires when left is False, or when both are True; every other case, including
        /// right False, goes to the prover. Both casts throw if either argument is another CDomElem
        /// type.
        /// </summary>
        public bool Implies(CDomElem left, CDomElem right)
        {
            // Check if left is the False element, or both are the universe 
            if(((GDCandUFSElement)left).IsFalse() ||
               ((GDCandUFSElement)left).IsTrue() && ((GDCandUFSElement)right).IsTrue())
                return true;

            return Z3TheoremProver.GetInstance().CheckImplication(left, right);
        }

        /// <summary>
        /// Conjoins by copying oldElem and folding each unsaturated atom of addElem through
        /// addAtom, which returns a fresh element on each step. So a False atom in addElem
        /// collapses the result, and True atoms leave it unchanged.
        /// </summary>
        public CDomElem Meet(CDomElem oldElem, CDomElem addElem)
        {            
            CDomElem temp = (CDomElem)oldElem.GetCopy();
            foreach (IAtomicFact atom in addElem.GetAtomicFacts(SaturationFlag.NoSaturation))
            {
                temp = ((GDCandUFSElement)temp).addAtom((GDCandUFSAtomicElement)atom);
            }
            return temp;
        }
        /// <summary>
        /// The predicate is parsed as a single atom, so a predicate whose expression is a
        /// conjunction is not split here; the result is a new element and this one is unchanged.
        /// </summary>
        public CDomElem PostPredicate(IPredicate additionalPred)
        {
            return addAtom(GDCandUFSAtomicElement.ParseExpr(additionalPred.AsExpr));
        }
        #endregion

        #region Implementation support methods

        /// <summary>
        /// The order of checks matters: a False receiver stays False whatever the atom; a True
        /// receiver is replaced by the atom; a True atom changes nothing; a False atom makes the
        /// result False. Only a nontrivial atom added to a nontrivial element reaches the append.
        /// No duplicate check is made, so adding an atom already present lists it twice.
        /// </summary>
        private CDomElem addAtom(GDCandUFSAtomicElement atom)
        {            
            List<GDCandUFSAtomicElement> temp = new List<GDCandUFSAtomicElement>(atomicFacts);
            
            if (IsFalse()) return new GDCandUFSElement(temp);
            else if (IsTrue() && !atom.IsTrue()) return new GDCandUFSElement(atom);
            else if (atom.IsTrue()) return new GDCandUFSElement(temp);
            else if (atom.IsFalse()) return new GDCandUFSElement(atom);
            
            temp.Add(atom);
            // factIsImplied tests this element, whose list does not yet hold the new atom, against
            // False; if the prover proves that, the result is the single False atom instead of the
            // longer list.
            if (factIsImplied((GDCandUFSAtomicElement)AbstractElementUtils.GetFalse()))
                return new GDCandUFSElement((GDCandUFSAtomicElement)AbstractElementUtils.GetFalse());

            return new GDCandUFSElement(temp);
        }        

        /// <summary>
        /// A single fact is returned as a copy even if it is True or False. For longer lists, True
        /// facts are dropped, the first False collapses the list to that one False, and an all-True
        /// list becomes a single True. Example: [True, x&lt;y, False] gives [False]; [True, True]
        /// gives [True]; [True, x&lt;y] gives [x&lt;y].
        /// </summary>
        private List<IAtomicFact> cleanseTrivial(List<IAtomicFact> saturatedFacts)
        {
            if (saturatedFacts.Count == 1)
                return new List<IAtomicFact>(saturatedFacts);

            List<IAtomicFact> atoms = new List<IAtomicFact>();

            foreach (IAtomicFact fact in saturatedFacts)
            {
                CDomAtomicFact cdomFact = (CDomAtomicFact)fact;
                if (cdomFact.IsTrue())
                {
                    continue;
                }
                if (cdomFact.IsFalse())
                {
                    atoms = new List<IAtomicFact>();
                    atoms.Add(fact);
                    return atoms;
                }
                atoms.Add(fact);
            }
            if (atoms.Count == 0)
                atoms.Add(AbstractElementUtils.GetTrue());
            return atoms;
        }
        /// <summary>
        /// Only a one-atom list counts as False; an unsatisfiable list of several atoms is not
        /// detected here, only by the prover.
        /// </summary>
        private bool IsFalse()
        {
            return atomicFacts.Count == 1 && atomicFacts[0].IsFalse();
        }
        private bool IsTrue()
        {
            return atomicFacts.Count == 1 && atomicFacts[0].IsTrue();
        }
        #endregion
        #region IAbstractElement
        #region GetAtomicFacts(SaturationFlag saturationFlag)
        /// <summary>
        /// The triviality check runs first, so an empty list or a True/False atom mixed with other
        /// atoms throws before any facts come back. NoSaturation returns a new list holding the
        /// same atom objects; FullSaturation returns the prover-checked closure; any other flag
        /// throws.
        /// </summary>
        public List<IAtomicFact> GetAtomicFacts(SaturationFlag saturationFlag)
        {
            sanityCheckForTriviality();
            if (saturationFlag == SaturationFlag.NoSaturation)
            {
                return this.atomicFacts.ConvertAll(e => { return (IAtomicFact)e; });
            }
            else if (saturationFlag == SaturationFlag.FullSaturation)
            {
                return enumerateAllImplied();
            }
            else
            {
                throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Closed set of all expressions and their negations for the operators: ==, !=, <, <=, >, >=
        /// </summary>
        private List<IAtomicFact> enumerateAllImplied()
        {
            // An element with no facts and a False element both throw; a True element is its own
            // closure and returns a one-item list.
            if(atomicFacts.Count == 0) throw new Exception("There are no facts in the CDomElem");

            if (IsTrue()) return new List<IAtomicFact>(atomicFacts.Cast<IAtomicFact>());
            if (IsFalse()) throw new Exception("The universe is implied");

            List<Expr> intLiterals, ptrLiterals;
            List<Operator> normalOps, equalityOps;

            OperatorsFactory opFactory = OperatorsFactory.GetInstance();
            intLiterals = new List<Expr>();
            ptrLiterals = new List<Expr>();
            // Integer literals are compared with every relational operator, while array-typed
            // (pointer) literals get only == and !=.
            normalOps = opFactory.GetAllRelationalOperators();
            equalityOps = new List<Operator>() { opFactory.EqualsOp, opFactory.NotEqualsOp };
            
            getLiteralsFromRelationalFacts(ref intLiterals, ref ptrLiterals);

            List<IAtomicFact> saturatedFacts = new List<IAtomicFact>();
            // Seeding with True keeps the list non-empty, so if no candidate is implied,
            // cleanseTrivial returns [True]; otherwise that True is dropped. Example: for x<y and
            // y<z the three integer literals give 9 ordered pairs per operator, and x<z is among
            // the facts kept.
            saturatedFacts.Add(AbstractElementUtils.GetTrue());
            
            enumerateAcrossOp(intLiterals, normalOps, ref saturatedFacts);
            enumerateAcrossOp(ptrLiterals, equalityOps, ref saturatedFacts);

            saturatedFacts = removeDuplicateFacts(saturatedFacts);
            saturatedFacts = cleanseTrivial(saturatedFacts);

            return saturatedFacts;
        }
        /// <summary>
        /// Tries every ordered pair from literals × literals, including a literal paired with
        /// itself, under each operator, and appends each candidate the prover proves implied. The
        /// unsatisfiability test is made once up front: if this element implies False, every
        /// nontrivial candidate is appended without further prover calls.
        /// </summary>
        private void enumerateAcrossOp(List<Expr> literals, List<Operator> ops, ref List<IAtomicFact> saturatedFacts)
        {
            if (literals.Count == 0) return;
            
            bool falseImplied = factIsImplied(AbstractElementUtils.GetFalse() as GDCandUFSAtomicElement);
            AllPossibleEnumerator<Expr> combinations = 
                    new AllPossibleEnumerator<Expr>(new List<Expr[]>() { literals.ToArray(), literals.ToArray()});
            
            foreach(Operator op in ops){

                // check to make sure the operators aren't unsigned
                if (op is UnsignedLessThanOperator || op is UnsignedLessThanEqualsOperator ||
                    op is UnsignedGreaterThanOperator || op is UnsignedGreaterThanEqualsOperator)
                    continue;

                foreach (List<Expr> combination in combinations)
                {
                    Expr expr = ExpressionFactory.GetInstance().GetCompoundExpr(op, combination[0], combination[1]);
                    GDCandUFSAtomicElement check = GDCandUFSAtomicElement.ParseExpr(expr);
                    // Candidates that parse to True are skipped, so self-comparisons such as x<=x
                    // do not enter the closure if ParseExpr makes them True.
                    if (check.IsTrue()) continue;
                    if (falseImplied || factIsImplied(check))
                        saturatedFacts.Add(check);                
                }
                combinations.GetEnumerator().Reset();
            }            
        }
        /// <summary>
        /// Each fact must be a relational compound expression, or it throws. Both operands go into
        /// the bucket chosen by their common type, and a literal is added only if no equal one is
        /// already there, so each literal appears once across the facts.
        /// </summary>
        private void getLiteralsFromRelationalFacts(ref List<Expr> intLiterals, ref List<Expr> ptrLiterals)
        {
            foreach (IAtomicFact fact in atomicFacts)
            {
                Expr relationalExpr = ((GDCandUFSAtomicElement)fact).ToExpr();
                if (!(relationalExpr is RelationalCompoundExpression))
                    throw new Exception("Unexpected type");
                CompoundExpression expression = (CompoundExpression)relationalExpr;

                List<Expr> literals;
                switch (getType(expression.Arguments[0], expression.Arguments[1]))
                {
                    case Types.Int:
                        literals = intLiterals;
                        break;
                    case Types.IntArray:
                        literals = ptrLiterals;
                        break;
                    default:
                        throw new Exception("Unsupported type");
                }

                if (!literals.Contains(expression.Arguments[0]))
                    literals.Add(expression.Arguments[0]);
                if (!literals.Contains(expression.Arguments[1]))
                    literals.Add(expression.Arguments[1]);
            }
        }
        /// <summary>
        /// Dereferences are rewritten as array reads before the symbol-table lookup. The two
        /// operands must have the same type, and only Int and IntArray are accepted; any other
        /// combination throws.
        /// </summary>
        private Types getType(Expr a, Expr b)
        {
            Types type1 = SymbolTable.GetInstance().extractType(ExprGetter.changeDerefToArrayRead(a));
            Types type2 = SymbolTable.GetInstance().extractType(ExprGetter.changeDerefToArrayRead(b));

            if (type1 != type2)
                throw new Exception("Incompatible types");

            if (type1 != Types.Int && type1 != Types.IntArray)
                throw new Exception("Unsupported type");

            return type1;
        }
        /// <summary>
        /// Gathers constants, variables and, for each function-symbol application, an array-access
        /// expression arr[index]; the array variable itself is then removed, so arrays appear only
        /// through their indexed reads.
        /// </summary>
        [Obsolete("Use getLiteralsFromRelationalFacts")]
        private void getLowLevelLiterals(ref List<Expr> literals)
        {
            addUnique(ref literals, GetConstants());
            addUnique(ref literals, GetVariables().ConvertAll(v => { return (Expr)v; }));

            // get all the applications of function Symbols
            Dictionary<Expr, List<Expr>> allArgs = InstantiatedUFSs();

            foreach (Expr arr in allArgs.Keys)
            {
                addUnique(ref literals, allArgs[arr].
                                       ConvertAll(index =>
                                       {
                                           Operator op = OperatorsFactory.GetInstance().ArrayAccessOp;
                                           return ExpressionFactory.GetInstance().
                                                                    GetCompoundExpr(op, arr as Variable, index);
                                       }));
                if (literals.Contains(arr as Variable))
                    literals.Remove(arr as Variable);
            }              
        }
        /// <summary>
        /// Both overloads remove duplicate facts through UniqueFilter, one for the interface type
        /// used in saturation and one for the concrete atom type used in substitution.
        /// </summary>
        private List<IAtomicFact> removeDuplicateFacts(List<IAtomicFact> facts)
        {
            return UniqueFilter<IAtomicFact>.Filter(facts);
        }
        private List<GDCandUFSAtomicElement> removeDuplicateFacts(List<GDCandUFSAtomicElement> facts)
        {
            return UniqueFilter<GDCandUFSAtomicElement>.Filter(facts);
        }
        /// <summary>
        /// Asks the prover whether this whole conjunction implies the single fact, after turning
        /// the fact into an element; it throws if either side is not a CDomElem.
        /// </summary>
        private bool factIsImplied(GDCandUFSAtomicElement checkFact)
        {
            CDomElem left = this;
            CDomElem right = checkFact.ToAbstractElement(false) as CDomElem;
            if (left == null || right == null) throw new Exception("Invalid casts");
            return Z3TheoremProver.GetInstance().CheckImplication(left, right);
        }
        /// <summary>
        /// Appends the items of additional that are not already present, keeping first-seen order;
        /// each test is a linear Contains, so the cost grows with the product of the two list
        /// sizes.
        /// </summary>
        private void addUnique(ref List<Expr> unique, List<Expr> additional)
        {
            foreach (Expr item in additional)
                if (!unique.Contains(item))
                    unique.Add(item);
        }
        #endregion
        #region SubstituteVariables(Dictionary<Variable, Variable> map)
        /// <summary>
        /// Enforces the representation invariant the constructors do not check: a single atom may
        /// be anything, including True or False, an empty list throws, and a list of two or more
        /// atoms may hold no trivial atom.
        /// </summary>
        private void sanityCheckForTriviality()
        {
            if (atomicFacts.Count == 1)
                return;

            if (atomicFacts.Count == 0)
                throw new Exception("No atomic facts");

            foreach (GDCandUFSAtomicElement fact in atomicFacts)
                if (fact.IsTrue() || fact.IsFalse())
                    throw new Exception("True or False found with more than one Atom in the Element");
        }
        public CDomElem SubstituteVariables(Dictionary<Variable, Variable> map)
        {
            Console.WriteLine("substitute into: {0}", this);
            Console.WriteLine("substitute map: {0}", GenericUtils.DictionaryToStr<Variable, Variable>(map, "; "));
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// Each atom is turned into an expression, substituted and reparsed. Duplicates are removed
        /// because substitution can make distinct atoms equal, for example x&lt;y and x&lt;z with z
        /// mapped to y. The trivial cleanup then collapses any atom that has become True or False.
        /// </summary>
        public CDomElem SubstituteVariables(Dictionary<Variable, Expr> map)
        {
            List<IAtomicFact> cdomAtoms = null;
            List<GDCandUFSAtomicElement> newAtoms = atomicFacts.ConvertAll(atom =>
            {
                Expr oldExpr = atom.ToExpr();
                Expr newExpr = ExprGetter.SubstituteVar(oldExpr, map);
                return GDCandUFSAtomicElement.ParseExpr(newExpr);
            });
            newAtoms = removeDuplicateFacts(newAtoms);

            cdomAtoms = newAtoms.ConvertAll(atom => { return (IAtomicFact)atom; });
            
            // if any fact is trivial, convert it to a True or False element
            cdomAtoms = cleanseTrivial(cdomAtoms);

            newAtoms = cdomAtoms.ConvertAll(atom => { return atom as GDCandUFSAtomicElement; });

            return new GDCandUFSElement(newAtoms);
        }        
        /// <summary>
        /// Replaces x with e in every atom and reparses it; unlike the Variable-to-Expr
        /// substitution, no duplicate removal or trivial cleanup is done on the result.
        /// </summary>
        public CDomElem SubstituteExpr(Expr x, Expr e)
        {
            List<GDCandUFSAtomicElement> newAtoms = atomicFacts.ConvertAll(atom =>
            {
                Expr oldExpr = atom.ToExpr();
                Expr newExpr = ExprGetter.SubstituteExpr(oldExpr, x, e);
                return GDCandUFSAtomicElement.ParseExpr(newExpr);
            });
                        
            return new GDCandUFSElement(newAtoms);
        }
        #endregion

        #region EliminateVariables(CDomElem cdomElem, List<Variable> elim)
        
        /// <summary>
        /// Works on cdomElem, not on this. Facts that mention no eliminated variable pass through
        /// unchanged. The rest are saturated, and from the closure only facts free of eliminated
        /// variables are kept. Example: eliminating y from x&lt;y, y&lt;z, w==v saturates the first
        /// two, keeps x&lt;z and its weaker or equivalent forms, adds w==v back, and
        /// DiscardNotStrongest reduces this to x&lt;z and w==v.
        /// </summary>
        public CDomElem EliminateVariables(CDomElem cdomElem, List<Variable> elim)
        {
            if (!(cdomElem is GDCandUFSElement))
                throw new Exception("Class type mismatch");

            List<GDCandUFSAtomicElement> relevantFacts = new List<GDCandUFSAtomicElement>();
            List<GDCandUFSAtomicElement> irrelevantFacts = new List<GDCandUFSAtomicElement>();

            List<IAtomicFact> currentFacts = cdomElem.GetAtomicFacts(SaturationFlag.NoSaturation);
            foreach (IAtomicFact factTmp in currentFacts)
            {
                GDCandUFSAtomicElement fact = (GDCandUFSAtomicElement)factTmp;
                if (intersect(fact.GetVariables(), elim).Count != 0)
                    relevantFacts.Add(fact);
                else
                    irrelevantFacts.Add(fact);
            }

            // With nothing to eliminate from, the relevant part is True, whose saturation is just
            // [True], so the result holds only the unaffected facts.
            if (relevantFacts.Count == 0)
                relevantFacts.Add((GDCandUFSAtomicElement)AbstractElementUtils.GetTrue());
            CDomElem relevantElem = new GDCandUFSElement(relevantFacts);
            List<IAtomicFact> relevantSaturated = relevantElem.GetAtomicFacts(SaturationFlag.FullSaturation);
            List<GDCandUFSAtomicElement> finalFacts = new List<GDCandUFSAtomicElement>();
            foreach (IAtomicFact factTmp in relevantSaturated)
            {
                if(!(factTmp is GDCandUFSAtomicElement)){
                    throw new Exception("Class type mismatch");
                }
                GDCandUFSAtomicElement fact = (GDCandUFSAtomicElement) factTmp;
                if (intersect(fact.GetVariables(), elim).Count != 0)
                    continue;
                finalFacts.Add(fact);
            }

            finalFacts.AddRange(irrelevantFacts);
            return new GDCandUFSElement(finalFacts).DiscardNotStrongest();
        }

        /// <summary>
        /// Greedy reduction that starts from True and visits facts in list order. A fact already
        /// implied by the kept set is skipped. Otherwise kept facts it implies are dropped before
        /// it is added. Example: visiting x&lt;=z and then x&lt;z keeps x&lt;=z first, then
        /// replaces it with x&lt;z. The result can depend on the order of the facts.
        /// </summary>
        private CDomElem DiscardNotStrongest()
        {
            GDCandUFSElement reduced = new GDCandUFSElement((GDCandUFSAtomicElement)AbstractElementUtils.GetTrue());
            foreach (GDCandUFSAtomicElement fact in atomicFacts)
            {
                GDCandUFSElement candidate = new GDCandUFSElement(fact);

                // if the current candidate is subsumed by the set of all facts reduced so far,
                // continue to the next fact.
                if (Z3TheoremProver.GetInstance().CheckImplication(reduced, candidate))
                    continue;

                List<GDCandUFSAtomicElement> newReduced = new List<GDCandUFSAtomicElement>();

                foreach (GDCandUFSAtomicElement fact2 in reduced.atomicFacts)
                {
                    // True is kept here so that addAtom sees a True receiver and replaces it with
                    // the new fact, instead of appending to a list that would be left empty.
                    if(!fact2.IsTrue() && Z3TheoremProver.GetInstance().CheckImplication(candidate, new GDCandUFSElement(fact2))){
                        continue;
                    }
                    newReduced.Add(fact2);
                }
                // add it to reduced and loop again
                reduced = (GDCandUFSElement)new GDCandUFSElement(newReduced).addAtom(fact);                
            }
            return reduced;
        }
        #endregion

        /// <summary>
        /// Returns the items of A that also occur in B, in A's order; duplicates in A stay
        /// duplicated.
        /// </summary>
        private List<T> intersect<T>(List<T> A, List<T> B)
        {
            List<T> ret = new List<T>();
            foreach (T a in A)
                if (B.Contains(a))
                    ret.Add(a);
            return ret;
        }
        
        /// <summary>
        /// Accepts only these shapes: an unknown relation, a boolean constant, a single relation, a
        /// negated relation or unknown, or a conjunction whose arguments are relations, unknowns or
        /// negated unknowns. A nested conjunction inside an AND throws NotImplementedException, and
        /// any other boolean or non-relational operator throws.
        /// </summary>
        public static CDomElem ParseExpr(Expr parsed)
        {
            if (parsed is UnknownRelationalExpression)
                return new GDCandUFSElement(new List<GDCandUFSAtomicElement>() { GDCandUFSAtomicElement.ParseExpr(parsed) });
            else if (parsed is ConstantExpr<bool>)
                return new GDCandUFSElement((((ConstantExpr<bool>)parsed).Value ?
                                            AbstractElementUtils.GetTrue() : AbstractElementUtils.GetFalse()) as GDCandUFSAtomicElement);
            
            CompoundExpression exp = assertAndGetCompoundExpr(parsed);
            Operator op = exp.Operator;
            
            if (op is BooleanOperator)
            {
                GDCandUFSElement ret;

                if (op is NegationOperator)
                {
                    Expr negationOperand = exp.Arguments[0];

                    if (negationOperand is UnknownRelationalExpression)
                    {
                        // A negated unknown is parsed as the bare unknown and then negated through
                        // the atom's own Negate.
                        GDCandUFSAtomicElement fact = GDCandUFSAtomicElement.ParseExpr(negationOperand).Negate() as GDCandUFSAtomicElement;
                        ret = new GDCandUFSElement(new List<GDCandUFSAtomicElement>() {fact});
                    }
                    else
                    {
                        if (!(((CompoundExpression) negationOperand).Operator is RelationalOperator))
                            throw new Exception("Not a relation");
                        CompoundExpression temp = assertAndGetCompoundExpr(negationOperand);                        
                        GDCandUFSAtomicElement fact = 
                            GDCandUFSAtomicElement.ParseExpr(temp).Negate() as GDCandUFSAtomicElement;
                        ret = new GDCandUFSElement(new List<GDCandUFSAtomicElement>() {fact});
                    }
                }
                else if (op is AndOperator)
                {
                    List<GDCandUFSAtomicElement> conjuncts = new List<GDCandUFSAtomicElement>();
                    foreach (Expr exp2 in exp.Arguments)
                    {
                        GDCandUFSAtomicElement fact;
                        if(!isUnknown(exp2, out fact))
                        {
                            CompoundExpression compExp = assertAndGetCompoundExpr(exp2);                            
                            if(!(compExp.Operator is RelationalOperator))
                                throw new NotImplementedException();
                            fact = GDCandUFSAtomicElement.ParseExpr(compExp);

                        }
                        conjuncts.Add(fact);
                    }
                    ret = new GDCandUFSElement(conjuncts);
                }
                else
                    throw new Exception("Only AND allowed as the Boolean operator");

                return ret;
            }
            else if (op is RelationalOperator)
            {
                GDCandUFSAtomicElement fact = GDCandUFSAtomicElement.ParseExpr(parsed);
                List<GDCandUFSAtomicElement> atoms = new List<GDCandUFSAtomicElement>();
                atoms.Add(fact);
                return new GDCandUFSElement(atoms);
            }
            else throw new Exception("Invalid Operator Type");
            
        }
        /// <summary>
        /// For a negated unknown, the whole negated expression is passed to the atom parser, unlike
        /// the NegationOperator branch of ParseExpr, which parses the operand and then negates it.
        /// </summary>
        private static bool isUnknown(Expr e, out GDCandUFSAtomicElement atom)
        {
            if (e is UnknownRelationalExpression)
            {
                atom = GDCandUFSAtomicElement.ParseExpr(e);
                return true;
            }
            else if (e is CompoundExpression && ((CompoundExpression)e).Operator is NegationOperator &&
                     ((CompoundExpression)e).Arguments[0] is UnknownRelationalExpression)
            {
                atom = GDCandUFSAtomicElement.ParseExpr(e);
                return true;
            }
            atom = null;
            return false;
        }
        /// <summary>
        /// Rejects variables and int, bool and string constants; any other expression that is not a
        /// CompoundExpression comes back as null from the as-cast.
        /// </summary>
        private static CompoundExpression assertAndGetCompoundExpr(Expr parsed)
        {
            if (parsed is Variable || parsed is ConstantExpr<int> || parsed is ConstantExpr<bool> || parsed is ConstantExpr<string>)
                throw new Exception("CDomElem cannot be a variable or a constant");
            return parsed as CompoundExpression;
        }
        /// <summary>
        /// Merges the per-atom maps from each array or function symbol to its argument expressions,
        /// adding each argument only once per key. Example: a[i]&lt;b and a[j]==a[i] give a mapped
        /// to [i, j].
        /// </summary>
        public Dictionary<Expr, List<Expr>> InstantiatedUFSs()
        {
            Dictionary<Expr, List<Expr>> instantiatedUFSs = new Dictionary<Expr, List<Expr>>();
            foreach (GDCandUFSAtomicElement atom in atomicFacts)
            {
                Dictionary<Expr, List<Expr>> tempUFSs = atom.InstantiatedUFSs();
                foreach (Variable key in tempUFSs.Keys)
                {
                    if (!instantiatedUFSs.ContainsKey(key)) instantiatedUFSs[key] = new List<Expr>();
                    foreach (Expr val in tempUFSs[key]) if (!instantiatedUFSs[key].Contains(val)) instantiatedUFSs[key].Add(val);
                }
            }

            return instantiatedUFSs;
        }
        /// <summary>
        /// Concatenates each atom's constants without removing duplicates, unlike InstantiatedUFSs.
        /// </summary>
        public List<Expr> GetConstants()
        {
            List<Expr> constants = new List<Expr>();
            foreach (GDCandUFSAtomicElement atom in atomicFacts)
            {
                constants.AddRange(atom.GetConstants());
            }

            return constants;
        }
        /// <summary>
        /// Duplicates are kept, so a variable used in two atoms appears twice.
        /// </summary>
        public List<Variable> GetVariables()
        {
            List<Variable> vars = new List<Variable>();
            foreach (GDCandUFSAtomicElement atom in atomicFacts)
            {
                vars.AddRange(atom.GetVariables());
            }

            return vars;
        }
        public List<Variable> GetUnversionedVariables()
        {
            List<Variable> vars = new List<Variable>();
            foreach (GDCandUFSAtomicElement atom in atomicFacts)
            {
                vars.AddRange(atom.GetUnversionedVariables());
            }

            return vars;
        }
        
        /// <summary>
        /// Rebuilds the full variable list on every call.
        /// </summary>
        public bool IsVariablePresent(Variable v)
        {
            return GetVariables().Contains(v);
        }
        /// <summary>
        /// Deep copy: each atom is copied through its own GetCopy, so the new element shares
        /// neither the list nor the atom objects.
        /// </summary>
        public IAbstractElement GetCopy()
        {
            List<GDCandUFSAtomicElement> cloned = new List<GDCandUFSAtomicElement>();
            foreach (GDCandUFSAtomicElement atom in atomicFacts)
                cloned.Add((GDCandUFSAtomicElement)atom.GetCopy());
            return new GDCandUFSElement(cloned);
        }

        #endregion

        /// <summary>
        /// Renders the conjunction with " &amp;&amp; " between atoms; an empty list, which breaks
        /// the invariant, is shown as "(empty!)".
        /// </summary>
        public override string ToString()
        {
            if (atomicFacts.Count == 0)
                return "(empty!)";

            string retString = "";
            foreach (GDCandUFSAtomicElement atom in atomicFacts)
                retString += ((retString == "") ? "" : " && ") + atom;
            return retString;

        }
        /// <summary>
        /// Compares as a multiset regardless of order. List lengths must match first; True atoms
        /// are ignored on both sides; each non-True atom of obj must occur in this and removes one
        /// match. Example: [a,b] equals [b,a]; [a,b] against [a,a] fails because b is left over.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType()) return false;
            GDCandUFSElement obj2 = obj as GDCandUFSElement;
            if (obj2.atomicFacts.Count != this.atomicFacts.Count) return false;
            
            List<GDCandUFSAtomicElement> facts = new List<GDCandUFSAtomicElement>(this.atomicFacts);
            List<GDCandUFSAtomicElement> filteredFacts = new List<GDCandUFSAtomicElement>();
            foreach (GDCandUFSAtomicElement fact in facts)
            {
                if (!fact.IsTrue()) filteredFacts.Add(fact);
            }
            facts = filteredFacts;
            foreach (GDCandUFSAtomicElement fact2 in obj2.atomicFacts)
            {
                if (fact2.IsTrue()) continue;
                else if (this.atomicFacts.Contains(fact2)) facts.Remove(fact2);
                else return false;
            }

            if (facts.Count != 0) return false;
            return true;
        }
        /// <summary>
        /// XOR of atom hashes, so the value does not depend on atom order, matching Equals; a pair
        /// of equal atoms cancels out.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 0.GetHashCode();

            foreach (GDCandUFSAtomicElement atom in atomicFacts)
                hashCode ^= atom.GetHashCode();

            return hashCode;            
        }
        /// <summary>
        /// The conjuncts of this element; a single True atom stands for the universe and a single
        /// False atom for the empty set.
        /// </summary>
        private List<GDCandUFSAtomicElement> atomicFacts;
    }
}
