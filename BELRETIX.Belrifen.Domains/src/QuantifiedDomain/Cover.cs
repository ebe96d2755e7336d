/*
 * Computes the substitutions under which a guard element G can establish a template element T, and
 * exposes them as an enumerable list. The constructor does all the work up front. Both elements
 * first pass through cleanFields. If G already implies T, the only result is the domain's top.
 * Otherwise G's atomic facts are rewritten over fresh variables keyed by the original expressions,
 * and each atomic fact of T is matched against those rewritten constraints to get candidate
 * elements. Met combinations of candidates are kept when top does not imply them. TestCover builds
 * sample guards and templates and prints what Cover yields.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /**
     * The declaration of Cover is as follows:
     *  Cover.Cover(IAbstractElement T, IAbstractElement G).
     * 
     * Thereafter, iterating through Cover(T, G), or using HasSubstitutions
     * and Substitutions to check and get the relevant substitutions is
     * allowed. The cover instance is a wrapper around several other methods.
     * The detailed workings of the interface are:
     *   0. We check whether the init-check is trivial.
     * 1. We preprocess G: G |-> [Filtered_G] |-> [Parameterized_Filtered_G]
     *    [cleanFields]       [initRepsAndConstr]                            .
     * 2. We unearth template matches from the constituents of
     *    [Parameterized_Filtered_G] as determined by the Difference
     *    Constraint Theory. [initSubstitutions]
     * */
    public class Cover : IEnumerable
    {
        /// <summary>
        /// The one enumerator built at construction; it owns the substitution list that every
        /// property and the foreach below read.
        /// </summary>
        private ElementEnumerator enumerator;

        public Cover(IAbstractElement T, IAbstractElement G)
        {
            this.enumerator = new ElementEnumerator(this, T, G);
        }

        /// <summary>
        /// Hands out the same enumerator object on every call, so iteration position is shared.
        /// Once a full pass ends, MoveNext keeps returning false until Reset is called.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return enumerator;
        }

        public bool HasSubstitutions { get { return enumerator.HasSubstitutions; } }
        public int NumSubstitutions { get { return enumerator.CountSubstitutions; } }
        public List<IAbstractElement> Substitutions { get { return enumerator.Substitutions; } }

        private class ElementEnumerator : IEnumerator
        {
            /// <summary>
            /// Back-reference to the owning Cover; the enumerator only stores it.
            /// </summary>
            private Cover cover;
            /// <summary>
            /// Index into validSubstitutions; -1 means before the first element, which is where
            /// Reset puts it.
            /// </summary>
            int currentIndex;
            /** Various private fields that are the meat of the Cover class */
            /** The actually valid substitutions are stored here. */
            private List<IAbstractElement> validSubstitutions;
            /** Quantified variables are determined to correspond to specific
             * belrifen expressions by construction in the two sets. That map is
             * stored here.
             */
            private Dictionary<Expr, Variable> representatives;
            /** The constraints on quantified variables obtained from G are
             * stored here.
             */
            private IAbstractElement constraints;

            /// <summary>
            /// Abstract domain whose top element seeds every constraint and candidate substitution
            /// built below.
            /// </summary>
            private CDom GDC;

            /// <summary>
            /// These read validSubstitutions, which the constructor always assigns, through either
            /// checkInitTrivial or initSubstitutions.
            /// </summary>
            public bool HasSubstitutions { get { return validSubstitutions.Count > 0; } }
            public int CountSubstitutions { get { return validSubstitutions.Count; } }
            public List<IAbstractElement> Substitutions { get { return validSubstitutions; } }

            public ElementEnumerator(Cover cover, IAbstractElement T, IAbstractElement G)
            {
                this.cover = cover;
                // Created before any other step because checkInitTrivial, initRepsAndConstraints
                // and initSubstitutions all start from GDC.GetTop().
                this.GDC = new GDCandUFSTheory();

                // Both inputs are replaced by their cleanFields form before any check, so the
                // implication test and all matching see only the cleaned elements.
                T = cleanFields(T, Z3TheoremProver.GetInstance());
                G = cleanFields(G, Z3TheoremProver.GetInstance());

                // If the initiation check is trivial, the empty substitution
                // is all we need.
                if (!checkInitTrivial(T, G, out validSubstitutions))
                {
                    // Now, we preprocess G, in order to get quantified variables,
                    // and a list of constraints.
                    initRepsAndConstraints(G, out representatives, out constraints);

                    // Reached only when G does not imply T. The empty list from checkInitTrivial
                    // is replaced here. On the trivial path, representatives and constraints are
                    // never assigned and stay null.
                    initSubstitutions(T, representatives, constraints, out validSubstitutions);
                }

                // Places the cursor before the first substitution, so the first MoveNext lands on
                // index 0.
                Reset();
            }

            /**
             * Since cleanFields accesses __V, it must not be allowed to return
             * anything that is not a variable in the post-state (in the end)
             * since that can possibly lead to correctness issues.
             * */
            private IAbstractElement cleanFields(IAbstractElement elem, TheoremProver prover)
            {
                throw new Exception("Unreachable");
            }

            /// <summary>
            /// Matches each atomic fact of T against the fresh-variable constraints from G, then
            /// meets the chosen candidates into single elements. Only elements that add something
            /// over top go into sigmaList.
            /// </summary>
            private void initSubstitutions(IAbstractElement T,
                Dictionary<Expr, Variable> map,
                IAbstractElement constr,
                out List<IAbstractElement> sigmaList)
            {
                sigmaList = new List<IAbstractElement>();

                // T's facts are taken as stated, without saturation, so only its explicit atoms
                // become templates.
                var Tfacts = (T as CDomElem).GetAtomicFacts(SaturationFlag.NoSaturation);
                // The constraints are fully saturated, so facts that follow from G but were not
                // written in it can still serve as match targets.
                var Gfacts = (constr as CDomElem).GetAtomicFacts(SaturationFlag.FullSaturation);
                var matchesForTfacts = new List<IAbstractElement[]>();
                foreach (var tFact in Tfacts)
                {
                    var matchesForTfact = getMatchesForTemplate(tFact, Gfacts, map);
                    // A T fact with no candidate is left out of the list handed to the enumerator,
                    // rather than contributing an empty choice.
                    if (matchesForTfact.Length != 0)
                        matchesForTfacts.Add(matchesForTfact);
                }
                if (matchesForTfacts.Count == 0)
                {
                    // The empty substitution is the only valid substitution
                    return;
                }
                // Each list this produces is treated as one pick of candidate elements, which are
                // met together below.
                var allPossibleEnumerator = new AllPossibleEnumerator<IAbstractElement>(matchesForTfacts);
                foreach (List<IAbstractElement> possibleSol in allPossibleEnumerator)
                {
                    // Each combination starts from top, so an empty pick would give top, and
                    // isValidSubstitution would then drop it.
                    IAbstractElement elem = GDC.GetTop();
                    foreach (var eqConstrs in possibleSol)
                        elem = (elem as CDomElem).Meet(elem as CDomElem, eqConstrs as CDomElem);
                    if (isValidSubstitution(elem))
                        sigmaList.Add(elem);
                }
            }

            /// <summary>
            /// Keeps a candidate only if top does not imply it, i.e. the candidate actually
            /// constrains something; a tautological meet is discarded.
            /// </summary>
            private bool isValidSubstitution(IAbstractElement substElem)
            {
                // A substitution is valid only if it is not implied by top.
                return !GDC.GetTop().Implies(GDC.GetTop(), substElem as CDomElem);
            }

            //
            // Match @template against each element of @rulesFacts and compute
            // the string-matched elements. (Another option to this method is
            // to compute the semantically matching facts.)
            //
            private IAbstractElement[] getMatchesForTemplate(
                IAtomicFact template,
                List<IAtomicFact> rulesFacts,
                Dictionary<Expr, Variable> map)
            {
                // Example: with G fact A[x] <= B[y] rewritten as v1 <= v2 (A[x]→v1, B[y]→v2),
                // template A[i] <= B[j] gets isMappedTo1 {v1: x == i} and isMappedTo2 {v2: y ==
                // j}, so the rule v1 <= v2 yields candidate x == i ∧ y == j.
                var solutions = new List<IAbstractElement>();

                getArgsAndOp(template as CDomAtomicFact, out Operator op, out Expr arg1, out Expr arg2);
                // Candidates that need no G fact come first: equating or separating the indices of
                // two reads of the same array.
                solutions.AddRange(checkDegenerateDisequalityCase(arg1, arg2, op));

                // Each map goes from a fresh constraint variable to the predicate under which the
                // template argument would coincide with the expression that variable stands for.
                getRepsThatExprCanMatch(arg1, map, out var isMappedTo1);
                getRepsThatExprCanMatch(arg2, map, out var isMappedTo2);


                foreach (var ruleFact in rulesFacts)
                {
                    // Facts that are trivially true carry no relation between representatives, so
                    // they are skipped here just as addToMapAndConstraints skips them.
                    if ((ruleFact as CDomAtomicFact).IsTrue() == true)
                    {
                        continue;
                    }
                    // The constraint facts were built by addToMapAndConstraints over fresh
                    // variables, so both arguments are expected to be Variables, and anything else
                    // aborts the match.
                    getArgsAndOp(ruleFact, out Operator ruleOp, out Expr ruleArg1, out Expr ruleArg2);
                    Variable ruleV1, ruleV2;
                    if ((ruleArg1 is Variable) && (ruleArg2 is Variable))
                    {
                        ruleV1 = ruleArg1 as Variable;
                        ruleV2 = ruleArg2 as Variable;
                    }
                    else
                        throw new Exception("The constraints contain non-variables");

                    bool opIsCommutative = isCommutative(op);

                    // Computing set of possible replacements for arg1.
                    if (ruleOp.Equals(op))
                    {
                        // This is the primary mechanism through which substitutions
                        // get computed.
                        if (isMappedTo1.ContainsKey(ruleV1) && isMappedTo2.ContainsKey(ruleV2))
                        {
                            // Only the orientation ruleV1 with arg1 and ruleV2 with arg2 is tried.
                            // A G fact written with its arguments swapped relative to the template
                            // does not match here.
                            var p1 = isMappedTo1[ruleV1];
                            var p2 = isMappedTo2[ruleV2];
                            // The candidate asserts both matching conditions at once, for example
                            // x == i followed by y == j, starting from top.
                            var elem = GDC.GetTop().PostPredicate(p1).PostPredicate(p2);

                            solutions.Add(elem);
                        }
                    }
                }

                return solutions.ToArray();
            }

            /// <summary>
            /// Handles templates like A[i] == A[j] or A[i] != A[j], where both sides read the same
            /// array variable. The candidate is the same operator applied to the indices, e.g. i ==
            /// j. Reads of different arrays or non-array arguments give an empty list.
            /// </summary>
            private List<IAbstractElement> checkDegenerateDisequalityCase(Expr arg1,
                Expr arg2,
                Operator op)
            {
                var solList = new List<IAbstractElement>();
                if ((op is EqualsOperator || op is NotEqualsOperator) &&
                    isArray(arg1, out Variable indexArr1, out Expr index1) &&
                    isArray(arg2, out Variable indexArr2, out Expr index2) &&
                    indexArr1.Equals(indexArr2))
                {
                    var constr = ExpressionFactory.GetInstance().
                        GetCompoundExpr(op, index1, index2).AsPredicate;
                    solList.Add(GDC.GetTop().PostPredicate(constr));
                }
                // Prints a trace line only when the index candidate was produced.
                if (solList.Count != 0)
                    Console.WriteLine("We can equalize the indices in " + arg1 + " and " + arg2 + "!");
                return solList;
            }

            /// <summary>
            /// Only == and != count as commutative here; ordering relations such as &lt;= do not.
            /// </summary>
            private bool isCommutative(Operator op)
            {
                return (op is EqualsOperator || op is NotEqualsOperator);
            }

            /* 
             * We need to compute the representative IPredicate for each expr
             * This gets more complicated for arrays.
             * For non-array cases:
             * - For constants, expr exactly matches if the value is the same.
             *   The representative returned is trivial. (c == c)
             * For arrays, we relax the det-offset constraint. We are allowed
             * to compare only relative offsets currently.
             */
            private void getRepsThatExprCanMatch(Expr exp, Dictionary<Expr, Variable> map, out Dictionary<Variable, IPredicate> outPreds)
            {
                // Every branch either fills outPreds or throws, so callers always get a
                // dictionary, possibly empty.
                outPreds = new Dictionary<Variable, IPredicate>();
                // Constant reps.
                if (exp is ConstantExpr<int>)
                {
                    // A constant matches only representatives of integer constants with the same
                    // value, and the condition is a tautology because nothing has to be equated.
                    var value = (exp as ConstantExpr<int>).Value;
                    foreach (var key in map.Keys)
                    {
                        if (key is ConstantExpr<int> && (key as ConstantExpr<int>).Value == value)
                            outPreds.Add(map[key], this.TruePred());
                    }
                }
                // Var reps.
                else if (exp is Variable)
                {
                    // A variable matches only an identical variable key, again needing only a
                    // trivially true condition.
                    foreach (var key in map.Keys)
                    {
                        if (key is Variable && key.Equals(exp))
                            outPreds.Add(map[key], this.TruePred());
                    }
                }
                // Arr reps.
                else if (isArray(exp, out var arrName, out var arrIndex))
                {
                    // An array read matches every read of the same array in the map. The condition
                    // equates the two index expressions, e.g. template A[i] against key A[x] gives
                    // x == i.
                    foreach (var key in map.Keys)
                    {
                        // Normal case.
                        if (isArray(key, out var keyArrName, out var keyArrInd) && arrName.Equals(keyArrName))
                        {
                            outPreds.Add(map[key], this.EqPred(keyArrInd, arrIndex));
                        }
                    }
                }
                else
                    throw new Exception("Neither a constant, variable nor array.");
            }

            /// <summary>
            /// Builds a predicate that always holds by equating one constant expression with
            /// itself; the constant's value plays no role.
            /// </summary>
            private IPredicate TruePred()
            {
                var constant = ExpressionFactory.GetInstance().GetConstant(42);
                return this.EqPred(constant, constant);
            }

            private IPredicate EqPred(Expr left, Expr right)
            {
                return ExpressionFactory.GetInstance().GetCompoundExpr(OperatorsFactory.GetInstance().EqualsOp, left, right).AsPredicate;
            }

            /// <summary>
            /// Splits a memory access into its base variable and index (argument 0 and argument 1).
            /// For any other expression it returns false with both outputs null.
            /// </summary>
            private bool isArray(Expr exp, out Variable arrName, out Expr arrIndex)
            {
                if (exp is MemoryAccessExpression)
                {
                    // The base is cast with as, so a non-variable base comes back as null while
                    // the method still returns true.
                    arrName = (exp as MemoryAccessExpression).Arguments[0] as Variable;
                    arrIndex = (exp as MemoryAccessExpression).Arguments[1];
                    return true;
                }
                else
                {
                    arrName = null;
                    arrIndex = null;
                    return false;
                }
            }

            /**
             * Go over all constraints of G and rewrite them over fresh
             * variables. map --> from the program exprssions to the belrifen
             * variables [freshVar]s that represent the programming expressions.
             * constr --> the abstract element representing the constraint on
             * the freshVariables.
             * */
            private void initRepsAndConstraints(IAbstractElement G,
                out Dictionary<Expr, Variable> map,
                out IAbstractElement constr)
            {
                // Example: a guard with only j == i gives map {j→v1, i→v2} and constr v1 == v2.
                // Repeated expressions reuse their variable, so all facts about one expression
                // share a representative.
                map = new Dictionary<Expr, Variable>();
                constr = GDC.GetTop();
                // Full saturation brings implied facts of G into the constraint set as well,
                // giving the matcher more targets.
                var gFacts = (G as CDomElem).GetAtomicFacts(SaturationFlag.FullSaturation);

                foreach (var fact in gFacts)
                    addToMapAndConstraints(fact, map, ref constr);
            }

            /// <summary>
            /// Rewrites a single binary fact op(a, b) as op(va, vb) over the representatives of a
            /// and b, and conjoins it onto constr. Trivially true facts add nothing and are
            /// dropped.
            /// </summary>
            private void addToMapAndConstraints(IAtomicFact fact, Dictionary<Expr, Variable> map, ref IAbstractElement constr)
            {
                var inFact = fact as CDomAtomicFact;
                if (inFact.IsTrue() == true)
                    return;
                getArgsAndOp(inFact, out Operator op, out Expr arg1, out Expr arg2);
                var fsepVar = getVarForExprInMap(map, arg1);
                var fsepVar2 = getVarForExprInMap(map, arg2);
                var pred = ExpressionFactory.GetInstance().GetCompoundExpr(op,
                    fsepVar.AsExpr, fsepVar2.AsExpr).AsPredicate;
                // constr is passed by ref, so each fact's predicate accumulates on the element
                // built from the previous facts.
                constr = (constr as CDomElem).PostPredicate(pred);
            }

            /// <summary>
            /// Returns the existing representative of arg, or makes a fresh variable for it and
            /// records the pair, so a given expression maps to one variable for the whole Cover.
            /// </summary>
            private Variable getVarForExprInMap(Dictionary<Expr, Variable> map, Expr arg)
            {
                Variable fsepVar;
                if (!map.ContainsKey(arg))
                {
                    fsepVar = ExpressionFactory.GetInstance().GetFreshVariable() as Variable;
                    map.Add(arg, fsepVar);
                    // The fresh variable is registered with the type of the expression it stands
                    // for, with dereferences read as array reads, so later reasoning over the
                    // constraints sees consistent types.
                    SymbolTable.GetInstance().AddType(fsepVar, SymbolTable.GetInstance().extractType(ExprGetter.changeDerefToArrayRead(arg)));
                }
                else
                {
                    fsepVar = map[arg];
                }
                return fsepVar;
            }

            /// <summary>
            /// Reduces an atomic fact to one operator and two arguments. A negated == or != is
            /// folded into the opposite operator, e.g. !(x == y) becomes (!=, x, y). Any other
            /// shape throws.
            /// </summary>
            private void getArgsAndOp(IAtomicFact cFact, out Operator op, out Expr arg1, out Expr arg2)
            {
                var pred = cFact.ToExpr();
                if (pred is CompoundExpression)
                {
                    var sexpr = pred as CompoundExpression;
                    if (sexpr.Operator is NegationOperator)
                    {
                        // Only equality or disequality may sit under a negation;
                        // getArgsInEqualityPred throws on anything else, so the final else below
                        // is never taken through that path.
                        getArgsInEqualityPred(sexpr.Arguments[0] as CompoundExpression, out op, out arg1, out arg2);
                        if (op is EqualsOperator)
                            op = OperatorsFactory.GetInstance().NotEqualsOp;
                        else if (op is NotEqualsOperator)
                            op = OperatorsFactory.GetInstance().EqualsOp;
                        else
                            throw new Exception("Unreachable");
                    }
                    else if (sexpr.IsBinaryExpr)
                    {
                        // Any other binary compound is taken as is, including ordering operators
                        // such as <= and >=.
                        op = sexpr.Operator;
                        arg1 = sexpr.Arguments[0];
                        arg2 = sexpr.Arguments[1];
                    }
                    else
                        throw new Exception("CompoundExpression " + pred + " is not a binary relation.");
                }
                else
                    throw new Exception("Expr " + pred + " is not a binary relation as expected.");
            }

            private void getArgsInEqualityPred(CompoundExpression e, out Operator op, out Expr arg1, out Expr arg2)
            {
                if (e.Operator is EqualsOperator || e.Operator is NotEqualsOperator)
                {
                    op = e.Operator;
                    arg1 = e.Arguments[0];
                    arg2 = e.Arguments[1];
                }
                else
                    throw new Exception("Something other than an == found. Unexpected.");
            }

            /// <summary>
            /// If G implies T, no substitution is needed, and the list holds top as the single
            /// result. Otherwise the list is empty and the caller computes candidates.
            /// </summary>
            private bool checkInitTrivial(IAbstractElement T, IAbstractElement G, out List<IAbstractElement> sigmaList)
            {
                sigmaList = new List<IAbstractElement>();
                var translatedT = T as CDomElem;
                var translatedG = G as CDomElem;
                if (translatedG.Implies(translatedG, translatedT))
                {
                    sigmaList.Add(GDC.GetTop());
                    return true;
                }
                return false;
            }

            public object Current
            {
                get
                {
                    // Indexes the list directly, so reading Current before the first MoveNext
                    // (index -1) or after the end throws from the list indexer.
                    return (validSubstitutions[currentIndex]);
                }
            }

            /// <summary>
            /// Stops advancing once the index reaches the count, so repeated calls after the end
            /// keep returning false without moving further.
            /// </summary>
            public bool MoveNext()
            {
                if (currentIndex >= validSubstitutions.Count)
                    return false;
                currentIndex++;
                return (currentIndex < validSubstitutions.Count);
            }
            public void Reset() { currentIndex = -1; }
        }

        /// <summary>
        /// Manual harness: builds elements in one GDCandUFSTheory domain and prints the
        /// substitutions each Cover yields.
        /// </summary>
        public class TestCover
        {
            #region TEST_STRUCTURES

            /* Hooks to programming constructs. */
            private Statement Assn(ILValue lv, Expr rv)
            {
                return StatementFactory.GetInstance().GetAssignmentStatement(lv, rv);
            }

            private Variable Var(string name)
            {
                return ExpressionFactory.GetInstance().GetVariable(name) as Variable;
            }

            Expr Const(int c)
            {
                return ExpressionFactory.GetInstance().GetConstant(c);
            }

            public Expr Arr(Expr a, Expr i)
            {
                return ExpressionFactory.GetInstance().
                    GetCompoundExpr(OperatorsFactory.GetInstance().ArrayAccessOp, a, i);
            }

            public Expr Field(Expr struc, Expr field)
            {
                return ExpressionFactory.GetInstance().
                    GetCompoundExpr(OperatorsFactory.GetInstance().FieldAccessOp, struc, field);
            }

            private Expr Add(Expr left, Expr right)
            {
                return ExpressionFactory.GetInstance().
                    GetCompoundExpr(OperatorsFactory.GetInstance().AddOp, left, right);
            }

            private Expr Sub(Expr left, Expr right)
            {
                return ExpressionFactory.GetInstance().
                    GetCompoundExpr(OperatorsFactory.GetInstance().SubOp, left, right);
            }

            private IPredicate EqPred(Expr left, Expr right)
            {
                return ExpressionFactory.GetInstance().
                    GetCompoundExpr(OperatorsFactory.GetInstance().EqualsOp, left, right).AsPredicate;
            }

            private IPredicate NotEqPred(Expr left, Expr right)
            {
                return ExpressionFactory.GetInstance().
                    GetCompoundExpr(OperatorsFactory.GetInstance().NotEqualsOp, left, right).AsPredicate;
            }

            private IPredicate GePred(Expr left, Expr right)
            {
                return ExpressionFactory.GetInstance().
                    GetCompoundExpr(OperatorsFactory.GetInstance().GreaterEqualsOp, left, right).AsPredicate;
            }

            private IPredicate GtPred(Expr left, Expr right)
            {
                return ExpressionFactory.GetInstance().
                    GetCompoundExpr(OperatorsFactory.GetInstance().GreaterThanOp, left, right).AsPredicate;
            }

            private IPredicate LtPred(Expr left, Expr right)
            {
                return ExpressionFactory.GetInstance().
                    GetCompoundExpr(OperatorsFactory.GetInstance().LessThanOp, left, right).AsPredicate;
            }

            private IPredicate LePred(Expr left, Expr right)
            {
                return ExpressionFactory.GetInstance().
                    GetCompoundExpr(OperatorsFactory.GetInstance().LessEqualsOp, left, right).AsPredicate;
            }

            private IPredicate AndPred(Expr left, Expr right)
            {
                return ExpressionFactory.GetInstance().
                    GetCompoundExpr(OperatorsFactory.GetInstance().AndOp, left, right).AsPredicate;
            }

            /// <summary>
            /// Shared domain and its top; every test element is built by posting predicates onto
            /// TOP.
            /// </summary>
            CDom DOM;
            IAbstractElement TOP;
            #endregion

            public TestCover()
            {
                DOM = new GDCandUFSTheory();
                TOP = DOM.GetTop();
            }

            /// <summary>
            /// Runs three Cover cases: an index-equality case, a guard of plain-variable facts
            /// against an array equality, and field accesses compared with a constant.
            /// </summary>
            public void CreateCoverExample()
            {
                var constr = NotEqPred(Arr(Var("a"), Var("i")), Const(0));
                var constr2 = EqPred(Arr(Var("c"), Var("l")), Arr(Var("a"), Var("i")));
                var T = (TOP as CDomElem).PostPredicate(constr).PostPredicate(constr2);

                var constr3 = LePred(Arr(Var("a"), Var("i")), Const(0));
                var constr4 = LePred(Arr(Var("c"), Var("l")), Arr(Var("a"), Var("i")));
                IAbstractElement tTop = (TOP as CDomElem).PostPredicate(constr3).PostPredicate(constr4);

                // These fact lists show saturated and unsaturated views of the same elements. They
                // are only computed and are never passed to Cover.
                List<IAtomicFact> tfacts2 = (tTop as CDomElem).GetAtomicFacts(SaturationFlag.FullSaturation);
                List<IAtomicFact> tfacts = T.GetAtomicFacts(SaturationFlag.FullSaturation);
                List<IAtomicFact> tfacts3 = T.GetAtomicFacts(SaturationFlag.NoSaturation);

                // guard and relationToFill built here are overwritten before the first Cover is
                // made.
                var constr5 = LePred(Arr(Var("A"), Var("y")), Arr(Var("B"), Var("y")));
                var constr6 = EqPred(Arr(Var("A"), Var("x")), Arr(Var("A"), Var("y")));
                var guard = (TOP as CDomElem).PostPredicate(constr5).PostPredicate(constr6);

                var constr7 = GePred(Arr(Var("B"), Var("a1")), Arr(Var("A"), Var("a2")));
                var relationToFill = (TOP as CDomElem).PostPredicate(constr7);

                // The earlier values of guard and relationToFill are replaced here, so only the j
                // == i guard and the A[i] == A[j] target reach the first Cover. That pair should
                // yield the index candidate i == j.
                constr5 = EqPred(Var("j"), Var("i"));
                guard = (TOP as CDomElem).PostPredicate(constr5);

                constr7 = EqPred(Arr(Var("A"), Var("i")), Arr(Var("A"), Var("j")));
                relationToFill = (TOP as CDomElem).PostPredicate(constr7);

                // Template first, guard second, matching the constructor's T and G order.
                Cover myCover = new Cover(relationToFill, guard);

                foreach (var substObj in myCover)
                {
                    IAbstractElement subst = substObj as IAbstractElement;
                    System.Console.WriteLine("Subst: " + subst);
                }

                // The guard facts here are over plain variables only, so array reads in the
                // template can find no array representative from G. Any result comes from the
                // same-array index candidate tl == cc.
                guard = (TOP as CDomElem).PostPredicate(NotEqPred(Var("hd"), Var("tl")))
                                        .PostPredicate(LePred(Var("cc"), Var("n")));
                constr7 = EqPred(Arr(Var("A"), Var("tl")), Arr(Var("A"), Var("cc")));
                relationToFill = (TOP as CDomElem).PostPredicate(constr7);

                myCover = new Cover(relationToFill, guard);

                foreach (var substObj in myCover)
                {
                    IAbstractElement subst = substObj as IAbstractElement;
                    System.Console.WriteLine("Subst: " + subst);
                }

                // Field accesses on different bases f and y, each compared with the constant 0.
                guard = (TOP as CDomElem).PostPredicate(EqPred(Field(Var("f"), Var("data")), Const(0)));

                relationToFill = (TOP as CDomElem).PostPredicate(EqPred(Field(Var("y"), Var("data")), Const(0)));

                myCover = new Cover(relationToFill, guard);

                foreach (var substObj in myCover)
                {
                    IAbstractElement subst = substObj as IAbstractElement;
                    System.Console.WriteLine("Subst: " + subst);
                }
            }
        }
    }
}
