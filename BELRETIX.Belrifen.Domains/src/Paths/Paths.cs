/*
 * Reads a text file of constraint lines and turns each one into either a Cnstr (an implication
 * between two ConjunctiveFacts) or a Loop (guard, rank and invariant). CnstrSet.readFromFile
 * drives the flow. It skips blank and %-comment lines, joins lines that end in a backslash, and
 * passes each logical line to parseLine, which dispatches on the class tag before " -> ". A Cnstr
 * body goes through the expression parser, then a rewrite to versioned variables and then to
 * unknowns. Each side of the implication is then split into a quantifier-free element and a list
 * of Quantified entries. One id counter, passed by ref, numbers safety and liveness constraints in
 * file order; loop lines take no id.
 */
using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;
using System.IO;

namespace BELRETIX.Belrifen.Domains.Paths
{
    /// <summary>
    /// Cnstr holds an implication Lhs {=&gt;} Rhs together with an id and a SAFETY or LIVENESS
    /// type. ID can be changed after construction; the type and both sides cannot.
    /// </summary>
    public class Cnstr
    {
        public enum Type { SAFETY, LIVENESS };

        ConjunctiveFact left;
        ConjunctiveFact right;

        int id;

        Type type;
        public int ID { get => id; set => id = value; }
        public Type TYPE { get => type;}
        public ConjunctiveFact Lhs {  get => left; }
        public ConjunctiveFact Rhs { get => right; }
        public Cnstr(ConjunctiveFact left, ConjunctiveFact right, int id, Type t)
        {
            this.left = left;
            this.right = right;
            this.id = id;
            this.type = t;
        }

        /// <summary>
        /// Gathers unknowns from both sides, using the same eraseVersions flag for each. The
        /// expression and predicate sets are joined with the | operator. The type map receives the
        /// lhs entries first and the rhs entries after them.
        /// </summary>
        public void GetAllUnknowns(out Set<Unknown> exprUnknowns,
            out Map<Unknown, Types> exprUnkTypes, out Set<Unknown> predUnknowns,
            bool eraseVersions)
        {
            Set<Unknown> lhsExprUnk, lhsPredUnk, rhsExprUnk, rhsPredUnk;
            Map<Unknown, Types> lhsExprUnkTys, rhsExprUnkTys;

            this.left.GetAllUnknowns(out lhsExprUnk, out lhsExprUnkTys,
                out lhsPredUnk, eraseVersions);
            this.right.GetAllUnknowns(out rhsExprUnk, out rhsExprUnkTys,
                out rhsPredUnk, eraseVersions);

            exprUnknowns = lhsExprUnk | rhsExprUnk;
            predUnknowns = lhsPredUnk | rhsPredUnk;

            exprUnkTypes = new Map<Unknown, Types>();
            exprUnkTypes.AddAll(lhsExprUnkTys);
            exprUnkTypes.AddAll(rhsExprUnkTys);
        }

        public override string ToString()
        {
            // Example: with id 3 this yields "3: <lhs> {=>} <rhs>".
            return id + ": " + left.ToString() + " {=>} " + right.ToString();
        }

        /// <summary>
        /// The text must parse to an implication at the top level after both rewrites, otherwise
        /// "Not an implication" is thrown. Arguments[0] is the premise side and Arguments[1] the
        /// conclusion side. Each side's quantifier-free part goes through
        /// GDCandUFSElement.ParseExpr, and its forall conjuncts go through getForalls.
        /// </summary>
        public static Cnstr parseCnstr(QuantifiedDomain.CDom dom, string cnstr, int id, Type t)
        {
            Expr expr = ExpressionParser.GetInstance().Parse(cnstr);
            expr = ExprGetter.changeToVersionedVars(expr);
            expr = ExprGetter.changeToUnknowns(expr, true);
            if (!(expr is CompoundExpression) || !((expr as CompoundExpression).Operator is ImpliesOperator))
                throw new Exception("Not an implication");

            CompoundExpression impliesExpr = expr as CompoundExpression;

            Expr lhsUQ;
            List<Expr> lhsQ;
            splitIntoQuantAndQuantFree(impliesExpr.Arguments[0], out lhsUQ, out lhsQ);

            Expr rhsUQ;
            List<Expr> rhsQ;
            splitIntoQuantAndQuantFree(impliesExpr.Arguments[1], out rhsUQ, out rhsQ);

            CDomElem lhsElem = GDCandUFSElement.ParseExpr(lhsUQ);
            CDomElem rhsElem = GDCandUFSElement.ParseExpr(rhsUQ);

            List<Quantified> lhsQuant = getForalls(lhsQ);
            List<Quantified> rhsQuant = getForalls(rhsQ);

            ConjunctiveFact left = new ConjunctiveFact(lhsElem, lhsQuant);
            ConjunctiveFact right = new ConjunctiveFact(rhsElem, rhsQuant);
            
            return new Cnstr(left, right, id, t);
        }

