using System;
using System.Collections.Generic;

namespace BELRETIX.Belrifen.ProgramDS {

    // Memory locations like x are lvalues, they can be assigned to.
    // Versioned memory location like x:0 are used in contracts to refer to a possible redefinition of the memory location.
    // The  version number of a memory location refers to a statement, which is its definition point.
    // 'x:0' in a precondition means x refers to a memory location that is defined at the beginning of the procedure,
    // where the pre condition holds. A memory location that is defined in a procedure may be redefined multiple times,
    // so versioned memory locations are also used in post conditions, and in assertions on specification parameters.
    [Serializable]
    public class Variable : Expr, ILValue, IPredicate {
        public Variable(string var) {
            this.varname = var;
        }

        private string varname;

        /// <summary>
        /// Returns the object itself, so it can be used where an Expr is required without a cast.
        /// </summary>
        public Expr AsExpr {
            get {
                return this;
            }
        }

        public string Name {
            get {
                return this.varname;
            }
        }

        public override bool Equals(object obj) {
            // An exact type match is required, so a Variable never equals a VersionedVar or a
            // subclass instance, even with the same name.
            if (obj == null || this.GetType() != obj.GetType())
                return false;
            return this.varname.Equals((obj as Variable).varname);
        }

        public override int GetHashCode() {
            // Hashes only the name, matching Equals, which compares only the name.
            return this.varname.GetHashCode();
        }
        public override string ToString() {
            return this.varname.ToString();
        }
    }

    // Memory locations like x are lvalues, they can be assigned to.
    // Versioned memory location like x:0 are used in contracts to refer to a possible redefinition of the memory location.
    // The  version number of a memory location refers to a statement, which is its definition point.
    // 'x:0' in a precondition means x refers to a memory location that is defined at the beginning of the procedure,
    // where the pre condition holds. A memory location that is defined in a procedure may be redefined multiple times,
    // so versioned memory locations are also used in post conditions, and in assertions on specification parameters.
    [Serializable]
    public class VersionedVar : Expr, ILValue, IPredicate {
        public VersionedVar(string var, int version) {
            this.varname = var;
            this.version = version;
        }

        public int Version {
            get {
                return this.version;
            }
        }

        // The version number of a memory location refers to a statement, which is its definition point.
        private int version;
        private string varname;
        public Expr AsExpr {
            get {
                return this;
            }
        }

        public string Name {
            get {
                return this.varname;
            }
        }

        /// <summary>
        /// Joins name and version with a colon, so name x and version 2 gives "x:2".
        /// </summary>
        public string FullName {
            get {
                return this.varname + ":" + version;
            }
        }

        public override bool Equals(object obj) {
            if (obj == null || this.GetType() != obj.GetType())
                return false;
            // Both the name and the version must match, so x:0 and x:1 are distinct keys even
            // though they share the memory location x.
            return this.varname.Equals((obj as VersionedVar).varname) && this.version.Equals((obj as VersionedVar).version);
        }

        public override int GetHashCode() {
            // XOR of name and version hashes lets different pairs collide, which is allowed for a
            // hash; Equals still compares both parts, so sets and dictionaries stay correct.
            return this.varname.GetHashCode() ^ this.version.GetHashCode();
        }
        public override string ToString() {
            // Prints the same text as FullName, for example "x:0" for name x and version 0.
            return this.varname.ToString() + ":" + this.version.ToString();
        }
    }

    // Unknowns stand for expressions or predicates that are initially treated as unknown values
    // and can be erased to their unversioned form.
    [Serializable]
    public abstract class Unknown : Expr {
        private int id;
        private int version;

        public int ID {
            get {
                return this.id;
            }
        }
        public int Version {
            get {
                return this.version;
            }
        }

        public Unknown(int id, int version) {
            this.id = id;
            this.version = version;
        }

        public override string ToString() {
            // For example, ID 3 with version 2 prints as "U3:2".
            return "U" + this.id + ":" + this.version;
        }

        /// <summary>
        /// Erasing drops the version and asks the shared factory for the unversioned unknown with
        /// the same ID, so every version of U3 erases to the same U3.
        /// </summary>
        public Unknown Erased() {
            if (this is UnknownExpression)
                return ExpressionFactory.GetInstance().GetUnknownExpression(this.ID) as Unknown;
            else if (this is UnknownRelationalExpression)
                return ExpressionFactory.GetInstance().GetUnknownPredicate(this.ID) as Unknown;
            else
                throw new Exception("Invalid path.");
        }
    }

    [Serializable]
    public class UnknownExpression : Unknown {
        public UnknownExpression(int id, int version) : base(id, version) { }

        public override bool Equals(object obj) {
            // Unlike Variable, this uses an "is" test, so a subclass instance can compare equal to
            // this type while the reverse comparison may not.
            if (!(obj is UnknownExpression))
                return false;
            UnknownExpression t = obj as UnknownExpression;
            return this.ID == t.ID && this.Version == t.Version;
        }

        public override int GetHashCode() {

            // Same hash scheme as UnknownRelationalExpression; Equals keeps the two kinds apart
            // even when their ID and version match.
            return this.ID.GetHashCode() ^ this.Version.GetHashCode();
        }
    }

    [Serializable]
    public class UnknownRelationalExpression : Unknown, IPredicate {
        public UnknownRelationalExpression(int id, int version) : base(id, version) { }


        public Expr AsExpr {
            get {
                return this;
            }
        }
        public override bool Equals(object obj) {
            if (!(obj is UnknownRelationalExpression))
                return false;
            UnknownRelationalExpression t = obj as UnknownRelationalExpression;
            return this.ID == t.ID && this.Version == t.Version;
        }

        public override int GetHashCode() {

            return this.ID.GetHashCode() ^ this.Version.GetHashCode();
        }
    }

    [Serializable]
    public class ReachabilityExpression : RelationalCompoundExpression {
        public ReachabilityExpression(Operator op, List<Expr> args) : base(op, args) { }
    }

    [Serializable]
    public class NotReachabilityExpression : RelationalCompoundExpression {
        public NotReachabilityExpression(Operator op, List<Expr> args) : base(op, args) { }
    }

    [Serializable]
    public class DerefExpression : CompoundExpression, ILValue {
        public DerefExpression(Operator op, List<Expr> args) : base(op, args) { }
    }

    [Serializable]
    public class MemoryAccessExpression : CompoundExpression, ILValue {
        public MemoryAccessExpression(Operator op, List<Expr> args) : base(op, args) { }
    }
}
