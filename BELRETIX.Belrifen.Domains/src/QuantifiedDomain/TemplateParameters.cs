using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    //! The templates used by a Disjunct are described using this Data structure
    public class TemplateParameters
    {
        //! Encodes the variables used to construct the template Expression's variable list
        public List<Variable> Vars;
        //! Encodes the hard-coded (i.e, to be used as is, no need to introduce a new variable) coefficients for
        //! each variable in @Vars
        public Dictionary<Variable, int> Coeffs;
        //! Only used for quantified conjuncts. If the quantified conjunct is of the form.
        //! x | %Є leftSet: f(%) >=0,      then @QuantifiedVars is %. If the conjunct if of form
        //! x | %Є leftSet: f(x,%) >=0,     then @QuantifiedVars is {x,%}
        public List<Variable> QuantifiedVars;
        //! A string representation of the template with numbered occurrences of each regular expression. Ex, (OV|CV)*[0-9]
        //! would be represented as ¬3¬5 where ¬x denotes x-th regexp. It is expected that there is a 1-to-1 correspondence
        //! between CDomElem.Templates and the regexps in this string: if there are k CDomElem.Templates, the k regexps
        //! are encoded as  ¬0¬1..¬(k-1).
        public string Regexp;

        /// <summary>
        /// The type, set by whichever constructor is used, decides which template accessor may be
        /// called.
        /// </summary>
        public enum Type { Quantified, Unquantified, Predicated }

        //! For technical reasons, @Templates[i] correspond to regexp ¬i.
        private List<CDomElem> Templates;
        //! The type of the template
        private TemplateParameters.Type type;

        //! These templates are used by predicated facts, and they describe predicated expressions
        public List<CDomElem> PredicateTemplates
        {
            get
            {
                if (type != TemplateParameters.Type.Predicated)
                    throw new Exception("Not a predicated fact");
                // The list is returned directly, so callers can change the stored templates.
                return Templates;
            }
        }

        //! These template are used by quantified facts, and they describe pieces of the non-existance condition
        public CDomElem QuantifiedTemplate
        {
            get
            {
                if (type != TemplateParameters.Type.Quantified)
                    throw new Exception("Not a quantified fact");
                // A quantified template always holds exactly one CDomElem, which the quantified
                // constructor puts in place.
                return Templates[0];
            }
        }

        //! Used by BK facts, they indicate whether the template holds positively, or negatively
        public Polarity Polarity;

        //! The type of constraint described by the template
        public Type GetType
        {
            get { return type; }
        }

        //! CONSTRUCTOR
        //! Creates an unquantifed template
        public TemplateParameters(List<Variable> vars, Dictionary<Variable, int> coeffs, string regexp)
        {
            type = TemplateParameters.Type.Unquantified;
            Vars = vars;
            Coeffs = coeffs;
            QuantifiedVars = null;
            Regexp = regexp;
            Templates = null;
            Polarity = Polarity.Positive;
        }

        //! CONSTRUCTOR
        //! Creates a quantified template
        public TemplateParameters(List<Variable> vars, Dictionary<Variable, int> coeffs, 
                                                List<Variable> quantifiedVars, string regexp, CDomElem template)
        {
            // Both quantifiedVars and template must be given here; without them one of the other
            // constructors is needed.
            if (quantifiedVars == null || template == null)
                throw new Exception("Call the other constructor");
            type = TemplateParameters.Type.Quantified;
            Vars = vars;
            Coeffs = coeffs;
            QuantifiedVars = quantifiedVars;
            Regexp = regexp;
            Templates = new List<CDomElem> { template };
            // Quantified templates describe a non-existence condition, so they start out with
            // negative polarity.
            Polarity = Polarity.Negative;
        }

        //! CONSTRUCTOR
        //! Create a predicated template
        public TemplateParameters(List<Variable> vars, Dictionary<Variable, int> coeffs, string regexp, List<CDomElem> templates, Polarity pol)
        {
            type = TemplateParameters.Type.Predicated;
            Vars = vars;
            Coeffs = coeffs;
            QuantifiedVars = null;
            Regexp = regexp;
            // The templates list is copied, so later changes to the caller's list do not reach
            // this object.
            Templates = new List<CDomElem>(templates);
            Polarity = pol;
        }
    }
}
