using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    //! Represents a constraint in DNF
    public class Formula
    {
        
        //! Maps each variable to its range constraints
        private Dictionary<Variable, Range> rangeConstraints;

        //! The boolean formula as provided by the user
        private List<BooleanConstraint> rawBoolClauses;
        //! The SAT in DNF
        private List<Clause> satClauses;
        //! The UNSAT in DNF
        private List<Clause> unsatClauses;


        //! CONSTRUCTOR
        public Formula()
        {
            rawBoolClauses = new List<BooleanConstraint>();
            satClauses = new List<Clause>();
            unsatClauses = new List<Clause>();
            rangeConstraints = new Dictionary<Variable, Range>();

        }

        //! Returns the user provided boolean formula
        public List<BooleanConstraint> RawBooleanClauses
        {
            get { return rawBoolClauses; }
        }
        //! Returns the SAT in DNF
        public List<Clause> SatClauses
        {
            get { return satClauses; }
        }
        //! Returns the UNSAT in DNF
        public List<Clause> UnsatClauses
        {
            get { return unsatClauses; }
        }

        //! Returns the number of raw Boolean clauses
        public int NumRawBoolClauses
        {
            get { return rawBoolClauses.Count; }
        }
        //! Adds @boolC as a raw boolean clause 
        public void addRawBoolClause(BooleanConstraint boolC)
        {
            rawBoolClauses.Add(boolC);
        }

        //! Returns the number of satisfying clauses
        public int NumSatClauses
        {
            get { return satClauses.Count; }
        }
        //! Adds @clause as a satisfying clause. Existing clauses remain unchanged
        public void addSatClause(Clause clause)
        {
            satClauses.Add(clause);
        }
        //! Adds @clauses as list of satisfying clauses. Existing clauses remain unchanged
        public  void addSatClauses(List<Clause> clauses)
        {
            satClauses.AddRange(clauses);
        }

        //! Returns the number of unsatisfying clauses
        public int NumUnsatClauses
        {
            get { return unsatClauses.Count; }
        }
        //! Adds @clause as an unsatisfying clause. Other existing clauses remain unchanged
        public void addUnsatClause(Clause clause)
        {
            unsatClauses.Add(clause);
        }
        //! Adds @clauses as list of unsatisfying clauses. Existing clauses remain unchanged
        public void addUnsatClauses(List<Clause> clauses)
        {
            unsatClauses.AddRange(clauses);
        }     

        //! Returns a mapping from each variable to its range constraints
        public Dictionary<Variable, Range> RangeConstraints
        {
            get { return rangeConstraints; }
        }

        //! Adds all the constraints in @f to the current object
        public void Add(Formula f)
        {
            satClauses.AddRange(f.satClauses);
            unsatClauses.AddRange(f.unsatClauses);
            rawBoolClauses.AddRange(f.rawBoolClauses);
            foreach (Variable v in f.rangeConstraints.Keys)
            {
                Range inRange;
                // Keys come from f's own dictionary, so this lookup always succeeds.
                f.rangeConstraints.TryGetValue(v, out inRange);
                //if v wasn't already in the range-constraint dictionary, add it
                if (!rangeConstraints.ContainsKey(v))
                {
                    rangeConstraints.Add(v, inRange);
                }
                else
                {
                    //update range constraint of v
                    Range oldRange;
                    rangeConstraints.TryGetValue(v, out oldRange);
                    Range newRange = oldRange.UpdateWith(inRange);

                    // A message is printed only when the union really widens the stored range.
                    if(newRange.Low < oldRange.Low || newRange.High > oldRange.High)
                        Console.WriteLine("The range constraints for v changed from {0} to {1}", oldRange, newRange);

                    // Removing and re-adding replaces the value; setting the indexer would do the
                    // same.
                    rangeConstraints.Remove(v);
                    rangeConstraints.Add(v, newRange);
                }
            }
        }


        //! Returns a string[] where each element encodes a rangeConstraint, a SAT clause, or an UNSAT clause
        public string[] toStringArray()
        {
            List<string> result = new List<string>();

            Range range;
            foreach( Variable v in rangeConstraints.Keys)
            {
                rangeConstraints.TryGetValue(v, out range);
                // Each range prints as "low <= v <= high", followed by the sat clauses and then
                // the unsat clauses with a "! " prefix.
                result.Add(range.Low + " <= " + v.ToString() + " <= " + range.High);
            }

            foreach (Clause clause in satClauses)
            {
                result.Add(clause.ToString());
            }

            foreach (Clause clause in unsatClauses)
            {
                result.Add("! " + clause.ToString());
            }

            return result.ToArray();
        }

        public string toString()
        {
            string[] tmp = toStringArray();
            // The header line gives the sat and unsat clause counts before the clause lines.
            string s = "preamble "+SatClauses.Count+" -"+UnsatClauses.Count+"\n";
            foreach (string st in tmp)
                s = s + st + "\n";
            return s;
        }

    }
}
