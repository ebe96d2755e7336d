/*
 * Wraps one boolean expression as an atomic fact: a boolean constant, an unknown relation, the
 * negation of an unknown relation, or a relational compound. ParseExpr turns input into these
 * shapes, folding a negated relation into the negated operator, and Negate moves between them.
 * ToAbstractElement wraps the fact as a one-atom GDCandUFSElement. Equals and GetHashCode follow
 * the expression, so lists and sets compare facts structurally. IsTrue and IsFalse consult Z3 on a
 * versioned form, and facts with unknowns are never judged constant.
 */
using BELRETIX.Belrifen.ProgramDS;
using System;
using System.Collections.Generic;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class GDCandUFSAtomicElement : CDomAtomicFact, IAtomicFact
    {
        /// <summary>
        /// The only state. It is assigned only in the constructor.
        /// </summary>
        private Expr mirrorExpr;

        /// <summary>
        /// expects a original non-versioned, non-converted expr
        /// </summary>
        /// <param name="origExpr"></param>
        public GDCandUFSAtomicElement(Expr origExpr)
        {
            // The constructor does not check the expression's shape; use ParseExpr to get the
            // normalized form.
            mirrorExpr = origExpr;
        }
        #region IAtomicFact members
        /// <summary>
        /// Constants flip their value, unknown relations get wrapped in a negation node, and
        /// relational expressions swap in the negated operator. A negated unknown relation yields
        /// the plain unknown relation; any other compound expression throws.
        /// </summary>
        public IAtomicFact Negate()
        {
            Expr newExpr;
            if (mirrorExpr is ConstantExpr<bool>)
            {
                if ((mirrorExpr as ConstantExpr<bool>).Value)
                    newExpr = ExpressionFactory.GetInstance().GetConstant(false);
                else
                    newExpr = ExpressionFactory.GetInstance().GetConstant(true);
            }
            else if (mirrorExpr is UnknownRelationalExpression)
            {
                newExpr = ExpressionFactory.GetInstance().GetCompoundExpr(OperatorsFactory.GetInstance().NegOp, mirrorExpr);
            }
            else
            {
                // Any expression that is not a CompoundExpression leaves castExpr null, and the
                // next line throws NullReferenceException.
                CompoundExpression castExpr = mirrorExpr as CompoundExpression;
                Operator op = castExpr.Operator;
                // The negation of an unknown relation returns the bare relation, undoing the wrap
                // made in the branch above.
                if (op is NegationOperator && castExpr.Arguments.Count == 1
                    && castExpr.Arguments[0] is UnknownRelationalExpression)
                    return new GDCandUFSAtomicElement(castExpr.Arguments[0]);
                if(!(op is RelationalOperator))
                    throw new Exception("Negating a non-relation operator");
                // The operator is replaced by RelationalOperator.Negate on the same arguments, so
                // no negation node is left around a relation.
                newExpr = ExpressionFactory.GetInstance().GetCompoundExpr((op as RelationalOperator).Negate(), castExpr.Arguments);
            }
            return new GDCandUFSAtomicElement(newExpr);
        }

        /// <summary>
        /// Only the over-approximating form is supported; under set to true throws.
        /// </summary>
        public IAbstractElement ToAbstractElement(bool under)
        {
            if (under)
                throw new NotImplementedException();
            return new GDCandUFSElement(this);
        }           
        #endregion

        /// <summary>
        /// Matches only "v = e" with a variable on the left and exactly two arguments, so "e = v"
        /// returns false. Both out values are null whenever the result is false.
        /// </summary>
        public bool IsVariableEquality(out Variable v, out Expr e)
        {
            if (!(mirrorExpr is RelationalCompoundExpression))
            {
                v = null;
                e = null;
                return false;
            }
            RelationalCompoundExpression castExpr = mirrorExpr as RelationalCompoundExpression;             
            if (!(castExpr.Operator is EqualsOperator)
                || castExpr.Arguments.Count != 2
                || !(castExpr.Arguments[0] is Variable))
            {
                v = null;
                e = null;
                return false;
            }
            v = castExpr.Arguments[0] as Variable;           
            e = castExpr.Arguments[1];
            return true;
        }

        /// <summary>
        /// As IsVariableEquality, for a binary disequality whose left argument is a variable.
        /// </summary>
        public bool IsVariableDisequality(out Variable v, out Expr e)
        {
            RelationalCompoundExpression castExpr = mirrorExpr as RelationalCompoundExpression;
            bool ok = castExpr != null && castExpr.Operator is NotEqualsOperator
                && castExpr.Arguments.Count == 2 && castExpr.Arguments[0] is Variable;
            v = ok ? castExpr.Arguments[0] as Variable : null;
            e = ok ? castExpr.Arguments[1] : null;
            return ok;
        }

        /// <summary>
        /// The relation of this fact; null for a constant or an unknown relation.
        /// </summary>
        public Operator Predicate()
        {
            RelationalCompoundExpression castExpr = mirrorExpr as RelationalCompoundExpression;
            return castExpr == null ? null : castExpr.Operator;
        }

        /// <summary>
        /// Callers get the result of ExprGetter.GetCopy rather than the stored field.
        /// </summary>
        public Expr ToExpr()
        {
            return ExprGetter.GetCopy(this.mirrorExpr);
        }
        /// <summary>
        /// Constants and unknown relations are wrapped as they are, and so is the negation of an
        /// unknown relation. The negation of a relation, such as not(x &lt; y), is rebuilt as
        /// relOp.Negate() applied to x and y. Anything that is not an IPredicate, or that still
        /// lacks a relational operator after this step, throws "Not a predicate".
        /// </summary>
        public static GDCandUFSAtomicElement ParseExpr(Expr baseExpr)
        {            
            if(baseExpr is ConstantExpr<bool>)
                return new GDCandUFSAtomicElement(baseExpr);
            else if(baseExpr is UnknownRelationalExpression)
            {
                return new GDCandUFSAtomicElement(baseExpr);
            }
            if(!(baseExpr is IPredicate))
                throw new Exception("Not a predicate");
            CompoundExpression castExpr = baseExpr as CompoundExpression;
            if(castExpr.Operator is NegationOperator && castExpr.Arguments.Count==1
                && castExpr.Arguments[0] is UnknownRelationalExpression)
            {
                return new GDCandUFSAtomicElement(castExpr);
            }
            else if (castExpr.Operator is NegationOperator && castExpr.Arguments.Count == 1
                && castExpr.Arguments[0] is CompoundExpression 
                && (castExpr.Arguments[0] as CompoundExpression).Operator is RelationalOperator ) 
            {
                var relExpr = castExpr.Arguments[0] as CompoundExpression;
                var relOp = relExpr.Operator as RelationalOperator;
                castExpr = ExpressionFactory.GetInstance().GetCompoundExpr(relOp.Negate(), relExpr.Arguments) as CompoundExpression;               
            }
            if (!(castExpr.Operator is RelationalOperator))
                throw new Exception("Not a predicate");
            return new GDCandUFSAtomicElement(castExpr);           
        }
        #region Utility methods
        /// <summary>
        /// Goes through ParseExpr, so a fact built directly from the negation of a relation comes
        /// back normalized.
        /// </summary>
        internal CDomAtomicFact GetCopy()
        {
            return ParseExpr(mirrorExpr);
        }

        internal List<Variable> GetVariables()
        {
            return ExprGetter.GetVariables(mirrorExpr);
        }

        internal List<VersionedVar> GetVersionedVariables()
        {
            return ExprGetter.GetVersionedVariables(mirrorExpr);
        }

        internal List<Variable> GetUnversionedVariables()
        {
            return ExprGetter.GetUnversionedVariables(mirrorExpr);
        }
        #endregion

        #region Object overrides
        public override string ToString()
        {
            return mirrorExpr.ToString();
        }

        public override bool Equals(object obj)
        {
            // Requires the exact same runtime type, so instances of a derived type never equal
            // instances of this one. The hash code follows the same expression, which keeps it
            // consistent with Equals.
            if (obj == null || this.GetType() != obj.GetType())
                return false;
            GDCandUFSAtomicElement castObj = obj as GDCandUFSAtomicElement;
            return mirrorExpr.Equals(castObj.mirrorExpr);
        }
        public override int GetHashCode()
        {
            return mirrorExpr.GetHashCode();
        }
        #endregion

        #region Theorem Prover interactions
        /// <summary>
        /// A fact with unknowns returns false without calling the prover. Otherwise it checks that
        /// the versioned form is equivalent to true. A contingent fact such as x&gt;0 is neither
        /// true nor false.
        /// </summary>
        public bool IsTrue()
        {
            if (GetUnknowns().Count != 0)
                return false;
            return Z3TheoremProver.GetInstance().CheckBooleanEquiv(this.GetVersionedIsNotAlready(), true);
        }

        public bool IsFalse()
        {
            if (GetUnknowns().Count != 0)
                return false;
            return Z3TheoremProver.GetInstance().CheckBooleanEquiv(this.GetVersionedIsNotAlready(), false);
        }

        /// <summary>
        /// Builds a temporary fact from ExprGetter's versioned conversion; the field of this
        /// instance is not reassigned.
        /// </summary>
        private GDCandUFSAtomicElement GetVersionedIsNotAlready()
        {
            return new GDCandUFSAtomicElement(ExprGetter.indiscriminatelyConvertToVersioned_CALL_ONLY_IF_SURE(mirrorExpr));
        }
        #endregion

        /// <summary>
        /// Returns ExprGetter.GetArrayAccess of the expression, a map from expression to a list of
        /// expressions.
        /// </summary>
        internal Dictionary<Expr, List<Expr>> InstantiatedUFSs()
        {
            return ExprGetter.GetArrayAccess(mirrorExpr);
        }

        internal IEnumerable<Expr> GetConstants()
        {
            return ExprGetter.GetConstants(mirrorExpr);
        }

        internal List<Unknown> GetUnknowns()
        {
            return ExprGetter.GetUnknowns(mirrorExpr);
        }
    }
}
