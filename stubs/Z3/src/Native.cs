// Stand-in for the old Microsoft.Z3 managed API over Debian's libz3: P/Invoke of the C API (z3_api.h) in libz3.so.4.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Z3
{
    internal static class Native
    {
        const string L = "libz3.so.4";
        [DllImport(L)] internal static extern IntPtr Z3_mk_config();
        [DllImport(L)] internal static extern void Z3_global_param_set(string id, string value);
        [DllImport(L)] internal static extern void Z3_del_config(IntPtr cfg);
        [DllImport(L)] internal static extern void Z3_set_param_value(IntPtr cfg, string id, string value);
        [DllImport(L)] internal static extern IntPtr Z3_mk_context_rc(IntPtr cfg);
        [DllImport(L)] internal static extern void Z3_set_error_handler(IntPtr c, IntPtr h);
        [DllImport(L)] internal static extern int Z3_get_error_code(IntPtr c);
        [DllImport(L)] internal static extern IntPtr Z3_get_error_msg(IntPtr c, int err);
        [DllImport(L)] internal static extern void Z3_inc_ref(IntPtr c, IntPtr a);

        [DllImport(L)] internal static extern IntPtr Z3_mk_solver(IntPtr c);
        [DllImport(L)] internal static extern void Z3_solver_inc_ref(IntPtr c, IntPtr s);
        [DllImport(L)] internal static extern void Z3_solver_push(IntPtr c, IntPtr s);
        [DllImport(L)] internal static extern void Z3_solver_pop(IntPtr c, IntPtr s, uint n);
        [DllImport(L)] internal static extern void Z3_solver_assert(IntPtr c, IntPtr s, IntPtr a);
        [DllImport(L)] internal static extern int Z3_solver_check(IntPtr c, IntPtr s);
        [DllImport(L)] internal static extern IntPtr Z3_solver_get_model(IntPtr c, IntPtr s);
        [DllImport(L)] internal static extern IntPtr Z3_solver_get_reason_unknown(IntPtr c, IntPtr s);
        [DllImport(L)] internal static extern IntPtr Z3_solver_to_string(IntPtr c, IntPtr s);

        [DllImport(L)] internal static extern void Z3_model_inc_ref(IntPtr c, IntPtr m);
        [DllImport(L)] internal static extern void Z3_model_dec_ref(IntPtr c, IntPtr m);
        [DllImport(L)] [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool Z3_model_eval(IntPtr c, IntPtr m, IntPtr t, [MarshalAs(UnmanagedType.U1)] bool completion, out IntPtr v);
        [DllImport(L)] internal static extern uint Z3_model_get_num_consts(IntPtr c, IntPtr m);
        [DllImport(L)] internal static extern IntPtr Z3_model_get_const_decl(IntPtr c, IntPtr m, uint i);
        [DllImport(L)] internal static extern IntPtr Z3_model_to_string(IntPtr c, IntPtr m);

        [DllImport(L)] internal static extern IntPtr Z3_mk_true(IntPtr c);
        [DllImport(L)] internal static extern IntPtr Z3_mk_false(IntPtr c);
        [DllImport(L)] internal static extern IntPtr Z3_mk_not(IntPtr c, IntPtr a);
        [DllImport(L)] internal static extern IntPtr Z3_mk_and(IntPtr c, uint n, IntPtr[] args);
        [DllImport(L)] internal static extern IntPtr Z3_mk_or(IntPtr c, uint n, IntPtr[] args);
        [DllImport(L)] internal static extern IntPtr Z3_mk_implies(IntPtr c, IntPtr a, IntPtr b);
        [DllImport(L)] internal static extern IntPtr Z3_mk_iff(IntPtr c, IntPtr a, IntPtr b);
        [DllImport(L)] internal static extern IntPtr Z3_mk_eq(IntPtr c, IntPtr a, IntPtr b);
        [DllImport(L)] internal static extern IntPtr Z3_mk_le(IntPtr c, IntPtr a, IntPtr b);
        [DllImport(L)] internal static extern IntPtr Z3_mk_lt(IntPtr c, IntPtr a, IntPtr b);
        [DllImport(L)] internal static extern IntPtr Z3_mk_ge(IntPtr c, IntPtr a, IntPtr b);
        [DllImport(L)] internal static extern IntPtr Z3_mk_gt(IntPtr c, IntPtr a, IntPtr b);
        [DllImport(L)] internal static extern IntPtr Z3_mk_ite(IntPtr c, IntPtr g, IntPtr t, IntPtr e);
        [DllImport(L)] internal static extern IntPtr Z3_mk_add(IntPtr c, uint n, IntPtr[] args);
        [DllImport(L)] internal static extern IntPtr Z3_mk_sub(IntPtr c, uint n, IntPtr[] args);
        [DllImport(L)] internal static extern IntPtr Z3_mk_mul(IntPtr c, uint n, IntPtr[] args);
        [DllImport(L)] internal static extern IntPtr Z3_mk_div(IntPtr c, IntPtr a, IntPtr b);
        [DllImport(L)] internal static extern IntPtr Z3_mk_rem(IntPtr c, IntPtr a, IntPtr b);
        [DllImport(L)] internal static extern IntPtr Z3_mk_int(IntPtr c, int v, IntPtr sort);
        [DllImport(L)] internal static extern IntPtr Z3_mk_const(IntPtr c, IntPtr sym, IntPtr sort);
        [DllImport(L)] internal static extern IntPtr Z3_mk_int_sort(IntPtr c);
        [DllImport(L)] internal static extern IntPtr Z3_mk_bool_sort(IntPtr c);
        [DllImport(L)] internal static extern IntPtr Z3_mk_array_sort(IntPtr c, IntPtr dom, IntPtr range);
        [DllImport(L)] internal static extern IntPtr Z3_mk_select(IntPtr c, IntPtr a, IntPtr i);
        [DllImport(L)] internal static extern IntPtr Z3_mk_store(IntPtr c, IntPtr a, IntPtr i, IntPtr v);
        [DllImport(L)] internal static extern IntPtr Z3_mk_func_decl(IntPtr c, IntPtr sym, uint n, IntPtr[] dom, IntPtr range);
        [DllImport(L)] internal static extern IntPtr Z3_mk_app(IntPtr c, IntPtr d, uint n, IntPtr[] args);
        [DllImport(L)] internal static extern IntPtr Z3_mk_bound(IntPtr c, uint index, IntPtr sort);
        [DllImport(L)] internal static extern IntPtr Z3_mk_string_symbol(IntPtr c, string s);
        [DllImport(L)] internal static extern IntPtr Z3_mk_pattern(IntPtr c, uint n, IntPtr[] terms);
        [DllImport(L)] internal static extern IntPtr Z3_mk_quantifier(IntPtr c, [MarshalAs(UnmanagedType.U1)] bool forall, uint weight,
            uint np, IntPtr[] patterns, uint nd, IntPtr[] sorts, IntPtr[] names, IntPtr body);

        [DllImport(L)] [return: MarshalAs(UnmanagedType.U1)] internal static extern bool Z3_is_eq_ast(IntPtr c, IntPtr a, IntPtr b);
        [DllImport(L)] internal static extern uint Z3_get_ast_hash(IntPtr c, IntPtr a);
        [DllImport(L)] internal static extern IntPtr Z3_ast_to_string(IntPtr c, IntPtr a);
        [DllImport(L)] internal static extern IntPtr Z3_pattern_to_string(IntPtr c, IntPtr p);
        [DllImport(L)] internal static extern IntPtr Z3_get_decl_name(IntPtr c, IntPtr d);
        [DllImport(L)] internal static extern IntPtr Z3_get_symbol_string(IntPtr c, IntPtr s);
    }
}
