/*
 * Holds an integer plus a sum of products of variables, each product with an integer factor.
 * addProduct is the single route by which products enter: it merges equal products by adding their
 * factors and drops any product whose factor reaches zero, so a coefficient whose products all
 * cancel becomes known. Add, MultiplyWith, Clone and Concretize all build their results through
 * it, which gives every coefficient its own product objects. Negate therefore changes factors in
 * place without affecting other coefficients.
 */
using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain.Linear;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// A template coefficient: a known integer plus a sum of products of template variables, each
    /// product with an integer factor. It is known when no product is left.
    /// </summary>
    public class Coefficient
    {
        /// <summary>
        /// A product of variables, sorted by name so that equal products compare equal.
        /// </summary>
        public class OrderedList<T>
        {
            private List<T> list;
            internal int Factor;

            internal OrderedList(List<T> items, int factor)
            {
                list = new List<T>(items);
                // Sorting by ordinal ToString makes x.y and y.x the same list, which SameProduct
                // relies on.
                list.Sort((a, b) => string.CompareOrdinal(a.ToString(), b.ToString()));
                Factor = factor;
            }

            public List<T> GetPlainList()
            {
                return list;
            }

            /// <summary>
            /// Factors are ignored here; only the variables must match, element by element.
            /// </summary>
            internal bool SameProduct(OrderedList<T> o)
            {
                if (o.list.Count != list.Count)
                    return false;
                for (int i = 0; i < list.Count; i++)
                    if (!list[i].Equals(o.list[i]))
                        return false;
                return true;
            }

            public override string ToString()
            {
                // For example, factor 3 over x and y prints "3.x.y", and factor -1 over x prints
                // "-x".
                string ret = Factor == 1 ? "" : Factor == -1 ? "-" : Factor + ".";
                return ret + string.Join(".", list);
            }
        }

        private int intValue;
        private List<OrderedList<Variable>> varValue = new List<OrderedList<Variable>>();

        public Coefficient(int value)
        {
            intValue = value;
        }

        public Coefficient(Variable v)
        {
            addProduct(new List<Variable> { v }, 1);
        }

        public bool IsKnown
        {
            get { return varValue.Count == 0; }
        }

        public int IntValue
        {
            get { return intValue; }
        }

        public List<OrderedList<Variable>> VarValue
        {
            get { return varValue; }
        }

        private void addProduct(List<Variable> vars, int factor)
        {
            if (factor == 0)
                return;
            OrderedList<Variable> p = new OrderedList<Variable>(vars, factor);
            // For example, 2·x.y followed by -2·y.x matches the same product, the factor sum is 0,
            // and the product is removed.
            OrderedList<Variable> same = varValue.Find(q => q.SameProduct(p));
            if (same == null)
                varValue.Add(p);
            else if ((same.Factor += factor) == 0)
                varValue.Remove(same);
        }

        public void Add(Coefficient c)
        {
            intValue += c.intValue;
            // ToArray takes a snapshot, so c.Add(c) does not change the list it is iterating.
            foreach (OrderedList<Variable> p in c.varValue.ToArray())
                addProduct(p.GetPlainList(), p.Factor);
        }

        public void Negate()
        {
            intValue = -intValue;
            foreach (OrderedList<Variable> p in varValue)
                p.Factor = -p.Factor;
        }

        public Coefficient MultiplyWith(Coefficient c)
        {
            // Expands (a + Σp)(b + Σq) into ab + b·Σp + a·Σq + Σp·q; for example, (2 + x)(3 + y)
            // gives 6 + 3x + 2y + x.y. Zero factors are dropped by addProduct.
            Coefficient r = new Coefficient(intValue * c.intValue);
            foreach (OrderedList<Variable> p in varValue)
                r.addProduct(p.GetPlainList(), p.Factor * c.intValue);
            foreach (OrderedList<Variable> q in c.varValue)
            {
                r.addProduct(q.GetPlainList(), q.Factor * intValue);
                foreach (OrderedList<Variable> p in varValue)
                {
                    List<Variable> vars = new List<Variable>(p.GetPlainList());
                    vars.AddRange(q.GetPlainList());
                    r.addProduct(vars, p.Factor * q.Factor);
                }
            }
            return r;
        }

        public Coefficient Clone()
        {
            Coefficient r = new Coefficient(0);
            r.Add(this);
            return r;
        }

        public bool SyntacticallyEquals(Coefficient c)
        {
            // Because equal products are always merged, a matching count plus a match for every
            // product means the two sums are equal.
            return intValue == c.intValue && varValue.Count == c.varValue.Count
                && varValue.TrueForAll(p => c.varValue.Exists(q => q.SameProduct(p) && q.Factor == p.Factor));
        }

        /// <summary>
        /// Replaces the variables that have a value; the others stay symbolic.
        /// </summary>
        public Coefficient Concretize(Dictionary<Variable, int> values)
        {
            // For example, 2·x.y with x = 3 gives 6·y, and once y is given as well the product is
            // folded into the integer part.
            Coefficient r = new Coefficient(intValue);
            foreach (OrderedList<Variable> p in varValue)
            {
                int factor = p.Factor;
                List<Variable> rest = new List<Variable>();
                foreach (Variable v in p.GetPlainList())
                    if (values.ContainsKey(v))
                        factor *= values[v];
                    else
                        rest.Add(v);
                if (rest.Count == 0)
                    r.intValue += factor;
                else
                    r.addProduct(rest, factor);
            }
            return r;
        }

        /// <summary>
        /// The coefficient as a linear expression over its template variables.
        /// </summary>
        public Expression getExpressionFromUnknown()
        {
            List<Term> terms = new List<Term>();
            foreach (OrderedList<Variable> p in varValue)
                terms.Add(new Term(p.Factor, new List<Variable>(p.GetPlainList())));
            // The constant term is left out when it is zero, unless there are no products; a
            // coefficient of 0 still gives one term, 0.
            if (intValue != 0 || terms.Count == 0)
                terms.Add(new Term(intValue));
            return new Expression(terms);
        }

        public override string ToString()
        {
            // For example, 2·x plus 5 prints "(2.x+5)", and x minus y prints "(x+-y)".
            if (IsKnown)
                return intValue.ToString();
            string ret = string.Join("+", varValue);
            return "(" + (intValue == 0 ? ret : ret + "+" + intValue) + ")";
        }
    }
}
