/*
 * Translates the analysis's abstract facts (conjunctive facts, LIAHeapDom elements, guarded,
 * predicate and quantified facts) into Z3 terms, then decides implication, satisfiability and
 * per-atom truth with a pool of Z3 contexts handed out per thread. A caller takes a prover with
 * GetInstance, which binds one pooled instance to the current thread, and returns it with
 * ReleaseInstance; the private Z3 checks refuse a prover that is not bound to the caller. The
 * public checks wrap their work in Push and Pop, so the context falls back to a base that holds
 * the reachability, arithmetic and user axioms asserted at setup. The GetTermFromFact overloads,
 * ParseTerm and ParsePredicate lower facts to terms, replace operators by axiomatised
 * uninterpreted functions and give quantifiers trigger patterns, and checkAll proves the split
 * consequents in stages. Verbosity and the three check options are static, so setting them through
 * one prover changes them for every prover.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BELRETIX.Belrifen.ProgramDS;
using static BELRETIX.Belrifen.ProgramDS.Utils;
using BELRETIX.Belrifen.Domains.Paths;

using System.Reflection;
using Microsoft.Z3;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
	/// <summary>
	/// Each instance owns one Z3 context and two memo tables; the static fields hold the pool that
	/// all threads share under ProversLock.
	/// </summary>
	public class Z3TheoremProver : TheoremProver {
		/// <summary>
		/// Created by the first Reset and kept for the instance's life; its scope stack starts with
		/// the Push made in the constructor.
		/// </summary>
		private Microsoft.Z3.Context z3;
		/// <summary>
		/// ProversLock guards Provers (the free instances) and Assigned (thread hash code to bound
		/// instance); GetInstance and ReleaseInstance move instances between the two.
		/// </summary>
		private static Object ProversLock = new Object();
		private static List<Z3TheoremProver> Provers;
		private static Dictionary<Int32, Z3TheoremProver> Assigned;
		/// <summary>
		/// Above 0, checks and axioms are logged; above 1, the whole context and each quantifier
		/// encoding are also dumped.
		/// </summary>
		private static int verbose;
		/// <summary>
		/// These three options steer checkAll for LIAHeapDom and CheckImplication on a Z3 term;
		/// they are static, so one setter changes every prover.
		/// </summary>
		private static bool doCheckSeparatelyUnderUnquant;
		private static bool doSplitAntecedents;
		private static bool doGenerateModel;
		public int Verbose { get { return verbose; } set { verbose = value; } }
		public bool DoCheckSeparatelyUnderUnquant { set { doCheckSeparatelyUnderUnquant = value; } }
		public bool DoSplitAntecedents { set { doSplitAntecedents = value; } }
		public bool DoGenerateModel { set { doGenerateModel = value; } }
		/// <summary>
		/// Cache of CheckImplication results for CDomElem pairs, keyed on the (antecedent,
		/// consequent) pair. Both true and false results are stored.
		/// </summary>
		private Dictionary<Pair<CDomElem, CDomElem>, bool> MemoizeImplication;
		/// <summary>
		/// Cache of CheckBooleanEquiv results, keyed on a copy of the atom together with the truth
		/// value asked about.
		/// </summary>
		private Dictionary<Pair<GDCandUFSAtomicElement, bool>, bool> MemoizeImplicationAtom;
		private int ProverID;

		/// <summary>
		/// Binds a prover to the calling thread and returns it. A thread that already holds one
		/// gets the same instance back, so repeated calls do not use up the pool. The pool is built
		/// lazily on the first call, under the lock. When all NUM_PROVERS instances are bound to
		/// other threads, the call throws.
		/// </summary>
		public static TheoremProver GetInstance()
		{
			TheoremProver TP;
			int threadID;
			lock (ProversLock)
			{
				if (Provers == null)
					InitInstances();
				// The thread's hash code is the key. The release methods and the ownership checks
				// recompute it, so they must run on the thread that made this call.
				threadID = System.Threading.Thread.CurrentThread.GetHashCode();
				if (!Assigned.ContainsKey(threadID))
				{
					if (Provers.Count > 0)
					{
						// Takes the head of the free list. Released instances are appended at the
						// tail, so instances come back into use in the order they were released.
						Assigned.Add(threadID, Provers[0]);
						Provers.RemoveAt(0);
					}
					else
						throw new Exception("Ran out of provers");
				}
				TP = Assigned[threadID];
				(TP as Z3TheoremProver).CleanupMemoized();
			}
			return TP;
		}

		// Releases TP for the calling thread.
		public static void ReleaseInstance() 
		{
			int threadID;
			lock (ProversLock)
			{
				threadID = System.Threading.Thread.CurrentThread.GetHashCode();
				// The calling thread must hold a prover. Otherwise the dictionary indexer throws
				// KeyNotFoundException before anything goes back into the free list.
				Provers.Add(Assigned[threadID]);
				Assigned.Remove(threadID);
			}
		}

		// Releases TP for the calling thread, if and only if the thread is holding
		// one of the provers.
		public static void ReleaseInstanceIfHolding()
		{
			// ReleaseInstance takes the same lock again inside. C# monitors are re-entrant, so the
			// nested lock by the same thread does not block.
			lock (ProversLock)
			{
				// Assigned stays null until the first GetInstance, so before any prover exists
				// this method does nothing.
				if (Assigned != null && Assigned.ContainsKey(System.Threading.Thread.CurrentThread.GetHashCode()))
					ReleaseInstance();
			}
		}

		// Returns a list of all the prover instances.
		// The user must __GURANTEE__ thread-safety of the instances (e.g., caller
		// thread must be the only one holding any instance).
		// This method returns all provers irrespective of whether they are assigned
		// to other threads or not.
		public static List<Z3TheoremProver> _Unprotected_GetAllInstances()
		{
			// Provers and Assigned are null until the pool is built, so this must follow at least
			// one GetInstance. No lock is taken here.
			List<Z3TheoremProver> instances = new List<Z3TheoremProver>();
			instances.AddRange(Provers);
			instances.AddRange(Assigned.Values);
			return instances;
		}

		/// <summary>
		/// Runs once, under ProversLock, from GetInstance. Each constructor call creates its own Z3
		/// context and asserts the setup axioms into it, so startup work grows with NUM_PROVERS.
		/// </summary>
		private static void InitInstances()
		{
			Provers = new List<Z3TheoremProver>();
			for (int i = 0; i < MultiThreadedParams.NUM_PROVERS; i++)
				Provers.Add(new Z3TheoremProver(i));
			Assigned = new Dictionary<Int32, Z3TheoremProver>();
		}

		/// <summary>
		/// Map the analysis's operators to Z3 Context method names, which MakePredicate and
		/// MakeArithmetic call by reflection. operatorMap2 holds builders that take exactly two
		/// terms, operatorMap0 builders that take an argument list, and operatorMap1 the negation.
		/// </summary>
		Dictionary<Operator, String> operatorMap1;
		Dictionary<Operator, String> operatorMap2;
		Dictionary<Operator, String> operatorMap0;
		/// <summary>
		/// Uninterpreted functions for the reachability operators, filled once in the constructor.
		/// MakePredicate consults this map before the name maps.
		/// </summary>
		Dictionary<Operator, FuncDecl> extraFns;

		int MAX_ARTHM_ARITY = 2;
		/// <summary>
		/// The order matters. The operator maps must exist before any axiom is parsed, and Reset
		/// must create the context before CreateAndInitExtraFns declares functions in it. The
		/// reachability and arithmetic axioms are then asserted above the Push that Reset makes.
		/// </summary>
		private Z3TheoremProver(int id)
		{
			ProverID = id;
			MemoizeImplication = new Dictionary<Pair<CDomElem, CDomElem>, bool>();
			MemoizeImplicationAtom = new Dictionary<Pair<GDCandUFSAtomicElement, bool>, bool>();
			CreateAndInitOperatorMap();
			Reset(id);
			CreateAndInitExtraFns();
		}

		/// <summary>
		/// Reachability functions go into extraFns before any axiom is built, because parsing an
		/// Axiom reaches MakePredicate, which looks operators up in extraFns first. Both axiom sets
		/// share one symbol table, so a symbol used by both must have a single type.
		/// </summary>
		private void CreateAndInitExtraFns()
		{
			Dictionary<Expr, ProgramType> symTable;
			extraFns = new Dictionary<Operator, FuncDecl>();
			symTable = setupAxiomSymTable();
			assertReachabilityAxioms(ref extraFns, symTable);
			assertArithmeticUFSAxioms(ref extraFns, symTable);
		}

		private void CreateAndInitOperatorMap()
		{
			operatorMap1 = new Dictionary<Operator, string>();
			operatorMap2 = new Dictionary<Operator, string>();
			operatorMap0 = new Dictionary<Operator, string>();

			// Add, Sub, Mul, And and Or go into operatorMap0 because their Z3 builders take an
			// array of terms; the comparisons, Implies, Iff, Div and Rem take exactly two terms.
			OperatorsFactory opFactory = OperatorsFactory.GetInstance();
			operatorMap2.Add(opFactory.EqualsOp, "MkEq");
			operatorMap2.Add(opFactory.LessThanOp, "MkLt");
			operatorMap2.Add(opFactory.LessEqualsOp, "MkLe");
			operatorMap2.Add(opFactory.GreaterThanOp, "MkGt");
			operatorMap2.Add(opFactory.GreaterEqualsOp, "MkGe");
			operatorMap2.Add(opFactory.ImpliesOp, "MkImplies");
			operatorMap2.Add(opFactory.IffOp, "MkIff");
			operatorMap0.Add(opFactory.AddOp, "MkAdd");
			operatorMap0.Add(opFactory.SubOp, "MkSub");
			operatorMap0.Add(opFactory.MulOp, "MkMul");
			operatorMap2.Add(opFactory.DivOp, "MkDiv");
			operatorMap2.Add(opFactory.RemOp, "MkRem");
			operatorMap1.Add(opFactory.NegOp, "MkNot");
			operatorMap0.Add(opFactory.AndOp, "MkAnd");
			operatorMap0.Add(opFactory.OrOp, "MkOr");

			addAllArities(opFactory.AddOp, "MkAdd");
			addAllArities(opFactory.SubOp, "MkSub");
			addAllArities(opFactory.MulOp, "MkMul");
		}

		/// <summary>
		/// Registers the w-ary user-defined variants of an arithmetic operator, for w from 3 up to
		/// MAX_ARTHM_ARITY, under the same builder name.
		/// </summary>
		private void addAllArities(Operator op, string fn)
		{
			Operator opArity;
			for (int w = 3; w <= MAX_ARTHM_ARITY; w++)
			{
				getArityOperator(op, w, out opArity);
				operatorMap0.Add(opArity, fn);
			}
		}

		/// <summary>
		/// Leaves one open scope above the context's base. The axioms asserted later by the
		/// constructor sit inside it.
		/// </summary>
		private void Reset(int id)
		{
			if (z3 == null)
				z3 = MakeContext(id);

			z3.Push();
		}

		private void CleanupMemoized()
		{
		}

		/// <summary>
		/// MODEL is switched on so that CheckAndGetModel can return a model. The config is only
		/// needed while the context is built, so it is disposed right after.
		/// </summary>
		private Context MakeContext(int id)
		{
			Config cfg = new Config();
			cfg.SetParamValue("MODEL", "true");

			Microsoft.Z3.Context context = new Context(cfg);
			cfg.Dispose();
			return context;
		}

		public override string ToString()
		{
			return  "Prover ID:" + ProverID;
		}


		/// <summary>
		/// Answers whether the atom is always true (bValue true) or always false (bValue false). An
		/// atom that still has unknowns gives false without calling Z3. Otherwise each versioned
		/// variable is renamed to a fresh variable, so the answer concerns the atom alone under the
		/// prover's axioms. For true it checks that the atom is valid; for false it asserts the
		/// atom and checks that false follows, meaning the atom is unsatisfiable.
		/// </summary>
		public bool CheckBooleanEquiv(GDCandUFSAtomicElement atom, bool bValue)
		{
			// The key is built from a copy taken before atom is reassigned below, so later lookups
			// match on the caller's atom rather than on the renamed one.
			Pair<GDCandUFSAtomicElement, bool> atomValue = new Pair<GDCandUFSAtomicElement, bool>(atom.GetCopy() as GDCandUFSAtomicElement, bValue);
			if (MemoizeImplicationAtom.ContainsKey(atomValue))
				return MemoizeImplicationAtom[atomValue];

			z3.Push();
			bool result;
			List<Unknown> unknowns = atom.GetUnknowns();

			if (unknowns.Count > 0)
			{
				result = false;
			}
			else
			{
				List<VersionedVar> Xprime = atom.GetVersionedVariables();

				ExpressionFactory exprFactory = ExpressionFactory.GetInstance();
				Dictionary<VersionedVar, Expr> map1 = new Dictionary<VersionedVar, Expr>();
				// A versioned variable listed more than once gets a single fresh variable, so all
				// its occurrences stay one Z3 constant.
				foreach (VersionedVar v in Xprime)
					if (!map1.ContainsKey(v))
						map1.Add(v, exprFactory.GetFreshVariable());
				atom = new GDCandUFSAtomicElement(ExprGetter.SubstituteVar(atom.ToExpr(), map1));

				// Empty operator and bound maps mean operators are translated by the built-in Z3
				// builders and no variable is treated as bound.
				Term t = GetTermFromFact(atom, new Dictionary<BELRETIX.Belrifen.ProgramDS.Operator, Microsoft.Z3.FuncDecl>(), new Dictionary<Variable, Term>());
				if (bValue)
				{
					// Asserting true adds no constraint, so the check below asks whether t follows
					// from the axioms alone.
					z3.AssertCnstr(z3.MkTrue());
					result = CheckImplication(z3, t);
				}
				else
				{
					z3.AssertCnstr(t);
					result = CheckImplication(z3, z3.MkFalse());
				}
			}
			z3.Pop();
			MemoizeImplicationAtom[atomValue] = result;
			return result;
		}

		/// <summary>
		/// Operator functions for both sides are declared inside the Push, so their defining axioms
		/// disappear with the Pop. Both sides are then split into pieces and handed to the staged
		/// checkAll.
		/// </summary>
		public bool CheckImplication(ConjunctiveFact antecedent,
							ConjunctiveFact consequent)
		{
			bool result;
			Dictionary<Operator, FuncDecl> operatorFns = new Dictionary<Operator, FuncDecl>();
			z3.Push();
			getOperatorFunctions(antecedent, ref operatorFns);
			getOperatorFunctions(consequent, ref operatorFns);

			List<ConjunctiveFact> antecedents = split(antecedent);
			List<ConjunctiveFact> consequents = split(consequent);
			result = checkAll(antecedents, consequents, operatorFns);

			z3.Pop();
			return result;
		}

		/// <summary>
		/// Returns true without calling Z3 when isTriviallyTrue holds. Otherwise it works like the
		/// ConjunctiveFact overload: both sides are split per fact, and the result is true only if
		/// every consequent piece is proved. A consequent that splits into no pieces therefore
		/// counts as implied.
		/// </summary>
		public bool CheckImplication(LIAHeapDom antecedent,
										LIAHeapDom consequent)
		{
			bool result;
			Dictionary<Operator, FuncDecl> operatorFns = new Dictionary<Operator, FuncDecl>();
			if (isTriviallyTrue(antecedent, consequent))
				return true;
			// Level 1 prints the implication being checked; level 2 also dumps the whole context,
			// including every axiom asserted so far.
			if (verbose > 0)
			{
				Console.WriteLine(new String('*', 79));
				Console.WriteLine("CHECKING: " + antecedent + "\n\t => \n" + consequent);
				Console.WriteLine(new String('*', 79));

				if (verbose > 1)
				{
					Console.WriteLine("Z3 Context:");
					z3.Display(Console.Out);
					Console.WriteLine(new String('#', 79));
				}
			}

			z3.Push();
			getOperatorFunctions(antecedent, ref operatorFns);
			getOperatorFunctions(consequent, ref operatorFns);

			List<LIAHeapDom> antecedents = split(antecedent);
			List<LIAHeapDom> consequents = split(consequent);
			result = checkAll(antecedents, consequents, operatorFns);

			z3.Pop();
			return result;
		}


		/// <summary>
		/// Asserts all antecedent atoms together, then proves each consequent atom separately,
		/// stopping at the first one that does not follow. A consequent with no atoms is implied.
		/// Terms are built with fresh empty maps, so operators use the built-in Z3 builders. Both
		/// outcomes are cached per pair, and filterConsistent relies on this cache for its repeated
		/// checks.
		/// </summary>
		public bool CheckImplication(CDomElem antecedent,
						CDomElem consequent)
		{
			Pair<CDomElem,CDomElem> pair = new Pair<CDomElem,CDomElem>(antecedent, consequent);
			if(MemoizeImplication.ContainsKey(pair))
				return MemoizeImplication[pair];


			Converter<IAtomicFact, CDomAtomicFact> convert = (atom) => { return atom as CDomAtomicFact; };
			List<IAtomicFact> antecedentFacts = antecedent.GetAtomicFacts(SaturationFlag.NoSaturation);
			List<IAtomicFact> consequentFacts = consequent.GetAtomicFacts(SaturationFlag.NoSaturation);

			List<CDomAtomicFact> left = antecedentFacts.ConvertAll<CDomAtomicFact>(convert);
			List<CDomAtomicFact> right = consequentFacts.ConvertAll<CDomAtomicFact>(convert);

			List<Microsoft.Z3.Term> termsL = left.ConvertAll<Microsoft.Z3.Term>((atom) =>
					{
						return GetTermFromFact(atom, new Dictionary<Operator, FuncDecl>(), new Dictionary<Variable, Term>());
					}
				);

			bool allImplied = true;
			z3.Push();
			foreach (Microsoft.Z3.Term t in termsL)
				z3.AssertCnstr(t);

			foreach (CDomAtomicFact f in right)
			{	
				if (!CheckImplication(z3, GetTermFromFact(f, new Dictionary<Operator, FuncDecl>(), new Dictionary<Variable, Term>())))
				{
					if(verbose > 0)
						Console.WriteLine(antecedent + " => " + f + " does not hold!");
					allImplied = false;
					break;
				}
			}
			z3.Pop();

			if(allImplied && verbose > 0)
				Console.WriteLine(antecedent + " => " + consequent + " holds.");
			
			MemoizeImplication[pair] = allImplied;

			return allImplied;
		}

		/// <summary>
		/// Asserts the fact in a fresh scope and asks Z3 for a model. The scope is popped before
		/// the method returns, and the model is handed to the caller through the out parameter.
		/// </summary>
		public bool GetSAT(ConjunctiveFact fact, out Microsoft.Z3.Model model)
		{
			z3.Push();
			Dictionary<Operator, FuncDecl> operatorFns = new Dictionary<Operator, FuncDecl>();
			getOperatorFunctions(fact, ref operatorFns);
			z3.AssertCnstr(GetTermFromFact(fact, null, operatorFns));

			bool res = GetSATModel(z3, out model);
			z3.Pop();
			return res;
		}

		/// <summary>
		/// Asserts the negation of every fact, so the result is true when some assignment falsifies
		/// all of them at once. Operator functions for all the facts are declared before any term
		/// is built, so every fact shares one function per operator.
		/// </summary>
		public bool GetNegSAT(List<ConjunctiveFact> facts, out Microsoft.Z3.Model model)
		{
			z3.Push();
			Dictionary<Operator, FuncDecl> operatorFns = new Dictionary<Operator, FuncDecl>();
			foreach (ConjunctiveFact fact in facts)
				getOperatorFunctions(fact, ref operatorFns);
			foreach (ConjunctiveFact fact in facts)
			{
				Term t = z3.MkNot(GetTermFromFact(fact, null, operatorFns));
				z3.AssertCnstr(t);
			}
			bool res = GetSATModel(z3, out model);
			z3.Pop();
			return res;
		}

		/// <summary>
		/// Checks that the calling thread owns this prover, then runs one check in an inner scope.
		/// Unsat gives false and sat gives true. An undecided check also gives true, after the
		/// reason Z3 reports is logged. On unsat the model stays null.
		/// </summary>
		private bool GetSATModel(Context z3, out Model model)
		{
			lock (ProversLock)
			{
				int threadID = System.Threading.Thread.CurrentThread.GetHashCode();
				// When the caller holds no prover, Assigned[threadID] throws KeyNotFoundException,
				// so the failure surfaces as that exception rather than the message below.
				if (this != Assigned[threadID])
					throw new Exception("Current thread does not have access to this prover");
			}

			z3.Push();

			model = null;
			LBool Result;
			switch (Result = z3.CheckAndGetModel(ref model))
			{
				case LBool.False:
					Console.WriteLine("************* Unsatisfiable");
					z3.Pop();
					return false;
				case LBool.Undef:
					Console.WriteLine("**** Proof failed ({0})", z3.GetSearchFailureExplanation());
					Console.WriteLine("************* Undefined");
					z3.Pop();
					return true;
				case LBool.True:
					Console.WriteLine("************* Satisfiable");
					z3.Pop();
					return true;
				default:
					throw new Exception("Unreachable");
			}
		}

		/// <summary>
		/// Proves r valid in the current scope by refutation: it asserts not r in an inner scope,
		/// and unsat means r holds. Sat and undecided both give false, so false means "not proved",
		/// not "refuted". With doGenerateModel set, the counterexample model is printed on sat.
		/// Every branch pops the inner scope, so callers find the context as they left it.
		/// </summary>
		private bool CheckImplication(Microsoft.Z3.Context z3, Microsoft.Z3.Term r)
		{
			lock (ProversLock)
			{
				int threadID = System.Threading.Thread.CurrentThread.GetHashCode();
				if (this != Assigned[threadID])
					throw new Exception("Current thread does not have access to this prover");
			}

			z3.Push();
			Term notTerm = z3.MkNot(r);

			z3.AssertCnstr(notTerm);

			Model model = null;
			LBool Result;
			if (doGenerateModel)
				Result = z3.CheckAndGetModel(ref model);
			else
				Result = z3.Check();
			switch (Result)
			{
				case LBool.False:
					z3.Pop();
					return true;
				case LBool.Undef:
					z3.Pop();
					return false;
				case LBool.True:
					if (doGenerateModel)
						model.Display(Console.Out);
					z3.Pop();
					return false;
				default:
					throw new Exception("Unreachable");
			}
		}

		/// <summary>
		/// Asserts the unquantified antecedents, then tries every consequent against them.
		/// Consequents come back reordered, unquantified first, and implies runs parallel to that
		/// new order, starting all false. The two Pushes are matched by two Pops, and the induction
		/// hypotheses are reset before the method returns.
		/// </summary>
		bool checkAll(List<ConjunctiveFact> antecedents, List<ConjunctiveFact> consequents, Dictionary<Operator, FuncDecl> operatorFns)
		{
			List<bool> implies = new List<bool>();
			for (int i = 0; i < consequents.Count; i++)
				implies.Add(false);

			List<ConjunctiveFact> antecedentsQ, antecedentsUQ;
			z3.Push();

			simplifyAndCategorize(antecedents, ref consequents, out antecedentsQ, out antecedentsUQ);

			foreach (ConjunctiveFact fact in antecedentsUQ)
				z3.AssertCnstr(GetTermFromFact(fact, null, operatorFns));
			
			z3.Push();
			
			List<Quantified> QConsequents = new List<Quantified>();
			foreach(ConjunctiveFact conseq in consequents)
				QConsequents.AddRange(conseq.QuantFacts);
			for (int i = 0; i < antecedentsQ.Count; i++)
			{
				throw new NotImplementedException("The code below needs to be uncommented");
			}

			checkConsequents(consequents, operatorFns, ref implies);

			InductionAxioms.resetHypotheses();
			z3.Pop();
			z3.Pop();
			return fold(implies);

		}

		/// <summary>
		/// Proves the consequents in up to three stages; each stage only retries consequents not
		/// yet proved. Stage one, with doCheckSeparatelyUnderUnquant set and no quantified
		/// consequent, uses only the unquantified antecedents. Stage two, with doSplitAntecedents
		/// set, adds one quantified antecedent at a time. Stage three asserts all quantified
		/// antecedents together and replaces usable induction hypotheses by induction axioms. A
		/// stage that proves everything skips the later stages. Example: c1 proved under antecedent
		/// 0 and c2 under antecedent 1 gives [true, true] after stage two.
		/// </summary>
		bool checkAll(List<LIAHeapDom> antecedents, List<LIAHeapDom> consequents, Dictionary<Operator, FuncDecl> operatorFns)
		{
			bool onlyNotQuantified;
			List<bool> implies = new List<bool>();
			for (int i = 0; i < consequents.Count; i++)
				implies.Add(false);

			List<LIAHeapDom> antecedentsUQ;
			z3.Push();

			List<LIAHeapDom> antecedentsQ;
			// simplifyEqualityInGuards returns exactly one element per input, so the reordered
			// consequent list has the same count that implies was sized from, and indexes line up.
			simplifyAndCategorize(antecedents, ref consequents, out onlyNotQuantified, out antecedentsQ, out antecedentsUQ);

			foreach (LIAHeapDom fact in antecedentsUQ)
				z3.AssertCnstr(GetTermFromFact(fact, null, operatorFns));

			bool done = false;
			if (doCheckSeparatelyUnderUnquant && onlyNotQuantified)
			{
				checkConsequents(consequents, operatorFns, ref implies);
				done = fold(implies);
			}

			if (!done && doSplitAntecedents)
			{
				for (int i = 0; i < antecedentsQ.Count; i++)
				{
					// Each quantified antecedent gets its own scope, so only one of them is
					// visible at a time, while the unquantified ones stay asserted below.
					z3.Push();
					z3.AssertCnstr(GetTermFromFact(antecedentsQ[i], null, operatorFns));
					checkConsequents(consequents, operatorFns, ref implies);
					z3.Pop();
				}
				done = fold(implies);
			}

			if (!done)
			{
				z3.Push();
				// The quantified facts of all consequents are the theorems that
				// InductionAxioms.canInduct checks a hypothesis against.
				List<QuantifiedFact> theorems = new List<QuantifiedFact>();
				foreach (LIAHeapDom c in consequents)
					theorems.AddRange(c.AllFacts.Quantified);
				for (int i = 0; i < antecedentsQ.Count; i++)
				{
					LIAHeapDom plainQuantPerThm;
					List<QuantifiedFact> inductPerThm;

					splitInductionHypotheses(antecedentsQ[i], theorems, out plainQuantPerThm, out inductPerThm);
					foreach (QuantifiedFact inductHyp in inductPerThm)
						assertInductionAxioms(inductHyp);

					z3.AssertCnstr(GetTermFromFact(plainQuantPerThm, null, operatorFns));
				}
				checkConsequents(consequents, operatorFns, ref implies);

				// The induction axioms were asserted inside this scope. The hypotheses recorded in
				// InductionAxioms are reset here together with the Pop.
				InductionAxioms.resetHypotheses();
				z3.Pop();
			}
			z3.Pop();
			return fold(implies);
		}

		/// <summary>
		/// Partitions the antecedents by whether they carry quantified facts, and reorders the
		/// consequents so unquantified ones come first, keeping their relative order within each
		/// group.
		/// </summary>
		void simplifyAndCategorize(List<ConjunctiveFact> antecedents, ref List<ConjunctiveFact> consequents,
			out List<ConjunctiveFact> antecedentsQ, out List<ConjunctiveFact> antecedentsUQ)
		{
			antecedentsUQ = new List<ConjunctiveFact>();
			antecedentsQ = new List<ConjunctiveFact>();
			List<ConjunctiveFact> simpleConsequents = new List<ConjunctiveFact>();
			List<ConjunctiveFact> quantifiedConsequents = new List<ConjunctiveFact>();

			for (int i = 0; i < antecedents.Count; i++)
				if (notQuantified(antecedents[i]))
					antecedentsUQ.Add(antecedents[i]);
				else
					antecedentsQ.Add(antecedents[i]);

			for (int i = 0; i < consequents.Count; i++)
				if (notQuantified(consequents[i]))
					simpleConsequents.Add(consequents[i]);
				else
					quantifiedConsequents.Add(consequents[i]);
			consequents = new List<ConjunctiveFact>(simpleConsequents);
			consequents.AddRange(quantifiedConsequents);
		}

	

		/// <summary>
		/// Same partition and reordering as the ConjunctiveFact overload, plus guard-equality
		/// instantiation on the quantified antecedents and consequents. onlyUQInCnsq reports that
		/// no consequent is quantified, which is what allows stage one of checkAll.
		/// </summary>
		void simplifyAndCategorize(List<LIAHeapDom> antecedents, ref List<LIAHeapDom> consequents,
			out bool onlyUQInCnsq, out List<LIAHeapDom> antecedentsQ, out List<LIAHeapDom> antecedentsUQ)
		{
			antecedentsUQ = new List<LIAHeapDom>();
			antecedentsQ = new List<LIAHeapDom>();
			List<LIAHeapDom> simpleConsequents = new List<LIAHeapDom>();
			List<LIAHeapDom> quantifiedConsequents = new List<LIAHeapDom>();

			for (int i = 0; i < antecedents.Count; i++)
				if (notQuantified(antecedents[i]))
					antecedentsUQ.Add(antecedents[i]);
				else
					antecedentsQ.Add(antecedents[i]);

			// This replaces clauses with a guard that contains an equality between a quantified
			// variable k and some constant x, by a clause where the variable has been set to x.
			// For instance, a clause of the form (forall k:(k==2) => (a[2] <= a[k])) is replaced
			// by a clause (a[2] <= a[k]).
			antecedentsQ = simplifyEqualityInGuards(antecedentsQ, antecedentsUQ);

			for (int i = 0; i < consequents.Count; i++)
				if (notQuantified(consequents[i]))
					simpleConsequents.Add(consequents[i]);
				else
					quantifiedConsequents.Add(consequents[i]);
			// Consequent guards are checked against the same unquantified antecedents, so an
			// instantiation is applied only when those antecedents imply it.
			quantifiedConsequents = simplifyEqualityInGuards(quantifiedConsequents, antecedentsUQ);
			
			consequents = new List<LIAHeapDom>(simpleConsequents);
			consequents.AddRange(quantifiedConsequents);
			onlyUQInCnsq = quantifiedConsequents.Count == 0;
		}

		/// <summary>
		/// Every input element must hold exactly one quantified fact and nothing else, with no
		/// unknown in its guard; otherwise the method throws. The output has one element per input,
		/// in the same order, and each element is either kept or replaced by its instantiated form.
		/// </summary>
		private List<LIAHeapDom> simplifyEqualityInGuards(List<LIAHeapDom> quantified, List<LIAHeapDom> simpleFacts)
		{
			List<LIAHeapDom> result = new List<LIAHeapDom>();

			foreach (LIAHeapDom lia in quantified)
			{
				if (lia.AllFacts.Predicated.Count > 0 ||
					lia.AllFacts.Unquantified.Count > 0 ||
					lia.AllFacts.Quantified.Count != 1 ||
					lia.AllFacts.Quantified[0].G.Unknown != null)
					throw new Exception("Malformed input");
				
				// Example: quantifiers {k1, k2} with guard (k1 >= i) && (k1 < k2) && (k2 == j) &&
				// (k2 <= n) yield the key (k2, j) with the guard list [(k2 == j), (k2 <= n)].
				HybridSet<Variable> quantifiers = new HybridSet<Variable>(lia.AllFacts.Quantified[0].K);
				List<IAtomicFact> quantGuard = lia.AllFacts.Quantified[0].G.Known.GetAtomicFacts(SaturationFlag.NoSaturation);
				Dictionary<Pair<Variable, Expr>, List<Expr>> equalities;
				if (result.Count != 0 && guardContainsEquality(quantifiers, quantGuard, out equalities))
				{
					Dictionary<Pair<Variable,Expr>, List<Expr>> consistent;
					if (filterConsistent(quantifiers, equalities, simpleFacts, out consistent))
					{
						LIAHeapDom instantiated = instantiateQuantified(lia, consistent);
						result.Add(instantiated);
					}
					else
					{
						// Equality in guard exists but is not consistent.
						result.Add(lia);
					}
				}
				else
				{
					// No equalities in the guard.
					result.Add(lia);
				}
			}
			
		
			return result;
		}

		/// <summary>
		/// Clones the element, then for each consistent key (v, e) substitutes e for v in its
		/// single quantified fact and drops v from the quantifier list. In the example, k2 := j
		/// leaves forall k1 with guard (k1 &gt;= i) &amp;&amp; (k1 &lt; j) &amp;&amp; (j == j)
		/// &amp;&amp; (j &lt;= n).
		/// </summary>
		private LIAHeapDom instantiateQuantified(LIAHeapDom q, Dictionary<Pair<Variable, Expr>, List<Expr>> consistent)
		{
			LIAHeapDom result = q.Clone() as LIAHeapDom;
			QuantifiedFact f = result.AllFacts.Quantified[0];
			foreach (Pair<Variable,Expr> subst in consistent.Keys)
			{
				f = result.substituteVar(f, subst.L, subst.R);
				f.K.RemoveAll(k => k.Equals(subst.L));
			}

			result.AllFacts.Quantified[0] = f;
			return result;
		}

		// Currently implements a very simple filter for consistency with facts in 
		// antecedents.
		private bool filterConsistent(BELRETIX.Belrifen.ProgramDS.ISet<Variable> qs, Dictionary<Pair<Variable, Expr>, List<Expr>> equalities, List<LIAHeapDom> antecedentsUQ, out Dictionary<Pair<Variable,Expr>,List<Expr>> consistent)
		{
			// All unquantified antecedents are flattened into one element of single atoms, so each
			// check below is a CDomElem implication that MemoizeImplication caches.
			CDomElem antecedentElem = new GDCandUFSElement(getSingleFacts(antecedentsUQ));

			consistent = new Dictionary<Pair<Variable, Expr>, List<Expr>>();

			foreach (Pair<Variable, Expr> p in equalities.Keys)
			{
				List<Expr> list = new List<Expr>();
				// Each guard expression listed for the key is instantiated with v := e and must
				// follow from the antecedents. In the example, (j == j) and (j <= n) must both be
				// implied for the key (k2, j) to be kept.
				Dictionary<Variable,Expr> map = new Dictionary<Variable,Expr>() {{p.L, p.R}};

				foreach (Expr equal in equalities[p])
				{
					GDCandUFSElement atom = new GDCandUFSAtomicElement(ExprGetter.SubstituteVar(equal, map)).
											ToAbstractElement(false) as GDCandUFSElement;
					if (CheckImplication(antecedentElem, atom))
						list.Add(equal);
				}
				
				// All constants need to be found consistent
				if (list.Count == equalities[p].Count)
					consistent.Add(p, list);
			}

			// True when at least one quantifier could be instantiated. Keys that failed the check
			// are left out of consistent.
			return consistent.Keys.Count != 0;
		}

		/// <summary>
		/// Each element must hold exactly one unquantified fact and nothing else, or the method
		/// throws. A true fact adds nothing, and any other fact contributes its atoms.
		/// </summary>
		private List<GDCandUFSAtomicElement> getSingleFacts(List<LIAHeapDom> antecedentsUQ)
		{
			CDomElem trueElem = null;
			List<GDCandUFSAtomicElement> singleFacts = new List<GDCandUFSAtomicElement>();
			foreach(LIAHeapDom l in antecedentsUQ) {
				LIAHeapDom.TaggedFacts taggedFacts = l.AllFacts;
				if (taggedFacts.Quantified.Count != 0 ||
					taggedFacts.Predicated.Count != 0 ||
					taggedFacts.Unquantified.Count != 1 ||
					taggedFacts.Unquantified[0].F.Unknown != null)
					throw new Exception("Sanity check failed");

				if (taggedFacts.Unquantified[0].F.IsTrue(l.DOM))
				{
					if (trueElem == null)
						trueElem = taggedFacts.Unquantified[0].F.Known;
				}
				else if (taggedFacts.Unquantified[0].F.IsFalse(l.DOM))
				{
					// A false fact makes the whole conjunction false, so its single atom alone
					// stands for all the antecedents.
					return new List<GDCandUFSAtomicElement>() { AbstractElementUtils.extractSingleAtomFromAE(taggedFacts.Unquantified[0].F.Known) };
				}
				else	
					singleFacts.AddRange(AbstractElementUtils.extractGDCAtoms(taggedFacts.Unquantified[0].F.Known));
			}
			// When all facts are true, the saved element's single atom is returned. With an empty
			// input, trueElem stays null.
			if (singleFacts.Count == 0)
				singleFacts.Add(AbstractElementUtils.extractSingleAtomFromAE(trueElem));
			return singleFacts;
		}

		/// <summary>
		/// For each equality atom in the guard, finds the one quantified variable it mentions
		/// (throwing if it mentions none or several), takes the other side as that variable's
		/// value, and lists every guard atom that mentions the variable and no other quantified
		/// variable. The equality itself always qualifies, so its instantiated form e == e is among
		/// the checks.
		/// </summary>
		private bool guardContainsEquality(BELRETIX.Belrifen.ProgramDS.ISet<Variable> quantifiers, List<IAtomicFact> guard, out Dictionary<Pair<Variable,Expr>, List<Expr>> equalities)
		{
			List<Expr> guardExprs = guard.ConvertAll<Expr>((f) => ((f as GDCandUFSAtomicElement).ToExpr()));
			List<Expr> equexprs = guardExprs.FindAll((Expr e) => e is RelationalCompoundExpression && (e as CompoundExpression).Operator is EqualsOperator);
			equalities = new Dictionary<Pair<Variable,Expr>, List<Expr>>();

			foreach (Expr equ in equexprs)
			{
				HybridSet<Variable> vars = new HybridSet<Variable>(ExprGetter.GetVariables(equ));
				HybridSet<Variable> intersection = vars.Intersect(quantifiers) as HybridSet<Variable>;
				if (intersection.Count != 1)
					throw new Exception("Now this is unexpected");

				Variable qvar = intersection.ToList()[0];
				HybridSet<Variable> others = quantifiers.Minus(intersection) as HybridSet<Variable>;

				List<Expr> consistent = new List<Expr>();

				foreach (Expr guardExpr in guardExprs)
				{
					HybridSet<Variable> exprVars = new HybridSet<Variable>(ExprGetter.GetVariables(guardExpr));
					if (exprVars.Contains(qvar) && exprVars.Intersect(others).Count == 0)
						consistent.Add(guardExpr);
				}
				// Two equalities that give the same (variable, value) key make Add throw.
				equalities.Add(new Pair<Variable, Expr>(qvar, getAssigned(equ, qvar)), consistent);
			}

			return equalities.Keys.Count != 0;
		}

		/// <summary>
		/// The variable must be a whole side of the equality: for k == j + 1 this returns j + 1,
		/// while for k + 1 == j it throws.
		/// </summary>
		private Expr getAssigned(Expr e,  Variable variable)
		{
			if (!(e is RelationalCompoundExpression) ||
				!((e as CompoundExpression).Operator is EqualsOperator))
				throw new Exception("Invalid");

			CompoundExpression equExpr = (e as CompoundExpression);
			if (equExpr.Arguments[0].Equals(variable))
				return equExpr.Arguments[1];
			else if(equExpr.Arguments[1].Equals(variable))
				return equExpr.Arguments[0];
			else throw new Exception("Neither side matches variable");
		}

		/// <summary>
		/// Builds a copy of e without the quantified facts that InductionAxioms accepts as
		/// induction hypotheses for the given theorems. Those facts are returned separately, so
		/// checkAll asserts axioms for them instead of the facts themselves. Unquantified and
		/// predicate facts always stay in plainQuant.
		/// </summary>
		private void splitInductionHypotheses(LIAHeapDom e, List<QuantifiedFact> theorems, out LIAHeapDom plainQuant, out List<QuantifiedFact> inductQuant)
		{
			inductQuant = new List<QuantifiedFact>();
			plainQuant = new LIAHeapDom(e.DOM, true);
			LIAHeapDom.TaggedFacts nonInductFacts = e.AllFacts;
			foreach (GuardedFact f in nonInductFacts.Unquantified)
				plainQuant.Meet(f);
			foreach (PredicateFact f in nonInductFacts.Predicated)
				plainQuant.Meet(f);
			foreach (QuantifiedFact f in nonInductFacts.Quantified)
				if (InductionAxioms.isInductionHypothesis(f) && InductionAxioms.canInduct(f, theorems))
					inductQuant.Add(f);
				else
					plainQuant.Meet(f);
		}


		/// <summary>
		/// True when every entry is true. TrueForAll on an empty list is true, so a consequent that
		/// splits into no pieces counts as proved.
		/// </summary>
		bool fold(List<bool> implies)
		{
			return implies.TrueForAll(delegate(bool b) { return b; }
			);
		}


		/// <summary>
		/// Tries each consequent not yet proved against whatever is asserted now. Proved entries
		/// are skipped, so results from earlier stages are kept and later stages only fill the
		/// gaps. A failed check leaves false, to be retried by a later stage.
		/// </summary>
		void checkConsequents(List<ConjunctiveFact> consequents,
								Dictionary<Operator,FuncDecl> operatorFns,
								ref List<bool> implies)
		{
			for (int i = 0; i < consequents.Count; i++)
			{
				if (implies[i])
					continue;

				z3.Push();
				implies[i] = CheckImplication(z3, GetTermFromFact(consequents[i], null, operatorFns));
				z3.Pop();
			}

		}

		/// <summary>
		/// Same as the ConjunctiveFact overload: entries already true are kept, and each remaining
		/// consequent gets its own scope for the proof attempt.
		/// </summary>
		void checkConsequents(List<LIAHeapDom> consequents,
								Dictionary<Operator, FuncDecl> operatorFns,
								ref List<bool> implies)
		{
			for (int i = 0; i < consequents.Count; i++)
			{
				if (implies[i])
					continue;

				z3.Push();
				implies[i] = CheckImplication(z3, GetTermFromFact(consequents[i], null, operatorFns));
				z3.Pop();
			}

		}

		bool notQuantified(ConjunctiveFact f) { return f.QuantFacts.Count == 0; }
		bool notQuantified(LIAHeapDom f) { return f.AllFacts.Quantified.Count == 0;  }

		// Keeps only the expressions whose variables all occur in limit.
		List<Expr> restrictUsingVariables(List<Expr> orig, List<Variable> limit)
		{
			return orig.FindAll((e) => ListUtils.ListSubtract(ExprGetter.GetVariables(e), limit).Count == 0);
		}

		// Collects the variables referenced by the facts of lia.
		List<Variable> getRefVars(LIAHeapDom lia)
		{
			List<Variable> ret = new List<Variable>();

			LIAHeapDom.TaggedFacts tf = lia.AllFacts;
			foreach (GuardedFact f in tf.Unquantified)
			{
				ret.AddRange(f.G.Known.GetVariables());
				ret.AddRange(f.F.Known.GetVariables());
			}
			foreach (QuantifiedFact f in tf.Quantified)
			{
				ret.AddRange(f.K);
				ret.AddRange(f.G.Known.GetVariables());
				ret.AddRange(f.F.Known.GetVariables());
			}
			foreach (PredicateFact f in tf.Predicated)
			{
				foreach (CDomElem k in f.Knowns)
					ret.AddRange(k.GetVariables());
			}
			return UniqueFilter<Variable>.Filter(ret);
		}

        // Splits antecedent into a per-guarded fact.
		List<LIAHeapDom> split(LIAHeapDom c)
		{
			// Each piece is a fresh element over the same domain holding one fact, so checkAll can
			// categorise and assert the pieces one by one. A quantified fact with a false guard,
			// or a true predicate fact, yields a true piece that constrains nothing; a false
			// predicate fact yields a false piece.
			List<LIAHeapDom> facts = new List<LIAHeapDom>();
			LIAHeapDom trueFacts = new LIAHeapDom(c.DOM, true); 
			LIAHeapDom falseFacts = new LIAHeapDom(c.DOM, false);
			LIAHeapDom temp;
			LIAHeapDom.TaggedFacts clauses = c.AllFacts;

			foreach (QuantifiedFact f in clauses.Quantified)
			{
				// A quantified fact with a true guard and a body that is false means the whole
				// conjunction is false. It is added as a false element, and the other entries
				// remain.
				if (f.G.IsTrue(c.DOM) && f.F.IsFalse(c.DOM))
					temp = falseFacts.Clone() as LIAHeapDom;
				else if (f.G.IsFalse(c.DOM))
					temp = trueFacts.Clone() as LIAHeapDom;
				else
				{
					temp = trueFacts.Clone() as LIAHeapDom;
					temp.Meet(f);
				}
				facts.Add(temp);
			}

			foreach (PredicateFact p in clauses.Predicated)
			{
				if (p.IsTrue(c.DOM))
					temp = trueFacts.Clone() as LIAHeapDom;
				else if (p.IsFalse(c.DOM))
					temp = falseFacts.Clone() as LIAHeapDom;
				else
				{
					temp = trueFacts.Clone() as LIAHeapDom;
					temp.Meet(p);
				}
				facts.Add(temp);
			}

			foreach (GuardedFact f in clauses.Unquantified)
			{
				temp = trueFacts.Clone() as LIAHeapDom;
				temp.Meet(f);
				facts.Add(temp);
			}

			return facts;
		}

		/// <summary>
		/// A false quantified fact turns the whole result into [false], and true ones are dropped.
		/// Every other quantified fact gets its own piece, and all unquantified facts go together
		/// into one last piece, which is present unless the early return fires.
		/// </summary>
		List<ConjunctiveFact> split(ConjunctiveFact c)
		{
			List<ConjunctiveFact> facts = new List<ConjunctiveFact>();
			ConjunctiveFact trueClause = new ConjunctiveFact(true), falseClause = new ConjunctiveFact(false);

			foreach (Quantified f in c.QuantFacts)
			{
				if (f.IsFalse())
					return new List<ConjunctiveFact>() { falseClause };
				if (f.IsTrue())
					continue;
				else
					facts.Add(new ConjunctiveFact(new List<Quantified>() { f }));
			}

			facts.Add(new ConjunctiveFact(c.UnQuantFacts, new List<Quantified>()));
			return facts;
		}


		/// <summary>
		/// The antecedent is tested for a trivial contradiction only when it has no quantified or
		/// predicate facts. A trivially true consequent is enough on its own.
		/// </summary>
		bool isTriviallyTrue(LIAHeapDom antecedent, LIAHeapDom consequent)
		{
			return  (antecedent.AllFacts.Quantified.Count == 0 &&
					 antecedent.AllFacts.Predicated.Count == 0 &&
					 antecedent.TriviallyImpliesFalse()) ||
							consequent.isTriviallyTrue;
		}

		/// <summary>
		/// Gathers the unquantified part together with each quantified fact's antecedent and
		/// consequent, then declares functions for the operators found in them.
		/// </summary>
		void getOperatorFunctions(ConjunctiveFact ae, ref Dictionary<Operator, FuncDecl> opFns)
		{
			List<CDomElem> elems = new List<CDomElem>();
			elems.Add(ae.UnQuantFacts);
			foreach (Quantified f in ae.QuantFacts)
			{
				elems.Add(f.GetAntecedent);
				elems.Add(f.GetConsequent);
			}

			foreach (CDomElem cd in elems)
			{
				getOperatorFunctions(cd, ref opFns);
			}
		}

		/// <summary>
		/// Collects the known guard and body of every quantified and guarded fact, plus every known
		/// part of each predicate fact; null parts are skipped.
		/// </summary>
		void getOperatorFunctions(LIAHeapDom ae, ref Dictionary<Operator, FuncDecl> opFns)
		{
			List<CDomElem> elems = new List<CDomElem>();
			LIAHeapDom.TaggedFacts taggedFacts = ae.AllFacts;
			foreach (QuantifiedFact qf in taggedFacts.Quantified)
			{
				if (qf.F.Known != null)
					elems.Add(qf.F.Known);
				if (qf.G.Known != null)
					elems.Add(qf.G.Known);
			}
			foreach (GuardedFact qf in taggedFacts.Unquantified)
			{
				if (qf.F.Known != null)
					elems.Add(qf.F.Known);
				if (qf.G.Known != null)
					elems.Add(qf.G.Known);
			}
			foreach (PredicateFact pf in taggedFacts.Predicated)
				elems.AddRange(pf.Knowns);

			foreach (CDomElem cd in elems)
			{
				getOperatorFunctions(cd, ref opFns);
			}
		}

		/// <summary>
		/// Operators handled elsewhere are removed before functions are declared. Reachability
		/// operators live in extraFns; user-defined, skolem, min and max operators are not declared
		/// here; array read and write become Z3 selects and stores. Operators already in opFns are
		/// also removed, so operatorsToUFS never adds a key twice.
		/// </summary>
		void getOperatorFunctions(CDomElem cd, ref Dictionary<Operator, FuncDecl> opFns)
		{
			List<IAtomicFact> facts = cd.GetAtomicFacts(SaturationFlag.NoSaturation);

			OperatorsFactory o = OperatorsFactory.GetInstance();
			foreach (IAtomicFact f in facts)
			{
				Set<Operator> ops = ExprGetter.GetOperators((f as GDCandUFSAtomicElement).ToExpr());
				ops.Remove(o.ReachOp);
				ops.Remove(o.NotReachOp);
				ops.Remove(o.StepReachOp);
				ops.Remove(o.SkolemOp);
				ops.Remove(o.Skolem1Op);
				ops.Remove(o.Skolem2Op);
				ops.Remove(o.MinOp);
				ops.Remove(o.MaxOp);
				ops.RemoveAll(o.GetAllUserDefinedOperators());
				ops.Remove(o.ArrayReadOp);
				ops.Remove(o.ArrayWriteOp);
				ops.RemoveAll(opFns.Keys);

				operatorsToUFS(ops, ref opFns);
			}
		}

		/// <summary>
		/// Relational and arithmetic operators each get an uninterpreted function plus a forall
		/// axiom tying it to the built-in Z3 operation, and the function is recorded in opFns so
		/// that ParsePredicate and ParseTerm apply it. Memory access and Boolean operators are
		/// skipped, and any other kind throws NotImplementedException. The axioms go into the
		/// current scope, so the caller's Pop removes them.
		/// </summary>
		void operatorsToUFS(Set<Operator> ops, ref Dictionary<Operator, FuncDecl> opFns)
		{
			foreach (Operator op in ops)
			{
				string opUFS;

				if (opFns.ContainsKey(op))
					continue;

				getArityNames(op, out opUFS);
				if (op is RelationalOperator)
				{
					assertRelationalAxiom(op, opUFS, ref opFns);
				}
				else if (op is ArithmeticOperator)
				{
					assertMultiArityArithmeticAxiom(op, opUFS, ref opFns);
				}
				else if (op is MemoryAccessOperator || op is BooleanOperator)
				{
					// Taken care of seperately.
					continue;
				}
				else
				{
					throw new NotImplementedException();
				}
			}

		}

		void assertMultiArityArithmeticAxiom(Operator op, string opUFS, ref Dictionary<Operator, FuncDecl> opFns)
		{
			assertArithmeticAxiom(op, opUFS, ref opFns);
			for (int w = 3; w <= MAX_ARTHM_ARITY; w++)
			{
				Operator opArity;
				getArityOperator(op, w, out opArity);

				string opUFSArity;
				getArityNames(opArity, out opUFSArity);
				assertArithmeticAxiom(opArity, opUFSArity, w, ref opFns);
			}
		}

		/// <summary>
		/// The function name is the operator's text prefixed with '@', so it does not coincide with
		/// the unprefixed names that the reachability and ArithmeticUFS declarations use.
		/// </summary>
		void getArityNames(Operator op, out string opUFS) 
		{
			opUFS = "@" + op.ToString();
		}

		/// <summary>
		/// The w-ary variant is the user-defined operator whose name is the operator's text
		/// followed by '_' and the arity.
		/// </summary>
		void getArityOperator(Operator op, int arity, out Operator opArity)
		{
			OperatorsFactory o = OperatorsFactory.GetInstance();
			opArity = o.UserDefOp(op.ToString() + "_" + arity, arity);
		}

		void assertArithmeticAxiom(Operator op, string opUFS, ref Dictionary<Operator, FuncDecl> opFns)
		{
			Sort intType = IntType(z3);
			Sort boolType = BoolType(z3);
			
			FuncDecl opFn = z3.MkFuncDecl(opUFS, new Sort[] { intType, intType }, intType);
			opFns.Add(op, opFn);
			
			Symbol x = z3.MkSymbol("x");
			Symbol y = z3.MkSymbol("y");

			Term Tx = z3.MkBound(0, intType);
			Term Ty = z3.MkBound(1, intType);
			Term ufApp = z3.MkApp(opFn, Tx, Ty);
	
			Term builtIn = MakeArithmetic(op, new Term[] { Tx, Ty });
			Term iff = z3.MkEq(ufApp, builtIn);

			Pattern pat1 = z3.MkPattern(new Term[] { ufApp });
			Term quant = z3.MkForall(0, new Pattern[] { pat1 }, new Sort[] { intType, intType }, new Symbol[] { x, y }, iff);
			if (verbose > 0)
				Console.WriteLine("assert axiom {0}", z3.ToString(quant));
			z3.AssertCnstr(quant);
		}

		/// <summary>
		/// For arity n, declares an n-ary Int function and equates it with the built-in operation
		/// applied to the same n bound terms, with one trigger on the function application.
		/// </summary>
		void assertArithmeticAxiom(Operator op, string opUFS, int arity, ref Dictionary<Operator, FuncDecl> opFns)
		{
			Sort intType = IntType(z3);

			Sort[] types = new Sort[arity];
			Symbol[] symbols = new Symbol[arity];
			Term[] terms = new Term[arity];
			for (uint i = 0; i < arity; i++)
			{
				types[i] = intType;
				symbols[i] = z3.MkSymbol("x" + i);
				terms[i] = z3.MkBound(i, intType);
			}
			FuncDecl opFn = z3.MkFuncDecl(opUFS, types, intType);
			opFns.Add(op, opFn);

			Term ufApp = z3.MkApp(opFn, terms);
			Term builtIn = MakeArithmetic(op, terms);
	
			Term iff = z3.MkEq(ufApp, builtIn);

			Pattern pat1 = z3.MkPattern(new Term[] { ufApp });
			Term quant = z3.MkForall(0, new Pattern[] { pat1 }, types, symbols, iff);
			if (verbose > 0)
				Console.WriteLine("assert axiom {0}", z3.ToString(quant));
			z3.AssertCnstr(quant);
		}

		void assertRelationalAxiom(Operator op, string opUFS, ref Dictionary<Operator, FuncDecl> opFns)
		{
			Sort intType = IntType(z3);
			Sort boolType = BoolType(z3);
			
			FuncDecl opFn = z3.MkFuncDecl(opUFS, new Sort[] { intType, intType }, boolType);
			opFns.Add(op, opFn);
	
			Symbol x = z3.MkSymbol("x");
			Symbol y = z3.MkSymbol("y");

			Term Tx = z3.MkBound(0, intType);
			Term Ty = z3.MkBound(1, intType);
			Term ufApp = z3.MkApp(opFn, Tx, Ty);
			Term builtIn = MakePredicate(op, Tx, Ty);
			Term iff = z3.MkIff(ufApp, builtIn);
	
			Pattern pat1 = z3.MkPattern(new Term[] { ufApp });
			Term quant = z3.MkForall(0, new Pattern[] { pat1 }, new Sort[] { intType, intType }, new Symbol[] { x, y }, iff);
			if (verbose > 0)
				Console.WriteLine("assert axiom {0}", z3.ToString(quant));
			z3.AssertCnstr(quant);

		}

		/// <summary>
		/// The '_axioms' table is global and is created only once, with _NULL and _INFTY as ints.
		/// Every prover then shares it, and getAxioms adds each axiom's symbols to it.
		/// </summary>
		Dictionary<Expr, ProgramType> setupAxiomSymTable()
		{
			SymbolTable ST = SymbolTable.GetInstance();
			if (ST.ContainsTableForProc("_axioms"))
				return ST.GetTableForProc("_axioms");
			Dictionary<Expr,ProgramType> tbl = new Dictionary<Expr,ProgramType>();
			tbl.Add(ExpressionFactory.GetInstance().GetVariable("_NULL"), ProgramType.Int);
			tbl.Add(ExpressionFactory.GetInstance().GetVariable("_INFTY"), ProgramType.Int);
			ST.AddProcEntry("_axioms", tbl);
			return ST.GetTableForProc("_axioms");
		}

		/// <summary>
		/// Asserts the axioms, then pushes, so they sit below every scope opened by later checks,
		/// whose Pops stop at this new level. The axioms apply to this prover's context only, so
		/// each prover has to be given them separately. Only the prover with ID 0 logs the asserted
		/// term.
		/// </summary>
		public void assertUserDefinedAxioms(ConjunctiveFact axioms)
		{
			Dictionary<Operator, FuncDecl> operatorFns = new Dictionary<Operator,FuncDecl>();
			getOperatorFunctions(axioms, ref operatorFns);

			Term term = GetTermFromFact(axioms, null, operatorFns);
			
			z3.AssertCnstr(term);
			z3.Push();

			if(ProverID == 0)
				Console.WriteLine("Asserted AXIOMS: \n" + term);
		}

		/// <summary>
		/// Same as the ConjunctiveFact overload: the axioms are asserted, then a Push keeps them
		/// below every later check's scope.
		/// </summary>
		public void assertUserDefinedAxioms(LIAHeapDom axioms)
		{
			Dictionary<Operator, FuncDecl> operatorFns = new Dictionary<Operator, FuncDecl>();
			getOperatorFunctions(axioms, ref operatorFns);

			Sort istype = IntType(z3);
			z3.AssertCnstr(GetTermFromFact(axioms, null, operatorFns));
			z3.Push();
		}

		/// <summary>
		/// The arithmetic UFS axiom declarations are parsed, checked against the shared symbol
		/// table, turned into Z3 quantifiers and asserted in the constructor's scope.
		/// </summary>
		void assertArithmeticUFSAxioms(ref Dictionary<Operator, FuncDecl> opFns, Dictionary<Expr, ProgramType> symTable)
		{
			
			List<AxiomDecl> axioms = getAxioms(ArithmeticUFSAxioms.Axioms, symTable);
			
			List<Axiom> axs = new List<Axiom>();
			foreach (AxiomDecl A in axioms)
				axs.Add(new Axiom(A, this, z3));
			foreach (Axiom a in axs)
			{
				z3.AssertCnstr(a.Z3Cnstr);
				if (verbose > 0)
					Console.WriteLine("assert axiom {0}", z3.ToString(a.Z3Cnstr));
			}
		}

		/// <summary>
		/// Declares the reachability functions first, because the reachability axioms mention those
		/// operators and are parsed through MakePredicate.
		/// </summary>
		void assertReachabilityAxioms(ref Dictionary<Operator, FuncDecl> opFns, Dictionary<Expr, ProgramType> symTable)
		{
			addUFSForReachOps(ref opFns);
			List<AxiomDecl> axioms = getAxioms(ReachabilityAxioms.Axioms, symTable);

			List<Axiom> axs = new List<Axiom>();
			foreach (AxiomDecl A in axioms)
				axs.Add(new Axiom(A, this, z3));
			foreach (Axiom a in axs)
			{
				z3.AssertCnstr(a.Z3Cnstr);
				if (verbose > 0)
					Console.WriteLine("assert axiom {0}", z3.ToString(a.Z3Cnstr));
			}
		}

		/// <summary>
		/// Declares the binary reachability, step-reachability and negated-reachability predicates
		/// over Int, plus the ternary one, each named after its operator's text, and stores them in
		/// opFns.
		/// </summary>
		void addUFSForReachOps(ref Dictionary<Operator, FuncDecl> opFns)
		{
			Sort intType = IntType(z3);
			Sort boolType = BoolType(z3);
			Operator rOp = OperatorsFactory.GetInstance().ReachOp;
			FuncDecl rfn = z3.MkFuncDecl(rOp.ToString(), new Sort[] { intType, intType }, boolType);
			opFns.Add(rOp, rfn);
			rOp = OperatorsFactory.GetInstance().StepReachOp;
			rfn = z3.MkFuncDecl(rOp.ToString(), new Sort[] { intType, intType }, boolType);
			opFns.Add(rOp, rfn);
			rOp = OperatorsFactory.GetInstance().NotReachOp;
			rfn = z3.MkFuncDecl(rOp.ToString(), new Sort[] { intType, intType }, boolType);
			opFns.Add(rOp, rfn);
			rOp = OperatorsFactory.GetInstance().TernaryReachOp;
			rfn = z3.MkFuncDecl(rOp.ToString(), new Sort[] { intType, intType, intType }, boolType);
			opFns.Add(rOp, rfn);
			
		}

		/// <summary>
		/// Merges each axiom's symbol types into symTable and throws "incompatible" when a symbol
		/// already has a different type. New symbols are added, so later axioms are checked against
		/// earlier ones.
		/// </summary>
		List<AxiomDecl> getAxioms(AxiomStr[] axiomStrs, Dictionary<Expr, ProgramType> symTable)
		{
			List<AxiomDecl> ret = new List<AxiomDecl>();
			foreach (AxiomStr aS in axiomStrs)
			{
				AxiomDecl ad = new AxiomDecl(aS);
				foreach (Expr e in ad.SymbolTable.Keys)
				{
					if (symTable.ContainsKey(e))
					{
						if (symTable[e] != ad.SymbolTable[e])
							throw new Exception("incompatible");
					}
					else
						symTable.Add(e, ad.SymbolTable[e]);
				}
				ret.Add(ad);
			}
			return ret;
		}

		/// <summary>
		/// Conjoins the quantified facts' terms with the term for the unquantified part. The
		/// unquantified part is always added, so the list is never empty.
		/// </summary>
		Term GetTermFromFact(ConjunctiveFact term, List<Expr> patternExpr, Dictionary<Operator, FuncDecl> opFns)
		{
			Term ret;
			List<Term> terms = new List<Term>();
			foreach (Quantified f in term.QuantFacts)
			{
				terms.Add(GetTermFromFact(f, patternExpr, opFns));
			}
			Dictionary<Variable, Term> dummy = new Dictionary<Variable, Term>();
			CDomElem f1 = term.UnQuantFacts;
			terms.Add(GetTermFromFact(f1, opFns, dummy));

			if (terms.Count > 1)
				ret = MakeAnd(z3, terms);
			else
				ret = terms[0];
			return ret;
		}

		/// <summary>
		/// True guarded facts are dropped and false ones become false. A fact with a true guard
		/// contributes just its body, and any other becomes guard =&gt; body. Quantified and
		/// predicate facts are translated first, in that order.
		/// </summary>
		Term GetTermFromFact(LIAHeapDom term, List<Expr> patternExpr, Dictionary<Operator, FuncDecl> opFns)
		{
			Term ret;
			List<Term> terms = new List<Term>();
			LIAHeapDom.TaggedFacts taggedFacts = term.AllFacts;
			foreach (QuantifiedFact f in taggedFacts.Quantified)
			{
				terms.Add(GetTermFromFact(f, patternExpr, opFns));
			}
			Dictionary<Variable, Term> dummy = new Dictionary<Variable, Term>();
			foreach (PredicateFact p in taggedFacts.Predicated)
				terms.Add(GetTermFromFact(p, opFns, dummy));
			
			foreach(GuardedFact f in taggedFacts.Unquantified)
				if(!f.IsTrue)
					if (f.IsFalse)
						terms.Add(z3.MkFalse());
					else if(f.G.IsTrue(term.DOM))
						terms.Add(GetTermFromFact(f.F, opFns, dummy));
					else
						terms.Add(GetTermFromFact(f, opFns, dummy));
			
			// With nothing left and the element trivially true, the first unquantified fact is
			// translated instead, so the result is still a term. This path needs at least one
			// unquantified fact.
			if (terms.Count == 0 && term.isTriviallyTrue)
				return GetTermFromFact(taggedFacts.Unquantified[0], opFns, dummy);

			if (terms.Count > 1)
				ret = MakeAnd(z3, terms);
			else
				ret = terms[0];
			return ret;
		}

		/// <summary>
		/// Only the known part is translated; an unknown or a pending substitution makes the method
		/// throw.
		/// </summary>
		Term GetTermFromFact(QuantifiedAtom atom, Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			if (atom.Unknown != null || atom.Substitutions.Count != 0)
				throw new Exception("Atom contains unknown or substitutions");

			return GetTermFromFact(atom.Known, opFns, bnds);
		}

		/// <summary>
		/// Binds each quantified variable to a Z3 bound term (array sort when the name starts with
		/// "Array_", Int otherwise), declares operator functions for guard and body, translates
		/// guard =&gt; body under those bindings and wraps it in a forall. Patterns come from the
		/// fact's explicit list when it has one; otherwise they are derived from guard and body.
		/// </summary>
		Term GetTermFromFact(Quantified qf, List<Expr> patternExpr, Dictionary<Operator, FuncDecl> opFns)
		{
			string barrier = new String('#', 79);
			Sort type = IntType(z3);
			Sort arr = ArrayType(z3);
			Sort currentType;
			uint index = 0;
			Term T, TAntecedent, TConsequent;
			List<Pattern> patterns = null;
			BoundVariable bnd;
			List<BoundVariable> bnds = new List<BoundVariable>();

			Dictionary<Variable, Term> bnd2Term = new Dictionary<Variable, Term>();

			List<Variable> bounds = getQuantifiedVars(qf.GetQuantifiers);
			foreach (Variable v in bounds)
			{
				currentType = v.Name.StartsWith("Array_") ? arr : type;
				// The de Bruijn index counts from the end of the list, so the last quantifier gets
				// index 0. MakeForall passes the symbols in list order.
				bnd = new BoundVariable(z3, v.Name, currentType, (uint)bounds.Count - 1 - index++);
				bnds.Add(bnd);
				bnd2Term.Add(v, bnd.Variable);
			}

			// Declared into opFns so the translations below and the patterns share one function
			// per operator.
			getOperatorFunctions(qf.GetAntecedent, ref opFns);
			getOperatorFunctions(qf.GetConsequent, ref opFns);

			TAntecedent = GetTermFromFact(qf.GetAntecedent, opFns, bnd2Term);
			TConsequent = GetTermFromFact(qf.GetConsequent, opFns, bnd2Term);

			T = MakeImplication(z3, TAntecedent, TConsequent);
			if (qf.GetPatterns != null)
				patterns = GetPatterns(bounds, qf.GetPatterns, opFns, bnd2Term);
			else
				patterns = GetPatterns(bounds, qf.GetAntecedent, qf.GetConsequent, opFns, bnd2Term);

			if (verbose > 1)
				Console.WriteLine(barrier + "\nMakeForall: " + ListUtils.GenericListToStr(qf.GetQuantifiers, ", ")
					+ ":" + qf.GetAntecedent
					+ " ==> " + qf.GetConsequent + "\n" + barrier);

			Term forall = MakeForall(z3, bnds.ToArray(), patterns.ToArray(), T);
			if (verbose > 1)
			{
				Console.WriteLine(barrier);
				foreach (Pattern p in patterns)
					Console.WriteLine("Pattern: " + z3.ToString(p));
				Console.WriteLine("Quant Term: " + z3.ToString(T));
				Console.WriteLine("Forall: " + z3.ToString(forall));
				Console.WriteLine(barrier);
			}
			return forall;
		}

		/// <summary>
		/// Quantifiers must be plain variables; any other expression makes the conversion throw.
		/// </summary>
		List<Variable> getQuantifiedVars(List<Expr> vars)
		{
			return vars.ConvertAll<Variable>((v) =>
				{
					if (!(v is Variable))
						throw new Exception("Quantified symbols need to (unversioned) variables");
					return v as Variable;
				}
			);
		}

		/// <summary>
		/// Like the Quantified overload, but every quantifier is Int, patterns are always derived
		/// from guard and body, and indices count up from the first quantifier in K, which gets 0.
		/// </summary>
		Term GetTermFromFact(QuantifiedFact qf, List<Expr> patternExpr, Dictionary<Operator, FuncDecl> opFns)
		{
			string barrier = new String('#', 79);
			Sort type = IntType(z3);
			uint index = 0;
			Term T, TAntecedent, TConsequent;
			List<Pattern> patterns = null;
			BoundVariable bnd;
			List<BoundVariable> bnds = new List<BoundVariable>();

			Dictionary<Variable, Term> bnd2Term = new Dictionary<Variable, Term>();

			foreach (Variable v in qf.K)
			{
				bnd = new BoundVariable(z3, v.Name, type, index++);
				bnds.Add(bnd);
				bnd2Term.Add(v, bnd.Variable);
			}

			TAntecedent = GetTermFromFact(qf.G, opFns, bnd2Term);
			TConsequent = GetTermFromFact(qf.F, opFns, bnd2Term);

			T = MakeImplication(z3, TAntecedent, TConsequent);
			patterns = GetPatterns(qf.K, qf.G.Known, qf.F.Known, opFns, bnd2Term);

			if (verbose > 1)
				Console.WriteLine(barrier + "\nMakeForall: " + ListUtils.GenericListToStr(qf.K, ", ")
					+ ":" + qf.G + " ==> " + qf.F + "\n" + barrier);

			Term forall = MakeForall(z3, bnds.ToArray(), patterns.ToArray(), T);
			if (verbose > 1)
			{
				Console.WriteLine(barrier);
				foreach (Pattern p in patterns)
					Console.WriteLine("Pattern: " + z3.ToString(p));
				Console.WriteLine("Quant Term: " + z3.ToString(T));
				Console.WriteLine("Forall: " + z3.ToString(forall));
				Console.WriteLine(barrier);
			}
			return forall;
		}

		/// <summary>
		/// Each inner list of expressions becomes one multi-term pattern.
		/// </summary>
		List<Pattern> GetPatterns(List<Variable> ks, List<List<Expr>> patt,
			Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			List<Pattern> ret = new List<Pattern>();
			foreach (List<Expr> plExprs in patt)
				ret.Add(GetPatternsFromExpr(plExprs, ks, opFns, bnds));
			return ret;
		}

		/// <summary>
		/// Patterns are derived only from the parts that mention a quantified variable, so a guard
		/// over free variables alone contributes none. Both parts must be GDCandUFSElement.
		/// </summary>
		List<Pattern> GetPatterns(List<Variable> ks, CDomElem GKnown, CDomElem FKnown,
			Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			List<Pattern> ret = new List<Pattern>();
			
			List<Variable> GVars = (GKnown as GDCandUFSElement).GetUnversionedVariables();
			List<Variable> FVars = (FKnown as GDCandUFSElement).GetUnversionedVariables();

			if (ListUtils.ListIntersect(GVars, ks).Count != 0)
				ret.AddRange(GetPatternsFromCDomElem(GKnown as GDCandUFSElement, ks, opFns, bnds));
			if (ListUtils.ListIntersect(FVars, ks).Count != 0)
				ret.AddRange(GetPatternsFromCDomElem(FKnown as GDCandUFSElement, ks, opFns, bnds));
			return ret;
		}

		List<Pattern> GetPatternsFromCDomElem(GDCandUFSElement ae, List<Variable> ks, Dictionary<Operator, FuncDecl> opFns,
			Dictionary<Variable, Term> bnds)
		{
			List<Pattern> ret = new List<Pattern>();
			List<List<Expr>> plExprs = PlausiblePatternExprs(ae, ks);
			
			foreach(List<Expr> el in plExprs)
				ret.Add(GetPatternsFromExpr(el, ks, opFns, bnds));

			return ret;
		}

		/// <summary>
		/// Translates each expression under the quantifier bindings and joins them into one
		/// multi-pattern, which Z3 matches only when all its terms are found together. Relations,
		/// variables, array reads and writes, field accesses and user-defined calls are accepted;
		/// anything else throws.
		/// </summary>
		Pattern GetPatternsFromExpr(List<Expr> pattern, List<Variable> ks, Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			List<Term> patterns = new List<Term>();
			foreach (Expr expr in pattern)
			{
				if (expr is RelationalCompoundExpression)
					patterns.Add(ParsePredicate(expr as RelationalCompoundExpression, opFns, bnds));
				else if (expr is Variable)
					patterns.Add(ParseTerm(z3, expr, Types.Int, opFns, bnds));

				// Memory Accesses
				else if (expr is MemoryAccessExpression &&
						 ((expr as MemoryAccessExpression).Operator is ArrayReadOperator ||
						  (expr as MemoryAccessExpression).Operator is ArrayWriteOperator ||
						  (expr as MemoryAccessExpression).Operator is FieldAccessOperator))
					patterns.Add(ParseTerm(z3, expr, Types.Int, opFns, bnds));

				// UserDefOperators (must be a syntactically correct function expression).
				else if (expr is CompoundExpression &&
						(expr as CompoundExpression).Operator is UserDefOperator)
					patterns.Add(ParseTerm(z3, expr, Types.Int, opFns, bnds));
				else
					throw new Exception("Unhandled type");
			}
			return z3.MkPattern(patterns.ToArray());
		}

		/// <summary>
		/// Conjoins the element's atoms into one expression, all of which must be relational, and
		/// searches it for patterns only when it mentions every quantified variable. An element
		/// with no atoms has no first expression, and indexing it throws.
		/// </summary>
		List<List<Expr>> PlausiblePatternExprs(GDCandUFSElement ae, List<Variable> ks)
		{
			List<Expr> exprs = ae.GetAtomicFacts(SaturationFlag.NoSaturation).
								 ConvertAll<Expr>((IAtomicFact atom) => (atom as GDCandUFSAtomicElement).ToExpr());
			List<List<Expr>> plExprs = new List<List<Expr>>();

			foreach (Expr expr in exprs)
			{
				if (!(expr is RelationalCompoundExpression))
					throw new Exception("are you crazy");
			}

			Expr reducedExpr;
			if (exprs.Count > 1)
				reducedExpr = ExpressionFactory.GetInstance().GetCompoundExpr(OperatorsFactory.GetInstance().AndOp, exprs);
			else
				reducedExpr = exprs[0];
			
			if(commonVars(reducedExpr, ks) == ks.Count)
				plExprs.AddRange(PlausiblePatternExprs(reducedExpr, ks));
			return plExprs;
		}

		/// <summary>
		/// Collects candidate patterns from expr and its subterms. expr itself becomes a
		/// single-term pattern when it is relational or arithmetic and mentions every quantified
		/// variable. Its candidate arguments form one multi-pattern when together they cover every
		/// quantified variable, and each candidate that covers them all is searched in turn.
		/// Example with ks = [k], a[k] read as an array read: a[i] &lt;= a[k] gives {a[i] &lt;=
		/// a[k]} and {a[k]}; a[i] is no candidate, and a[k] adds nothing more.
		/// </summary>
		List<List<Expr>> PlausiblePatternExprs(Expr expr, List<Variable> ks)
		{
			List<List<Expr>> ret = new List<List<Expr>>();
			if (!(expr is CompoundExpression))
				throw new Exception("Cannot deal with !CompoundExpression");

			ExpressionFactory exprFactory = ExpressionFactory.GetInstance();
			OperatorsFactory opFactory = OperatorsFactory.GetInstance();
			CompoundExpression cexp = expr as CompoundExpression;
			List<Expr> toExamine = cexp.Arguments.FindAll((e) => candidateExpr(e, ks));

			if (!isValidToExamineForPattern(expr, ks))
			{
				if (hasAllBoundVars(expr, ks))
				{
					ret.Add(new List<Expr>() { expr });
				}
			}
			if (hasAllBoundVars(expr, ks) && toExamine.Count != 0)
			{

				List<Expr> existing = new List<Expr>();
				foreach (Expr expr1 in toExamine)
				{
					existing.Add(expr1);
				}

				// The group is kept only when it jointly mentions every quantified variable; a
				// one-element group is judged on its single expression.
				if (!(existing.Count == 0 ||
					(existing.Count == 1 && !hasAllBoundVars(existing[0], ks)) ||
					(existing.Count > 1 && !hasAllBoundVars(existing, ks))))
					ret.Add(existing);
			}
			foreach (Expr expr2 in toExamine)
			{
				if (hasAllBoundVars(expr2, ks))
					ret.AddRange(PlausiblePatternExprs(expr2, ks));
			}
			if (Verbose > 0 && ret.Count != 0)
			{
				string str = "";
				ret.ForEach((e) => { str = str + "{" + ListUtils.GenericListToStr(e, ", ") + "}"; });
				Console.WriteLine("Expr: {0}, Pattern: {1}", expr, "{" + str + "}");
			}
			return ret;
		}


		/// <summary>
		/// The union of the unversioned variables over all expressions must include each quantified
		/// variable.
		/// </summary>
		bool hasAllBoundVars(List<Expr> atom, List<Variable> ks)
		{
			Set<Variable> atomVars = new HybridSet<Variable>();
			foreach (Expr e in atom)
				atomVars.AddAll(ExprGetter.GetUnversionedVariables(e));
			return ListUtils.ListIntersect(atomVars.ToList(), ks).Count == ks.Count;
		}

		bool hasAllBoundVars(Expr expr, List<Variable> ks)
		{
			return commonVars(expr, ks) == ks.Count;
		}

		/// <summary>
		/// Counts the distinct quantified variables mentioned in expr; duplicates are filtered
		/// first, so a variable used twice counts once.
		/// </summary>
		int commonVars(Expr expr, List<Variable> k)
		{
			return ListUtils.ListIntersect(UniqueFilter<Variable>.Filter(
                   ExprGetter.GetUnversionedVariables(expr)), k).Count;
		}
		/// <summary>
		/// Only relations, array reads and user-defined calls that mention at least one quantified
		/// variable qualify; array writes and field accesses do not.
		/// </summary>
		bool candidateExpr(Expr expr, List<Variable> ks)
		{
			if (!(expr is CompoundExpression))
				return false;
			else if (!(expr is RelationalCompoundExpression) &&
					!(expr is MemoryAccessExpression) &&
					!((expr as CompoundExpression).Operator is UserDefOperator))
				return false;
			else
			{
				if (expr is MemoryAccessExpression)
				{
					Operator op = (expr as MemoryAccessExpression).Operator;
					if (!(op is ArrayReadOperator))
						return false;
				}
				return commonVars(expr, ks) != 0;
			}
		}

		/// <summary>
		/// True for a compound expression that is neither arithmetic nor relational and covers
		/// every quantified variable. Such an expression is not itself offered as a pattern.
		/// </summary>
		bool isValidToExamineForPattern(Expr expr, List<Variable> ks)
		{
			return (expr is CompoundExpression) && !isArithmeticExpr(expr) &&
				   !isRelationalExpr(expr) && commonVars(expr, ks) == ks.Count;
		}
		bool isRelationalExpr(Expr expr) { return (expr is CompoundExpression) && ((expr as CompoundExpression).Operator is RelationalOperator); }
		bool isArithmeticExpr(Expr expr) { return (expr is CompoundExpression) && ((expr as CompoundExpression).Operator is ArithmeticOperator); }

		/// <summary>
		/// Only if-then-else predicate facts can be translated; other kinds throw.
		/// </summary>
		Term GetTermFromFact(PredicateFact pf, Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			if (pf is ITEPredicateFact)
				return GetTermFromFactITE(pf as ITEPredicateFact, opFns, bnds);
			else
				throw new NotImplementedException();
		}

		/// <summary>
		/// All three parts are translated first, then the shape is simplified. A constant guard
		/// picks one branch, a true else-branch gives guard =&gt; then, and a true then-branch
		/// gives not guard =&gt; else. Only the general case uses an ite term.
		/// </summary>
		Term GetTermFromFactITE(ITEPredicateFact ite, Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			Term guard = GetTermFromFact(ite.Guard, opFns, bnds);
			Term trueBranch = GetTermFromFact(ite.TrueBranch, opFns, bnds);
			Term falseBranch = GetTermFromFact(ite.FalseBranch, opFns, bnds);

			if (ite.Guard.IsTrue(ite.DOM))
				return trueBranch;
			else if (ite.Guard.IsFalse(ite.DOM))
				return falseBranch;
			else if (ite.FalseBranch.IsTrue(ite.DOM))
				return MakeImplication(z3, guard, trueBranch);
			else if (ite.TrueBranch.IsTrue(ite.DOM))
				return MakeImplication(z3, MakeNot(z3, guard), falseBranch);
			else
				return MakeIfThenElse(z3, guard, trueBranch, falseBranch);	
		}

		/// <summary>
		/// A guarded fact becomes guard =&gt; body, with both parts translated under the same
		/// bindings.
		/// </summary>
		Term GetTermFromFact(GuardedFact gf, Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			Term term1, term2;
			term1 = GetTermFromFact(gf.G, opFns, bnds);
			term2 = GetTermFromFact(gf.F, opFns, bnds);
			return MakeImplication(z3, term1, term2);
		}

		/// <summary>
		/// Conjoins the translation of each atom, and only GDCandUFSElement is accepted. With no
		/// atoms, terms[0] does not exist and the call throws.
		/// </summary>
		Term GetTermFromFact(CDomElem elem, Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			if (!(elem is GDCandUFSElement))
				throw new Exception("Type mismatch");

			List<Term> terms = new List<Term>();

			GDCandUFSElement e = elem as GDCandUFSElement;
			List<IAtomicFact> atoms = e.GetAtomicFacts(SaturationFlag.NoSaturation);
			foreach (GDCandUFSAtomicElement atom in atoms)
				terms.Add(GetTermFromFact(atom, opFns, bnds));

			Term ret;
			if (terms.Count > 1)
				ret = MakeAnd(z3, terms);
			else
				ret = terms[0];

			return ret;
		}

		/// <summary>
		/// Boolean constants become Z3 true or false; anything else must be a relation or a Boolean
		/// combination of them.
		/// </summary>
		Term GetTermFromFact(CDomAtomicFact fact, Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			Expr atom = (fact as GDCandUFSAtomicElement).ToExpr();
			
			if (atom is ConstantExpr<bool>)
				return MakeBoolConst(z3, (atom as ConstantExpr<bool>).Value);
			else	
				return ParseBoolOrRelation(atom, opFns, bnds);	
		}
				
		Term ParseBoolOrRelation(Expr atomicExpr, Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			if (atomicExpr is RelationalCompoundExpression)
				return ParsePredicate(atomicExpr as RelationalCompoundExpression, opFns, bnds);
			else if (atomicExpr is BooleanCompoundExpression)
				return ParseBoolean(atomicExpr as BooleanCompoundExpression, opFns, bnds);
			else
				throw new Exception("Unexpected.");
		}

		/// <summary>
		/// Negation uses the first translated argument. And and Or with a single argument return
		/// that argument instead of a one-element conjunction or disjunction.
		/// </summary>
		Term ParseBoolean(BooleanCompoundExpression boolean, Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			List<Term> terms = new List<Term>();
			foreach (Expr e in boolean.Arguments)
				terms.Add(ParseBoolOrRelation(e, opFns, bnds));
			if (boolean.Operator is NegationOperator)
			{
				return MakeNot(z3, terms[0]);
			}
			else if (boolean.Operator is OrOperator)
			{
				if (terms.Count > 1)
					return MakeOr(z3, terms);
				else
					return terms[0];
			}
			else if (boolean.Operator is AndOperator)
			{
				if (terms.Count > 1)
					return MakeAnd(z3, terms);
				else
					return terms[0];
			}
			else
				throw new Exception("Unreachable.");
		}


		/// <summary>
		/// Both sides are translated with one type chosen by getTypesHeuristically. A relation that
		/// has a function in opFns is applied as that uninterpreted function, so its axiom can
		/// trigger; otherwise MakePredicate builds it, checking extraFns first.
		/// </summary>
		public Term ParsePredicate(RelationalCompoundExpression predicate, Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			Term left, right;
			Types type;
			Term t;
			type = getTypesHeuristically(predicate.Arguments[0], predicate.Arguments[1], predicate.Operator);
			left = ParseTerm(z3, predicate.Arguments[0], type, opFns, bnds);
			right = ParseTerm(z3, predicate.Arguments[1], type, opFns, bnds);

			if(opFns.ContainsKey(predicate.Operator))
				t = z3.MkApp(opFns[predicate.Operator], left, right);
			else
				t = MakePredicate(predicate.Operator, left, right);
			return t;
		}

		/// <summary>
		/// The first side that is a versioned variable whose unversioned form is in the global
		/// symbol table decides the type. Failing that, an equality whose right side is an array
		/// write compares arrays. Everything else defaults to Int.
		/// </summary>
		private Types getTypesHeuristically(Expr x, Expr y, Operator op)
		{
			Dictionary<Expr, ProgramType> symbols = SymbolTable.GetInstance().GetGlobalTable();
			Variable v = null;
			if ((x is VersionedVar &&
				symbols.ContainsKey((v = ExprGetter.makeUnversioned(x) as Variable))) ||
				(y is VersionedVar &&
				symbols.ContainsKey((v = ExprGetter.makeUnversioned(y) as Variable))))
				return SymbolTable.GetInstance().programTypeToTheoremProverType(symbols[v]);
			else if(op is EqualsOperator && ((y is CompoundExpression) && ((y as CompoundExpression).Operator is ArrayWriteOperator)))
				return Types.IntArray;
			return Types.Int;
		}

		/// <summary>
		/// Recursive translator from expressions to Z3 terms of the requested type. Variables are
		/// looked up in bnds first, so quantified ones become bound terms and the rest become named
		/// constants. Constants must match the requested type, or the method throws. Compound
		/// expressions dispatch on the operator, with separate branches for memory accesses,
		/// arithmetic, relations and Boolean operators; anything else throws.
		/// </summary>
		Term ParseTerm(Context z3, Expr expr, Types type, Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			if (expr is Variable)
			{
				return MakeVariable(z3, (expr as Variable).Name, convertType(z3, type), bnds);
			}
			else if (expr is VersionedVar)
			{
				return MakeVariable(z3, (expr as VersionedVar).FullName, convertType(z3, type), bnds);
			}
			else if (expr is ConstantExpr<Int32>)
			{
				if (type != Types.Int)
					throw new Exception("Type mismatch");
				return MakeIntConst(z3, (expr as ConstantExpr<Int32>).Value);
			}
			else if (expr is ConstantExpr<Boolean>)
			{
				if (type != Types.Bool)
					throw new Exception("Type mismatch");
				return MakeBoolConst(z3, (expr as ConstantExpr<Boolean>).Value);
			}
			else if (expr is ConstantExpr<String>)
			{
				if (type != Types.String)
					throw new Exception("Type mismatch");
				return MakeStringConst(z3, (expr as ConstantExpr<String>).Value);
			}
			else if (expr is CompoundExpression)
			{
				CompoundExpression cexp = expr as CompoundExpression;
				Operator op = cexp.Operator;

				//------------------------- Handle Memory Accesses -------------------------------
				if (expr is MemoryAccessExpression)
				{
					if (op is ArrayReadOperator)
					{
						if (cexp.Arguments.Count != 2)
							throw new Exception("Need exactly two args for Memory Read");
						return CreateMemoryRead(z3, cexp.Arguments[0], cexp.Arguments[1], opFns, bnds);
					}
					else if (op is ArrayWriteOperator)
					{
						if (cexp.Arguments.Count != 3)
							throw new Exception("Need exactly three args for Memory Write");
						return CreateMemoryUpdate(z3, cexp.Arguments[0], cexp.Arguments[1], cexp.Arguments[2], opFns, bnds);
					}
					else if (op is ArrayAccessOperator)
					{
						throw new Exception("ArrayAccess should not be present in the chain at this stage");
					}
					else if (op is FieldAccessOperator)
					{
						if (cexp.Arguments.Count != 2)
							throw new Exception("Need exactly two args for Memory Read");
						return CreateFieldAccess(z3, cexp.Arguments[0], cexp.Arguments[1], opFns, bnds);
					}
					else
						throw new Exception("Unrecognized memory access operator");
				}
				
				//-----------------------  Handle Arithmetic -------------------------------------
				if (op is ArithmeticOperator)
				{
					// All arithmetic arguments are translated as Int, whatever type was requested
					// for the whole expression.
					Term[] args = cexp.Arguments.ConvertAll<Term>((arg) => 
						ParseTerm(z3,arg, Types.Int, opFns, bnds)).ToArray();

					// An ArithmeticUFS is applied as an uninterpreted function named by its text
					// over Int arguments. A ParamsCount of -1 accepts any number of arguments; any
					// other value must match the count exactly.
					if (op is ArithmeticUFS)
					{
						int argCount = (op as ArithmeticUFS).ParamsCount;
						if (argCount != -1 && argCount != args.Length)
							throw new Exception("Not enough parameters for uninterpreted symbol " + op);
						
						if(args.Length == 1)
						{
							FuncDecl f = z3.MkFuncDecl(op.ToString(), IntType(z3), IntType(z3));
							return z3.MkApp(f, args);
						}
						
						Sort[] dom = new Sort[args.Length];
						for (int i = 0; i < args.Length; i++)
							dom[i] = IntType(z3);
						FuncDecl F = z3.MkFuncDecl(op.ToString(), dom, IntType(z3));
						return z3.MkApp(F, args);
					}
					
					// A function from opFns keeps the term uninterpreted, so its axiom can fire;
					// without one, the built-in operation is used.
					if (opFns.ContainsKey(op))
					{
						return z3.MkApp(opFns[op], args);
					}
						
					return MakeArithmetic(op, args);
				}
				if (op is RelationalOperator)
				{
					return ParsePredicate(expr as RelationalCompoundExpression, opFns, bnds);
				}
					

				//-------------------------- Handle Boolean -------------------------------
				if (op is BooleanOperator)
				{

					// Boolean operands are translated as Bool. A single operand is allowed only
					// for negation; every other case needs exactly two.
					List<Term> args = cexp.Arguments.ConvertAll<Term>((arg) => ParseTerm(z3, arg, Types.Bool, opFns, bnds));
					if (args.Count == 1 && op is NegationOperator)
						return (Term)invokeMethod(z3, "MkNot", args[0]);
					else if (args.Count != 2)
						throw new Exception("Need two operands");

					return MakePredicate(op, args[0], args[1]);
				}
				throw new Exception("Cannot handle anything but an arithmetic operator or a memoryaccess operator right now");
			}
			throw new Exception("Unknown type");
		}

		/// <summary>
		/// Becomes a Z3 store: the array is parsed with array sort, and the index and value as Int.
		/// </summary>
		Term CreateMemoryUpdate(Context z3, Expr arr, Expr index, Expr value,
								Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			string arrName = (arr is Variable) ? (arr as Variable).Name : arr.ToString();
			Term array = ParseTerm(z3, arr, Types.IntArray, opFns, bnds);
			Term ind = ParseTerm(z3, index, Types.Int, opFns, bnds);
			Term val = ParseTerm(z3, value, Types.Int, opFns, bnds);
			return AssgnArrayVal(z3, array, ind, val);
		}

		/// <summary>
		/// Becomes a Z3 select on the array term at the Int index.
		/// </summary>
		Term CreateMemoryRead(Context z3, Expr arr, Expr index,
								Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			string arrName = (arr is Variable) ? (arr as Variable).Name : arr.ToString();
			Term array = ParseTerm(z3, arr, Types.IntArray, opFns, bnds);
			Term ind = ParseTerm(z3, index, Types.Int, opFns, bnds);
			return GetArrayVal(z3, array, ind);
		}

		Term CreateMemoryAccess(Context z3, Expr arr, Expr index,
								 Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			throw new Exception("Deprecated");
		}

		/// <summary>
		/// A field access o.f becomes the application to o of a unary Int function named f followed
		/// by '*', so objects are Ints and each field is its own function.
		/// </summary>
		Term CreateFieldAccess(Context z3, Expr var, Expr field, Dictionary<Operator, FuncDecl> opFns, Dictionary<Variable, Term> bnds)
		{
			if (!(field is Variable))
				throw new Exception("Accessing a non variable field.");

			string funName = (field as Variable).Name + "*";
			ExpressionFactory exprFactory = ExpressionFactory.GetInstance();
			OperatorsFactory opFactory = OperatorsFactory.GetInstance();

			FuncDecl accessFn = z3.MkFuncDecl(funName, IntType(z3), IntType(z3));
			Term accessVar = ParseTerm(z3, var, Types.Int, opFns, bnds);
			return MakeUnaryApp(z3, accessFn, accessVar);
		}
		
		/// <summary>
		/// Only the Int, Bool and int-array sorts are available; other types throw.
		/// </summary>
		Sort convertType(Context z3, Types type)
		{
			if (type == Types.Int)
				return IntType(z3);
			else if (type == Types.Bool)
				return BoolType(z3);
			else if (type == Types.IntArray)
				return ArrayType(z3);
			throw new Exception("Unsupported type");
		}

		/// <summary>
		/// Pairs a de Bruijn bound term with the symbol and sort that MakeForall or MakeExists
		/// needs for the matching binder. The index must agree with the binder's position as Z3
		/// counts it.
		/// </summary>
		private class BoundVariable
		{
			Term var;
			Symbol sym;
			Sort type;
			string varname;
			public string VarName { get { return varname; } }
			public Term Variable { get { return var; } }
			public Symbol Symbol { get { return sym; } }
			public Sort Type { get { return type; } }

			public BoundVariable(Context z3, string varname, Sort type, uint deBruijnIndex)
			{
				this.varname = varname;
				var = z3.MkBound(deBruijnIndex, type);
				sym = z3.MkSymbol(varname);
				this.type = type;
			}
			public override string ToString()
			{
				return "bound(" + varname + ")";
			}
			public override int GetHashCode()
			{
				return varname.GetHashCode();
			}
			/// <summary>
			/// Equal to a Variable with the same name, or to another BoundVariable that matches in
			/// symbol, sort, term and name. The hash is the name's, in line with the name-based
			/// comparison.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj is Variable)
					return (obj as Variable).Name.Equals(varname);
				else if (obj is BoundVariable)
				{
					BoundVariable that = obj as BoundVariable;
					return that.Symbol.Equals(Symbol) && that.Type.Equals(Type) && that.Variable.Equals(Variable) && that.VarName.Equals(VarName);
				}
				else
					return false;
			}

		}

		object invokeMethod(Context z3, string fn, Term arg)
		{
			object[] parameters = new object[] { arg };
			return invokeMethod(z3, fn, parameters);
		}

		object invokeMethod(Context z3, string fn, Term arg1, Term arg2)
		{
			object[] parameters = new object[] { arg1, arg2 };
			return invokeMethod(z3, fn, parameters);
		}

		/// <summary>
		/// Calls a public Context method by name with the given arguments. The names come from the
		/// operator maps, so a name that does not bind to a Context method fails here at run time.
		/// </summary>
		object invokeMethod(Context z3, string fn, object[] args)
		{
			return typeof(Context).InvokeMember(fn,
									  BindingFlags.InvokeMethod,
									  null,
									  z3,
									  args);
		}

		Types getEqualType(Expr a, Expr b)
		{
			// Any means the type is unknown. If neither side is known, the result is integer; if
			// both are known and they differ, the call throws.
			Types aT = Types.Any, bT = Types.Any;
			if (a is Variable)
				aT = SymbolTable.GetInstance().extractType(a);
			if (b is Variable)
				bT = SymbolTable.GetInstance().extractType(b);
			if (aT == Types.Any && bT == Types.Any)
			{
				return Types.Int;
			}
			if (aT != Types.Any && bT != Types.Any && aT != bT)
				throw new Exception("Incompatible types being compared");
			if (aT == Types.Any)
				return bT;
			else
				return aT;
		}

		Sort IntType(Context z3)
		{
			return z3.MkIntSort();
		}

		Sort BoolType(Context z3)
		{
			return z3.MkBoolSort();
		}

		Sort ArrayType(Context z3)
		{
			Sort intType = IntType(z3);
			return z3.MkArraySort(intType, intType);
		}

		/// <summary>
		/// A name bound by an enclosing quantifier returns its bound term; otherwise a Z3 constant
		/// of that name and sort is made, and Z3 treats equal name and sort as the same constant.
		/// </summary>
		Term MakeVariable(Context z3, string name, Sort type, Dictionary<Variable, Term> bounds)
		{
			Variable v = new Variable(name);
			if (bounds.ContainsKey(v))
				return bounds[v];
			else
				return z3.MkConst(name, type);
		}

		Term MakeIntVariable(Context z3, string name, Dictionary<Variable, Term> bounds)
		{
			return MakeVariable(z3, name, IntType(z3), bounds);
		}

		Term MakeBoolVariable(Context z3, string name, Dictionary<Variable, Term> bounds)
		{
			return MakeVariable(z3, name, BoolType(z3), bounds);
		}

		Term MakeArrayVariable(Context z3, string name, Dictionary<Variable, Term> bounds)
		{
			return MakeVariable(z3, name, ArrayType(z3), bounds);
		}

		Term MakeUnaryApp(Context z3, FuncDecl f, Term x)
		{
			return z3.MkApp(f, x);
		}

		Term MakeIntConst(Context z3, int c)
		{
			return z3.MkNumeral(c, IntType(z3));
		}

		Term MakeBoolConst(Context z3, bool b)
		{
			if (b)
				return z3.MkTrue();
			else
				return z3.MkFalse();
		}

		Term MakeStringConst(Context z3, string s)
		{
			throw new Exception("String is not representable in the theorem prover");
		}

		/// <summary>
		/// Uses weight 0. Sorts and symbols are passed in array order, so the last BoundVariable
		/// should carry de Bruijn index 0.
		/// </summary>
		Term MakeForall(Context z3, BoundVariable[] boundVariables, Pattern[] patterns, Term body)
		{
			List<BoundVariable> bvs = new List<BoundVariable>(boundVariables);
			Sort[] types = bvs.ConvertAll<Sort>((bv) => bv.Type).ToArray();
			Symbol[] symbols = bvs.ConvertAll<Symbol>((bv) => bv.Symbol).ToArray();
			return z3.MkForall(0, patterns, types, symbols, body);
		}

		/// <summary>
		/// Same layout as MakeForall, but builds an existential quantifier.
		/// </summary>
		Term MakeExists(Context z3, BoundVariable[] boundVariables, Pattern[] patterns, Term body)
		{
			List<BoundVariable> bvs = new List<BoundVariable>(boundVariables);
			Sort[] types = bvs.ConvertAll<Sort>((bv) => bv.Type).ToArray();
			Symbol[] symbols = bvs.ConvertAll<Symbol>((bv) => bv.Symbol).ToArray();
			return z3.MkExists(0, patterns, types, symbols, body);
		}

		Term MakeImplication(Context z3, Term antecedent, Term consequent)
		{
			return z3.MkImplies(antecedent, consequent);
		}

		Term MakeIfThenElse(Context z3, Term guard, Term trueB, Term falseB)
		{
			return z3.MkIte(guard, trueB, falseB);
		}

		Term MakeNot(Context z3, Term negate)
		{
			return z3.MkNot(negate);
		}

		Term GetArrayVal(Context z3, Term A, Term index)
		{
			return z3.MkArraySelect(A, index);
		}

		Term MakeAnd(Context z3, Term x, Term y)
		{
			List<Term> args = new List<Term>();
			args.Add(x);
			args.Add(y);
			return MakeAnd(z3, args);
		}

		Term MakeAnd(Context z3, List<Term> args)
		{
			return z3.MkAnd(args.ToArray());
		}

		Term MakeOr(Context z3, List<Term> args)
		{
			return z3.MkOr(args.ToArray());
		}

		Term AssgnArrayVal(Context z3, Term A, Term index, Term val)
		{
			return z3.MkArrayStore(A, index, val);
		}

		/// <summary>
		/// Resolution order: extraFns first, then NotEquals rewritten as the negation of Equals,
		/// then the binary and list name maps, with the chosen builder invoked by name. Example: x
		/// != y becomes not(MkEq(x, y)). An operator found in none of these throws.
		/// </summary>
		Term MakePredicate(Operator op, Term x, Term y)
		{
			string fn;
			bool negate = false;
			Term ret;
			if (extraFns.ContainsKey(op))
				ret = z3.MkApp(extraFns[op], x, y);
			else
			{
				if (op is NotEqualsOperator)
				{
					op = OperatorsFactory.GetInstance().EqualsOp;
					negate = true;
				}
				if (operatorMap2.ContainsKey(op))
					fn = operatorMap2[op];
				else if (operatorMap0.ContainsKey(op))
					fn = operatorMap0[op];
				else
					throw new Exception("Operator not found");
				ret = (Term)invokeMethod(z3, fn, x, y);
				if (negate)
					ret = z3.MkNot(ret);
			}
			return ret;
		}

		/// <summary>
		/// A list-style builder such as MkAdd receives every argument, while a binary builder such
		/// as MkDiv or MkRem demands exactly two. Operators outside both maps throw.
		/// </summary>
		Term MakeArithmetic(Operator op, Term[] args)
		{
			string fn;
			if (operatorMap0.ContainsKey(op))
			{
				fn = operatorMap0[op];
				List<object> parameters = new List<object>();
				foreach (Term arg in args)
					parameters.Add(arg);
				return (Term)invokeMethod(z3, fn, parameters.ToArray());
			}
			else if (operatorMap2.ContainsKey(op))
			{
				fn = operatorMap2[op];
				if (args.Length != 2)
					throw new Exception("Received more than two args for binary operator");
				return (Term)invokeMethod(z3, fn, args[0], args[1]);
			}
			else
				throw new Exception("Invalid CompoundExpression encountered");
		}

		/// <summary>
		/// Turns one AxiomDecl into a Z3 forall. Bound variables become de Bruijn terms, the body
		/// is parsed as Bool under those bindings, and each pattern list from the declaration
		/// becomes one multi-pattern.
		/// </summary>
		public class Axiom
		{
			private Term z3Cnstr;
			public Axiom(AxiomDecl A, Z3TheoremProver prover, Context z3)
			{
				// Indices run down from Count - 1, so the first bound variable gets the highest
				// index and the last gets 0, matching the symbol order given to MkForall. With
				// three bound variables they get 2, 1 and 0.
				uint index = (uint)A.Bound.Count;
				Symbol[] symbols = new Symbol[A.Bound.Count];
				Term[] terms = new Term[A.Bound.Count];
				Sort[] types = new Sort[A.Bound.Count];
				for (int i = 0; i < A.Bound.Count; i++)
				{
					types[i] = makeType(A.VarRet[A.Bound[i]], A.VarArg[A.Bound[i]], z3);
					symbols[i] = z3.MkSymbol(A.Bound[i].Name);
					terms[i] = z3.MkBound(--index, types[i]);
				}

				Term axiomTerm;
				Dictionary<Operator, FuncDecl> opFns = new Dictionary<Operator, FuncDecl>();
				Dictionary<Variable, Term> bnds = new Dictionary<Variable,Term>();
				for (int i = 0; i < terms.Length; i++)
					bnds.Add(A.Bound[i], terms[i]);
				CDomElem elem = new GDCandUFSAtomicElement(A.Axiom).ToAbstractElement(false) as CDomElem;
				// Operator functions declared here go into this axiom's own map, and their
				// defining axioms go into the prover's current scope.
				prover.getOperatorFunctions(elem, ref opFns);
				axiomTerm = prover.ParseTerm(z3, A.Axiom, Types.Bool, opFns, bnds);

				List<Pattern> pat = new List<Pattern>();
				foreach (List<Expr> l in A.Patterns)
				{
					List<Term> tpat = new List<Term>();
					foreach (Expr e in l)
						tpat.Add(prover.ParseTerm(z3, e, A.PatternTypes[e], opFns, bnds));
					pat.Add(z3.MkPattern(tpat.ToArray()));
				}

				try
				{
					z3Cnstr = z3.MkForall(0, pat.ToArray(), types, symbols, axiomTerm);
				}
				catch (Z3Error e)
				{
					// The Z3 error code and message are printed before the exception is rethrown,
					// so the constructor never completes with a half-built axiom.
					System.Collections.IDictionary d = e.Data;
					Console.WriteLine("[{0}] {1}: {2}", e.Code, e.Message, e.ToString());
					throw e;
				}
				if (verbose > 0)
					Console.WriteLine(z3.ToString(z3Cnstr));
			}

			/// <summary>
			/// A symbol with no argument types gets its base sort. A function from one Int to Int
			/// is modelled as an int array. Any other signature yields null.
			/// </summary>
			private Sort makeType(Types ret, List<Types> args, Context z3)
			{
				if (args.Count == 0)
					return makeBaseType(ret, z3);
				if (args.Count == 1 && ret == Types.Int && args[0] == Types.Int)
					return makeBaseType(Types.IntArray, z3);
				return null;
			}

			private Sort makeBaseType(Types ret, Context z3)
			{
				if (ret == Types.Int)
					return z3.MkIntSort();
				if (ret == Types.Bool)
					return z3.MkBoolSort();
				if (ret == Types.IntArray)
					return z3.MkArraySort(z3.MkIntSort(), z3.MkIntSort());
				throw new Exception("Unrecognized type.");
			}

			public Term Z3Cnstr { get { return z3Cnstr; } }
		}

		/// <summary>
		/// Takes a prover for the calling thread and runs the fixed LIA and uninterpreted-function
		/// demonstration; the prover stays bound to the thread afterwards.
		/// </summary>
		public static void TestTheoremProver()
		{
			Z3TheoremProver z3Th = GetInstance() as Z3TheoremProver;
			z3Th.ProveLIAAndUFS();
		}

		/// <summary>
		/// Prints valid, unknown or invalid for f by checking not f in its own scope, and prints
		/// the counterexample when invalid. The model is disposed and the scope popped before
		/// returning.
		/// </summary>
		void Prove(Context z3, Term f)
		{
			z3.Push();
			Term notF = z3.MkNot(f);
			z3.AssertCnstr(notF);

			Model model = null;
			switch (z3.CheckAndGetModel(ref model))
			{
				case LBool.False:
					Console.WriteLine("valid");
					break;
				case LBool.Undef:
					Console.WriteLine("unknown");
					break;
				case LBool.True:
					Console.WriteLine("invalid");
					model.Display(Console.Out);
					break;
			}

			if (model != null)
			{
				model.Dispose();
			}
			z3.Pop(1);
		}

		/// <summary>
		/// Asserts not(g(g(x) - g(y)) = g(z)), x + z &lt;= y and y &lt;= x without a Push of its
		/// own, so they stay in the context. Then z &lt;= 0 follows, and z = 0 would force x = y,
		/// hence g(x) - g(y) = 0 and g(0) = g(z), contradicting the disequality; so z &lt; 0 holds,
		/// while z &lt; -1 fails for z = -1.
		/// </summary>
		void ProveLIAAndUFS()
		{
			Console.WriteLine("prove_example2");
			Sort type = IntType(z3);

			FuncDecl g = z3.MkFuncDecl("g", type, type);

			Dictionary<Variable, Term> dummy = new Dictionary<Variable, Term>();
			Term x = MakeIntVariable(z3, "x", dummy);
			Term y = MakeIntVariable(z3, "y", dummy);
			Term z = MakeIntVariable(z3, "z", dummy);
			Term gx = MakeUnaryApp(z3, g, x);
			Term gy = MakeUnaryApp(z3, g, y);
			Term gz = MakeUnaryApp(z3, g, z);

			Term zero = MakeIntConst(z3, 0);
			Term gx_m_gy = z3.MkSub(gx, gy);
			Term g_gx_m_gy = MakeUnaryApp(z3, g, gx_m_gy);

			Term eq = z3.MkEq(g_gx_m_gy, gz);
			Term not_eq = z3.MkNot(eq);
			z3.AssertCnstr(not_eq);

			Term x_add_z = z3.MkAdd(new Term[] { x, z, zero });
			Term hyp1 = z3.MkLe(x_add_z, y);
			z3.AssertCnstr(hyp1);

			Term hyp2 = z3.MkLe(y, x);
			z3.AssertCnstr(hyp2);

			Term conclusion;
			Console.WriteLine("prove: not(g(g(x) - g(y)) = g(z)), x + z <= y <= x implies z < 0");
			conclusion = z3.MkLt(z, zero);
			Prove(z3, conclusion);

			Term minusOne = MakeIntConst(z3, -1);
			Console.WriteLine("disprove: not(g(g(x) - g(y)) = g(z)), x + z <= y <= x implies z < -1");
			conclusion = z3.MkLt(z, minusOne);
			Prove(z3, conclusion);
		}
		// Shows how we can deal with precondition where a portion of the facts are in an implication of their own.
		void ProveUniversal()
		{
			Console.WriteLine("prove quantification");
			OperatorsFactory OF = OperatorsFactory.GetInstance();
			ExpressionFactory EF = ExpressionFactory.GetInstance();
			Sort type = IntType(z3);
			Sort arrayt = z3.MkArraySort(type, type);

			Operator LT = OF.LessThanOp;
			Operator GT = OF.GreaterThanOp;
			Operator LE = OF.LessEqualsOp;
			Operator GE = OF.GreaterEqualsOp;
			Operator Eq = OF.EqualsOp;
			Dictionary<Operator, FuncDecl> operatorFns = new Dictionary<Operator, FuncDecl>();

			Set<Operator> rels = new HybridSet<Operator>();
			rels.Add(LT);
			rels.Add(GT);
			rels.Add(LE);
			rels.Add(GE);
			rels.Add(Eq);
			operatorsToUFS(rels, ref operatorFns);

			Dictionary<Variable, Term> dummy = new Dictionary<Variable, Term>();
			Term zero = MakeIntConst(z3, 0);
			Term one = MakeIntConst(z3, 1);
			Term two = MakeIntConst(z3, 2);
			Term twentyThree = MakeIntConst(z3, 23);

			// k is the only binder of the forall built with it below, so index 0 refers to k.
			BoundVariable k = new BoundVariable(z3, "k", type, 0);
			Term A = MakeVariable(z3, "A", arrayt, dummy);

			Term A1 = GetArrayVal(z3, A, one);

			Term kAboveZero = z3.MkApp(operatorFns[GT], k.Variable, zero);
			Term kBelowTwo = z3.MkApp(operatorFns[LT], k.Variable, two);
			Term antecedent = MakeAnd(z3, kAboveZero, kBelowTwo);
			Term A2s = AssgnArrayVal(z3, A, zero, twentyThree);

			Term A2 = GetArrayVal(z3, A2s, k.Variable);
			Term consequent = z3.MkApp(operatorFns[Eq], A2, zero);
			Term quant = MakeImplication(z3, antecedent, consequent);

			Pattern[] patts = new Pattern[1] { z3.MkPattern(new Term[] { antecedent, consequent }) };
			Term right = z3.MkApp(operatorFns[Eq], A1, zero);
			Term forall = z3.MkForall(0, patts, new Sort[] { type }, new Symbol[] { k.Symbol }, quant);
			z3.AssertCnstr(right);
			// Under A[1] = 0, this checks that for all k with 0 < k < 2, (A with 0 set to 23)[k] =
			// 0. Only k = 1 meets the guard, and there the store leaves A[1] unchanged.
			if (CheckImplication(z3, forall))
				Console.WriteLine("########### PROOF FOUND. ##########");

			foreach (Pattern pp in patts)
				Console.WriteLine("Pattern: " + z3.ToString(pp));
			Console.WriteLine("Left: " + z3.ToString(right));
			Console.WriteLine("Right: " + z3.ToString(forall));
			Console.WriteLine("QuantTerm: " + z3.ToString(quant));



			Term B = MakeVariable(z3, "B", arrayt, dummy);
			// t and t1 share the name "t" and index 0; each is bound by its own single-variable
			// forall below.
			BoundVariable t = new BoundVariable(z3, "t", type, 0);
			BoundVariable t1 = new BoundVariable(z3, "t", type, 0);
			Term i = MakeIntVariable(z3, "i", dummy);
			Term n = MakeIntVariable(z3, "n", dummy);
			Term iAtLeastN = z3.MkApp(operatorFns[GE], i, n);
			Term T1LowBnd = z3.MkApp(operatorFns[GT], t.Variable, zero);
			Term T2LowBnd = z3.MkApp(operatorFns[GT], t1.Variable, zero);
			Term T1UpBnd = z3.MkApp(operatorFns[GT], n, t1.Variable);
			Term T2UpBnd = MakeAnd(z3, T1UpBnd, T2LowBnd);
			Term B1 = GetArrayVal(z3, B, t.Variable);
			Term B2 = GetArrayVal(z3, B, t1.Variable);

			Term conseq1 = z3.MkApp(operatorFns[Eq], B1, zero);
			Term conseq2 = z3.MkApp(operatorFns[Eq], B2, zero);
			Term quanta1 = MakeImplication(z3, T1LowBnd, conseq1);
			Term quanta2 = MakeImplication(z3, T2UpBnd, conseq2);
			patts = new Pattern[2] {z3.MkPattern(new Term[] { T1LowBnd }),
									 z3.MkPattern(new Term[] { B1 })
		   						   };
			Pattern[] patts1 = new Pattern[3] {z3.MkPattern(new Term[] { T2LowBnd }),
									 z3.MkPattern(new Term[] { T1UpBnd }),
									 z3.MkPattern(new Term[] { B2 })
								   };

			Term forall1 = MakeForall(z3, new BoundVariable[] { t }, patts, quanta1);
			Term forall2 = MakeForall(z3, new BoundVariable[] { t1 }, patts1, quanta2);

			Term fact1 = MakeAnd(z3, iAtLeastN, forall1);
			z3.AssertCnstr(fact1);
			Console.WriteLine("\n\n");
			if (CheckImplication(z3, forall2))
				Console.WriteLine("########### PROOF FOUND. ##########");
			else
				System.Diagnostics.Debugger.Break();
			foreach (Pattern pp in patts)
				Console.WriteLine("Left Pattern: " + z3.ToString(pp));
			Console.WriteLine("Left: " + z3.ToString(fact1));
			foreach (Pattern pp in patts1)
				Console.WriteLine("Right Pattern: " + z3.ToString(pp));
			Console.WriteLine("Right: " + z3.ToString(forall2));

			B = MakeVariable(z3, "B", arrayt, dummy);
			t = new BoundVariable(z3, "t'", type, 0);
			i = MakeIntVariable(z3, "i", dummy);
			n = MakeIntVariable(z3, "n", dummy);
			iAtLeastN = z3.MkApp(operatorFns[GE], i, n);
			B1 = GetArrayVal(z3, B, t.Variable);
			Term B3 = GetArrayVal(z3, B, two);
			conseq1 = z3.MkApp(operatorFns[Eq], B1, zero);
			Term conseq4 = z3.MkApp(operatorFns[Eq], B3, zero);
			patts = new Pattern[1] { z3.MkPattern(new Term[] { B1 }) };
			Term forall3 = MakeForall(z3, new BoundVariable[] { t }, patts, conseq1);

			Term fact2 = MakeAnd(z3, iAtLeastN, forall3);
			z3.AssertCnstr(fact2);
			Console.WriteLine("\n\n");
			// From forall t'. B[t'] = 0, the instance t' := 2 gives B[2] = 0, which the pattern on
			// B1 lets Z3 find.
			if (CheckImplication(z3, conseq4))
				Console.WriteLine("########### PROOF FOUND. ##########");
			else
				System.Diagnostics.Debugger.Break();
			foreach (Pattern pp in patts)
				Console.WriteLine("Left Pattern: " + z3.ToString(pp));
			Console.WriteLine("Left: " + z3.ToString(fact2));
			Console.WriteLine("Right: " + z3.ToString(conseq4));
		}

		/// <summary>
		/// Builds forall-exists facts over arrays with relations as uninterpreted functions and
		/// checks two implications through CheckImplication, asserting the antecedents into the
		/// current context.
		/// </summary>
		void ProveExistential()
		{
			Console.WriteLine("\n\n\nprove existential");
			Sort type = IntType(z3);
			Sort arrayt = z3.MkArraySort(type, type);

			Dictionary<Variable, Term> dummy = new Dictionary<Variable, Term>();

			Operator LT = BELRETIX.Belrifen.ProgramDS.OperatorsFactory.GetInstance().LessThanOp;
			Operator GT = BELRETIX.Belrifen.ProgramDS.OperatorsFactory.GetInstance().GreaterThanOp;
			Operator LE = BELRETIX.Belrifen.ProgramDS.OperatorsFactory.GetInstance().LessEqualsOp;
			Operator GE = BELRETIX.Belrifen.ProgramDS.OperatorsFactory.GetInstance().GreaterEqualsOp;
			Operator Eq = BELRETIX.Belrifen.ProgramDS.OperatorsFactory.GetInstance().EqualsOp;
			
			Dictionary<Operator, FuncDecl> operatorFns = new Dictionary<Operator, FuncDecl>();

			Set<Operator> rels = new HybridSet<Operator>();
			rels.Add(LT);
			rels.Add(GT);
			rels.Add(LE);
			rels.Add(GE);
			rels.Add(Eq);
			operatorsToUFS(rels, ref operatorFns);

			Term zero = MakeIntConst(z3, 0);
			Term one = MakeIntConst(z3, 1);
			Term two = MakeIntConst(z3, 2);
			Term twentyThree = MakeIntConst(z3, 23);
			Term A = MakeVariable(z3, "A", arrayt, dummy);
			Term B = MakeVariable(z3, "B", arrayt, dummy);
			Term n = MakeVariable(z3, "n", type, dummy);
			Term i = MakeVariable(z3, "i", type, dummy);
			Term min = MakeVariable(z3, "min", type, dummy);
			
			// x gets index 1 and y index 0 because y's exists is nested inside x's forall, and the
			// innermost binder counts as 0.
			BoundVariable x = new BoundVariable(z3, "x", type, 1);
			BoundVariable y = new BoundVariable(z3, "y", type, 0);
		
			Term A0 = GetArrayVal(z3, A, zero);
			Term Ax = GetArrayVal(z3, A, x.Variable);
			Term By = GetArrayVal(z3, B, y.Variable);

			Term xlow = z3.MkApp(operatorFns[GE], x.Variable, zero); 
			Term xhigh = z3.MkApp(operatorFns[LT], x.Variable, n);
			Term ilow = z3.MkApp(operatorFns[GE], i, zero);
			Term ihigh = z3.MkApp(operatorFns[LT], i, n);
			Term minlow = z3.MkApp(operatorFns[GE], min, zero);
			Term minhigh = z3.MkApp(operatorFns[LT], min, n);
			Term conj1 = MakeAnd(z3, new List<Term>(){ilow, ihigh, minlow, minhigh});
			Term conj2 = MakeAnd(z3, xlow, xhigh);
		
			checkBasic(operatorFns, x, y, A0, Ax, By);
		
			// newA is A with positions i and min swapped: first A[i] takes A[min], then position
			// min takes the old A[i].
			Term assgnMin = AssgnArrayVal(z3, A, i, GetArrayVal(z3, A, min));
			checkGuarded(operatorFns, x, y, Ax, By, conj1, conj2, AssgnArrayVal(z3, assgnMin, min, GetArrayVal(z3, A, i)));
		}

		/// <summary>
		/// Checks that forall x exists y with A[x] = B[y] implies exists y with A[0] = B[y], which
		/// is the instance x := 0.
		/// </summary>
		void checkBasic(Dictionary<Operator,FuncDecl> opFns, BoundVariable x, BoundVariable y, Term A0, Term Ax, Term By)
		{
			Term body = z3.MkApp(opFns[OperatorsFactory.GetInstance().EqualsOp], Ax, By);
			Term item1;
			Pattern[] patterns0 = new Pattern[1] { z3.MkPattern(new Term[] { By }) };
			Pattern[] patterns1 = new Pattern[1] { z3.MkPattern(new Term[] { Ax }) };
			
			item1 = MakeExists(z3, new BoundVariable[]{ y }, patterns0, body);

			Console.WriteLine("leftForallPatt: " + z3.ToString(patterns1[0]));
			Term item2 = MakeForall(z3, new BoundVariable[] { x }, patterns1, item1);
			
			Term quant2 = z3.MkApp(opFns[OperatorsFactory.GetInstance().EqualsOp], A0, By);
			Pattern[] patterns2 = new Pattern[1] { z3.MkPattern(new Term[] { By }) };
			Term item3 = MakeExists(z3, new BoundVariable[] { y }, patterns2, quant2);
			Console.WriteLine("leftBody: " + z3.ToString(body));
			Console.WriteLine("leftExistsPatt: " + z3.ToString(patterns0[0]));
			Console.WriteLine("existsLeft: " + z3.ToString(item1));
			Console.WriteLine("left: " + z3.ToString(item2));
			Console.WriteLine("rightBody: " + z3.ToString(quant2));
			Console.WriteLine("leftExistsPatt: " + z3.ToString(patterns2[0]));
			Console.WriteLine("right: " + z3.ToString(item3));
			z3.AssertCnstr(item2);
			if (CheckImplication(z3, item3))
				Console.WriteLine("########### PROOF FOUND. ##########");
			else
				System.Diagnostics.Debugger.Break();
		}

		/// <summary>
		/// Asserts the facts with forall x exists y (guard =&gt; A[x] = B[y]), then checks the same
		/// statement over the swapped array newA.
		/// </summary>
		void checkGuarded(Dictionary<Operator, FuncDecl> opFns, BoundVariable x, BoundVariable y, Term Ax, Term By,
						  Term facts, Term guard, Term newA)
		{
			Term preImpl = MakeImplication(z3, guard, z3.MkApp(opFns[OperatorsFactory.GetInstance().EqualsOp], Ax, By));
			Pattern[] patterns0 = new Pattern[1] { z3.MkPattern(new Term[] { preImpl }) };
			Pattern[] patterns1 = new Pattern[1] { z3.MkPattern(new Term[] { preImpl }) };
			Console.WriteLine("preImpl: " + z3.ToString(preImpl));
			Console.WriteLine("Pattern Exists: " + z3.ToString(patterns0[0]));
			Console.WriteLine("Pattern Forall Pre: " + z3.ToString(patterns1[0]));

			Term item1 = MakeExists(z3, new BoundVariable[] { y }, patterns0, preImpl);
			Term item2 = MakeForall(z3, new BoundVariable[] { x }, patterns1, item1);
			
			Term item3 = MakeAnd(z3, facts, item2);
			Console.WriteLine("Left: " + z3.ToString(item3));
			
			Term Ax1 = GetArrayVal(z3, newA, x.Variable);
			Term postImpl = MakeImplication(z3, guard, z3.MkApp(opFns[OperatorsFactory.GetInstance().EqualsOp], Ax1, By));
			Pattern[] patterns = new Pattern[1] { z3.MkPattern(new Term[] { postImpl }) };
			Term item5 = MakeExists(z3, new BoundVariable[] { y }, patterns0, postImpl);
			Term item6 = MakeForall(z3, new BoundVariable[] { x }, patterns, item5);

			z3.AssertCnstr(item3);
			if (CheckImplication(z3, item6))
				Console.WriteLine("########### PROOF FOUND. ##########");
			else
				System.Diagnostics.Debugger.Break();
			Console.WriteLine("Pattern Forall Post: " + z3.ToString(patterns[0]));
			Console.WriteLine("Left: " + z3.ToString(item3));
			Console.WriteLine("LeftExists: " + z3.ToString(item1));
			Console.WriteLine("Right: " + z3.ToString(item6));
			Console.WriteLine("LeftRight: " + z3.ToString(item5));
		}
		
		/// <summary>
		/// Parses a fixed antecedent and consequent chosen by the switch, runs the LIAHeapDom
		/// implication check through the given prover and prints the outcome with the time taken
		/// under the "UnitTest" stopwatch mark. In the selected case the antecedent has j == n,
		/// while the consequent's guard needs k2 == j and k2 &gt; n, so that guard can never hold.
		/// </summary>
		void ProveDblQuantSimplification(CDom DOM, TheoremProver prover)
		{
			string[] strA = null, strB = null;
			switch (5)
			{
				case 1:
					strA = new string[]
						{
							"forall k1,k2:((k1 >= i) && (k1 < k2) && (k2 == j) && (k2 > n))=>((a [] i) <= (a [] k1))",
							"(j > n)"
						};
					strB = new string[]{ "forall k:((k >= i) && (k < n))=>((a [] i) <= (a [] k))" };
					break;
				case 2:
					strA = new string[]
						{
							"forall k1,k2:((k1 >= i) && (k1 < k2) && (k2 == j) && (k2 <= n))=>((a [] i) <= (a [] k1))",
							"(j == n)"
						};
					strB = new string[] 
						{
							"forall k1,k2:((k1 >= i) && (k1 < k2) && (k2 == (j + 1)) && (k2 > n) && (k1 < n))=>((a [] i) <= (a [] k1))"
					  };
					break;
				case 3:
					strA = new string[] 
						{
							"forall k1,k2:((k1 >= 0) && (k1 < k2) && (k2 < n) && (k1 < i))=>((a [] k1) <= (a [] k2))", 
							"forall k1,k2:((k1 < k2) && (k2 > n))=>((a [] i) <= (a [] k1))", 
							"(j > n)", 
							"(i < j)" 
						};
					strB = new string[] 
						{ 
							"forall k1,k2:((k1 >= 0) && (k1 < k2) && (k2 < n) && (k1 < (i + 1)))=>((a [] k1) <= (a [] k2))" 
						};
					break;
				case 4:
					strA = new string[]
						{
							"forall k1,k2:((k1 >= i) && (k1 < k2) && (k2 == j) && (k2 <= n))=>((a [] min) <= (a [] k1))",
							"(j < n)",
							"((a [] j) < (a [] min))"
						};
					strB = new string[] 
						{ 
							"forall k1,k2:((k1 >= i) && (k1 < k2) && (k2 == j) && (k2 <= n))=>((a [] j) <= (a [] k1))" 
						};
					break;
				case 5:
					strA = new string[]
						{
							"forall k1,k2:((k1 >= i) && (k1 < k2) && (k2 == j) && (k2 <= n))=>((a [] min) <= (a [] k1))",
							"(j == n)"
						};
					strB = new string[]
						{
							"forall k1,k2:((k1 >= i) && (k1 < k2) && (k2 == j) && (k2 > n) && (k1 < n))=>((a [] min) <= (a [] k1))",
						};
					break;
			}
			
			LIAHeapDom antecedents = parseLIAHeapDom(DOM, strA);
			LIAHeapDom consequent = parseLIAHeapDom(DOM, strB);

			string mark = "UnitTest";
			GlobalStopwatch.Start(mark);
			Console.WriteLine("Checking: " + antecedents + " => " + consequent + " ...");
			bool proved;
			proved = prover.CheckImplication(antecedents, consequent);
			GlobalStopwatch.Stop(mark);
			Console.WriteLine("**** " + (proved ? "Proved" : "Disproved") + " (should be around 40ms) **** : " + 
				GlobalStopwatch.ElapsedMilliseconds(mark) + " ms");
			System.Diagnostics.Debugger.Break();
		}

		/// <summary>
		/// Checks that a[k] &lt;= a[k + 1] for all k &gt;= 0 implies a[k] &lt;= a[i] for all 0
		/// &lt;= k &lt; i. This needs induction over k, which stage three of checkAll supplies
		/// through InductionAxioms when it recognises the hypothesis.
		/// </summary>
		void ProveInduction(CDom DOM, TheoremProver prover)
		{
			string[] antecedentStrs, consequentStrs;
			antecedentStrs = new string[] { "k:(k >= 0)=>((a [] k) <= (a [] (k + 1)))" };
			consequentStrs = new string[] { "k:((k >= 0) && (k < i))=>((a [] k) <= (a [] i))" };

			LIAHeapDom antec = parseLIAHeapDom(DOM, antecedentStrs);
			LIAHeapDom conseq = parseLIAHeapDom(DOM, consequentStrs);

			string mark = "UnitTest";
			GlobalStopwatch.Start(mark);
			Console.WriteLine("Checking: " + antec + " => " + conseq + " ...");
			bool proved = prover.CheckImplication(antec, conseq);
			GlobalStopwatch.Stop(mark);
			Console.WriteLine("**** " + (proved ? "Proved" : "Disproved") + " (should be around 40ms) **** : " +
				GlobalStopwatch.ElapsedMilliseconds(mark) + " ms");
		}

		/// <summary>
		/// Starts from the true element, meets each parsed string into a clone, and maps expression
		/// arrays to theorem-prover arrays before returning.
		/// </summary>
		LIAHeapDom parseLIAHeapDom(CDom DOM, string[] str)
		{
			LIAHeapDom ret = new LIAHeapDom(DOM, true);
			LIAHeapDom con = ret.Clone() as LIAHeapDom;
			foreach (string s in str)
				con.Meet(ret.Parse(s, -1, -1, -1));
			return con.mapExprArraysToTheoremProverArrays() as LIAHeapDom;
		}

		/// <summary>
		/// Does nothing for a fact that is not an induction hypothesis. Otherwise builds the axioms
		/// that InductionAxioms derives from it against the shared "_axioms" symbol table and
		/// asserts them in the current scope, so checkAll's Pop removes them.
		/// </summary>
		void assertInductionAxioms(QuantifiedFact hypothesis)
		{
			if (!InductionAxioms.isInductionHypothesis(hypothesis))
				return;
			List<AxiomDecl> axioms = getAxioms(new InductionAxioms(hypothesis).Axioms, setupAxiomSymTable());

			List<Axiom> axs = new List<Axiom>();
			foreach (AxiomDecl A in axioms)
				axs.Add(new Axiom(A, this, z3));

			foreach (Axiom a in axs)
			{
				z3.AssertCnstr(a.Z3Cnstr);
				if (verbose > 0)
					Console.WriteLine("assert induction axiom\n {0}", z3.ToString(a.Z3Cnstr));
			}
		}

	}
}