        /// <summary>
        /// Casts each element to QuantifiedCompoundExpression, whose body must itself be an
        /// implication. The two sides of that implication are parsed into the premise and
        /// conclusion of a Quantified that keeps the bound variables; any other body throws "Not an
        /// implication".
        /// </summary>
        private static List<Quantified> getForalls(List<Expr> foralls)
        {
            return foralls.ConvertAll<Quantified>(forallE =>
            {
                QuantifiedCompoundExpression forall = forallE as QuantifiedCompoundExpression;
                if (!(forall.QuantifiedExpr is CompoundExpression) ||
                    !((forall.QuantifiedExpr as CompoundExpression).Operator is ImpliesOperator))
                    throw new Exception("Not an implication");

                CompoundExpression impliesE = forall.QuantifiedExpr as CompoundExpression;

                CDomElem premise = GDCandUFSElement.ParseExpr(impliesE.Arguments[0]);
                CDomElem conclusion = GDCandUFSElement.ParseExpr(impliesE.Arguments[1]);

                return new Quantified(forall.QuantifiedVars, premise, conclusion);
            });
        }

        /// <summary>
        /// A non-compound or relational expression is returned whole as UQ, with an empty Q. Any
        /// other compound must be an AND. Left-over quantifier-free conjuncts form UQ: one is used
        /// as is, several are rebuilt into a new AND, and none throws, so an AND made only of
        /// foralls is rejected. Example: a &amp;&amp; (forall …) &amp;&amp; b gives Q = [forall …]
        /// and UQ = a &amp;&amp; b.
        /// </summary>
        private static void splitIntoQuantAndQuantFree(Expr expr, 
            out Expr UQ, out List<Expr> Q)
        {
            List<Expr> quantConjuncts = new List<Expr>();
            List<Expr> quantFreeConjuncts = new List<Expr>();
            if (!(expr is CompoundExpression) || (expr is RelationalCompoundExpression))
            {
                Q = quantConjuncts;
                UQ = expr;
            }
            else
            {
                CompoundExpression cExpr = expr as CompoundExpression;
                if (!(cExpr.Operator is AndOperator))
                    throw new Exception("Should be an AND");

                // Universally quantified conjuncts go to quantConjuncts, which becomes Q. All other
                // conjuncts go to quantFreeConjuncts.
                foreach (Expr argE in cExpr.Arguments)
                {
                    if (argE is CompoundExpression && 
                        (argE as CompoundExpression).Operator is UniversalOperator)
                        quantConjuncts.Add(argE);
                    else
                        quantFreeConjuncts.Add(argE);
                }

                Q = quantConjuncts;
                switch (quantFreeConjuncts.Count)
                {
                    case 0:
                        throw new Exception("We shouldn't have to come here.");

                    case 1:
                        UQ = quantFreeConjuncts[0];
                        break;

                    default:
                        UQ = ExpressionFactory.GetInstance().GetCompoundExpr(OperatorsFactory.GetInstance().AndOp, quantFreeConjuncts);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Loop stores the guard and the invariant as unknown relational expressions and the rank as an
    /// unknown expression. The constructor takes them in the order guard, rank, invariant.
    /// </summary>
    public class Loop
    {
        UnknownRelationalExpression guard;
        UnknownRelationalExpression invariant;
        UnknownExpression rank;

        public UnknownRelationalExpression Guard
        {
            get { return guard; }
        }
        public UnknownRelationalExpression Invariant
        {
            get { return invariant; }
        }
        public UnknownExpression Rank
        {
            get { return rank; }
        }

        public Loop(UnknownRelationalExpression g, UnknownExpression r, UnknownRelationalExpression i)
        {
            guard = g;
            rank = r;
            invariant = i;
        }

        /// <summary>
        /// Expects an AND of exactly three conjuncts. Each must be a compound whose first argument
        /// is a VersionedVar named guard, rank and invariant respectively, in that order; any other
        /// shape throws "Invalid format.". The second argument of each conjunct is the value kept
        /// in the Loop.
        /// </summary>
        internal static Loop parseLoopInfo(string info)
        {
            Expr expr = ExpressionParser.GetInstance().Parse(info);
            expr = ExprGetter.changeToVersionedVars(expr);
            expr = ExprGetter.changeToUnknowns(expr, true);
            if (!(expr is CompoundExpression))
                throw new Exception("Invalid format.");
            CompoundExpression cExpr = expr as CompoundExpression;
            if (!(cExpr.Operator is AndOperator) || cExpr.Arguments.Count != 3)
                throw new Exception("Invalid format.");
            List<Expr> args = cExpr.Arguments;
            if (args.Count != 3 ||
                !((((args[0] as CompoundExpression).Arguments[0]) as VersionedVar).Name.Equals("guard")) ||
                !((((args[1] as CompoundExpression).Arguments[0]) as VersionedVar).Name.Equals("rank")) ||
                !((((args[2] as CompoundExpression).Arguments[0]) as VersionedVar).Name.Equals("invariant")))
                throw new Exception("Invalid format.");

            // The values are converted with as, so an argument of another type is stored as null
            // rather than rejected.
            return new Loop(
                (args[0] as CompoundExpression).Arguments[1] as UnknownRelationalExpression,
                (args[1] as CompoundExpression).Arguments[1] as UnknownExpression,
                (args[2] as CompoundExpression).Arguments[1] as UnknownRelationalExpression);
        }

        public override string ToString()
        {
            return "G: " + guard + ", I: " + invariant + ", R: " + rank;
        }
    }

    /// <summary>
    /// The constructor copies the lists it is given, so later changes to the caller's lists do not
    /// reach the CnstrSet. Constraints and Loops, however, return the internal lists themselves.
    /// </summary>
    public class CnstrSet
    {
        List<Cnstr> constraints;
        List<Loop> loops;

        public List<Cnstr> Constraints
        {
            get => constraints;
        }

        public List<Loop> Loops
        {
            get => loops;
        }

        public CnstrSet(List<Cnstr> init, List<Loop> loop)
        {
            constraints = new List<Cnstr>(init);
            loops = new List<Loop>(loop);
        }


        /// <summary>
        /// A line ending in a backslash continues onto the next line. The backslash is dropped and
        /// the next non-blank, non-comment line is trimmed and appended, and this repeats while the
        /// joined text still ends in a backslash. Example: "a \" followed by "  b" becomes "a b".
        /// Only continuation lines are trimmed; the first line is passed on as read.
        /// </summary>
        public static CnstrSet readFromFile(QuantifiedDomain.CDom dom, string fname)
        {
            List<Cnstr> inits = new List<Cnstr>();
            List<Loop> loops = new List<Loop>();

            StreamReader fileRead = new StreamReader(fname);
            int id = 0;
            string line = null;
            while ((line = fileRead.ReadLine()) != null)
            {
                if (isBlankOrComment(line))
                    continue;

                string xLine = line;
                while (xLine.EndsWith("\\"))
                {
                    xLine = xLine.Remove(xLine.Length - 1);
                    do
                    {
                        line = fileRead.ReadLine().Trim();
                    } while (isBlankOrComment(line));

                    xLine += line;
                }

                parseLine(xLine, inits, loops, dom, ref id);
            }
            fileRead.Close();

            return new CnstrSet(inits, loops);
        }

        /// <summary>
        /// A line is skipped if it starts with % in its very first column, or if it is empty after
        /// trimming. The trimmed value only feeds the comparison.
        /// </summary>
        private static bool isBlankOrComment(string line)
        {
            return line.StartsWith("%") || (line = line.Trim()).Equals("");
        }

        /// <summary>
        /// Expected form: "&lt;class&gt;(&lt;notes&gt;) -&gt; &lt;body&gt;". getClass reads the
        /// class from the part before the arrow, and the body is trimmed. Example: "safety(n) -&gt;
        /// A ==&gt; B" with id 0 adds Cnstr 0 as SAFETY and leaves id at 1. A class other than
        /// safety, liveness or loop is ignored.
        /// </summary>
        private static void parseLine(string line, List<Cnstr> cnstrs, List<Loop> loops, QuantifiedDomain.CDom dom, ref int id)
        {
            string[] halfs = line.Split(new string[] { " -> " }, StringSplitOptions.RemoveEmptyEntries);

            object notes;
            string fst = getClass(halfs[0], out notes);
            switch (fst)
            {
                case "safety":
                    cnstrs.Add(Cnstr.parseCnstr(dom, halfs[1].Trim(), id++, Cnstr.Type.SAFETY));
                    break;

                case "loop":
                    loops.Add(Loop.parseLoopInfo(halfs[1].Trim()));
                    break;
                case "liveness":
                    cnstrs.Add(Cnstr.parseCnstr(dom, halfs[1].Trim(), id++, Cnstr.Type.LIVENESS));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Requires a '(' and a final ')'; otherwise "Missing notes" is thrown. Example:
        /// "loop(main)" returns "loop" with notes "main".
        /// </summary>
        private static string getClass(string classId, out object notes)
        {
            int notesStart = classId.IndexOf('(');
            if (notesStart < 0 || notesStart >= classId.Length ||
                classId[classId.Length - 1] != ')')
                throw new Exception("Missing notes");

            string branch = classId.Substring(0, notesStart);
            notes = classId.Substring(notesStart + 1, classId.Length - notesStart - 2);

            return branch;
        }

        /// <summary>
        /// Starts from empty sets and an empty map and adds each constraint's results in list
        /// order. Loops contribute nothing.
        /// </summary>
        public void GetAllUnknowns(out Set<Unknown> exprUnknowns,
            out Map<Unknown, Types> exprUnkTypes, out Set<Unknown> predUnknowns,
            bool eraseVersions)
        {
            exprUnknowns = new HybridSet<Unknown>();
            predUnknowns = new HybridSet<Unknown>();
            exprUnkTypes = new Map<Unknown, Types>();
            foreach (Cnstr c in constraints)
            {
                Set<Unknown> cExprUnk, cPredUnk;
                Map<Unknown, Types> cExprUnkTy;
                c.GetAllUnknowns(out cExprUnk, out cExprUnkTy, out cPredUnk, eraseVersions);

                exprUnknowns.AddAll(cExprUnk);
                predUnknowns.AddAll(cPredUnk);
                exprUnkTypes.AddAll(cExprUnkTy);
            }
        }
    }
}
