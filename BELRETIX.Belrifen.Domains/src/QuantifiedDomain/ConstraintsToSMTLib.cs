using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain.Linear;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
	/// <summary>
	/// Emits an SMT-LIB 2 script over signed bit-vectors of one width, one command per line. The
	/// script also prints the sections QuantifiedSAT reads back: the verdict under "function
	/// interpretations:", then a get-value line per variable under "partitions:", and stats after
	/// a last "function interpretations:".
	/// </summary>
	public class ConstraintsToSMTLib : ConstraintsToZ3
	{
		/// <summary>
		/// Indexed by Clause.ClauseType and BooleanConstraint.Operator.
		/// </summary>
		private static string[] Relations = { "distinct", "=", "bvsge", "bvsle", "bvsgt", "bvslt" };
		private static string[] Connectives = { "and", "or", "not", "=>" };

		private int bits;
		private Dictionary<Variable, Range> ranges;

		/// <summary>
		/// Sat clauses are asserted one by one and the conjunction of the unsat clauses is asserted
		/// false. With LimitMaxNumConsts at most maxNonZeroConsts template constants (names
		/// starting with 'c') are nonzero.
		/// </summary>
		public List<string> GenerateSMTLibFromFormula(Formula formula, List<Variable> allVars, int bits, int maxNonZeroConsts)
		{
			this.bits = bits;
			this.ranges = formula.RangeConstraints;
			List<string> lines = new List<string>();
			lines.Add("(set-option :pp.bv_literals false)");
			lines.Add("(set-logic QF_BV)");
			foreach (Variable v in allVars)
				lines.Add("(declare-fun " + v.Name + " () (_ BitVec " + bits + "))");
			foreach (Variable v in ranges.Keys)
				lines.Add("(assert (and (bvsle " + constant(ranges[v].Low) + " " + v.Name + ") (bvsle " + v.Name + " " + constant(ranges[v].High) + ")))");

			Dictionary<Clause.ClauseType, List<Clause>> satConstr = new Dictionary<Clause.ClauseType, List<Clause>>();
			Dictionary<Clause.ClauseType, List<Clause>> unsatConstr = new Dictionary<Clause.ClauseType, List<Clause>>();
			foreach (Clause.ClauseType t in Enum.GetValues(typeof(Clause.ClauseType)))
			{
				satConstr.Add(t, new List<Clause>());
				unsatConstr.Add(t, new List<Clause>());
			}
			this.getAllConstraintsWithTypes(formula, satConstr, unsatConstr);
			string unsats = "";
			foreach (Clause.ClauseType t in satConstr.Keys)
			{
				foreach (Clause c in satConstr[t])
					lines.Add("(assert " + relation(c.Elements[0], t) + ")");
				foreach (Clause c in unsatConstr[t])
					unsats += " " + relation(c.Elements[0], t);
			}
			if (unsats != "")
				lines.Add("(assert (not (and" + unsats + ")))");
			foreach (BooleanConstraint bc in formula.RawBooleanClauses)
				lines.Add("(assert " + boolean(bc) + ")");

			if (limitMaxNumConsts)
			{
				string nonZero = "";
				foreach (Variable v in allVars)
					if (v.Name.StartsWith("c"))
						nonZero += " (ite (= " + v.Name + " " + constant(0) + ") " + constant(0) + " " + constant(1) + ")";
				lines.Add("(assert (bvsle (bvadd " + constant(0) + nonZero + ") " + constant(maxNonZeroConsts) + "))");
			}

			lines.Add("(echo \"function interpretations:\")");
			lines.Add("(check-sat)");
			lines.Add("(echo \"partitions:\")");
			foreach (Variable v in allVars)
				lines.Add("(get-value (" + v.Name + "))");
			lines.Add("(echo \"function interpretations:\")");
			return lines;
		}

		/// <summary>
		/// The two's-complement literal, so -3 at 8 bits is (_ bv253 8).
		/// </summary>
		private string constant(int value)
		{
			return "(_ bv" + (value < 0 ? (1L << bits) + value : value) + " " + bits + ")";
		}

		private string relation(Expression e, Clause.ClauseType type)
		{
			return "(" + Relations[(int)type] + " " + expression(e) + " " + constant(0) + ")";
		}

		/// <summary>
		/// A null constraint is one whose templates all expanded to TRUE.
		/// </summary>
		private string boolean(BooleanConstraint bc)
		{
			if (bc == null)
				return "true";
			if (bc.IsAtomic)
				return relation(bc.GetAtom.Elements[0], bc.GetAtom.LookupType(bc.GetAtom.Elements[0]));
			string s = "(" + Connectives[(int)bc.GetOp];
			foreach (BooleanConstraint arg in bc.GetArgs)
				s += " " + boolean(arg);
			return s + ")";
		}

		private string expression(Expression e)
		{
			List<string> terms = new List<string>();
			foreach (Term t in e.Terms)
				if (t.Coefficient.IntValue != 0)
					terms.Add(term(t.Coefficient.IntValue, t.GetVariables));
			if (terms.Count == 0)
				return constant(0);
			return terms.Count == 1 ? terms[0] : "(bvadd " + string.Join(" ", terms) + ")";
		}

		/// <summary>
		/// factor times the product of vars. With EnumerateMultiplication, a product of several
		/// variables where one ranges over at most ExpansionThreshold values becomes an ite over
		/// that variable's values, leaving one variable fewer to multiply.
		/// </summary>
		private string term(int factor, List<Variable> vars)
		{
			if (factor == 0 || vars == null || vars.Count == 0)
				return constant(factor);
			Variable e = !factorOutMult || vars.Count < 2 ? null :
				vars.Find(v => ranges.ContainsKey(v) && ranges[v].High - ranges[v].Low < expansionThreshold);
			if (e != null)
			{
				List<Variable> rest = new List<Variable>(vars);
				rest.Remove(e);
				string ite = term(factor * ranges[e].Low, rest);
				for (int val = ranges[e].Low + 1; val <= ranges[e].High; val++)
					ite = "(ite (= " + e.Name + " " + constant(val) + ") " + term(factor * val, rest) + " " + ite + ")";
				return ite;
			}
			string product = string.Join(" ", vars.ConvertAll(v => v.Name));
			if (factor != 1 && factor != -1)
				product = constant(factor) + " " + product;
			if (product.Contains(" "))
				product = "(bvmul " + product + ")";
			return factor == -1 ? "(bvneg " + product + ")" : product;
		}
	}
}
