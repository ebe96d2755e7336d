/*
 * Instantiates and checks single program constraints against a candidate solution.
 * InstantiateUsingMap finds the reverse-topology edge whose weight equals the constraint's index
 * and gathers the candidate's predicates for the nodes at each end. Depending on the fixed-point
 * type, it adds an extra map to one side, then substitutes the results into the constraint's two
 * sides. ValidVC calls it with an empty extra map and returns what the Z3 prover's
 * CheckImplication reports for the instantiated sides.
 */
using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;
namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class Validity
    {
        VCProgram Program;
        public Validity(VCProgram program)
        {
            Program = program;
        }
        public bool ValidVC(ProgramConstraint c, CandidateSolution sol)            
        {
            Map<TopologyNode, Set<IAbstractElement>> emptyMap = new Map<TopologyNode,Set<IAbstractElement>>();
            LIAHeapDom left, right;
            // ANY adds the empty map to neither side, so only the candidate's own predicates are
            // used.
            InstantiateUsingMap(FixedPointType.ANY, c, sol, emptyMap, out left, out right);
            if (left.isTriviallyTrue)
                left = new LIAHeapDom(left.DOM, true);

            TheoremProver tp = Z3TheoremProver.GetInstance();
            bool valid = tp.CheckImplication(left, right);

            // When the candidate matches the program's expected solution yet is judged invalid,
            // execution breaks into an attached debugger and the check is repeated. The returned
            // result does not change.
            if (isExceptedSol(sol))
            {
              if (!valid) { System.Diagnostics.Debugger.Break();
                            Z3TheoremProver.GetInstance().CheckImplication(left,right);             
              }
            }
            return valid;

        }
        public void InstantiateUsingMap(FixedPointType fpType,
                                        ProgramConstraint c,
                                        CandidateSolution sol,
                                        Map<TopologyNode, Set<IAbstractElement>> solR,
                                        out LIAHeapDom left,
                                        out LIAHeapDom right)                                        
        {
            int lcons;
            TopologyEdge e;
            getTopologyEdge(c, out e, out lcons);
            // EdgeActualNodes is indexed by constraint index, and its L and R lists name the nodes
            // whose predicates stand for each end of the edge.
            var actualCutPoints = Program.EdgeActualNodes[lcons];
            var leftPreds = getCurrentPreds(sol, e.Src as TopologyNode, actualCutPoints.L);
            var rightPreds = getCurrentPreds(sol, e.Dst as TopologyNode, actualCutPoints.R);
            // Under GFP solR joins leftPreds, which instantiates the right-hand side; under LFP it
            // joins rightPreds, which instantiates the left-hand side. This matches
            // extractUnknowns, which takes LFP unknowns from the left-hand side.
            if (fpType == FixedPointType.GFP) leftPreds |= solR;
            else if (fpType == FixedPointType.LFP) rightPreds |= solR;

            /* Based on liquid types, use provide solution as top and bottom value for the unknowns
             * according to the fixed point type. Solution of the other kind must be switched with the
             * other side */
            left = new InstantiateUnknowns(c.Lhs as LIAHeapDom).InstantiateUsing(rightPreds);
            right = new InstantiateUnknowns(c.Rhs as LIAHeapDom).InstantiateUsing(leftPreds);
        }

        void getTopologyEdge(ProgramConstraint c, out TopologyEdge e, out int id)
        {
            // id2 exists because C# does not allow an out parameter to be used inside a lambda.
            id = (Program.Constraints.IndexOf(c));
            int id2 = id;
            // The first edge of RevTopology whose Weight equals the index is used.
            e = Program.RevTopology.Edges.Find(ee => ee.Weight == id2) as TopologyEdge;
        }
        private Map<TopologyNode, Set<IAbstractElement>> getCurrentPreds(
                                        CandidateSolution cs, 
                                        TopologyNode prgLocNode,
                                        List<TopologyNode> unknownNodes)
        {            
            Set<TopologyNode> prglocNode = new HybridSet<TopologyNode>();
            // A known node with no listed cut points stands for itself; in every other case the
            // listed nodes are used.
            if (prgLocNode.IsKnown && unknownNodes == null)
                prglocNode.Add(prgLocNode);
            else
            {
                prglocNode.AddAll(unknownNodes);
            }
            return cs.GetMapAll(prglocNode);
        }

        private bool isExceptedSol(CandidateSolution sol)
        {
            var excSol = Program.ExpectedSolutions;
            if (excSol == null) return false;

            // Known nodes are removed before the comparison, so only unknown nodes must match; a
            // null ExpectedSolutions always gives false.
            var m = new Map<TopologyNode, Set<IAbstractElement>>(sol.Map);
            foreach (var kNode in Program.KnownNodes)
                m.Remove(kNode as TopologyNode);

            return excSol.Equals(m);
        }
    }
}
