/*
 * Two lazily created singletons supply the building blocks of expressions. OperatorsFactory holds
 * one shared instance of every built-in operator, plus user-defined operators keyed by symbol, and
 * groups them into category lists. ExpressionFactory interns terms: constants, variables,
 * versioned variables and unknowns are stored in dictionaries keyed by value or name. Compound
 * expressions with one to three arguments are cached per operator, so repeated requests return the
 * same object. Every dictionary access in ExpressionFactory runs under a lock on the factory.
 * Pair, PairOne, Tuple and Four are containers with value equality, and Pair and Tuple serve as
 * cache keys for compound expressions.
 */
using System;
using System.Collections.Generic;

namespace BELRETIX.Belrifen.ProgramDS
{
    public class OperatorsFactory
    {
        // Operators
        private Dictionary<string, Operator> UserDefined;
        /// <summary>
        /// Each built-in operator exists once and is handed out through the properties below.
        /// ExpressionFactory keys its per-operator caches on these objects, and returning the same
        /// instance every time keeps repeated requests on the same cache entry.
        /// </summary>
        private EqualsOperator equalsOp = new EqualsOperator();
        private NotEqualsOperator notEqualsOp = new NotEqualsOperator();
        private LessThanOperator lessThanOp = new LessThanOperator();
        private LessThanEqualsOperator lessThanEqualsOp = new LessThanEqualsOperator();
        private GreaterThanOperator greaterThanOp = new GreaterThanOperator();
        private GreaterThanEqualsOperator greaterThanEqualsOp = new GreaterThanEqualsOperator();
        private UnsignedLessThanOperator uLessThanOp = new UnsignedLessThanOperator();
        private UnsignedLessThanEqualsOperator uLessThanEqualsOp = new UnsignedLessThanEqualsOperator();
        private UnsignedGreaterThanOperator uGreaterThanOp = new UnsignedGreaterThanOperator();
        private UnsignedGreaterThanEqualsOperator uGreaterThanEqualsOp = new UnsignedGreaterThanEqualsOperator();

        private AdditionOperator addOp = new AdditionOperator();
        private SubtractOperator subOp = new SubtractOperator();
        private MultiplyOperator mulOp = new MultiplyOperator();
        private DivideOperator divOp = new DivideOperator();
        private RemainderOperator remOp = new RemainderOperator();
        private TernaryOperator ternaryOp = new TernaryOperator();
        private SkolemOperator sklOp = new SkolemOperator();
        private SkolemOperator1 skl1Op = new SkolemOperator1();
        private SkolemOperator2 skl2Op = new SkolemOperator2();
        private MinOperator minOp = new MinOperator();
        private MaxOperator maxOp = new MaxOperator();

        private NegationOperator negOp = new NegationOperator();
        private AndOperator andOp = new AndOperator();
        private OrOperator orOp = new OrOperator();
        private ImpliesOperator impliesOp = new ImpliesOperator();
        private IffOperator iffOp = new IffOperator();

        private BitwiseAndOperator bAndOp = new BitwiseAndOperator();
        private BitwiseOrOperator bOrOp = new BitwiseOrOperator();
        private BitwiseXorOperator bXorOp = new BitwiseXorOperator();
        private BitwiseComplementOperator bCompOp = new BitwiseComplementOperator();
        
        private PointerDereferenceOperator pointerDerefOp = new PointerDereferenceOperator();
        private AddressOfOperator addressOfOp = new AddressOfOperator();
        private ArrayAccessOperator arrAccessOp = new ArrayAccessOperator();
        private FieldAccessOperator fieldAccessOp = new FieldAccessOperator();
        private ArrayReadOperator arrayReadOp = new ArrayReadOperator();
        private ArrayWriteOperator arrayWriteOp = new ArrayWriteOperator();
        private ReachabilityOperator reachOp = new ReachabilityOperator();
        private NotReachabilityOperator notReachOp = new NotReachabilityOperator();
        private StepReachabilityOperator stepReachOp = new StepReachabilityOperator();
        private TernaryReachOperator ternaryReachOp = new TernaryReachOperator();

