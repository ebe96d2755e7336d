/*
 * A static table of axiom templates, in the AxiomStr string form, for a reachability relation ~>
 * between cells linked through the _next field. The axioms state that reachability is reflexive
 * and transitive, and that a non-null cell reaches its successor. A cell that reaches y either is
 * y or has a successor that reaches y. !~> is the negation of ~>, and _NULL reaches only itself.
 * The first entry's "{}" pattern parses into no trigger groups.
 */
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class ReachabilityAxioms
    {
        public ReachabilityAxioms() { }

        public static AxiomStr[] Axioms =
        {
            // reach-refl
            new AxiomStr()
            {
                Symbols = "x:int",
                Patterns = "{}",
                Axiom = "(x ~> x)"
            },
            new AxiomStr()
            {
                Symbols = "x:int",
                Patterns = "{{(x != _NULL):bool}}",
                Axiom = "((x != _NULL) => (x ~> (x -> _next)))"
            },
            new AxiomStr()
            {
                Symbols = "x:int, y:int",
                Patterns = "{{(x -> _next):int, (x ~> y):bool}}",
                Axiom = "((x ~> y) => ((x == y) || ((x -> _next) ~> y)))"
            },
            new AxiomStr()
            {
                Symbols = "x:int, y:int, z:int",
                Patterns = "{{(x ~> y):bool, (y ~> z):bool}}",
                Axiom = "(((x ~> y) && (y ~> z)) => (x ~> z))"
            },
            new AxiomStr()
            {
                Symbols = "x:int, y:int",
                Patterns = "{{(x ~> y):bool};{(x !~> y):bool}}",
                Axiom = "((x ~> y) <=> (! (x !~> y)))"
            },
            new AxiomStr()
            {
                Symbols = "x:int",
                Patterns = "{{(_NULL ~> x):bool}}",
                Axiom = "((_NULL ~> x) => (x == _NULL))"
            }
        };
    }
}
