/*
 * Base class for converters that turn a Formula into solver input. It keeps write-only settings,
 * fills arrays of string templates with String.Format, and sorts a formula's satisfied and
 * unsatisfied clauses into buckets by clause type. ConstraintsToLinearZ3 uses
 * instantiateMultipleStrings to expand its templates into clause lines.
 */
using System;
using System.Collections.Generic;


namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
     public class ConstraintsToZ3
     {
          /// <summary>
          /// Each setting is written through a set-only property and kept in a protected field so
          /// subclasses can read it.
          /// </summary>
          protected bool factorOutMult = false;

          public bool EnumerateMultiplication
          {
               set
               {
                    factorOutMult = value;
               }
          }

          protected bool limitMaxNumConsts = false;

          public bool LimitMaxNumConsts
          {
               set
               {
                    limitMaxNumConsts = value;
               }
          }

          protected int expansionThreshold = 0;

          public int ExpansionThreshold
          {
               set { expansionThreshold = value; }
          }

          public bool PrintConstraints
          {
               set { printConstraints = value; }
          }


          /// <summary>
          /// Concatenates each element's ToString with no separator, so [1, 2, 3] gives "123"; a
          /// null list gives an empty string.
          /// </summary>
          public string GenericListToStr<T>(List<T> list)
          {
               string res = "";
               if (list == null) return res;
               foreach (T t in list)
               {
                    res += t.ToString();
               }
               return res;
          }

          /// <summary>
          /// Each overload formats every template with the same arguments and returns a new list in
          /// template order, e.g. "Num {0} {0} bv{1}" with ("5", 8) gives "Num 5 5 bv8". A template
          /// that refers to a higher index than the arguments supplied makes String.Format throw a
          /// FormatException.
          /// </summary>
          protected List<string> instantiateMultipleStrings(string[] strs, object o)
          {
               List<string> res = new List<string>();
               foreach (string s in strs) res.Add(String.Format(s, o));
               return res;
          }

          protected List<string> instantiateMultipleStrings(string[] strs, object o1, object o2)
          {
               List<string> res = new List<string>();
               foreach (string s in strs) res.Add(String.Format(s, o1, o2));
               return res;
          }

          protected List<string> instantiateMultipleStrings(string[] strs, object o1, object o2, object o3)
          {
               List<string> res = new List<string>();
               foreach (string s in strs) res.Add(String.Format(s, o1, o2, o3));
               return res;
          }

          protected List<string> instantiateMultipleStrings(string[] strs, object o1, object o2, object o3, object o4)
          {
               List<string> res = new List<string>();
               foreach (string s in strs) res.Add(String.Format(s, o1, o2, o3, o4));
               return res;
          }

          private bool printConstraints = false;

          /// <summary>
          /// Both dictionaries must already contain a list for every type LookupType can return, or
          /// the indexer throws. A clause with zero elements is rejected just like one with
          /// several; only exactly one is accepted. Each accepted clause is appended to the list
          /// for its type, keeping formula order within that list, and is written to the console
          /// when printConstraints is set.
          /// </summary>
          protected void getAllConstraintsWithTypes(Formula formula, Dictionary<Clause.ClauseType, List<Clause>> satConstr, Dictionary<Clause.ClauseType, List<Clause>> unsatConstr)
          {
               foreach(Clause clause in formula.SatClauses)
               {
                    if (clause.Elements.Count != 1) throw new Exception("Was not expecting more than one expression in clause");
                    Clause.ClauseType type = clause.LookupType(clause.Elements[0]);
                    satConstr[type].Add(clause);
                    if (this.printConstraints) Console.WriteLine(" {0} of type {1} ", clause, type);
               }
               foreach (Clause clause in formula.UnsatClauses)
               {
                    if (clause.Elements.Count != 1) throw new Exception("Was not expecting more than one expression in clause");
                    Clause.ClauseType type = clause.LookupType(clause.Elements[0]);
                    unsatConstr[type].Add(clause);
                    if (this.printConstraints) Console.WriteLine(" {0} of type {1} ", clause, type);
               }
          }
     }
}
