/*
 * Wraps a list of ProgramConstraint objects: the constructor stores the given list by reference
 * and SAT returns that same list, so changes through either are shared.
 */
using System;
using System.Collections.Generic;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// The program constraints QuantifiedSAT.solveConstraints must satisfy.
    /// </summary>
    public class QuantifiedConstraints
    {
        private List<ProgramConstraint> sat;

        public QuantifiedConstraints(List<ProgramConstraint> sat)
        {
            this.sat = sat;
        }

        public List<ProgramConstraint> SAT
        {
            get { return sat; }
        }
    }
}
