using System;
using System.Collections.Generic;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// The Inv of QuantifiedSAT. The mother invariant is the factory: each unknown it creates is a
    /// disjunction of maxDisjuncts disjuncts built from the template, kept in Unknowns by its ID.
    /// Disjunct d of unknown ID gets the unknown id ID * maxDisjuncts + d, so with one disjunct the
    /// two ids agree.
    /// </summary>
    public class QuantifiedInvariant : Inv
    {
        private int id;
        private int maxDisjuncts;
        private QuantifiedSAT satInst;
        private DisjunctElement[] invariant;
        private Dictionary<int, QuantifiedInvariant> unknowns = new Dictionary<int, QuantifiedInvariant>();

        public QuantifiedInvariant(int maxDisjuncts, QuantifiedSAT satInst)
        {
            this.id = -1;
            this.maxDisjuncts = maxDisjuncts;
            this.satInst = satInst;
            this.invariant = new DisjunctElement[0];
        }

        public int ID
        {
            get { return id; }
        }

        public Dictionary<int, QuantifiedInvariant> Unknowns
        {
            get { return unknowns; }
        }

        /// <summary>
        /// True when no disjunct is unknown, as for the mother invariant itself.
        /// </summary>
        public bool IsKnown()
        {
            return Array.TrueForAll(invariant, d => d.IsKnown);
        }

        /// <summary>
        /// The disjuncts share their template, so the first one gives the type.
        /// </summary>
        public UnknownType getType
        {
            get { return invariant[0].getType; }
        }

        public DisjunctElement[] GetInvariantObject()
        {
            return invariant;
        }

        /// <summary>
        /// The template entries, such as "x:?" and "1:?", form one conjunct "(x:?,1:?)".
        /// </summary>
        public Inv CreateNewUnknown(string procName, List<string> template, ConstraintMode mode)
        {
            QuantifiedInvariant inv = new QuantifiedInvariant(maxDisjuncts, satInst);
            inv.id = unknowns.Count;
            inv.invariant = new DisjunctElement[maxDisjuncts];
            for (int d = 0; d < maxDisjuncts; d++)
            {
                int unknownID = inv.id * maxDisjuncts + d;
                BaseUnknownTemplate t = new BaseUnknownTemplate("(" + string.Join(",", template) + ")", unknownID, d, UnknownCreed.Invariant, satInst.TOP);
                inv.invariant[d] = t.ToDisjunctElement(procName, unknownID, satInst, mode);
            }
            unknowns.Add(inv.id, inv);
            return inv;
        }
    }
}
