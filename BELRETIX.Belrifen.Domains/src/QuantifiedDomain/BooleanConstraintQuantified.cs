/*
 * Builds a tree of boolean constraints over quantified atoms: a leaf wraps one QuantifiedAtom, and
 * an inner node holds an Operator with a list of child constraints. The isAtomic flag decides
 * which fields carry data, and the accessors throw when asked for the other kind. Negate and both
 * printers work on this tree: Negate wraps a node in a new parent, and the printers recurse
 * through the children to give prefix notation.
 */
using System;
using System.Collections.Generic;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class BooleanConstraintQuantified
    {
        public enum Operator
        {
            and,
            or,
            not,
            implies          
        }

        /// <summary>
        /// Leaves use only atom, and inner nodes use only op and args; the unused fields keep their
        /// defaults.
        /// </summary>
        private bool isAtomic;
        private Operator op;       
        private List<BooleanConstraintQuantified> args;
        private QuantifiedAtom atom;

        public bool IsAtomic
        {
            get { return isAtomic; }
        }

        public QuantifiedAtom GetAtom
        {
            get
            {
                if (!isAtomic)
                    throw new Exception("Not atomic");
                return atom;
            }
        }

        public Operator GetOp
        {
            get
            {
                if (isAtomic)
                    throw new Exception("Atomic");
                return op;
            }
        }

        public List<BooleanConstraintQuantified> GetArgs
        {
            get
            {
                if (isAtomic)
                    throw new Exception("Atomic");
                return args;
            }
        }

        public BooleanConstraintQuantified(QuantifiedAtom atom)
        {
            isAtomic = true;
            this.atom = atom;
        }

        /// <summary>
        /// The caller's list is stored by reference, so later edits to it change this node's
        /// arguments.
        /// </summary>
        public BooleanConstraintQuantified(Operator op, List<BooleanConstraintQuantified> args)
        {
            isAtomic = false;
            this.op = op;
            this.args = args;           
        }

        /// <summary>
        /// The single-argument form that Negate uses to build a not node.
        /// </summary>
        public BooleanConstraintQuantified(Operator op, BooleanConstraintQuantified arg)
        {
            isAtomic = false;
            this.op = op;
            args = new List<BooleanConstraintQuantified>();
            args.Add(arg);            
        }

        public BooleanConstraintQuantified(Operator op, BooleanConstraintQuantified arg1, BooleanConstraintQuantified arg2)
        {
            isAtomic = false;
            this.op = op;
            args = new List<BooleanConstraintQuantified>();
            args.Add(arg1);
            args.Add(arg2);
        }

        /// <summary>
        /// Wraps this node in a new not node without simplifying it, so negating twice gives (not
        /// (not x)) rather than x.
        /// </summary>
        public BooleanConstraintQuantified Negate()
        {
            return new BooleanConstraintQuantified(Operator.not, this);
        }

        public override String ToString()
        {
            if (IsAtomic)
            {
                return atom.ToString();
            }
            else
            {
                // Uses the enum name in prefix form, so an and node over atoms a and b prints
                // "(and a b)".
                String s = "(" + op;
                foreach (BooleanConstraintQuantified a in args)
                    s = s + " " + a.ToString();
                return s + ")";
            }
        }

        public string ToStringPretty()
        {
            return ToStringPretty(0);
        }

        /// <summary>
        /// Each nesting level indents two more spaces, and atoms get parentheses here, unlike in
        /// ToString. For example, an and node over atom a at tab 0 gives "(and\n  (a)\n)".
        /// </summary>
        public string ToStringPretty(int tab)
        {
            string indent = new string(' ', tab);
            if (IsAtomic)
            {
                return indent + "(" + atom.ToString() + ")";
            }
            else
            {
                string s = indent + "(" + op + "\n";
                foreach (BooleanConstraintQuantified a in args)
                    s = s + a.ToStringPretty(tab + 2) + "\n";
                return s + indent + ")";
            }
        }
    }
}
