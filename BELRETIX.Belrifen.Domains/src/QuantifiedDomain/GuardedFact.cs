/*
 * Represents an implication G => F between two quantified atoms over one CDom domain, with an
 * always-true guard encoded as the domain's top element. Constructors that take only a fact or a
 * truth value build that top guard themselves. Copying, equality, hashing and substitution cleanup
 * delegate to both atoms. The truth tests and Negate only handle a true guard, and Negate swaps
 * the fact in place, so every holder of the object sees the change.
 */
using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;
namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class GuardedFact : BaseElement
    {
        // G => F
        // Where F is the fact
        // G is the guard
        private CDom Dom;
        private QuantifiedAtom guard;
        private QuantifiedAtom fact;
        public QuantifiedAtom G { get { return guard;    } }
        public QuantifiedAtom F { get { return fact;     } }
        public CDom DOM { get { return Dom; } }
        /// <summary>
        /// Guard unknown first, then fact unknown, so the list has zero to two entries.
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
        public GuardedFact(CDom dom, QuantifiedAtom g, QuantifiedAtom f)
        {
            Dom = dom;
            guard = g;
            fact = f;
        }

        public GuardedFact(CDom dom, bool truth)
        {
            Dom = dom;
            guard = new QuantifiedAtom(dom.GetTop());
            // A false fact is stored as the domain's bottom, so GuardedFact(dom, false) is top =>
            // bottom and IsFalse holds for it.
            fact = new QuantifiedAtom(truth ? dom.GetTop() : dom.GetBottom());
        }

         public GuardedFact(CDom dom, IAbstractElement elem)
        {
            Dom = dom;
            guard = new QuantifiedAtom(dom.GetTop());
            fact = new QuantifiedAtom(elem as CDomElem);
        }

         public GuardedFact(CDom dom, QuantifiedAtom elem)
        {
            Dom = dom;
            guard = new QuantifiedAtom(dom.GetTop());
            fact = elem;
        }

        public GuardedFact GetCopy()
        {
            return new GuardedFact(Dom, G.GetCopy(), F.GetCopy());
        }

        /// <summary>
        /// Unknowns are renamed through the bijection where it has a forward entry, and copied
        /// unchanged otherwise.
        /// </summary>
        public GuardedFact GetCopy(Bijection<UnknownConjunct, UnknownConjunct> b)
        {
            return new GuardedFact(Dom, G.GetCopy(b), F.GetCopy(b));
        }

        public bool Implies(GuardedFact fact)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// The guard must be true, so a fact of bottom under any other guard is not reported false
        /// here.
        /// </summary>
        public bool IsFalse
        {
            get
            {
                return G.IsTrue(Dom) && F.IsFalse(Dom);
            }
        }

        public bool IsTrue
        {
            get
            {
                return G.IsTrue(Dom) && F.IsTrue(Dom);
            }
        }

        /// <summary>
        /// A true guard is omitted and a true fact prints as True, so GuardedFact(dom, true) prints
        /// just True.
        /// </summary>
        public override string ToString()
        {
            return (G.IsTrue(Dom) ? "" : G.ToString() + "=>")
                   + (F.IsTrue(Dom) ? "True" : F.ToString());
        }

        public override bool Equals(object obj)
        {
            if (!(obj is GuardedFact))
                return false;
            GuardedFact gf = obj as GuardedFact;
            return F.Equals(gf.F) && G.Equals(gf.G);
        }

        public override int GetHashCode()
        {
            return G.GetHashCode() ^ F.GetHashCode();
        }

        /// <summary>
        /// The fact must negate to exactly one atom, so a known part with two atomic facts throws.
        /// </summary>
        public void Negate()
        {
            List<QuantifiedAtom> negateFact;
            if (G.IsTrue(Dom))
                negateFact = F.Negate();
            else
                throw new Exception("Unimplemented: When guard in G=>F is anything but true.");
            if (negateFact.Count != 1)
                throw new Exception("Unimplemented: More than one negated fact was generated.");
            fact = negateFact[0];
        }


        #region IGenericElement Members

        public BaseElement Clone()
        {
            return GetCopy();
        }
        #endregion

        public List<Variable> VariablesReferenced
        {
            get { throw new Exception("Unimplemented"); }
        }

        public void applySubstitution(ILValue sub, Expr with)
        {
            throw new Exception("Unimplemented");
        }

        public void applyNegatedStatements(List<Statement> stmts)
        {
            throw new Exception("Unimplemented");
        }

        public void cleanupSubstitutions()
        {
            F.cleanupSubstitutions();
            G.cleanupSubstitutions();
        }
    }
}
