/*
 * Turns a sectioned scaffold text file into C source lines for a template-based verification
 * harness. The constructor reads the file into a section-to-lines map and rewrites that map in
 * place: immutable inputs become CONST/CONSTSTR macro calls, then stack variables get an
 * underscore prefix in pre, post and template expressions. Only after that rewriting does it
 * generate the C text, so the order of steps matters. The output is a macro header, a main
 * function holding declarations and the compiled R_flow body, and a paras_params function whose
 * string literals carry the templates, bit sizes and assumptions. Any failure along the way leaves
 * FileTxt null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace BELRETIX.Belrifen.Belrifen
{
    class POPLScaffold
    {
        /// <summary>
        /// Section names of the scaffold file. A header line is "--" followed by exactly one of
        /// these names, and Undefined marks lines seen before any header.
        /// </summary>
        enum ScaffoldFields
        {
            Undefined,
            BenchmarkName,
            Description,
            F_pre,
            F_post,
            R_flow,
            R_stack,
            ImmutableInputs,
            ExtraInputAssumptions,
            AddRanking,
            LIA_Templates,
            LIA_NumConjuncts,
            LIA_NumDisjuncts,
            LIA_BitVectorSizes
        }
        List<string> cFileTxt;
        bool addTermination;
        /// <summary>
        /// Holds the non-blank, non-% lines of each section in file order. Most readers use only
        /// the first line of a section.
        /// </summary>
        Dictionary<ScaffoldFields, List<string>> scaffoldData;
        /// <summary>
        /// Throws if the BenchmarkName section is absent.
        /// </summary>
        public string FileName { get { return scaffoldData[ScaffoldFields.BenchmarkName][0]; } }
        public List<string> FileTxt { get { return cFileTxt; } }
        public bool AddTermination { get { return addTermination; } }
        private ScaffoldFields getScaffoldField(string enumValue)
        {
            // Enum.Parse is case-sensitive here. An unknown section name throws ArgumentException,
            // which aborts the whole read.
            return (ScaffoldFields) Enum.Parse(typeof(ScaffoldFields), enumValue);
        }
        public POPLScaffold(string filename)
        {
            try
            {
                // The map is rewritten before expandScaffold reads it. Constants are substituted
                // before underscores are added, so the CONSTSTR text is already in place when the
                // variable prefixing runs.
                scaffoldData = readScaffold(filename);
                expandImmutables();
                addUnderscoresToVars();
                cFileTxt = expandScaffold();
                // bool.Parse accepts only true or false, ignoring case. If it throws, the catch
                // below discards the text that has already been generated.
                addTermination = bool.Parse(scaffoldData[ScaffoldFields.AddRanking][0]);
            }
            catch (Exception)
            {
                Console.WriteLine("Scaffold read failed.");
                // FileTxt is null after any failure, including a missing section, a bad number or
                // an unmatched bracket in any later step.
                cFileTxt = null;
            }
        }
        private void addUnderscoresToVars()
        {
            
            // The first R_stack line is a comma-separated variable list, also emitted verbatim as
            // a char declaration in getMainBody. Split does not trim the names.
            string[] vars = scaffoldData[ScaffoldFields.R_stack][0].Split(',');
            addUnderscores(ScaffoldFields.LIA_Templates, vars);
            addUnderscores(ScaffoldFields.F_post, vars);
            addUnderscores(ScaffoldFields.F_pre, vars);
        }

        private void addUnderscores(ScaffoldFields field, string[] vars)
        {
            List<string> ret = new List<string>();
            foreach (string exp in scaffoldData[field])
            {
                string newexpr = exp;
                // For templates, only the text from the colon on is rewritten, so a name like T3
                // keeps no prefix. With vars x,y, "T0 : x+y>0" becomes "T0 : _x+_y>0". A line
                // without ':' makes Substring(-1) throw.
                if (field == ScaffoldFields.LIA_Templates) newexpr = exp.Substring(exp.IndexOf(':'));
                newexpr = changeAllVars(newexpr, vars);
                if (field == ScaffoldFields.LIA_Templates) newexpr = exp.Substring(0, exp.IndexOf(':')) + newexpr;
                ret.Add(newexpr);
            }
            scaffoldData[field] = ret;
        }

        private string changeAllVars(string repl, string[] vars)
        {
            // This is plain substring replacement applied in list order, not whole-word matching.
            for (int i = 0; i < vars.Length; i++) repl = repl.Replace(vars[i], "_" + vars[i]);
            return repl;
        }
        private void expandImmutables()
        {
            // An empty section means there is nothing to substitute, but a missing ImmutableInputs
            // section throws here.
            if (scaffoldData[ScaffoldFields.ImmutableInputs].Count == 0) return;
            string[] immutableInputs = scaffoldData[ScaffoldFields.ImmutableInputs][0].Split(',');
            replaceIn(ScaffoldFields.ExtraInputAssumptions, immutableInputs);
            replaceIn(ScaffoldFields.F_post, immutableInputs);
            replaceIn(ScaffoldFields.F_pre, immutableInputs);
            replaceIn(ScaffoldFields.LIA_Templates, immutableInputs);
            List<string> rflow = new List<string>();
            foreach (string orig in scaffoldData[ScaffoldFields.R_flow])
            {
                string replaced = orig;
                for (int i = 0; i < immutableInputs.Length; i++)
                {
                    // R_flow is C code, so it gets bare CONST(i), numbered from 1, which the
                    // header macro turns into const_i variables declared in main.
                    replaced = replaced.Replace(immutableInputs[i], "CONST(" + (i + 1) + ")");
                }
                rflow.Add(replaced);
            }
            scaffoldData[ScaffoldFields.R_flow] = rflow;
        }
        private void replaceIn(ScaffoldFields field, string[] immutableInputs)
        {
            List<string> ret = new List<string>();
            foreach (string orig in scaffoldData[field])
            {
                string replaced = orig;
                for (int i = 0; i < immutableInputs.Length; i++)
                {
                    // The other fields end up inside C string literals. The inserted quotes close
                    // and reopen the literal, so the macro expands outside the quotes. For
                    // example, with input n, the precondition i<n becomes
                    // PARAS_ASSUME("(i<"CONSTSTR(1)")"), which concatenates to "(i<" "_const_" "1"
                    // ")".
                    replaced = replaced.Replace(immutableInputs[i], "\"CONSTSTR(" + (i + 1) + ")\"");
                }
                ret.Add(replaced);
            }
            scaffoldData[field] = ret;
        }

        #region compilation

        private List<string> expandScaffold()
        {
            int maxTemplateID;
            // getParameters runs first because it yields maxTemplateID, which main needs for its
            // TEMPLATE declarations and T-placeholder replacement.
            List<string> parameters = getParameters(out maxTemplateID);
            List<string> mainbody = getMainBody(maxTemplateID);
            List<string> defaultHeader = getDefaultHeader();
            defaultHeader.AddRange(mainbody);
            defaultHeader.Add("     return 0;");
            defaultHeader.Add("}");
            defaultHeader.Add("");
            defaultHeader.Add("int paras_params() {");
            defaultHeader.AddRange(parameters);
            defaultHeader.Add("}");
            return defaultHeader;
        }

        private List<string> getParameters(out int maxTemplateID)
        {
            string[] bitVectorSizes = scaffoldData[ScaffoldFields.LIA_BitVectorSizes][0].Split(',');
            // The first size is repeated, so "4,8" gives "4,4,8". Fewer than two entries throws.
            string bits = bitVectorSizes[0] + "," + bitVectorSizes[0] + "," + bitVectorSizes[1];
            string assumptions = getExtraAssumptions();
            // Consecutive literals rely on C adjacent-literal concatenation, so NOTES and
            // templates each become one string.
            List<string> ret =  new List<string>()
            {     
                "char* NOTES = \"ExpectedSolution : \"",
                "\" &&& \"",
                "\"Benchmark : " + scaffoldData[ScaffoldFields.BenchmarkName][0] + "\";",
                assumptions == null ? "" : "char* assumptions =" + assumptions + ";",
                "char * bits = \"" + bits + "\";",
                "int numConjuncts = " + scaffoldData[ScaffoldFields.LIA_NumConjuncts][0] + ";",
                "int numDisjuncts = " + scaffoldData[ScaffoldFields.LIA_NumDisjuncts][0] + ";",
                "char* interProcedural = \"false\";",
                "char* mode = \"ASSISTEDMANUAL\";",
                "int numSummaries = -1;",
                "char* templates =",
            };
            ret.AddRange(getTemplates(out maxTemplateID));
            ret.Add(";");
            return ret;
        }
        private List<string> getTemplates(out int maxTemplateID)
        {
            int maxTemplID = -1;
            List<string> ret = new List<string>();
            foreach (string orig in scaffoldData[ScaffoldFields.LIA_Templates])
            {
                string templ_name = "";
                string templ_expr = "";
                if (orig.StartsWith("Tconstant")) templ_name = "CONSTANT";
                else if (orig.StartsWith("Tinvariant")) templ_name = "\"TEMPLATESTR(INV)\"";
                else
                {
                    // The ID is the text between the leading character and the first space, so
                    // "T12 : x>0" gives 12. Non-numeric text throws.
                    short tId = short.Parse(orig.Substring(1, orig.IndexOf(' ') - 1));
                    templ_name = "\"TEMPLATESTR(" + tId + ")\"";
                    if (tId > maxTemplID) maxTemplID = tId;
                }
                templ_expr = orig.Substring(orig.IndexOf(':') + 1).Trim();
                // For "T2 : _x>0" this emits "{"TEMPLATESTR(2)":(_x>0)} # ", where the macro sits
                // outside the quotes and expands. CONSTANT stays inside the literal as plain text.
                ret.Add("\"{" + templ_name + ":(" + templ_expr + ")} # \"");
            }
            maxTemplateID = maxTemplID;
            return ret;
        }
        private string getExtraAssumptions()
        {
            string expr = "";
            if (scaffoldData[ScaffoldFields.ExtraInputAssumptions].Count > 0)
            {
                foreach (string exp in scaffoldData[ScaffoldFields.ExtraInputAssumptions])
                {
                    // Lines x>0 and y<5 give "(x>0), (y<5)", which is then wrapped in quotes. No
                    // lines gives null.
                    expr += (expr == "" ? "(" : ", (") + exp + ")";
                }
            }
            return expr == "" ? null : "\"" + expr + "\"";
        }

        private List<string> getMainBody(int maxTemplateID)
        {
            List<string> ret = new List<string>();
            // Declares the stack variables, one const per immutable input, and templ_0 through
            // templ_max as char. If maxTemplateID is -1, no template is declared.
            ret.Add("char " + scaffoldData[ScaffoldFields.R_stack][0] + ";");
            if (scaffoldData[ScaffoldFields.ImmutableInputs].Count > 0)
            {
                int numInputs = scaffoldData[ScaffoldFields.ImmutableInputs][0].Split(',').Length;
                for (int i = 0; i < numInputs; i++)
                {
                    ret.Add("char CONST(" + (i + 1) + ");");
                }
            }
            for (int i = 0; i <= maxTemplateID; i++)
            {
                ret.Add("char TEMPLATE(" + i + ");");
            }
            ret.AddRange(expandRflow(maxTemplateID));

            return ret;
        }
        private List<string> expandRflow(int maxTemplateID)
        {
            // Only the first R_flow line is compiled, so the whole program body must sit on one
            // line.
            string ir = scaffoldData[ScaffoldFields.R_flow][0];
            ir = compileKeyVal(ir, "nondet()", "PARAS_NONDET()");
            // Assumes are compiled before pre/post are inserted, so the PARAS_ASSUME calls built
            // below are not quoted a second time.
            ir = compileAssumes(ir);

            string rhsPre = "";
            // A first precondition of TRUE disables every precondition. Postconditions have no
            // such check and are always asserted.
            if (scaffoldData[ScaffoldFields.F_pre][0] != "TRUE")
            {
                foreach (string pre in scaffoldData[ScaffoldFields.F_pre])
                {
                    rhsPre += "\r\nPARAS_ASSUME(\"(" + pre + ")\");\r\n";
                }
            }
            if (ir.Contains("pre;"))
                ir = compileKeyVal(ir, "pre;", rhsPre);
            
            string rhsPost =  "";
            foreach (string post in scaffoldData[ScaffoldFields.F_post])
            {
                rhsPost += "\r\nPARAS_ASSERT(\"(" + post + ")\");\r\n";
            }
            if (ir.Contains("post;"))
            ir = compileKeyVal(ir, "post;", rhsPost);
            // T-placeholders are replaced after pre/post insertion, so they are also replaced
            // inside those expressions.
            for (int i = 0; i <= maxTemplateID; i++)
            {
                string lhsTemp = "T" + i;
                string rhsTemp = "TEMPLATE(" + i + ")";
                ir = compileKeyVal(ir, lhsTemp, rhsTemp);
            }
            ir = compileGuardedTransitions(ir);
            List<string> result = new List<string>();
            result.Add(ir);
            
            return result;
        }
        private string compileAssumes(string origbody)
        {
            
            string body = origbody;
            int[] assumeArg;
            int ind = 0;
            string[] vars = scaffoldData[ScaffoldFields.R_stack][0].Split(',');
            while ((assumeArg = getNextAssume(body, ind)) != null)
            {
                int beg = assumeArg[0];
                int end = assumeArg[1];
                // assume(x > 0) becomes assume("(_x > 0)"), and the final renaming turns it into
                // PARAS_ASSUME.
                string myStr = "\"(" + changeAllVars(body.Substring(beg, end - beg), vars) + ")\"";
                body = body.Remove(beg, end - beg);
                body = body.Insert(beg, myStr);
                // The search resumes past the rewritten argument so the same call is not found
                // again.
                ind = beg + myStr.Length + 1;
            }


            // Every "assume" substring in the body is renamed, not only those that were just
            // quoted.
            return compileKeyVal(body, "assume", "PARAS_ASSUME");
        }
        private string compileGuardedTransitions(string origbody)
        {
            int ind = 0;
            int[] guardedCommand;
            string body = origbody;
            while ((guardedCommand = getNextGuardedCommand(body,ind)) != null)
            {
                int beg = guardedCommand[0];
                int len = guardedCommand[1] - beg;
                string gc = body.Substring(beg, len).Trim();
                string[] commands = gc.Split(new String[] {"[]"},StringSplitOptions.RemoveEmptyEntries);
                string newcond = constructGC(commands);
                // Start and length are widened by the enclosing braces, so the whole {...} block
                // is replaced.
                body = body.Remove(beg - 1, len + 2);
                body = body.Insert(beg - 1, newcond);
                ind = beg + newcond.Length + 1;
            }
            return body;
        }

        private string constructGC(string[] commands)
        {
            // Only two alternatives are handled, and the second must begin with '!' right after
            // "[]". Its guard is dropped and only its statement is used. "{x>0 -> y=1[]!x>0 ->
            // y=2}" becomes GuardedStmts(x>0, y=1, y=2), which expands to if (x>0) {y=1;} else
            // {y=2;}. Anything else throws.
            if (commands.Length == 2 && commands[1].StartsWith("!"))
            {
                int posArrow = commands[0].IndexOf("->");
                string g1 = commands[0].Substring(0, posArrow).Trim();
                string s1 = commands[0].Substring(posArrow + 2).Trim();
                string s2 = commands[1].Substring(commands[1].IndexOf("->") + 2).Trim();
                return "GuardedStmts(\r\n\t" + g1
                    + ",\r\n\t\t" + s1
                    + ",\r\n\t\t" + s2
                    + "\r\n);\r\n";
            }
            else throw new Exception("Unhandled.");
        }
        /// <summary>
        /// Finds the next "assume" from index, walks to its '(' and matches nested parentheses. It
        /// returns the bounds of the argument text, so "assume(a(b))" gives the span of "a(b)".
        /// Unbalanced input runs off the string and throws.
        /// </summary>
        private int[] getNextAssume(string body, int index)
        {
            
            int i;
            int end;
            
            i = body.IndexOf("assume", index);
            if (i == -1) return null;
            while (body[i] != '(') i++;
            end = i + 1;
            int parenCount = 1;
            while (parenCount > 0)
            {
                if (body[end] == ')') parenCount--;
                else if (body[end] == '(') parenCount++;
                end++;
            }
            return new int[] {i + 1, end - 1};
        }

        private int[] getNextGuardedCommand(string body, int index)
        {
            int i;
            int end;
            // Walks back from "[]" to the nearest '{', then forward from "[]" to the matching '}',
            // and returns the span strictly inside the braces.
            i = end = body.IndexOf("[]",index);
            if (i == -1) return null;
            while (body[i] != '{') i--;
            int parenCount = 1;
            while (parenCount > 0)
            {

                if (body[end] == '}') parenCount--;
                else if (body[end] == '{') parenCount++;
                end++;
            }
            return new int[] { i + 1, end - 1};
        }
        string compileKeyVal(string ir, string from, string to)
        {
            // Replaces every occurrence, with no word boundaries.
            return ir.Replace(from, to);
        }
        private List<string> getDefaultHeader()
        {
            // CONST and TEMPLATE paste tokens into identifiers such as const_1 and templ_0. The
            // STR forms produce string literals such as "_const_" "1" for use inside the
            // concatenated strings.
            return new List<string>() {
                "#define CONST(x) const_##x",
                "#define CONSTSTR(x) \"_const_\"#x",
                "#define TEMPLATE(x) templ_##x",
                "#define TEMPLATESTR(x) \"_templ_\"#x",
                "",
                "#define GuardedStmts(G1,S1,S2) \\",
                "\tif (G1) {S1;} else {S2;}",
                "#define false 0",
                "#define true 1",
                "",
                "int main() {",
            };
        }
        #endregion

        private Dictionary<ScaffoldFields,List<string>> readScaffold(string filename)
        {
            // Content lines before the first header are dropped. Each section is stored when the
            // next header appears, and the last one is stored at end of file. A repeated section
            // header makes Dictionary.Add throw.
            Dictionary<ScaffoldFields, List<string>> ret = new Dictionary<ScaffoldFields, List<string>>();
            string fieldSequencer = "--";
            try
            {
                if (!File.Exists(filename)) throw new Exception();
                StreamReader r = new StreamReader(filename);
                ScaffoldFields curField = ScaffoldFields.Undefined;
                List<string> curFieldContents = new List<string>();
                while (!r.EndOfStream)
                {
                    String curLine = r.ReadLine();
                    if (curLine.Equals("") || curLine.StartsWith("%")) continue;
                    if (curLine.StartsWith(fieldSequencer))
                    {
                        if (curField != ScaffoldFields.Undefined) ret.Add(curField, curFieldContents);
                        curField = getScaffoldField(curLine.Substring(2));
                        curFieldContents = new List<string>();
                        continue;
                    }
                    curFieldContents.Add(curLine);
                }
                ret.Add(curField, curFieldContents);
                r.Close();
                return ret;
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot open file: " + filename + ". You may not have permission to read the file, or it may be corrupt." + 
                    "\n\nReported error: " + e.Message);
                // Rethrows so that the constructor's catch also runs and nulls FileTxt.
                throw e;
            }
        }
    }
}
