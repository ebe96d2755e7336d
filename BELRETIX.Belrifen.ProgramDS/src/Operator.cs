/*
 * Defines the operator types and the expression trees built from them. Each concrete operator
 * checks an argument list in GetCompoundExpr and wraps it in the matching CompoundExpression
 * subclass. Relational, boolean and quantified results implement IPredicate. Operators are equal
 * when their runtime types match, except user-defined ones, which compare by name and arity.
 * Relational operators return their negated and operand-swapped forms by asking
 * OperatorsFactory.GetInstance() for shared instances.
 */
using System;
using System.Collections.Generic;

namespace BELRETIX.Belrifen.ProgramDS
{
    //--------------------------------
    //-- Base class for all operators
    //--------------------------------
    [Serializable]
    public abstract class Operator
    {
        public Operator()
        {
        }
        /// <summary>
        /// Operators that build expressions override this; reaching the base version throws, and
        /// the message includes the operator's ToString.
        /// </summary>
        internal virtual CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            throw new System.Exception("Should have been overriden by subclass! " + ToString());
        }

        //-- equality by exact runtime type
        public override bool Equals(object obj)
        {
            // Operators carry no state, so two instances of the same concrete class are equal,
            // e.g. two separately made EqualsOperator objects.
            if (obj == null) return false;

            Type objType = this.GetType();
            Type OtherType = obj.GetType();

            bool val = objType.Equals(OtherType);

            // Two different types with the same simple name, for example from different
            // namespaces, cause an exception instead of a false result.
            if (objType.Name.Equals(OtherType.Name) && (!val))
                throw new System.Exception("Names match but not signalled as equal.");

            return val;
        }

        //get hash code based on type
        public override int GetHashCode()
        {
            // The hash comes from the runtime type, matching Equals; UserDefOperator overrides
            // both.
            return this.GetType().GetHashCode();
        }

