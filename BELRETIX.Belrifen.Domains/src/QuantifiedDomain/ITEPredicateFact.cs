namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    using System;
    using System.Collections.Generic;


    /// <summary>
    /// A conditional fact over quantified atoms.
    /// </summary>
    public class ITEPredicateFact : PredicateFact
    {
        /// <summary>
        /// The guard of this conditional fact.
        /// </summary>
        public QuantifiedAtom Guard { get { return _Atoms[0]; } }

        /// <summary>
        /// The value if the guard is satisfied.
        /// </summary>
        public QuantifiedAtom TrueBranch { get { return _Atoms[1]; } }

        /// <summary>
        /// The value if the guard is not satisfied.
        /// </summary>
        public QuantifiedAtom FalseBranch { get { return _Atoms[2]; } }

        /// <summary>
        /// Construct a conditional fact.
        /// </summary>
        /// <param name="Dom">Conditional information domain</param>
        /// <param name="atoms">Three forms of conditionals</param>
        /// <param name="poles">Polarity of the unknown conjuncts in the atoms</param>
        public ITEPredicateFact(CDom Dom, List<QuantifiedAtom> atoms, Dictionary<UnknownConjunct, Polarity> poles)
        {
            this.Dom = Dom;
            // Guard, true branch and false branch are read by fixed index 0, 1 and 2, so exactly
            // three atoms are required.
            if (atoms.Count != 3)
                throw new Exception("Illegal call");

            // Copies the list and the polarity map so later changes by the caller do not alter
            // this fact.
            this._Atoms = new List<QuantifiedAtom>(atoms);
            this._Polarity = new Dictionary<UnknownConjunct, Polarity>(poles);
        }

        /// <summary>
        /// If the atom given by which is true, is the cond atom true.
        /// </summary>
        public bool IsBool(CDom Dom, bool which)
        {
            // The guard must be decided first; an undecided guard makes the fact neither true nor
            // false, so IsTrue and IsFalse can both return false.
            if (_Atoms[0].IsTrue(Dom))      return which ? _Atoms[1].IsTrue(Dom) : _Atoms[1].IsFalse(Dom);
            else if (_Atoms[0].IsFalse(Dom)) return which ? _Atoms[2].IsTrue(Dom) : _Atoms[2].IsFalse(Dom);
            else return false;
        }

        /// <summary>
        /// At most one of the three atoms may lack a known value; returns null when all are known
        /// and throws on a second unknown.
        /// </summary>
        public override QuantifiedAtom GetUnknownAtom()
        {
            QuantifiedAtom unknown = null;

            foreach (QuantifiedAtom atom in _Atoms)
                if (atom.Known == null)
                    if (unknown == null)
                        unknown = atom;
                    else
                        throw new Exception("More than one unknown");

            return unknown;
        }

        /// <summary>
        /// Check if the conditional is false.
        /// </summary>
        /// <param name="Dom">Analysis domain</param>
        public override bool IsFalse(CDom Dom)
        {
            return IsBool(Dom, false);
        }
        
        /// <summary>
        /// Check if the conditional is true.
        /// </summary>
        /// <param name="Dom">Analysis domain</param>
        public override bool IsTrue(CDom Dom)
        {
            return IsBool(Dom, true);
        }

        public override string ToString()
        {
            // Prints in guard, then, else order, matching the fixed atom positions.
            return "(if " + _Atoms[0].ToString() + " then " + _Atoms[1].ToString() + " else " + _Atoms[2].ToString() + ")";
        }

        /// <summary>
        /// Directly use the predicate * to instantiate this conditional fact.
        /// </summary>
        /// <param name="dom">Conditional information domain</param>
        /// <param name="parser">Use the constant parser for this domain</param>
        /// <param name="str">Formated input; see Lexer for format</param>
        /// <param name="prgLoc">Program Location</param>
        /// <param name="disjLoc">Disjunct Location</param>
        /// <param name="cnjLoc">Conjunct Location</param>
        internal static PredicateFact ParseITEPredicated(CDom dom, AbsElementParser parser, string str, int prgLoc, int disjLoc, int cnjLoc)
        {
            // Splitting on every comma means an atom whose own text holds a comma yields more than
            // three parts and is rejected; "a,b,c" gives guard "a", true branch "b", false branch
            // "c".
            string[] atoms = str.Split(',');
            if (atoms.Length != 3)
                throw new Exception("Could not parse ITE Predicate.");

            var guard = new QuantifiedAtom(parser, atoms[0], prgLoc, disjLoc, cnjLoc);
            var truebranch = new QuantifiedAtom(parser, atoms[1], prgLoc, disjLoc, cnjLoc);
            var falsebranch = new QuantifiedAtom(parser, atoms[2], prgLoc, disjLoc, cnjLoc);

            // Parsed facts start with an empty polarity map, and the shared factory builds the
            // fact rather than this constructor.
            return PredicateFact.InstantiateFact(dom, new List<QuantifiedAtom>() { guard, truebranch, falsebranch }, new Dictionary<UnknownConjunct, Polarity>());
        }
    }
}
