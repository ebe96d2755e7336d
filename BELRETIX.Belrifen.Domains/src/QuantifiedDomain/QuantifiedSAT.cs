/*
 * Finds values for the unknown coefficients of linear invariant templates. It turns program
 * constraints into arithmetic over bounded integers, solves them with z3 or a SAT solver, and
 * reads the model back. Each constraint arrives as a pair of a weakest flag and a conjunction, is
 * optionally simplified, and is encoded with Farkas-style multipliers named z<index>_<k> whose
 * collected coefficients must cancel. Template coefficients and multipliers get ranges from
 * BitLimits, so SetBitLimits must run before any constraint or solving method. Convex-hull witness
 * clauses push constrained unknowns towards a weakest or strongest choice, and solveConstraints
 * blocks each model so later rounds must find a different one. The counters globalLambdaIndex and
 * offset keep fresh multiplier and renamed variable names unique for the object's lifetime.
 */
using System;
using System.Collections.Generic;

using System.Text;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain.Linear;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public partial class QuantifiedSAT
    {
        /// <summary>
        /// Signals that the solver reported the system unsat. Creating one prints the reason to the
        /// console, and solveConstraints catches it so that it can return null instead of
        /// propagating the exception.
        /// </summary>
        class Unsatisfiable : Exception
        {
            public Unsatisfiable(string mesg) 
            {
                Console.WriteLine("System is unsatisfiable: " + mesg);
            }
        }

        /// <summary>
        /// Derives signed magnitude limits from bit widths: for n bits the largest positive value
        /// is 2^(n-1) - 1. With constantBits 5, significantBits 4 and totalBits 10 it yields
        /// MaxCLim 15, MaxVLim 7, MaxSoleLambda 255 and MaxPrgVarLim 19.
        /// </summary>
        class BitLimits
        {
            private int constantBits;
            private int significantBits;
            private int totalBits;
            private int maxCLim;
            private int maxVLim;
            private int maxSoleLambda;
            private int maxGenLambda;

            public int ConstantBits
            {
                get { return constantBits; }
            }

            public int SignificantBits
            {
                get { return significantBits; }
            }

            public int TotalBits
            {
                get { return totalBits; }
            }

            public int MaxCLim
            {
                get { return maxCLim; }
            }
            public int MaxVLim
            {
                get { return maxVLim; }
            }
            /// <summary>
            /// Range bound used for program variables and their renamed copies in witness,
            /// normalization and blocking clauses; it sits four above the constant limit, so it is
            /// 19 when MaxCLim is 15.
            /// </summary>
            public int MaxPrgVarLim
            {
                get { return maxCLim + 4; }
            }
            public int MaxSoleLambda
            {
                get { return maxSoleLambda; }
            }
            public int MaxGenLambda
            {
                get { return maxGenLambda; }
            }

            public BitLimits(int constantBits, int significantBits, int totalBits)
            {
                this.constantBits = constantBits;
                this.significantBits = significantBits;
                this.totalBits = totalBits;

                // Math.Pow works in double and Convert.ToInt32 rounds the result back to int. A
                // width of 32 or more gives a value above int.MaxValue, and Convert then throws
                // OverflowException.
                this.maxCLim = Convert.ToInt32(Math.Pow(2.0, (constantBits - 1))) - 1;
                this.maxVLim = Convert.ToInt32(Math.Pow(2.0, (significantBits - 1))) - 1;
                // Two bits below the total width: totalBits 10 gives 2^8 - 1 = 255 as the upper
                // end of the [1, MaxSoleLambda] range that constant-term multipliers receive.
                this.maxSoleLambda = Convert.ToInt32(Math.Pow(2.0, (totalBits - 2))) - 1;
                
                // General multipliers are capped at 1. Each element's multiplier therefore ranges
                // over [0, 1], or over [-1, 1] when the element was detected as one half of an
                // equality.
                this.maxGenLambda = 1;
                Console.WriteLine("\tINFO: Using a small value for the lambdas:{0}. This may not be right for completeness.", maxGenLambda);
            }
        }

        /// <summary>
        /// Both flags shape the z3 command line. SMTSolverOptimizations adds SMTSOLVER_OPTS.
        /// SMTSolverStats adds -st and also makes interpretFunctionInterpretations return at the
        /// first sat or unsat line.
        /// </summary>
        private bool SMTSolverOptimizations = false;
        private bool SMTSolverStats = true;

        private bool generateTillDeath = true;

        /// <summary>
        /// When set, each model is converted to facts and passed to correctSolution; a false result
        /// there raises an exception inside the solving loop.
        /// </summary>
        private bool validate = true;
        public bool printConstraints = false;
        public bool printConstraintsStats = true;
        /// <summary>
        /// printRawSolution echoes every solver output line with a '# ' prefix. printOnlyClauseSize
        /// narrows that echo to the lines that start with 'num. clauses'.
        /// </summary>
        public bool printRawSolution = false;
        public bool printOnlyClauseSize = false;

        /// <summary>
        /// Solver executables are found through the process search path. Windows uses the .exe
        /// names with slash-style switches; other systems use dash-style switches, -dimacs for CNF
        /// input and -smt2 for SMT-LIB input.
        /// </summary>
        private static string SATSOLVER = OperatingSystem.IsWindows() ? "z3.exe" : "z3";
        private static string SATSOLVER_ARGS = OperatingSystem.IsWindows() ? "/d /m" : "-dimacs";
        private static string SMTSOLVER = OperatingSystem.IsWindows() ? "z3.exe" : "z3";
        private static string SMTSOLVER_OPTS = "AUTO_CONFIG=true";
        private static string SMTSOLVER_STATS = "-st";
        private static string SMTSOLVER_ARGS = OperatingSystem.IsWindows() ? "/m" : "-smt2";

        /// <summary>
        /// Splitting on either line ending gives the same lines from solver output of any platform;
        /// empty lines are dropped during the split.
        /// </summary>
        private static string[] SATSOLVER_DELIMITER = { "\r\n", "\n" };
        /// <summary>
        /// Extensions appended to the caller's prefix: prefix.z3, prefix.smt, prefix.eqns and
        /// prefix.cnf from generateSatisfyingAssignment, plus prefix.raw when raw constraints are
        /// dumped.
        /// </summary>
        private static string z3Suffix = "z3";
        private static string smtlibSuffix = "smt";
        private static string eqnsSuffix = "eqns";
        private static string rawSuffix = "raw";
        private static string cnfSuffix = "cnf";

        private bool debug = false;
        private bool printInfo = false;
        /// <summary>
        /// When set, writeToFile overwrites any existing output file without asking; otherwise it
        /// prompts on the console for every file that already exists.
        /// </summary>
        private bool clobberCNFFile = false;
        /// <summary>
        /// doOptimizeConstraints turns on optimizedConstraints. doOptimizeForEqualities makes
        /// getConstraints merge opposite element pairs into equalities whose multipliers may take
        /// either sign.
        /// </summary>
        private bool doOptimizeConstraints = false;
        private bool doInterConstraintOptimizations = false;
        private bool doOptimizeForEqualities = false;
        /// <summary>
        /// outputRawConstraints
        /// </summary>
        private bool outputRawConstraints = false;
        public bool ClobberCNFFile
        {
            set { this.clobberCNFFile = value; }
        }

        public bool PrintInfo
        {
            get { return this.printInfo; }
            set { this.printInfo = value; }
        }
        public bool Debug
        {
            get { return this.debug; }
            set { this.debug = value; }
        }
        public bool Validate
        {
            set { this.validate = value; }
        }
        public bool PrintConstraints
        {
            set { this.printConstraints = value; }
        }
        public bool PrintConstraintsStats
        {
            set { this.printConstraintsStats = value; }
        }
        public bool PrintRawSolution
        {
            set { this.printRawSolution = value; }
        }
        public bool PrintOnlyClauseSize
        {
            set { this.printOnlyClauseSize = value; }
        }
        public bool GenerateTillDeath
        {
            set { this.generateTillDeath = value; }
        }
        public bool DoOptimizeConstraints
        {
            set { this.doOptimizeConstraints = value; }
        }

        public bool DoOptimizeForEqualities
        {
            set { this.doOptimizeForEqualities = value; }
        }

        public bool OutputRawConstraints
        {
            set { this.outputRawConstraints = value; }
        }

        /// <summary>
        /// These values are copied onto the ConstraintsToLinearZ3 and ConstraintsToSMTLib
        /// generators at the start of each generateSatisfyingAssignment call.
        /// </summary>
        private bool toZ3PrintConstraints = false;
        private bool toZ3EnumerateMultiplication = false;
        private bool toZ3LimitMaxNumConsts = false;
        private int toZ3EnumerateMultiplicationThreshold = 0;
        
        public bool ToZ3PrintConstraints
        {
            set { this.toZ3PrintConstraints = value; }
        }
        public bool ToZ3EnumerateMultiplication
        {
            set { this.toZ3EnumerateMultiplication = value; }
        }
        public bool ToZ3LimitMaxNumConsts
        {
            set { this.toZ3LimitMaxNumConsts = value; }
        }
        public int ToZ3EnumerateMultiplicationThreshold
        {
            set { this.toZ3EnumerateMultiplicationThreshold = value; }
        }

        /// <summary>
        /// When set, the SMT-LIB text is converted by SMLibToSAT-style conversion in SMTLibToSAT
        /// and solved either in-process or by the external solver on a CNF file, instead of handing
        /// the SMT-LIB file straight to z3.
        /// </summary>
        private bool doManualConversionToSAT = false;
        public bool DoManualConversionToSAT
        {
            set { this.doManualConversionToSAT = value; }
        }

        private bool useInternalizedSATSolver = false;
        public bool UseInternalizedSATSolver
        {
            set { this.useInternalizedSATSolver = value; }
        }
     
        /// <summary>
        /// Passed to the SMTLibToSAT constructor in generateSatisfyingAssignment.
        /// </summary>
        private bool prioritizeClauses = false;
        public bool PrioritizeClauses
        {
            set { this.prioritizeClauses = value; }
        }
        
        private bool doBreakSymmetry = false;
        public bool DoBreakSymmetry
        {
            set { this.doBreakSymmetry = value; }
            get { return this.doBreakSymmetry; }
        }
        
        /// <summary>
        /// Selects which file z3 reads: "Z3" writes the native format, "SMTLIB" writes SMT-LIB
        /// text. Any other value leaves both constraint lists null, and
        /// generateSatisfyingAssignment then throws NullReferenceException when it writes them.
        /// </summary>
        private string constraintFormat = "SMTLIB";
        public string SetConstraintOutputFormat
        {
            set { this.constraintFormat = value; }
        }

        /// <summary>
        /// When set, solveConstraints adds per-unknown clauses from
        /// generateConstraintClauseForDisjunct: the template formula for a weakest unknown and its
        /// negation for a strongest one.
        /// </summary>
        private bool discoverNothingTrivialOpt = false;
        public bool OptimizationDiscoverOnlyNonTrivial
        {
            set { this.discoverNothingTrivialOpt = value; }
        }

        /// <summary>
        /// addConstraintsFor recognises only "CONVEX HULL"; any other value throws once weakest
        /// witnesses are needed.
        /// </summary>
        private string wpStrategy = "CONVEX HULL";
        public string WPStrategy
        {
            set { this.wpStrategy = value; }
        }

        /// <summary>
        /// Adds normalization clauses before the weakest witnesses and makes each weakness witness
        /// conditional on its template not being identically zero.
        /// </summary>
        private bool normalizedInvariantGeneration = false;
        public bool NormalizedInvariantGeneration
        {
            set { this.normalizedInvariantGeneration = value; }
        }

        /// <summary>
        /// Like wpStrategy, only "CONVEX HULL" is recognised; any other value throws once strongest
        /// witnesses are needed.
        /// </summary>
        private string spStrategy = "CONVEX HULL";
        public string SPStrategy
        {
            set { this.spStrategy = value; }
        }
        
        /// <summary>
        /// Built on the first findVanillaUnknown call and kept for the object's lifetime. It maps
        /// each template that has an unknown constant to that constant's single variable.
        /// </summary>
        private Dictionary<BaseElement, Variable> DistinguishingConsts = null;
        
        /// <summary>
        /// Cache for getConstantBase, so every request for a given constraint id returns the same
        /// Expression instance; that instance then serves as a stable dictionary key and comparison
        /// target.
        /// </summary>
        private Dictionary<int, BaseElement> dummyBEsForConstIdent = new Dictionary<int,BaseElement>();

        /// <summary>
        /// Incremented by every renameVars call and appended to variable names, so each renaming
        /// produces names not used by earlier renamings.
        /// </summary>
        int offset = 0;
        /// <summary>
        /// Next multiplier group index. getConstraints and applyFarkasToBaseElems each take one, so
        /// their z&lt;index&gt;_&lt;k&gt; names never collide.
        /// </summary>
        int globalLambdaIndex;
        BitLimits bitLimits;
        /// <summary>
        /// Per procedure, the linear template 1 + x + y + ... that Initialize builds from that
        /// procedure's variables.
        /// </summary>
        Dictionary<string, BaseElement> globalTemplate;
        int maxConjunctsInEachUnknown; 
        int maxDisjunctsInEachUnknown;
        QuantifiedInvariant motherInvariant;
        Dictionary<string, List<Variable>> defaultVarSet;
        Dictionary<string, List<TemplateParameters>> defaultTemplates;
        int maxDegree;
        DisjunctElement __wrapper;
        CompositeDomain __top;

        /// <summary>
        /// Unknowns registered through AddToUnknowns, keyed by the caller's id.
        /// </summary>
        Dictionary<int, UnknownInfo> instantiatedUnknowns;

        /// <summary>
        /// Hands out a fresh clone on every read, so callers can Meet into it without altering the
        /// stored top element; the accumulators in this class start from it.
        /// </summary>
        public CompositeDomain TOP { get { return __top.Clone(); } }
        public DisjunctElement WRAPPER { get { return __wrapper; } }

        /// <summary>
        /// Throws KeyNotFoundException for a procedure that was not among the templates passed to
        /// the constructor.
        /// </summary>
        public List<TemplateParameters> GetTemplatePair(string proc)
        {
            return this.defaultTemplates[proc];
        }

        public Dictionary<int, UnknownInfo> InstantiatedUnknowns { get { return this.instantiatedUnknowns; } }
        #region Constructor/Initialize()
        /// <summary>
        /// Both checks go through Debug.Assert, so they only run in builds that define DEBUG; a
        /// MaxDegree above 1 still throws later in Initialize. bitLimits stays null here, so
        /// SetBitLimits must run before anything reads the limits.
        /// </summary>
        public QuantifiedSAT(int MaxDisjuncts, Dictionary<string, List<Variable>> AllVariables, Dictionary<string, List<TemplateParameters>> AllTemplates, int MaxDegree, int MaxConjuntsPerDisjunct, CompositeDomain TRUE)
        {            
            // Values.Count counts procedures, not variables, so a single procedure with an empty
            // variable list passes.
            this.assert(AllVariables.Values.Count != 0 && MaxDegree >= 1, "No Vars || MaxDegree<1");
            this.assert(MaxDegree == 1, "Farkas Lemma only works for linear expressions");

            this.maxDisjunctsInEachUnknown = MaxDisjuncts;
            this.maxConjunctsInEachUnknown = MaxConjuntsPerDisjunct;
            this.maxDegree = MaxDegree;

            this.motherInvariant = new QuantifiedInvariant(this.maxDisjunctsInEachUnknown, this);
            this.bitLimits = null;

            this.__top = TRUE;
            this.__wrapper = TRUE.Wrapper;

            this.instantiatedUnknowns = new Dictionary<int, UnknownInfo>();

            this.defaultTemplates = AllTemplates;
            
            Initialize(AllVariables);
        }

        /// <summary>
        /// Resets the multiplier counter and builds one linear template per procedure. For a
        /// procedure with variables x and y the template is 1 + x + y: a constant term of 1 plus a
        /// unit term for each variable.
        /// </summary>
        private void Initialize(Dictionary<string, List<Variable>> allVars) // Once across the entire program
        {
            this.globalLambdaIndex = 0;
            this.defaultVarSet = allVars;
            // Only degree 1 is handled. Any higher degree reaches the default case and throws;
            // degree 0 skips the loop and leaves globalTemplate null, so GlobalTemplate would then
            // fail with NullReferenceException.
            for (int i = 1; i <= this.maxDegree; i++)
            {
                switch (i)
                {
                    case 1:
                        this.globalTemplate = new Dictionary<string, BaseElement>();
                        foreach (string proc in allVars.Keys)
                        {
                            int index = 1;
                            Expression expr = new Expression(new Term(1));
                            foreach (Variable v in allVars[proc])
                            {
                                expr.AddTerm(new Term(1, v));
                                index++;
                            }

                            this.globalTemplate.Add(proc, expr.Clone());
                        }
                            break;
                    default:
                        throw new Exception("Farkas lemma places restrictions. If not then add templates");
                }
            }
        }
        #endregion


        #region Interfaces for other components like postMGU, mainslam
        /// <summary>
        /// Records a composite unknown under an id. Each of its conjuncts becomes a TopologyNode
        /// stored with the polarity, string and element from the unknown's UnknownData. Every
        /// conjunct needs an UnknownData entry or the lookup throws KeyNotFoundException, and a
        /// repeated id makes Dictionary.Add throw ArgumentException.
        /// </summary>
        internal void AddToUnknowns(int id, UnknownType type, UnknownCreed creed, CompositeDomain unknown)
        {
            Dictionary<UnknownConjunct, BELRETIX.Belrifen.ProgramDS.Tuple<Polarity, string, CDomElem>> unknownData = unknown.UnknownData;
            List<UnknownConjunct> unknowns = unknown.Unknowns;

            UnknownInfo unknownInfo = new UnknownInfo(unknown, type, creed);
            foreach (UnknownConjunct uc in unknowns)
                unknownInfo.Add(new TopologyNode(uc), unknownData[uc].First, unknownData[uc].Second, unknownData[uc].Third);

            instantiatedUnknowns.Add(id, unknownInfo);
        }

        /// <summary>
        /// Must precede constraint generation and solving. The range helpers, witness builders and
        /// generateSatisfyingAssignment all read bitLimits, which is null until this runs.
        /// </summary>
        internal void SetBitLimits(int constBits, int sigBits, int totalBits)
        {
            bitLimits = new BitLimits(constBits, sigBits, totalBits);
        }
        #endregion

        #region Utility Functions
        /// <summary>
        /// Post-increment returns the current value, so the first caller gets 0, the next 1, and so
        /// on.
        /// </summary>
        private int GetAndUpdateLambdaIndex()
        {
            return globalLambdaIndex++;
        }
        #endregion

        #region Public API for QuantifiedCommand

        public BaseElement GlobalTemplate(string proc)
        {
            if (!this.globalTemplate.ContainsKey(proc))
                throw new Exception("Procedure does not have global template:" + proc);

            return globalTemplate[proc];
        }

        public int MaxConjunctsInEachUnknown
        {
            get { return this.maxConjunctsInEachUnknown;}
        }

        public List<Variable> getDefaultVarSet(string proc)
        {
            if (!this.defaultVarSet.ContainsKey(proc))
                throw new Exception("Procedure does not have varSet:" + proc);

            return defaultVarSet[proc];
        }

        public QuantifiedInvariant MotherInvariant
        {
            get { return this.motherInvariant;}
        }

        /// <summary>
        /// Rebuilt on every read by flattening each sub-invariant of the mother invariant in its
        /// dictionary order. Positions in this list are the unknown indexes (U0, U1, ...) used by
        /// getInvertedLambdas and the convex hull code. Every disjunct must be a TypedDisjunct, or
        /// the cast throws InvalidCastException.
        /// </summary>
        public List<TypedDisjunct> SystemUnknowns
        {
            get
            {
                List<TypedDisjunct> listUnknowns = new List<TypedDisjunct>();
                TypedDisjunct typedDisj;
                foreach (QuantifiedInvariant q in this.motherInvariant.Unknowns.Values)
                {
                    foreach (DisjunctElement de in q.GetInvariantObject())
                    {
                        typedDisj = (TypedDisjunct)de;
                        listUnknowns.Add(typedDisj);
                    }
                }
                return listUnknowns;
            }
        }

        /// <summary>
        /// Gives the first slot of unknown id in a flat numbering where each unknown owns
        /// maxConjunctsInEachUnknown blocks of (all variables across procedures + 1 constant). With
        /// procedures of 2 and 3 variables and 2 conjuncts the block is (5 + 1) * 2 = 12, so id 3
        /// starts at 36.
        /// </summary>
        public int startingIndexForUnknown(int id)
        {
            int defaultVars = 0;
            foreach (List<Variable> vList in this.defaultVarSet.Values)
                defaultVars += vList.Count;
            defaultVars++;//+1 for the constant in the inequalities (Axc <= b) Here b is the constant   
            defaultVars *= this.maxConjunctsInEachUnknown; //k disjuncts in one successor
            return defaultVars * id;
        }
        #endregion
        #region Util Functions
        private bool IsEmpty<T>(List<T> list)
        {
            return list == null || list.Count == 0;
        }

        private void print(string s)
        {
            Console.WriteLine(s);
        }


        /// <summary>
        /// Wraps Debug.Assert, so conditions are checked only in builds that define DEBUG; in other
        /// builds the condition is not evaluated at all.
        /// </summary>
        public void assert(bool condition, string msg)
        {
            System.Diagnostics.Debug.Assert(condition, msg);
        }
        #endregion
        #region Complicated Functions

        /// <summary>
        /// Makes width separate copies of array for AllPossibleEnumerator, so the enumerator works
        /// over width lists of the same choices while the caller's array stays untouched. CopyTo
        /// copies element references, so the elements themselves are shared.
        /// </summary>
        public AllPossibleEnumerator<T> getEnumerator<T>(int width, T[] array)
        {
            List<T[]> input = new List<T[]>();
            for (int i = 0; i < width; i++)
            {
                T[] newArray = new T[array.Length];
                array.CopyTo(newArray, 0);
                input.Add(newArray);
            }
            return new AllPossibleEnumerator<T>(input);
        }

        public Pair<List<Pair<bool, CompositeDomain>>, List<BaseElement>> getFormulaFromDisjunctiveConstraint(ProgramConstraint constraint)
        {
            Pair<List<Pair<bool, CompositeDomain>>, List<BaseElement>> retVal =
                new Pair<List<Pair<bool, CompositeDomain>>, List<BaseElement>>(new List<Pair<bool, CompositeDomain>>(), new List<BaseElement>());
            
            throw new Exception("unimplemented");
        }
        
        /// <summary>
        /// Builds the conjunctions for one implication. The known left side is met with every
        /// template of the left unknown; then, for each combination of right-side templates the
        /// enumerator yields, a copy is met with every chosen template negated and pushed back
        /// through S. Each conjunction is paired with the weakest flag. Every template used is
        /// collected in containsAlphas, possibly more than once.
        /// </summary>
        private Pair<List<Pair<bool, CompositeDomain>>, List<BaseElement>> getConstraintsFromBaseCase(TypedDisjunct lhsUnknown, CompositeDomain lhsKnown, List<TypedDisjunct> rList, List<Statement> S, bool weakest)
        {
            bool computeRHSadd = true;
            List<BaseElement> containsAlphas = new List<BaseElement>();
            List<Pair<bool, CompositeDomain>> aConstraints = new List<Pair<bool, CompositeDomain>>();
            CompositeDomain LHSTemp = lhsKnown.Clone();
            #region LHS
            List<BaseElement> lhsList;
            BaseElement predicate;
            if (lhsUnknown != null)
            {
                lhsList = templatesForID(lhsUnknown);
                if (IsEmpty<BaseElement>(lhsList))
                    throw new Exception("There are no predicate templates that qualify under this variable set.");

                foreach (BaseElement alpha in lhsList)
                {
                    LHSTemp.Meet(alpha.Clone());
                    containsAlphas.Add(alpha.Clone());
                }
            }
            #endregion
            #region RHS && return type
            // One array of candidate templates per right-side unknown, in rList order, for the
            // enumerator to combine.
            List<BaseElement[]> allRHSList = new List<BaseElement[]>();
            foreach (TypedDisjunct e in rList)
                allRHSList.Add(templatesForID(e).ToArray());

            AllPossibleEnumerator<BaseElement> iter = new AllPossibleEnumerator<BaseElement>(allRHSList);
            List<BaseElement> negSubCombination;
            CompositeDomain LHSModified;
            foreach (List<BaseElement> subSet in iter)
            {
                negSubCombination = new List<BaseElement>();
                for (int i = 0; i < subSet.Count; i++)
                {
                    predicate = subSet[i].Clone();
                    containsAlphas.Add(predicate.Clone());
                    predicate.Negate();
                    predicate.applyNegatedStatements(S);
                    negSubCombination.Add(predicate);
                }
                LHSModified = LHSTemp.Clone();
                foreach (BaseElement bei in negSubCombination)
                    LHSModified.Meet(bei);

                aConstraints.Add(new Pair<bool, CompositeDomain>(weakest, LHSModified));
                computeRHSadd = false;
            }
            // No combination was produced, so the left side alone is emitted as the single
            // conjunction.
            if (computeRHSadd)
            {
                aConstraints.Add(new Pair<bool, CompositeDomain>(weakest, LHSTemp));
            }
            #endregion
            return new Pair<List<Pair<bool,CompositeDomain>>, List<BaseElement>>(aConstraints, containsAlphas);
        }

        /// <summary>
        /// Gives every unknown coefficient in the templates a symmetric range: constant-term
        /// coefficients get [-MaxCLim, MaxCLim] and variable coefficients [-MaxVLim, MaxVLim], e.g.
        /// [-15, 15] and [-7, 7] for 5 and 4 bits. Each coefficient must be a single variable, a
        /// rule checked only by the debug assert. Templates must be Expressions, since the cast
        /// result is dereferenced.
        /// </summary>
        private void addMaxLimitsOnTemplateCoefficients(List<BaseElement> templates, Dictionary<Variable, Range> ranges)
        {
            int maxConstLimitMarker = bitLimits.MaxCLim;
            int maxCoLimitMarker = bitLimits.MaxVLim;
            Dictionary<Variable, bool> alreadyPresentCoefficients = new Dictionary<Variable, bool>();
            
            foreach (BaseElement be in templates)
            {
                foreach (Term t in (be as Expression).Terms)
                {
                    Coefficient co = t.Coefficient;
                    if (!co.IsKnown)
                    {
                        this.assert(co.VarValue.Count == 1 && co.VarValue[0].GetPlainList().Count == 1
                            , "Putting constraints on things other than single variables not allowed");
                        Variable var = co.VarValue[0].GetPlainList()[0];
                        // Skips variables already bounded in this pass; a variable that already
                        // has a range from another source still makes ranges.Add throw.
                        if (alreadyPresentCoefficients.ContainsKey(var))
                            continue;
                        if (t.IsConstantTerm)
                            addUpperAndLowerBound(ranges, var, maxConstLimitMarker, -maxConstLimitMarker);
                        else
                            addUpperAndLowerBound(ranges, var, maxCoLimitMarker, -maxCoLimitMarker);
                        alreadyPresentCoefficients.Add(var, true);
                    }
                    else
                    {
                        // A known coefficient receives no range; it is only reported in debug
                        // mode.
                        if (debug)
                            Console.WriteLine("DEBUG: Template contains a known term: {0}. Intentional?", t);
                    }
                }
            }
        }

        /// <summary>
        /// Note the argument order: maximum before minimum here, while Range takes (min, max).
        /// Dictionary.Add throws ArgumentException if var already has a range, so each variable can
        /// be bounded only once per dictionary.
        /// </summary>
        private void addUpperAndLowerBound(Dictionary<Variable, Range> ranges, Variable var, int maxVal, int minVal)
        {
            ranges.Add(var, new Range(minVal, maxVal));
        }

        private List<BaseElement> templatesForID(TypedDisjunct unknownDisjunct)
        {
            return unknownDisjunct.getTemplatesForUnknown();
        }

        /// <summary>
        /// Encodes one conjunction with multipliers. Each element e_k is multiplied by a fresh
        /// variable z&lt;n&gt;_&lt;k&gt; and the products are summed. Every term of the sum then
        /// yields an Equality clause on its collected coefficient expression; the constant term's
        /// expression also gains one more multiplier bounded to [1, MaxSoleLambda]. lambdas maps
        /// each element, plus this id's cached constant base, to its multiplier, so
        /// getInvertedLambdas can trace which templates each constraint uses.
        /// </summary>
        private void getConstraints(int id, CompositeDomain init, bool weakest, out List<Clause> clauses, Dictionary<Variable, Range> ranges, out Dictionary<BaseElement, Variable> lambdas)
        {
            clauses = new List<Clause>();
            lambdas = new Dictionary<BaseElement, Variable>();

            // A conjunction consisting of one true element returns with clauses and lambdas both
            // empty, before any multiplier index is taken.
            if (init.GetBaseElements().Count == 1 && init.GetBaseElements()[0].IsTrue)
                return;

            int maxGenLambdaMarker = bitLimits.MaxGenLambda;
            int maxSoleLambdaMarker = bitLimits.MaxSoleLambda;
            // One index per conjunction. With index 3 and two elements the multipliers are z3_0
            // and z3_1, and the constant-term multiplier becomes z3_2.
            int lambdaIndex = GetAndUpdateLambdaIndex();

            string existentialName;
            Expression farkasExp = new Expression(true);
            Variable varLambda;
            int varCount = 0;

            #region Our calculations
            
            CompositeDomain optimizedInit;
            List<BaseElement> equalities = new List<BaseElement>();
           

            if (doOptimizeForEqualities)
                optimizedInit = optimizedAwayEqualities(id, init, equalities);
            else
                optimizedInit = init.Clone();
            

            foreach (BaseElement be in optimizedInit.GetBaseElements())
            {
                // Elements that are true or false on their own are rejected; the encoding works
                // only on genuine linear elements.
                if (be.IsTrue || be.IsFalse)
                    throw new Exception("An element is true/false by itself.");
                existentialName = getExistentialName(lambdaIndex, varCount++);
                varLambda = ExpressionFactory.GetInstance().GetVariable(existentialName) as Variable;
                Expression mult = be.Clone() as Expression;
                // The multiplier is the coefficient of a term with no variables, so MultiplyInto
                // scales each coefficient of the element by it without adding a program variable.
                Term lambdaTerm = new Term(new Coefficient(varLambda), null);
                mult.MultiplyInto(lambdaTerm);
                farkasExp.Add(mult);
                // An inequality keeps a non-negative multiplier in [0, MaxGenLambda]. An element
                // found as one half of an equality may be scaled by either sign, so its multiplier
                // spans [-MaxGenLambda, MaxGenLambda]; with the cap of 1 that is [0, 1] versus
                // [-1, 1].
                if (equalities.TrueForAll(beEq => !(beEq as Expression).SyntacticallyEquals(be)))
                {
                    addUpperAndLowerBound(ranges, varLambda, maxGenLambdaMarker, 0);
                    lambdas.Add(be, varLambda);
                }
                else
                {
                    addUpperAndLowerBound(ranges, varLambda, maxGenLambdaMarker, -maxGenLambdaMarker);
                    lambdas.Add(be, varLambda);
                }
            }

            Coefficient rhs;
            bool assignLessTo1;
            string temp;
            Variable c1Lambda;
            Clause.ClauseType fact;
            foreach (Term term in farkasExp.Terms)
            {
                // After multiplication every coefficient involves a multiplier, so a known
                // coefficient means the sum was not built as expected, and the method throws.
                if (term.Coefficient.IsKnown)
                    throw new Exception("The coefficient is known: `Did we miss a step here? Control, what the hell happened?' -- Apll13");
                rhs = term.Coefficient;
                
                Expression itemBelowEqual0 = rhs.getExpressionFromUnknown();
                if (debug)
                    Console.WriteLine("Coefficient Expression: [{0}] for [{1}]"
                        , itemBelowEqual0
                        , (term == null || term.GetVariables == null ? "null" : term.ListToStr(term.GetVariables.ToArray(), ","))
                        );

                assignLessTo1 = false;
                
                // For the constant term a further multiplier in [1, MaxSoleLambda] is added to the
                // coefficient expression and recorded under this constraint's constant base;
                // getInvertedLambdas later recognises that base as the -1 entry. Every other term
                // gets a plain Equality clause.
                if (term.IsConstantTerm)
                    if (assignLessTo1)
                        fact = Clause.ClauseType.Less;
                    else
                    {
                        temp = getExistentialName(lambdaIndex, varCount++);
                        c1Lambda = ExpressionFactory.GetInstance().GetVariable(temp) as Variable;
                        addUpperAndLowerBound(ranges, c1Lambda, maxSoleLambdaMarker, 1);
                        itemBelowEqual0.Add(new Expression(new Term(1, c1Lambda)));
                        BaseElement constantExp = getConstantBase(id);
                        lambdas.Add(constantExp, c1Lambda);
                        fact = Clause.ClauseType.Equality;
                    }
                else
                    fact = Clause.ClauseType.Equality;
                // As equalToZero shows, an Equality clause states that its expression equals zero.
                // So the weighted coefficient of each program variable must cancel, and the
                // constant's weighted coefficient plus the sole multiplier must cancel too.
                clauses.Add(new Clause(itemBelowEqual0, fact));
            }
            #endregion
        }

        /// <summary>
        /// Detects pairs of exactly opposite elements: element j added to element i leaves no terms
        /// or only a zero constant, as with x - y and y - x. The first element of each pair is kept
        /// and listed in equalities; its partner is marked seen and dropped. The result starts from
        /// TOP and keeps every unpaired element unchanged.
        /// </summary>
        private CompositeDomain optimizedAwayEqualities(int id, CompositeDomain init, List<BaseElement> equalities)
        {
            CompositeDomain temp = this.TOP;
            List<int> seenIds = new List<int>();
            for (int i = 0; i < init.GetBaseElements().Count; i++)
            {
                if (seenIds.Contains(i))
                    continue;
                bool foundEquality = false;
                Expression be1 = init.GetBaseElements()[i] as Expression;
                for (int j = i + 1; j < init.GetBaseElements().Count; j++)
                {
                    // Cloned so that the trial sum leaves the element stored in init unchanged.
                    Expression be2 = init.GetBaseElements()[j].Clone() as Expression;
                    be2.Add(be1);
                    if (be2.Terms.Count == 0 || 
                        (be2.Terms.Count == 1 && be2.Terms[0].IsConstantTerm && be2.Terms[0].Coefficient.IntValue == 0))
                        {
                            foundEquality = true;
                            seenIds.Add(j);
                        }
                }
                temp.Meet(be1);
                if (foundEquality)
                    equalities.Add(be1);
            }
            if (equalities.Count != 0 && this.printInfo)
                Console.WriteLine("\tINFO: Constraint {0}\t Equalities: {1}", id, GenericListToStr<BaseElement>(equalities, ", "));
            return temp;
        }

        /// <summary>
        /// Merges newSet into set in place. A conjunction is appended only if no existing entry's
        /// conjunction Equals it; the flag is ignored in that comparison, so the first flag seen
        /// wins. Templates are appended if not already contained.
        /// </summary>
        private void addToSet(Pair<List<Pair<bool, CompositeDomain>>, List<BaseElement>> set, Pair<List<Pair<bool, CompositeDomain>>, List<BaseElement>> newSet)
        {
            bool present;
            foreach (Pair<bool, CompositeDomain> t in newSet.L)
            {
                present = false;
                foreach (Pair<bool, CompositeDomain> x in set.L)
                    if (x.R.Equals(t.R))
                    {
                        present = true;
                        break;
                    }
                if (present == false)
                    set.L.Add(t);
            }
            foreach (BaseElement x in newSet.R)
                if (!set.R.Contains(x))
                    set.R.Add(x);
        }

        /// <summary>
        /// Encodes the satisfiable group, then the unsatisfiable group, into one Formula. Both
        /// passes write to the same RangeConstraints, so a variable bounded in the first pass must
        /// not be bounded again in the second. A formula without any sat clause throws.
        /// </summary>
        private Formula generateFormulaFromImplications(Pair<List<Pair<bool, CompositeDomain>>, List<BaseElement>> satConstraints, Pair<List<Pair<bool, CompositeDomain>>, List<BaseElement>> unsatConstraints)
        {
            Formula formula = new Formula();

            addConstraintsFor(true, satConstraints, formula);
            addConstraintsFor(false, unsatConstraints, formula);

            if (formula.NumSatClauses == 0)
                throw new Exception("There is nothing to prove!");

            return formula;
        }

        /// <summary>
        /// Runs the whole per-group pipeline: split the pairs, simplify when enabled, encode with
        /// multipliers, then add convex hull witness clauses when some unknown is weakest or
        /// strongest. Simplification keeps the list length, so weakest[i] still belongs to
        /// constraints[i]. getInvertedLambdas picks the side: weakest when the last constrained
        /// unknown it saw is Weakest, strongest otherwise.
        /// </summary>
        private void addConstraintsFor(bool sat, Pair<List<Pair<bool, CompositeDomain>>, List<BaseElement>> C, Formula formula)
        {
            List<CompositeDomain> constraints;
            List<BaseElement> unknownTemplates;
            List<bool> weakest;
            
            List<CompositeDomain> constraintsNotInMinimialForm;
            splitListOfPairs(C.L, out constraintsNotInMinimialForm, out weakest);

            constraints = optimizedConstraints(constraintsNotInMinimialForm);

            unknownTemplates = C.R;
            Dictionary<int, Dictionary<BaseElement, Variable>> farkasFactors;
            buildFormulaForBVTheory(sat, formula, constraints, weakest, unknownTemplates, out farkasFactors);

            Dictionary<int, List<List<Pair<Variable, int>>>> indlist;
            Dictionary<int, int> inEq;
            Dictionary<int, List<List<BaseElement>>> others;
            bool doWeakest;
            Dictionary<BaseElement, List<int>> unknownEnds;
            // Bound for the renamed program variables that the witness clauses introduce, e.g.
            // [-19, 19] when MaxCLim is 15.
            Range programVarRange = new Range(-bitLimits.MaxPrgVarLim, bitLimits.MaxPrgVarLim);
            if (getInvertedLambdas(farkasFactors, out indlist, out inEq, out unknownEnds, out doWeakest))
            {
                if (doWeakest)
                {
                    switch (this.wpStrategy)
                    {
                        case "CONVEX HULL":
                            if (this.normalizedInvariantGeneration)
                                addNormalizationConstraints(formula, programVarRange);
                            // inEq maps each constraint index to the unknown whose templates
                            // appear un-negated in it.
                            collectForEachUnknown(inEq, farkasFactors, out others);
                            addOnConvexHullWeakest(formula, others, programVarRange);
                            break;
                        default:
                            throw new Exception("Unknown weakest precondition generation strategy");
                    }
                }
                else
                {
                    switch (this.spStrategy)
                    {
                        case "CONVEX HULL":
                            Dictionary<BaseElement, List<List<BaseElement>>> occursIn;
                            // unknownEnds stores constraint positions, so they are resolved
                            // against the same list the multipliers were built from.
                            occursIn = translateIDsToBELists(constraints, unknownEnds);
                            addOnConvexHullStrongest(formula, occursIn, programVarRange);
                            break;
                        default:
                            throw new Exception("Unknown strongest postcondition generation strategy");
                    }
                }
            }
        }

        /// <summary>
        /// For every unknown and every template after the first, adds a clause saying that if the
        /// earlier templates imply this one, all its coefficients are zero; the elements are
        /// compared on a fresh renamed copy of the program variables. Templates t0, t1, t2 give (t0
        /// =&gt; t1) =&gt; t1 is zero and (t0 and t1 =&gt; t2) =&gt; t2 is zero. New variables get
        /// the program variable range unless already bounded.
        /// </summary>
        private void addNormalizationConstraints(Formula formula, Range programVarRange)
        {
            List<Variable> allVariables = new List<Variable>();

            List<TypedDisjunct> systemUnknowns = this.SystemUnknowns;
            for(int i = 0; i < systemUnknowns.Count; i++)
            {
                List<BaseElement> templatesForUnknown = systemUnknowns[i].getTemplatesForUnknown();
                List<BaseElement> al = new List<BaseElement>();
                al.Add(templatesForUnknown[0]);
                for(int j = 1; j < templatesForUnknown.Count; j++)
                {
                    formula.addRawBoolClause(getIfWeakerThenDegenerate(templatesForUnknown[j], al, allVariables));
                    al.Add(templatesForUnknown[j]);
                }
            }
            
            foreach (Variable newVar in allVariables)
                if (!formula.RangeConstraints.ContainsKey(newVar))
                    formula.RangeConstraints.Add(newVar, programVarRange);
        }

        /// <summary>
        /// Builds ((e1 &gt;= 0 and ...) =&gt; e &gt;= 0) =&gt; every coefficient of e is zero. All
        /// elements are renamed through one shared fresh map, so they speak about the same copy of
        /// the program variables. Throws when every antecedent element or the consequent expands to
        /// true.
        /// </summary>
        private BooleanConstraint getIfWeakerThenDegenerate(BaseElement e, List<BaseElement> eis, List<Variable> allVariables)
        {
            Expression eFarkas;
            List<BaseElement> bes = new List<BaseElement>();
            bes.Add(e);
            foreach (BaseElement x in eis)
            {
                bes.Add(x);
            }
            
            Dictionary<Variable, int> constantMap = new Dictionary<Variable, int>();
            Dictionary<Variable, Variable> renameMap;
            getRenameMapAndAddToVars(bes, out renameMap, allVariables);

            List<BooleanConstraint> antecedentBCs = new List<BooleanConstraint>();
            foreach (BaseElement ei in eis)
            {
                if (this.expandOutBaseElement(ei, renameMap, constantMap, out eFarkas))
                    antecedentBCs.Add(this.bcFromExp(eFarkas));
            }
            if (antecedentBCs.Count == 0)
                throw new Exception("e1 & e2 in ( e1 & e2 => e ) is true");
            BooleanConstraint antecedentBC = new BooleanConstraint(BooleanConstraint.Operator.and, antecedentBCs);

            BooleanConstraint impliedBC = null;
            if (this.expandOutBaseElement(e, renameMap, constantMap, out eFarkas))
                impliedBC = this.bcFromExp(eFarkas);
            if (impliedBC == null)
                throw new Exception("e in ( e1 & e2 => e ) is true");

            BooleanConstraint idBC = new BooleanConstraint(BooleanConstraint.Operator.implies, antecedentBC, impliedBC);
            return new BooleanConstraint(BooleanConstraint.Operator.implies, idBC, this.invariantIsTrue(e, renameMap, constantMap));
        }

        /// <summary>
        /// Each term's coefficient must be exactly one unknown variable with no integer part. The
        /// result is the conjunction of 'var = 0' over those variables, stating that the template
        /// is identically zero. Neither map argument is read, so the coefficient variables appear
        /// under their own names.
        /// </summary>
        private BooleanConstraint invariantIsTrue(BaseElement e, Dictionary<Variable, Variable> renameMap, Dictionary<Variable, int> constMap)
        {
            List<BooleanConstraint> oIsTrueCls = new List<BooleanConstraint>();
            foreach (Term t in (e as Expression).Terms)
            {
                if (t.Coefficient.IntValue != 0
                    || t.Coefficient.VarValue.Count != 1
                    || t.Coefficient.VarValue[0].GetPlainList().Count != 1)
                    throw new Exception("Invariant has unexpected template");
                Variable var = t.Coefficient.VarValue[0].GetPlainList()[0];
                oIsTrueCls.Add(new BooleanConstraint(new Clause(new Expression(new Term(1, var)),
                    Clause.ClauseType.Equality)));
            }
            
            
            return new BooleanConstraint(BooleanConstraint.Operator.and, oIsTrueCls);
        }

        /// <summary>
        /// Turns an expanded element into the atom e &gt;= 0. Callers drop true expressions
        /// beforehand through expandOutBaseElement; a true one reaching here throws.
        /// </summary>
        private BooleanConstraint bcFromExp(Expression e)
        {
            if (e.IsTrue)
                throw new Exception("e is true");
            return new BooleanConstraint(new Clause(e, Clause.ClauseType.GreaterEqual));
        }
        
        /// <summary>
        /// For each unknown j, gathers the constraints that inEq assigns to it. Each contributes
        /// the list of its other elements: those in its multiplier map that are neither its
        /// constant base nor an exact copy of one of unknown j's templates. Unknowns with no such
        /// constraint get no entry.
        /// </summary>
        private void collectForEachUnknown(Dictionary<int, int> inEq
                                        , Dictionary<int, Dictionary<BaseElement, Variable>> lambdas
                                        , out Dictionary<int, List<List<BaseElement>>> others)
        {
            others = new Dictionary<int, List<List<BaseElement>>>();
            for (int j = 0; j < this.SystemUnknowns.Count; j++)
            {
                List<int> ints = new List<int>();
                foreach (int i in inEq.Keys)
                {
                    if (inEq[i] == j)
                        ints.Add(i);
                }
                List<List<BaseElement>> o = new List<List<BaseElement>>();
                foreach (int i in ints)
                {
                    BaseElement fo = getConstantBase(i);
                    Dictionary<BaseElement, Variable> lambdaMap = lambdas[i];
                    List<BaseElement> allTemplates = this.SystemUnknowns[j].getTemplatesForUnknown();
                    List<List<BaseElement>> unknowns = new List<List<BaseElement>>();
                    unknowns.Add(allTemplates);
                    List<BaseElement> otherTempl = new List<BaseElement>();
                    #region Identify lambdas for non-degenrate BE
                    foreach (BaseElement qo in lambdaMap.Keys)
                    {
                        if (qo.Equals(fo))
                            continue;
                        
                        int[] isUnknown;
                        bool negated;
                        bool match = baseElementIsUnknown(qo, unknowns, out isUnknown, out negated);
                        
                        if (!(match && !negated))
                            otherTempl.Add(qo);
                    }
                    #endregion
                    o.Add(otherTempl);
                }
                if (o.Count != 0)
                    others.Add(j, o);
            }
        }
        /// <summary>
        /// For each unknown that has constraints and each of its templates, adds a witness that the
        /// template can be weakened by raising its constant by one. The witness requires that the
        /// unknown's remaining templates and some constraint's other elements still hold on a
        /// renamed copy. Three templates and two constraints add three clauses, each an or over two
        /// renamed conjunctions.
        /// </summary>
        private void addOnConvexHullWeakest(Formula formula, Dictionary<int, List<List<BaseElement>>> others, Range programVarRange)
        {
            List<Variable> allVariables = new List<Variable>();

            List<TypedDisjunct> systemUnknowns = this.SystemUnknowns;
            List<BaseElement> templatesForUnknown;
            int i;
            foreach (int unknownInd in others.Keys)
            {
                templatesForUnknown = systemUnknowns[unknownInd].getTemplatesForUnknown();
                for (i = 0; i < templatesForUnknown.Count; i++)
                {
                    BaseElement unBE = templatesForUnknown[i];
                    List<BaseElement> unBEothers = new List<BaseElement>();
                    for (int j = 0; j < templatesForUnknown.Count; j++)
                    {
                        if (i == j)
                            continue;
                        unBEothers.Add(templatesForUnknown[j]);
                    }
                    List<List<BaseElement>> concBEs = others[unknownInd];
                    formula.addRawBoolClause(getWitnessForWeaknessOf(unBE, unBEothers, concBEs, allVariables));
                }
            }
            foreach (Variable newVar in allVariables)
                if (!formula.RangeConstraints.ContainsKey(newVar))
                    formula.RangeConstraints.Add(newVar, programVarRange);
        }

        /// <summary>
        /// For each template, lists the elements of every constraint in which that template appears
        /// negated, resolved by position in eGTE0List.
        /// </summary>
        private Dictionary<BaseElement, List<List<BaseElement>>> translateIDsToBELists(List<CompositeDomain> eGTE0List, Dictionary<BaseElement, List<int>> endFilteredEqns)
        {
            Dictionary<BaseElement, List<List<BaseElement>>> returnDictionary = new Dictionary<BaseElement, List<List<BaseElement>>>();
            foreach (BaseElement t in endFilteredEqns.Keys)
            {
                List<List<BaseElement>> constraintsForUnknownEnd = new List<List<BaseElement>>();
                foreach (int ind in endFilteredEqns[t])
                    constraintsForUnknownEnd.Add(eGTE0List[ind].GetBaseElements());
                returnDictionary.Add(t, constraintsForUnknownEnd);
            }
            return returnDictionary;
        }
        /// <summary>
        /// Adds one strength witness per template that appears negated somewhere, then gives each
        /// new renamed variable the program range unless it is already bounded.
        /// </summary>
        private void addOnConvexHullStrongest(Formula formula, Dictionary<BaseElement, List<List<BaseElement>>> occursIn, Range programVarRange)
        {
            List<Variable> allVariables = new List<Variable>();
            foreach (BaseElement unBE in occursIn.Keys)
            {
                BooleanConstraint wit = getWitnessForStrengthOf(unBE, occursIn[unBE], allVariables);
                formula.addRawBoolClause(wit);
            }

            foreach (Variable newVar in allVariables)
                if (!formula.RangeConstraints.ContainsKey(newVar))
                    formula.RangeConstraints.Add(newVar, programVarRange);
        }

        /// <summary>
        /// Unzips pairs into two lists of equal length, keeping their order.
        /// </summary>
        private Pair<List<T>, List<S>> splitIntoLeftAndRight<T, S>(List<Pair<T, S>> list)
        {
            List<T> left = new List<T>();
            List<S> right = new List<S>();
            foreach(Pair<T,S> x in list)
            {
                left.Add(x.L);
                right.Add(x.R);
            }
            return new Pair<List<T>,List<S>>(left, right);
        }

        /// <summary>
        /// Builds c' = c - 1 and (C1 or C2 or ...). Here c is the single variable in the template's
        /// constant, c' is a fresh variable, and each Ci is one constraint's elements rewritten
        /// over a fresh copy of the program variables with c replaced by c'. If the solver picks c
        /// = 4, c' must be 3, so the template's constant is lowered by one and the template becomes
        /// stronger.
        /// </summary>
        private BooleanConstraint getWitnessForStrengthOf(BaseElement unBE, List<List<BaseElement>> others, List<Variable> allVariables)
        {
            List<BaseElement> allElements = new List<BaseElement>();
            foreach(List<BaseElement> x in others)
            {
                foreach(BaseElement y in x)
                {
                    allElements.Add(y);
                }
            }

            //Map a_j1 -> a_j2
            List<Variable> varsInConst = getVarsInConstantTerm(unBE);
            // A template whose constant has no unknown variable, or more than one, cannot be
            // shifted this way, so it throws.
            if (varsInConst.Count != 1)
            {
                throw new Exception("Cannot handle template with constant == 0");
            }
            Variable aj1Var = varsInConst[0];
            // The shifted variable's name is the constant's name plus "x1", e.g. c3 becomes c3x1,
            // so repeated calls for one template request the same name.
            Variable aj2Var = ExpressionFactory.GetInstance().GetVariable(aj1Var + "x1") as Variable;

            List<Term> constantLinkTerms = new List<Term>();
            constantLinkTerms.Add(new Term(-1));
            constantLinkTerms.Add(new Term(1, aj1Var));
            constantLinkTerms.Add(new Term(-1, aj2Var));

            Dictionary<Variable, int> altMap = new Dictionary<Variable, int>();
            List<BooleanConstraint> notOuterClauses = new List<BooleanConstraint>();
            notOuterClauses.Add(new BooleanConstraint(new Clause(new Expression(constantLinkTerms), Clause.ClauseType.Equality)));
            List<BooleanConstraint> witnessClauses = new List<BooleanConstraint>();
            List<BooleanConstraint> innerClauses;
            foreach (List<BaseElement> be in others)
            {
                Dictionary<Variable, Variable> renameMap;
                // Each constraint gets its own renaming with a new offset suffix, so different
                // disjuncts of the or use independent copies of the program variables.
                getRenameMapAndAddToVars(allElements, out renameMap, allVariables);
                // Uses Add rather than the indexer, so the constant's variable must not already be
                // among the renamed variables; otherwise this throws.
                renameMap.Add(aj1Var, aj2Var);

                innerClauses = new List<BooleanConstraint>();
                foreach (BaseElement bei in be)
                {
                    Expression newElement;
                    if (this.expandOutBaseElement(bei, renameMap, altMap, out newElement))
                        innerClauses.Add(this.bcFromExp(newElement));
                }
                if (innerClauses.Count == 0)
                    throw new Exception("No clauses in witness");
                witnessClauses.Add(new BooleanConstraint(BooleanConstraint.Operator.and, innerClauses));
            }
            if (witnessClauses.Count != 0)
                notOuterClauses.Add(new BooleanConstraint(BooleanConstraint.Operator.or, witnessClauses));
            return new BooleanConstraint(BooleanConstraint.Operator.and, notOuterClauses);
        }

        #region weakest
        /// <summary>
        /// Mirrors getWitnessForStrengthOf with the opposite shift: c' = c + 1 raises the
        /// template's constant by one, making it weaker. Each disjunct of the or holds one
        /// constraint's other elements together with the shifted template and the unknown's
        /// remaining templates, all on a fresh renamed copy. With normalizedInvariantGeneration the
        /// clause is required only when the template is not identically zero.
        /// </summary>
        private BooleanConstraint getWitnessForWeaknessOf(BaseElement unBE, List<BaseElement> unBEothers, List<List<BaseElement>> others, List<Variable> allVariables)
        {
            List<BaseElement> allElements = new List<BaseElement>();
            allElements.Add(unBE);
            foreach (BaseElement x in unBEothers)
            {
                allElements.Add(x);
            }
            foreach (List<BaseElement> x in others)
            {
                foreach (BaseElement y in x)
                {
                    allElements.Add(y);
                }
            }
            List<Variable> varsInConst = getVarsInConstantTerm(unBE);
            
            //Map a_j1 -> a_j2
            if (varsInConst.Count != 1)
            {
                throw new Exception("Cannot handle template with constant == 0");
            }
            Variable aj1Var = varsInConst[0];
            Variable aj2Var = ExpressionFactory.GetInstance().GetVariable(aj1Var + "x1") as Variable;
            
            List<Term> constantLinkTerms = new List<Term>();
            constantLinkTerms.Add(new Term(1));
            constantLinkTerms.Add(new Term(1, aj1Var));
            constantLinkTerms.Add(new Term(-1, aj2Var));
 
            Dictionary<Variable, int> altMap = new Dictionary<Variable, int>();
            List<BooleanConstraint> notOuterClauses = new List<BooleanConstraint>();
            notOuterClauses.Add(new BooleanConstraint(new Clause(new Expression(constantLinkTerms), Clause.ClauseType.Equality)));
            if (notOuterClauses.Count == 0)
                throw new Exception("Outer Clause does not have any elements");
            List<BooleanConstraint> witnessClauses = new List<BooleanConstraint>();
            //for each set we map each template a_ij onto a fresh copy, but then map a_j1 onto a_j2 == a_j1_x1
            foreach (List<BaseElement> be in others)
            {
                Dictionary<Variable, Variable> renameMap;
                getRenameMapAndAddToVars(allElements, out renameMap, allVariables);
                renameMap.Add(aj1Var, aj2Var);

                List<BooleanConstraint> innerClauses = new List<BooleanConstraint>();
                foreach(BaseElement bei in be)
                {
                    Expression newElement;
                    if (this.expandOutBaseElement(bei, renameMap, altMap, out newElement))
                        innerClauses.Add(this.bcFromExp(newElement));
                }
                {
                    Expression newElement;
                    if (this.expandOutBaseElement(unBE, renameMap, altMap, out newElement))
                        innerClauses.Add(this.bcFromExp(newElement));
                }
                foreach(BaseElement bei in unBEothers)
                {
                    Expression newElement;
                    if (this.expandOutBaseElement(bei, renameMap, altMap, out newElement))
                        innerClauses.Add(this.bcFromExp(newElement));
                }
                if(innerClauses.Count == 0)
                    throw new Exception("Witness Clause does not have any elements");
                witnessClauses.Add(new BooleanConstraint(BooleanConstraint.Operator.and, innerClauses));
            }
            //Now join innerClauses seperable by an or in notOuterClauses as an and
            notOuterClauses.Add(new BooleanConstraint(BooleanConstraint.Operator.or, witnessClauses));
            BooleanConstraint bc = new BooleanConstraint(BooleanConstraint.Operator.and, notOuterClauses);
            // invariantIsTrue reads neither map, so passing null is accepted; altMap was never
            // filled here, so nothing is substituted anyway.
            if (normalizedInvariantGeneration)
                return new BooleanConstraint(BooleanConstraint.Operator.implies,
                    new BooleanConstraint(BooleanConstraint.Operator.not ,this.invariantIsTrue(unBE, null, altMap))
                    , bc);
            else
                return bc;
        }

        /// <summary>
        /// Collects the variables of all elements, renames them under one fresh offset, and records
        /// each original and its copy in allVariables once so the caller can bound them later.
        /// Duplicates are merged by renameVars. With offset 7, x maps to x7 and both x and x7 are
        /// listed.
        /// </summary>
        private void getRenameMapAndAddToVars(List<BaseElement> bes, out Dictionary<Variable, Variable> renameMap, List<Variable> allVariables)
        {
            List<Variable> listVars = new List<Variable>();
            foreach (BaseElement be in bes)
                listVars.AddRange(be.VariablesReferenced);
            renameMap = renameVars(listVars);
            
            foreach (Variable newVar in renameMap.Keys)
            {
                if (!allVariables.Contains(newVar))
                    allVariables.Add(newVar);
                if (!allVariables.Contains(renameMap[newVar]))
                    allVariables.Add(renameMap[newVar]);
            }
        }
        #endregion

        /// <summary>
        /// For each unknown, transposes the per-constraint multiplier rows so that rows are
        /// template positions and columns are constraints. For each template row it requires some
        /// column where that multiplier equals the column's constant multiplier and every other
        /// template multiplier in the column is zero. With templates t0, t1 and constraints A, B,
        /// row t0 gives (zA0 = kA and zA1 = 0) or (zB0 = kB and zB1 = 0).
        /// </summary>
        private void addStrongImplicationConstraints(Formula formula, Dictionary<int, List<List<Pair<Variable, int>>>> invertedLambdas)
        {
            int rows;
            int cols;
            Pair<Variable, int>[,] lambdaMatrix;
            Variable[] labels;
            foreach (int i in invertedLambdas.Keys)
            {
                if (invertedLambdas[i].Count == 0)
                    continue;
                
                // Each constraint's list must end with its constant entry, because the last
                // transposed row is taken as the constant multipliers.
                lambdaMatrix = this.checkSanityAndTranspose(invertedLambdas[i], out rows, out cols);
                
                labels = new Variable[cols];
                for (int k = 0; k < cols; k++)
                    if (lambdaMatrix[rows - 1, k].R == -1)
                        labels[k] = lambdaMatrix[rows - 1, k].L;
                    else
                        throw new Exception("The last row does not contain constants");

                // The last row holds the constant multipliers used as labels, so only template
                // rows get clauses, and the zero checks also skip it.
                for (int j = 0; j < rows - 1; j++)//Don't change the last row as the constants are already there
                {
                    List<BooleanConstraint> colwiseEqual = new List<BooleanConstraint>();
                    for (int k = 0; k < cols; k++)
                    {
                        List<BooleanConstraint> andOfColumn = new List<BooleanConstraint>();
                        andOfColumn.Add(equalVariables(lambdaMatrix[j, k].L, labels[k]));
                        for (int r = 0; r < rows - 1; r++)//all the other rows must be zero
                            if (r != j)
                                andOfColumn.Add(equalToZero(lambdaMatrix[r, k].L));
                        colwiseEqual.Add(new BooleanConstraint(BooleanConstraint.Operator.and, andOfColumn)); 
                    }
                    formula.addRawBoolClause(new BooleanConstraint(BooleanConstraint.Operator.or, colwiseEqual));
                }
            }
        }

        private BooleanConstraint equalToZero(Variable var)
        {
            Expression e1 = new Expression(new Term(1, var));
            return new BooleanConstraint(new Clause(e1, Clause.ClauseType.Equality));
        }

        private BooleanConstraint equalVariables(Variable v1, Variable v2)
        {
            Expression e1 = new Expression(new Term(1, v1));
            e1.AddTerm(new Term(-1, v2));

            return new BooleanConstraint(new Clause(e1, Clause.ClauseType.Equality));
        }

        /// <summary>
        /// Checks that every row has as many entries as the first and that each row's template ids
        /// run 0, 1, 2, ... in order; -1 entries may sit anywhere and do not advance the count. It
        /// then returns the transpose and resets rows and cols to its sizes. A row [z0:0, z1:1,
        /// k:-1] passes; [z1:1, z0:0] throws. An empty list throws when reading list[0].
        /// </summary>
        private Pair<Variable, int>[,] checkSanityAndTranspose(List<List<Pair<Variable, int>>> list, out int rows, out int cols)
        {
            rows = list.Count;
            cols = list[0].Count;
            
            //Table Sanity check 
            int distinguisher;
            foreach (List<Pair<Variable, int>> l in list)
            {
                if (l.Count != cols)
                    throw new Exception("Table not sane: row.Count != cols");
                distinguisher = 0;
                foreach (Pair<Variable, int> p in l)
                    if (p.R != -1 && p.R != (distinguisher++))
                        throw new Exception("Table not sane, invalid id received.");
            }
            Pair<Variable, int>[,] transposed = new Pair<Variable, int>[cols, rows];
            //Table Sanity check ends

            int r, c;
            for (r = 0; r < list.Count; r++)
                for (c = 0; c < list[r].Count; c++)
                    transposed[c, r] = list[r][c];
            rows = transposed.GetLength(0);
            cols = transposed.GetLength(1);
            return transposed;
        }

        /// <summary>
        /// Classifies each constraint's multipliers by the templates they multiply.
        /// invertedLambdasStarts holds per unknown index one row per constraint: (multiplier,
        /// template position) for un-negated templates and (multiplier, -1) for the constant.
        /// unknownStarts maps a constraint to that unknown, and unknownEnds maps each template to
        /// the constraints holding it negated. Returns false, with unknownStarts and unknownEnds
        /// empty, when every unknown is Unconstrained.
        /// </summary>
        bool getInvertedLambdas(Dictionary<int, Dictionary<BaseElement, Variable>> lambdas
                                 , out Dictionary<int, List<List<Pair<Variable, int>>>> invertedLambdasStarts
                                 , out Dictionary<int, int> unknownStarts
                                 , out Dictionary<BaseElement, List<int>> unknownEnds
                                 , out bool doWeakest)
        {
            // print is fixed to true, so the classification and the template table are always
            // written to the console.
            bool print = true;
            invertedLambdasStarts = new Dictionary<int, List<List<Pair<Variable, int>>>>();
            unknownStarts = new Dictionary<int, int>();
            unknownEnds = new Dictionary<BaseElement, List<int>>();
            doWeakest = false;

            List<List<BaseElement>> unknowns = new List<List<BaseElement>>();
            bool anyKnowns = false; 
            //if there are no unknowns we can skip the rest and start directly from generating the SAT constraints
            
            List<BaseElement> curU;
            List<Pair<Variable, int>> unknownEntries;
            int startUnknown;
            BaseElement constBE;
            int[] isUnknown;
            bool negated;
            List<int> ends;
            /*Dict Format
                <Unknown : List<Minifacts i.e. a lambda and its constituent unknown templates>> 
             */
            foreach (TypedDisjunct td in this.SystemUnknowns)
            {
                // doWeakest is overwritten by each constrained unknown, so with mixed types the
                // last one in SystemUnknowns order decides.
                if (td.getType != UnknownType.Unconstrained)
                {
                    anyKnowns = true;
                    doWeakest = td.getType == UnknownType.Weakest;
                }
                curU = new List<BaseElement>();
                foreach (BaseElement x in td.getTemplatesForUnknown())
                {
                    curU.Add(x);
                }
                unknowns.Add(curU);
                // IndexOf finds the list just added, since each curU is a new list compared by
                // reference; the keys are therefore 0, 1, 2, ... in SystemUnknowns order.
                invertedLambdasStarts.Add(unknowns.IndexOf(curU), new List<List<Pair<Variable, int>>>());
            }
            if (anyKnowns == false)
            {
                return false;
            }
            else
            {
                foreach (int i in lambdas.Keys)
                {
                    unknownEntries = new List<Pair<Variable, int>>();
                    startUnknown = -1;
                    if (print)
                        Console.Write("C{0}:", i);
                    constBE = getConstantBase(i);
                    foreach (BaseElement ul in lambdas[i].Keys)
                    {
                        // The constant base is the cached number -(i+1), so a syntactic match
                        // identifies the sole multiplier that getConstraints added for the
                        // constant term.
                        if ((ul as Expression).SyntacticallyEquals(constBE))
                        {                       
                            unknownEntries.Add(new Pair<Variable,int>(lambdas[i][ul], -1));
                        }
                        else
                        {
                            isUnknown = null;
                            if (baseElementIsUnknown(ul, unknowns, out isUnknown, out negated))
                            {
                                if (!negated)
                                {
                                    // All un-negated templates in one constraint must belong to
                                    // the same unknown; a template of a second unknown throws.
                                    if (startUnknown == -1)
                                        startUnknown = isUnknown[0];
                                    else if (startUnknown != isUnknown[0])
                                        throw new Exception("Unexpected unknown ID found");
                                    unknownEntries.Add(new Pair<Variable, int>(lambdas[i][ul], isUnknown[1]));
                                    if (print)
                                        Console.Write(" {0} * {1}U{2},{3}", lambdas[i][ul], negated ? "-" : "", isUnknown[0], isUnknown[1]);
                                }
                                else
                                {
                                    //We are going to postpone this until in the end
                                    //because we need all along the way
                                    BaseElement vanillaUnknown = this.findVanillaUnknown(ul);
                                    if (!unknownEnds.TryGetValue(vanillaUnknown, out ends)) 
                                    {
                                        ends = new List<int>();
                                        unknownEnds.Add(vanillaUnknown, ends);
                                    }
                                    ends.Add(i);
                                }
                            }
                        }
                    }
                    if (print)
                        Console.WriteLine();
                    // A constraint without any un-negated template contributes no row and no start
                    // entry; its negated templates are still recorded in unknownEnds.
                    if (startUnknown != -1)
                    {
                        // The key exists because every unknown index was added in the first loop.
                        invertedLambdasStarts[startUnknown].Add(unknownEntries);
                        unknownStarts.Add(i, startUnknown);
                    }
                }
                if (print)
                {
                    foreach (List<BaseElement> li in unknowns)
                    {
                        foreach (BaseElement x in li)
                        {
                            Console.WriteLine("U{2},{1}: {0}", x, li.IndexOf(x), unknowns.IndexOf(li));
                        }
                    }
                    foreach (int unkInd in invertedLambdasStarts.Keys)
                    {
                        Console.WriteLine("Unknown {0}:", unkInd);
                        foreach (List<Pair<Variable, int>> li in invertedLambdasStarts[unkInd])
                        {
                            foreach (Pair<Variable, int> x in li)
                            {
                                Console.Write(" {0}:{1}", x.L, x.R);
                            }
                            Console.WriteLine();
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Maps an element that carries a template in negated or rewritten form back to the
        /// original template through its constant variable: exactly one template's constant
        /// variable may occur in the element's constant term. Returns null when none matches and
        /// throws when several do. The map is built on the first call and reused, so templates
        /// added later are not seen.
        /// </summary>
        private BaseElement findVanillaUnknown(BaseElement be)
        {
            if (DistinguishingConsts == null)
            {
                DistinguishingConsts = new Dictionary<BaseElement, Variable>();
                List<TypedDisjunct> tdl = this.SystemUnknowns;
                foreach (TypedDisjunct td in tdl)
                {
                    foreach (BaseElement tempElem in td.getTemplatesForUnknown())
                    {
                        List<Variable> constTemps = getVarsInConstantTerm(tempElem);
                        if (constTemps.Count == 0)
                            continue;
                        else if (constTemps.Count != 1)
                            throw new Exception("Unknown templates should have exactly one constant");
                        DistinguishingConsts.Add(tempElem, constTemps[0]);
                    }
                }
            }
            
            BaseElement returnUnknown = null;
            List<Variable> currConstants = getVarsInConstantTerm(be);
            foreach (BaseElement unkToCheckAgainst in DistinguishingConsts.Keys)
            {
                if (currConstants.Contains(DistinguishingConsts[unkToCheckAgainst]))
                    if (returnUnknown == null)
                        returnUnknown = unkToCheckAgainst;
                    else
                        throw new Exception("Cannot identify unique match");
            }
            return returnUnknown;
        }

        /// <summary>
        /// First looks for a template with an unknown constant that is syntactically equal to
        /// testBE and returns (unknown index, template index) with negated false. Failing that, any
        /// template whose constant variable appears in testBE's constant term is reported as a
        /// negated match. Templates without a variable in their constant never match, and a
        /// template with several constant variables throws in the second pass.
        /// </summary>
        private bool baseElementIsUnknown(BaseElement testBE, List<List<BaseElement>> unknowns, out int[] isUnknown, out bool negated)
        {
            isUnknown = null;
            negated = false;
            List<Variable> constTerms;
            foreach (List<BaseElement> li in unknowns)
            {
                foreach (BaseElement currEl in li)
                {
                    if (getVarsInConstantTerm(currEl).Count != 0)
                        if ((currEl as Expression).SyntacticallyEquals(testBE))
                        {
                            isUnknown = new int[] { unknowns.IndexOf(li), li.IndexOf(currEl) };
                            negated = false;
                            return true;
                        }
                }
            }
            
            // v_x0 - ck <= 0 is a negated unknown await; the constant has to match up though
            Dictionary<BaseElement, Variable> consts = new Dictionary<BaseElement, Variable>();
            foreach (List<BaseElement> li in unknowns)
            {
                foreach (BaseElement currEl in li)
                {
                    constTerms = getVarsInConstantTerm(currEl);
                    if (constTerms.Count == 0)
                        continue;
                    else if (constTerms.Count != 1)
                        throw new Exception("More than one constant in unknown template");
                    consts.Add(currEl, constTerms[0]);
                }
            }
            constTerms = getVarsInConstantTerm(testBE);
            foreach(List<BaseElement> li in unknowns)
            {
                foreach(BaseElement testElem in li)
                {
                    if (consts.ContainsKey(testElem) && constTerms.Contains(consts[testElem]))
                    {
                        isUnknown = new int[] { unknowns.IndexOf(li), li.IndexOf(testElem) };
                        negated = true;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the variables in the coefficient of the constant term when that coefficient is
        /// unknown, e.g. [c3] for a constant coefficient c3. A missing constant term or a known
        /// number gives an empty list; a non-Expression element yields null from the cast and
        /// throws.
        /// </summary>
        private List<Variable> getVarsInConstantTerm(BaseElement testBE)
        {
            List<Variable> constants = new List<Variable>();
            Term t = (testBE as Expression).findConstantTerm();
            if (t != null)
            {
                if (!t.Coefficient.IsKnown)
                {
                    foreach (Coefficient.OrderedList<Variable> vl in t.Coefficient.VarValue)
                        foreach (Variable v in vl.GetPlainList())
                            constants.Add(v);
                }
            }
            return constants;
        }
        
        /// <summary>
        /// Gives each constraint id a distinct constant expression, -(id + 1): id 0 gives -1 and id
        /// 4 gives -5, so non-negative ids never share a value and never produce zero.
        /// </summary>
        private BaseElement getConstantBase(int id)
        {
            int index = -1 * (id + 1);

            BaseElement retBase;
            if (dummyBEsForConstIdent.TryGetValue(id, out retBase))
            {
                return retBase;
            }
            else
            {
                retBase = new Expression(new Term(index));
                dummyBEsForConstIdent.Add(id, retBase);
                return retBase;
            }
        }
        
        /// <summary>
        /// Encodes each constraint with getConstraints under its index, sends the clauses to the
        /// sat or unsat side of the formula, and records its multiplier map in farkasFactors[i].
        /// All multiplier ranges, and afterwards the template coefficient ranges, go into the
        /// formula's shared RangeConstraints. weakest needs at least as many entries as eGTE0List.
        /// </summary>
        private void buildFormulaForBVTheory(bool sat, Formula formula, List<CompositeDomain> eGTE0List, List<bool> weakest,
                                                    List<BaseElement> unknownTemplates, out Dictionary<int, Dictionary<BaseElement, Variable>> farkasFactors)
        {
            if(this.printInfo)
                Console.WriteLine("\tINFO: There are {0} constraints for {1}", eGTE0List.Count, sat ? "SAT" : "UNSAT");
            if (printConstraints)
            {
                foreach (CompositeDomain constr in eGTE0List)
                    Console.WriteLine("\tINFO: Constraint: " + constr);
            }

            farkasFactors = new Dictionary<int, Dictionary<BaseElement, Variable>>();
            Dictionary<BaseElement, Variable> restore;
            for (int i = 0; i < eGTE0List.Count; i++)
            {
                List<Clause> clauses;
                getConstraints(i, eGTE0List[i], weakest[i], out clauses, formula.RangeConstraints, out restore);
                farkasFactors.Add(i, restore);
                if (sat)
                    formula.addSatClauses(clauses);
                else
                    formula.addUnsatClauses(clauses);
            }
            this.addMaxLimitsOnTemplateCoefficients(unknownTemplates, formula.RangeConstraints);
        }

        /// <summary>
        /// When enabled, simplifies each conjunction with removeRedundantExpressions and replaces
        /// any that trivially implies false by TOP, so positions stay aligned with the flags and
        /// with later indexes. An optional second pass replaces a conjunction by TOP when it
        /// trivially implies every element of some other conjunction. The final count check
        /// guarantees one output entry per input.
        /// </summary>
        private List<CompositeDomain> optimizedConstraints(List<CompositeDomain> constraints)
        {
            if (!this.doOptimizeConstraints)
                return constraints;
            
            List<CompositeDomain> optimizedSet = new List<CompositeDomain>();
            bool printed = false;
            foreach (CompositeDomain original in constraints)
            {
                printed = false;
                CompositeDomain optimized = this.removeRedundantExpressions(original);
                if (this.printInfo && !optimized.SyntacticallyEquals(original))
                {
                    Console.WriteLine("\tINFO: Unopt constraint: " + original);
                    printed = true;
                    Console.WriteLine("\tINFO: *** Optimized: " + optimized);
                }
                if (!optimized.TriviallyImpliesFalse())
                    optimizedSet.Add(optimized);
                else
                {
                    optimizedSet.Add(this.TOP);
                    if (this.printInfo)
                    {
                        if (!printed)
                            Console.WriteLine("\tINFO: Unopt constraint: " + original);
                        Console.WriteLine("\tINFO: *** Deleted constraint coz it trivially implies false.");
                    }

                }
            }
            if (this.doInterConstraintOptimizations)
            {
                List<CompositeDomain> ttempList = optimizedSet;
                optimizedSet = new List<CompositeDomain>();
                for (int i = 0; i < ttempList.Count; i++)
                {
                    bool methodEscaped = false;
                    for (int j = 0; j < ttempList.Count; j++)
                    {
                        if (i == j)
                            continue;
                        bool foundNotImplied = false;
                        foreach (BaseElement be in ttempList[j].GetBaseElements())
                        {
                            CompositeDomain temp = ttempList[i].Clone();
                            BaseElement negation = be.Clone();
                            negation.Negate();
                            temp.Meet(negation);
                            if (!temp.TriviallyImpliesFalse())
                            {
                                foundNotImplied = true;
                                break;
                            }
                        }
                        if (!foundNotImplied)
                        {
                            methodEscaped = true;
                            break;
                        }
                    }
                    if (!methodEscaped)
                        optimizedSet.Add(ttempList[i]);
                    else
                    {
                        optimizedSet.Add(this.TOP);
                        if (printInfo)
                            Console.WriteLine("Found a constraint is implied by {0} and do deleting it.", ttempList[i]);
                    }
                }
            }
            if(optimizedSet.Count != constraints.Count)
                throw new Exception("set morphed unexpectedly");
            return optimizedSet;
        }

        /// <summary>
        /// Builds a smaller conjunction from left to right. An element already implied by a kept
        /// element is skipped; otherwise kept elements it implies are dropped and it is added. For
        /// elements a, b, c where b implies a: a is kept, then b replaces a, then c is checked
        /// against b. Implication here is only the trivial check in implies.
        /// </summary>
        private CompositeDomain removeRedundantExpressions(CompositeDomain constr) //Optimization 1 &2
        {
            List<BaseElement> elems = constr.GetBaseElements();
            CompositeDomain constrPrime = this.TOP;
            for (int i = 0; i < elems.Count; i++)
            {
                BaseElement eLi = elems[i];
                #region Opt 1 - i.e if an lat element implies eLi
                /*i.e if one of the lists elems implies eLi then ignore eLi*/
                bool alreadyImplied = false;
                foreach (BaseElement temp in constrPrime.GetBaseElements())
                {
                    if (implies(temp, eLi))
                        alreadyImplied = true;
                }
                #endregion
                #region Opt 2 - i.e if an lat element implied by eLi
                /*i.e, if some element in lat is implied by eLi, delete it.*/
                CompositeDomain latPrime;
                if (!alreadyImplied)
                {
                    latPrime = this.TOP;
                    foreach (BaseElement temp in constrPrime.GetBaseElements())
                    {
                        if (!implies(eLi, temp))
                            latPrime.Meet(temp);
                    }
                    constrPrime = latPrime;
                    constrPrime.Meet(eLi);
                }
                #endregion
            }
            return constrPrime;
        }
        /// <summary>
        /// impliee implies implied when impliee and not-implied together trivially imply false;
        /// anything the domain cannot refute trivially counts as not implied.
        /// </summary>
        private bool implies(BaseElement impliee, BaseElement implied)
        {
            BaseElement negation = implied.Clone();
            negation.Negate();
            CompositeDomain neg = this.TOP;
            neg.Meet(impliee.Clone());
            neg.Meet(negation);
             return neg.TriviallyImpliesFalse();
        }

        /// <summary>
        /// Produces c&lt;p&gt;, e.g. c3; addGetNextSolutionToFormula treats solution names starting
        /// with 'c' as constants to substitute.
        /// </summary>
        public string getConstantName(int p)
        {
            return "c" + p;
        }

        /// <summary>
        /// Produces z&lt;lambdaIndex&gt;_&lt;p&gt;, e.g. z3_2 for group 3, position 2.
        /// </summary>
        private string getExistentialName(int lambdaIndex, int p)
        {
            return "z" + lambdaIndex + "_" + p;
        }

        /// <summary>
        /// Checks A is a subset of B for lists sorted by Term.VariableCompareFunction, using one
        /// forward scan over B; j stays at a match, so B is walked once overall. A = [a, c] and B =
        /// [a, b, c] give true, and an unsorted list throws. An empty A is a subset of anything; a
        /// non-empty A against an empty B is not.
        /// </summary>
        public bool IsSubsetInSorted(List<Variable> A, List<Variable> B)
        {
            if (!IsSorted(A) || !IsSorted(B))
                throw new Exception("The sets are not sorted.");
            if (IsEmpty<Variable>(A))
                return true;
            if (IsEmpty<Variable>(B))
                return false;
            for(int i = 0, j = 0; i < A.Count; i++)
            {
                bool foundMatch = false;
                for(; j < B.Count; j++)
                {
                    if (A[i].Equals(B[j]))
                    {
                        foundMatch = true;
                        break;
                    }
                }
                if (!foundMatch)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Non-decreasing order under Term.VariableCompareFunction; empty and one-element lists
        /// count as sorted.
        /// </summary>
        public bool IsSorted(List<Variable> A)
        {
            for (int i = 0; i < A.Count - 1; i++)
                if (Term.VariableCompareFunction(A[i], A[i + 1]) > 0)
                    return false;
            return true;
        }

        /// <summary>
        /// The delimiter goes before an element unless IndexOf finds that element at position 0; a
        /// null list gives an empty string.
        /// </summary>
        public string GenericListToStr<T>(List<T> list, string delim)
        {
            string str = "";
            if (list == null)
                return str;
            foreach (T elem in list)
                str += (list.IndexOf(elem) != 0 ? delim : "") + elem.ToString(); 
            return str;
        }

       /// <summary>
       /// Produces a formula that forces a weakest unknown's template formula to hold, or a
       /// strongest unknown's template formula to fail, on a freshly renamed copy of its variables.
       /// Unconstrained unknowns add nothing, and a known invariant throws.
       /// </summary>
       private Formula generateConstraintClauseForDisjunct(QuantifiedInvariant disj)
        {
            Formula f = new Formula();
            if (disj.IsKnown())
                throw new Exception("What is a Known doing in SystemsUnknown?");

            Dictionary<Variable, int> mappings = new Dictionary<Variable,int>();

            switch (disj.getType)
            {
                case UnknownType.Weakest:
                case UnknownType.Strongest:
                    Dictionary<Variable, Variable> renameMap = doAlphaRename(f,disj);
                    BooleanConstraint bc = getBoolClauseFromDisjunct(disj, renameMap, mappings);
                    if (disj.getType == UnknownType.Weakest)
                        f.addRawBoolClause(bc);
                    else
                        f.addRawBoolClause(bc.Negate());
                    break;
                    
                case UnknownType.Unconstrained:
                    break;
                default:
                    throw new Exception("Unrecognized unknown type");
            }

            return f;
        }

        /// <summary>
        /// Each call increments offset once and appends it to every name: with offset becoming 5, x
        /// and y map to x5 and y5. Duplicates in baseVs get a single entry.
        /// </summary>
        private Dictionary<Variable, Variable> renameVars(List<Variable> baseVs)
        {
            offset++;
            Dictionary<Variable, Variable> renameMap = new Dictionary<Variable,Variable>();
            foreach (Variable varToReplace in baseVs)
                if (!renameMap.ContainsKey(varToReplace))
                    renameMap.Add(varToReplace, ExpressionFactory.GetInstance().GetVariable(varToReplace.ToString() + offset) as Variable);
            return renameMap;
        }

        /// <summary>
        /// Renders a disjunctive invariant as an or, over its disjuncts, of the and of their
        /// templates as e &gt;= 0 atoms after expansion through renameMap and constMap. Templates
        /// that expand to true are dropped, one-argument ands and ors collapse to that argument,
        /// and a disjunct with no atoms is left out. Returns null when nothing remains.
        /// </summary>
        private BooleanConstraint getBoolClauseFromDisjunct(QuantifiedInvariant disj, Dictionary<Variable, Variable> renameMap, Dictionary<Variable, int> constMap)
        {
            List<BooleanConstraint> bcs = new List<BooleanConstraint>();
            List<BooleanConstraint> parts;
            TypedDisjunct td;
            Expression temp;
            foreach (DisjunctElement d in disj.GetInvariantObject())
            {
                td = (TypedDisjunct)d;
                parts = new List<BooleanConstraint>();
                foreach (BaseElement be in td.getTemplatesForUnknown())
                    if (this.expandOutBaseElement(be, renameMap, constMap, out temp))
                        parts.Add(this.bcFromExp(temp));
               switch (parts.Count)
                {
                    case 0:
                        break;
                    case 1:
                        bcs.Add(parts[0]);
                        break;
                    default:
                        bcs.Add(new BooleanConstraint(BooleanConstraint.Operator.and, parts));
                       break;
                }
            }
            switch (bcs.Count)
            {
                case 0:
                    return null;
                case 1:
                    return bcs[0];
                default:
                    return new BooleanConstraint(BooleanConstraint.Operator.or, bcs);
            }
        }

        /// <summary>
        /// Flattens an element with unknown coefficients: each coefficient is turned into an
        /// expression and multiplied by the term's variables, so the unknowns become variables of
        /// ordinary terms. In each non-constant term, variables in constMap are folded into the
        /// coefficient as their value, and others are renamed through varMap; constMap takes
        /// precedence. For a term over c2 and x with constMap {c2: 3} and varMap {x: x4}, the
        /// result is 3*x4. Returns false and null when the result is trivially true.
        /// </summary>
        private bool expandOutBaseElement(BaseElement oldBE, Dictionary<Variable, Variable> varMap, Dictionary<Variable, int> constMap, out Expression expression)
        {
            BaseElement beCopy = oldBE.Clone();
            List<Term> newTerms = new List<Term>();
            foreach (Term t in (beCopy as Expression).Terms)
            {
                Expression e = t.Coefficient.Clone().getExpressionFromUnknown();
                if (t.GetVariables != null)
                {
                    foreach (Variable v in t.GetVariables)
                        e.MultiplyInto(new Term(1, v));
                }
                newTerms.AddRange(e.Terms);
            }
            foreach (Term t in newTerms)
            {
                if (!t.IsConstantTerm)
                {
                    List<Variable> tempVars = new List<Variable>();
                    foreach (Variable v in t.GetVariables)
                    {
                        if (constMap.ContainsKey(v))
                            t.Coefficient = t.Coefficient.MultiplyWith((new Coefficient(constMap[v])));
                        else if (varMap.ContainsKey(v))
                            tempVars.Add(varMap[v]);
                        else
                            tempVars.Add(v);
                    }
                    t.SetVariables(tempVars);
                }
            }

            expression = new Expression(newTerms);
            expression.sanitizeTerms();
            if (expression.IsTrue)
            {
                expression = null;
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// A null left side counts as TOP; the result is a new element, and a itself is left
        /// unchanged.
        /// </summary>
        private CompositeDomain generateMeet(CompositeDomain a, CompositeDomain b)
        {
            CompositeDomain temp = a == null ? TOP : a.Clone();
            temp.Meet(b);
            return temp;
        }

        /// <summary>
        /// Conjunction of the negations of all elements of rList, each pushed through S by
        /// applyNegatedStatements on its own before joining; a null list gives TOP.
        /// </summary>
        private CompositeDomain negateAndApplyNegatedS(List<BaseElement> rList, List<Statement> S)
        {
            CompositeDomain currentNegated = TOP;
            if (rList != null)
            {
                BaseElement temp;
                CompositeDomain t;
                foreach (BaseElement x in rList)
                {
                    temp = x.Clone();
                    temp.Negate();
                    t = TOP;
                    t.Meet(temp);
                    t.applyNegatedStatements(S);
                    currentNegated.Meet(t);
                }
            }
            return currentNegated;
        }

        /// <summary>
        /// Collects the known disjuncts of an invariant as composite elements; a null invariant
        /// yields a list holding TOP alone.
        /// </summary>
        private List<CompositeDomain> getKnownAsElementaryList(QuantifiedInvariant inv)
        {
            List<CompositeDomain> knownAsElementaryList = new List<CompositeDomain>();
            if (inv == null)
            {
                knownAsElementaryList.Add(this.TOP);
                return knownAsElementaryList;
            }

            DisjunctElement[] d = inv.GetInvariantObject();
            TypedDisjunct td;
            foreach (DisjunctElement de in d)
            {
                td = (TypedDisjunct)de;
                if (td.IsKnown)
                    knownAsElementaryList.Add(td.getDisjunctInKnown());
            }
            return knownAsElementaryList;
        }

        /// <summary>
        /// Collects the disjuncts that are still unknown; a null invariant gives an empty list.
        /// </summary>
        private List<TypedDisjunct> getUnknownAsTypedDisjuncts(QuantifiedInvariant inv)
        {
            List<TypedDisjunct> unknownAsTypedDisjuncts = new List<TypedDisjunct>();
            if (inv == null)
                return unknownAsTypedDisjuncts;

            DisjunctElement[] d = inv.GetInvariantObject();
            TypedDisjunct td;
            foreach (DisjunctElement de in d)
            {
                td = (TypedDisjunct)de;
                if (!td.IsKnown)
                    unknownAsTypedDisjuncts.Add(td);
            }
            return unknownAsTypedDisjuncts;
        }

        /// <summary>
        /// Like getKnownAsElementaryList but as arrays of base elements, and a null invariant here
        /// throws.
        /// </summary>
        private List<BaseElement[]> getKnownAsListOfBaseArrays(QuantifiedInvariant inv)
        {
            List<BaseElement[]> knownAsListOfBaseArrays = new List<BaseElement[]>();
            DisjunctElement[] d = inv.GetInvariantObject();
            TypedDisjunct td;
            List<BaseElement> currLiTem;
            foreach (DisjunctElement de in d)
            {
                td = (TypedDisjunct)de;
                if (td.IsKnown)
                {
                    currLiTem = td.getDisjunctInKnown().GetBaseElements();
                    knownAsListOfBaseArrays.Add(currLiTem.ToArray());
                }
            }
            return knownAsListOfBaseArrays;
        }

        #region Verification
        /// <summary>
        /// Serializes the formula, runs a solver and reads back the model. Variables are gathered
        /// and sorted first so the generated text lists them in a fixed order. Output lines are
        /// sorted into categories by the headers 'boolean assignment:', 'function interpretations:'
        /// and 'partitions:'. Any line before the first header throws, and an 'unsat' line throws
        /// Unsatisfiable at once. The result maps each variable name to its signed value, plus a
        /// BVSIZE entry for the bit width.
        /// </summary>
        public Dictionary<string, int> generateSatisfyingAssignment(Formula formula, string prefix, int maxNonZeroConsts)
        {
            string fileName_z3 = prefix + "." + z3Suffix;
            string fileName_smt = prefix + "." + smtlibSuffix;
            string fileName_eqns = prefix + "." + eqnsSuffix;
            string fileName_cnf = prefix + "." + cnfSuffix;

            Dictionary<string, int> assignments = new Dictionary<string, int>();
            bool isSatisfiable = true;

            ConstraintsToLinearZ3 z3 = new ConstraintsToLinearZ3();

            ConstraintsToSMTLib smtLib = new ConstraintsToSMTLib();

            SMTLibToSAT ctSAT = new SMTLibToSAT(prioritizeClauses);

            List<string> constraints_Z3 = null;
            List<string> constraints_SMT = null;
            List<string> constraints_SAT = null;
            List<Variable> allVars = new List<Variable>();
            ConstraintsStats stats = new ConstraintsStats();

            z3.PrintConstraints = this.toZ3PrintConstraints;

            smtLib.PrintConstraints = this.toZ3PrintConstraints;
            smtLib.EnumerateMultiplication = this.toZ3EnumerateMultiplication;
            smtLib.ExpansionThreshold = this.toZ3EnumerateMultiplicationThreshold;
            smtLib.LimitMaxNumConsts = this.toZ3LimitMaxNumConsts;
            #region Accumulate All Vars
            getAllVariables(formula, allVars);
            allVars.Sort(new VariableCompare());
            #endregion

            int constantBits = this.bitLimits.ConstantBits;
            int significantBits = this.bitLimits.SignificantBits;
            int totalBits = this.bitLimits.TotalBits;
            // The estimate is only advisory: a larger requirement prints a warning, and the
            // configured totalBits are used regardless.
            int sizeRequired = this.computeBitSizeRequired(formula, constantBits, significantBits);

            if (totalBits < sizeRequired)
            {
                Console.WriteLine("\t"+new string('*',60));
                Console.WriteLine("\tWARNING: Significant Bits: {0}, Total search BV would need: {1}", significantBits, sizeRequired);
                Console.WriteLine("\tWARNING: Overflow may occur in SAT modelling. Suggested: {0}", sizeRequired);
                Console.WriteLine("\tWARNING: But the overlords know better. So continuing with {0}",totalBits);
                Console.WriteLine("\t" + new string('*', 60));
            }
            
            switch(this.constraintFormat)
            {
                case "Z3":
                    constraints_Z3 = z3.GenerateZ3NativeFileFromFormula(formula, allVars, totalBits);
                    constraints_SMT = new List<string>();
                    break;
                case "SMTLIB":
                    constraints_SMT = smtLib.GenerateSMTLibFromFormula(formula, allVars, totalBits, maxNonZeroConsts);
                    constraints_Z3 = new List<string>();
                    break;
            }

            stats.NumVars = allVars.Count;
            // Equality and inequality counts are not computed here; -1 marks them, and printStats
            // prints only NumVars.
            stats.NumEqualities = -1;
            stats.NumInequalities = -1;
            if (printConstraintsStats)
                printStats(stats);

            // All three files are written on every call; the one not used by the chosen format is
            // empty. Each write may stop to ask before overwriting.
            writeToFile(fileName_z3, constraints_Z3.ToArray());
            writeToFile(fileName_smt, constraints_SMT.ToArray());
            writeToFile(fileName_eqns, formula.toStringArray());

            string output;
            if (!this.doManualConversionToSAT)
            {
                Process SATSolver = new Process();

                SATSolver.StartInfo.FileName = QuantifiedSAT.SMTSOLVER;
                // With the default flags on Linux the arguments are ' -st -smt2 "prefix.smt"':
                // disabled optimizations contribute an empty string and stats add -st.
                string args = (this.SMTSolverOptimizations ? QuantifiedSAT.SMTSOLVER_OPTS : "") + " "
                    + (this.SMTSolverStats ? QuantifiedSAT.SMTSOLVER_STATS : "") + " " + QuantifiedSAT.SMTSOLVER_ARGS;
                SATSolver.StartInfo.Arguments = args + " \"" + (this.constraintFormat == "Z3" ? fileName_z3 : fileName_smt) + "\"";
                SATSolver.StartInfo.RedirectStandardOutput = true;
                SATSolver.StartInfo.RedirectStandardError = true;
                SATSolver.StartInfo.CreateNoWindow = true;
                SATSolver.StartInfo.UseShellExecute = false;

                // ReadToEnd blocks until z3 closes its output; there is no timeout.
                SATSolver.Start();
                // Only standard output is read. Standard error is redirected but never drained.
                // z3's get-value lines, "((c1 (_ bv5 8)))", are read as partitions.
                output = Regex.Replace(SATSolver.StandardOutput.ReadToEnd(), @"\(\((\S+) \(_ bv(\d+) (\d+)\)\)\)", "*0 {$1} -> ($2:bv($3))");
            }
            else
            {
                if (useInternalizedSATSolver)
                {
                    // ConvertToRaw gives integer clauses for the in-process solver. A found model
                    // is post-processed into the same textual shape as external solver output;
                    // otherwise the text is just unsat.
                    List<List<int>> clauses = ctSAT.ConvertToRaw(constraints_SMT);
                    Dictionary<int, bool> model;
                    if (this.getModelFromInternalSolver(clauses, out model))
                        output = ctSAT.PostProcessOutput(model);
                    else
                        output = "unsat";
                }
                else
                {
                    // The CNF file goes to the external solver, whose raw output is rewritten by
                    // the same converter before parsing.
                    constraints_SAT = ctSAT.Convert(constraints_SMT);
                    writeToFile(fileName_cnf, constraints_SAT.ToArray());

                    Process SATSolver = new Process();
                    SATSolver.StartInfo.FileName = QuantifiedSAT.SATSOLVER;
                    string args = QuantifiedSAT.SATSOLVER_ARGS;
                    SATSolver.StartInfo.Arguments = args + " \"" + fileName_cnf + "\"";
                    SATSolver.StartInfo.RedirectStandardOutput = true;
                    SATSolver.StartInfo.RedirectStandardError = true;
                    SATSolver.StartInfo.CreateNoWindow = true;
                    SATSolver.StartInfo.UseShellExecute = false;

                    SATSolver.Start();
                    output = SATSolver.StandardOutput.ReadToEnd();
                    output = ctSAT.PostProcessOutput(output);
                }
            }
            string[] outLines = output.Split(QuantifiedSAT.SATSOLVER_DELIMITER, StringSplitOptions.RemoveEmptyEntries);
            Z3OutCategories currCategory = Z3OutCategories.Null;
            // Four slots in Z3OutCategories order. The Null slot stays null because lines are
            // never filed under Null; that case throws instead.
            List<string>[] outByCat = new List<string>[]{new List<string>(), new List<string>(), new List<string>(), null};            
            foreach (string Z3outStr in outLines)
            {
                if (printRawSolution && (!printOnlyClauseSize || Z3outStr.StartsWith("num. clauses")))
                        Console.WriteLine("# " + Z3outStr);
                switch (Z3outStr.Trim())
                {
                    case "unsat":
                        isSatisfiable = false;
                        break;
                    case "boolean assignment:":
                        currCategory =  Z3OutCategories.BooleanAssignments;
                        break;
                    case "function interpretations:":
                        currCategory = Z3OutCategories.FunctionInterpretations;
                        break;
                    case "partitions:":
                        currCategory = Z3OutCategories.Partitions;
                        break;
                    default:
                        if (currCategory == Z3OutCategories.Null)
                            throw new Exception("Element found without class being specified");
                        outByCat[(int)currCategory].Add(Z3outStr);
                        break;
                }

                // Checked after each line, so the first unsat line stops parsing right away.
                if (!isSatisfiable)
                    throw new Unsatisfiable("z3 says the constraints are UNSAT");
            }
            // Boolean assignments must be empty, the function interpretation section decides sat
            // or unsat, and partitions give the values.
            interpretBooleanAssignments(outByCat[(int)Z3OutCategories.BooleanAssignments]);
            isSatisfiable = interpretFunctionInterpretations(outByCat[(int)Z3OutCategories.FunctionInterpretations]);
            assignments = interpretPartitions(outByCat[(int)Z3OutCategories.Partitions]);
            if (!isSatisfiable)
                throw new Unsatisfiable("SAT solver says the constraints are UNSAT");
            return assignments;
        }

        /// <summary>
        /// Existing files are replaced only after confirmation, or at once when clobbering is on.
        /// An empty answer (just Enter), Y or y overwrites; anything else aborts with IOException.
        /// Lines end with CRLF on every platform.
        /// </summary>
        private void writeToFile(string filename, string[] content)
        {
            if (System.IO.File.Exists(filename))
            {
                string choice;
                if (!clobberCNFFile)
                {
                    Console.Write("Output file " + filename + " exists. Overwrite? [Y] ");
                    choice = Console.ReadLine();
                    Console.WriteLine();
                }
                else
                    choice = "y";
                bool deleteOldFile = choice == "Y" || choice == "y" || choice == "";

                if (deleteOldFile)
                    System.IO.File.Delete(filename);
                else
                    throw new System.IO.IOException("Cannot write output file. Aborting");
            }
            StreamWriter file = new StreamWriter(filename);
            file.NewLine = "\r\n";
            foreach (string x in content)
            {
                file.WriteLine(x);
            }
            file.Close();
        }

        /// <summary>
        /// Estimates the bit width the solver arithmetic needs from the largest clause and the
        /// largest coefficient. Only the first expression of each clause is inspected, and only
        /// positive coefficient values can raise maxConst.
        /// </summary>
        private int computeBitSizeRequired(Formula formula, int constantBits, int significantBits)
        {
            int maxNumTerms = 0;
            int maxConst = 0;

            foreach (Clause c in formula.SatClauses)
            {
                List<Term> ts = c.Elements[0].Terms;
                foreach (Term t in ts)
                {
                    if (maxConst < t.Coefficient.IntValue)
                        maxConst = t.Coefficient.IntValue;
                }
                if (ts.Count > maxNumTerms)
                    maxNumTerms = ts.Count;
            }

            foreach (Clause c in formula.UnsatClauses)
            {
                List<Term> ts = c.Elements[0].Terms;
                foreach (Term t in ts)
                {
                    if (maxConst < t.Coefficient.IntValue)
                        maxConst = t.Coefficient.IntValue;
                }
                if (ts.Count > maxNumTerms)
                    maxNumTerms = ts.Count;
            }
            
            Console.WriteLine("MaxNumTerms:{0}, MaxConst:{1}; Logs: {2} {3}"
                , maxNumTerms, maxConst, logBase2Int(maxNumTerms), logBase2Int(maxConst));
            // Twice the widest operand, one sign bit, and room for summing the terms. With
            // constantBits 5, significantBits 4, maxConst 20 and six terms: 2 * max(5, 4, 5) + 1 +
            // 3 = 14.
            return 2 * Math.Max(Math.Max(constantBits, significantBits), logBase2Int(maxConst))
                        + 1 /*for signed cases like 3-2?legend1:legend2*/
                        + (maxNumTerms <= 1 ? 0 : logBase2Int(maxNumTerms))/*additions*/;
        }

        /// <summary>
        /// Ceiling of log2: 6 gives 3, 20 gives 5 and 1 gives 0. For 0 Math.Log returns negative
        /// infinity and for negative input NaN; Convert.ToInt32 rejects both with
        /// OverflowException.
        /// </summary>
        private int logBase2Int(int c)
        {
            return Convert.ToInt32(Math.Ceiling(Math.Log(c, 2.0)));
        }

        /// <summary>
        /// Range-constrained variables come first, then those from sat, unsat and raw boolean
        /// clauses; duplicates are skipped with a linear Contains. The caller sorts the list
        /// afterwards.
        /// </summary>
        void getAllVariables(Formula formula, List<Variable> allVars)
        {
            foreach (Variable v in formula.RangeConstraints.Keys)
                if (!allVars.Contains(v))
                    allVars.Add(v);
            foreach (Clause c in formula.SatClauses)
            {
                updateAllVars(c, allVars);
            }
            foreach (Clause c in formula.UnsatClauses)
            {
                updateAllVars(c, allVars);
            }
            foreach (BooleanConstraint b in formula.RawBooleanClauses)
                updateAllVars(b, allVars);
        }

        /// <summary>
        /// Walks the boolean tree recursively and reads variables only from the first expression of
        /// each atom.
        /// </summary>
        private void updateAllVars(BooleanConstraint c, List<Variable> allVars)
        {
            if (c.IsAtomic)
            {
                foreach (Variable x in c.GetAtom.Elements[0].VariablesReferenced)
                    if (!allVars.Contains(x))
                        allVars.Add(x);
            }
            else
            {
                foreach (BooleanConstraint bc in c.GetArgs)
                    updateAllVars(bc, allVars);
            }
        }

        /// <summary>
        /// Clauses here must hold exactly one expression; anything else throws before variables are
        /// read.
        /// </summary>
        private void updateAllVars(Clause c, List<Variable> allVars)
        {
            if (c.Elements.Count != 1)
                throw new Exception("Was not expecting more than one expression in clause");
            foreach (Variable v in c.Elements[0].VariablesReferenced)
            {
                if (!allVars.Contains(v))
                    allVars.Add(v);
            }
        }

        private void printStats(ConstraintsStats stats)
        {
            Console.WriteLine("\tSTATS: Variables:{0}", stats.NumVars);
        }

       /// <summary>
       /// Parses lines such as '*0 {c1 c2} -&gt; (5:bv(8))': every listed name gets the same value,
       /// converted from 8-bit two's complement. Lines that are just '*n' or '*n -&gt; (...)'
       /// without braces are skipped, and the first bit width seen is stored under the key BVSIZE.
       /// A name listed twice makes Dictionary.Add throw, and any other line throws.
       /// </summary>
       private Dictionary<string, int> interpretPartitions(List<string> strings)
        {
            Dictionary<string, int> d = new Dictionary<string, int>();
            Regex noVar = new Regex(@"^[*][0-9]* ({(?<vars>[^}]*)})? -> \((?<assign>[0-9]*):bv\((?<bvsize>[0-9]*)\)\)$");
            Regex value = new Regex(@"^[*][0-9]*$");
            Regex defined = new Regex(@"^[*][0-9]* -> \(.*\)$");
            foreach (string line in strings)
            {
                Match varCheck = noVar.Match(line);
                Match valueCheck = value.Match(line);
                Match definedCheck = defined.Match(line);
                if (definedCheck.Success || valueCheck.Success)
                    continue;
                if (varCheck.Success)
                {
                    string[] vars = varCheck.Groups["vars"].Value.Split(' ');
                    int assign = int.Parse(varCheck.Groups["assign"].Value);
                    int bvsize = int.Parse(varCheck.Groups["bvsize"].Value);
                    if (!d.ContainsKey("BVSIZE"))
                        d.Add("BVSIZE", bvsize);

                    foreach (string x in vars)
                        d.Add(x, twosComplementToSigned(bvsize, assign));
                }
                else
                    throw new Exception("Invalid string received in Partitions");
            }
            return d;
        }

        /// <summary>
        /// Reads num as a bvsize-bit two's complement value. With bvsize 8, 5 stays 5, while 251
        /// has bit 7 set: the mask is 255, ~251 + 1 masked gives 5, so the result is -5.
        /// </summary>
        private int twosComplementToSigned(int bvsize, int num)
        {
            if ((num & (1 << (bvsize - 1))) == 0)
                //sign bit not set
                return num;
            else
            {
                int infinityMask = 0;
                for (int i = 0; i < bvsize; i++)
                    infinityMask |= ( 1 << i);
                return -(infinityMask & (~num + 1));

            }
        }

        /// <summary>
        /// Reads the verdict. EOF lines are ignored, and a block opened by 'extract -&gt; {' is
        /// skipped up to its closing '}'. With stats on, the first sat or unsat returns
        /// immediately, so the statistics lines that -st makes z3 print afterwards are never
        /// examined. Without stats the last verdict wins; an empty list gives false, and any other
        /// line throws.
        /// </summary>
        private bool interpretFunctionInterpretations(List<string> strings)
        {
            bool isSat = false;
            bool inClause = false;
            
            foreach(string func in strings)
            {
                if (inClause)
                {
                    if (func == "}")
                        inClause = false;
                    continue;
                }
                switch (func)
                {
                    case "EOF":
                        continue;
                    case "sat":
                        isSat = true;
                        if (SMTSolverStats)
                            return isSat;
                        else
                            continue;
                    case "unsat":
                        isSat = false;
                        if (SMTSolverStats)
                            return isSat;
                        else
                            continue;
                    case "extract -> {":
                        inClause = true;
                        continue;
                    default:
                        throw new Exception("Unexpected strings `" + func + "' received in Function Interpretations from z3");
                }
            }
            return isSat;
        }

        /// <summary>
        /// The boolean assignment section must be empty; any content throws.
        /// </summary>
        private void interpretBooleanAssignments(List<string> strings)
        {
            if (strings.Count != 0)
                throw new Exception("Something was received in boolean assignments. Dont know what to do");
        }

        /// <summary>
        /// Prints the assignment for each unknown and returns true; the constraint listing is
        /// controlled by the local print switch, which is off.
        /// </summary>
        private bool correctSolution(Dictionary<int, List<BaseElement>> assignment, QuantifiedConstraints constraints)
        {
            bool print = false;
            Console.WriteLine(new string('=', 79));
            Console.WriteLine("Verify the following solution:");
            List<BaseElement> l;
            foreach (int x in assignment.Keys)
            {
                l = assignment[x];
                Console.Write("\tU{0} -> ", x);
                foreach (BaseElement b in l) Console.Write(b + " ");
                Console.WriteLine();
            }
            int j;
            if (print)
            {
                j = 0;
                Console.WriteLine("Constraints:");
                Console.WriteLine("\tSAT:");
                foreach (ProgramConstraint con in constraints.SAT)
                    Console.WriteLine("\tC{0}: {1}", j++, con);
                Console.WriteLine(new string('=', 80));
                Console.WriteLine("\n");
            }
            return true;
        }
        #region Crucial
        /// <summary>
        /// Turns the name-to-value map into a Variable-to-value map and instantiates every template
        /// of every system unknown with it. Unknowns that share an id, as several disjuncts do,
        /// have their instantiated templates concatenated under that id in SystemUnknowns order.
        /// </summary>
        public Dictionary<int, List<BaseElement>> convertSatisfyingAssignmentToFacts(Dictionary<string, int> solution)
        {
            Dictionary<int, List<BaseElement>> finalForm = new Dictionary<int, List<BaseElement>>();
            Dictionary<Variable, int> varMapping = new Dictionary<Variable, int>();
            Variable var;
            int mapVal;
            foreach (string varInSol in solution.Keys)
            {
                var = ExpressionFactory.GetInstance().GetVariable(varInSol) as Variable;
                solution.TryGetValue(varInSol, out mapVal);
                varMapping.Add(var, mapVal);
            }
            int unknownID;
            List<BaseElement> allVals;
            List<BaseElement> preSoln;
            foreach (TypedDisjunct unknowns in this.SystemUnknowns)
            {
                unknownID = unknowns.getIDForUnknown();
                if (finalForm.ContainsKey(unknownID))
                {
                    Console.WriteLine("Multiple disjuncts(?) for unknown {0}. Might be a temporary",unknownID);
                    allVals = new List<BaseElement>(finalForm[unknownID]);
                    finalForm.Remove(unknownID);
                }
                else
                    allVals = new List<BaseElement>();
                preSoln = unknowns.getTemplatesForUnknown();
                foreach (BaseElement unknownPred in preSoln)
                    allVals.Add(this.instantiateUsingSolution(unknownPred, varMapping));
                finalForm.Add(unknownID, allVals);
            }
            return finalForm;
        }

        /// <summary>
        /// Concretize evaluates each coefficient under the mapping, while the program variables of
        /// each term are reused as they are.
        /// </summary>
        private BaseElement instantiateUsingSolution(BaseElement unknownPred, Dictionary<Variable, int> varMapping)
        {
            List<Term> terms = new List<Term>();
            foreach (Term t in (unknownPred as Expression).Terms)
                terms.Add(new Term(t.Coefficient.Concretize(varMapping), t.GetVariables));
            return new Expression(terms);          
        }
        #endregion

        /// <summary>
        /// Builds the formula once and reuses it across iterations. Each solution adds clauses
        /// through addGetNextSolutionToFormula, so the next call must find a different model. It runs
        /// once per entry of iterArray (at least once) and returns the last model found.
        /// Unsatisfiable ends the run with null.
        /// </summary>
        public Dictionary<string, int> solveConstraints(QuantifiedConstraints constraints, string prefix, int maxNonZeroConsts, int[] iterArray)
        {
            Dictionary<int, List<BaseElement>> facts;
            Dictionary<string, int> solution;
            Formula formula;
            Pair<List<Pair<bool, CompositeDomain>>, List<BaseElement>> satSet =
                new Pair<List<Pair<bool, CompositeDomain>>, List<BaseElement>>(new List<Pair<bool, CompositeDomain>>(), new List<BaseElement>());
            Pair<List<Pair<bool, CompositeDomain>>, List<BaseElement>> unsatSet =
                new Pair<List<Pair<bool, CompositeDomain>>, List<BaseElement>>(new List<Pair<bool, CompositeDomain>>(), new List<BaseElement>());
            DateTime start;
            TimeSpan elapsed;
            try
            {
                if (printInfo)
                    Console.WriteLine("\tINFO: Constructing CNF formula from constraints");
                start = DateTime.Now;
                // Only constraints.SAT is read here, so unsatSet stays empty and the unsat side of
                // the formula gets no clauses.
                foreach (ProgramConstraint constraint in constraints.SAT)
                    addToSet(satSet, getFormulaFromDisjunctiveConstraint(constraint));
                if (outputRawConstraints)
                    dumpRawConstraints(prefix, satSet, unsatSet);
                formula = generateFormulaFromImplications(satSet, unsatSet);
                if (discoverNothingTrivialOpt)
                {
                    foreach (QuantifiedInvariant q in motherInvariant.Unknowns.Values)
                        formula.Add(generateConstraintClauseForDisjunct(q));
                }
                elapsed = DateTime.Now - start;
                if (printInfo)
                    Console.WriteLine("\tSTATS: Time to generate constraints from program: {0}", elapsed.TotalSeconds);
            }
            catch (Unsatisfiable)
            {
                Console.WriteLine(new string('=', 79));
                Console.WriteLine("Could not generate constraints!?");
                Console.WriteLine(new string('=', 79));
                return null;
            }
            int iteration;
            try
            {
                iteration = 0;
                // iterArray only supplies the round count. With three entries the solver runs
                // three times, each round's blocking clauses forcing a different model, and only
                // the last model is returned; an empty array still runs once.
                do
                {
                    if (printInfo)
                        Console.WriteLine("\tINFO: Looking for a satisfying assignment (calling {0} for the {1}th time)", SMTSOLVER, iteration);
                    start = DateTime.Now;
                    solution = generateSatisfyingAssignment(formula, prefix, maxNonZeroConsts);
                    elapsed = DateTime.Now - start;
                    warnForOverFlow(solution);
                    if (printInfo)
                        Console.WriteLine("\tSTATS: Time to generate satisfying solution: {0}", elapsed.TotalSeconds);
                    facts = convertSatisfyingAssignmentToFacts(solution);
                    if (validate)
                    {
                        if (printInfo)
                            Console.WriteLine("\tINFO: Validating solution");
                        if (!correctSolution(facts, constraints))
                            throw new Exception("INCORRECT SOLUTION GENERATED");
                    }
                    addGetNextSolutionToFormula(solution, formula);
                    iteration++;
                } while (iteration < iterArray.Length);
                return solution;
            }
            catch (Unsatisfiable)
            {
                elapsed = DateTime.Now - start;
                if (printInfo)
                    Console.WriteLine("\tSTATS: Time to generate UNSAT: {0}", elapsed.TotalSeconds);
                Console.WriteLine(new string('=', 79));
                Console.WriteLine("Could not solve constraints. SAT Solver claims set unsatisfiable.");
                Console.WriteLine(new string('=', 79));
                return null;
            }
        }

        /// <summary>
        /// Flags any value beyond a quarter of the largest signed magnitude: TotalBits 10 gives (1
        /// &lt;&lt; 9) &gt;&gt; 2 = 128, so values above 128 or below -128 print a warning. The
        /// BVSIZE entry is checked like any other value.
        /// </summary>
        private void warnForOverFlow(Dictionary<string, int> solution)
        {
            bool overflow = false;
            int limit = (1 << (bitLimits.TotalBits - 1)) >> 2;
            foreach (int val in solution.Values)
                if (val > limit || val < -limit)
                    overflow = true;
            if (overflow)
                Console.WriteLine("\t{0}\n\t\t\tPossible case of overflow. Check raw solution.\n\t{0}", new string('*', 79));
        }

        /// <summary>
        /// Adds clauses that the current model cannot satisfy. Values of names starting with 'c'
        /// form constMap. For each unknown, its templates are rendered over one fresh renamed copy
        /// of the program variables twice: template with coefficients still unknown, instance with
        /// the found values. For a weakest unknown, template and not-instance asks for a point the
        /// next invariant accepts but the current rejects; for a strongest one, instance and
        /// not-template plus template =&gt; instance make the next invariant imply the current one
        /// without being equivalent.
        /// </summary>
        private void addGetNextSolutionToFormula(Dictionary<string, int> solution, Formula formula)
        {
            Dictionary<Variable, int> constMap;
            Dictionary<Variable, int> emptyMap = new Dictionary<Variable, int>();
            constMap = new Dictionary<Variable, int>();
            foreach (string key in solution.Keys)
                if (key[0] == 'c')
                    constMap.Add(ExpressionFactory.GetInstance().GetVariable(key) as Variable, solution[key]);
            Dictionary<int, BooleanConstraint> strongestSolutions = new Dictionary<int, BooleanConstraint>();
            QuantifiedInvariant unknown;
            Dictionary<Variable, Variable> renameMap;
            BooleanConstraint template, instance;
            List<BooleanConstraint> weakerList;
            BooleanConstraint previous;
            List<BooleanConstraint> strongerList;
            foreach (int id in MotherInvariant.Unknowns.Keys)
            {
                unknown = MotherInvariant.Unknowns[id];
                renameMap = doAlphaRename(formula, unknown);
                template = getBoolClauseFromDisjunct(unknown, renameMap, emptyMap);
                instance = getBoolClauseFromDisjunct(unknown, renameMap, constMap);
                switch (unknown.getType)
                {
                    case UnknownType.Weakest:
                        weakerList = new List<BooleanConstraint>();
                        weakerList.Add(template);
                        weakerList.Add(new BooleanConstraint(BooleanConstraint.Operator.not, instance));
                        formula.addRawBoolClause(new BooleanConstraint(BooleanConstraint.Operator.and, weakerList));
                        break;
                    case UnknownType.Strongest:
                        if (strongestSolutions.TryGetValue(id, out previous))
                        {
                            instance = new BooleanConstraint(BooleanConstraint.Operator.and, instance, previous);
                            strongestSolutions.Remove(id);
                            strongestSolutions.Add(id, instance);
                        }
                        else
                        {
                            strongestSolutions.Add(id, instance);
                        }
                        strongerList = new List<BooleanConstraint>();
                        strongerList.Add(instance);
                        strongerList.Add(new BooleanConstraint(BooleanConstraint.Operator.not, template));
                        formula.addRawBoolClause(new BooleanConstraint(BooleanConstraint.Operator.and, strongerList));
                        formula.Add(applyFarkasToImplication(template, instance));
                        break;
                    case UnknownType.Unconstrained:
                        break;
                }
            }
        }

        /// <summary>
        /// Reduces left =&gt; right to multiplier equations. left is put in disjunctive and right
        /// in conjunctive normal form; for every pair of a left conjunct and a right clause,
        /// applyFarkasToBaseElems encodes that the conjunct together with each negated atom of the
        /// clause cannot hold. A left with two disjuncts and a right with three clauses yields six
        /// such encodings.
        /// </summary>
        private Formula applyFarkasToImplication(BooleanConstraint left, BooleanConstraint right)
        {
            Formula formula = new Formula();
            BooleanConstraint dnfLeft = normalize(left, "DNF");
            BooleanConstraint cnfRight = normalize(right, "CNF");
            foreach (BooleanConstraint conjunct in dnfLeft.GetArgs)
            {
                foreach (BooleanConstraint disjunct in cnfRight.GetArgs)
                    formula.Add(applyFarkasToBaseElems(conjunct, disjunct));
            }
            return formula;
        }

        /// <summary>
        /// Both arguments must already be normalized, an and of atoms on the left and an or of
        /// atoms on the right, or it throws. The left atoms' expressions are collected together
        /// with the negated expressions of the right atoms.
        /// </summary>
        private Formula applyFarkasToBaseElems(BooleanConstraint bcLeft, BooleanConstraint bcRight)
        {
            List<Expression> expressions = new List<Expression>();
            if (bcLeft.GetOp != BooleanConstraint.Operator.and || bcRight.GetOp != BooleanConstraint.Operator.or)
                throw new Exception("Elements not normalized");
            foreach (BooleanConstraint bc in bcLeft.GetArgs)
            {
                if (bc.GetAtom.Elements.Count != 1)
                    throw new Exception("Unexpected use of clause class");
                expressions.Add(bc.GetAtom.Elements[0]);
            }
            Expression negated;
            foreach (BooleanConstraint bc in bcRight.GetArgs)
            {
                if (bc.GetAtom.Elements.Count != 1)
                    throw new Exception("Unexpected use of clause class");
                negated = bc.GetAtom.Elements[0].Clone() as Expression;
                negated.Negate();
                expressions.Add(negated);
            }
            Formula formula = new Formula();
            Expression differentiated;
            int lambdaCount = 0;
            int lambdaIndex = GetAndUpdateLambdaIndex();
            Range genRange = new Range(0, bitLimits.MaxGenLambda);
            Range soleRange = new Range(1, bitLimits.MaxSoleLambda);
            // The sum is lambda0 + sum of lambda_k * e_k, with lambda0 in [1, MaxSoleLambda] and
            // each lambda_k in [0, MaxGenLambda]. Every collected coefficient must be zero, so the
            // combination equals -lambda0 < 0, which contradicts all e_k >= 0 holding. Two left
            // atoms and one right atom use z<n>_0 to z<n>_3.
            Expression farkasExp = new Expression(getNewLambda(formula, soleRange, lambdaIndex, lambdaCount++));
            foreach (Expression exp in expressions)
            {
                differentiated = getDifferentiatedExpression(exp);
                differentiated.MultiplyInto(getNewLambda(formula, genRange, lambdaIndex, lambdaCount++));
                farkasExp.Add(differentiated);
            }
            foreach (Term t in farkasExp.Terms)
                formula.addSatClause(new Clause(t.Coefficient.getExpressionFromUnknown(), Clause.ClauseType.Equality));
            return formula;
        }

        /// <summary>
        /// Moves unknowns back from term variables into coefficients: variables whose names start
        /// with '_' stay as program variables, and every other variable is multiplied into the
        /// coefficient. A term over c2 and _x becomes coefficient c2 on _x. Constant terms pass
        /// through unchanged.
        /// </summary>
        private Expression getDifferentiatedExpression(Expression exp)
        {
            Expression copy = exp.Clone() as Expression;
            List<Term> terms = new List<Term>();
            List<Variable> programVars;
            foreach (Term t in copy.Terms)
                if (t.IsConstantTerm)
                    terms.Add(t);
                else
                {
                    programVars = new List<Variable>();
                    foreach (Variable v in t.GetVariables)
                        if (v.ToString()[0] == '_')
                            programVars.Add(v);
                        else
                            t.Coefficient = t.Coefficient.MultiplyWith(new Coefficient(v));
                    t.SetVariables(programVars);
                    terms.Add(t);
                }
            Expression result = new Expression(terms);
            result.sanitizeTerms();
            return result;
        }

        /// <summary>
        /// Registers the new multiplier's range with Add, so the name must be new; the group index
        /// from GetAndUpdateLambdaIndex plus the running count keeps it unique. The returned term
        /// has no variables.
        /// </summary>
        private Term getNewLambda(Formula formula, Range range, int lIndex, int lCount)
        {
            Variable lambda = ExpressionFactory.GetInstance().GetVariable(getExistentialName(lIndex, lCount)) as Variable;
            formula.RangeConstraints.Add(lambda, range);
            return new Term(new Coefficient(lambda), null);
        }

        /// <summary>
        /// Only and/or trees are accepted, since not and implies throw. A bare atom is wrapped in a
        /// one-argument and before conversion.
        /// </summary>
        private BooleanConstraint normalize(BooleanConstraint bc, string type)
        {
            BooleanConstraint andOr = onlyConjunctsAndDisjuncts(bc);
            if (andOr.IsAtomic)
                andOr = new BooleanConstraint(BooleanConstraint.Operator.and, andOr);
            switch (type)
            {
                case "CNF":
                    return normalizeToCNF(andOr);
                case "DNF":
                    return normalizeToDNF(andOr);
                default:
                    throw new Exception("Invalid conversion string");
            }
        }

        private BooleanConstraint normalizeToCNF(BooleanConstraint bc)
        {
            BooleanConstraint.Operator outer = BooleanConstraint.Operator.and;
            BooleanConstraint.Operator inner = BooleanConstraint.Operator.or;
            return doNormalize(bc, outer, inner);
        }

        private BooleanConstraint normalizeToDNF(BooleanConstraint bc)
        {
            BooleanConstraint.Operator outer = BooleanConstraint.Operator.or;
            BooleanConstraint.Operator inner = BooleanConstraint.Operator.and;
            return doNormalize(bc, outer, inner);
        }

        /// <summary>
        /// Converts recursively into OPERATOR-of-NEG_OPER form. An OPERATOR node keeps its
        /// normalized children, wrapping atoms in one-argument NEG_OPER nodes. A NEG_OPER node
        /// distributes: every combination the enumerator yields from its children's argument lists
        /// becomes a NEG_OPER node under a new OPERATOR. For CNF, (a and b) or c becomes (a or c)
        /// and (b or c) when the enumerator yields one pick per list.
        /// </summary>
        private BooleanConstraint doNormalize(BooleanConstraint bc, BooleanConstraint.Operator OPERATOR, BooleanConstraint.Operator NEG_OPER)
        {
            if (bc.IsAtomic)
                return bc;

            BooleanConstraint result;
            BooleanConstraint flat = removeRedundantConnectors(bc);
            List<BooleanConstraint> normalizedArgs = new List<BooleanConstraint>();
            List<BooleanConstraint> newArgs;
            List<BooleanConstraint[]> argLists;
            AllPossibleEnumerator<BooleanConstraint> iter;
            foreach (BooleanConstraint arg in flat.GetArgs)
            {
                normalizedArgs.Add(doNormalize(arg, OPERATOR, NEG_OPER));
            }
            if (flat.GetOp == OPERATOR)
            {
                newArgs = new List<BooleanConstraint>();
                foreach (BooleanConstraint arg in normalizedArgs)
                {
                    if (arg.IsAtomic)
                        newArgs.Add(new BooleanConstraint(NEG_OPER, new BooleanConstraint(arg.GetAtom)));
                    else
                        newArgs.Add(arg);
                }
                result = new BooleanConstraint(OPERATOR, newArgs);
            }
            else
            {
                argLists = new List<BooleanConstraint[]>();
                foreach (BooleanConstraint arg in normalizedArgs)
                {
                    if (arg.IsAtomic)
                        argLists.Add(new BooleanConstraint[] { new BooleanConstraint(arg.GetAtom) });
                    else
                    {
                        if (arg.GetOp != OPERATOR)
                            throw new Exception("normalizeToCNF did not do its job");
                        argLists.Add(arg.GetArgs.ToArray());
                    }
                }
                iter = new AllPossibleEnumerator<BooleanConstraint>(argLists);
                newArgs = new List<BooleanConstraint>();
                foreach (List<BooleanConstraint> combination in iter)
                {
                    newArgs.Add(new BooleanConstraint(NEG_OPER, combination));
                }
                result = new BooleanConstraint(OPERATOR, newArgs);
            }
            return removeRedundantConnectors(result);
        }

        /// <summary>
        /// Flattens children that use the same operator as their parent: and(a, and(b, c)) becomes
        /// and(a, b, c). Atoms are returned as they are.
        /// </summary>
        private BooleanConstraint removeRedundantConnectors(BooleanConstraint bc)
        {
            if (bc.IsAtomic)
                return bc;

            BooleanConstraint.Operator op = bc.GetOp;
            List<BooleanConstraint> args = new List<BooleanConstraint>();
            BooleanConstraint flatArg;
            foreach (BooleanConstraint x in bc.GetArgs)
            {
                flatArg = removeRedundantConnectors(x);
                if (flatArg.IsAtomic || flatArg.GetOp != op)
                    args.Add(flatArg);
                else
                {
                    foreach (BooleanConstraint y in flatArg.GetArgs)
                        args.Add(y);
                }
            }
            return new BooleanConstraint(op, args);
        }

        /// <summary>
        /// Rebuilds the tree, throwing if a not or implies node occurs anywhere; it does not
        /// rewrite such nodes away.
        /// </summary>
        private BooleanConstraint onlyConjunctsAndDisjuncts(BooleanConstraint bc)
        {
            if (bc.IsAtomic)
                return bc;

            List<BooleanConstraint> args = new List<BooleanConstraint>();
            BooleanConstraint.Operator op = bc.GetOp;
            if (op == BooleanConstraint.Operator.not || op == BooleanConstraint.Operator.implies)
                throw new Exception("Implies and Not are not supposed to be here right now");
            foreach (BooleanConstraint x in bc.GetArgs)
                args.Add(onlyConjunctsAndDisjuncts(x));
            return new BooleanConstraint(op, args);
        }

        /// <summary>
        /// Renames every variable of the invariant's templates under a fresh offset, then bounds
        /// both each original and its copy to plus or minus MaxPrgVarLim in the formula unless they
        /// already have a range.
        /// </summary>
        private Dictionary<Variable, Variable> doAlphaRename(Formula formula, QuantifiedInvariant disj)
        {
            Dictionary<Variable, Variable> renameMap = renamedVarInDisjunct(disj);
            Range programVarRange = new Range(-bitLimits.MaxPrgVarLim, bitLimits.MaxPrgVarLim);
            foreach (Variable v in renameMap.Keys)
            {
                if (!formula.RangeConstraints.ContainsKey(v))
                    formula.RangeConstraints.Add(v, programVarRange);
                if (!formula.RangeConstraints.ContainsKey(renameMap[v]))
                    formula.RangeConstraints.Add(renameMap[v], programVarRange);
            }
            return renameMap;
        }

        private Dictionary<Variable, Variable> renamedVarInDisjunct(QuantifiedInvariant disj)
        {
            List<Variable> vars = new List<Variable>();
            TypedDisjunct td;
            foreach (DisjunctElement d in disj.GetInvariantObject())
            {
                td = (TypedDisjunct)d;
                foreach (BaseElement be in td.getTemplatesForUnknown())
                    vars.AddRange(be.VariablesReferenced);
            }
            return renameVars(vars);
        }

        /// <summary>
        /// Writes prefix.raw with four numbered sections: the sat conjunctions with their flags,
        /// the sat templates, then the same two for unsat. A line reads like ' [00](True): ...'.
        /// </summary>
        private void dumpRawConstraints(string prefix, Pair<List<Pair<bool, CompositeDomain>>, List<BaseElement>> satSet, Pair<List<Pair<bool, CompositeDomain>>, List<BaseElement>> unsatSet)
        {
            string fileName_raw = prefix + "." + rawSuffix;
            List<string> output = new List<string>();
            List<bool> types;
            List<CompositeDomain> constraints;
            splitListOfPairs(satSet.L, out constraints, out types);
            numberedPrint(output, constraints, types, "SAT Constraints:");
            numberedPrint<BaseElement, bool>(output, satSet.R, null, "SAT Unknowns:");
            splitListOfPairs(unsatSet.L, out constraints, out types);
            numberedPrint(output, constraints, types, "UNSAT Constraints:");
            numberedPrint<BaseElement, bool>(output, unsatSet.R, null, "UNSAT Unknowns:");
            writeToFile(fileName_raw, output.ToArray());
        }

        /// <summary>
        /// Note the generic order: out t collects the right components and out s the left, so for
        /// (flag, conjunction) pairs t gets the conjunctions and s the flags.
        /// </summary>
        private void splitListOfPairs<T, S>(List<Pair<S, T>> list, out List<T> t, out List<S> s)
        {
            t = new List<T>();
            s = new List<S>();
            foreach (Pair<S, T> x in list)
            {
                t.Add(x.R);
                s.Add(x.L);
            }
        }

        /// <summary>
        /// The index is zero-padded to two digits ([00], [01], ...). When a type list is given,
        /// each element's type is looked up through IndexOf(elem).
        /// </summary>
        private void numberedPrint<T, TT>(List<string> output, List<T> elems, List<TT> elemsType, string header)
        {
            int index = 0;
            output.Add(header);
            foreach (T elem in elems)
            {
                if (elemsType != null)
                    output.Add(" [" + index.ToString("00") + "](" + elemsType[elems.IndexOf(elem)] + "): " + elem);
                else
                    output.Add(" [" + index.ToString("00") + "]: " + elem);
                index++;
            }
        }

        /// <summary>
        /// Joins key, keyValDelim and value, with fieldDelim between entries. A null dictionary
        /// gives null, and an empty one gives an empty string.
        /// </summary>
        private string DictionaryToStr<K, V>(Dictionary<K, V> dict, string keyValDelim, string fieldDelim)
        {
            string str = "";
            if (dict == null)
                return null;
            foreach (K key in dict.Keys)
                str = str + (str == "" ? "" : fieldDelim) + key + keyValDelim + dict[key];
            return str;
        }
        #endregion
        #endregion

        /// <summary>
        /// Values double as indexes into outByCat in generateSatisfyingAssignment. Null is the
        /// state before any header appears, and its slot there is null.
        /// </summary>
        private enum Z3OutCategories
        {
            BooleanAssignments = 0,
            Partitions = 1,
            FunctionInterpretations = 2,
            Null = 3,
        }
    }

}
