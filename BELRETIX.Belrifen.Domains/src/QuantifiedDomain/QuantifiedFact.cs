/*
 * Represents a universally quantified template fact, for all K: G => F, made of bound variables
 * and two quantified atoms. ParseQuantified turns text such as forall i,j:(guard)=>(fact) into
 * one. Each bracketed atom goes to QuantifiedAtom's parsing constructor with the same program,
 * disjunct and conjunct locations. Cloning, equality, hashing and substitution cleanup cover all
 * three parts, and equality treats the bound variables as a set.
 */
using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;
namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class QuantifiedFact : UnknownConvexElement 
    {
        private List<Variable> kVec;
        private QuantifiedAtom guard;
        private QuantifiedAtom fact;
        public List<Variable> K { get { return kVec; } set { kVec = value; } }
        public QuantifiedAtom G { get { return guard; } set { guard = value; } }
        public QuantifiedAtom F { get { return fact; } set { fact = value; } }

        public QuantifiedFact(List<Variable> vars, QuantifiedAtom GElem, QuantifiedAtom FElem)
        {
            K = vars;
            G = GElem;
            F = FElem;
        }

        internal static bool IsQuantifiedFact(string s)
        {
            return s.StartsWith("forall ") && s.Contains(":") && s.Contains("=>");
        }

        /// <summary>
        /// Unlike IsQuantifiedFact, this does not require "=&gt;".
        /// </summary>
        internal static bool IsQuantifiedTemplate(string s)
        {
            return s.StartsWith("forall ") && s.Contains(":");
        }

        internal static QuantifiedFact ParseQuantified(AbsElementParser parser, string s, int prgLoc, int disjLoc, int cnjLoc)
        {
            if (!s.StartsWith("forall "))
                throw new Exception("Not a quantified fact.");
            s = s.Substring("forall ".Length);
            string paramStr, guardStr, factStr;
            // Splitting on both ":" and "=>" must give exactly three pieces, so the guard and fact
            // texts may contain neither separator. Guard and fact are not trimmed: "forall
            // i:(A)=>(B)" parses, while "forall i: (A) => (B)" yields " (A) ", which the atom
            // constructor rejects as unbracketed.
            string[] paramAndRem = s.Split(new string[] { ":","=>"}, StringSplitOptions.None);
            if (paramAndRem.Length != 3)
                throw new Exception("Could not parse Quantified fact");
            paramStr = paramAndRem[0];
            guardStr = paramAndRem[1];
            factStr = paramAndRem[2];
            List<Variable> paramVars = new List<Variable>();
            // Parameter names are split on commas, and surrounding spaces are trimmed from the
            // variable names.
            string[] paramStrArr = paramStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string pm in paramStrArr)
                paramVars.Add(ExpressionFactory.GetInstance().GetVariable(pm.Trim()) as Variable);
            QuantifiedAtom QGuard = new QuantifiedAtom(parser, guardStr, prgLoc, disjLoc, cnjLoc);
            QuantifiedAtom QFact = new QuantifiedAtom(parser, factStr, prgLoc, disjLoc, cnjLoc);
            return new QuantifiedFact(paramVars, QGuard, QFact);

        }

        /// <summary>
        /// The variable list is copied, so a later change to K on either fact leaves the other
        /// alone, and both atoms are copied with GetCopy.
        /// </summary>
        internal QuantifiedFact Clone()
        {
            return new QuantifiedFact(new List<Variable>(K), G.GetCopy(), F.GetCopy());
        }

        internal QuantifiedFact Clone(Bijection<UnknownConjunct, UnknownConjunct> b)
        {
            return new QuantifiedFact(new List<Variable>(K), G.GetCopy(b), F.GetCopy(b));
        }

        /// <summary>
        /// The printed form differs from the parsed one: bound variables i and j give
        /// "*i,j*:G=&gt;F".
        /// </summary>
        public override string ToString()
        {
            string paramStr = "";
            foreach (Variable v in K)
                paramStr = paramStr + (paramStr == "" ? "" : ",") + v;
            return "*" + paramStr + "*:" + G.ToString() + "=>" + F.ToString();
        }
        /// <summary>
        /// Guard unknown before fact unknown, at most two entries.
        /// </summary>
        public List<UnknownConjunct> Unknowns
        {
            get
            {
                List<UnknownConjunct> lst = new List<UnknownConjunct>();
                if (G.Unknown != null)
                    lst.Add(G.Unknown);
                if (F.Unknown != null)
                    lst.Add(F.Unknown);
                return lst;
            }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is QuantifiedFact))
                return false;
            QuantifiedFact otherQF = obj as QuantifiedFact;
            // Bound variables are compared as sets, so their order in K does not matter.
            return F.Equals(otherQF.F) && G.Equals(otherQF.G) && new HybridSet<Variable>(K).Equals(new HybridSet<Variable>(otherQF.K));
        }

        public override int GetHashCode()
        {
            int hashCode = (F.GetHashCode() ^ G.GetHashCode());
            foreach (Variable v in K)
                hashCode ^= v.GetHashCode();
            return hashCode;
        }

        public void cleanupSubstitutions()
        {
            G.cleanupSubstitutions();
            F.cleanupSubstitutions();
        }
    }
}
