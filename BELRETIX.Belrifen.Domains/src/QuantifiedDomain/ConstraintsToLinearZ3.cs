/*
 * Turns linear constraints over integer variables into lines of a text command format for the Z3
 * solver, in which every value is a signed bit-vector whose width is the bits argument. Each
 * template array holds format strings, and the helpers fill them through the base class's
 * instantiateMultipleStrings and append the results to a caller-owned clauses list, so the order
 * of the lines is the order of the calls. A term becomes a constant and a chain of products, an
 * expression becomes a chain of sums, and that sum is compared with zero. For satisfied clauses
 * the comparison is asserted; unsatisfied clauses are folded into one negated conjunction.
 * Constants are emitted once per instance, tracked in DefinedConstants, and every result name is
 * built from its operand names so later lines can refer to earlier results.
 */
using System;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain.Linear;
using System.Collections.Generic;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
	public class ConstraintsToLinearZ3 : ConstraintsToZ3
	{
		#region Template Strings

		/// <summary>
		/// Every {0} is replaced with the bit width, so with 32 bits the fourth line reads "TyD
		/// bv32D bv INFO bv 0 32". The last two lines declare the constants 0 and 1, which is why
		/// the constructor marks them as already defined and why comparisons can name 0 directly.
		/// </summary>
		private static string[] Preamble = new string[]
               {
                    "Solver BV",                               // -- use BV solver
                    "TyD BOOLD bool INFO basic 0",             // -- introduce bool type
                    "Typ bool BOOLD",                          // -- also bool is a known type
                    "TyD bv{0}D bv INFO bv 0 {0}",             // -- bit-vector type
                    "Typ bv{0} bv{0}D",                        // -- independently
                    "Dec == = bv{0} bv{0} bool INFO basic 2",  // -- from apply
                    "Dec != distinct bv{0} bv{0} bool INFO basic 2",  // -- apply traces one of the two depending on context
                    "Dec Negate bvneg bv{0} bv{0} INFO bv 2", // -- negate operation
                    "Dec + bvadd bv{0} bv{0} bv{0} INFO bv 3", // -- sum
                    "Dec * bvmul bv{0} bv{0} bv{0} INFO bv 5", // -- multiplication
                    "Dec >= bvsgeq bv{0} bv{0} bool INFO bv 14", // -- signed greater or equal
                    "Dec <= bvsleq bv{0} bv{0} bool INFO bv 12", // -- signed less or equal 
                    "Dec > bvsgt bv{0} bv{0} bool INFO bv 18", // -- signed greater
                    "Dec < bvslt bv{0} bv{0} bool INFO bv 16", // -- signed less
                    "Num 0 0 bv{0}",
                    "Num 1 1 bv{0}"
               };

		/// <summary>
		/// Filled with the absolute value as text and then the bit width, so ("5", 8) gives "Num 5
		/// 5 bv8" and the constant's name is its own decimal text.
		/// </summary>
		private static string[] Constant = new string[]
               {
                    "Num {0} {0} bv{1}"
               };

		/// <summary>
		/// Filled with (bits, name): width 8 and variable x give "Dec xD x bv8" and then "Con x
		/// xD".
		/// </summary>
		private static string[] VarDecl = new string[]
                         {
                              "Dec {1}D {1} bv{0}",
                              "Con {1} {1}D"
                         };

		/// <summary>
		/// Filled with (expression name, operator, result name), with the result name placed first:
		/// ("a+b", "&gt;=", "a+b&gt;=0") gives "Con a+b&gt;=0 &gt;= a+b 0". Unlike the Assert
		/// templates, it only defines the comparison and asserts nothing.
		/// </summary>
		private static string[] Compare = new string[]
                              {
                              "Con {2} {1} {0} 0"
                              };

		/// <summary>
		/// The generated name is derived from the relation and the expression name, so it is
		/// distinct per relation and expression.
		/// </summary>
		private static string[] AssertZero = new string[]
                                   {
                                        "Con conIsZero{0} == {0} 0",
                                        "Assert conIsZero{0}"
                                   };

		private static string[] AssertNotZero = new string[]
                                   {
                                        "Con conIsNotZero{0} != {0} 0",
                                        "Assert conIsNotZero{0}"
                                   };

		private static string[] AssertGTEZero = new string[]
                                   {
                                        "Con conIsGTEZero{0} >= {0} 0",
                                        "Assert conIsGTEZero{0}"
                                   };

		private static string[] AssertGTZero = new string[]
                                   {
                                        "Con conIsGTZero{0} > {0} 0",
                                        "Assert conIsGTZero{0}"
                                   };

		private static string[] AssertLTEZero = new string[]
                                   {
                                        "Con conIsLTEZero{0} <= {0} 0",
                                        "Assert conIsLTEZero{0}"
                                   };

		private static string[] AssertLTZero = new string[]
                                   {
                                        "Con conIsLTZero{0} < {0} 0",
                                        "Assert conIsLTZero{0}"
                                   };

		/// <summary>
		/// Defines the negation of a named boolean and asserts it; it is applied to the conjunction
		/// of the unsatisfied clauses, so those clauses cannot all hold at once.
		/// </summary>
		private static string[] AssertNegation = new string[]
                                   {
                                        "Con Not{0} not {0}",
                                        "Assert Not{0}"
                                   };

		/// <summary>
		/// {1} is a space-separated list of operand names, so this one line covers any number of
		/// conjuncts.
		/// </summary>
		private static string[] And = new string[]
                                   {
                                        "Con {0} and {1}"
                                   };

		/// <summary>
		/// Filled with (result, left, right), where the result name is the two operands joined by
		/// "+", e.g. "Con a+b + a b".
		/// </summary>
		private static string[] Add = new string[]
                              {
                                   "Con {0} + {1} {2}"
                              };

		/// <summary>
		/// Filled with (result, operand): ("-3", "3") defines -3 as the negation of 3, and ("-x",
		/// "x") defines -x.
		/// </summary>
		private static string[] Negate = new string[]
                                   {
                                        "Con {0} Negate {1}"
                                   };

		/// <summary>
		/// Filled with (result, left, right), where the result name is left and right joined by a
		/// dot, e.g. "Con 5.x * 5 x".
		/// </summary>
		private static string[] Mul = new string[]
                                   {
                                        "Con {0} * {1} {2}"
                                   };

		/// <summary>
		/// Filled with (variable, low, high): x in [2, 9] gives "Con Minx &gt;= x 2" and "Con Maxx
		/// &gt;= 9 x", and both are then asserted, so the bounds are inclusive. The low and high
		/// names must already be defined constants.
		/// </summary>
		private static string[] ConstrainVarValues = new string[]
                                        {
                                             "Con Min{0} >= {0} {1}",
                                             "Con Max{0} >= {2} {0}",
                                             "Assert Max{0}",
                                             "Assert Min{0}"
                                        };

		/// <summary>
		/// Has no placeholder, so the bit width passed with it is ignored.
		/// </summary>
		private static string[] EndConstraints = new string[]
                    {
                         "Check"
                    };

		#endregion

		/// <summary>
		/// Starts the constant cache with 0 and 1 because the Preamble already declares both;
		/// without these entries DefineConstant would emit a second declaration under the same
		/// name.
		/// </summary>
		public ConstraintsToLinearZ3()
		{
			this.DefinedConstants = new Dictionary<int, bool>();
			this.DefinedConstants.Add(0, true);
			this.DefinedConstants.Add(1, true);
		}

		/// <summary>
		/// Keys are the constant values, negative ones included, whose names have already been
		/// emitted. Only the presence of a key is checked, never its bool. The cache belongs to the
		/// instance, so a constant defined while building one clause list counts as present for
		/// every later list built with the same converter.
		/// </summary>
		private Dictionary<int, bool> DefinedConstants;

		public List<string> GenerateZ3NativeFileFromFormula(Formula formula, List<Variable> allVars,
			int bits)
		{
               List<string> clauses = new List<string>();

               throw new Exception("Does not handle dumping of raw constraints. Look at GenerateSMTLibFromFormula for hints");
		}

          private void addPreamble(List<string> clauses, int bits)
          {
               // These lines declare the bit-vector type, the operators and the constants 0 and 1
               // that later lines name, so they belong before those lines.
               clauses.AddRange(this.instantiateMultipleStrings(Preamble, bits));
          }

          private void addPostamble(List<string> clauses, int bits)
          {
               // Appends the single Check line.
               clauses.AddRange(this.instantiateMultipleStrings(EndConstraints, bits));
          }

          /// <summary>
          /// Ensures that a constant named by its decimal text exists. For -3, with neither 3 nor
          /// -3 cached, it emits "Num 3 3 bv{bits}", caches 3, then emits "Con -3 Negate 3" and
          /// caches -3. For -1 only the Negate line is emitted, since 1 is cached from the start. A
          /// value that is already cached emits nothing.
          /// </summary>
          private void DefineConstant(List<string> clauses, int factor, int bits)
          {
               if (!this.DefinedConstants.ContainsKey(factor))
               {
                    if (!this.DefinedConstants.ContainsKey(Math.Abs(factor)))
                    {
                         clauses.AddRange(this.instantiateMultipleStrings(Constant, Math.Abs(factor).ToString(),bits));
                         this.DefinedConstants[Math.Abs(factor)] = true;
                    }
				if (factor < 0)
					clauses.AddRange(this.instantiateMultipleStrings(Negate,
                                                            factor.ToString(), Math.Abs(factor).ToString()));
                    this.DefinedConstants[factor] = true;
               }
          }

          /// <summary>
          /// Emits the lines for one term and returns in outputName the name holding its value. The
          /// coefficient must be known and nonzero. A constant term is named by the coefficient
          /// itself. Otherwise the variables are multiplied together, seeded with the coefficient
          /// unless it is 1 or -1. So 5·x·y yields "5.x" then "5.x.y", -1·x yields "x" followed by
          /// "Con -x Negate x" and is named "-x", and 1·x yields just "x".
          /// </summary>
          private void termToClauses(List<string> clauses, Term term, out string outputName, int bits)
          {
               if (!term.Coefficient.IsKnown)
                    throw new Exception("The coefficient cannot be unknown");

               int factor = term.Coefficient.IntValue;

               if (factor == 0)
                    throw new Exception("Zero factor term");

               // The constant is defined even for coefficients 1 and -1, which do not seed the
               // product; for -1 this emits "Con -1 Negate 1" once per instance.
               this.DefineConstant(clauses, factor, bits);
               if (term.IsConstantTerm)
               {
                    // Constant factor - The coefficient was already added when the constant term was defined.
                    outputName = factor.ToString();
                    return;
               }

               // A null seed tells MultiplyVariables to start from the first variable, so no
               // multiplication by 1 or -1 is emitted.
               string initVar = null;
               if (factor != 1 && factor != -1)
               {
                    initVar = factor.ToString();
               }

               string mVarsName;
               List<string> varsInTerm = new List<string>();
               // Variables are named here by their ToString text, and the product lines refer to
               // that text.
               foreach (Variable v in term.GetVariables)
                    varsInTerm.Add(v.ToString());
               this.MultiplyVariables(clauses, varsInTerm, initVar, out mVarsName);

               if (factor == -1)
               {
                    outputName = "-" + mVarsName;
                    clauses.AddRange(this.instantiateMultipleStrings(Negate,
                                                            outputName, mVarsName));
               }
               else if (factor == 1)
               {
                    outputName = mVarsName;
               }
               else
               {
                    outputName = mVarsName;
               }
          }

          /// <summary>
          /// Emits a left-to-right chain of products and returns the final name in mult. With start
          /// "5" and vars [x, y] it emits "Con 5.x * 5 x" then "Con 5.x.y * 5.x y" and returns
          /// "5.x.y". With a null start the first variable is the seed, so a single variable emits
          /// nothing and is returned unchanged; a null start with an empty list throws on vars[0].
          /// </summary>
          private void MultiplyVariables(List<string> clauses, List<string> vars, string start, out string mult)
          {
               int i = 0;
               // if start name is null, initialize using the first var
               if (start == null)
               {
                    i = 1;
                    start = vars[0];
               }

               string result;

               // cumulative product along the variables
               string lastElementSummed = start; // running cumulative product
               while (i < vars.Count)
               {
                    string currentVarInMult = vars[i++];
                    result = lastElementSummed + "." + currentVarInMult;
                    clauses.AddRange(this.instantiateMultipleStrings(Mul,
                                                            result, lastElementSummed, currentVarInMult));
                    lastElementSummed = result;
               }
               mult = lastElementSummed;
          }

          /// <summary>
          /// Folds the term names into a left-associated sum: [a, b, c] emits "Con a+b + a b" and
          /// "Con a+b+c + a+b c" and returns "a+b+c". A single term emits nothing and is its own
          /// sum, and an empty list throws.
          /// </summary>
          private void additionToClauses(List<string> clauses, List<string> terms, out string sumName)
          {
               int i = 1;

               if (terms.Count == 0)
                    throw new Exception("Nothing to add");

               string first = terms[0];
               string newSumName;
               string lastSum = first;


               while (i < terms.Count)
               {
                    string term = terms[i++];
                    newSumName = lastSum + "+" + term;
                    clauses.AddRange(this.instantiateMultipleStrings(Add,
                                                            newSumName, lastSum, term));
                    lastSum = newSumName;
               }
               sumName = lastSum;
          }

          /// <summary>
          /// Both dictionaries must hold a list for every ClauseType value, or the indexer throws.
          /// Each satisfied clause gets its own assertion on its summed terms. Each unsatisfied
          /// clause only gets a named comparison. Those names are joined into "Con unsats and n1 n2
          /// ...", and "Notunsats" is asserted, so the unsatisfied clauses may not all hold
          /// together, while any single one of them still may.
          /// </summary>
          private void addEqualityOrInequalityConstraint(List<string> clauses,
               Dictionary<Clause.ClauseType, List<Clause>> satConstraints,
               Dictionary<Clause.ClauseType, List<Clause>> unsatConstraints, int bits)
          {
               // Add satisfactions
               foreach (object t in Enum.GetValues(typeof(Clause.ClauseType)))
               {
                    List<string> expressionsNames;
                    string summedTerms;
                    Clause.ClauseType type = (Clause.ClauseType)t;
                    foreach (Clause clause in satConstraints[type])
                    {
                         // Only Elements[0] is read; getAllConstraintsWithTypes throws for any
                         // clause that does not have exactly one element.
                         this.addTermsFromExpression(clauses, clause.Elements[0], bits, out expressionsNames);
                         this.additionToClauses(clauses, expressionsNames, out summedTerms);
                         this.assertRelationToZeroToClauses(clauses, summedTerms, type);
                    }
               }
               List<string> unsatAssertions = new List<string>();
               // Add unsatifactions
               foreach (object t in Enum.GetValues(typeof(Clause.ClauseType)))
               {
                    List<string> expressionsNames;
                    string summedTerms;
                    Clause.ClauseType type = (Clause.ClauseType)t;
                    foreach (Clause clause in unsatConstraints[type])
                    {
                         this.addTermsFromExpression(clauses, clause.Elements[0], bits, out expressionsNames);
                         this.additionToClauses(clauses, expressionsNames, out summedTerms);
                         string conName;
                         this.conForRelationToZeroToClauses(clauses, summedTerms, type, out conName);
                         unsatAssertions.Add(conName);
                    }
               }
               // Builds the space-separated operand list with no leading space; when there are no
               // unsatisfied clauses the list stays empty and the And line has no operands.
               string allUnsatExprsConcat = "";
               foreach (string unsati in unsatAssertions)
               {
                    allUnsatExprsConcat += (allUnsatExprsConcat == "" ? "" : " ") + unsati;
               }

               // The conjunction gets this fixed name rather than one built from its operands.
               string unsatName = "unsats";
               clauses.AddRange(this.instantiateMultipleStrings(And,
                                                            unsatName, allUnsatExprsConcat));

               clauses.AddRange(this.instantiateMultipleStrings(AssertNegation,
                                                            unsatName));
          }

          /// <summary>
          /// Defines the comparison with zero without asserting it and returns its name. For
          /// example, "a+b" with Less gives the name "a+b&lt;0" and the line "Con a+b&lt;0 &lt; a+b
          /// 0". The operator symbols are those the Preamble declares, and 0 is the constant from
          /// the Preamble.
          /// </summary>
          private void conForRelationToZeroToClauses(List<string> clauses, string exprName, 
               Clause.ClauseType type, out string conName)
          {
               string compOp;

               switch (type)
               {
                    case Clause.ClauseType.Disequality:
                         compOp = "!=";
                         break;
                    case Clause.ClauseType.Equality:
                         compOp = "==";
                         break;
                    case Clause.ClauseType.GreaterEqual:
                         compOp = ">=";
                         break;
                    case Clause.ClauseType.LessEqual:
                         compOp = "<=";
                         break;
                    case Clause.ClauseType.Greater:
                         compOp = ">";
                         break;
                    case Clause.ClauseType.Less:
                         compOp = "<";
                         break;
                    default:
                         throw new Exception("Unknown clause type");
               }
               conName = exprName + compOp + "0";
               clauses.AddRange(this.instantiateMultipleStrings(Compare,
                                                            exprName, compOp, conName));
          }

          /// <summary>
          /// Terms with a zero coefficient are skipped here, before termToClauses, which would
          /// throw on them. If every term is zero, the returned list is empty and the following
          /// additionToClauses call throws.
          /// </summary>
          private void addTermsFromExpression(List<string> clauses,
               Expression e, int bits, out List<string> addedTerms)
          {
               addedTerms = new List<string>();
               string outputName;
               foreach (Term t in e.Terms)
               {
                    if (t.Coefficient.IntValue != 0)
                    {
                         this.termToClauses(clauses, t, out outputName, bits);
                         addedTerms.Add(outputName);
                    }
               }
          }

          /// <summary>
          /// Picks the two-line template for the clause type and fills it with the expression name:
          /// "a+b" with Greater emits "Con conIsGTZeroa+b &gt; a+b 0" and "Assert conIsGTZeroa+b".
          /// </summary>
          private void assertRelationToZeroToClauses(List<string> clauses, string exprName, Clause.ClauseType type)
          {
               string[] assertions;
               switch (type)
               {
                    case Clause.ClauseType.Disequality:
                         assertions = AssertNotZero;
                         break;
                    case Clause.ClauseType.Equality:
                         assertions = AssertZero;
                         break;
                    case Clause.ClauseType.GreaterEqual:
                         assertions = AssertGTEZero;
                         break;
                    case Clause.ClauseType.LessEqual:
                         assertions = AssertLTEZero;
                         break;
                    case Clause.ClauseType.Greater:
                         assertions = AssertGTZero;
                         break;
                    case Clause.ClauseType.Less:
                         assertions = AssertLTZero;
                         break;
                    default:
                         throw new Exception("Unknown clause type");
               }
               clauses.AddRange(this.instantiateMultipleStrings(assertions, exprName));
          }

          /// <summary>
          /// First collects the distinct bounds of all ranges and defines each one as a constant,
          /// so the bound lines can name them; a negative bound such as -2 gets "Num 2 2 bv{bits}"
          /// plus a Negate line. Then every variable gets an inclusive lower and upper bound
          /// assertion.
          /// </summary>
          private void addRangeConstraintsOnVariables(List<string> clauses, Dictionary<Variable, Range> ranges, int bits)
          {
			List<int> valuesInRange = new List<int>();
			Range value;
               foreach (Range rng in ranges.Values)
               {
                    value = rng;
				if (!valuesInRange.Contains(value.Low))
					valuesInRange.Add(value.Low);
				if (!valuesInRange.Contains(value.High))
					valuesInRange.Add(value.High);
			}
               foreach (int lr in valuesInRange)
				this.DefineConstant(clauses, lr, bits);
			foreach (Variable v in ranges.Keys)
			{
                    // TryGetValue always finds the key, since v comes from the same dictionary's
                    // Keys.
                    ranges.TryGetValue(v, out value);
                    clauses.AddRange(this.instantiateMultipleStrings(ConstrainVarValues,
                                                            v, value.Low, value.High));
               }
          }

          /// <summary>
          /// Emits the VarDecl pair for each variable in list order, with the given bit width and
          /// the variable's Name.
          /// </summary>
          private void addDeclarationsForAllVars(List<string> clauses, List<Variable> vars, int bits)
          {
               foreach (Variable v in vars)
                    clauses.AddRange(this.instantiateMultipleStrings(VarDecl, bits, v.Name));
          }
	}
}
