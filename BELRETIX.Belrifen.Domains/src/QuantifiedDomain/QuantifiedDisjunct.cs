using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// A disjunct that is either a known element or an unknown built from templates, keeping its
    /// content as a CompositeDomain either way.
    /// </summary>
    public class QuantifiedDisjunct : DisjunctElement
    {
        private UnknownType unknownType; //set to Unconstrained for known disjuncts
        private UnknownCreed unknownCreed; //set to Void for known disjuncts
        private bool isKnown; //is this a known disjunct?
        private CompositeDomain disjunct; // holds the content
        private QuantifiedSAT satInst; //the QuantifiedSAT instance this disjunct belongs to
        private int unknownID; //the unknown id for this disjunct
        private int numConjuncts; //the number of conjuncts in this disjunct

        //! BK facts are known disjuncts, and can simply call the constructor below
        public QuantifiedDisjunct(CompositeDomain elem, QuantifiedSAT sat)
        {
            initKnown(elem, sat);
        }
        //! Regular unknown disjuncts call this constructor themselves
        private QuantifiedDisjunct(string proc, int id, UnknownType type, UnknownCreed c, 
                                int numCnj, List<TemplateParameters> Ts, QuantifiedSAT satInst)
        {
            initUnknown(proc, id, numCnj, type, c, Ts, satInst);
        }
        //! Regular unknown disjuncts call this constructor themselves
        public QuantifiedDisjunct(int id, UnknownType type, UnknownCreed c, int numCnj, 
                                        List<BaseElement> baseTemplates, QuantifiedSAT satInst)
        {
            throw new Exception("Unimplemented");
        }

        //! Implements the above constructor
        private void initKnown(CompositeDomain elem, QuantifiedSAT sat)
        {
            isKnown = true;
            disjunct = elem;
            satInst = sat;
            unknownType = UnknownType.Unconstrained;
            unknownCreed = UnknownCreed.Void;
            // Known disjuncts get -1 as their id and conjunct count, because neither applies to
            // them.
            unknownID = -1;
            numConjuncts = -1;
        }

        //! Implements the above constructor
        private void initUnknown(string proc, int id, int numCnj, UnknownType type, 
                                  UnknownCreed creed, List<TemplateParameters> Ts, QuantifiedSAT satInst)
        {
            isKnown = false;
            this.satInst = satInst;
            unknownType = type;
            unknownCreed = creed;
            unknownID = id;
            numConjuncts = numCnj;
            // The content starts as the satInst's TOP, met with the element built from the
            // templates, and the same element is registered with satInst under this id.
            disjunct = satInst.TOP;
            CompositeDomain concreteDisjunct;
            // The id is passed twice, as both of the two id arguments.
            concreteDisjunct = satInst.TOP.CreateUnknownUsingTemplate(Ts, id, id);
            disjunct.Meet(concreteDisjunct);
            // Registering happens in the constructor, so each unknown disjunct created adds one
            // entry to satInst.
            satInst.AddToUnknowns(id, type, creed, concreteDisjunct);
        }
     
        //! Returns true if this object is a known element
        public bool IsKnown
        {
            get { return isKnown; }
        }

        //! Returns the type of this unknown element. Call this method only when the current object is unknown
        public UnknownType getType
        {
            // Reading these from a known disjunct throws, because it holds only placeholder
            // values.
            get 
            {   if (!isKnown)
                    return unknownType;
                throw new Exception("Attempt to get unknownType from known");
            }
        }

        //! Returns the creed of this unknown element. Call this method only when the current object is unknown
        public UnknownCreed getCreed
        {
            get 
            {   if (!isKnown)
                    return unknownCreed;
                throw new Exception("Attempt to get unknownType from known");
            }
        }

        //! Returns the content of this object
        public CompositeDomain getDisjunct
        {
            get {return disjunct; }
        }

        //! Sets the content of this object
        public CompositeDomain setDisjunct
        {
            set { disjunct = value; }
        }

        //! Returns the unknown id associated with this object. Can be called on either a known/unknown object
        public int getID
        {
            get { return unknownID; }
        }

        //!WARNING: This method is very important for solver performance.
        //! Solvers should not call getDisjunct on an unknown disjuncts as it does not extract 
        //! the disjunct properly. getDisjunctInUnkown should be called instead.
        public CompositeDomain getDisjunctInKnown()
        {
            if (!isKnown)
                throw new Exception("Call getDisjunctInUnknown instead");
            return disjunct;
        }

        //! See comment for the above method
        public CompositeDomain getDisjunctInUnknown()
        {
            if (isKnown)
                throw new Exception("Call getDisjunctInKnown instead");
            return disjunct;
        }
        
        //! Not currently in use
        public DisjunctElement applyMap(Dictionary<Variable, Variable> map)
        {
            throw new Exception("Unimplemented");
        }

        //! Not currently in use
        public List<BaseElement> Negate()
        {
             throw new Exception("Unimplemented");
        }

        //! Returns a string representation of this object
        public override string ToString()
        {
            return "{" + unknownID + "=" + disjunct + "}";
        }
        public DisjunctElement CreateNew(string p, int id, UnknownType t, UnknownCreed c, int n, 
                                         List<TemplateParameters> Ts, QuantifiedSAT s)
        {
            // CreateNew acts as a factory and is meant to be called on an instance with no
            // satInst, that is one not yet set up.
            System.Diagnostics.Debug.Assert(satInst == null);
            return new QuantifiedDisjunct(p, id, t, c, n, Ts, s);
        }
    }
}
