/*
 * A static table of axiom templates over integers, each written as three strings: the typed bound
 * symbols, the trigger patterns and the formula. The axioms state that every int is below _INFTY
 * and that _min and _max are commutative. They also state that a _min b equals a exactly when a <=
 * b, and that a _max b equals a exactly when a >= b. Each entry uses the string layout that
 * AxiomDecl's constructor parses.
 */
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class ArithmeticUFSAxioms
    {
        public ArithmeticUFSAxioms() { }

        public static AxiomStr[] Axioms =
        {
            // arithmetic ufs
            new AxiomStr()
            {
                Symbols = "x:int",
                Patterns = "{{(x < _INFTY):bool}}",
                Axiom = "(x < _INFTY)"
            },
            new AxiomStr()
            {
                Symbols = "a:int, b:int",
                Patterns = "{{(a _min b):int}}",
                Axiom = "((a <= b) <=> ((a _min b) == a))"
            },
            new AxiomStr()
            {
                Symbols = "a:int, b:int",
                Patterns = "{{(a _min b):int}}",
                Axiom = "((b _min a) == (a _min b))"
            },
            new AxiomStr()
            {
                Symbols = "a:int, b:int",
                Patterns = "{{(a _max b):int}}",
                Axiom = "((a >= b) <=> ((a _max b) == a))"
            },
            new AxiomStr()
            {
                Symbols = "a:int, b:int",
                Patterns = "{{(a _max b):int}}",
                Axiom = "((b _max a) == (a _max b))"
            }
        };
    }
}
