/*
 * Orders variables by their Name strings, and holds plain public counters of variables, equalities
 * and inequalities.
 */
using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class VariableCompare : System.Collections.Generic.IComparer<Variable>
    {
        /// <summary>
        /// This is an explicit interface implementation, so it can be called only through
        /// IComparer&lt;Variable&gt;.
        /// </summary>
        int System.Collections.Generic.IComparer<Variable>.Compare(Variable a, Variable  b)
        {
            return a.Name.CompareTo(b.Name);
        }
   }

    public class ConstraintsStats
    {
        public int NumVars;
        public int NumEqualities;
        public int NumInequalities;
    }

}
