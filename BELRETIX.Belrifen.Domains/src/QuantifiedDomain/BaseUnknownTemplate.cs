/*
 * Parses a template string for one unknown into a type, a list of known conjuncts and a list of
 * unknown conjuncts, and later turns it into a DisjunctElement built by the SAT instance's
 * wrapper. The constructor strips an optional "@type." prefix, splits the rest on dots into
 * bracketed conjuncts, and hands each one to a quantified-template, quantified-fact, hole or
 * domain parser, numbering them in textual order. ToDisjunctElement gathers a variable list and a
 * coefficient map for each conjunct and pairs them by index with TemplateParameters. Those
 * parameters are built locally, or come from the SAT instance when the unknown is completely
 * blank. Two sentinel variables, looked up by name, are shared with UnknownConjunct, where "*"
 * maps to the all-variables one and "1" to the constant one.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using BELRETIX.Belrifen.ProgramDS;
#endregion

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class BaseUnknownTemplate
    {
        /// <summary>
        /// Names under which the two sentinel variables are fetched from the ExpressionFactory;
        /// getTemplateForHole recognises the sentinels by comparing variable names against these
        /// strings.
        /// </summary>
        private const string CONSTANT = "___constant____";
        private const string ALLVARS = "___allvars____";

        /// <summary>
        /// Set when the template body is exactly "(##)". In that case no conjuncts are parsed, and
        /// ToDisjunctElement takes its template and conjunct count from the SAT instance.
        /// </summary>
        bool completelyBlankUnknown;
        
        UnknownType unknownType;
        UnknownCreed unknownCreed;

        /// <summary>
        /// Known conjuncts are parsed by the TOP domain, and unknown conjuncts are holes or
        /// quantified facts; ToDisjunctElement throws if any known conjunct exists.
        /// </summary>
        List<CompositeDomain> knownConjuncts;
        List<UnknownConvexElement> unknownConjuncts;

        static Converter<string, Variable> dx;

        /// <summary>
        /// Looks the name up through the ExpressionFactory singleton on every call; the as cast
        /// yields null if the factory returns something that is not a Variable.
        /// </summary>
        internal static Variable GetVariableForAllVars()
        {
            return ExpressionFactory.GetInstance().GetVariable(ALLVARS) as Variable;
        }

        internal static Variable GetVariableForConstant()
        {
            return ExpressionFactory.GetInstance().GetVariable(CONSTANT) as Variable;
        }

        public BaseUnknownTemplate(string templateStr, int prgLoc, int disjLoc, UnknownCreed creed, CompositeDomain TOP)
        {
            this.unknownConjuncts = new List<UnknownConvexElement>();
            this.knownConjuncts = new List<CompositeDomain>();

            this.unknownCreed = creed;

            string template;
            
            GetTypeFromFullString(templateStr, out this.unknownType, out template);
            // An unconstrained type becomes Weakest for the Guard and PrgExprEquality creeds, and
            // any other creed keeps Unconstrained; for example "@u.(x:?)" with creed Guard gives
            // Weakest and the template "(x:?)".
            if (this.unknownType == UnknownType.Unconstrained)
            {
                switch (creed)
                { 
                    case UnknownCreed.Guard:
                        this.unknownType = UnknownType.Weakest;
                        break;
                    case UnknownCreed.PrgExprEquality:
                        this.unknownType = UnknownType.Weakest;
                        break;
                }
            }

            // This is an exact string comparison, so variants with extra spaces are parsed as
            // ordinary conjuncts.
            if (template == "(##)")
            {
                this.completelyBlankUnknown = true;
                return;
            }
            this.completelyBlankUnknown = false;

            // For example "(x:?).(#)" splits into "(x:?)" and "(#)"; a dot inside a conjunct would
            // split it, and both halves would then fail the bracket check.
            string[] conjStrs = template.Split('.');
            int conjunctLocation = 0;

            foreach (string conjStr in conjStrs)
            {
                if (!conjStr.StartsWith("(") || !conjStr.EndsWith(")"))
                    throw new Exception("Template contains entry that is not bracketed");

                // Drops the surrounding brackets before the conjunct text is classified.
                string conjunct = conjStr.Substring(1, conjStr.Length - 2);
                // The order of the tests matters: quantified templates are tried first, then
                // quantified facts, then holes, and the domain parser gets the rest.
                // conjunctLocation grows once per conjunct across both lists, so the indices run
                // 0, 1, 2 in text order. Quantified conjuncts need TOP to be a LIAHeapDom.
                if (QuantifiedFact.IsQuantifiedTemplate(conjunct))
                    this.unknownConjuncts.Add(createQuantified((TOP as LIAHeapDom).Parser, conjunct, prgLoc, disjLoc, conjunctLocation++));
                else if (QuantifiedFact.IsQuantifiedFact(conjunct))
                    this.unknownConjuncts.Add(QuantifiedFact.ParseQuantified((TOP as LIAHeapDom).Parser, conjunct, prgLoc, disjLoc, conjunctLocation++));
                else if (UnknownConjunct.IsUnknownConjunct(conjunct))
                    this.unknownConjuncts.Add(new UnknownConjunct(conjunct, prgLoc, disjLoc, conjunctLocation++));
                else
                    this.knownConjuncts.Add(TOP.Parse(conjunct, prgLoc, disjLoc, conjunctLocation++));
            }
        }

        /// <summary>
        /// Expects the form "forall v1, v2: guard". Splitting on ':' must give exactly two parts,
        /// so the guard text cannot contain a colon. Substring(7) removes "forall ", and each
        /// variable name is trimmed before lookup.
        /// </summary>
        private UnknownConvexElement createQuantified(AbsElementParser parser, string template, int prgLoc, int disjLoc, int cnjLoc)
        {
            string[] q = template.Split (':');
	    	if (q.Length != 2 || !q[0].StartsWith ("forall "))
		    	throw new Exception ("Missing"); 
            string varsStr = q[0].Substring(7);
			List<Variable> vars = varsStr.Split(',').ToList().ConvertAll(@var => ExpressionFactory.GetInstance().GetVariable(@var.Trim()) as Variable);

			// The parsed guard becomes F, while G is a fresh "#" hole at the same location, so the
			// body ranges over the all-variables and constant sentinels.
			CDomElem guard = parser (q[1]) as CDomElem;
			QuantifiedAtom F = new QuantifiedAtom (guard);

            QuantifiedAtom G = new QuantifiedAtom(new UnknownConjunct("#", prgLoc, disjLoc, cnjLoc));
            return new QuantifiedFact(vars, G, F);
        }

        /// <summary>
        /// Counts both lists, so a completely blank unknown has zero conjuncts.
        /// </summary>
        public int NumConjuncts
        {
            get
            {
                return (this.knownConjuncts.Count + this.unknownConjuncts.Count);
            }
        }

        internal DisjunctElement ToDisjunctElement(string proc, int unknownID, QuantifiedSAT satInst, ConstraintMode mode)
        {
            List<TemplateParameters> template = null;
            if (knownConjuncts.Count != 0)
                throw new Exception("We do not have support for knowns in the conjuncts as of yet.");

            List<List<Variable>> varLists;
            List<Dictionary<Variable, int>> coeffLists;
            int numConjuncts;
            if (!this.completelyBlankUnknown)
            {
                // With no known conjuncts, NumConjuncts equals unknownConjuncts.Count, which
                // satisfies the assertion in accumulateVarsAndCoeffs.
                accumulateVarsAndCoeffs(unknownConjuncts, NumConjuncts, out varLists, out coeffLists, out numConjuncts);
                template = new List<TemplateParameters>();
                for (int i = 0; i < unknownConjuncts.Count; i++)
                {
                    UnknownConvexElement conjunct = unknownConjuncts[i];
                    if (conjunct is QuantifiedFact)
                        template.Add(parseTemplate(conjunct));
                    else if (conjunct is UnknownConjunct)
                    {
                        // varLists[i] is taken as the entry for conjunct i, so its variables
                        // decide the pattern for this hole.
                        string regExp = getTemplateForHole(varLists[i], coeffLists[i]);
                        template.Add(new TemplateParameters(null, null, regExp));
                    }
                }
            }
            else
            {
                // A blank unknown gets MaxConjunctsInEachUnknown entries, each holding only the
                // all-variables sentinel, and it uses the template pair the SAT instance keeps for
                // proc.
                accumulateVarsAndCoeffs(null, satInst.MaxConjunctsInEachUnknown, out varLists, out coeffLists, out numConjuncts);
                template = satInst.GetTemplatePair(proc);
            }
            // Templates, variable lists and coefficient maps are paired by index, so all three
            // counts must agree.
            if (template.Count != coeffLists.Count ||
                template.Count != varLists.Count)
                throw new Exception("Mismatch");

            // Fills in the variables and coefficients on each template entry, overwriting any it
            // already had.
            for (int i = 0; i < template.Count; i++)
            {
                template[i].Coeffs = coeffLists[i];
                template[i].Vars = varLists[i];
            }

            return satInst.WRAPPER.CreateNew(proc, unknownID, unknownType, unknownCreed, numConjuncts, template, satInst);
        }

        /// <summary>
        /// The exact pair [all-variables, constant] produced by "#" maps to a fixed string.
        /// Otherwise at most one variable is allowed, and it must not have a fixed coefficient. For
        /// a variable whose string form is x, the result is ==\(x,.*\), and an empty list gives "".
        /// </summary>
        private string getTemplateForHole(List<Variable> vars, Dictionary<Variable, int> coeffs)
        {
            if (vars.Count == 2 && vars[0].Name.Equals(BaseUnknownTemplate.ALLVARS) && vars[1].Name.Equals(BaseUnknownTemplate.CONSTANT))
                    return "!_hole_ && !_index_";
            
            if (vars.Count > 1)
                throw new Exception("Only restrictions upto one variable supported as yet.");

            string regExp = "";
            foreach (Variable var in vars)
            {
                if (coeffs.ContainsKey(var))
                    throw new Exception("This is a hack for the predicate abstraction setting. Incorrect usage. See comment above");
                regExp += ("==\\(" + var + ",.*\\)");
            }
            return regExp;
        }

        /// <summary>
        /// Checks that the conjunct is a QuantifiedFact whose guard side F carries no unknown, and
        /// throws otherwise.
        /// </summary>
        private TemplateParameters parseTemplate(UnknownConvexElement template)
        {
            if (!(template is QuantifiedFact))
                throw new Exception("Only UnknownConjuncts and QuantifiedFacts allowed here");

            QuantifiedFact fact = template as QuantifiedFact;
            if (fact.F.Unknown != null)
                throw new Exception("Unknown in fact");

            throw new Exception("Derive regexp from somewhere");
        }

        /// <summary>
        /// With a list, each hole adds one entry and each QuantifiedFact adds one entry per
        /// non-null unknown, F before G. The entries are the conjuncts' own list and dictionary
        /// objects. Without a list, numCnjs fresh entries are made; for example 3 gives three
        /// [all-variables] lists with empty coefficient maps.
        /// </summary>
        private void accumulateVarsAndCoeffs(List<UnknownConvexElement> list, int numCnjs, out List<List<Variable>> varSet, out List<Dictionary<Variable, int>> varCoeffs, out int numCnjsOut)
        {
            varSet = new List<List<Variable>>();
            varCoeffs = new List<Dictionary<Variable, int>>();
            if (list != null)
            {
                // Debug.Assert only runs in debug builds, so a count mismatch passes silently in
                // release builds.
                Debug.Assert(numCnjs == list.Count);
                numCnjsOut = numCnjs;
                foreach (UnknownConvexElement template in list)
                {
                    if (template is QuantifiedFact)
                    {
                        QuantifiedFact fact = template as QuantifiedFact;
                        foreach (UnknownConjunct conjunct in new UnknownConjunct[] { fact.F.Unknown, fact.G.Unknown })
                        {
                            UnknownConjunct c = conjunct as UnknownConjunct;
                            if (c == null)
                                continue;
                            varSet.Add(c.GetVarSet);
                            varCoeffs.Add(c.GetCoefficients);
                        }
                    }
                    else if (template is UnknownConjunct)
                    {
                        UnknownConjunct c = template as UnknownConjunct;
                        varSet.Add(c.GetVarSet);
                        varCoeffs.Add(c.GetCoefficients);
                    }
                    else
                        throw new Exception("Invalid object type passed");
                }
            }
            else
            {
                numCnjsOut = numCnjs;
                List<Variable> vars = new List<Variable>();
                vars.Add(BaseUnknownTemplate.GetVariableForAllVars());
                for (int i = 0; i < numCnjs; i++)
                {
                    varSet.Add(new List<Variable>(vars));
                    varCoeffs.Add(new Dictionary<Variable, int>());
                }
            }
        }

        /// <summary>
        /// Matches exactly, with no trimming: "s", "w" and "u" are accepted, and anything else
        /// throws.
        /// </summary>
        internal static UnknownType GetTypeFromString(string typeStr)
        {
            switch (typeStr)
            {
                case "s":
                    return UnknownType.Strongest;
                case "w":
                    return UnknownType.Weakest;
                case "u":
                    return UnknownType.Unconstrained;
            }
            throw new Exception("Unrecognized type string");
        }

        internal static void GetTypeFromFullString(string fullTemplateStr, out UnknownType type, out string actualTemplate)
        {
            if (fullTemplateStr.StartsWith("@"))
            {
                actualTemplate = fullTemplateStr.Substring(fullTemplateStr.IndexOf('.') + 1);
                type = GetTypeFromString(fullTemplateStr.Substring(1, fullTemplateStr.IndexOf('.') - 1));
                return;
            }
            actualTemplate = fullTemplateStr;
            type = GetTypeFromString("u");
            return;
        }

        /// <summary>
        /// Every type must equal the first one. Strongest and Weakest swap, and Unconstrained stays
        /// Unconstrained. An empty list throws on types[0].
        /// </summary>
        internal static UnknownType NegatedType(List<UnknownType> types)
        {
            UnknownType commonType = types[0];
            types.ForEach(delegate(UnknownType t)
            {
                if (t != commonType)
                    throw new Exception("Cannot merge differing types");
            });

            switch (commonType)
            {
                case UnknownType.Strongest:
                    return UnknownType.Weakest;
                case UnknownType.Weakest:
                    return UnknownType.Strongest;
                case UnknownType.Unconstrained:
                    return UnknownType.Unconstrained;
                default:
                    throw new Exception("Unknown type passed");
            }
        }
    }
}
