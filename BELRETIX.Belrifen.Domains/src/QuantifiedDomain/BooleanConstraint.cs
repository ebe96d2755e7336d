/*
 * A tree of boolean constraints: leaves hold a Clause, and inner nodes apply and, or, not or
 * implies to a list of child constraints. The isAtomic flag decides which fields are meaningful,
 * and the accessors throw when read on the wrong kind of node.
 */
using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class BooleanConstraint
    {
        public enum Operator {and, or, not, implies};

        /// <summary>
        /// When true, only atom is set. When false, only op and args are set.
        /// </summary>
        bool isAtomic;
        Operator op;
        List<BooleanConstraint> args;
        Clause atom;

        public bool IsAtomic
        {
            get { return isAtomic; }            
        }

        public Clause GetAtom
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

        public List<BooleanConstraint> GetArgs
        {
            get
            {
                if (isAtomic)
                    throw new Exception("Atomic");
                return args;
            }
        }

        public BooleanConstraint(Clause atom)
        {
            isAtomic = true;
            this.atom = atom;
        }

        /// <summary>
        /// Stores the caller's list itself, so later changes to that list change this node.
        /// </summary>
        public BooleanConstraint(Operator op, List<BooleanConstraint> args)
        {
            isAtomic = false;
            this.op = op;
            this.args = args;
        }

        public BooleanConstraint(Operator op, BooleanConstraint arg)
        {
            isAtomic = false;
            this.op = op;
            this.args = new List<BooleanConstraint>();
            args.Add(arg);
        }

        public BooleanConstraint(Operator op, BooleanConstraint arg1, BooleanConstraint arg2)
        {
            isAtomic = false;
            this.op = op;
            this.args = new List<BooleanConstraint>();
            args.Add(arg1);
            args.Add(arg2);            
        }

        /// <summary>
        /// Wraps this node in a not node rather than pushing the negation inward, so repeated calls
        /// nest: (not (not a)).
        /// </summary>
        public BooleanConstraint Negate()
        {
            List<BooleanConstraint> args = new List<BooleanConstraint>();
            args.Add(this);
            return new BooleanConstraint(Operator.not, args);
        }

        /// <summary>
        /// Prints prefix form using the enum name, e.g. an and of a and the negation of b prints as
        /// "(and a (not b))".
        /// </summary>
        public override string ToString()
        {
            if (IsAtomic)
            {
                return atom.ToString();
            }
            string ret = "(" + op;
            foreach (BooleanConstraint c in args)
                ret += " " + c.ToString();
            return ret + ")";
        }
    }
}
