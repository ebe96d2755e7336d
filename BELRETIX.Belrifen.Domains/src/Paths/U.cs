using System;
using System.Collections.Generic;

using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;


namespace BELRETIX.Belrifen.Domains.Paths
    {
    /// <summary>
    /// Splits the unknowns of a conjunctive fact into positive, negative and expression sets;
    /// positive and negative must stay disjoint.
    /// </summary>
    public class U
        {

        private Set<Unknown> U_p;
        private Set<Unknown> U_n;
        private Set<Unknown> U_e;
        

        //CONSTRUCTOR
        public U(ConjunctiveFact el)
            {
            U_p = new HybridSet<Unknown>();
            U_n = new HybridSet<Unknown>();
            U_e = new HybridSet<Unknown>();

            Set<Unknown> p, n, e;
            getUnknowns(el.UnQuantFacts, out p, out n, out e);
            U_p.AddAll(p);
            U_n.AddAll(n);
            U_e.AddAll(e);
            foreach (Quantified q in el.QuantFacts)
                {
                getUnknowns(q.GetConsequent, out p, out n, out e);
                U_p.AddAll(p);
                U_n.AddAll(n);
                U_e.AddAll(e);
                // The out arguments are swapped for the antecedent, so unknowns used there count
                // as positive and unknowns defined there as negative, since the antecedent sits on
                // the negated side of the implication.
                getUnknowns(q.GetAntecedent, out n, out p, out e);
                U_p.AddAll(p);
                U_n.AddAll(n);
                U_e.AddAll(e);
                
                }
            //assert that the elements are disjoint
            if ((U_p & U_n).Count != 0) throw new Exception("The elements are not disjoint");
            }

        // populate the three sets with information in the ae
        /// Description
        /// ae is either an atomic fact or an cnf, as cnf is a subtype of quant dom element.
        private void getUnknowns(QuantifiedDomain.CDomElem ae, out Set<Unknown> posUnk,
            out Set<Unknown> negUnk, out Set<Unknown> exprUnk)
            {
            List<Expr> all = (ae as GDCandUFSElement).GetAtomicFacts(SaturationFlag.NoSaturation).ConvertAll<Expr>(
                    delegate(IAtomicFact atom)
                        { return (atom as GDCandUFSAtomicElement).ToExpr(); });
            posUnk = new HybridSet<Unknown>();
            negUnk = new HybridSet<Unknown>();
            exprUnk = new HybridSet<Unknown>();
            
            // we need def and use of the expression unknown
            // if the expression unk is present in both the def
            // and the use list of an Expr, then we say that the
            // unknown does not have semantics over the expression
            Set<Unknown> def = null;
            Set<Unknown> use = null;
            foreach (Expr expr in all)
                {
                // Def and use are out parameters, filled afresh for each expression by the
                // getter before they are read below.
                ExprGetter.GetUnknowns(expr, out def, out use);
                // An expression unknown found in either the def or the use set is moved to the
                // expression group and taken out of both signed groups.
                Set<Unknown> temp = getAllExprUnknowns(def) | getAllExprUnknowns(use);
                posUnk.AddAll(def - temp);
                negUnk.AddAll(use - temp);
                exprUnk.AddAll(temp);
                }
            }

        private Set<Unknown> getAllExprUnknowns(Set<Unknown> unk)
            {
                Set<Unknown> retval = new HybridSet<Unknown>();
                foreach (Unknown un in unk)
                    {
                    if (un is UnknownExpression) retval.Add(un);
                    }
                return retval;
            }


        //CONSTRUCTOR
        // Used only by operators to create new U
        private U(Set<Unknown> p, Set<Unknown> n, Set<Unknown> e)
            {
            // The sets are cloned so a new U from an operator or Negate never shares sets with its
            // sources.
            U_p = p.Clone() as HybridSet<Unknown>;
            U_n = n.Clone() as HybridSet<Unknown>;
            U_e = e.Clone() as HybridSet<Unknown>;
            }
        public static Set<Unknown> operator +(U u) { return u.U_p; }
        public static Set<Unknown> operator -(U u) { return u.U_n; }
        public static Set<Unknown> operator ~(U u) { return u.U_e; }

        public Set<Unknown> Nodes { get { return +this | -this | ~this; } }

        /// <summary>
        /// Swaps the positive and negative sets; the expression set keeps no sign.
        /// </summary>
        public U Negate() { return new U(U_n, U_p, U_e); }

        /// <summary>
        /// This is disjunction
        /// 
        /// </summary>
        public static U operator |(U u1, U u2)
            {
            Set<Unknown> p1 = +u1;
            Set<Unknown> n1 = -u1;
            Set<Unknown> p2 = +u2;
            Set<Unknown> n2 = -u2;
            //assert that the elements are disjoint
            if (((p1 & n2).Count != 0) || ((p2&n1).Count!=0))
                throw new Exception("The elements are not disjoint");

            return new U(p1 | p2, n1 | n2, ~u1 | ~u2);
            }
        


        #region ToExpr
        private static Expr atomToExpr(IAtomicFact atom) { return (atom as GDCandUFSAtomicElement).ToExpr(); }
        #endregion
        }
    }
