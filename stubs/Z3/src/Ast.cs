// Stand-in for the old Microsoft.Z3 managed API over Debian's libz3: terms, sorts, declarations, patterns, symbols
// and models, each a handle into libz3 (C API, z3_api.h).
using System;
using System.IO;

namespace Microsoft.Z3
{
    /// <summary>A Z3 AST of a context. Equality and hash are Z3's structural ones (Z3_is_eq_ast, Z3_get_ast_hash).</summary>
    public abstract class AST
    {
        internal readonly Context ctx;
        internal readonly IntPtr h;

        internal AST(Context ctx, IntPtr a)
        {
            ctx.ThrowOnError();
            Native.Z3_inc_ref(ctx.h, a);
            this.ctx = ctx;
            h = a;
        }

        public override bool Equals(object obj)
        {
            AST o = obj as AST;
            return o != null && o.ctx == ctx && Native.Z3_is_eq_ast(ctx.h, h, o.h);
        }

        public override int GetHashCode() { return (int)Native.Z3_get_ast_hash(ctx.h, h); }
        public override string ToString() { return ctx.Str(Native.Z3_ast_to_string(ctx.h, h)); }
    }

    public class Term : AST { internal Term(Context ctx, IntPtr a) : base(ctx, a) { } }

    public class Sort : AST { internal Sort(Context ctx, IntPtr a) : base(ctx, a) { } }

    public class FuncDecl : AST
    {
        internal FuncDecl(Context ctx, IntPtr a) : base(ctx, a) { }
        public string GetDeclName() { return ctx.Str(Native.Z3_get_symbol_string(ctx.h, Native.Z3_get_decl_name(ctx.h, h))); }
    }

    public class Pattern : AST
    {
        internal Pattern(Context ctx, IntPtr a) : base(ctx, a) { }
        public override string ToString() { return ctx.Str(Native.Z3_pattern_to_string(ctx.h, h)); }
    }

    /// <summary>Z3 symbols are interned, so equal names give the same handle.</summary>
    public class Symbol
    {
        internal readonly IntPtr h;
        internal Symbol(IntPtr s) { h = s; }
        public override bool Equals(object obj) { return obj is Symbol && ((Symbol)obj).h == h; }
        public override int GetHashCode() { return h.GetHashCode(); }
    }

    public class Model : IDisposable
    {
        readonly Context ctx;
        IntPtr h;

        internal Model(Context ctx, IntPtr m)
        {
            this.ctx = ctx;
            h = m;
            Native.Z3_model_inc_ref(ctx.h, m);
        }

        /// <summary>Evaluates with model completion: a constant the model leaves open gets a value.</summary>
        public Term Eval(Term t)
        {
            IntPtr v;
            bool ok = Native.Z3_model_eval(ctx.h, h, Context.H(t), true, out v);
            ctx.ThrowOnError();
            if (!ok)
                throw new Z3Error(ErrorCode.Exception, "the model cannot evaluate " + t);
            return new Term(ctx, v);
        }

        public Term Eval(FuncDecl f, Term[] args) { return Eval(ctx.MkApp(f, args)); }

        public FuncDecl[] GetModelConstants()
        {
            FuncDecl[] r = new FuncDecl[Native.Z3_model_get_num_consts(ctx.h, h)];
            for (uint i = 0; i < r.Length; i++)
                r[i] = new FuncDecl(ctx, Native.Z3_model_get_const_decl(ctx.h, h, i));
            return r;
        }

        public void Display(TextWriter w) { w.Write(ctx.Str(Native.Z3_model_to_string(ctx.h, h))); }

        public void Dispose()
        {
            if (h != IntPtr.Zero)
                Native.Z3_model_dec_ref(ctx.h, h);
            h = IntPtr.Zero;
        }
    }
}