        private UniversalOperator universalOp = new UniversalOperator();
        private ExistentialOperator existentialOp = new ExistentialOperator();
        private QuantificationPatternOperator patternOp = new QuantificationPatternOperator();

        /// <summary>
        /// Private, so GetInstance is the only way to obtain a factory.
        /// </summary>
        private OperatorsFactory()
        {
            UserDefined = new Dictionary<string, Operator>();
        }

        private static OperatorsFactory factoryInstance = null;
        public static OperatorsFactory GetInstance()
        {
            // Created on the first call and reused afterwards, so every caller gets the same
            // operator instances.
            if (factoryInstance == null)
                factoryInstance = new OperatorsFactory();
            return factoryInstance;
        }
        /// <summary>
        /// The first call for a symbol fixes its argument count: a later call with the same name
        /// but another argsCount returns the existing operator unchanged. Example: UserDefOp("f",
        /// 2) then UserDefOp("f", 3) both return the two-argument f.
        /// </summary>
        public Operator UserDefOp(string symName, int argsCount)
        {
            if (!UserDefined.ContainsKey(symName))
                UserDefined.Add(symName, new UserDefOperator(symName, argsCount));
            return UserDefined[symName];
        }
        /// <summary>
        /// Returns a new list on each call, so callers can change it without touching the registry.
        /// </summary>
        public List<Operator> GetAllUserDefinedOperators()
        {
            List<Operator> res = new List<Operator>();
            foreach (ArithmeticUFS v in UserDefined.Values)
                res.Add(v);
            return res;
        }

        #region Relational operators
        public Operator EqualsOp { get { return equalsOp; } }
        public Operator NotEqualsOp { get { return notEqualsOp; } }
        public Operator LessThanOp { get { return lessThanOp; } }
        public Operator LessEqualsOp { get { return lessThanEqualsOp; } }
        public Operator GreaterThanOp { get { return greaterThanOp; } }
        public Operator GreaterEqualsOp { get { return greaterThanEqualsOp; } }
        public Operator UnsignedLessThanOp { get { return uLessThanOp; } }
        public Operator UnsignedLessEqualsOp { get { return uLessThanEqualsOp; } }
        public Operator UnsignedGreaterThanOp { get { return uGreaterThanOp; } }
        public Operator UnsignedGreaterEqualsOp { get { return uGreaterThanEqualsOp; } }
        /// <summary>
        /// Ten relational operators, the signed comparisons followed by their unsigned
        /// counterparts; a fresh list is built on each call.
        /// </summary>
        public List<Operator> GetAllRelationalOperators()
        {
            Operator[] res = {
                                 equalsOp,
                                 notEqualsOp,
                                 lessThanOp,
                                 lessThanEqualsOp,
                                 greaterThanOp,
                                 greaterThanEqualsOp,
                                 uLessThanOp,
                                 uLessThanEqualsOp, 
                                 uGreaterThanOp,
                                 uGreaterThanEqualsOp
                             };
            return new List<Operator>(res);
        }

        #endregion // Relational Operators

        #region Arithmetic Operators
        public Operator AddOp { get { return addOp; } }
        public Operator SubOp { get { return subOp; } }
        public Operator MulOp { get { return mulOp; } }
        public Operator DivOp { get { return divOp; } }
        public Operator RemOp { get { return remOp; } }
        public Operator TernaryOp { get { return ternaryOp; } }