        public override string ToString()
        {
            // Gives the full type name; concrete operators override it with their symbol.
            return this.GetType().ToString();
        }
    }

    //-- Types of operators
    [Serializable]
    public abstract class ArithmeticOperator : Operator
    {
        protected ArithmeticOperator()
        {
        }
    }
    [Serializable]
    public abstract class ArithmeticUFS : ArithmeticOperator
    {
        /// <summary>
        /// Arity of the function symbol: 1 for the Skolem operators, -1 for min and max, and the
        /// stored count for user-defined operators.
        /// </summary>
        public abstract int ParamsCount
        {
            get;
        }

        protected ArithmeticUFS()
        {
        }
    }
    [Serializable]
    public abstract class BitwiseOperator : Operator
    {
        protected BitwiseOperator()
        {
        }
    }
    [Serializable]
    public abstract class MemoryAccessOperator : Operator
    {
        protected MemoryAccessOperator()
        {
        }
    }
    [Serializable]
    public abstract class QuantificationOperator : Operator
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            // Every argument must implement IPredicate, otherwise ArgumentException is thrown
            // before anything is built.
            foreach (Expr arg in args) if (!(arg is IPredicate)) throw new System.ArgumentException("Needs IPredicate");
            return new QuantifiedCompoundExpression(this, args);
        }
        protected QuantificationOperator()
        {
        }
    }
    [Serializable]
    public abstract class RelationalOperator : Operator
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            // Exactly two operands; the result implements IPredicate, so it can be an argument of
            // boolean and quantified expressions.
            if (args.Count != 2) throw new System.ArgumentException("relational needs 2 args.");
            return new RelationalCompoundExpression(this, args);
        }

        /// <summary>
        /// Returns the operator for the logical negation, e.g. &lt; becomes &gt;=.
        /// </summary>
        public virtual Operator Negate()
        {
            throw new System.Exception("Should have been overriden by subclass!");
        }

        /// <summary>
        /// Returns the operator that holds with the operands swapped, e.g. a&lt;b holds exactly
        /// when b&gt;a; == and != are their own duals.
        /// </summary>
        public virtual Operator Dual()
        {
            throw new System.Exception("Should have been overriden by subclass!");
        }
        protected RelationalOperator()
        {
        }
    }



    [Serializable]
    public abstract class BooleanOperator : Operator
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            // NegationOperator adds a one-argument check and then relies on this check.
            foreach (Expr arg in args) if (!(arg is IPredicate)) throw new System.ArgumentException("Needs IPredicate");
            return new BooleanCompoundExpression(this, args);
        }
        protected BooleanOperator()
        {
        }
    }

    //---------------------------
    // The actual instances...
    //---------------------------

    #region Specialization of expressions with operators
    //-------------------------------------
    //--                   Expressions                         --
    //-------------------------------------
    [Serializable]
    public abstract class Expr
    {
        public bool IsLValue
        {
            // These properties test against marker interfaces; AsPredicate gives null when the
            // expression is not a predicate.
            get { return this is ILValue; }
        }

        public bool IsPredicate
        {
            get { return this is IPredicate; }
        }

        public IPredicate AsPredicate
        {
            get { return this as IPredicate; }
        }

        protected Expr()
        {
        }
    }

    [Serializable]
    public class CompoundExpression : Expr
    {
        /// <summary>
        /// Operator at the root of this node; together with arguments it decides equality and
        /// hashing.
        /// </summary>
        Operator op;
        List<Expr> arguments;
        /// <summary>
        /// Leaves op and arguments null.
        /// </summary>
        internal CompoundExpression()
        {
        }
        internal CompoundExpression(Operator op, List<Expr> args)
        {
            this.op = op;
            // The caller's list is copied, so later changes to it do not affect this node;
            // Arguments returns this copy directly, and QuantifiedCompoundExpression's constructor
            // edits it.
            arguments = new List<Expr>(args);
        }


        public Operator Operator
        {
            get { return op; }
        }

        public List<Expr> Arguments
        {
            get { return arguments; }
        }

        public bool IsUnaryExpr
        {
            get
            {
                // Arity is judged by argument count only; the operator is not consulted.
                return arguments.Count == 1;
            }
        }

        public bool IsBinaryExpr
        {
            get
            {
                return arguments.Count == 2;
            }
        }

        public bool IsTernaryExpr
        {
            get
            {
                return arguments.Count == 3;
            }
        }

        public override string ToString()
        {
            string args = "";
            // Prints prefix form, e.g. an AdditionOperator over x and y gives "+(x,y)".
            foreach (Expr e in arguments) args += (args != "" ? "," : "") + e;
            return op.ToString() + "(" + args + ")";
        }


        public override int GetHashCode()
        {
            // XOR ignores order, so +(x,y) and +(y,x) share a hash while Equals tells them apart;
            // two equal arguments cancel, so +(x,x) hashes like the operator alone.
            int result = op.GetHashCode();
            foreach (Expr e in arguments) result = result ^ e.GetHashCode();
            return result;
        }

        public override bool Equals(object obj)
        {
            // Exact type match is required, so a RelationalCompoundExpression never equals a plain
            // CompoundExpression with the same operator and arguments.
            if (obj == null || GetType() != obj.GetType()) return false;
            if (this == obj) return true;
            CompoundExpression other = obj as CompoundExpression;
            // After the operators are compared, arguments are compared pairwise in order.
            if (!(op.Equals(other.op))) return false;
            if (!(arguments.Count == other.arguments.Count)) return false;
            for (int i = 0; i < arguments.Count; i++)
                if (!(arguments[i].Equals(other.arguments[i]))) return false;
            return true;
        }
    }

    [Serializable]
    public class RelationalCompoundExpression : CompoundExpression, IPredicate
    {
        internal RelationalCompoundExpression(Operator op, List<Expr> args)
            : base(op, args)
        {
        }
        /// <summary>
        /// Lets code holding the IPredicate view get back the expression itself.
        /// </summary>
        public Expr AsExpr
        {
            get { return this; }
        }
    }



    [Serializable]
    public class BooleanCompoundExpression : CompoundExpression, IPredicate
    {
        internal BooleanCompoundExpression(Operator op, List<Expr> args)
            : base(op, args)
        {
        }
        public Expr AsExpr
        {
            get { return this; }
        }
    }

    [Serializable]
    public class QuantifiedCompoundExpression : CompoundExpression, IPredicate
    {
        /// <summary>
        /// Null when no pattern argument was given; otherwise holds one inner list per child of the
        /// pattern.
        /// </summary>
        List<List<Expr>> patterns;

        /// <summary>
        /// Expected arguments are the quantified variables, then the body last, plus an optional
        /// pattern anywhere; after the pattern is taken out, each leading argument must be a
        /// Variable or VersionedVar, otherwise Exception is thrown.
        /// </summary>
        internal QuantifiedCompoundExpression(Operator op, List<Expr> args) : base(op, args)
        {

            //-- check if the args has a QuantificationPatternOperator, it might not have one and thats OK.
            Expr pattern = Arguments.Find(delegate(Expr e)
            {
                // Picks the first argument whose operator is QuantificationPatternOperator; Find
                // gives null if there is none.
                return (e is CompoundExpression
                    && ((e as CompoundExpression).Operator is QuantificationPatternOperator));
            });

            // Removing the pattern from the copied list leaves only variables and body, which
            // QuantifiedVars and QuantifiedExpr depend on; Remove(null) changes nothing unless an
            // argument is null.
            Arguments.Remove(pattern);

            
            //-- go deep from pattern to patterns.
            destructPatterns(pattern, out patterns);
            //-- check for each arg in args before the last one is a variable.
            for (int i = 0; i < Arguments.Count - 1; i++)
                if (!(args[i] is Variable) && !(args[i] is VersionedVar)) throw new Exception("The first n-1 elements of a quantified expression must be the quantified variables.");
        }

        private void destructPatterns(Expr pat, out List<List<Expr>> patterns)
        {
            // Trace: with P as the pattern operator, P(P(f(x),g(y)),h(x)) yields
            // [[f(x),g(y)],[h(x)]].
            if (pat == null)
            {
                patterns = null;
            }
            else
            {
                patterns = new List<List<Expr>>();
                CompoundExpression patComp = pat as CompoundExpression;
                foreach (Expr e in patComp.Arguments)
                {
                    List<Expr> par;
                    destructPatterns(e, out par);
                    patterns.Add(par);
                }
            }
        }

        private void destructPatterns(Expr e, out List<Expr> set)
        {
            // A nested pattern child gives its own arguments; any other child becomes a
            // one-element list.
            if (e is CompoundExpression && ((e as CompoundExpression).Operator is QuantificationPatternOperator))
                set = new List<Expr>((e as CompoundExpression).Arguments);
            else
                set = new List<Expr>() { e };
        }

        public List<List<Expr>> Patterns
        {
            get { return patterns; }
        }

        public Expr AsExpr
        {
            get { return this; }
        }

        public List<Expr> QuantifiedVars
        {
            // Returns every argument except the last as a new list, so editing it leaves the
            // expression unchanged.
            get { return Arguments.GetRange(0, Arguments.Count - 1); }
        }

        public Expr QuantifiedExpr
        {
            // The body is always the last remaining argument.
            get { return Arguments[Arguments.Count - 1]; }
        }

    }

    #endregion



    //----------------------------
    // Relational Operators ...
    //----------------------------

    //---------------------
    // Equals ...
    //---------------------
    [Serializable]
    public class EqualsOperator : RelationalOperator
    {
        #region for all operators
        public override string ToString()
        {
            return "==";
        }

        public override Operator Negate()
        {
            // a==b is false exactly when a!=b holds.
            return OperatorsFactory.GetInstance().NotEqualsOp;
        }
        public override Operator Dual()
        {
            // Swapping the operands of == keeps its meaning.
            return OperatorsFactory.GetInstance().EqualsOp;
        }
        #endregion
    }
    //-------------------------
    // not equals ...
    //------------------------
    [Serializable]
    public class NotEqualsOperator : RelationalOperator
    {
        #region for all operators
        public override string ToString()
        {
            return "!=";
        }

        public override Operator Negate()
        {
            return OperatorsFactory.GetInstance().EqualsOp;
        }
        public override Operator Dual()
        {
            return OperatorsFactory.GetInstance().NotEqualsOp;
        }
        #endregion
    }
    //------------------------
    //-- Less Than
    //------------------------
    [Serializable]
    public class LessThanOperator : RelationalOperator
    {
        #region for all operators
        public override string ToString()
        {
            return "<";
        }

        public override Operator Negate()
        {
            // Negating a<b gives a>=b.
            return OperatorsFactory.GetInstance().GreaterEqualsOp;
        }
        public override Operator Dual()
        {
            // a<b holds exactly when b>a does, so the dual of < is >.
            return OperatorsFactory.GetInstance().GreaterThanOp;
        }
        #endregion
    }

    //------------------------
    //-- Less Than Equals
    //------------------------
    [Serializable]
    public class LessThanEqualsOperator : RelationalOperator
    {
        #region for all operators
        public override string ToString()
        {
            return "<=";
        }

        public override Operator Negate()
        {
            // Negating a<=b gives a>b, and its dual is >= because a<=b equals b>=a.
            return OperatorsFactory.GetInstance().GreaterThanOp;
        }
        public override Operator Dual()
        {
            return OperatorsFactory.GetInstance().GreaterEqualsOp;
        }
        #endregion
    }

    //------------------------
    //-- Greater Than
    //------------------------
    [Serializable]
    public class GreaterThanOperator : RelationalOperator
    {
        #region for all operators
        public override string ToString()
        {
            return ">";
        }

        public override Operator Negate()
        {
            // Negating a>b gives a<=b; the dual < follows from b<a.
            return OperatorsFactory.GetInstance().LessEqualsOp;
        }
        public override Operator Dual()
        {
            return OperatorsFactory.GetInstance().LessThanOp;
        }
        #endregion
    }

    //------------------------
    //-- Greater Than Equals
    //------------------------
    [Serializable]
    public class GreaterThanEqualsOperator : RelationalOperator
    {
        #region for all operators
        public override string ToString()
        {
            return ">=";
        }

        public override Operator Negate()
        {
            // Negating a>=b gives a<b; its dual is <=.
            return OperatorsFactory.GetInstance().LessThanOp;
        }
        public override Operator Dual()
        {
            return OperatorsFactory.GetInstance().LessEqualsOp;
        }
        #endregion
    }

    //------------------------
    //-- Unsigned Less Than
    //------------------------
    [Serializable]
    public class UnsignedLessThanOperator : RelationalOperator
    {
        #region for all operators
        public override string ToString()
        {
            // The unsigned operators follow the same negation and dual table as the signed ones,
            // with the unsigned forms.
            return "U<";
        }

        public override Operator Negate()
        {
            return OperatorsFactory.GetInstance().UnsignedGreaterEqualsOp;
        }
        public override Operator Dual()
        {
            return OperatorsFactory.GetInstance().UnsignedGreaterThanOp;
        }
        #endregion
    }

    //------------------------
    //-- Unsigned Less Than Equals
    //------------------------
    [Serializable]
    public class UnsignedLessThanEqualsOperator : RelationalOperator
    {
        #region for all operators
        public override string ToString()
        {
            return "U<=";
        }

        public override Operator Negate()
        {
            return OperatorsFactory.GetInstance().UnsignedGreaterThanOp;
        }
        public override Operator Dual()
        {
            return OperatorsFactory.GetInstance().UnsignedGreaterEqualsOp;
        }
        #endregion
    }

    //------------------------
    //-- Unsigned Greater Than
    //------------------------
    [Serializable]
    public class UnsignedGreaterThanOperator : RelationalOperator
    {
        #region for all operators
        public override string ToString()
        {
            return "U>";
        }

        public override Operator Negate()
        {
            return OperatorsFactory.GetInstance().UnsignedLessEqualsOp;
        }
        public override Operator Dual()
        {
            return OperatorsFactory.GetInstance().UnsignedLessThanOp;
        }

        #endregion
    }
    //------------------------
    //-- Unsigned Greater Than Equals
    //------------------------
    [Serializable]
    public class UnsignedGreaterThanEqualsOperator : RelationalOperator
    {
        #region for all operators
        public override string ToString()
        {
            return "U>=";
        }

        public override Operator Negate()
        {
            return OperatorsFactory.GetInstance().UnsignedLessThanOp;
        }
        public override Operator Dual()
        {
            return OperatorsFactory.GetInstance().UnsignedLessEqualsOp;
        }
        #endregion
    }

    // Reach operators ...
    //------------------------
    //-- ReachabilityOperator
    //-----------------------
    [Serializable]
    public class ReachabilityOperator : RelationalOperator
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            // Exactly two operands; the result is a ReachabilityExpression rather than a
            // RelationalCompoundExpression.
            if (args.Count != 2) throw new ArgumentException("Needs exactly two argument");
            return new ReachabilityExpression(this, args);
        }

        #region for all operators
        public override string ToString()
        {
            return "~>";
        }

        /// <summary>
        /// No Dual override, so Dual reaches the throwing base method.
        /// </summary>
        public override Operator Negate()
        {
            return OperatorsFactory.GetInstance().NotReachOp;
        }
        #endregion
    }

    //------------------------
    //-- NotReachabilityOperator
    //-----------------------
    [Serializable]
    public class NotReachabilityOperator : RelationalOperator
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            // Exactly two operands, wrapped in a NotReachabilityExpression.
            if (args.Count != 2) throw new ArgumentException("Needs exactly two argument");
            return new NotReachabilityExpression(this, args);
        }

        #region for all operators
        public override string ToString()
        {
            return "!~>";
        }

        public override Operator Negate()
        {
            return OperatorsFactory.GetInstance().ReachOp;
        }
        #endregion
    }

    //------------------------
    //-- StepReachabilityOperator
    //-----------------------
    [Serializable]
    public class StepReachabilityOperator : RelationalOperator
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count != 2) throw new ArgumentException("Needs exactly two argument");
            // Shares ReachabilityExpression with ReachabilityOperator; the operator stored in it
            // tells them apart.
            return new ReachabilityExpression(this, args);
        }

        #region for all operators
        public override string ToString()
        {
            return @"+~>";
        }

        public override Operator Negate()
        {
            return OperatorsFactory.GetInstance().ReachOp;
        }
        #endregion
    }

    //-----------------------
    //-- TernaryReachOperator
    //----------------------
    [Serializable]
    public class TernaryReachOperator : RelationalOperator
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            // Three operands; no Negate or Dual override, so both calls reach the throwing base
            // methods.
            if (args.Count != 3) throw new ArgumentException("Needs exactly three argument");
            return new ReachabilityExpression(this, args);
        }

        #region for all operators
        public override string ToString()
        {
            return @"~>~>";
        }
        #endregion
    }
    //----------------------
    // Addition ...
    //----------------------
    [Serializable]
    public class AdditionOperator : ArithmeticOperator
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            // Addition, subtraction, multiplication and division accept two or more operands,
            // giving n-ary nodes such as +(a,b,c) that are plain CompoundExpressions, not
            // predicates.
            if (args.Count < 2) throw new ArgumentException("Need >=2 arguments");
            return new CompoundExpression(this, args);
        }

        #region for all operators
        public override string ToString()
        {
            return "+";
        }
        #endregion
    }
    //----------------------
    // Subtract ...
    //---------------------
    [Serializable]
    public class SubtractOperator : ArithmeticOperator
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count < 2) throw new ArgumentException("Need >=2 arguments");
            return new CompoundExpression(this, args);
        }

        #region for all operators
        public override string ToString()
        {
            return "-";
        }
        #endregion
    }
    //----------------------
    // Mult ...
    //----------------------
    [Serializable]

    public class MultiplyOperator : ArithmeticOperator
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count < 2) throw new ArgumentException("Need >=2 arguments");
            return new CompoundExpression(this, args);
        }

        #region for all operators
        public override string ToString()
        {
            return "*";
        }
        #endregion
    }
    //----------------------
    // Div ...
    //----------------------
    [Serializable]
    public class DivideOperator : ArithmeticOperator
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count < 2) throw new ArgumentException("Need >=2 arguments");
            return new CompoundExpression(this, args);
        }

        #region for all operators
        public override string ToString()
        {
            return "/";
        }

        #endregion
    }
    //----------------------
    // Remainder ...
    //----------------------
    [Serializable]
    public class RemainderOperator : ArithmeticOperator
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            // Remainder takes exactly two operands, unlike the other arithmetic operators.
            if (args.Count != 2) throw new ArgumentException("Needs 2 arguments");
            return new CompoundExpression(this, args);
        }

        #region for all operators
        public override string ToString()
        {
            return "%";
        }
        #endregion
    }
    //----------------------
    // Ternary ...
    //----------------------
    [Serializable]
    public class TernaryOperator : ArithmeticOperator
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            // Exactly three operands, and the first must be a predicate; with no ToString override
            // it prints as its full type name.
            if (args.Count != 3) throw new System.ArgumentException("Insufficient arguments");
            if (!args[0].IsPredicate) throw new System.ArgumentException("args[0] should be a predicate");
            return new CompoundExpression(this, args);
        }
    }

    //-------------------------
    // Skolem operators
    //-------------------------
    [Serializable]
    public class SkolemOperator : ArithmeticUFS
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            // The three Skolem operators each take one argument; as distinct types they are
            // unequal operators and print as skl, skl' and skl''.
            if (args.Count != 1) throw new ArgumentException("Needs 1 argument");
            return new CompoundExpression(this, args);
        }

        #region for all operators
        public override string ToString()
        {
            return "skl";
        }
        #endregion

        #region for ONLY this operator

        public override int ParamsCount
        {
            get { return 1; }
        }
        #endregion
    }

    [Serializable]
    public class SkolemOperator1 : ArithmeticUFS
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count != 1) throw new ArgumentException("Needs 1 argument");
            return new CompoundExpression(this, args);
        }

        #region for all operators
        public override string ToString()
        {
            return "skl'";
        }
        #endregion

        #region for ONLY this operator

        public override int ParamsCount
        {
            get { return 1; }
        }
        #endregion
    }

    [Serializable]
    public class SkolemOperator2 : ArithmeticUFS
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count != 1) throw new ArgumentException("Needs 1 argument");
            return new CompoundExpression(this, args);
        }

        #region for all operators
        public override string ToString()
        {
            return "skl''";
        }
        #endregion

        #region for ONLY this operator

        public override int ParamsCount
        {
            get { return 1; }
        }
        #endregion
    }

    //-------------------------
    // Min-Max operators
    //-------------------------
    [Serializable]
    public class MinOperator : ArithmeticUFS
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            // No count check here; ParamsCount of -1 marks a variable arity.
            return new CompoundExpression(this, args);
        }

        #region for all operators
        public override string ToString()
        {
            return "_min";
        }
        #endregion

        #region for ONLY this operator

        public override int ParamsCount
        {
            get { return -1; }
        }
        #endregion
    }
    [Serializable]
    public class MaxOperator : ArithmeticUFS
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            // max needs at least two operands.
            if (args.Count < 2) throw new ArgumentException("Need >=2 arguments");
            return new CompoundExpression(this, args);
        }

        #region for all operators
        public override string ToString()
        {
            return "_max";
        }
        #endregion

        #region for ONLY this operator
        public override int ParamsCount
        {
            get { return -1; }
        }
        #endregion
    }

    //-------------------------
    // User-defined operators
    //-------------------------
    [Serializable]
    public class UserDefOperator : ArithmeticUFS
    {
        /// <summary>
        /// Declared arity, checked in GetCompoundExpr and used in equality and hashing.
        /// </summary>
        int ArgsCount;
        /// <summary>
        /// Symbol text, printed by ToString and compared in Equals.
        /// </summary>
        string Name;

        public UserDefOperator(string name, int args)
        {
            Name = name;
            ArgsCount = args;
        }

        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            // e.g. UserDefOperator("f", 2) given three arguments throws with the message "Needs 2
            // argument".
            if (args.Count != ArgsCount) throw new ArgumentException("Needs " + ArgsCount + " argument");
            return new CompoundExpression(this, args);
        }

        #region for all operators
        public override string ToString()
        {
            return Name;
        }

        public override bool Equals(object obj)
        {
            // Replaces the base type-based equality: two f/2 instances are equal, while f/1 and
            // f/2 are not.
            if (!(obj is UserDefOperator)) return false;

            UserDefOperator othOp = (obj as UserDefOperator);
            return othOp.Name.Equals(Name) && (othOp.ArgsCount == ArgsCount);
        }

        //get hash code based on name and argument count
        public override int GetHashCode()
        {
            // Combines name and arity so the hash agrees with Equals.
            return Name.GetHashCode() ^ ArgsCount.GetHashCode();
        }
        #endregion

        #region for ONLY this operator

        public override int ParamsCount
        {
            get { return ArgsCount; }
        }
        #endregion
    }


    //---------------------
    // Boolean operators
    //---------------------
    [Serializable]
    public class NegationOperator : BooleanOperator
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            // Checks for exactly one operand, then the base checks that it is an IPredicate and
            // builds a BooleanCompoundExpression.
            if (args.Count != 1) throw new ArgumentException("Negation needs exactly one arg.");
            return base.GetCompoundExpr(args);
        }

        #region for all operators
        public override string ToString()
        {
            return "!";
        }
        #endregion
    }
}
