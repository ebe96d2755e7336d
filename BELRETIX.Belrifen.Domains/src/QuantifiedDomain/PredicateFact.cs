/*
 * Abstract base for facts built from a fixed list of quantified atoms plus a polarity for each
 * unknown conjunct they involve. Text of the form (ite:...) is recognised and handed to the ITE
 * subclass's parser. Every operation that builds a new fact, both Clone overloads and
 * ApplyToEachAtom, goes through InstantiateFact, which picks the subclass from the atom count.
 * Equality compares atoms by position and the polarity map entry by entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;
namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public abstract class PredicateFact
    {
        public enum Type { ITE, LOOP }

        protected CDom Dom;
        protected List<QuantifiedAtom> _Atoms;
        protected Dictionary<UnknownConjunct, Polarity> _Polarity;
        public abstract bool IsTrue(CDom Dom);
        public abstract bool IsFalse(CDom cDom);
        public abstract QuantifiedAtom GetUnknownAtom();
        public CDom DOM { get { return Dom; } }

        public static bool IsPredicateFactPrefix(string p)
        {
            return p.Equals("ite");
        }

        /// <summary>
        /// Throws rather than returning false when the string is not wrapped in parentheses. For
        /// "(ite:x)" the inner text is "ite:x", and "ite", the part before the first colon, is the
        /// prefix checked.
        /// </summary>
        public static bool IsPredicateFact(string s)
        {
            if (!s.StartsWith("(") || !s.EndsWith(")"))
                throw new Exception("Incorrect bracketing");
            string s2 = s.Substring(1, s.Length - 2);
            return s2.Contains(':') && IsPredicateFactPrefix(s2.Substring(0, s2.IndexOf(':')));
        }

        /// <summary>
        /// The subclass parser gets the text after "ite:", the extra skipped character being the
        /// colon, so "(ite:abc)" passes "abc".
        /// </summary>
        public static PredicateFact ParsePredicated(CDom dom, AbsElementParser parser, string s, int prgLoc, int disjLoc, int cnjLoc)
        {
            if (!IsPredicateFact(s))
                throw new Exception("Not a predicated fact.");
            string s2 = s.Substring(1, s.Length - 2);
            if (s2.StartsWith("ite"))
                return ITEPredicateFact.ParseITEPredicated(dom, parser, s2.Substring("ite".Length + 1), prgLoc, disjLoc, cnjLoc);
            else
                throw new Exception("Unrecognized");
        }

        /// <summary>
        /// Three atoms is the only count that yields a fact, an ITEPredicateFact; any other count
        /// throws.
        /// </summary>
        internal static PredicateFact InstantiateFact(CDom Dom, List<QuantifiedAtom> atoms, Dictionary<UnknownConjunct, Polarity> poles)
        {
            if (atoms.Count == 3)
                return new ITEPredicateFact(Dom, atoms, poles);
            else
                throw new Exception("Count == 3 indicates an ITE predicate. Otherwise dont know what to do.");
        }

        /// <summary>
        /// Atoms are deep-copied with GetCopy, while the polarity map becomes a new dictionary
        /// holding the same unknown keys.
        /// </summary>
        internal PredicateFact Clone()
        {
            List<QuantifiedAtom> copyAtoms = new List<QuantifiedAtom>();
            Dictionary<UnknownConjunct, Polarity> copyPolarity = new Dictionary<UnknownConjunct,Polarity>(Polarity);
            for(int i=0;i<_Atoms.Count; i++)
                    copyAtoms.Add(_Atoms[i].GetCopy());
            return InstantiateFact(Dom, copyAtoms, copyPolarity);
        }

        /// <summary>
        /// Polarities are re-keyed through the bijection. When two unknowns map to the same target,
        /// their polarities must agree, or the copy throws.
        /// </summary>
        internal PredicateFact Clone(Bijection<UnknownConjunct, UnknownConjunct> b)
        {
            List<QuantifiedAtom> copyAtoms = new List<QuantifiedAtom>();
            Dictionary<UnknownConjunct, Polarity> copyPolarity = new Dictionary<UnknownConjunct, Polarity>();
            foreach (UnknownConjunct uc in Polarity.Keys)
            {
                UnknownConjunct fwd = b.LookupFwd(uc);
                if (!copyPolarity.ContainsKey(fwd))
                    copyPolarity.Add(fwd, Polarity[uc]);
                else if (copyPolarity[fwd] != Polarity[uc])
                    throw new Exception("Reassignment incompatible.");
            }
            for (int i = 0; i < _Atoms.Count; i++)
                copyAtoms.Add(_Atoms[i].GetCopy(b));
            return InstantiateFact(Dom, copyAtoms, copyPolarity);
        }

        public List<UnknownConjunct> Unknowns
        {
            get{
                List<UnknownConjunct> lst = new List<UnknownConjunct>();
                foreach (QuantifiedAtom qA in _Atoms)
                    if (qA.Unknown != null)
                        lst.Add(qA.Unknown);
                return lst;
            }
        }

        /// <summary>
        /// Like Unknowns, this follows atom order, so an atom with both a known and an unknown part
        /// appears in both lists.
        /// </summary>
        public List<CDomElem> Knowns
        {
            get{
                List<CDomElem> lst = new List<CDomElem>();
                foreach (QuantifiedAtom qA in _Atoms)
                    if (qA.Known != null)
                        lst.Add(qA.Known);
                return lst;
            }
        }

        public Dictionary<UnknownConjunct, Polarity> Polarity { get { return _Polarity; } }

        public delegate QuantifiedAtom AtomApplicator(QuantifiedAtom a, params object[] args);

        /// <summary>
        /// Each atom is replaced by fn's result for it, with args forwarded. The new fact is handed
        /// this fact's own polarity dictionary rather than a copy.
        /// </summary>
        public PredicateFact ApplyToEachAtom(AtomApplicator fn, params object[] args)
        {
            List<QuantifiedAtom> copyAtoms = new List<QuantifiedAtom>();
            for (int i = 0; i < _Atoms.Count; i++)
                copyAtoms.Add(fn(_Atoms[i], args));
            return InstantiateFact(Dom, copyAtoms, this._Polarity);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is PredicateFact))
                return false;
            PredicateFact p2 = obj as PredicateFact;
            // Atoms are compared position by position, so the same atoms in another order make two
            // facts unequal.
            for (int i = 0; i < _Atoms.Count; i++)
                if (!_Atoms[i].Equals(p2._Atoms[i]))
                    return false;
            if(Polarity.Count != p2.Polarity.Count)
                    return false;
            foreach(UnknownConjunct s in Polarity.Keys)
                if (!p2.Polarity.ContainsKey(s) || p2.Polarity[s]!=Polarity[s])
                    return false;
            return true;
        }
        public override int GetHashCode()
        {
            // XOR makes the hash independent of the order of atoms and polarity entries. Equal
            // facts still get equal hashes.
            int hashCode = "".GetHashCode();
            foreach (QuantifiedAtom qA in _Atoms)
                hashCode ^= qA.GetHashCode(); 
            foreach (UnknownConjunct s in Polarity.Keys)
                hashCode ^= s.GetHashCode() ^ Polarity[s].GetHashCode();
            return hashCode;
        }

        public void cleanupSubstitutions()
        {
            foreach (QuantifiedAtom qA in _Atoms)
                qA.cleanupSubstitutions();
        }
    }
}
