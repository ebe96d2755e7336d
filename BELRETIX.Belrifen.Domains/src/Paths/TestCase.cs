/*
 * Captures the values a Z3 model assigns to the first instances of a chosen set of program
 * variables, keyed by the model constant's name. Each constant name is split at ':' into a
 * variable name and a trace index. Only entries with index "0" whose variable is in the given set
 * are kept. Equality and hashing compare these name/value pairs.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;
using Microsoft.Z3;
using static BELRETIX.Belrifen.ProgramDS.Utils;

namespace BELRETIX.Belrifen.Domains.Paths
{
    public class TestCase
    {
        
        // A map from variable names to execution history strings to values
        private Dictionary<String, Term> vals;



        public TestCase(Model m, Set<Variable> V)
        {
            /** These are FuncDecls i.e. free variables **/
            FuncDecl[] fdecls = m.GetModelConstants();
            List<FuncDecl> origDomain = new List<FuncDecl>();
            vals = new Dictionary<string, Term>();
            /* Consider only those that have 0 at the end */
            foreach (FuncDecl fdecl in fdecls)
            {
                // For example, "x:0" splits into ["x", "0"] and is kept when x is in V, while
                // "x:2" is skipped.
                string[] traceString = fdecl.GetDeclName().Split(new char[] { ':' });
                if (traceString[1].Equals("0") && 
                    V.Contains(ExpressionFactory.GetInstance().GetVariable(traceString[0]) as Variable))
                {
                    origDomain.Add(fdecl);
                    // Eval with no arguments evaluates the zero-argument constant to its value in
                    // the model.
                    vals.Add(fdecl.GetDeclName(), m.Eval(fdecl, (Term[])null));
                }

            }


        }

        public override String ToString()
        {
            
            return GenericUtils.DictionaryToStr<String, Term>(vals, ", ");
        }

        public override bool Equals(object obj)
        {
            if (!(obj is TestCase))
                return false;
            TestCase tc = obj as TestCase;
            // Matching counts plus every key and value of this instance found in the other means
            // both hold exactly the same pairs.
            if (tc.vals.Count != vals.Count)
                return false;
            foreach (string s in vals.Keys)
            {
                if (!tc.vals.ContainsKey(s) || !vals[s].Equals(tc.vals[s]))
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            int hc = "".GetHashCode();
            // XOR-ing the key and value hashes of each entry makes the result independent of
            // dictionary order, which matches Equals ignoring order.
            foreach (string s in vals.Keys)
                hc ^= s.GetHashCode() ^ vals[s].GetHashCode();
            return hc;
        }
    }


}