        #region Arithmetic Uninterpreted Function Signs
        public Operator SkolemOp { get { return sklOp; } }
        public Operator Skolem1Op { get { return skl1Op; } }
        public Operator Skolem2Op { get { return skl2Op; } }
        public Operator MinOp { get { return minOp; } }
        public Operator MaxOp { get { return maxOp; } }
        /// <summary>
        /// The five uninterpreted function signs. GetAllArithmeticOperators repeats them after the
        /// six interpreted arithmetic operators, so both lists hold the same instances.
        /// </summary>
        public List<Operator> GetAllArithmeticUFSOperators()
        {
            Operator[] res = { 
                                 sklOp,
                                 skl1Op,
                                 skl2Op,
                                 minOp,
                                 maxOp
                             };
            return new List<Operator>(res);
        }
        #endregion // Arithmetic Uninterpreted Function Signs
        public List<Operator> GetAllArithmeticOperators()
        {
            Operator[] res = {
                                addOp,
                                subOp,
                                mulOp,
                                divOp,
                                remOp,
                                ternaryOp,

                                sklOp,
                                skl1Op,
                                skl2Op,
                                minOp,
                                maxOp
                             };
            return new List<Operator>(res);
        }
        #endregion // Arithmetic Operators

        #region Conjunctive Operators
        public Operator NegOp { get { return negOp; } }
        public Operator AndOp { get { return andOp; } }
        public Operator OrOp { get { return orOp; } }
        public Operator ImpliesOp { get { return impliesOp; } }
        public Operator IffOp { get { return iffOp; } }
        /// <summary>
        /// Only negation, AND and OR are listed. ImpliesOp and IffOp are reachable through their
        /// properties but do not appear here or in GetAllOperators.
        /// </summary>
        public List<Operator> GetAllBooleanOperators()
        {
            Operator[] res = {
                                negOp,
                                andOp,
                                orOp
                             };
            return new List<Operator>(res);
        }

        #endregion // Conjunctive Operators

        #region Bit Vector Operators
        public Operator BandOp { get { return bAndOp; } }
        public Operator BorOp { get { return bOrOp; } }
        public Operator BxorOp { get { return bXorOp; } }
        public Operator BcompOp { get { return bCompOp; } }
        public List<Operator> GetAllBitwiseOperators()
        {
            Operator[] res = {
                                bAndOp,
                                bOrOp,
                                bXorOp,
                                bCompOp,
                             };
            return new List<Operator>(res);
        }

        #endregion // Bit Vector Operators

        #region Memory Operators
        public Operator PointerDerefOp { get { return pointerDerefOp; } }
        public Operator AddrOfOp { get { return addressOfOp; } }
        public Operator ArrayAccessOp { get { return arrAccessOp; } }
        public Operator FieldAccessOp { get { return fieldAccessOp; } }
        public Operator ArrayReadOp { get { return arrayReadOp; } }
        public Operator ArrayWriteOp { get { return arrayWriteOp; } }
        public Operator ReachOp { get { return reachOp; } }
        public Operator NotReachOp { get { return notReachOp; } }
        public Operator StepReachOp { get { return stepReachOp; } }
        public Operator TernaryReachOp { get { return ternaryReachOp; } }
        /// <summary>
        /// Five operators are listed: dereference, address-of, array access, field access and
        /// reachability. Select, update and the other reachability operators are available only
        /// through their properties.
        /// </summary>
        public List<Operator> GetAllMemoryAccessOperators()
        {
            Operator[] res = {
                                pointerDerefOp,
                                addressOfOp,
                                arrAccessOp,
                                fieldAccessOp,
                                reachOp
                             };
            return new List<Operator>(res);
        }

        #endregion // Memory Operators

        #region Quantification operators

        public Operator UniversalOp { get { return universalOp; } }
        public Operator ExistentialOp { get { return existentialOp; } }
        public Operator QuantPatternOp { get { return patternOp; } }

        /// <summary>
        /// Includes the pattern operator alongside the two quantifiers.
        /// </summary>
        public List<Operator> GetAllQuantificationOperators()
        {
            Operator[] res = {
                                 universalOp,
                                 existentialOp,
                                 patternOp
                             };
            return new List<Operator>(res);
        }

        #endregion // Quantification operators
        /// <summary>
        /// Concatenates the category lists in a fixed order: relational, arithmetic, boolean,
        /// bitwise, memory, quantification. User-defined operators are not included. Each category
        /// list is rebuilt, so every call returns a new list.
        /// </summary>
        public List<Operator> GetAllOperators()
        {
            List<Operator> res = new List<Operator>();
            res.AddRange(GetAllRelationalOperators());
            res.AddRange(GetAllArithmeticOperators());
            res.AddRange(GetAllBooleanOperators());
            res.AddRange(GetAllBitwiseOperators());
            res.AddRange(GetAllMemoryAccessOperators());
            res.AddRange(GetAllQuantificationOperators());
            return res;
        }

    }

