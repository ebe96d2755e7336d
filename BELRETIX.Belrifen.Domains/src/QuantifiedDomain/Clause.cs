using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    //! Represents a single conjunction of some linear inequalities, and is an element of SAT
    public class Clause 
    {
        //! One of the ClauseTypes
        public enum ClauseType { Disequality, Equality, GreaterEqual, LessEqual, Greater, Less, Unknown };
        //! Each linear inequality was associated with a particular ClauseType
        private Dictionary<Expression, ClauseType> types;
        //! The linear inequalities in the currect Clause
        private List<Expression> expressions;

        //! Returns the Clause as a list of linear inequalities
        public List<Expression> Elements
        {
            get
            {
                return expressions;
            }
        }

        //! Returns the ClauseType for @e if @e is in the clause, else throws and exception
        public ClauseType LookupType(Expression e)
        {
            ClauseType curType;
            // Keys are looked up by the Expression's own equality and hash code.
            if (types.TryGetValue(e, out curType))
                return curType;
            throw new Exception("Lookup on non-element expression");
        }

        //! CONSTUCTOR
        public Clause(Expression e)
        {
            types = new Dictionary<Expression, ClauseType>();
            expressions = new List<Expression>();
            expressions.Add(e);
            types.Add(e, ClauseType.Equality);
        }

        //! CONSTRUCTOR
        //! Constructs a Clause whose initial conjunction was @e, with each linear inequality in @e associated 
        //! with @type
        public Clause(Expression e, ClauseType type)
        {
            types = new Dictionary<Expression, ClauseType>();
            expressions = new List<Expression>();
            expressions.Add(e);
            // Dictionary.Add throws if this expression is already present.
            types.Add(e, type);
        }
 
        //! Returns a string representation of @type
        public string TypeToStr(ClauseType type)
        {           
            switch(type)
            { 
                case ClauseType.Disequality:
                    return "!= 0";
                case ClauseType.Equality:
                    return "== 0";
                case ClauseType.Greater:
                    return "> 0";
                case ClauseType.GreaterEqual:
                    return ">= 0";
                case ClauseType.Less:
                    return "< 0";
                case ClauseType.LessEqual:
                    return "<= 0";
                default:
                    throw new Exception("Unknown ClauseType");
                    
            }
        }

        //! Returns a string representation of the Clause
        public override string ToString()
        {
            string s = "";
            foreach (Expression e in expressions)
                s = s + " " + e + TypeToStr(types[e]);
            return s;

        }
    }
}
