using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// This class contains methods that help in generating a CNF from a
    /// program. Associated with the CNF is also a mapping of variables
    /// to tuples. This is necesary for us to talk about the tuple variables
    /// as well as translating the CNF back to a program.
    /// </summary>
    public class ToBooleanSAT
    {
        // During the execution of the program, we only have atmost two variables.
        // So it makes sense to define them as constants. Also: they are negations
        // of each other.
        public const int ONE = 1;
        /// <summary>
        /// Variable 1 is forced true by a unit clause and variable 2 is forced false, so ONE and
        /// ZERO can stand for the constant bits anywhere in a clause.
        /// </summary>
        public const int ZERO = 2;

        /// <summary>
        /// Marks a carry or sum that has not been assigned yet. RawClauses throws if this value
        /// reaches a clause.
        /// </summary>
        public const int INVALID = 123456890; // this should not end up in the SAT solver.

        /// <summary>
        /// Highest variable id handed out so far. Ids 1 and 2 are taken by ONE and ZERO, so new
        /// variables start at 3.
        /// </summary>
        private int tempvar;

        private List<List<int>> rawSatClauses;

        // use for Number generation
        private Dictionary<String, Number> instantiatedNumbers;
        private Dictionary<String, int> declarations; // constraints::([primed],variable) = size
        private int numberID;
        /// <summary>
        /// Per-gate counters, used only for reporting. GetGateCount leaves out BUFF, ADD and the
        /// replicated AND count.
        /// </summary>
        public int gcAND, gcOR, gcXOR, gcNOT, gcLT, gcEQ, gcBUFF, gcADD;
        public int gcANDReplicated;

        /// <summary>
        /// Get the number of variables that were used in
        /// the CNF that was generated. This includes the variables
        /// for the tuple as well as the intermediately generated variables
        /// </summary>
        public int NumVars { get { return tempvar; } }

        /// <summary>
        /// Gets a CNF corresponding to this problem instance.
        /// The CNF body is managed as a list of strings
        /// </summary>
        public List<String> Clauses
        {
            get
            {
                List<String> lines = new List<string>();
                foreach (List<int> clause in rawSatClauses)
                    lines.Add(ClauseToStr(clause));
                // DIMACS header "p cnf <vars> <clauses>". It is built after the clause strings so
                // that the clause count is known.
                lines.Insert(0, "p cnf " + NumVars + " " + lines.Count);
                return lines;
            }
        }

        public List<List<int>> RawClauses
        {
            get {
                // Scans every clause on each access, so the cost grows with the size of the CNF.
                foreach (List<int> clause in rawSatClauses)
                    foreach (int i in clause)
                        if (i == INVALID)
                            throw new Exception("Somehow the INVALID string creeped into the clause");
                return rawSatClauses; }
        }

        public Dictionary<String, Number> SystemNumbers { get { return instantiatedNumbers; } }
        public Dictionary<String, int> Declarations { get { return declarations; } }
        public int GetGateCount { get { return gcAND + gcNOT + gcOR + gcXOR + gcLT + gcEQ; } }
        /// <summary>
        /// Post-increment, so the first Number gets ID 0. Reading this property always uses up an
        /// ID.
        /// </summary>
        public int GetNewNumberID { get { return numberID++; } }
        // number, twosComplement
        private Dictionary<int, List<int>> NumberTwosComplements;
        public Dictionary<int, List<int>> TwosComplements { get { return NumberTwosComplements; } }
        /// <summary>
        /// Generates a CNF corresponding to the constraints that I get.
        /// </summary>
        /// <param name="decl">This is the set of declarations of numbers
        /// that I have along with the number of bits across each direction.Series
        /// This hashtable has entries for each pair like ("x", 8). This
        /// is required to generate the conversion table as well as initialize
        /// number instances.</param>
        public ToBooleanSAT(Dictionary<string, int> decl)
        {
            this.declarations = decl;
            this.instantiatedNumbers = new Dictionary<string, Number>();
            this.rawSatClauses = new List<List<int>>();
            // The unit clauses that pin ONE true and ZERO false. They must be emitted before any
            // gate uses these constants.
            AddToSat(ONE);
            AddToSat(-ZERO);
            gcAND = gcANDReplicated = gcBUFF = gcADD = gcXOR = gcOR = gcNOT = gcLT = gcEQ = 0;
            numberID = 0;
            // Starts at 2 so that the first GetTempVar returns 3 and does not collide with ONE or
            // ZERO.
            tempvar = 2;
            NumberTwosComplements = new Dictionary<int, List<int>>();
            importanceIndices = null;
        }

        /// <summary>
        /// gets a temporary variable to be used in the sat. If you intend to
        /// keep it around, you need to associate it with something in this class
        /// for future Clauses invocations to grab it.
        /// </summary>
        /// <returns></returns>
        public int GetTempVar()
        {
            // Pre-increment: the first temporary variable is 3.
            tempvar++;
            return tempvar;
        }
        /// <summary>
        /// Is useful to get a Number object for a variable. Numbers are
        /// unique to this program instance. Any two calls with the same parameters
        /// will return the same number object. This is similar to Strings. 
        /// This method is different from getNumberForConstant because of the sign
        /// and the fixed size of the buffer for a given variable
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public Number getNumberForName(String name)
        {
            Number ret;
            if (!instantiatedNumbers.TryGetValue(name, out ret))
            {
                // The declared size counts the sign bit, so the magnitude gets one bit fewer; for
                // example, ("x", 8) gives 7 magnitude bits plus a sign. Throws if the name was
                // never declared.
                ret = new Number(declarations[name] - 1, this);
                instantiatedNumbers.Add(name, ret);
            }
            return ret;
        }
        /// <summary>
        /// Gets the number for a literal constant. Examples include the 
        /// andConstant in the and_const AST expression. The constant
        /// needs to be given along with the number of bits available
        /// for the sum of the number of bits for the magnitude and
        /// this here sign bit. 
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public Number getNumberForConstant(int twosComplConst, int bits)
        {
            // Reads the top bit of the given width as the sign. With bits = 4 and a constant of 13
            // (binary 1101), the sign is negative.
            int sign = ((twosComplConst >> (bits - 1)) & 1) == 1 ? -1 : +1;
            int x = twosComplConst;
            // if the number is positive, then twosCompConst is what we want.
            // if the number is negative, then we need to now take the
            // positive value.
            if (sign == -1) x = ((1 << (bits)) - twosComplConst);
            // the size of the number is too small to accomodate the
            // constant. So increase the size, yourself.
            if (!(x < (1 << (bits - 1))))
                throw new Exception("Constant will overflow: " + x + " bits:" + bits);
            // The bits, here, for the magnitude as well as the sign. 
            // Since we read the bits from LSB to MSB, we need to fake
            // a little string builder construct to break it down into
            // the individaul string of bits.
            String numbits = "";
            // The string is written LSB first, so 3 with 4 bits becomes "110".
            for (int i = 0; i < bits - 1; i++)
            {
                numbits += ((x >> i) & 1) == 1 ? "1" : "0";
            }
            // The key is the sign plus the bit string, for example "-110". Variable names never
            // start with + or -, so these keys cannot clash with them, and
            // initializeImportanceIndex skips them for that reason.
            String key = (sign == 1 ? "+" : "-") + numbits;
            Number ret;
            if (!instantiatedNumbers.TryGetValue(key, out ret))
            {
                ret = new Number(numbits, sign, this);
                instantiatedNumbers.Add(key, ret);
            }
            return ret;
        }
        public void CommentToSat(String comment)
        {
            Console.WriteLine("c " + comment);
        }
        /// <summary>
        /// Converts a clause from an integral form to a string that can
        /// be output to the file. 
        /// </summary>
        /// <param name="clause"></param>
        /// <returns></returns>
        public String ClauseToStr(List<int> clause)
        {
            String serialized = "";
            foreach (int lit in clause) serialized += lit + " ";
            // DIMACS ends every clause with a literal 0.
            serialized += 0;
            return serialized;
        }
        /// <summary>
        /// Generic AND gate with upto 4 inputs
        /// </summary>
        /// <param name="a1"></param>
        /// <param name="a2"></param>
        /// <param name="a3"></param>
        /// <param name="a4"></param>
        private void AddToSat(int a1, int a2, int a3, int a4)
        {
            // Four-literal clause. Used by the three-input gates and the full adder.
            rawSatClauses.Add(new List<int>(new int[] { a1, a2, a3, a4 }));
        }
        public void AddToSat(int a1, int a2, int a3)
        {
            rawSatClauses.Add(new List<int>(new int[] { a1, a2, a3 }));
        }
        public void AddToSat(int a1, int a2)
        {
            rawSatClauses.Add(new List<int>(new int[] { a1, a2 }));
        }
        public void AddToSat(int a1)
        {
            rawSatClauses.Add(new List<int>(new int[] { a1 }));
        }
        /// <summary>
        /// Generates a gate that corresponds to the AND of the input. The return value
        /// is the unique id that is associated with the output of the gate. 
        /// 
        /// ToBecomeEfficientLater: The variable associated with the gate is unique
        /// and different even if the gate has been built before. This can be
        /// optimized using some memoization. Other possible optimizations include
        /// having common nodes in the circuit, but we are not doing that yet.
        /// 
        /// When you add this optimization also make sure to add a memo to the other
        /// gates as well.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public int Gate_And(int a, int b)
        {
            gcAND++;
            int gateout = GetTempVar();
            // One clause per input row that forbids the wrong output. Row (A,B) rules out a = A, b
            // = B with gateout ≠ A∧B, so the four clauses fully define gateout as a AND b.
            for (int i = 0; i < 4; i++)
            {
                bool A = (i & 1) == 1;
                bool B = (i & 2) == 2;
                // Z is the negation of the expected output. The literal -gateout is written when
                // the output must be true.
                bool Z = !(A && B);
                AddToSat(A ? -a : a, B ? -b : b, Z ? -gateout : gateout);
            }
            return gateout;
        }
        public int Gate_And(int a, int b, int c)
        {
            gcAND++;
            int gateout = GetTempVar();
            // Same scheme with eight rows, making gateout equal to a∧b∧c.
            for (int i = 0; i < 8; i++)
            {
                bool A = (i & 1) == 1;
                bool B = (i & 2) == 2;
                bool C = (i & 4) == 4;
                bool Z = !(A && B && C);
                AddToSat(A ? -a : a, B ? -b : b, C ? -c : c, Z ? -gateout : gateout);
            }
            return gateout;
        }

        /// <summary>
        /// OR gate for the given input. The return value is the id to the output wire of the gate
        /// 
        /// ToBecomeEfficientLater: Add memoization
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public int Gate_Or(int a, int b)
        {
            gcOR++;
            int gateout = GetTempVar();
            for (int i = 0; i < 4; i++)
            {
                bool A = (i & 1) == 1;
                bool B = (i & 2) == 2;
                bool Z = !(A || B);
                AddToSat(A ? -a : a, B ? -b : b, Z ? -gateout : gateout);
            }
            return gateout;
        }
        /// <summary>
        /// XOR gate for two inputs.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public int Gate_XOr(int a, int b)
        {
            gcXOR++;
            int gateout = GetTempVar();
            for (int i = 0; i < 4; i++)
            {
                bool A = (i & 1) == 1;
                bool B = (i & 2) == 2;
                // Z is true when the XOR is 0, so the clause forces the output false on rows where
                // the inputs agree.
                bool Z = (A) ^ (B) ? false : true;
                AddToSat(A ? -a : a, B ? -b : b, Z ? -gateout : gateout);
            }
            return gateout;
        }
        public int Gate_XOr(int a, int b, int c)
        {
            gcXOR++;
            int gateout = GetTempVar();
            for (int i = 0; i < 8; i++)
            {
                bool A = (i & 1) == 1;
                bool B = (i & 2) == 2;
                bool C = (i & 4) == 4;
                bool Z = (A) ^ (B) ^ (C) ? false : true;
                AddToSat(A ? -a : a, B ? -b : b, C ? -c : c, Z ? -gateout : gateout);
            }
            return gateout;
        }
        /// <summary>
        /// Inverts the input to create a NOT gate.
        ///
        /// ToBecomeEfficientLater: Add memoization.
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public int Gate_Not(int a)
        {
            gcNOT++;
            int gateout = GetTempVar();
            // These two clauses make gateout the opposite of a.
            AddToSat(a, gateout);
            AddToSat(-a, -gateout);
            return gateout;
        }
        /// <summary>
        /// Creates a variable and a buffer (known as a wire). The return value
        /// corresponds to the output of the wire.
        ///
        /// ToBecomeEfficientLater: Add memoization.
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public int Gate_Buffer(int a)
        {
            gcBUFF++;
            int gateout = GetTempVar();
            // These two clauses make gateout equal to a. This gives a fresh variable that is tied
            // to an existing one.
            AddToSat(a, -gateout);
            AddToSat(-a, gateout);
            return gateout;
        }
        /// <summary>
        /// This gate is useful to construct a circuit that can tell you
        /// if two inputs are equivalent. This is used, for example, when 
        /// you need to compare two numbers. You can have a network of
        /// IsEqual gates to tell you if any two bits are equal, like,
        /// if all the corresponding wires of an adder are equal.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public int Gate_IsEqual(int a, int b)
        {
            gcEQ++;
            int gateout = GetTempVar();
            for (int i = 0; i < 4; i++)
            {
                bool A = (i & 1) == 1;
                bool B = (i & 2) == 2;
                // The output is true exactly when a and b agree, which makes this an XNOR.
                bool Z = A ^ B;
                AddToSat(A ? -a : a, B ? -b : b, Z ? -gateout : gateout);
            }
            return gateout;
        }
        /// <summary>
        /// This is useful in getting Comparison operators to work.
        /// Returns a 1 if and only if a is false while b is true.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public int Gate_IsStrictlyLess(int a, int b)
        {
            gcLT++;
            int gateout = GetTempVar();
            for (int i = 0; i < 4; i++)
            {
                bool A = (i & 1) == 1;
                bool B = (i & 2) == 2;
                // The output is true only on the row a=false, b=true; every other row forces it
                // false.
                bool Z = A ? true : (B ? false : true);
                AddToSat(A ? -a : a, B ? -b : b, Z ? -gateout : gateout);
            }
            return gateout;
        }
        /// <summary>
        /// Half adders are a special case of the adders, where one of the arguments
        /// is statically determined. There are two bits that we generate out of this.
        /// The sum, so to speak, is the XOR gate, while the carry is the AND gate, which
        /// gets computed quite easily.
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <param name="sum"></param>
        /// <param name="carry"></param>
        public void Half_Adder(int s1, int s2,
            out int sum, out int carry)
        {
            // Half adder: sum is the XOR and carry is the AND of the two live inputs.
            sum = Gate_XOr(s1, s2);
            carry = Gate_And(s1, s2);
        }

        /// <summary>
        /// This is the implementation of the fulladder. There are multiple
        /// implementations of a fulladder. We are going to take the implementation
        /// that is easiest to define in the SAT realm.
        /// 
        /// </summary>
        /// <param name="s1">The first bit of the input</param>
        /// <param name="s2">The second bit of the input</param>
        /// <param name="c1">The carry bit of the input</param>
        /// <param name="sum">The sum bit of the output</param>
        /// <param name="carry">The carry bit of the output</param>
        public void Full_Adder(int s1, int s2, int c1,
            out int sum, out int carry)
        {
            // Special case for bits that are static. Handle accordingly.
            if (s1 == ZERO || s2 == ZERO || c1 == ZERO)
            {
                // When one input is the constant ZERO, the remaining two live bits are passed to a
                // half adder. If more than one input is ZERO, one of them is still passed along as
                // a live wire; that stays correct because ZERO is pinned false.
                int q1, q2;
                if (c1 == ZERO) { q1 = s1; q2 = s2; }
                else if (s1 == ZERO) { q1 = s2; q2 = c1; }
                else { q1 = s1; q2 = c1; }
                // the other bit is static too.
                Half_Adder(q1, q2, out sum, out carry);
            }
            else
            {
                // These three are vanilla implementations for the full adder
                int xorS1S2 = this.Gate_XOr(s1, s2);
                sum = this.Gate_XOr(xorS1S2, c1);
                // The carry is (c1 AND (s1 XOR s2)) OR (s1 AND s2).
                int andC1S1S2 = this.Gate_And(c1, xorS1S2);

                int andS1S2 = this.Gate_And(s1, s2);
                carry = this.Gate_Or(andC1S1S2, andS1S2);
            }
        }

        /// <summary>
        /// This is explained in the Clauses file. Refer to it, and
        /// sit back and write up the clauses yourself. the LHS is
        /// so complicated that it gets incredibly hard to implement
        /// the fullAdder using gates.
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <param name="c1"></param>
        /// <param name="sum"></param>
        /// <param name="carry"></param>
        public void Full_Adder_Optimized(int s1, int s2, int c1,
            out int sum, out int carry)
        {
            // Special case for bits that are static. Handle accordingly.
            if (s1 == ZERO || s2 == ZERO || c1 == ZERO)
            {
                // Same reduction to a half adder as in Full_Adder when one input is the constant
                // ZERO.
                int q1, q2;
                if (c1 == ZERO) { q1 = s1; q2 = s2; }
                else if (s1 == ZERO) { q1 = s2; q2 = c1; }
                else { q1 = s1; q2 = c1; }
                // the other bit is static too.
                Half_Adder(q1, q2, out sum, out carry);
            }
            else
            {
                gcADD++;
                int A = s1;
                int B = s2;
                int C = c1;
                // Fresh sum and carry variables, defined directly by truth-table clauses instead
                // of being built from XOR, AND and OR gates.
                sum = GetTempVar();
                carry = GetTempVar();
                for (int i = 0; i < 8; i++)
                {
                    bool a = (i & 1) == 1;
                    bool b = (i & 2) == 2;
                    bool c = (i & 4) == 4;
                    bool z = (a ^ b ^ c) ? false : true;
                    // y is the negation of the carry: carry = (a∧b) ∨ (c∧(a⊕b)). For example, a=1,
                    // b=0, c=1 gives carry 1, so y is false.
                    bool y = ((!a || !b) && (!c || !(a ^ b))) ? true : false;
                    // Sixteen four-literal clauses: for each of the eight input rows, one clause
                    // fixes sum and one fixes carry.
                    AddToSat(a ? -A : A,
                        b ? -B : B,
                        c ? -C : C,
                        z ? -sum : sum);
                    AddToSat(a ? -A : A,
                        b ? -B : B,
                        c ? -C : C,
                        y ? -carry : carry);
                }
            }
        }
        Dictionary<int, double> importanceIndices;
        private void initializeImportanceIndex()
        {
            // Weights used to sort clauses. Sign bits and magnitude bits get separate weights
            // depending on the first letter of the variable name.
            importanceIndices = new Dictionary<int, double>();
            Dictionary<char, double> signImportance = new Dictionary<char, double>();
            Dictionary<char, double> magnitudeImportance = new Dictionary<char, double>();
            signImportance.Add('c', 1);
            magnitudeImportance.Add('c', 0.75);
            signImportance.Add('z', 1);
            magnitudeImportance.Add('z', 0.5);
            signImportance.Add('i', 0.1);
            magnitudeImportance.Add('i', 1);
            foreach (String name in SystemNumbers.Keys)
            {
                if (name.StartsWith("+") || name.StartsWith("-")) continue;
                Number num = SystemNumbers[name];
                // Only names starting with c, z or i are accepted here; any other declared name
                // throws.
                if (name[0] != 'c' && name[0] != 'z' && name[0] != 'i')
                    throw new Exception("Unexpected unknown name in system");
                // Dictionary.Add throws if the same variable id appears twice. That cannot happen
                // for fresh Number bits.
                importanceIndices.Add(num.SignBit, signImportance[name[0]]); // the value is specific to the sign.
                foreach (int magBit in num.MagnitudeBits)
                {
                    importanceIndices.Add(magBit, magnitudeImportance[name[0]]);
                }
            }
        }
        private double getClauseImportance(List<int> clause)
        {
            double imp = 0;
            if (importanceIndices == null)
                throw new Exception("Importance Indicies have not been initialized. Call initializeImportanceIndex.");
            foreach (int x in clause)
            {
                if (importanceIndices.ContainsKey(x))
                {
                    imp += importanceIndices[x];
                }
            }
            // Average weight per literal, so longer clauses are not favoured just for being long.
            // Negated literals never match a key, so only positive occurrences count.
            imp = imp / clause.Count;
            return imp;
        }
        internal void ReorderClauses()
        {
            Console.WriteLine("Reordering..");
            // Rebuilt on every call. Calling this twice is fine because a new dictionary is
            // created each time.
            initializeImportanceIndex();
            List<Pair<List<int>, double>> importance = new List<Pair<List<int>, double>>();
            foreach (List<int> clause in rawSatClauses)
                importance.Add(new Pair<List<int>, double>(clause, getClauseImportance(clause)));
            Console.WriteLine("Sorting..");
            // Sorts in descending order of importance. List.Sort is not stable, so clauses with
            // equal scores may change relative order.
            importance.Sort((e1, e2) => { return -1*e1.R.CompareTo(e2.R); });
            Console.WriteLine("Reconstructing clause list..");
            rawSatClauses = new List<List<int>>();
            foreach (var p in importance)
            {
                rawSatClauses.Add(p.L);
            }
            Console.WriteLine("Done.");
        }
    }
}
