/*
 * Nested helper classes for lists, dictionaries and subset enumeration. UniqueFilter and ListUtils
 * treat lists as sets by element Equals, and GenericUtils prints dictionaries and moves between
 * pairs and dictionaries. Combinations yields fixed-size subsets of a list in index order.
 * OrderedSubsets chains Combinations by increasing size to yield all subsets. SetSubsets hands out
 * a BlackListEnumerator that yields one subset per input list, and a caller can blacklist the
 * current tuple to skip later tuples that contain it. SubstitutionsUtil removes "fv-" variables
 * from a substitution by folding their terms into earlier entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

namespace BELRETIX.Belrifen.ProgramDS
{
    public class Utils
    {
        public class UniqueFilter<T> where T : class
        {
            /// <summary>
            /// Pairs an item with its hash code, computed once, so the sort below compares stored
            /// ints.
            /// </summary>
            private class Container
            {
                private int id;
                private T data;
                public T Data { get { return data; } }
                public int Id { get { return id; } }
                public Container(T data, int id) { this.id = id; this.data = data; }
            }
            /// <summary>
            /// Sorting by hash code puts equal items side by side; an item is dropped when it
            /// equals one already kept with the same hash code. Output is in hash order, not input order; null items
            /// throw.
            /// </summary>
            public static List<T> Filter(List<T> nonUniqueList)
            {
                List<Container> containerList = nonUniqueList.ConvertAll<Container>((T obj) => 
                    {
                        return new Container(obj, obj.GetHashCode());
                    });
                // List.Sort is not stable, so items with equal hash codes can end up in any order
                // relative to each other.
                containerList.Sort(
                    (Container c1, Container c2) =>
                    {
                        return c1.Id.CompareTo(c2.Id);
                    });

                List<T> uniqueList = new List<T>();
                // Index in uniqueList where the kept items of the current hash run begin. For
                // hashes 5,5,7, runStart stays 0 for both 5s and moves to uniqueList.Count when 7
                // arrives.
                int runStart = 0;
                for (int i = 0; i < containerList.Count; ++i)
                {
                    Container c = containerList[i];
                    T t = c.Data;
                    if (i > 0 && c.Id != containerList[i - 1].Id)
                        runStart = uniqueList.Count;
                    // FindIndex searches from runStart to the end, so only kept items with the
                    // same hash code are compared by Equals.
                    if (uniqueList.FindIndex(runStart, (T u) => t.Equals(u)) < 0)
                        uniqueList.Add(t);
                }
                return uniqueList;
            }
            /// <summary>
            /// Prints a list that repeats variables, constants and compound expressions, then
            /// prints it after Filter. Which items collapse depends on how Expr implements Equals
            /// and GetHashCode.
            /// </summary>
            public static void TestFilter()
            {
                ExpressionFactory factory = ExpressionFactory.GetInstance();
                OperatorsFactory operators = OperatorsFactory.GetInstance();
                Expr varA = factory.GetVariable("_a");
                Expr varB = factory.GetVariable("_b");
                Expr expr1 = factory.GetCompoundExpr(operators.LessEqualsOp, varA, varB);
                Expr expr2 = factory.GetCompoundExpr(operators.LessEqualsOp, varA, varB);
                Expr[] exprArray = new Expr[] { 
                varA, factory.GetConstant(1), factory.GetConstant(1), 
                varB, factory.GetVariable("_b"), factory.GetVariable("_a"),
                factory.GetConstant(2), factory.GetConstant(3),
                expr1, expr2, factory.GetCompoundExpr(operators.LessEqualsOp, varB, varA)
                };
                List<Expr> exprList = new List<Expr>(exprArray);
                exprList.ForEach((Expr e) =>
                {
                    Console.WriteLine("Non Unique: " + e);
                });
                List<Expr> uniqueList = Utils.UniqueFilter<Expr>.Filter(exprList);
                uniqueList.ForEach((Expr e) =>
                {
                    Console.WriteLine("Unique: " + e);
                });

            }
         }

        public class ListUtils
        {
            /// <summary>
            /// Each item of lista is added once for every equal item in listb, so [1,2] with [2,2]
            /// gives [2,2]. Order follows lista.
            /// </summary>
            public static List<T> ListIntersect<T>(List<T> lista, List<T> listb)
            {
                List<T> retval = new List<T>();
                foreach (T i in lista)
                {
                    foreach (T j in listb)
                        if (i.Equals(j))
                            retval.Add(i);
                }
                return retval;
            }


            /// <summary>
            /// Works on a copy, so A is unchanged. Every occurrence in A of each item of B is
            /// removed.
            /// </summary>
            public static List<T> ListSubtract<T>(List<T> A, List<T> B)
            {
                List<T> retval = new List<T>(A);

                foreach (T at in B)
                    retval.RemoveAll(a => a.Equals(at));
                return retval;
            }

            /// <summary>
            /// Keeps A's duplicates and appends each item of B not already present. Because items
            /// added from B are checked too, duplicates within B are added only once.
            /// </summary>
            public static List<T> ListUnion<T>(List<T> A, List<T> B)
            {
                List<T> retval = new List<T>(A);
                foreach (T at in B)
                    if (!retval.Contains(at))
                        retval.Add(at);

                return retval;
            }

            /// <summary>
            /// Symmetric difference: A=[1,2,3] and B=[2,4] give [1,3] united with [4], which is
            /// [1,3,4].
            /// </summary>
            public static List<T> ListExclusive<T>(List<T> A, List<T> B)
            {
                List<T> AsubB = ListSubtract(A, B);
                List<T> BsubA = ListSubtract(B, A);
                return ListUnion(AsubB, BsubA);
            }

            /// <summary>
            /// Checks containment both ways, ignoring order and counts, so [1,1,2] equals [2,1].
            /// </summary>
            public static bool ListEquals<T>(List<T> A, List<T> B)
            {
                foreach (T i in A)
                    if (!B.Contains(i))
                        return false;
                foreach (T i in B)
                    if (!A.Contains(i))
                        return false;
                return true;
            }

            /// <summary>
            /// A null list gives "". A null element throws on ToString.
            /// </summary>
            public static String GenericListToStr<T>(List<T> list, String delimiter)
            {
                string retString = "";
                if (list == null)
                    return retString;
                foreach (T obj in list)
                    retString += (retString == "" ? "" : delimiter) + obj.ToString();
                return retString;
            }
        }
        public class GenericUtils
        {
            public delegate string Printer(object o);
            /// <summary>
            /// Writes each entry as "key -&gt; value" using the given printers, with delim between
            /// entries, following dict.Keys order.
            /// </summary>
            public static string DictionaryToStr<S, T>(Dictionary<S, T> dict, string delim, Printer fnKeys, Printer fnVals)
            {
                string result = "";
                foreach (S key in dict.Keys)
                    result += (result == "" ? "" : delim) + fnKeys(key) + " -> " + fnVals(dict[key]);
                return result;
            }
            public static string DictionaryToStr<S, T>(Dictionary<S, T> dict, string delim)
            {
                // Both keys and values are printed with ToString, so a null value throws.
                Printer printer = (s) => s.ToString();
                return DictionaryToStr(dict, delim, printer, printer);

            }
            /// <summary>
            /// Copies each key with the left part of its pair; projectRight does the same with the
            /// right part.
            /// </summary>
            public static Dictionary<TKey, TValL> projectLeft<TKey, TValL, TValR>(Dictionary<TKey, Pair<TValL, TValR>> pairDict)
            {
                Dictionary<TKey, TValL> retVal = new Dictionary<TKey, TValL>();
                foreach (TKey key in pairDict.Keys)
                    retVal.Add(key, pairDict[key].L);
                return retVal;
            }
            public static Dictionary<TKey, TValR> projectRight<TKey, TValL, TValR>(Dictionary<TKey, Pair<TValL, TValR>> pairDict)
            {
                Dictionary<TKey, TValR> retVal = new Dictionary<TKey, TValR>();
                foreach (TKey key in pairDict.Keys)
                    retVal.Add(key, pairDict[key].R);
                return retVal;
            }
            /// <summary>
            /// Keys come from dictVal1 and each is looked up in dictVal2, so a key missing there
            /// throws KeyNotFoundException. The count assert only checks sizes and runs only in
            /// debug builds.
            /// </summary>
            public static Dictionary<TKey, Pair<TVal1, TVal2>> mergeDictionaryValues<TKey, TVal1, TVal2>(Dictionary<TKey, TVal1> dictVal1, Dictionary<TKey, TVal2> dictVal2)
            {
                Dictionary<TKey, Pair<TVal1, TVal2>> retVal = new Dictionary<TKey, Pair<TVal1, TVal2>>();
                System.Diagnostics.Debug.Assert(dictVal1.Keys.Count == dictVal2.Keys.Count);
                foreach (TKey key in dictVal1.Keys)
                    retVal.Add(key, new Pair<TVal1, TVal2>(dictVal1[key], dictVal2[key]));
                return retVal;
            }
            /// <summary>
            /// Output lists are parallel: index k of listA and listB come from the same pair.
            /// </summary>
            public static void splitInternalPairs<T1, T2>(List<Pair<T1, T2>> listOfPairs, out List<T1> listA, out List<T2> listB)
            {
                listA = new List<T1>();
                listB = new List<T2>();
                foreach (Pair<T1, T2> pair in listOfPairs)
                {
                    listA.Add(pair.L);
                    listB.Add(pair.R);
                }
            }
        }
       #region combination enumerator

        /// <summary>
        /// Enumerates every r-element subset of a list as a HybridSet, in lexicographic order of
        /// element indices. n is fixed at construction from all.Count.
        /// </summary>
        public class Combinations<T> : IEnumerable where T : class
        {
            private class CombinationsEnumerator : IEnumerator
            {
                private HybridSet<T> elements;
                Combinations<T> parent;
                /// <summary>
                /// Holds r strictly increasing indices into parent.all, describing the current
                /// combination; position i can reach at most n-r+i.
                /// </summary>
                private int[] arr;
                int n;
                int r;

                public CombinationsEnumerator(Combinations<T> parent, int n, int r)
                {
                    // Rejects r greater than n and an empty list, so an empty list cannot be
                    // enumerated here. OrderedSubsets handles that case itself.
                    if (r > n || n < 1)
                    {
                        throw new ArgumentException();
                    }
                    this.parent = parent;
                    this.n = n;
                    this.r = r;

                    arr = new int[r];

                    // total is the number of sets MoveNext will yield. With r=0 it is 1, giving a
                    // single empty set.
                    total = nCr(n, r);

                    Reset();
                }

                /// <summary>
                /// The falling product n*(n-1)*...*(n-r+1) divided by r!. For n=5, r=3 this is
                /// 60/6=10.
                /// </summary>
                long nCr(int n, int r)
                {
                    return (getFactorial(n, n - r) / getFactorial(r));
                }

                long getFactorial(int n, int nMinusr)
                {
                    long f = 1;
                    for (int i = n; i > nMinusr; i--)
                        f *= i;
                    return f;
                }

                static long getFactorial(int n)
                {
                    long f = 1;
                    for (int i = n; i > 1; i--)
                        f *= i;
                    return f;
                }

                /// <summary>
                /// Restores the first combination 0..r-1 and the full count, so the next MoveNext
                /// yields it without advancing.
                /// </summary>
                public void Reset()
                {
                    for (int i = 0; i < arr.Length; ++i)
                        arr[i] = i;
                    numLeft = total;
                }

                /// <summary>
                /// Null until the first MoveNext. Each MoveNext builds a new set, so sets already
                /// handed out are not changed later.
                /// </summary>
                public Object Current
                {
                    get { return elements; }
                }

                long numLeft;
                long total;

                public bool MoveNext()
                {
                    if (numLeft == 0)
                        return false;
                    // The first call keeps the initial indices. Later calls find the rightmost
                    // position below its maximum, increment it, and make the positions after it
                    // consecutive. With n=5, r=3, [0,1,4] becomes [0,2,3].
                    if (numLeft != total)
                    {
                        int i = r - 1;
                        while (arr[i] == n - r + i)
                            i--;
                        arr[i] = arr[i] + 1;
                        for (int j = i + 1; j < r; j++)
                            arr[j] = arr[i] + j - i;
                        numLeft--;
                    }
                    else
                        numLeft--;
                    // Builds the set from the index array. MoveNext returns true exactly total
                    // times and then false.
                    elements = new HybridSet<T>();
                    int start = 0;
                    for (; start < r; start++)
                        elements.Add(parent.all[arr[start]]);

                    return !(numLeft == -1);
                }


            }
            List<T> all;

            int n;

            int r;
            /// <summary>
            /// The list is held by reference, so the enumerators read parent.all directly.
            /// </summary>
            public Combinations(List<T> all, int r)
            {
                this.all = all;
                this.n = all.Count;
                this.r = r;
            }

            public IEnumerator GetEnumerator()
            {
                return new CombinationsEnumerator(this, n, r);
            }
            /// <summary>
            /// Prints the ten 3-element subsets of a..e, starting with {a,b,c} and ending with
            /// {c,d,e}.
            /// </summary>
            public static void DoUnitTest()
            {
                List<string> inputList = new List<string>(new string[] { "a", "b", "c", "d", "e" });
                Combinations<string> comb = new Combinations<string>(inputList, 3);
                foreach (Set<string> n in comb)
                    Console.WriteLine(n);

            }
        }
        #endregion
        #region ordered subset enumerator
        /// <summary>
        /// Enumerates subsets of a list by increasing size, from 0 (or 1 when outputEmpty is false)
        /// up to maxSize, each size in Combinations order. For [a,b] with empty output allowed: {},
        /// {a}, {b}, {a,b}.
        /// </summary>
        public class OrderedSubsets<T> : IEnumerable where T : class
        {
            class SubsetEnumerator : IEnumerator
            {
                OrderedSubsets<T> parent;
                Set<T> subset;
                Combinations<T> c;
                int n;
                int r;
                IEnumerator enumerator;
                bool outputEmpty;
                public SubsetEnumerator(OrderedSubsets<T> parent)
                {
                    this.parent = parent;
                    this.n = this.parent.elements.Count;
                    this.outputEmpty = this.parent.outputEmpty;
                    Reset();
                }
                public object Current
                {
                    get { return subset; }
                }
                public bool MoveNext()
                {
                    // An empty input bypasses Combinations, which would throw. It yields one empty
                    // set if outputEmpty is set and otherwise nothing.
                    if (parent.elements.Count == 0)
                    {
                        if (subset == null && outputEmpty)
                        {
                            subset = new HybridSet<T>();
                            return true;
                        }
                        else
                            return false;
                    }
                    // When the current size runs out, the next size starts unless r has reached n
                    // or maxSize. The new enumerator is advanced once so its first set becomes
                    // current.
                    if (!enumerator.MoveNext())
                    {
                        if (r >= n || r >= parent.maxSize)
                            return false;
                        r++;
                        c = new Combinations<T>(parent.elements, r);

                        enumerator = c.GetEnumerator();
                        enumerator.MoveNext();
                    }
                    subset = enumerator.Current as Set<T>;
                    return true;
                }

                public void Reset()
                {
                    if (parent.elements.Count == 0)
                        return;
                    // Starting at r=0 makes the first Combinations yield the single empty set.
                    r = (outputEmpty) ? 0 : 1;
                    c = new Combinations<T>(parent.elements.ToList<T>(), r);
                    enumerator = c.GetEnumerator();
                    // Records the latest enumerator on the parent.
                    parent.enumerator = this;
                }
            }
            List<T> elements;
            bool outputEmpty;
            SubsetEnumerator enumerator;
            int maxSize;
            public OrderedSubsets(List<T> s) : this(s, true) { }

            /// <summary>
            /// The two-argument constructor sets maxSize to s.Count first, and bound then replaces
            /// it.
            /// </summary>
            public OrderedSubsets(List<T> s, bool outputEmpty, int bound)
                : this(s, outputEmpty)
            {
                this.maxSize = bound;
            }
            public OrderedSubsets(List<T> s, bool outputEmpty)
            {
                elements = s;
                this.outputEmpty = outputEmpty;
                this.maxSize = s.Count;
            }
            public IEnumerator GetEnumerator()
            {
                return new SubsetEnumerator(this);
            }
        }
        #endregion
        #region ss 
        /// <summary>
        /// Base for enumerators over tuples of subsets, one subset per input list ("stream").
        /// Blacklisted states are stored as one BitArray per stream, and a state is skipped when it
        /// contains a blacklisted state in every stream.
        /// </summary>
        public abstract class BlackListEnumerator<T> : IEnumerator where T : class
        {
            Set<List<BitArray>> blacklist;
            int numStreams;
            List<List<T>> elements;
            public BlackListEnumerator(List<List<T>> e)
            {
                blacklist = new HybridSet<List<BitArray>>();
                numStreams = e.Count;
                elements = e;
            }

            /// <summary>
            /// True when some stored state b has, for every stream, all its set bits also set in
            /// the current state; the current tuple is then a per-stream superset of b.
            /// </summary>
            public bool isBlacklisted()
            {
                List<BitArray> state = getCurrentBitMap();
                return blacklist.Exists(
                    (List<BitArray> b) =>
                    {
                        for (int i = 0; i < state.Count; i++)
                            if (!ASubsetB(b[i], state[i], state[i].Length))
                                return false;
                        return true;
                    }
                    );
            }
            bool ASubsetB(BitArray A, BitArray B, int size)
            {
                // And works in place, so A is cloned. A is a subset of B exactly when no set bit
                // of A is lost: A=101, B=100 leaves 100, so bit 2 is lost and the result is false.
                BitArray clone = A.Clone() as BitArray;
                clone.And(B);
                for (int i = 0; i < size; i++)
                    if (A[i] == true && clone[i] == false)
                        return false;
                return true;
            }

            public abstract bool MoveNext();
            public abstract Object Current { get; }
            public abstract void Reset();


            /// <summary>
            /// Bit j of stream i is set when the current subset for stream i contains
            /// elements[i][j]. It relies on Current returning a List&lt;Set&lt;T&gt;&gt; in the
            /// same stream order as elements.
            /// </summary>
            List<BitArray> getCurrentBitMap()
            {
                List<BitArray> state = new List<BitArray>();
                for (int i = 0; i < numStreams; ++i)
                {

                    int n = elements[i].Count;
                    BitArray barray = new BitArray(n);
                    List<Set<T>> l = Current as List<Set<T>>;
                    for (int j = 0; j < n; ++j)
                        barray[j] = l[i].Contains(elements[i][j]);
                    state.Add(barray);
                }
                return state;
            }



            /// <summary>
            /// Records the current state; later states that contain it in every stream are then
            /// skipped by isBlacklisted.
            /// </summary>
            public void BlackListSuperSets()
            {


                List<BitArray> s = getCurrentBitMap();
                blacklist.Add(s);
            }

        }

        /// <summary>
        /// Combines one OrderedSubsets stream per list like an odometer with stream 0 turning
        /// fastest, skipping blacklisted tuples.
        /// </summary>
        private class SetSubsetEnum<T> : BlackListEnumerator<T> where T : class
        {
            List<IEnumerator> streams = new List<IEnumerator>();
            List<List<T>> elements;
            bool started = false;
            bool emptyOk = false;
            public SetSubsetEnum(List<List<T>> elements, bool emptyOk)
                : base(elements)
            {
                this.emptyOk = emptyOk;
                this.elements = elements;
                Reset();


            }

            public override object Current
            {
                get
                {
                    List<Set<T>> output = new List<Set<T>>();
                    foreach (IEnumerator ie in streams)
                        output.Add(ie.Current as Set<T>);
                    return output;
                }
            }

            public override bool MoveNext()
            {
                // The first call only advances every stream once and returns true if any stream
                // had a subset; that first tuple is not checked against the blacklist.
                do
                {
                    //for init, all streams need to proceed moveforward
                    if (!started)
                        return started = initStreams();

                    if (!moveSomeStream())
                        return false;
                }
                while (isBlacklisted());
                return true;
            }
            private bool initStreams()
            {
                bool retVal = false;
                for (int i = 0; i < streams.Count; ++i)
                    retVal |= streams[i].MoveNext();
                return retVal;
            }
            /// <summary>
            /// Advances the lowest-index stream that still has a subset, then resets each stream
            /// before it and moves it to its first subset. Returns false when no stream can
            /// advance.
            /// </summary>
            private bool moveSomeStream()
            {
                int i = 0;
                while (i < streams.Count && !streams[i].MoveNext())
                    i++;

                if (i >= streams.Count)
                    return false;
                for (; i > 0; --i)
                {
                    streams[i - 1].Reset();
                    streams[i - 1].MoveNext();
                }
                return true;
            }
            public override void Reset()
            {
                started = false;
                resetStreams();
            }

            private void resetStreams()
            {
                streams = new List<IEnumerator>();
                for (int i = 0; i < elements.Count; ++i)
                {
                    List<T> elemList = elements[i];
                    IEnumerator stream = getStream(elemList, -1);
                    streams.Add(stream);

                }
            }
            /// <summary>
            /// A bound of -1 gives all subsets by size through OrderedSubsets; any other bound
            /// gives only subsets of exactly that size. The stream is reset before being returned.
            /// </summary>
            IEnumerator getStream(List<T> e, int bound)
            {
                IEnumerator stream;
                if (bound == -1)
                    stream = new OrderedSubsets<T>(e, emptyOk).GetEnumerator();
                else
                    stream = new Combinations<T>(e, bound).GetEnumerator();

                stream.Reset();
                return stream;
            }
        }
       

        
            /// <summary>
            /// Flattens all lists into one list of elements tagged with their list index and
            /// enumerates subsets of it by total size up to maxSize. Because a superset is always
            /// larger, it comes after the tuple it contains, so blacklisting the current tuple can
            /// skip all its supersets.
            /// </summary>
            private class OrderedSubsetEnum<T> : BlackListEnumerator<T>  where T : class
            {
                /// <summary>
                /// Compared by reference, so the same T in two lists, or twice in one list, counts
                /// as separate elements.
                /// </summary>
                class TaggedElem
                {
                    public int id;
                    public T elem;
                    public TaggedElem(int id, T elem)
                    {
                        this.id = id;
                        this.elem = elem;
                    }
                }
                IEnumerator stream;
                List<List<T>> elements;
              
                bool emptyOk;
                int maxSize;
               
                public OrderedSubsetEnum(List<List<T>> elements, bool emptyOk, int sizeBound) 
                    : base(elements)
                {
                    this.emptyOk = emptyOk;
                    this.elements = elements;
                    maxSize = sizeBound;
                    Reset();
                }
                
                public override object Current
                {
                    get
                    {
                        List<Set<T>> output = new List<Set<T>>();
                        // Splits the chosen tagged elements back into one set per list by their
                        // id; lists with no chosen element get an empty set.
                        Set<TaggedElem> current = stream.Current as Set<TaggedElem>; 
                        for (int i = 0; i < elements.Count; ++i)
                            output.Add(new HybridSet<T>());
                        foreach (TaggedElem te in current)
                            output[te.id].Add(te.elem);

                        return output;
                    }
                }
                /// <summary>
                /// Advances the combined stream until a tuple that is not blacklisted appears or
                /// the stream ends.
                /// </summary>
                public override bool MoveNext()
                {
                    while (true)
                    {
                        bool retVal = stream.MoveNext();
                        if (!retVal)
                            return false;
                        if(!isBlacklisted())
                            return true;

                    }
                }

                public override void Reset()
                {
                    List<TaggedElem> taggedElements = new List<TaggedElem>();
                    // The lambda runs inside ConvertAll during each iteration, so it tags elements
                    // with the current i.
                    for (int i = 0; i < elements.Count; i++)
                        taggedElements.AddRange(elements[i].ConvertAll<TaggedElem>((T elem) =>
                        {
                            return new TaggedElem(i, elem);
                        }));
                    // New tagged elements are made on each Reset, and the stream is rebuilt with
                    // the same emptyOk and size bound.
                    stream = new OrderedSubsets<TaggedElem>(taggedElements, emptyOk, maxSize).GetEnumerator();
                    stream.Reset();
                }



            }
        /// <summary>
        /// Yields tuples of subsets, one per input list, ordered by total size, and lets the caller
        /// blacklist the current tuple.
        /// </summary>
        public class SetSubsets<T> : IEnumerable where T : class
        {
            private List<List<T>> elements;
            private bool emptyOk = true;
            private int maxSubsetSize;
            private BlackListEnumerator<T> enumerator;
            private int cardinalityBound;
            public SetSubsets(List<List<T>> all)
                : this(all, true) { }
            /// <summary>
            /// A bound of -1 keeps the default; empty subsets are always allowed here.
            /// </summary>
            public SetSubsets(List<List<T>> all, int bound)
                : this(all, true)
            {
                if (bound != -1)
                    cardinalityBound = bound;
            }
            /// <summary>
            /// maxSubsetSize is the total element count over all lists, and it is the default bound
            /// on the total size of a tuple.
            /// </summary>
            public SetSubsets(List<List<T>> all, bool emptyOk)
            {
                this.elements = all;
                maxSubsetSize = 0;
                foreach (List<T> l in all)
                    maxSubsetSize += l.Count;
                this.emptyOk = emptyOk;
                cardinalityBound = maxSubsetSize;
            }

            /// <summary>
            /// Keeps the enumerator so BlackListSuperSets applies to the latest enumeration;
            /// calling BlackListSuperSets before any enumeration throws NullReferenceException.
            /// </summary>
            public IEnumerator GetEnumerator()
            {
                return enumerator = new OrderedSubsetEnum<T>(elements, emptyOk, cardinalityBound);
            }

            public void BlackListSuperSets()
            {
                enumerator.BlackListSuperSets();
            }

            public static void DoUnitTest()
            {
                List<string> l1 = new List<string>(new string[] { "a", "b", "c" });
                List<string> l2 = new List<string>(new string[] { "1", "2" });
                List<string> l3 = new List<string>(new string[] { "W", "X", "Y", "Z" });
                SetSubsets<string> ss = new SetSubsets<string>(new List<List<string>>(new List<string>[] { l2, l2 }));
                SetSubsets<string> ss1 = new SetSubsets<string>(new List<List<string>>(new List<string>[] { l1, l1, l1 }));
                SetSubsets<string> ss2 = new SetSubsets<string>(new List<List<string>>(new List<string>[] { l2, l1, l3 }));
                int count = 0;
                foreach (Object o in ss)
                    Console.WriteLine((count++) + ": " + Utils.ListUtils.GenericListToStr(o as List<Set<string>>, ", "));
                Console.WriteLine();
                count = 0;
                foreach (Object o in ss1)
                {
                    List<Set<string>> l = o as List<Set<string>>;
                    // Once a tuple with c first and b in both other positions appears, it is
                    // blacklisted and later tuples containing it are not printed.
                    if (l[0].Contains("c") && l[1].Contains("b") && l[2].Contains("b"))
                        ss1.BlackListSuperSets();
                    Console.WriteLine((count++) + ": " + Utils.ListUtils.GenericListToStr(l, ", "));
                }
                Console.WriteLine();
                count = 0;
                foreach (Object o in ss2)
                    Console.WriteLine((count++) + ": " + Utils.ListUtils.GenericListToStr(o as List<Set<string>>, ", "));

            }
        }
        #endregion
        #region substitutions utilities
        public class SubstitutionsUtil
        {
            /// <summary>
            /// True only for a Variable whose Name starts with "fv-".
            /// </summary>
            public static bool isFV(Expr e)
            {
               
                return (e is Variable) && (e as Variable).Name.StartsWith("fv-");
            }
            /// <summary>
            /// Removes "fv-" entries from a substitution and returns only the other entries. Each
            /// "fv-" key's term is folded through ExprGetter.SubstituteExpr into earlier terms that
            /// mention it.
            /// </summary>
            public static Dictionary<Expr, Expr> cleanupFV(Dictionary<Expr, Expr> subst)
            {
                List<Expr> template = new List<Expr>(subst.Keys);
                Dictionary<Expr, Expr> newTemplate = new Dictionary<Expr, Expr>(subst);
                Dictionary<Expr, Expr> newSubst = new Dictionary<Expr, Expr>();
                bool didsomething = false;
                // Walking keys from last to first means an entry is rewritten by all later "fv-"
                // keys before it is copied. With keys [x, fv-1] and x's term mentioning fv-1, i=1
                // rewrites x's term and i=0 then copies x with it.
                for (int i = template.Count - 1; i >= 0; --i)
                {
                    Expr var = template[i];
                    if (!isFV(var))
                    {
                        newSubst.Add(var, newTemplate[var]);
                    }
                    else
                    {
                        // Only entries before i are rewritten; an "fv-" variable that appears in a
                        // later entry's term stays there.
                        int j = i - 1;
                        while (j >= 0)
                        {
                            Expr term = newTemplate[template[j]];
                            if (!ExprGetter.GetVariables(term).Contains(var as Variable))
                            {
                                j--;
                                continue;
                            }
                            didsomething = true;

                            // template[j] is still in newTemplate, because removals happen only at
                            // indices i and above.
                            newTemplate[template[j]] = ExprGetter.SubstituteExpr(term, var, newTemplate[var]);
                            j--;
                        }
                    }
                    // Every processed key is dropped from the working copy, so no lookup reaches
                    // it again.
                    newTemplate.Remove(var);
                }
                return newSubst;

            }
        }
        #endregion
    }
}
