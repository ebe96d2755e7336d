using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain.Linear;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{   
    /// <summary>
    /// A disjunct that is either known, holding a CompositeDomain, or unknown, holding one template
    /// Expression per conjunct.
    /// </summary>
    public class TypedDisjunct : DisjunctElement
    {
        /// <summary>
        /// applyMap moves an unknown's id this far from its sign to give the renamed copy a
        /// separate id: 3 becomes 53 and -2 becomes -52.
        /// </summary>
        const int OFFSET = 50;
        private bool isKnown; //is this a known disjunct?
        private int unknownID; //the unknown id for this disjunct
        private UnknownType unknownType; //set to Unconstrained for known disjuncts
        private UnknownCreed unknownCreed; //set to Void for known disjuncts       
        private int numConjunctsInDisjunct; //the number of unknown conjuncts in this disjunct
        private List<BaseElement> templates;       //set to null for known disjuncts
        private QuantifiedSAT satInst;           //an instance of QuantifiedSAT that createdd this disjunct
        private CompositeDomain disjunct; // holds the content if the disjunct is known
    
        //!BK facts are already known disjuncts, and they can call this constructor directly
        public TypedDisjunct(CompositeDomain disjunct, QuantifiedSAT satInst)
        {
            isKnown = true;
            this.disjunct = disjunct;
            this.satInst = satInst;
            unknownType = UnknownType.Unconstrained;
            unknownCreed = UnknownCreed.Void;
            numConjunctsInDisjunct = -1;
            templates = null;
            unknownID = -1;
        }

        //!Regular unknown disjuncts call this constructor themselves
        public TypedDisjunct(int id, UnknownType type, UnknownCreed creed, int numCnj, 
                             List<BaseElement> baseTemplates, QuantifiedSAT satInst)
        {
            this.satInst = satInst;
            initUnknown(id, numCnj, type, creed, baseTemplates);
        }

        //!Regular unknown disjuncts call this constructor themselves
        private TypedDisjunct(string proc, int id, UnknownType type, UnknownCreed creed, 
                             int numCnj, List<List<Variable>> varSet, List<Dictionary<Variable,int>> varCoeffs, 
                             QuantifiedSAT satInst)
        {

            this.satInst = satInst;
            initUnknown(proc, id, numCnj, type, creed, varSet, varCoeffs);
        }

        //! Implements the above constructor
        internal void initUnknown(string proc, int id, int numCnj, UnknownType type, UnknownCreed creed, 
                                    List<List<Variable>> varSetList, List<Dictionary<Variable,int>> varCoeffsList)
        {
            System.Diagnostics.Debug.Assert(!isKnown, "Instantiating known!");
            isKnown = false;
            unknownID = id;
            unknownType = type;
            unknownCreed = creed;
            numConjunctsInDisjunct =  numCnj;
            templates = new List<BaseElement>();
            Random rand = new Random();
            bool break_symmetry =  true;
            // Names of coefficient unknowns start at this index for each unknown id, and each term
            // of each conjunct takes its own slot.
            int startIndexOfConstants = satInst.startingIndexForUnknown(id);

            // There must be one variable set and one coefficient map for each conjunct.
            if(varSetList.Count != numCnj || varCoeffsList.Count != numCnj)
                throw new Exception("Need as many varList's and varCoeff's as there are conjuncts in this particular disjunct");
            Variable constantTermVar = BaseUnknownTemplate.GetVariableForConstant();
            Variable allVar = BaseUnknownTemplate.GetVariableForAllVars();

            for (int curCnjIndex = 0; curCnjIndex < numCnj; curCnjIndex++)
            {
                List<Variable> varSet;
                Dictionary<Variable, int> varCoeffs;
                int newCoeff;
                varSet = varSetList[curCnjIndex];
                varCoeffs = varCoeffsList[curCnjIndex];
                //If varSet contains ALL_VAR = special variable introduced in the specification,
                //then:
                //              1. add all variables in  getDefVarSet(procName())
                //              2. add each variable in the above list to @varCoeffs with coefficient = @varCoeff[ALL_VAR]
                // @varCoeff is the default coefficient for ALL_VAR
                if (varSet.Contains(allVar))
                {
                    // ALL_VAR widens the set to every default variable of the procedure plus the
                    // constant term. Coefficients given for ALL_VAR are added to the caller's
                    // dictionary, so the change stays after this call.
                    varSet = new List<Variable>(satInst.getDefaultVarSet(proc));
                    if (!varSet.Contains(constantTermVar))
                        varSet.Add(constantTermVar);
                    if (varCoeffs.ContainsKey(allVar))
                    {
                        varCoeffs.TryGetValue(allVar, out newCoeff);
                        foreach (Variable v in varSet)
                            if (!varCoeffs.ContainsKey(v))
                                varCoeffs.Add(v, newCoeff);
                    }
                }
                else
                {
                    if (!varSet.Contains(constantTermVar))
                        Console.WriteLine("Are you sure you want to omit the constant term from the expression");
                }

                //For each variable in @varSet, if there is a specified coeff, 
                //replace the corresponding coefficient in the template, else use the constant map
                Expression template = satInst.GlobalTemplate(proc).Clone() as Expression;
                List<Term> terms = template.Terms;
                List<Term> todelete = new List<Term>();
                for (int termIndex = 0; termIndex < terms.Count; termIndex++)
                {
                    
                    Term curTerm = terms[termIndex];
                    // Only terms with one variable, or constant terms, are accepted; a term of two
                    // or more variables throws.
                    if (curTerm.GetVariables != null &&  curTerm.GetVariables.Count != 1)
                        throw new Exception("Nonlinear templates are not supported as of yet");
                    Variable curVar;
                    if (curTerm.IsConstantTerm)
                        curVar = constantTermVar;
                    else
                        curVar = curTerm.GetVariables[0];
                    if (varSet.Contains(curVar))
                    {
                        if (varCoeffs.ContainsKey(curVar))
                        {
                            varCoeffs.TryGetValue(curVar, out newCoeff);
                            curTerm.Coefficient = curTerm.Coefficient.MultiplyWith(new Coefficient(newCoeff));
                        }
                        else
                        {
                            // Slot = start + terms per conjunct × conjunct index + term index;
                            // with 4 terms, conjunct 1 and term 2 use start + 6.
                            string coefName = satInst.getConstantName(startIndexOfConstants +
                                                         terms.Count * curCnjIndex + termIndex);
                            Variable coefVar = ExpressionFactory.GetInstance().GetVariable(coefName) as Variable;
                            Coefficient coef = new Coefficient(coefVar);
                            if (satInst.DoBreakSymmetry) 
                            {
                                Coefficient toAdd;
                                if (break_symmetry) //add random +/- 1
                                    toAdd = new Coefficient(rand.Next(-1, 1));
                                else              //add a unique number
                                    toAdd = new Coefficient(id * numCnj + curCnjIndex);
                                coef.Add(toAdd);
                            }
                            curTerm.Coefficient = curTerm.Coefficient.MultiplyWith(coef);
                        }
                        // Only terms whose variable is in varSet are kept; all other template
                        // terms are dropped.
                        todelete.Add(curTerm);
                    }              
                }

                //the template keeps only the selected terms
                templates.Add(new Expression(todelete));
            }

            if (satInst.PrintInfo)
                Console.WriteLine("\tINFO: For unknown {0}, instantiated templates: \n\t\t{1}", id, satInst.GenericListToStr<BaseElement>(templates,"\n\t\t"));
        }

        //! Implements the above constructor
        internal void initUnknown(int id, int numCnj, UnknownType type, UnknownCreed creed, List<BaseElement> templates)
        {
            System.Diagnostics.Debug.Assert(!isKnown, "Instantiating known!");
            isKnown = false;
            unknownID = id;
            unknownType = type;
            unknownCreed = creed;
            numConjunctsInDisjunct = numCnj;
            this.templates = new List<BaseElement>();
            // The list is copied, but the elements are shared with the caller.
            this.templates.AddRange(templates);
        }

        //! Returns the unknown id associated with this object. Can be called on either a known/unknown object
        //! but typically doesn't return anything interesting for known objects.
        public int getID  
        {
            get { return unknownID; }
        }

        //! For known disjuncts, gets its content
        public CompositeDomain getDisjunctInKnown()
        {
            if (!isKnown)
                throw new Exception("You cannot get a disjunct from an unknown instance");
            return disjunct;
        }

        //! Returns the unknown Id associated with this object
        public int getIDForUnknown()
        {
            if (isKnown)
                throw new Exception("No ID associated with known disjuncts.");
            return unknownID;
        }

        //! Return the templates associated with this object
        internal List<BaseElement> getTemplatesForUnknown()
        {
            if (isKnown)
                throw new Exception("No templates associated with known disjuncts.");
            return templates;
        }      

        //! Returns the type of this unknown element. Call this method only when the current object is unknown
        public UnknownType getType
        {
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

        //! Returns true if this object is a known element
        public bool IsKnown
        {
            get { return isKnown; }
        }

        //! Returns a string representation of this object. Works for both known/unknown cases
        public override string ToString()
        {
            if (isKnown)
                return disjunct.ToString();
            else
                return "$" + unknownID + "$";
        }


        //! An important map: applies   a↦b | b in map.Values → a in map.Keys. @map.Keys and @map.Values have to be disjoint
        
        public DisjunctElement applyMap(Dictionary<Variable,Variable> map)
        {
            Variable[] keys = new Variable[map.Keys.Count];
            Variable[] values = new Variable[map.Values.Count];
            map.Keys.CopyTo(keys, 0);
            map.Values.CopyTo(values, 0);

            foreach (Variable s1 in keys)
            {
                foreach (Variable s2 in values)
                    if (s2.Equals(s1))
                        throw new Exception("Elements in mapping are not disjoint");
            }
            if (isKnown)
            {
                // The substituted elements are met into satInst's TOP.
                CompositeDomain ksat = satInst.TOP;
                foreach (BaseElement e in disjunct.GetBaseElements())
                {
                    BaseElement tmp = e.Clone();
                    foreach (Variable s in map.Keys)
                        tmp.applySubstitution(s, map[s].AsExpr);
                    ksat.Meet(tmp);

                }
                return new TypedDisjunct(ksat, satInst);
            }
            else
            {
                List<BaseElement> temp = new List<BaseElement>();
                foreach (BaseElement e in templates)
                {
                    BaseElement tmp = e.Clone();
                    foreach (Variable s in map.Keys)
                        tmp.applySubstitution(s, map[s].AsExpr);
                    temp.Add(tmp);
                }
                // The new unknown keeps its type, creed and conjunct count, but gets a shifted id;
                // its templates are the renamed clones.
                int newID = (getIDForUnknown() < 0 ? -1 : 1) * OFFSET + getIDForUnknown();
                return new TypedDisjunct(newID, getType, getCreed, numConjunctsInDisjunct, temp, satInst);
            }
        }

        //! Not currently in use
        public List<BaseElement> Negate()
        {
            List<BaseElement> baseElements;
            if (isKnown)
                baseElements = disjunct.GetBaseElements();
            else
                baseElements = templates;


            List<BaseElement> result = new List<BaseElement>();
            foreach (BaseElement beTemp in baseElements)
            {
                BaseElement be = beTemp.Clone();
                be.Negate();
                result.Add(be);
            }
            return result;
        }


        public DisjunctElement CreateNew(string p, int id, UnknownType t, UnknownCreed c, int n, 
                                         List<TemplateParameters> Ts, QuantifiedSAT s)
        {
            throw new Exception("Templates unused");
        }

        public CompositeDomain getDisjunctInUnknown()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public CompositeDomain getDisjunct
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }
    }
}
