// Stand-in for the old Microsoft.Z3 managed API over Debian's libz3: the context (a Z3 solver with push/pop),
// its term makers, the config, check results and errors. Every piece of work is done by libz3's C API.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Z3
{
    public enum LBool { False = -1, Undef = 0, True = 1 }

    /// <summary>The values of Z3_error_code, in its order.</summary>
    public enum ErrorCode { Ok, SortError, IOB, InvalidArg, ParserError, NoParser, InvalidPattern, MemoutFail,
        FileAccessError, InternalFatal, InvalidUsage, DecRefError, Exception }

    public class Z3Error : Exception
    {
        public ErrorCode Code { get; private set; }
        public Z3Error(ErrorCode code, string message) : base(message) { Code = code; }
    }

    public class Config : IDisposable
    {
        internal IntPtr h = Native.Z3_mk_config();
        public void SetParamValue(string id, string value) { Native.Z3_set_param_value(h, id, value); }
        public void Dispose() { if (h != IntPtr.Zero) Native.Z3_del_config(h); h = IntPtr.Zero; }
    }

    /// <summary>
    /// A reference-counted Z3 context with one solver. Each term, sort, declaration and pattern handed out holds one
    /// Z3 reference for the context's life, so it stays valid across Pop. A context is used by one thread at a time.
    /// Z3 errors do not stop the process: the error handler is unset, and each call's error code is thrown as Z3Error.
    /// </summary>
    public class Context
    {
        internal readonly IntPtr h;
        readonly IntPtr solver;

        public Context(Config cfg)
        {
            // As the old Z3 did, quantified axioms are used through their patterns only: with model-based
            // instantiation and auto-configuration on, libz3 refutes the provers' axioms (forall x. x < _INFTY).
            Native.Z3_global_param_set("auto_config", "false");
            // Z3_global_param_set changes libz3's defaults for the whole process, so any other
            // context made later in the same process also runs without auto-configuration and
            // model-based instantiation; the library's own Context constructor applies only the
            // config it is given.
            Native.Z3_global_param_set("smt.mbqi", "false");
            h = Native.Z3_mk_context_rc(cfg.h);
            Native.Z3_set_error_handler(h, IntPtr.Zero);
            solver = Native.Z3_mk_solver(h);
            // This stub never releases the solver or the context, since Context has no Dispose;
            // the library's Context is disposable and frees its native context there.
            Native.Z3_solver_inc_ref(h, solver);
        }

        internal void ThrowOnError()
        {
            int code = Native.Z3_get_error_code(h);
            if (code != 0)
                throw new Z3Error((ErrorCode)code, Marshal.PtrToStringUTF8(Native.Z3_get_error_msg(h, code)));
        }

        internal string Str(IntPtr s) { ThrowOnError(); return Marshal.PtrToStringUTF8(s); }

        internal static IntPtr H(AST a)
        {
            if (a == null)
                throw new Z3Error(ErrorCode.InvalidArg, "invalid argument: null term, sort, declaration or pattern");
            return a.h;
        }

        static IntPtr[] Hs<X>(X[] xs) where X : AST { return xs == null ? new IntPtr[0] : Array.ConvertAll(xs, x => H(x)); }

        public void Push() { Native.Z3_solver_push(h, solver); ThrowOnError(); }
        public void Pop() { Pop(1); }
        public void Pop(uint n) { Native.Z3_solver_pop(h, solver, n); ThrowOnError(); }
        public void AssertCnstr(Term t) { Native.Z3_solver_assert(h, solver, H(t)); ThrowOnError(); }

        public LBool Check()
        {
            LBool r = (LBool)Native.Z3_solver_check(h, solver);
            ThrowOnError();
            return r;
        }

        /// <summary>On True or Undef the model is set when the solver has one; on False it is left unchanged.</summary>
        public LBool CheckAndGetModel(ref Model model)
        {
            LBool r = Check();
            if (r != LBool.False) {
                IntPtr m = Native.Z3_solver_get_model(h, solver);
                if (m != IntPtr.Zero)
                    model = new Model(this, m);
            }
            return r;
        }

        public string GetSearchFailureExplanation() { return Str(Native.Z3_solver_get_reason_unknown(h, solver)); }
        public void Display(TextWriter w) { w.Write(Str(Native.Z3_solver_to_string(h, solver))); }
        public string ToString(Term t) { return t.ToString(); }
        public string ToString(Pattern p) { return p.ToString(); }

        public bool IsEq(Term a, Term b)
        {
            bool r = Native.Z3_is_eq_ast(h, H(a), H(b));
            ThrowOnError();
            return r;
        }

        Term Nary(Func<IntPtr, uint, IntPtr[], IntPtr> mk, Term[] args)
        {
            IntPtr[] a = Hs(args);
            return new Term(this, mk(h, (uint)a.Length, a));
        }

        public Term MkTrue() { return new Term(this, Native.Z3_mk_true(h)); }
        public Term MkFalse() { return new Term(this, Native.Z3_mk_false(h)); }
        public Term MkNot(Term a) { return new Term(this, Native.Z3_mk_not(h, H(a))); }
        public Term MkAnd(params Term[] args) { return Nary(Native.Z3_mk_and, args); }
        public Term MkOr(params Term[] args) { return Nary(Native.Z3_mk_or, args); }
        public Term MkImplies(Term a, Term b) { return new Term(this, Native.Z3_mk_implies(h, H(a), H(b))); }
        public Term MkIff(Term a, Term b) { return new Term(this, Native.Z3_mk_iff(h, H(a), H(b))); }
        public Term MkEq(Term a, Term b) { return new Term(this, Native.Z3_mk_eq(h, H(a), H(b))); }
        public Term MkLe(Term a, Term b) { return new Term(this, Native.Z3_mk_le(h, H(a), H(b))); }
        public Term MkLt(Term a, Term b) { return new Term(this, Native.Z3_mk_lt(h, H(a), H(b))); }
        public Term MkGe(Term a, Term b) { return new Term(this, Native.Z3_mk_ge(h, H(a), H(b))); }
        public Term MkGt(Term a, Term b) { return new Term(this, Native.Z3_mk_gt(h, H(a), H(b))); }
        public Term MkIte(Term g, Term t, Term e) { return new Term(this, Native.Z3_mk_ite(h, H(g), H(t), H(e))); }
        public Term MkAdd(params Term[] args) { return Nary(Native.Z3_mk_add, args); }
        public Term MkSub(params Term[] args) { return Nary(Native.Z3_mk_sub, args); }
        public Term MkMul(params Term[] args) { return Nary(Native.Z3_mk_mul, args); }
        public Term MkDiv(Term a, Term b) { return new Term(this, Native.Z3_mk_div(h, H(a), H(b))); }
        public Term MkRem(Term a, Term b) { return new Term(this, Native.Z3_mk_rem(h, H(a), H(b))); }
        public Term MkNumeral(int v, Sort s) { return new Term(this, Native.Z3_mk_int(h, v, H(s))); }
        public Term MkConst(string name, Sort s) { return new Term(this, Native.Z3_mk_const(h, Native.Z3_mk_string_symbol(h, name), H(s))); }
        public Term MkBound(uint index, Sort s) { return new Term(this, Native.Z3_mk_bound(h, index, H(s))); }
        public Term MkArraySelect(Term a, Term i) { return new Term(this, Native.Z3_mk_select(h, H(a), H(i))); }
        public Term MkArrayStore(Term a, Term i, Term v) { return new Term(this, Native.Z3_mk_store(h, H(a), H(i), H(v))); }

        public Sort MkIntSort() { return new Sort(this, Native.Z3_mk_int_sort(h)); }
        public Sort MkBoolSort() { return new Sort(this, Native.Z3_mk_bool_sort(h)); }
        public Sort MkArraySort(Sort domain, Sort range) { return new Sort(this, Native.Z3_mk_array_sort(h, H(domain), H(range))); }

        public FuncDecl MkFuncDecl(string name, Sort domain, Sort range) { return MkFuncDecl(name, new Sort[] { domain }, range); }
        public FuncDecl MkFuncDecl(string name, Sort[] domain, Sort range)
        {
            IntPtr[] d = Hs(domain);
            return new FuncDecl(this, Native.Z3_mk_func_decl(h, Native.Z3_mk_string_symbol(h, name), (uint)d.Length, d, H(range)));
        }

        public Term MkApp(FuncDecl f, params Term[] args)
        {
            IntPtr[] a = Hs(args);
            return new Term(this, Native.Z3_mk_app(h, H(f), (uint)a.Length, a));
        }

        public Symbol MkSymbol(string name)
        {
            IntPtr s = Native.Z3_mk_string_symbol(h, name);
            ThrowOnError();
            return new Symbol(s);
        }

        public Pattern MkPattern(params Term[] terms)
        {
            IntPtr[] t = Hs(terms);
            return new Pattern(this, Native.Z3_mk_pattern(h, (uint)t.Length, t));
        }

        public Term MkForall(uint weight, Pattern[] patterns, Sort[] sorts, Symbol[] names, Term body)
        { return MkQuantifier(true, weight, patterns, sorts, names, body); }

        public Term MkExists(uint weight, Pattern[] patterns, Sort[] sorts, Symbol[] names, Term body)
        { return MkQuantifier(false, weight, patterns, sorts, names, body); }

        Term MkQuantifier(bool forall, uint weight, Pattern[] patterns, Sort[] sorts, Symbol[] names, Term body)
        {
            IntPtr[] p = Hs(patterns), s = Hs(sorts), n = Array.ConvertAll(names, y => y.h);
            return new Term(this, Native.Z3_mk_quantifier(h, forall, weight, (uint)p.Length, p, (uint)s.Length, s, n, H(body)));
        }
    }
}
