/*
 * Declares the enums, callback delegates and interfaces that the quantified domain shares.
 * CompositeDomain and DisjunctElement refer to each other through Wrapper and getDisjunct.
 * TheoremProver works with Z3 Term, FuncDecl and Model types, and overloads CheckImplication for
 * CDomElem, LIAHeapDom and ConjunctiveFact. VCSolver takes its options through set-only properties
 * and returns CandidateSolution values.
 */
using System;
using System.Collections.Generic;

using Microsoft.Z3;

using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;
using BELRETIX.Belrifen.Domains.Paths;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public enum FixedPointType { GFP, LFP, ANY, BOTH };

    public enum SolutionStrategy { IterativeFixpoint, ConstraintFixpoint };

    public enum ConstraintMode { CUTPOINT, ASSISTEDMANUAL, MANUAL }

    public enum UnknownCreed { Void, Invariant, Guard, PrgExprEquality }

    public enum UnknownType { Strongest, Weakest, Unconstrained }

    public enum Polarity { Positive, Negative }

    public delegate void Permission();
    /// <summary>
    /// Returns the current set of candidate solutions.
    /// </summary>
    public delegate BELRETIX.Belrifen.ProgramDS.Set<CandidateSolution> CurrentSolutions();
    public delegate void SolverRecvCallBack(CandidateSolution s);
    /// <summary>
    /// Receives a set of verification-condition expressions together with the ProgramConstraint
    /// they belong to.
    /// </summary>
    public delegate void SolverRecvVC(Set<BELRETIX.Belrifen.ProgramDS.Expr> vcs, ProgramConstraint pc);
    public delegate bool CheckFlag();

	public interface Inv
	{
        int ID { get; }

        // each domain is also a factory to create an unknown!
        Inv CreateNewUnknown(string procName, List<string> template, ConstraintMode mode);
	}

    /// <summary>
    /// The composite domain. Aggregates base domains into a disjunction.
    /// </summary>
    public interface CompositeDomain
    {
        DisjunctElement Wrapper { get; }
        List<UnknownConjunct> Unknowns { get; }
        /// <summary>
        /// Maps each unknown conjunct to a tuple holding its polarity, a string and a CDomElem.
        /// </summary>
        Dictionary<UnknownConjunct,
                   BELRETIX.Belrifen.ProgramDS.Tuple<Polarity, string, CDomElem>> UnknownData { get; }
        /// <summary>
        /// Besides the text, takes a program location, a disjunct location and a conjunct location.
        /// </summary>
        CompositeDomain Parse(string s, int prgLoc, int disjLoc, int cnjLoc);
        List<BaseElement> GetBaseElements();
        void applyNegatedStatements(List<Statement> stmts);
        void applyNegatedStatement(Statement stmt);
        bool ImpliesFalse();
        CompositeDomain Clone();
        void Meet(CompositeDomain elem);
        void Meet(BaseElement elem);
        /// <summary>
        /// The positive flag chooses whether the predicate is met as given or negated.
        /// </summary>
        void Meet(IPredicate iPred, bool positive);
        bool TriviallyImpliesFalse();
        bool SyntacticallyEquals(CompositeDomain constr);
        CompositeDomain CreateUnknownUsingTemplate(List<TemplateParameters> Templates, int prgLoc, int disjLoc);
        string ToString();
    }

    /// <summary>
    /// Holds a disjunct of a CompositeDomain
    /// </summary>
    public interface DisjunctElement
    {
        UnknownType getType { get; }
        UnknownCreed getCreed { get; }
        bool IsKnown { get; }
        int getID { get; }
        CompositeDomain getDisjunct { get; }
        CompositeDomain getDisjunctInUnknown();
        CompositeDomain getDisjunctInKnown();
        DisjunctElement applyMap(Dictionary<Variable, Variable> map);
        List<BaseElement> Negate();
        string ToString();
        /// <summary>
        /// Builds a disjunct from a name, an id, its UnknownType and UnknownCreed, a count,
        /// templates and a QuantifiedSAT.
        /// </summary>
        DisjunctElement CreateNew
            (string p, int id, UnknownType t, UnknownCreed c,
             int n, List<TemplateParameters> Ts, QuantifiedSAT s);
    }

    public interface TheoremProver
    {
        int Verbose { get; }
        /// <summary>
        /// Builds a Z3 Term from the parsed expression, using opFns to find each operator's
        /// function declaration and bnds to find each variable's term.
        /// </summary>
        Term ParsePredicate
            (RelationalCompoundExpression parsed,
             Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds);

        bool CheckImplication(CDomElem antecedent, CDomElem consequent);
        bool CheckBooleanEquiv(GDCandUFSAtomicElement atom, bool bValue);
        bool CheckImplication(LIAHeapDom antecedent, LIAHeapDom consequent);

        // For PathAbs
        bool CheckImplication(ConjunctiveFact left, ConjunctiveFact right);
        /// <summary>
        /// On return, model holds the Model produced by the check.
        /// </summary>
        bool GetSAT(ConjunctiveFact fact, out Model model);
        bool GetNegSAT(List<ConjunctiveFact> facts, out Model model);
    }

    public interface VCSolver
    {
        /// <summary>
        /// These options are write-only, so callers cannot read them back.
        /// </summary>
        bool DebugMode { set; }
        bool SingleThreaded { set; }
        bool DoEnumerateSolutions { set; }
        bool DoGenerateLatticeEndpoints { set; }
        CandidateSolution Solve();
        Set<CandidateSolution> OptimallyWeakest();
        Set<CandidateSolution> OptimallyStrongest();
        Set<CandidateSolution> OptimalSpecification();
    }
}
