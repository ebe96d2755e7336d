/*
 * Pairs each unknown in a constraint set with the set of candidate facts it may take, and records
 * which loop guard each derived ranking fact came from. The constructor stores the predicates,
 * typed expressions and expected solution, then runs computeAllFacts once. NewUnksFromCnstrs runs
 * it again on later constraints into the same two maps. Expression unknowns share one fact set per
 * type and predicate unknowns share one set of all predicates. A ranking unknown's set is built
 * from the facts of its loop's guard unknown: each ordering guard is rewritten as a difference
 * that must be at least zero, then simplified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;

namespace BELRETIX.Belrifen.Domains.Paths
{
    /// <summary>
    /// Both maps only grow: an unknown already in allFacts keeps its first set, and a ranking fact
    /// already in rankingAndGuards keeps its first guard.
    /// </summary>
    public class VCSemantics
    {
        string name;
        string filename;
        public string Filename { get { return filename; } }
        public string Name { get { return name; } }

        /// <summary>
        /// Only the constructor's set is kept here; sets passed to NewUnksFromCnstrs only add to
        /// the maps.
        /// </summary>
        CnstrSet constraints;
        public CnstrSet Constraints { get { return constraints; } }

        List<IAbstractElement> predicates;
        /// <summary>
        /// Each candidate expression with its type; computeAllFacts groups these by type.
        /// </summary>
        Map<Expr, Types> expressions;
        /// <summary>
        /// Stored and returned as given; no method here reads or changes it.
        /// </summary>
        Map<Unknown, Set<Fact>> expected;
        public Map<Unknown, Set<Fact>> ExpectedSoln { get { return expected; } }

        /// <summary>
        /// Unknown to candidate facts. Unknowns with the same type, and all predicate unknowns,
        /// hold the same set instance.
        /// </summary>
        Map<Unknown, Set<Fact>> allFacts;
        /// <summary>
        /// Ranking fact to the guard fact it was derived from, shared by every loop and every call.
        /// </summary>
        Map<Fact, Fact> rankingAndGuards;
        public Map<Fact, Fact> RanksAndGuards { get { return rankingAndGuards; } }

        public VCSemantics(string fname, string name, CnstrSet constraints, List<IAbstractElement> preds, Map<Expr, Types> exps, Map<Unknown, Set<Fact>> expected)
        {
            this.filename = fname;
            this.name = name;
            this.constraints = constraints;
            this.predicates = preds;
            this.expressions = exps;
            this.expected = expected;

            this.allFacts = new Map<Unknown, Set<Fact>>();
            this.rankingAndGuards = new Map<Fact, Fact>();
            // Must come after predicates and expressions are assigned, because computeAllFacts
            // reads both fields.
            computeAllFacts(allFacts, rankingAndGuards, this.constraints);
        }

        /// <summary>
        /// Unknowns already in allFacts keep their sets, so only unknowns first seen in
        /// cegiCnstrSet get entries.
        /// </summary>
        public void NewUnksFromCnstrs(CnstrSet cegiCnstrSet)
        {
            //Note that, we do not add any new expected solutions here.
            //This method is called only to complete the allFacts map for
            //the newly created unknowns.
            computeAllFacts(allFacts, rankingAndGuards, cegiCnstrSet);        
        }

        /// <summary>
        /// Fills allFacts in three passes: expression unknowns, predicate unknowns, then ranking
        /// unknowns, and adds ranking-to-guard pairs into ranks.
        /// </summary>
        void computeAllFacts(Map<Unknown, Set<Fact>> allFacts, Map<Fact, Fact> ranks, CnstrSet constraints)
        {
            Set<Unknown> exprUnks, predUnks;

            {
                Pair<List<Unknown>, List<Unknown>> rankingInfo;

                Map<Unknown, Types> exprTypes;
                // Asks GetAllUnknowns to erase versions. Ranking unknowns are picked out from the
                // loops separately.
                bool eraseVersions = true;
                // Erased unknowns are what the lookups below compare against, matching the erased
                // rank and guard unknowns from getAllRankingFn.
                constraints.GetAllUnknowns(out exprUnks, out exprTypes, out predUnks, eraseVersions);

                // rankingInfo.L holds each loop's erased rank unknown and rankingInfo.R the
                // matching guard unknown.
                getAllRankingFn(constraints.Loops, out rankingInfo);

                // Every predicate unknown shares this single set, built from all the given
                // predicates.
                Set<Fact> defaultPredSet = new HybridSet<Fact>();
                foreach (IAbstractElement p in predicates)
                    defaultPredSet.Add(Fact.GetFact(p));

                // One fact set per type, so every expression unknown of a type points at the same
                // set.
                Map<Types, Set<Fact>> exprMap = new Map<Types, Set<Fact>>();

                Dictionary<Expr, ProgramType> symTab = SymbolTable.GetInstance().GetGlobalTable();

                foreach (Expr e in expressions.Keys)
                {
                    Types type = expressions[e];
                    if (!exprMap.ContainsKey(type))
                        exprMap.Add(type, new HybridSet<Fact>());

                    exprMap[type].Add(Fact.GetFact(e));
                }

                // An expression unknown whose type has no entry in expressions makes exprMap[...]
                // throw, so every such type needs at least one expression.
                foreach (Unknown u in exprUnks)
                {
                    // Ranking unknowns are skipped here and filled by the loop below from their
                    // guards, not from typed expressions. Each remaining expression unknown gets
                    // the expression set shared by its type, and an unknown already present keeps
                    // its earlier set.
                    if (!allFacts.ContainsKey(u) && !rankingInfo.L.Contains(u))
                        allFacts.Add(u, exprMap[exprTypes[u]]);
                }

                foreach (Unknown u in predUnks)
                {
                    // A guard unknown is usually found here; the ranking pass below throws if a
                    // guard unknown has no entry by then.
                    if (!allFacts.ContainsKey(u))
                        allFacts.Add(u, defaultPredSet);
                }

                // Runs after the expression and predicate loops so each loop's guard unknown
                // already has its fact set, because the lookup below reads allFacts at the guard's
                // index.
                // The L and R lists are parallel, one entry per loop.
                for (int i = 0; i < rankingInfo.L.Count; i++)
                    if (!allFacts.ContainsKey(rankingInfo.L[i])) //In case there are multiple loops.
                        allFacts.Add(rankingInfo.L[i], extractRankingExpr(allFacts[rankingInfo.R[i]], ranks));
            }
        }

        /// <summary>
        /// Variables found in the symbol table take their converted program type, array-write
        /// expressions are IntArray, and everything else defaults to Int.
        /// </summary>
        Types getExprType(Expr e, Dictionary<Expr, ProgramType> symTab)
        {
            if (e is Variable && symTab.ContainsKey(e))
                return SymbolTable.GetInstance().programTypeToTheoremProverType(symTab[e]);
            else if(e is CompoundExpression && (e as CompoundExpression).Operator is ArrayWriteOperator)
                return Types.IntArray;
            return Types.Int;
        }
       
        /// <summary>
        /// Turns guard facts into ranking candidates in three steps; for example x &gt; 0 becomes 0
        /// &lt; x reversed to x &gt; 0, then (x - 0) - 1, then x - 1.
        /// </summary>
        Set<Fact> extractRankingExpr(Set<Fact> loopGuards, Map<Fact, Fact> ranks)
        {
            Set<Fact> rankingFacts = new HybridSet<Fact>();

            // Maps each intermediate expression back to its guard fact; each rewrite step moves
            // the entry to the new expression.
            Dictionary<Expr, Fact> origin = new Dictionary<Expr, Fact>();
            List<Expr> exprs = simplifySomeCases(getGTEZero(getGTEAndGT(loopGuards.ToList(), origin), origin), origin);

            Fact f;
            foreach (Expr expr in exprs)
            {
                rankingFacts.Add(f = Fact.GetFact(expr));

                // A ranking fact reached from two guards must point to the same guard, because
                // ranks keeps one guard per fact.
                if (ranks.ContainsKey(f))
                {
                    if (!ranks[f].Equals(origin[expr]))
                        throw new Exception("Map contains key with different value-map.");
                }
                else
                    ranks.Add(f, origin[expr]);

            }

            return rankingFacts;
        }

        /// <summary>
        /// Dictionary.Add throws if newKey is already present, so two guards that rewrite to the
        /// same expression stop the rewrite.
        /// </summary>
        void changeKey(Expr oldKey, Expr newKey, Dictionary<Expr, Fact> origin)
        {
            origin.Add(newKey, origin[oldKey]);
            origin.Remove(oldKey);
        }
        List<Expr> simplifySomeCases(List<Expr> list, Dictionary<Expr, Fact> origin)
        {
            return list.ConvertAll(e => simplifySomeCases(e, origin));
        }

        /// <summary>
        /// Expects a compound expression, which getGTEZero always produces.
        /// </summary>
        Expr simplifySomeCases(Expr e, Dictionary<Expr, Fact> origin)
        {
            Expr ret;
            CompoundExpression ce = e as CompoundExpression;
            ExpressionFactory ef = ExpressionFactory.GetInstance();
            OperatorsFactory op = OperatorsFactory.GetInstance();
            // Drops a zero operand from a binary sum, so x + 0 and 0 + x both become x.
            if (ce.Operator is AdditionOperator)
            {
                if (ce.Arguments.Count == 2)
                {
                    if (ce.Arguments[1] is ConstantExpr<int> && (ce.Arguments[1] as ConstantExpr<int>).Value == 0)
                    {
                        ret = ce.Arguments[0];
                        changeKey(e, ret, origin);
                        return ret;
                    }
                    else if (ce.Arguments[0] is ConstantExpr<int> && (ce.Arguments[0] as ConstantExpr<int>).Value == 0)
                    {
                        ret = ce.Arguments[1];
                        changeKey(e, ret, origin);
                        return ret;
                    }
                }
                else if (ce.Arguments.Count == 3)
                {
                    throw new NotImplementedException("Can we do something here.");
                }
            }
            else if (ce.Operator is SubtractOperator)
            {
                // Binary subtraction is the only form handled; any other argument count throws.
                if (ce.Arguments.Count != 2)
                    throw new Exception("nary subtraction not supported by theorem prover.");

                // x - 0 becomes x, which is how a guard x >= 0 yields the ranking fact x.
                if (ce.Arguments[1] is ConstantExpr<int> && (ce.Arguments[1] as ConstantExpr<int>).Value == 0)
                {
                    ret = ce.Arguments[0];
                    changeKey(e, ret, origin);
                    return ret;
                }
                else if (ce.Arguments[1] is ConstantExpr<int> && (ce.Arguments[1] as ConstantExpr<int>).Value == 1)
                {
                    // Handles the minus-one form from strict guards: (x - 0) - 1 becomes x - 1.
                    if (ce.Arguments[0] is CompoundExpression)
                    {
                        CompoundExpression nested = ce.Arguments[0] as CompoundExpression;

                        if (nested.Operator is SubtractOperator)
                        {
                            if (nested.Arguments[1] is ConstantExpr<int> && (nested.Arguments[1] as ConstantExpr<int>).Value == 0)
                            {
                                ret = ef.GetCompoundExpr(ce.Operator, nested.Arguments[0], ce.Arguments[1]);
                                changeKey(e, ret, origin);
                                return ret;
                            }
                            else if (nested.Arguments[0] is ConstantExpr<int> && (nested.Arguments[0] as ConstantExpr<int>).Value == 0)
                            {
                                // (0 - y) - 1 becomes -1 - y; a guard y < 0 reaches this case as 0
                                // > y.
                                ret = ef.GetCompoundExpr(ce.Operator, ef.GetConstant(-1), nested.Arguments[1]);
                                changeKey(e, ret, origin);
                                return ret;
                            }
                        }
                    }
                }
            }
            return e;
        }
       
        /// <summary>
        /// Every input is a &gt;= or &gt; expression from getGTEAndGT, so the final branch is never
        /// reached from extractRankingExpr.
        /// </summary>
        List<Expr> getGTEZero(List<Expr> list, Dictionary<Expr, Fact> origin)
        {
            return list.ConvertAll(e =>
                {
                    Expr ret;
                    CompoundExpression ce = e as CompoundExpression;

                    ExpressionFactory ef = ExpressionFactory.GetInstance();
                    OperatorsFactory op = OperatorsFactory.GetInstance();

                    // a >= b becomes a - b, which is non-negative exactly when the guard holds.
                    if (ce.Operator is GreaterThanEqualsOperator)
                    {
                        ret = ef.GetCompoundExpr(op.SubOp, ce.Arguments[0], ce.Arguments[1]);
                        changeKey(e, ret, origin);
                        return ret;
                    }
                    else if (ce.Operator is GreaterThanOperator)
                    {
                        //rank > (e) --> rank-(e) -1 >= 0
                        ret = ef.GetCompoundExpr(op.SubOp, ef.GetCompoundExpr(op.SubOp, ce.Arguments[0], ce.Arguments[1]), ef.GetConstant(1));
                        // For a > b the difference minus one is non-negative, for example a = 5, b
                        // = 3 gives 5 - 3 - 1 = 1.
                        changeKey(e, ret, origin);
                        return ret;
                    }
                    else
                        throw new NotImplementedException("Unreachable");
                });
        }

        /// <summary>
        /// Keeps only guards that use &gt;=, &gt;, &lt;= or &lt;, then flips &lt;= and &lt; so
        /// every result uses &gt;= or &gt;. A guard that is not relational throws.
        /// </summary>
        List<Expr> getGTEAndGT(List<Fact> facts, Dictionary<Expr, Fact> origin)
        {
            List<Fact> ranks;
            // Facts with any other relational operator are dropped here rather than rejected.
            ranks = facts.FindAll(f =>
                {
                    Expr e = f.PredToExpr();
                    if (!(e is RelationalCompoundExpression))
                        throw new Exception("Invalid predicate.");
                    CompoundExpression ce = e as CompoundExpression;
                    return ce.Operator is GreaterThanEqualsOperator ||
                            ce.Operator is GreaterThanOperator ||
                            ce.Operator is LessThanEqualsOperator ||
                            ce.Operator is LessThanOperator;

                });
          
            return ranks.ConvertAll<Expr>(f =>
                 {
                     Expr ret, e = f.PredToExpr();
                     if (!(e is RelationalCompoundExpression))
                         throw new Exception("Invalid predicate.");


                     ExpressionFactory ef = ExpressionFactory.GetInstance();
                     OperatorsFactory op = OperatorsFactory.GetInstance();


                     CompoundExpression ce = e as CompoundExpression;
                     // Already in >= or > form, so the guard expression is used as it is.
                     if (ce.Operator is GreaterThanEqualsOperator ||
                        ce.Operator is GreaterThanOperator)
                     {
                         ret = e;
                         origin.Add(ret, f);
                         return ret;
                     }
                     else if (ce.Operator is LessThanEqualsOperator)
                     {
                         //e1 <= e2 --> e2>=e1

                         ret = ef.GetCompoundExpr(op.GreaterEqualsOp, ce.Arguments[1], ce.Arguments[0]);
                         origin.Add(ret, f);
                         return ret;
                     }
                     else if (ce.Operator is LessThanOperator)
                     {
                         //e1 < e2 --> e2 > e1
                         ret = ef.GetCompoundExpr(op.GreaterThanOp, ce.Arguments[1], ce.Arguments[0]);
                         origin.Add(ret, f);
                         return ret;
                     }
                     else
                         throw new NotImplementedException("We do not handle other operators as of the time being.");
                 });
        }

        /// <summary>
        /// Builds the parallel rank and guard lists in loop order, erasing versions so they match
        /// the erased unknowns in allFacts.
        /// </summary>
        void getAllRankingFn(List<Loop> loops, out Pair<List<Unknown>, List<Unknown>> rankingfn)
        {
            List<Unknown> ranks = new List<Unknown>();
            List<Unknown> guards = new List<Unknown>();

            foreach (Loop loop in loops)
            {
                ranks.Add(loop.Rank.Erased());
                guards.Add(loop.Guard.Erased());
            }

            rankingfn = new Pair<List<Unknown>, List<Unknown>>(ranks, guards);
            
        }
        
        /// <summary>
        /// The same map instance that NewUnksFromCnstrs keeps adding to.
        /// </summary>
        public Map<Unknown, Set<Fact>> AllFacts { get { return allFacts; } }       
    }
}
