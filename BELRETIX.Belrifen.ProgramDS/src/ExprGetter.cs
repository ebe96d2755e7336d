/*
 * Static helpers walk the program's expression trees to collect their parts, rewrite them and
 * match them against templates. The trees are built from variables, versioned variables,
 * constants, unknowns and compound expressions over operators. Every walker dispatches on the
 * runtime kind of a node and recurses into the arguments of compound expressions. Changed nodes
 * are rebuilt through the ExpressionFactory and OperatorsFactory singletons rather than edited in
 * place. Dereferences and memory accesses go through one shared traversal that hands those nodes
 * to a callback, so the deref and array rewrites reuse the same walk. Most walkers throw on a node
 * kind they do not list, so each call must get a tree built only from the kinds that method names.
 */
using BELRETIX.Belrifen.ProgramDS;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BELRETIX.Belrifen.ProgramDS
{
    /// <summary>
    /// Holds only static methods and two delegate types and keeps no state, so its methods can be
    /// called in any order.
    /// </summary>
    public class ExprGetter
    {
        /// <summary>
        /// Predicate supplied by callers of classifyDerefs; isField builds a read of a starred
        /// field array and asks it whether that read can be typed.
        /// </summary>
        public delegate bool TypeExists(Expr e);

        /// <summary>
        /// Rewrite hook for examineCompoundExpr: it receives each dereference or memory-access node
        /// in place of the default argument-by-argument rebuild, and must recurse into that node's
        /// arguments itself if they need rewriting.
        /// </summary>
        private delegate Expr DerefExprCallback(CompoundExpression e);

        /// <summary>
        /// Gets the list of all quantified variables in the expression.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static List<Expr> GetQuantifiedVars(Expr e)
        {
            // Copies the helper's result into a new list; repeats are kept, so a variable bound by
            // two nested quantifiers appears twice.
            List<Expr> quantVars = new List<Expr>();
            quantVars.AddRange(getQuantifiedVars(e));
            return quantVars;
        }

        /// <summary>
        /// Gets the list of all quantified variables (could be duplicated) in the expression.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private static List<Expr> getQuantifiedVars(Expr e)
        {
            // Leaves contribute nothing; any kind not listed reaches the exception, so the tree
            // must hold only variables, versioned variables, the three constant kinds, unknowns
            // and compound expressions.
            List<Expr> allQuant = new List<Expr>();
            if (e is VersionedVar || e is Variable || e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool> ||
                e is Unknown)
            {

            }
            else if (e is CompoundExpression ce)
            {
                var args = ce.Arguments;
                int iStart = 0;
                // A quantified node adds its own bound variables before its arguments are scanned.
                if (ce is QuantifiedCompoundExpression qce)
                {
                    allQuant.AddRange(qce.QuantifiedVars);
                    // Starting at Count - 1 scans only the last argument for nested quantifiers,
                    // e.g. with three arguments only the third is visited; every other compound
                    // node starts at 0 and scans all of its arguments.
                    iStart = args.Count - 1;
                }
                for (int iArg = iStart; iArg < args.Count; iArg++)
                    allQuant.AddRange(getQuantifiedVars(args[iArg]));
            }
            else
                throw new Exception("Unreachable path");
            return allQuant;
        }

        /// <summary>
        /// Gets the list of all variables (could be duplicated) in the expression.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static List<Expr> GetVersionedOrUnversionedVars(Expr e)
        {
            // Returns plain and versioned variables in depth-first, left-to-right order of
            // appearance, repeats included; constants and unknowns are skipped.
            List<Expr> allVars = new List<Expr>();
            allVars.AddRange(getAllVersionedOrUnversionedVars(e));
            return allVars;
        }

        /// <summary>
        /// Gets the list of all variables (could be duplicated) in the expression.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private static List<Expr> getAllVersionedOrUnversionedVars(Expr e)
        {
            List<Expr> allVars = new List<Expr>();
            // A variable is a leaf and becomes one entry, so x + (y * x) yields [x, y, x].
            if (e is VersionedVar || e is Variable)
            {
                allVars.Add(e);
            }
            else if (e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool> || e is Unknown)
            {

            }
            else if (e is CompoundExpression)
            {
                foreach (Expr arg in (e as CompoundExpression).Arguments)
                    allVars.AddRange(getAllVersionedOrUnversionedVars(arg));
            }
            else
                throw new Exception("Unreachable path");
            return allVars;
        }

        /// <summary>
        /// Gets the set of all unversioned variables in the expression.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static List<Variable> GetUnversionedVariables(Expr e)
        {
            List<Variable> allVars = new List<Variable>();
            // Filters the combined walk, so order and repeats are kept and only entries that are
            // Variable instances survive.
            foreach (var ve in getAllVersionedOrUnversionedVars(e))
                if (ve is Variable)
                    allVars.Add(ve as Variable);
            return allVars;
        }

        /// <summary>
        /// Gets the set of all versioned variables in the expression.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static List<VersionedVar> GetVersionedVariables(Expr e)
        {
            List<VersionedVar> allVars = new List<VersionedVar>();
            allVars.AddRange(getAllVersionedVariables(e));
            return allVars;
        }

        /// <summary>
        /// Gets the set of all versioned variables in the expression.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private static List<VersionedVar> getAllVersionedVariables(Expr e)
        {
            // Depth-first in argument order with repeats kept; constants and unknowns add nothing,
            // and a node kind not listed here reaches the exception.
            List<VersionedVar> allVars = new List<VersionedVar>();
            if (e is VersionedVar)
            {
                allVars.Add(e as VersionedVar);
            }
            else if (e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
            {

            }
            else if (e is Unknown) { }
            else if (e is CompoundExpression)
            {
                foreach (Expr arg in (e as CompoundExpression).Arguments)
                    allVars.AddRange(getAllVersionedVariables(arg));
            }
            else
                throw new Exception("Unreachable path");
            return allVars;
        }

        /// <summary>
        /// Gets the set of all variables (could be duplicated) in the expression.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static List<Variable> GetVariables(Expr e)
        {
            // Copies the walk's list, so repeats and order of appearance are kept.
            List<Variable> allVars = new List<Variable>();
            allVars.AddRange(getAllVariables(e));
            return allVars;
        }

        /// <summary>
        /// Gets the set of all variables (could be duplicated) in the expression.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private static List<Variable> getAllVariables(Expr e)
        {
            // Accepts only Variable, the three constant kinds and compound nodes; any other node
            // kind throws, so trees with unknowns that are neither of these cannot be passed here.
            List<Variable> allVars = new List<Variable>();
            if (e is Variable)
            {
                allVars.Add(e as Variable);
            }
            else if (e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
            {

            }
            else if (e is CompoundExpression)
            {
                foreach (Expr arg in (e as CompoundExpression).Arguments)
                    allVars.AddRange(getAllVariables(arg));
            }
            else
                throw new Exception("Unreachable path");
            return allVars;
        }

        /// <summary>
        /// Gets the set of all variables in the expression.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static Set<Variable> GetVariableSet(Expr e)
        {
            // Hands the list walk's result, repeats included, to the set's constructor.
            return new HybridSet<Variable>(getAllVariables(e));
        }

        /// <summary>
        /// Gets the set of all variables in the expression.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private static Set<Variable> getAllVariableSet(Expr e)
        {
            // Set-returning form of the same walk: a variable adds itself, and each argument's
            // variables come from the list walker getAllVariables and are merged with AddAll.
            Set<Variable> allVars = new HybridSet<Variable>();
            if (e is Variable)
            {
                allVars.Add(e as Variable);
            }
            else if (e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
            {

            }
            else if (e is CompoundExpression)
            {
                foreach (Expr arg in (e as CompoundExpression).Arguments)
                    allVars.AddAll(getAllVariables(arg));
            }
            else
                throw new Exception("Unreachable path");
            return allVars;
        }

        /// <summary>
        /// Gets the list of all unknowns (could be duplicated) in the expression.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static List<Unknown> GetUnknowns(Expr e)
        {
            List<Unknown> allUnk = new List<Unknown>();
            allUnk.AddRange(getAllUnknowns(e));
            return allUnk;
        }

        private static List<Unknown> getAllUnknowns(Expr e)
        {
            // Collects unknown leaves in argument order with repeats; variables and constants add
            // nothing, and any other node kind throws.
            List<Unknown> allUnk = new List<Unknown>();
            if (e is Variable || e is VersionedVar ||
                e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
            {
                // do nothing
            }
            else if (e is Unknown)
                allUnk.Add(e as Unknown);
            else if (e is CompoundExpression)
            {
                foreach (Expr arg in (e as CompoundExpression).Arguments)
                    allUnk.AddRange(getAllUnknowns(arg));
            }
            else
                throw new Exception("Invalid path");
            return allUnk;
        }

        /// <summary>
        /// Returns the set of positively and negatively occuring unknowns in 'e'
        /// </summary>
        /// <param name="e"></param>
        /// <param name="posUnk"></param>
        /// <param name="negUnk"></param>
        public static void GetUnknowns(Expr e, out Set<Unknown> posUnk, out Set<Unknown> negUnk)
        {
            // Both sets start empty and are filled by one walk that tracks polarity by swapping
            // which set plays the positive role.
            posUnk = new HybridSet<Unknown>();
            negUnk = new HybridSet<Unknown>();
            getAllUnknowns(e, posUnk, negUnk);
        }

        private static void getAllUnknowns(Expr e, Set<Unknown> posUnk, Set<Unknown> negUnk)
        {
            if (e is Variable || e is VersionedVar ||
                e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
            {
                // do nothing
            }
            else if (e is Unknown)
                posUnk.Add(e as Unknown);
            else if (e is CompoundExpression)
            {
                Set<Unknown> pos, neg;
                CompoundExpression ce = e as CompoundExpression;
                // Only NegationOperator flips polarity: for its arguments the two sets swap roles,
                // so !(U1 && U2) puts U1 and U2 in negUnk, while !!U1 swaps twice and puts U1 back
                // in posUnk. Every other operator, implication included, passes the sets through
                // unchanged, and an unknown that occurs under both polarities ends up in both
                // sets.
                if (ce.Operator is NegationOperator)
                {
                    pos = negUnk;
                    neg = posUnk;
                }
                else
                {
                    pos = posUnk;
                    neg = negUnk;
                }
                foreach (Expr arg in ce.Arguments)
                    getAllUnknowns(arg, pos, neg);
            }
            else
                throw new Exception("Invalid path");
        }

        /// <summary>
        /// Gets the list of all constants (not necessarily unique) in the expression.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static List<Expr> GetConstants(Expr e)
        {
            List<Expr> allConstants = new List<Expr>();
            allConstants.AddRange(getAllConstants(e));
            return allConstants;
        }

        /// <summary>
        /// Gets the list of all constants (not necessarily unique) in the expression.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private static List<Expr> getAllConstants(Expr e)
        {
            // Accepts only Variable, the three constant kinds and compound nodes, and any other
            // kind throws; constants are gathered in argument order with repeats, so (x + 1) < 1
            // yields [1, 1].
            List<Expr> allConstants = new List<Expr>();
            if (e is Variable)
            {
                // do nothing
            }
            else if (e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
            {
                allConstants.Add(e);
            }
            else if (e is CompoundExpression)
            {
                foreach (Expr arg in (e as CompoundExpression).Arguments)
                    allConstants.AddRange(getAllConstants(arg));
            }
            else
                throw new Exception("Invalid path");
            return allConstants;
        }

        public static Set<Operator> GetOperators(Expr expr)
        {
            // A leaf gives an empty set; each compound adds its own operator and merges its
            // arguments' sets, so (x + 1) < y gives the operators < and +.
            Set<Operator> ops = new HybridSet<Operator>();
            if (!(expr is CompoundExpression))
                return ops;
            CompoundExpression ce = expr as CompoundExpression;
            ops.Add(ce.Operator);
            foreach (var e in ce.Arguments)
                ops.AddAll(GetOperators(e));
            return ops;
        }

        public static Dictionary<Expr, List<Expr>> GetArrayAccess(Expr expr)
        {
            // Maps each base array expression to the distinct index expressions it is accessed
            // with.
            Dictionary<Expr, List<Expr>> acc
                = new Dictionary<Expr, List<Expr>>();
            getAllAccesses(expr, ref acc);
            return acc;
        }

        private static void getAllAccesses(Expr e, ref Dictionary<Expr, List<Expr>> acc)
        {
            if (e is Variable ||
                e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
            {
                // do nothing
            }
            else if (e is CompoundExpression)
            {
                // A memory access is recorded as base argument 0 with index argument 1, and its
                // arguments are not walked further. Other compounds are searched argument by
                // argument, and node kinds outside the first two branches, such as a versioned
                // variable, are skipped by the final else.
                if (e is MemoryAccessExpression)
                {
                    MemoryAccessExpression memAcc = e as MemoryAccessExpression;
                    addAccess(memAcc.Arguments[0], memAcc.Arguments[1], ref acc);
                }
                else
                {
                    foreach (var arg in (e as CompoundExpression).Arguments)
                        getAllAccesses(arg, ref acc);
                }
            }
            else
                return;
        }

        private static void addAccess(Expr arr, Expr index, ref Dictionary<Expr, List<Expr>> dict)
        {
            // Creates the index list the first time a base is seen; an index already in the list
            // by Equals is not added again, so a[i], a[i] and a[j] give a -> [i, j].
            if (!dict.ContainsKey(arr))
                dict[arr] = new List<Expr>();
            if (!dict[arr].Contains(index))
                dict[arr].Add(index);
        }

        private static Expr examineCompoundExpr(Expr pred, DerefExprCallback callback)
        {
            // Leaves are returned as the same object. A dereference or memory-access node goes
            // wholly to the callback and is not walked here; every other compound is rebuilt
            // through the factory from its rewritten arguments with its original operator.
            if (!(pred is CompoundExpression))
                return pred;
            CompoundExpression ce = pred as CompoundExpression;
            if (ce is DerefExpression || ce is MemoryAccessExpression)
                return callback.Invoke(ce);
            List<Expr> newArgs = new List<Expr>();
            foreach (Expr e in ce.Arguments)
                newArgs.Add(examineCompoundExpr(e, callback));
            return ExpressionFactory.GetInstance().GetCompoundExpr(ce.Operator, newArgs);
        }

        public static Expr classifyDerefs(Expr expr, TypeExists canType)
        {
            // Turns each dereference of the form *(arr + index) into a field access when canType
            // accepts the starred read built by isField, and otherwise returns that dereference
            // node as it came in. Memory accesses keep their operator with each argument
            // classified.
            return examineCompoundExpr(expr, (CompoundExpression e) =>
            {
                OperatorsFactory opFact = OperatorsFactory.GetInstance();
                ExpressionFactory exprFact = ExpressionFactory.GetInstance();
                if (e is DerefExpression)
                {
                    Expr arr, index;
                    getArrayAndIndex(e as DerefExpression, out arr, out index);
                    // Base and offset are classified first, so dereferences nested inside them are
                    // handled before isField tests this one.
                    arr = classifyDerefs(arr, canType);
                    index = classifyDerefs(index, canType);
                    // Change the expression appropriately based on if structure exists or not
                    if (isField(arr, index, canType))
                        return exprFact.GetCompoundExpr(opFact.FieldAccessOp, arr, index);
                    return e;
                }
                else
                    return exprFact.GetCompoundExpr(e.Operator,
                        e.Arguments.ConvertAll(ee => classifyDerefs(ee, canType)));
            });
        }

        public static void assertNoDerefsButOnlySelUpd(Expr expr)
        {
            // Walks the whole tree and throws at the first ArrayAccessOperator node; leaves and
            // all other operators pass, so a tree that uses only read and write array operators
            // returns normally.
            if (!(expr is CompoundExpression))
                return;
            CompoundExpression ce = expr as CompoundExpression;
            if (ce.Operator is ArrayAccessOperator)
                throw new Exception("Array accesses should not occur here. Use sel/upd instead.");
            foreach (var e in ce.Arguments)
                assertNoDerefsButOnlySelUpd(e);
            return;
        }

        private static bool isField(Expr arr, Expr index, TypeExists canType)
        {
            ExpressionFactory exprFact = ExpressionFactory.GetInstance();
            OperatorsFactory opFact = OperatorsFactory.GetInstance();
            // The base is first normalized to array-read form so the type test contains no
            // dereferences or array accesses.
            arr = changeDerefToArrayRead(arr);
            // index + "*" uses the index's string form, so for base p and an index printing as
            // next, the test is a read of the variable next* at index p, and canType decides
            // whether that read types.
            Expr typeTest = exprFact.GetCompoundExpr(opFact.ArrayReadOp, exprFact.GetVariable(index + "*"), arr);
            return canType.Invoke(typeTest);
        }

        public static Expr changeDerefToMemoryAccess(Expr pred)
        {
            // Rewrites each *(arr + index) into an array access on arr at index via ArrAccess. The
            // callback throws on memory-access nodes, so the input may hold dereferences but no
            // memory accesses.
            return examineCompoundExpr(pred, (CompoundExpression ce) =>
            {
                if (!(ce is DerefExpression))
                    throw new Exception("Type Mismatch");
                DerefExpression deref = ce as DerefExpression;
                Expr arr, index;
                getArrayAndIndex(deref, out arr, out index);
                return ArrAccess(arr as Variable, index);
            });
        }

        public static Expr changeDerefToArrayRead(Expr expr)
        {
            // Normalizes every dereference and memory access to the array-read operator: *(a + i)
            // and a[i] both become a read of a at i. A field access s.f becomes a read of the
            // variable f* at index s, which models each field as an array indexed by the
            // structure. Base, index, structure and field are normalized recursively before the
            // read is built.
            return examineCompoundExpr(expr, (CompoundExpression ce) =>
            {
                Expr arr, index;
                Expr compound, v, field;
                OperatorsFactory opFact = OperatorsFactory.GetInstance();
                ExpressionFactory exprFact = ExpressionFactory.GetInstance();
                if (ce is DerefExpression)
                {
                    DerefExpression deref = ce as DerefExpression;
                    getArrayAndIndex(deref, out arr, out index);
                    arr = changeDerefToArrayRead(arr);
                    index = changeDerefToArrayRead(index);
                    return exprFact.GetCompoundExpr(opFact.ArrayReadOp, arr, index);
                }
                else if (ce is MemoryAccessExpression)
                {
                    // An existing read is returned as it is, without walking its arguments.
                    if (ce.Operator is ArrayReadOperator)
                        return ce;
                    MemoryAccessExpression memAcc = ce as MemoryAccessExpression;
                    // Of the remaining memory operators only array access and field access are
                    // rewritten; any other, such as a write, throws Type Mismatch.
                    if (memAcc.Operator is ArrayAccessOperator)
                    {
                        getArrayAndIndex(memAcc, out arr, out index);
                        arr = changeDerefToArrayRead(arr);
                        index = changeDerefToArrayRead(index);
                        return exprFact.GetCompoundExpr(opFact.ArrayReadOp, arr, index);
                    }
                    else if (memAcc.Operator is FieldAccessOperator)
                    {
                        getStructAndField(memAcc, out compound, out field);
                        compound = changeDerefToArrayRead(compound);
                        field = changeDerefToArrayRead(field);
                        // The field's string form plus a star names the array variable, so a field
                        // printing as next gives next*, the same naming isField uses.
                        v = exprFact.GetVariable(field + "*");
                        return exprFact.GetCompoundExpr(opFact.ArrayReadOp, v, compound);
                    }
                    else
                        throw new Exception("Type Mismatch");
                }
                else
                    throw new Exception("Type Mismatch");
            });
        }

        public static Expr changeFieldsToArrays(Expr expr)
        {
            throw new Exception("Unreachable");
        }

        public static Expr filterArrayUpdates(Expr e)
        {
            // Strips array updates so that reads see the base array. A write node is replaced by
            // its filtered argument 0, dropping the written index and value, while a read keeps
            // its operator and index and has only its array argument filtered. E.g. a read of
            // upd(upd(A, i, v), j, w) at k becomes a read of A at k. Dereferences throw Type
            // Mismatch, so the input must contain none.
            return examineCompoundExpr(e, (CompoundExpression ce) =>
            {
                OperatorsFactory opFact = OperatorsFactory.GetInstance();
                ExpressionFactory exprFact = ExpressionFactory.GetInstance();

                if (ce is MemoryAccessExpression)
                {
                    MemoryAccessExpression memAcc = ce as MemoryAccessExpression;
                    if (ce.Operator is ArrayWriteOperator)
                    {
                        return filterArrayUpdates(ce.Arguments[0]);
                    }
                    else if (ce.Operator is ArrayReadOperator)
                    {
                        return exprFact.GetCompoundExpr(ce.Operator,
                            filterArrayUpdates(ce.Arguments[0]), ce.Arguments[1]);
                    }
                    else
                        throw new Exception("Unreachable");
                }
                else
                    throw new Exception("Type Mismatch");
            });
        }

        private static void getStructAndField(MemoryAccessExpression me, out Expr str, out Expr field)
        {
            // Requires a field-access node with exactly two arguments, argument 0 being the
            // structure and argument 1 the field; anything else throws.
            if (!(me.Operator is FieldAccessOperator) || me.Arguments.Count != 2)
                throw new Exception("Not a valid array access.");
            str = me.Arguments[0];
            field = me.Arguments[1];
        }

        private static void getArrayAndIndex(DerefExpression memAccess, out Expr arr, out Expr index)
        {
            // Accepts only the shape *(arr + index): a pointer-dereference node whose single
            // argument is a two-argument addition. E.g. *(p + 4) gives arr = p and index = 4,
            // while *p or a three-argument addition inside throws.
            if (!(memAccess.Operator is PointerDereferenceOperator) || memAccess.Arguments.Count != 1 ||
                !(memAccess.Arguments[0] is CompoundExpression) ||
                !((memAccess.Arguments[0] as CompoundExpression).Operator is AdditionOperator) ||
                (memAccess.Arguments[0] as CompoundExpression).Arguments.Count != 2)
                throw new Exception("Not a valid array access.");

            CompoundExpression inner = memAccess.Arguments[0] as CompoundExpression;
            arr = inner.Arguments[0];
            index = inner.Arguments[1];
        }

        private static void getArrayAndIndex(MemoryAccessExpression memAccess, out Expr arr, out Expr index)
        {
            // Requires an array-access node with exactly two arguments, the array followed by the
            // index.
            if (!(memAccess.Operator is ArrayAccessOperator) || memAccess.Arguments.Count != 2)
                throw new Exception("Not a valid array access.");
            arr = memAccess.Arguments[0];
            index = memAccess.Arguments[1];
        }

        private static Expr ArrAccess(Variable A, Expr k)
        {
            // Builds a two-argument array-access node whose base is the variable's AsExpr form and
            // whose index is k.
            return ExpressionFactory.GetInstance().GetCompoundExpr(OperatorsFactory.GetInstance().ArrayAccessOp, new List<Expr>(new Expr[] { A.AsExpr, k }));
        }

        public static Expr SubstituteVar(Expr e, Map<Variable, bool> subst)
        {
            // Evaluates a propositional formula under a partial truth assignment: mapped variables
            // become boolean constants, unmapped ones stay, and each compound is folded once all
            // its arguments are constants. Integer and string constants throw, as does any node
            // kind not listed.
            if (e is ConstantExpr<int> || e is ConstantExpr<string>)
                throw new Exception("Unexpected int/string constant.");
            else if (e is ConstantExpr<bool>)
                return e;
            else if (e is Variable)
                if (subst.ContainsKey(e as Variable))
                    return ExpressionFactory.GetInstance().GetConstant(subst[e as Variable]);
                else
                    return e;
            else if (e is CompoundExpression)
            {
                CompoundExpression ce = e as CompoundExpression;
                // Arguments are substituted before their parent is simplified, so folding runs
                // bottom-up: with x -> true and y -> false, (x || y) && !y folds x || y to true
                // and !y to true, then the conjunction to true.
                List<Expr> args = ce.Arguments.ConvertAll(arg => SubstituteVar(arg, subst));
                return simplifyBoolean(ce.Operator, args);
            }
            else
                throw new Exception("Unreachable");
        }

        private static Expr simplifyBoolean(Operator op, List<Expr> args)
        {
            ExpressionFactory exprFact = ExpressionFactory.GetInstance();
            // Every operator met must be boolean or this throws. If any argument is still not a
            // constant the node is only rebuilt, so And(false, y) stays unfolded instead of
            // becoming false.
            if (!(op is BooleanOperator))
                throw new Exception("Non boolean operator encountered");
            if (args.Exists((e) => !(e is ConstantExpr<bool>)))
                return exprFact.GetCompoundExpr(op, args);
            return collapseBoolean(op, args);
        }

        private static Expr collapseBoolean(Operator op, List<Expr> args)
        {
            // Reached only with all-constant arguments. And folds from true and Or folds from
            // false over any number of arguments, so an empty And gives true and an empty Or gives
            // false; implication needs exactly two arguments and negation exactly one, and any
            // other boolean operator throws NotImplementedException.
            if (op is AndOperator)
            {
                bool val = true;
                foreach (Expr e in args)
                {
                    ConstantExpr<bool> c = e as ConstantExpr<bool>;
                    val = val && c.Value;
                }
                return ExpressionFactory.GetInstance().GetConstant(val);
            }
            else if (op is OrOperator)
            {
                bool val = false;
                foreach (Expr e in args)
                {
                    ConstantExpr<bool> c = e as ConstantExpr<bool>;
                    val = val || c.Value;
                }
                return ExpressionFactory.GetInstance().GetConstant(val);
            }
            else if (op is ImpliesOperator)
            {
                if (args.Count != 2)
                    throw new Exception("Implication needs two args.");
                bool v1 = (args[0] as ConstantExpr<bool>).Value;
                bool v2 = (args[1] as ConstantExpr<bool>).Value;
                // p implies q is computed as !p || q: true with false gives false, and each other
                // pair gives true.
                return ExpressionFactory.GetInstance().GetConstant(!v1 || v2);
            }
            else if (op is NegationOperator)
            {
                if (args.Count != 1)
                    throw new Exception("Negation needs one arg.");
                return ExpressionFactory.GetInstance().GetConstant(!(args[0] as ConstantExpr<bool>).Value);
            }
            else
                throw new NotImplementedException();
        }

        public static Expr SubstituteVar(Expr e, Dictionary<VersionedVar, Expr> subst)
        {
            // Replaces versioned variables found in subst by their mapped expressions, keeping
            // constants and unknowns. A replacement is inserted as it is and not searched again,
            // so with v1 -> v2 and v2 -> 5, v1 becomes v2, not 5.
            if (e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
                return e;
            else if (e is VersionedVar)
                if (subst.ContainsKey(e as VersionedVar))
                    return subst[e as VersionedVar];
                else
                    return e;
            else if (e is Unknown)
                return e;
            else if (e is CompoundExpression)
            {
                CompoundExpression ce = e as CompoundExpression;
                List<Expr> args = ce.Arguments.ConvertAll(arg => SubstituteVar(arg, subst));
                // Parents are rebuilt through simplifyArithmetic, which with its folding flag off
                // keeps the operator and takes the new arguments.
                return simplifyArithmetic(ce.Operator, args);
            }
            else
                throw new Exception("Unreachable");
        }
        public static Expr SubstituteVar(Expr e, Dictionary<Variable, Expr> subst)
        {
            // The same single-pass replacement for plain variables; constants and compounds are
            // the only other node kinds accepted, and any other kind throws.
            if (e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
                return e;
            else if (e is Variable)
                if (subst.ContainsKey(e as Variable))
                    return subst[e as Variable];
                else
                    return e;
            else if (e is CompoundExpression)
            {
                CompoundExpression ce = e as CompoundExpression;
                List<Expr> args = ce.Arguments.ConvertAll(arg => SubstituteVar(arg, subst));
                return simplifyArithmetic(ce.Operator, args);
            }
            else
                throw new Exception("Unreachable");
        }

        private static Expr simplifyArithmetic(Operator op, List<Expr> args)
        {
            ExpressionFactory exprFact = ExpressionFactory.GetInstance();
            // With this flag false the guarded block never runs and each node is rebuilt with its
            // operator and new arguments; collapseArithmetic and canonicalizeSub are reached only
            // through this block.
            bool canSimplify = false; /// unsound collapseArithmetic(op, args) results in unsound!!
                                      //and thus the entire system is being reevaluated
            if (canSimplify && op is ArithmeticOperator && !(op is ArithmeticUFS))
            {
                CompoundExpression ce = null;
                // Folding is tried only for non-UFS arithmetic operators with at least one
                // compound arithmetic argument.
                if (args.Exists((e) => isArithmetic(e, out ce)))
                {
                    return collapseArithmetic(op, args);
                }
            }
            return exprFact.GetCompoundExpr(op, args);
        }

        private static Expr collapseArithmetic(Operator op, List<Expr> args)
        {
            // Works on two arguments; a three-argument addition a + b + c is first nested as a +
            // (b + c), and any other count throws.
            if (args.Count != 2)
            {
                if (args.Count == 3 && op is AdditionOperator)
                {
                    return collapseArithmetic(op, new List<Expr>() { args[0], collapseArithmetic(op, new List<Expr>() { args[1], args[2] }) });
                }
                throw new NotImplementedException();
            }
            ExpressionFactory exprFact = ExpressionFactory.GetInstance();
            // The operands are flattened into a list of added terms, integer constants are summed
            // and placed last, and a zero total is dropped. E.g. (x + 3) - 1 flattens to [x, 3,
            // -1], sums to 2 and yields x + 2, while (x + 1) - 1 leaves only x, which is returned
            // bare.
            var lhsRhs = canonicalizeSub(op, args);
            List<Expr> others = new List<Expr>();
            int sum = 0;
            foreach (Expr e in lhsRhs)
                if (e is ConstantExpr<int>)
                    sum += (e as ConstantExpr<int>).Value;
                else
                    others.Add(e);
            if (sum != 0)
                others.Add(exprFact.GetConstant(sum));
            if (others.Count == 1)
                return others[0];
            // The result always uses the addition operator, since subtraction was turned into
            // adding a negated constant during flattening.
            return exprFact.GetCompoundExpr(OperatorsFactory.GetInstance().AddOp, others);
        }

        private static bool isArithmetic(Expr expr, out CompoundExpression ce)
        {
            ce = null;
            // When expr is compound, ce is set to it even if its operator is not arithmetic; ce
            // stays null for leaves, and the result says whether the operator is arithmetic.
            return expr is CompoundExpression && (ce = expr as CompoundExpression).Operator is ArithmeticOperator;
        }

        /// <summary>
        /// For op being "LHS - RHS" or ["LHS1 + LHS2 + LHS3"], canonicalizes
        /// to LHS1, LHS2, ... RHS1,2,3,...
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private static List<Expr> canonicalizeSub(Operator op, List<Expr> args)
        {
            CompoundExpression ce;
            // Subtraction needs a constant right side, which is negated and appended, and a left
            // side that is itself arithmetic is flattened recursively: (y + z) - 4 gives [y, z,
            // -4].
            if (op is SubtractOperator)
            {
                if (!(args[1] is ConstantExpr<int>))
                    throw new NotImplementedException();
                var res = new List<Expr>();
                if (isArithmetic(args[0], out ce))
                    res.AddRange(canonicalizeSub(ce.Operator, ce.Arguments));
                else
                    res.Add(args[0]);
                res.Add(ExpressionFactory.GetInstance().GetConstant(-(args[1] as ConstantExpr<int>).Value));
                return res;
            }
            else if (op is AdditionOperator)
            {
                var res = new List<Expr>();
                // Addition flattens each argument that is a non-UFS arithmetic node and keeps the
                // others, UFS applications included, as single terms: a + (b - 2) gives [a, b,
                // -2].
                foreach (Expr e in args)
                {
                    if (isArithmetic(e, out ce) && !(ce.Operator is ArithmeticUFS))
                        res.AddRange(canonicalizeSub(ce.Operator, ce.Arguments));
                    else
                        res.Add(e);
                }
                return res;
            }
            else
                throw new Exception("Only +/- supported here.");
        }

        public static Expr SubstituteExpr(Expr orig, Map<Expr, Expr> map)
        {
            Expr newExpr = orig;
            // Applies the pairs one after another to the running result, so later pairs see
            // earlier replacements: with x -> y taken before y -> z, x ends as z, and the outcome
            // depends on the order of map.Keys.
            foreach (Expr e in map.Keys)
                newExpr = SubstituteExpr(newExpr, e, map[e]);
            return newExpr;
        }

        public static Expr SubstituteExpr(Expr e, Expr oldVal, Expr newVal)
        {
            // Constants are never replaced; a variable is replaced only when oldVal is a variable
            // equal to it, and node kinds not listed throw.
            if (e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
                return e;
            else if (e is Variable)
                if (oldVal is Variable && e.Equals(oldVal))
                    return newVal;
                else
                    return e;
            else if (e is CompoundExpression)
            {
                // A compound equal to oldVal is replaced whole and its insides are not searched;
                // otherwise its arguments are substituted and the node rebuilt. E.g. replacing x +
                // 1 by t in (x + 1) * 2 gives t * 2, and t itself is not searched again.
                if (e.Equals(oldVal))
                    return newVal;
                else
                {
                    ExpressionFactory exprFact = ExpressionFactory.GetInstance();
                    Operator op = (e as CompoundExpression).Operator;
                    var args = (e as CompoundExpression).Arguments;
                    return exprFact.GetCompoundExpr(op, args.ConvertAll(arg => SubstituteExpr(arg, oldVal, newVal)));
                }
            }
            else
                throw new Exception("Unreachable");
        }

        public static Expr SubstituteVerExpr(Expr orig, Map<Expr, Expr> map)
        {
            // Sequential in the same way as SubstituteExpr, with each pair seeing the results of
            // the earlier ones, but for trees of versioned variables and unknowns.
            Expr newExpr = orig;
            foreach (Expr e in map.Keys)
                newExpr = SubstituteVerExpr(newExpr, e, map[e]);
            return newExpr;
        }

        public static Expr SubstituteVerExpr(Expr e, Expr oldVal, Expr newVal)
        {
            // Constants are kept. An unknown or a versioned variable is replaced only when oldVal
            // is of the same kind and equal to it, a compound only when oldVal is a compound equal
            // to it, and node kinds not listed throw.
            if (e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
                return e;
            else if (e is Unknown)
                if (oldVal is Unknown && e.Equals(oldVal))
                    return newVal;
                else
                    return e;
            else if (e is VersionedVar)
                if (oldVal is VersionedVar && e.Equals(oldVal))
                    return newVal;
                else
                    return e;
            else if (e is CompoundExpression)
            {
                if (oldVal is CompoundExpression && e.Equals(oldVal))
                    return newVal;
                else
                {
                    var op = (e as CompoundExpression).Operator;
                    var args = (e as CompoundExpression).Arguments;
                    var nArgs = args.ConvertAll(arg => SubstituteVerExpr(arg, oldVal, newVal));
                    // After substitution a negation whose argument became a boolean constant is
                    // folded, so replacing U1 by true in !U1 gives false; other operators are
                    // rebuilt without folding.
                    if (op is NegationOperator &&
                        nArgs[0] is ConstantExpr<bool>)
                        return ExpressionFactory.GetInstance().GetConstant(!((nArgs[0]) as ConstantExpr<bool>).Value);
                    else
                        return ExpressionFactory.GetInstance().GetCompoundExpr(op, nArgs);
                }
            }
            else
                throw new Exception("Unreachable");
        }

        public static Expr SubstituteInto(Expr e, Variable arr, Dictionary<Expr, Expr> subst)
        {
            // Replaces memory accesses that appear as keys in subst by their values, returning
            // variables and constants as they are. A key hit must have a memory-access operator
            // and argument 0 equal to arr, or it throws Mismatch; nodes not in subst are rebuilt
            // from their substituted arguments.
            if (e is Variable ||
                e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
                return e;
            else if (e is CompoundExpression)
            {
                if (e is MemoryAccessExpression && subst.ContainsKey(e))
                {
                    MemoryAccessExpression mae = e as MemoryAccessExpression;
                    if (mae.Operator is MemoryAccessOperator && arr.Equals(mae.Arguments[0]))
                        return subst[e];
                    else
                        throw new Exception("Mismatch");
                }
                else
                {
                    ExpressionFactory exprFact = ExpressionFactory.GetInstance();
                    List<Expr> args = new List<Expr>();
                    foreach (Expr child in (e as CompoundExpression).Arguments)
                        args.Add(SubstituteInto(child, arr, subst));
                    return exprFact.GetCompoundExpr((e as CompoundExpression).Operator, args);
                }
            }
            else
                throw new Exception("Unreachable");
        }

        public static Expr GetCopy(Expr e)
        {
            // Rebuilds the tree through the factory: variables and versioned variables are
            // requested again by name and version, both unknown kinds by ID and version, compounds
            // from copied arguments, while constants are returned as the same object.
            ExpressionFactory exprFact = ExpressionFactory.GetInstance();
            if (e is Variable)
            {
                return exprFact.GetVariable((e as Variable).Name);
            }
            else if (e is VersionedVar)
            {
                VersionedVar ver = e as VersionedVar;
                return exprFact.GetVersionedVariable(ver.Name, ver.Version);
            }
            else if (e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
                return e;
            else if (e is UnknownExpression)
            {
                UnknownExpression unk = e as UnknownExpression;
                return exprFact.GetUnknownExpression(unk.ID, unk.Version);
            }
            else if (e is UnknownRelationalExpression)
            {
                UnknownRelationalExpression unk = e as UnknownRelationalExpression;
                return exprFact.GetUnknownPredicate(unk.ID, unk.Version);
            }
            else if (e is CompoundExpression)
            {
                var args = new List<Expr>();
                foreach (var arg in (e as CompoundExpression).Arguments)
                    args.Add(GetCopy(arg));
                return exprFact.GetCompoundExpr((e as CompoundExpression).Operator, args);
            }
            else
                throw new Exception("Unreachable");
        }

        public static bool matchTemplate(Expr candidate, Expr against, bool strictIndexMatching)
        {
            // Checks structurally whether candidate fits the template against. Variables and
            // integer constants must be equal; any other leaf kind in the template, such as a
            // boolean constant, throws.
            if (against is Variable)
            {
                if (!(candidate is Variable))
                    return false;
                return against.Equals(candidate);
            }
            else if (against is ConstantExpr<int>)
            {
                if (!(candidate is ConstantExpr<int>))
                    return false;
                return against.Equals(candidate);
            }
            else if (against is CompoundExpression)
            {
                if (!(candidate is CompoundExpression))
                    return false;

                CompoundExpression candCE = candidate as CompoundExpression;
                CompoundExpression againstCE = against as CompoundExpression;
                Operator candOp = candCE.Operator;
                Operator againstOp = againstCE.Operator;

                // When the operators differ, a relational candidate whose Dual equals the template
                // operator is rebuilt with the template operator and its two arguments swapped,
                // then matched; any other operator mismatch fails. E.g. if the Dual of > is <, b >
                // a is matched as a < b.
                if (!candOp.Equals(againstOp))
                {
                    if (candOp is RelationalOperator && (candOp as RelationalOperator).Dual().Equals(againstOp))
                        candidate = ExpressionFactory.GetInstance().GetCompoundExpr(againstOp, (candidate as CompoundExpression).Arguments[1], (candidate as CompoundExpression).Arguments[0]) as CompoundExpression;
                    else
                        return false;
                }

                // For reads the arrays must match and, when strictIndexMatching is set, the
                // indexes too. Failing that, a candidate variable that is the base of the
                // template's chain of writes still matches, but then its index must match whatever
                // the flag says.
                if (againstCE.Operator is ArrayReadOperator)
                {
                    Expr candArr = (candidate as CompoundExpression).Arguments[0];
                    Expr againstArr = (against as CompoundExpression).Arguments[0];
                    Expr candArrIndex = (candidate as CompoundExpression).Arguments[1];
                    Expr againstArrIndex = (against as CompoundExpression).Arguments[1];
                    if (matchTemplate(candArr, againstArr, strictIndexMatching) &&
                        (!strictIndexMatching || matchTemplate(candArrIndex, againstArrIndex, strictIndexMatching)))
                        return true;
                    else if (matchArrNameWithUpdates(candArr, againstArr))
                    {
                        if (!matchTemplate(candArrIndex, againstArrIndex, strictIndexMatching))
                        {
                            System.Diagnostics.Debugger.Break();
                            return false;
                        }
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // Other operators need equal argument counts and every pair to match; &=
                    // evaluates all pairs even after a mismatch.
                    if ((candidate as CompoundExpression).Arguments.Count != (against as CompoundExpression).Arguments.Count)
                        return false;

                    bool mat = true;
                    for (int i = 0; i < (against as CompoundExpression).Arguments.Count; i++)
                    {
                        Expr candArg = (candidate as CompoundExpression).Arguments[i];
                        Expr againstArg = (against as CompoundExpression).Arguments[i];
                        mat &= matchTemplate(candArg, againstArg, strictIndexMatching);
                    }
                    return mat;
                }
            }
            else
                throw new Exception("Unreachable, the template should not contain anything to get here.");
        }

        private static bool matchArrNameWithUpdates(Expr candidateArr, Expr againstArr)
        {
            // True when candidateArr is a variable and againstArr is a chain of writes ending at
            // it: for A against upd(upd(A, i, v), j, w) the walk passes through both writes to A.
            // A bare variable template, a read, or a chain ending elsewhere gives false.
            if (candidateArr is Variable && againstArr is MemoryAccessExpression)
            {
                MemoryAccessExpression acc = againstArr as MemoryAccessExpression;
                if (acc.Operator is ArrayWriteOperator)
                    if ((acc.Arguments[0] is Variable && candidateArr.Equals(acc.Arguments[0])) || matchArrNameWithUpdates(candidateArr, acc.Arguments[0]))
                        return true;
            }
            return false;
        }

        public static bool tryMatchTemplate(Expr pattern, Expr hypo, out Dictionary<Expr, Expr> substitutions)
        {
            // Starts from an empty binding map; on success it maps each pattern variable to the
            // hypothesis expression it stands for, and on failure it may still hold bindings made
            // before the mismatch.
            substitutions = new Dictionary<Expr, Expr>();
            return tryMatchTemplate(pattern, hypo, substitutions);
        }
        private static bool tryMatchTemplate(Expr pattern, Expr hypo, Dictionary<Expr, Expr> substitutions)
        {
            // Constants must equal the hypothesis by Equals.
            if (pattern is ConstantExpr<bool>
                || pattern is ConstantExpr<int>
                || pattern is ConstantExpr<string>)
                return hypo.Equals(pattern);
            else if (pattern is Variable)
            {
                // Pattern variables act as placeholders compared by reference: the same object
                // matches itself without a binding, a first sight binds it to hypo, and a later
                // sight must meet that very same object. E.g. x <= x against a <= b fails, because
                // x is bound to a and b is a different object.
                if ((object)pattern != (object)hypo)
                {
                    if (substitutions.ContainsKey(pattern))
                    {
                        if ((object)substitutions[pattern] != (object)hypo)
                            return false;
                        else
                            return true;
                    }
                    else
                    {
                        substitutions.Add(pattern, hypo);
                    }
                }
                return true;
            }
            else if (pattern is CompoundExpression)
            {
                if (!(hypo is CompoundExpression))
                    return false;
                Operator op = (pattern as CompoundExpression).Operator;
                Operator otherop = (hypo as CompoundExpression).Operator;

                // Checked before operator identity, so a <= pattern accepts a < hypothesis and a
                // >= pattern accepts a > one.
                if (relatedOperators(op, otherop))
                {
                    OperatorsFactory opFact = OperatorsFactory.GetInstance();
                    ExpressionFactory exprFac = ExpressionFactory.GetInstance();
                    CompoundExpression patternCE = pattern as CompoundExpression;
                    CompoundExpression hypoCE = hypo as CompoundExpression;
                    // A strict hypothesis is turned into its non-strict form before matching: x <
                    // y is matched as x <= y - 1, and x > y as x >= y + 1.
                    Expr newHypoArg1 = exprFac.GetCompoundExpr((otherop is LessThanOperator) ? opFact.SubOp : opFact.AddOp,
                        hypoCE.Arguments[1], exprFac.GetConstant(1));
                    if (!tryMatchTemplate(patternCE.Arguments[0], hypoCE.Arguments[0], substitutions)
                         || !tryMatchTemplate(patternCE.Arguments[1], newHypoArg1, substitutions))
                        return false;
                    else
                        return true;
                }
                else if ((object)op != (object)otherop)
                {
                    // Apart from the related pairs, pattern and hypothesis must share the same
                    // operator instance.
                    return false;
                }
                else
                {
                    // Arguments are matched pairwise in order over the pattern's count, sharing
                    // one binding map so repeated placeholders must agree across arguments.
                    for (int i = 0; i < (pattern as CompoundExpression).Arguments.Count; i++)
                    {
                        Expr argTemplate = (pattern as CompoundExpression).Arguments[i];
                        Expr argHypo = (hypo as CompoundExpression).Arguments[i];
                        if (!tryMatchTemplate(argTemplate, argHypo, substitutions))
                            return false;
                    }

                    return true;
                }
            }
            else
                throw new NotImplementedException();
        }

        private static bool relatedOperators(Operator op, Operator op2)
        {
            // Only the pairs (<= in the pattern, < in the hypothesis) and (>= in the pattern, > in
            // the hypothesis) are related, so the order of the parameters matters.
            return op is LessThanEqualsOperator && op2 is LessThanOperator ||
                op is GreaterThanEqualsOperator && op2 is GreaterThanOperator;
        }

        public static Expr changeToVersionedVars(Expr e, int version)
        {
            // Gives every plain variable the same version by building a version map and
            // delegating; GetVariables accepts only plain variables, constants and compounds, so
            // other leaf kinds throw before any rewriting.
            var allVars = GetVariables(e);
            Dictionary<Variable, int> versions = new Dictionary<Variable, int>();
            foreach (var v in allVars)
                if (!versions.ContainsKey(v))
                    versions.Add(v, version);
            return changeToVersionedVars(e, versions);
        }
        public static Expr changeToVersionedVars(Expr e, Dictionary<Variable, int> versions)
        {
            // Versioned variables are rejected, and each plain variable must have an entry in
            // versions or the dictionary indexer throws.
            if (e is VersionedVar)
            {
                throw new Exception("Contains versioned variables. Not allowed.");
            }
            else if (e is Variable)
            {
                Variable v = e as Variable;
                return ExpressionFactory.GetInstance().GetVersionedVariable(v.Name, versions[v]);
            }
            else if (e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
            {
                return e;
            }
            else if (e is CompoundExpression)
            {
                List<Expr> newExpr = new List<Expr>();
                foreach (Expr expr in (e as CompoundExpression).Arguments)
                    newExpr.Add(changeToVersionedVars(expr, versions));
                return ExpressionFactory.GetInstance().GetCompoundExpr((e as CompoundExpression).Operator, newExpr);
            }
            else
                throw new Exception("Invalid code path");
        }

        public static Expr changeToVersionedVars(Expr e)
        {
            // Turns plain variables whose names end in a colon and a number into versioned
            // variables: x:3 gives x at version 3, and a:b:2 splits at the last colon into a:b at
            // version 2. Names without a colon stay plain, and a non-numeric suffix such as x:old
            // throws.
            if (e is VersionedVar)
            {
                return e;
            }
            else if (e is Variable)
            {
                string name = (e as Variable).Name;
                if (!name.Contains(':'))
                    return e;
                int lastPos = name.LastIndexOf(':');
                int version;
                if (!int.TryParse(name.Substring(lastPos + 1), out version))
                    throw new Exception("Invalid version number");
                return ExpressionFactory.GetInstance().GetVersionedVariable(name.Substring(0, lastPos), version);
            }
            else if (e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
            {
                return e;
            }
            else if (e is CompoundExpression)
            {
                // ConvertAll with the method group applies this one-argument overload to each
                // argument.
                List<Expr> newExpr = (e as CompoundExpression).Arguments.ConvertAll(changeToVersionedVars);
                return ExpressionFactory.GetInstance().GetCompoundExpr((e as CompoundExpression).Operator, newExpr);
            }
            else
                throw new Exception("Invalid code path");
        }

        public static Expr changeToUnknowns(Expr e, bool relational)
        {
            return changeToUnknowns(e, relational, new List<Expr>());
        }

        public static Expr changeToUnknowns(Expr e, bool relational, List<Expr> quantifiedVars)
        {
            // Versioned variables named U followed by an integer become unknowns with that ID and
            // the variable's version, so U7 at version 2 becomes unknown 7 at version 2; other
            // versioned names are kept, and U alone or U with a non-numeric rest throws.
            if (e is VersionedVar)
            {
                VersionedVar v = e as VersionedVar;
                if (!v.Name.StartsWith("U"))
                    return e;
                int id;
                if (!int.TryParse(v.Name.Substring(1), out id))
                    throw new Exception("Starting with U indicates unknown. The remainder should be the numerical ID.");

                // relational selects an unknown predicate; otherwise an unknown expression is
                // built.
                if (relational)
                    return ExpressionFactory.GetInstance().GetUnknownPredicate(id, v.Version);
                else
                    return ExpressionFactory.GetInstance().GetUnknownExpression(id, v.Version);
            }
            else if (e is Variable)
            {
                // A plain variable is allowed only when an enclosing quantifier binds it.
                if (quantifiedVars.Contains(e))
                    return e;

                throw new Exception("Only versioned names are supposed to get here.");
            }
            else if (e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
            {
                return e;
            }
            else if (e is CompoundExpression)
            {
                CompoundExpression ce = e as CompoundExpression;
                // Arguments of a relational operator are terms, so unknowns below it become
                // expressions, while arguments of any other operator become predicates. E.g. U1 &&
                // (U2 <= U3) turns U1 into a predicate and U2 and U3 into expressions.
                bool arg_relational = !(ce.Operator is RelationalOperator);

                List<Expr> newExpr = new List<Expr>();
                List<Expr> argExprs = (e as CompoundExpression).Arguments;
                List<Expr> argQuantifiedVars = new List<Expr>(quantifiedVars);
                // A quantified node keeps its bound variables unchanged at the front and converts
                // only its body, which may use those variables; the copied list keeps them from
                // reaching sibling subtrees.
                if (ce is QuantifiedCompoundExpression)
                {
                    QuantifiedCompoundExpression qce = ce as QuantifiedCompoundExpression;
                    newExpr.AddRange(qce.QuantifiedVars);
                    argExprs = new List<Expr>() { qce.QuantifiedExpr };
                    argQuantifiedVars.AddRange(qce.QuantifiedVars);
                }
                foreach (Expr arg in argExprs)
                    newExpr.Add(changeToUnknowns(arg, arg_relational, argQuantifiedVars));
                return ExpressionFactory.GetInstance().GetCompoundExpr((e as CompoundExpression).Operator, newExpr);
            }
            else
                throw new Exception("Invalid code path");
        }

        public static Expr indiscriminatelyConvertToVersioned_CALL_ONLY_IF_SURE(Expr e)
        {
            // Turns every plain variable, whatever its name, into a versioned variable through the
            // factory's overload without a version, keeping versioned variables and constants. A
            // quantified node keeps its bound variables as they are and converts only its last
            // argument.
            if (e is VersionedVar)
            {
                return e;
            }
            else if (e is Variable)
            {
                return ExpressionFactory.GetInstance().GetVersionedVariable((e as Variable).Name);
            }
            else if (e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
            {
                return e;
            }
            else if (e is CompoundExpression)
            {
                List<Expr> newExpr = new List<Expr>();
                List<Expr> argExprs = (e as CompoundExpression).Arguments;
                int iStart = 0;
                if (e is QuantifiedCompoundExpression)
                {
                    newExpr.AddRange((e as QuantifiedCompoundExpression).QuantifiedVars);
                    iStart = argExprs.Count - 1;
                }
                for (; iStart < argExprs.Count; iStart++)
                    newExpr.Add(indiscriminatelyConvertToVersioned_CALL_ONLY_IF_SURE(argExprs[iStart]));
                return ExpressionFactory.GetInstance().GetCompoundExpr((e as CompoundExpression).Operator, newExpr);
            }
            else
                throw new Exception("Invalid code path");
        }

        public static Expr makeVersioned(Expr e, int version)
        {
            // Gives every plain variable the given version. An already versioned variable throws,
            // as does any node kind not listed, and unlike changeToVersionedVars this has no
            // quantifier handling and rebuilds every argument.
            if (e is VersionedVar)
            {
                throw new Exception("Already contains a versioned variable.");
            }
            else if (e is Variable)
            {
                return ExpressionFactory.GetInstance().GetVersionedVariable((e as Variable).Name, version);
            }
            else if (e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
            {
                return e;
            }
            else if (e is CompoundExpression)
            {
                CompoundExpression ce = e as CompoundExpression;
                List<Expr> argExprs = ce.Arguments;
                List<Expr> newExpr = new List<Expr>();
                for (int i = 0; i < argExprs.Count; i++)
                    newExpr.Add(makeVersioned(argExprs[i], version));
                return ExpressionFactory.GetInstance().GetCompoundExpr((e as CompoundExpression).Operator, newExpr);
            }
            else
                throw new Exception("Invalid code path");
        }

        public static Expr makeUnversioned(Expr e)
        {
            // Drops versions: each versioned variable becomes the plain variable of the same name
            // and each unknown is rebuilt from its ID alone. A plain variable throws, so the tree
            // must be fully versioned.
            if (e is VersionedVar)
            {
                return ExpressionFactory.GetInstance().GetVariable((e as VersionedVar).Name);
            }
            else if (e is Variable)
            {
                throw new Exception("Already contains an unversioned variable.");
            }
            else if (e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool>)
            {
                return e;
            }
            else if (e is UnknownExpression)
            {
                return ExpressionFactory.GetInstance().GetUnknownExpression((e as UnknownExpression).ID);
            }
            else if (e is UnknownRelationalExpression)
            {
                return ExpressionFactory.GetInstance().GetUnknownExpression((e as UnknownRelationalExpression).ID);
            }
            else if (e is CompoundExpression)
            {
                CompoundExpression ce = e as CompoundExpression;
                List<Expr> argExprs = ce.Arguments;
                List<Expr> newExpr = new List<Expr>();
                for (int i = 0; i < argExprs.Count; i++)
                    newExpr.Add(makeUnversioned(argExprs[i]));
                return ExpressionFactory.GetInstance().GetCompoundExpr((e as CompoundExpression).Operator, newExpr);
            }
            else
                throw new Exception("Invalid code path");
        }
        public static string ToInlineString(Expr e)
        {
            // Prints the tree in fully parenthesized infix form, wrapping each leaf's ToString in
            // parentheses.
            if (e is VersionedVar ||
                e is Variable || e is ConstantExpr<int> || e is ConstantExpr<string> || e is ConstantExpr<bool> ||
                e is Unknown)
            {
                return "(" + e.ToString() + ")";
            }
            else if (e is CompoundExpression)
            {
                CompoundExpression ce = e as CompoundExpression;
                List<string> args = ce.Arguments.ConvertAll(ToInlineString);
                // Zero arguments throw, and one argument is accepted only for negation, printed
                // with the operator before the operand. Two or more arguments get the operator
                // between each neighbouring pair, so if addition prints as +, x + 1 + y gives ((x)
                // + (1) + (y)).
                switch (args.Count)
                {
                    case 0:
                        throw new Exception("No args!?");
                    case 1:
                        if (!(ce.Operator is NegationOperator))
                            throw new Exception("No do not know of any unary operator other than negation.");
                        return "(" + ce.Operator + " " + args[0] + ")";
                    default:
                        string str = args[0];
                        for (int i = 1; i < args.Count; i++)
                            str = str + " " + ce.Operator + " " + args[i];
                        return "(" + str + ")";
                }
            }
            else
                throw new Exception("Invalid code path");
        }
    }
}
