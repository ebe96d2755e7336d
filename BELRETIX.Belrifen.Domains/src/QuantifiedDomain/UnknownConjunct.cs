/*
 * Represents one hole in a template. A hole has an ordered set of variables, optional fixed
 * integer coefficients for some of them, a program/disjunct/conjunct location triple and a
 * negation flag. It is built either by copying given collections or by parsing comma-separated
 * "var:coeff" pairs, where "*" and "1" map to BaseUnknownTemplate's sentinels and "#" means both
 * sentinels with no coefficients. Equality and hashing use only the location triple and the
 * negation flag, so two holes at the same location compare equal whatever their variables.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;
#endregion

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class UnknownConjunct : UnknownConvexElement
    {
        /// <summary>
        /// Variables are kept in order of first appearance; GetVarSet and GetCoefficients return
        /// these live objects, not copies.
        /// </summary>
        private List<Variable> varSet;
        private Dictionary<Variable, int> coefficients;
        private int programLocOffset;
        private int disjunctLocOffset;
        private int conjunctLocOffset;

        bool negated;

        public List<Variable> GetVarSet
        {
            get
            {
                return this.varSet;
            }
        }

        public Dictionary<Variable, int> GetCoefficients
        {
            get
            {
                return this.coefficients;
            }
        }

        public int ProgramLocationOffset
        {
            get
            {
                return this.programLocOffset;
            }
        }
        public int DisjunctLocationOffset
        {
            get
            {
                return this.disjunctLocOffset;
            }
        }

        /// <summary>
        /// The conjunct offset takes part in Equals and GetHashCode, so setting it changes the
        /// hole's identity.
        /// </summary>
        public int ConjunctLocationOffset
        {
            get
            {
                return this.conjunctLocOffset;
            }
            set
            {
                this.conjunctLocOffset = value;
            }
        }

        public bool IsNegated
        {
            get
            {
                return this.negated;
            }
        }

        /// <summary>
        /// Returns true for "#" or any text containing ':', unless the text also contains "=&gt;".
        /// For example "x:?" is true and "a=&gt;b:c" is false.
        /// </summary>
        public static bool IsUnknownConjunct(string templateStr)
        {
            if (templateStr.Contains("=>") && templateStr.Contains(":"))
                return false;
            return (templateStr.Contains(":") || templateStr.Equals("#"));
        }

        /// <summary>
        /// Both copies are shallow: later changes to the caller's collections do not reach this
        /// hole, but the Variable objects themselves are shared.
        /// </summary>
        public UnknownConjunct(List<Variable> varSet, Dictionary<Variable, int> varCoeffs, int prgLoc, int disjLoc, int cnjLoc, bool negated)
        {
            //Copy varSet
            this.varSet = new List<Variable>(varSet);
            //Copy the dictionary
            this.coefficients = new Dictionary<Variable, int>(varCoeffs);

            this.programLocOffset = prgLoc;
            this.disjunctLocOffset = disjLoc;
            this.conjunctLocOffset = cnjLoc;

            this.negated = negated;
        }

        //Constructor to parse an unknown hole from a string
        public UnknownConjunct(string templateStr, int prgLoc, int disjLoc, int cnjLoc)
        {
            this.programLocOffset = prgLoc;
            this.disjunctLocOffset = disjLoc;
            this.conjunctLocOffset = cnjLoc;
            this.negated = false;
            this.varSet = new List<Variable>();
            this.coefficients = new Dictionary<Variable, int>();

            // "#" gives the [all-variables, constant] pair that getTemplateForHole recognises.
            if (templateStr.Equals("#"))
            {
                this.varSet.Add(BaseUnknownTemplate.GetVariableForAllVars());
                this.varSet.Add(BaseUnknownTemplate.GetVariableForConstant());
                return;
            }

            // For example "x:2,*:?" gives the variables [x, all-variables] and the coefficients
            // {x: 2}. Any text after a second colon is ignored, and a repeated variable throws.
            foreach (string varmultStr in templateStr.Split(','))
            {
                if (!varmultStr.Contains(":"))
                    throw new Exception("Variable spec needs form: (var|*):(const|?)");

                string[] varcoeff = varmultStr.Split(':');
                Variable var;
                int? multiplier;

                tryParseVarAndCoeff(varcoeff[0], out var, varcoeff[1], out multiplier);
                if (this.varSet.Contains(var))
                    throw new Exception("Attempt to override * specification for vars");

                this.varSet.Add(var);

                // "?" leaves the variable without a coefficient, so it is free.
                if (multiplier != null)
                    this.coefficients.Add(var, (int)multiplier);
            }
        }

        /// <summary>
        /// int.Parse throws FormatException when the coefficient is neither "?" nor an integer.
        /// </summary>
        private void tryParseVarAndCoeff(string varStr, out Variable var, string coeffStr, out int? coeff)
        {
            switch (varStr.Trim())
            {
                case "*":
                    var = BaseUnknownTemplate.GetVariableForAllVars();
                    break;
                case "1":
                    var = BaseUnknownTemplate.GetVariableForConstant();
                    break;
                default:
                    var = getVarFromStr(varStr);
                    break;
            }

            switch (coeffStr.Trim())
            {
                case "?":
                    coeff = null;
                    break;
                default:
                    coeff = int.Parse(coeffStr);
                    break;
            }
        }

        private Variable getVarFromStr(string varStr)
        {
            return ExpressionFactory.GetInstance().GetVariable(varStr) as Variable;
        }

        internal UnknownConjunct GetCopy()
        {
            return new UnknownConjunct(this.varSet, this.coefficients, this.programLocOffset, this.disjunctLocOffset, this.conjunctLocOffset, this.negated);
        }

        /// <summary>
        /// Shows only the negation flag and the location, for example {-unknown(3,0,1)}.
        /// </summary>
        public override string ToString()
        {
            return "{" +
                    (this.negated ? "-" : "") +
                    "unknown(" + 
                    this.programLocOffset + "," + 
                    this.disjunctLocOffset + "," + 
                    this.conjunctLocOffset + ")" +
                   "}";
        }

        /// <summary>
        /// Returns a one-element list holding a copy with the flag flipped; the original is
        /// unchanged, and negating twice restores the flag.
        /// </summary>
        public List<UnknownConjunct> Negate()
        {
            UnknownConjunct un = this.GetCopy();
            un.negated = !un.negated;
            return new List<UnknownConjunct>() { un };
        }

        public override bool Equals(object obj)
        {
            if (obj is UnknownConjunct == false)
                return false;
            UnknownConjunct other = obj as UnknownConjunct;

            return
                (this.negated == other.negated) &&
                (this.programLocOffset == other.programLocOffset) &&
                (this.disjunctLocOffset == other.disjunctLocOffset) &&
                (this.conjunctLocOffset == other.conjunctLocOffset);
        }

        /// <summary>
        /// XOR of the same four fields that Equals compares, so equal holes get equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            int ret = this.negated.GetHashCode();
            ret ^= this.programLocOffset.GetHashCode();
            ret ^= this.disjunctLocOffset.GetHashCode();
            ret ^= this.conjunctLocOffset.GetHashCode();
            return ret;
        }
    }
}