    /// <summary>
    /// Mutable pair with value equality. ExpressionFactory uses it as the key for two-argument
    /// compound expressions, so its Equals and GetHashCode decide when two requests share one
    /// cached node.
    /// </summary>
    public class Pair<T, S>
    {
        T l;
        S r;
        public T L { get { return l; } set { l = value; } }
        public S R { get { return r; } set { r = value; } }
        public Pair(T left, S right)
        {
            l = left;
            r = right;
        }
        public override string ToString()
        {
            return "(" + L.ToString() + "," + R.ToString() + ")";
        }
        /// <summary>
        /// Equality first requires the exact same runtime type, so a PairOne never equals a Pair
        /// with the same members. It then compares both members with their own Equals.
        /// </summary>
        public override bool Equals(Object obj)
        {
            // If parameter is null return false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            Pair<T, S> p = obj as Pair<T, S>;

            // Return true if the fields match:
            return L.Equals(p.L) && R.Equals(p.R);
        }

        /// <summary>
        /// XOR of the member hashes is symmetric: (a,b) and (b,a) hash alike and are told apart by
        /// Equals. A pair whose two members hash the same, such as (x,x), hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return L.GetHashCode() ^ R.GetHashCode();
        }

    }

    /// <summary>
    /// Pair whose two members share one type; only the printed form differs, using " : " as the
    /// separator.
    /// </summary>
    public class PairOne<T> : Pair<T, T>
    {
        public PairOne(T left, T right) : base(left, right) { }
        public override string ToString()
        {
            return "(" + L.ToString() + " : " + R.ToString() + ")";
        }
        public override bool Equals(Object obj)
        {
            // If parameter is null return false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            PairOne<T> p = obj as PairOne<T>;

            // Return true if the fields match:
            return L.Equals(p.L) && R.Equals(p.R);
        }

        public override int GetHashCode()
        {
            return L.GetHashCode() ^ R.GetHashCode();
        }
    }

    /// <summary>
    /// Three-element container built on nested pairs: First and Second sit in the inner pair and
    /// Third in the outer one. ExpressionFactory uses it as the cache key for three-argument
    /// compound expressions.
    /// </summary>
    public class Tuple<A, B, C>
    {
        Pair<Pair<A, B>, C> tuple;
        public A First { get { return tuple.L.L; } }
        public B Second { get { return tuple.L.R; } }
        public C Third { get { return tuple.R; } }
        public Tuple(A a, B b, C c)
        {
            tuple = new Pair<Pair<A, B>, C>(new Pair<A, B>(a, b), c);
        }
        public override string ToString()
        {
            return "(" + First.ToString() + "," + Second.ToString() + "," + Third.ToString() + ")";
        }

        /// <summary>
        /// Compares element by element after an exact runtime type check, like Pair.Equals.
        /// </summary>
        public override bool Equals(Object obj)
        {
            // If parameter is null return false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            Tuple<A, B, C> p = obj as Tuple<A, B, C>;

            // Return true if the fields match:
            return First.Equals(p.First) && Second.Equals(p.Second) && Third.Equals(p.Third);
        }

        public override int GetHashCode()
        {
            return First.GetHashCode() ^ Second.GetHashCode() ^ Third.GetHashCode();
        }
    }

    /// <summary>
    /// Four-element container nested one level deeper than Tuple, shaped ((a,b),c),d.
    /// </summary>
    public class Four<A, B, C, D>
    {
        Pair<Pair<Pair<A, B>, C>, D> tuple;
        public A First { get { return tuple.L.L.L; } }
        public B Second { get { return tuple.L.L.R; } }
        public C Third { get { return tuple.L.R; } }
        public D Fourth { get { return tuple.R; } }
        public Four(A a, B b, C c, D d)
        {
            tuple = new Pair<Pair<Pair<A, B>, C>, D>(new Pair<Pair<A, B>, C>(new Pair<A, B>(a, b), c), d);
        }
        public override string ToString()
        {
            return "(" + First.ToString() + "," + Second.ToString() + "," + Third.ToString() + "," + Fourth.ToString() + ")";
        }

        public override bool Equals(Object obj)
        {
            // If parameter is null return false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            Four<A, B, C, D> p = obj as Four<A, B, C, D>;

            // Return true if the fields match:
            return First.Equals(p.First) && Second.Equals(p.Second) && Third.Equals(p.Third) && Fourth.Equals(p.Fourth);
        }

        /// <summary>
        /// The hash is the XOR of all four element hashes, so permutations of the same elements
        /// collide and are separated by Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return First.GetHashCode() ^ Second.GetHashCode() ^ Third.GetHashCode() ^ Fourth.GetHashCode();
        }
    }

    public class ExpressionFactory
    {
        /// <summary>
        /// Shares the singleton operator factory, so operators obtained through Operators are the
        /// same instances used as cache keys.
        /// </summary>
        OperatorsFactory operatorsFactory = OperatorsFactory.GetInstance();
        public OperatorsFactory Operators { get { return operatorsFactory; } }

        private static ExpressionFactory factoryInstance = null;
        /// <summary>
        /// Created on the first call and reused afterwards, so all callers share the same interning
        /// tables.
        /// </summary>
        public static ExpressionFactory GetInstance()
        {
            if (factoryInstance == null)
                factoryInstance = new ExpressionFactory();
            return factoryInstance;
        }

        /// <summary>
        /// Prefix of names made by GetFreshVariable, followed by a number, e.g. "fv-7".
        /// </summary>
        public const string FreshVariablePrefix = "fv-";

        /// <summary>
        /// Interning tables: each maps a value or name to the single Expr created for it.
        /// </summary>
        Dictionary<int, ConstantExpr<int>> mapOfConstInts;
        Dictionary<bool, ConstantExpr<bool>> mapOfConstBools;
        Dictionary<string, ConstantExpr<string>> mapOfConstStrings;
        Dictionary<string, Variable> mapForVariables;
        Dictionary<string, VersionedVar> mapForVersionedVariables;
        Dictionary<string, Unknown> mapForUnknowns;

        private ExpressionFactory()
        {
            mapOfConstBools = new Dictionary<bool, ConstantExpr<bool>>();
            mapOfConstInts = new Dictionary<int, ConstantExpr<int>>();
            mapOfConstStrings = new Dictionary<string, ConstantExpr<string>>();
            mapForVariables = new Dictionary<string, Variable>();
            mapForVersionedVariables = new Dictionary<string, VersionedVar>();
            mapForUnknowns = new Dictionary<string, Unknown>();
        }
        /// <summary>
        /// Returns the cached constant for val, or creates and stores one. Callers already hold the
        /// lock; Monitor locks are re-entrant, so taking it again here does not block.
        /// </summary>
        private Expr GetConstant<T>(T val, Dictionary<T, ConstantExpr<T>> dict)
        {
            lock (this)
            {
                if (!dict.ContainsKey(val))
                    dict[val] = new ConstantExpr<T>(val);
                return dict[val];
            }
        }

        public Expr GetConstant(bool val)
        {
            lock (this)
            {
                return GetConstant(val, mapOfConstBools);
            }
        }
        public Expr GetConstant(int val)
        {
            lock (this)
            {
                return GetConstant(val, mapOfConstInts);
            }
        }
        /// <summary>
        /// Leading and trailing whitespace is trimmed before lookup, so " x " and "x" yield the
        /// same constant. val must not be null, because Trim is called on it.
        /// </summary>
        public Expr GetConstant(string val)
        {
            lock (this)
            {
                return GetConstant(val.Trim(), mapOfConstStrings);
            }
        }

        /// <summary>
        /// The same name returns the same Variable object; names are compared with default,
        /// case-sensitive string equality.
        /// </summary>
        public Expr GetVariable(string name)
        {
            lock (this)
            {
                if (!mapForVariables.ContainsKey(name))
                    mapForVariables[name] = new Variable(name);
                return mapForVariables[name];
            }
        }

        /// <summary>
        /// The appended number is the current count of registered variables. Example: with 3
        /// variables stored the name is "fv-3"; adding it raises the count to 4, so the next call
        /// yields "fv-4". If a variable of that name is already registered, it is returned and the
        /// count does not grow.
        /// </summary>
        public Expr GetFreshVariable()
        {
            lock (this)
            {
                string freshVariableName = FreshVariablePrefix + mapForVariables.Count;
                if (!mapForVariables.ContainsKey(freshVariableName))
                    mapForVariables[freshVariableName] = new Variable(freshVariableName);
                return mapForVariables[freshVariableName];
            }
        }

        /// <summary>
        /// The key joins name and version with a colon, e.g. ("x", 2) gives "x:2"; the VersionedVar
        /// keeps name and version separately.
        /// </summary>
        public Expr GetVersionedVariable(string name, int version)
        {
            lock (this)
            {
                string versionedName = name + ":" + version;
                if (!mapForVersionedVariables.ContainsKey(versionedName))
                    mapForVersionedVariables[versionedName] = new VersionedVar(name, version);
                return mapForVersionedVariables[versionedName];
            }
        }

        /// <summary>
        /// Unversioned form: stored under "name:[]" and created with version -1.
        /// </summary>
        public Expr GetVersionedVariable(string name)
        {
            lock (this)
            {
                string versionedName = name + ":[]";
                if (!mapForVersionedVariables.ContainsKey(versionedName))
                    mapForVersionedVariables[versionedName] = new VersionedVar(name, -1);
                return mapForVersionedVariables[versionedName];
            }
        }

        /// <summary>
        /// These convenience overloads wrap the arguments in a list and go through the caching path
        /// below.
        /// </summary>
        public Expr GetCompoundExpr(Operator op, Expr arg1)
        {
            List<Expr> args = new List<Expr>();
            args.Add(arg1);
            return GetCompoundExpr(op, args);
        }
        public Expr GetCompoundExpr(Operator op, Expr arg1, Expr arg2)
        {
            List<Expr> args = new List<Expr>();
            args.Add(arg1);
            args.Add(arg2);
            return GetCompoundExpr(op, args);
        }
        public Expr GetCompoundExpr(Operator op, Expr arg1, Expr arg2, Expr arg3)
        {
            List<Expr> args = new List<Expr>();
            args.Add(arg1);
            args.Add(arg2);
            args.Add(arg3);
            return GetCompoundExpr(op, args);
        }

        /// <summary>
        /// Caches of compound expressions per operator, keyed by the single argument, a Pair or a
        /// Tuple of arguments.
        /// </summary>
        Dictionary<Operator, Dictionary<Expr, Expr>> singlesCE = new Dictionary<Operator, Dictionary<Expr, Expr>>();
        Dictionary<Operator, Dictionary<Pair<Expr, Expr>, Expr>> binaryCE = new Dictionary<Operator, Dictionary<Pair<Expr, Expr>, Expr>>();
        Dictionary<Operator, Dictionary<Tuple<Expr, Expr, Expr>, Expr>> ternaryCE = new Dictionary<Operator, Dictionary<Tuple<Expr, Expr, Expr>, Expr>>();
        Dictionary<Operator, Dictionary<List<Expr>, Expr>> naryCE = new Dictionary<Operator, Dictionary<List<Expr>, Expr>>();

        /// <summary>
        /// Counts from 1 to 3 are looked up in the matching cache. Any other count, including 0 or
        /// 4 and more, calls the operator directly, so a new node is made each time. Arity errors
        /// from the operator surface as ArgumentException.
        /// </summary>
        public Expr GetCompoundExpr(Operator op, List<Expr> arguments)
        {
            lock (this)
            {
                switch (arguments.Count)
                { 
                    case 1:
                        return findExpression<Expr>(ref singlesCE, op, arguments[0], arguments);
                    case 2:
                        Pair<Expr, Expr> pair = new Pair<Expr, Expr>(arguments[0], arguments[1]);
                        return findExpression<Pair<Expr, Expr>>(ref binaryCE, op, pair, arguments);
                    case 3:
                        Tuple<Expr, Expr, Expr> tuple = new Tuple<Expr, Expr, Expr>(arguments[0], arguments[1], arguments[2]);
                        return findExpression<Tuple<Expr, Expr, Expr>>(ref ternaryCE, op, tuple, arguments);
                    default:
                        return op.GetCompoundExpr(arguments);
                }
            }
        }

        /// <summary>
        /// On a miss the operator builds the node and it is stored; if the operator throws, nothing
        /// is stored. On a hit the operator is not called again, so its arity check runs only on
        /// first construction. Keys are compared with the Equals and GetHashCode of their type.
        /// </summary>
        private Expr findExpression<T>(ref Dictionary<Operator, Dictionary<T, Expr>> map, Operator op, T arg, List<Expr> allArgs)
        {
            if (!map.ContainsKey(op))
                map.Add(op, new Dictionary<T, Expr>());
            Dictionary<T, Expr> dict_op = map[op];
            if (dict_op.ContainsKey(arg))
                return dict_op[arg];
            else
            {
                Expr res = op.GetCompoundExpr(allArgs);
                dict_op[arg] = res;
                return res;
            }
        }

        /// <summary>
        /// Versioned unknowns need version &gt;= 0, and -1 is used by the unversioned overloads.
        /// The key is "U" + id + ":" + version, e.g. id 4 and version 1 give "U4:1".
        /// </summary>
        public Expr GetUnknownExpression(int id, int version)
        {
            if (version < 0)
                throw new Exception("Valid versions >= 0");
            lock (this)
            {
                string name = "U" + id + ":" + version;
                if (!mapForUnknowns.ContainsKey(name))
                    mapForUnknowns[name] = new UnknownExpression(id, version);
                return mapForUnknowns[name];
            }
        }
        /// <summary>
        /// Shares mapForUnknowns and the key format with GetUnknownExpression. For a given id and
        /// version, whichever method runs first decides whether both return an UnknownExpression or
        /// an UnknownRelationalExpression.
        /// </summary>
        public Expr GetUnknownPredicate(int id, int version)
        {
            if (version < 0)
                throw new Exception("Valid versions >= 0");
            lock (this)
            {
                string name = "U" + id + ":" + version;
                if (!mapForUnknowns.ContainsKey(name))
                    mapForUnknowns[name] = new UnknownRelationalExpression(id, version);
                return mapForUnknowns[name];
            }
        }

        /// <summary>
        /// Unversioned unknown: stored under "U" + id + ":[]" and created with version -1.
        /// </summary>
        public Expr GetUnknownExpression(int id)
        {
            lock (this)
            {
                string name = "U" + id + ":[]";
                if (!mapForUnknowns.ContainsKey(name))
                    mapForUnknowns[name] = new UnknownExpression(id, -1);
                return mapForUnknowns[name];
            }
        }

        public Expr GetUnknownPredicate(int id)
        {
            lock (this)
            {
                string name = "U" + id + ":[]";
                if (!mapForUnknowns.ContainsKey(name))
                    mapForUnknowns[name] = new UnknownRelationalExpression(id, -1);
                return mapForUnknowns[name];
            }
        }
    }
    /// <summary>
    /// Constant node; ExpressionFactory.GetConstant keeps one instance per distinct value.
    /// </summary>
    [Serializable]
    public class ConstantExpr<T> : Expr
    {
        T constantVal;
        public ConstantExpr(T val)
        {
            constantVal = val;
        }
        public T Value { get { return constantVal; } }
        /// <summary>
        /// The hash follows the wrapped value, so equal values hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return constantVal.GetHashCode();
        }
        public override string ToString()
        {
            return constantVal.ToString();
        }
    }
}
