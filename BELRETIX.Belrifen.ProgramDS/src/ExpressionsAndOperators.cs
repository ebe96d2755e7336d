/*
 * Concrete operator classes for boolean, bitwise, memory-access and quantifier terms, each pairing
 * an arity check with the kind of compound expression it builds. GetCompoundExpr receives the
 * argument list and throws ArgumentException when the count does not fit. Otherwise it either
 * defers to its base class (the boolean and quantifier operators) or constructs the expression
 * node itself. ToString yields the printed symbol of the operator. OperatorsFactory keeps one
 * shared instance of each, and ExpressionFactory calls GetCompoundExpr only when a matching
 * expression is not already cached.
 */
using System;
using System.Collections.Generic;

namespace BELRETIX.Belrifen.ProgramDS
{
    [Serializable]
    public class AndOperator : BooleanOperator
    {
        /// <summary>
        /// AND is n-ary: two or more operands are accepted, e.g. a &amp;&amp; b &amp;&amp; c as one
        /// node with three arguments; the node itself is built by BooleanOperator.
        /// </summary>
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count < 2)
                throw new System.ArgumentException("You need to AND at least 2 argument2");
            return base.GetCompoundExpr(args);
        }
        public override string ToString()
        {
            return "&&";
        }
    }
    [Serializable]
    public class OrOperator : BooleanOperator
    {
        /// <summary>
        /// Like AND, OR takes any count from two upward; fewer throws before the base class builds
        /// anything.
        /// </summary>
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count < 2)
                throw new System.ArgumentException("You need to OR at least 2 argument2");
            return base.GetCompoundExpr(args);
        }
        public override string ToString()
        {
            return "||";
        }
    }
    [Serializable]
    public class ImpliesOperator : BooleanOperator
    {
        /// <summary>
        /// Implication takes exactly two arguments, so one or three throw.
        /// </summary>
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count != 2)
                throw new System.ArgumentException("Implies needs exactly 2 args");
            return base.GetCompoundExpr(args);
        }
        public override string ToString()
        {
            return "=>";
        }
    }
    [Serializable]
    public class IffOperator : BooleanOperator
    {
        /// <summary>
        /// Equivalence, like implication, is binary, and the check mirrors the one in
        /// ImpliesOperator.
        /// </summary>
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count != 2)
                throw new System.ArgumentException("Implies needs exactly 2 args");
            return base.GetCompoundExpr(args);
        }
        public override string ToString()
        {
            return "<=>";
        }
    }
    [Serializable]
    public class BitwiseAndOperator : BitwiseOperator
    {
        /// <summary>
        /// Bitwise AND accepts two or more operands and builds a plain CompoundExpression directly
        /// instead of deferring to the base class.
        /// </summary>
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count < 2)
                throw new System.ArgumentException("Bitwise needs >=2 args.");
            return new CompoundExpression(this, args);
        }
        public override string ToString()
        {
            // AddressOfOperator returns the same symbol; the two differ by arity, since this one
            // takes two or more arguments and address-of exactly one.
            return "&";
        }

    }
    [Serializable]
    public class BitwiseOrOperator : BitwiseOperator
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count < 2)
                throw new System.ArgumentException("Bitwise needs >=2 args.");
            return new CompoundExpression(this, args);
        }
        public override string ToString()
        {
            return "|";
        }
    }
    [Serializable]
    public class BitwiseXorOperator : BitwiseOperator
    {
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count < 2)
                throw new System.ArgumentException("Bitwise needs >=2 args.");
            return new CompoundExpression(this, args);
        }
        public override string ToString()
        {
            return "^";
        }

    }
    [Serializable]
    public class BitwiseComplementOperator : BitwiseOperator
    {
        /// <summary>
        /// Complement is unary: exactly one operand, e.g. ~x.
        /// </summary>
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count != 1)
                throw new System.ArgumentException("Bitwise Neg needs exactly one args");
            return new CompoundExpression(this, args);
        }
        public override string ToString()
        {
            return "~";
        }

    }
    [Serializable]
    public class AddressOfOperator : MemoryAccessOperator
    {
        /// <summary>
        /// Address-of takes one operand and yields an ordinary CompoundExpression, unlike the
        /// dereference and access operators below, which build dedicated node types.
        /// </summary>
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count != 1)
                throw new System.ArgumentException("AddressOf needs exactly one argument");
            return new CompoundExpression(this, args);
        }
        public override string ToString()
        {
            return "&";
        }
    }
    [Serializable]
    public class PointerDereferenceOperator : MemoryAccessOperator
    {
        /// <summary>
        /// Dereference produces a DerefExpression, so code that checks the node type can tell *p
        /// apart from other memory accesses.
        /// </summary>
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count != 1)
                throw new System.ArgumentException("Needs exactly one argument");
            return new DerefExpression(this, args);
        }
        public override string ToString()
        {
            return "*";
        }
    }
    [Serializable]
    public class ArrayAccessOperator : MemoryAccessOperator
    {
        /// <summary>
        /// Array indexing takes two arguments and yields a MemoryAccessExpression, the same node
        /// type used by field access and by the select and update operators.
        /// </summary>
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count != 2)
                throw new System.ArgumentException("Needs exactly two argument");
            return new MemoryAccessExpression(this, args);
        }
        public override string ToString()
        {
            return "[]";
        }

    }
    [Serializable]
    public class FieldAccessOperator : MemoryAccessOperator
    {
        /// <summary>
        /// Field access takes two arguments and yields a MemoryAccessExpression.
        /// </summary>
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count != 2)
                throw new System.ArgumentException("Needs exactly three argument");
            return new MemoryAccessExpression(this, args);
        }
        public override string ToString()
        {
            return "->";
        }

    }

    /// <summary>
    /// This is the select operator that reads the element at m[i:T]
    /// where 
    ///     m is a map (of type Map[[T]]R),
    ///     i is an index type (its type mush be the same as key-type of the map passed as first argument)
    /// </summary>
    [Serializable]
    public class ArrayReadOperator : MemoryAccessOperator
    {
        /// <summary>
        /// Argument order follows the summary: the map first, then the index.
        /// </summary>
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count != 2)
                throw new System.ArgumentException("Needs exactly two argument");
            return new MemoryAccessExpression(this, args);
        }
        public override string ToString()
        {
            return "sel";
        }

    }
    /// <summary>
    /// This is the update operator that stores e at m[i:T]
    /// where 
    ///     m is a map (of type Map[[T]]R),
    ///     i is an index type (its type mush be the same as key-type of the map passed as first argument)
    ///     e is an expression (which should have the type of the values of the map)
    /// </summary>
    [Serializable]
    public class ArrayWriteOperator : MemoryAccessOperator
    {
        /// <summary>
        /// Three arguments in the order map, index, stored value; the result is again a
        /// MemoryAccessExpression.
        /// </summary>
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count != 3)
                throw new System.ArgumentException("Needs exactly three argument");
            return new MemoryAccessExpression(this, args);
        }
        public override string ToString()
        {
            return "upd";
        }
    }
    [Serializable]
    public class UniversalOperator : QuantificationOperator
    {
        /// <summary>
        /// A quantifier needs at least two arguments; the node is built by QuantificationOperator.
        /// </summary>
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count < 2)
                throw new System.ArgumentException("You need to AND at least 2 argument2");
            return base.GetCompoundExpr(args);
        }
        public override string ToString()
        {
            return "forall";
        }

    }
    [Serializable]
    public class ExistentialOperator : QuantificationOperator
    {
        /// <summary>
        /// Same arity rule as the universal quantifier.
        /// </summary>
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            if (args.Count < 2)
                throw new System.ArgumentException("You need to AND at least 2 argument2");
            return base.GetCompoundExpr(args);
        }
        public override string ToString()
        {
            return "exists";
        }

    }
    [Serializable]
    public class QuantificationPatternOperator : Operator
    {
        /// <summary>
        /// No arity check: any number of pattern terms, including none, is wrapped in a
        /// BooleanCompoundExpression.
        /// </summary>
        internal override CompoundExpression GetCompoundExpr(List<Expr> args)
        {
            return new BooleanCompoundExpression(this, args);
        }
        public override string ToString()
        {
            return ":pat";
        }

    }
}
