using System;
using System.Collections.Generic;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// Bit-blasts the one-command-per-line SMT-LIB script of ConstraintsToSMTLib into CNF with
    /// ToBooleanSAT and Number, and turns a model of that CNF back into the output lines of the
    /// SMT solver. Declarations, asserts and ite, not, and, or, =>, =, distinct, bvslt, bvsle,
    /// bvsgt, bvsge, bvneg, bvadd, bvmul and (_ bvN n) literals are read; other commands are
    /// skipped.
    /// </summary>
    public class SMTLibToSAT
    {
        private bool prioritizeClauses;
        private ToBooleanSAT sat;
        private Dictionary<string, int> declarations;

        public SMTLibToSAT(bool prioritizeClauses)
        {
            this.prioritizeClauses = prioritizeClauses;
        }

        /// <summary>
        /// The CNF in DIMACS lines, header first.
        /// </summary>
        public List<string> Convert(List<string> smtLib)
        {
            ConvertToRaw(smtLib);
            return sat.Clauses;
        }

        public List<List<int>> ConvertToRaw(List<string> smtLib)
        {
            declarations = new Dictionary<string, int>();
            sat = new ToBooleanSAT(declarations);
            foreach (string line in smtLib)
            {
                int pos = 0;
                List<object> command = parse(line, ref pos) as List<object>;
                switch ((string)command[0])
                {
                    case "declare-fun":
                        declarations.Add((string)command[1], int.Parse((string)((List<object>)command[3])[2]));
                        sat.getNumberForName((string)command[1]);
                        break;
                    case "assert":
                        sat.AddToSat(bit(command[1]));
                        break;
                }
            }
            if (prioritizeClauses)
                sat.ReorderClauses();
            return sat.RawClauses;
        }

        /// <summary>
        /// Reads a DIMACS solver's answer: "s UNSATISFIABLE", or the model on "v" lines.
        /// </summary>
        public string PostProcessOutput(string output)
        {
            if (output.ToLower().Contains("unsat"))
                return "unsat";
            Dictionary<int, bool> model = new Dictionary<int, bool>();
            foreach (string line in output.Split('\n'))
                if (line.StartsWith("v "))
                    foreach (string lit in line.Substring(2).Split(new char[] { ' ', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                        if (lit != "0")
                            model[Math.Abs(int.Parse(lit))] = !lit.StartsWith("-");
            return PostProcessOutput(model);
        }

        /// <summary>
        /// One partition line per declared variable with its value as an unsigned pattern, for
        /// example "*0 {c1} -> (253:bv(8))" for -3, then the verdict sat. Bits the model leaves
        /// out are false.
        /// </summary>
        public string PostProcessOutput(Dictionary<int, bool> model)
        {
            string output = "partitions:";
            int index = 0;
            bool b;
            foreach (string name in declarations.Keys)
            {
                Number n = sat.SystemNumbers[name];
                int value = 0;
                for (int i = n.MagnitudeBits.Count - 1; i >= 0; i--)
                    value = 2 * value + (model.TryGetValue(n.MagnitudeBits[i], out b) && b ? 1 : 0);
                if (model.TryGetValue(n.SignBit, out b) && b && value != 0)
                    value = (1 << declarations[name]) - value;
                output += "\r\n*" + index++ + " {" + name + "} -> (" + value + ":bv(" + declarations[name] + "))";
            }
            return output + "\r\nfunction interpretations:\r\nsat";
        }

        /// <summary>
        /// An s-expression: a list for "(...)", else the atom, a quoted string kept with its quotes.
        /// </summary>
        private object parse(string s, ref int pos)
        {
            while (char.IsWhiteSpace(s[pos]))
                pos++;
            int start = pos;
            if (s[pos] == '(')
            {
                List<object> list = new List<object>();
                pos++;
                while (true)
                {
                    while (char.IsWhiteSpace(s[pos]))
                        pos++;
                    if (s[pos] == ')')
                        break;
                    list.Add(parse(s, ref pos));
                }
                pos++;
                return list;
            }
            if (s[pos] == '"')
                pos = s.IndexOf('"', pos + 1) + 1;
            else
                while (pos < s.Length && !char.IsWhiteSpace(s[pos]) && s[pos] != '(' && s[pos] != ')')
                    pos++;
            return s.Substring(start, pos - start);
        }

        /// <summary>
        /// The literal that holds exactly when the boolean term does.
        /// </summary>
        private int bit(object e)
        {
            if (e is string)
                return (string)e == "true" ? ToBooleanSAT.ONE : ToBooleanSAT.ZERO;
            List<object> l = (List<object>)e;
            Number a, b;
            int r;
            switch ((string)l[0])
            {
                case "not":
                    return -bit(l[1]);
                case "and":
                case "or":
                    r = bit(l[1]);
                    for (int i = 2; i < l.Count; i++)
                        r = (string)l[0] == "and" ? sat.Gate_And(r, bit(l[i])) : sat.Gate_Or(r, bit(l[i]));
                    return r;
                case "=>":
                    return sat.Gate_Or(-bit(l[1]), bit(l[2]));
                case "=":
                case "distinct":
                    // Compared through two's-complement subtraction, so +0 and -0 are equal.
                    a = number(l[1]);
                    b = number(l[2]);
                    r = sat.Gate_And(-a.IsSignedLessThan(b), -b.IsSignedLessThan(a));
                    return (string)l[0] == "=" ? r : -r;
                case "bvslt":
                    return number(l[1]).IsSignedLessThan(number(l[2]));
                case "bvsgt":
                    return number(l[2]).IsSignedLessThan(number(l[1]));
                case "bvsle":
                    return -number(l[2]).IsSignedLessThan(number(l[1]));
                case "bvsge":
                    return -number(l[1]).IsSignedLessThan(number(l[2]));
            }
            throw new Exception("Unexpected boolean term: " + l[0]);
        }

        private Number number(object e)
        {
            if (e is string)
                return sat.getNumberForName((string)e);
            List<object> l = (List<object>)e;
            Number r;
            switch ((string)l[0])
            {
                case "_":
                    return sat.getNumberForConstant(int.Parse(((string)l[1]).Substring(2)), int.Parse((string)l[2]));
                case "bvneg":
                    return number(l[1]).Negate();
                case "bvadd":
                case "bvmul":
                    r = number(l[1]);
                    for (int i = 2; i < l.Count; i++)
                        r = (string)l[0] == "bvadd" ? r.Add(number(l[i])) : r.Multiply(number(l[i]));
                    return r;
                case "ite":
                    // r takes a's bits when the guard holds and b's otherwise.
                    int g = bit(l[1]);
                    Number a = number(l[2]), b = number(l[3]);
                    r = new Number(a.MagnitudeBits.Count, sat);
                    for (int i = -1; i < a.MagnitudeBits.Count; i++)
                    {
                        int ri = i < 0 ? r.SignBit : r.MagnitudeBits[i];
                        int ai = i < 0 ? a.SignBit : a.MagnitudeBits[i];
                        int bi = i < 0 ? b.SignBit : b.MagnitudeBits[i];
                        sat.AddToSat(-g, -ri, ai);
                        sat.AddToSat(-g, ri, -ai);
                        sat.AddToSat(g, -ri, bi);
                        sat.AddToSat(g, ri, -bi);
                    }
                    return r;
            }
            throw new Exception("Unexpected bit-vector term: " + l[0]);
        }
    }
}
