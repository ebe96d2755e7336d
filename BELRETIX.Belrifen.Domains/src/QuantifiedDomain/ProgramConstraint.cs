namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// A verification condition Lhs => Rhs between the elements at two program points; LhsID and
    /// RhsID are -42 for conditions not taken from the program.
    /// </summary>
    public class ProgramConstraint
    {
        private CompositeDomain lhs, rhs;
        private int lhsID, rhsID;

        public ProgramConstraint(CompositeDomain lhs, CompositeDomain rhs, int lhsID, int rhsID)
        {
            this.lhs = lhs;
            this.rhs = rhs;
            this.lhsID = lhsID;
            this.rhsID = rhsID;
        }

        public CompositeDomain Lhs { get { return lhs; } }
        public CompositeDomain Rhs { get { return rhs; } }
        public int LhsID { get { return lhsID; } }
        public int RhsID { get { return rhsID; } }

        public override string ToString()
        {
            return lhsID + ": " + lhs + "\n=> " + rhsID + ": " + rhs;
        }
    }
}
