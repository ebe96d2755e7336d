/*
 * Runs one refinement step of a fixed-point search over candidate solutions, one call per
 * candidate. A step clones the candidate, takes an unsatisfied verification condition, removes the
 * current predicates of that condition's unknowns, instantiates the condition through Validity and
 * asks OptimalSolutions for replacement predicate sets. Each replacement that no reported solution
 * already covers is joined with the removed predicates. The satisfaction status of the constraints
 * around its node is then recomputed, and the result is handed to the SolutionsCB callback.
 * _FPType decides which side of a constraint is refined, and together with node polarity it
 * decides whether the join is a union or an intersection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class ImproveSolutions
    {
        VCProgram Program;
        IAbstractElement TRUE;
        IAbstractElement FALSE;
        /// <summary>
        /// Pool of candidate predicates per node, built as the union of the program's negative and
        /// positive base predicates and passed to OptimalSolutions.
        /// </summary>
        Map<TopologyNode, Set<IAbstractElement>> _PREDS;
        /// <summary>
        /// One instantiator per unknown node, built from that node's program-location template;
        /// isRedundant instantiates both the new and the stored solutions through these.
        /// </summary>
        Map<TopologyNode, InstantiateUnknowns> _TEMPLATES;
        FixedPointType _FPType;   //This is the FP operator we are solving for currently.
        Dictionary<TopologyNode, Polarity> _NodePolarities;

        CallBacks_AI CB;
        bool DebugMode;

        QStatistics Stats;
        public ImproveSolutions(FixedPointType fpt, 
            VCProgram program,
            CallBacks_AI callBacks,
            bool debugMode){

            CB = callBacks;
            this.Program = program;
            this._FPType = fpt;
            this.DebugMode = debugMode;

            var polarity = program.UnknownPolarity;
            var preds = program.NegBasePredicates | program.PosBasePredicates;
            // Must run after Program is assigned, because allTemplates reads Program.Nodes and
            // Program.InvariantTemplates.
            var templs = allTemplates();
      
            _PREDS = preds;
            _TEMPLATES = templs;
            _NodePolarities = polarity;

            Stats = QStatistics.GetInstance(debugMode);

            // TRUE and FALSE serve as the reference top and bottom elements for saneUnion and
            // saneIntersect.
            TRUE = AbstractElementUtils.GetTrue().ToAbstractElement(false);
            FALSE = AbstractElementUtils.GetFalse().ToAbstractElement(false);            
        }

        private Map<TopologyNode, InstantiateUnknowns> 
            allTemplates(){

            var templates = new Map<TopologyNode, InstantiateUnknowns>();
            foreach (TopologyNode node in Program.Nodes){

                    // Known nodes get no template, so _TEMPLATES, and with it the redundancy
                    // check, covers unknown nodes only.
                    if (node.IsKnown) continue;
                    templates[node] = new InstantiateUnknowns(Program.InvariantTemplates[node.PrgLoc] as LIAHeapDom);
            }        
            return templates;
        }

        public void Improve(object s)
        {
            // A non-CandidateSolution argument reaches the typed overload as null.
            Improve(s as CandidateSolution);
        }
        
        private void Improve(CandidateSolution _cand) {
            LIAHeapDom left, right;
            Set<CandidateSolution> currentSolutions;
            // The work happens on a clone, so the caller's candidate keeps its map, and the
            // uncloned _cand is what EndCB receives.
            CandidateSolution candidate = _cand.Clone();
            // Paired with Release at the end, which is also reached when IsFinished is already
            // true or extractUnknowns finds nothing to refine.
            CB.Acquire();
            if (DebugMode) VCSolver_AI.print(candidate.Map, 
                                new List<TopologyNode>(candidate.Map.Keys),                                
                                "#### Old Candidate");

            if (!CB.IsFinished())
            {
                OptimalSolutions opt = new OptimalSolutions(_PREDS, _NodePolarities, this._FPType, DebugMode);

                ProgramConstraint violatedConstraint;
                List<TopologyNode> unknowns;
                TopologyNode graphNode;
                // False both when no verification condition is unsatisfied and when the chosen
                // side of that condition has no unknowns; in either case nothing is generated and
                // only EndCB runs.
                if (extractUnknowns(this._FPType, candidate, out violatedConstraint, out unknowns, out graphNode))
                {
                    // The unknowns' predicate sets are taken out of candidate and kept in oldN.
                    // Validity then places oldN on the side chosen by _FPType, while the candidate
                    // supplies the rest.
                    var oldN = candidate.removeMapAll(unknowns);

                    if (DebugMode)
                    {
                        Console.WriteLine("Worker {0} working on:",
                            System.Threading.Thread.CurrentThread.GetHashCode());
                        VCSolver_AI.print(oldN, unknowns, "OLD Solution");
                        Console.WriteLine("Constraint: " + violatedConstraint);
                    }

                    new Validity(Program).InstantiateUsingMap(this._FPType, violatedConstraint, candidate, oldN, 
                        out left, out right);
                    
                    if (!CB.IsFinished())
                    {
                        // Each element of the returned set is a map from the unknowns to a
                        // possible new predicate set.
                        var nPossSolNs = opt.GetOptimalSolutions(left, right, oldN, this._FPType);
                        Stats.addOptSol(nPossSolNs);

                        if (!CB.IsFinished())
                        {
                            // Snapshot of already reported solutions, used only to skip redundant
                            // candidates.
                            currentSolutions = CB.CurrentSols();

                            var possibleSolutions =
                            getNewCand(this._FPType, candidate, nPossSolNs, oldN, graphNode, _TEMPLATES, currentSolutions);

                            if (!CB.IsFinished())
                            {
                                if (candidate.Tagged) Debugger.Break();

                                if(DebugMode){
                                    Console.WriteLine("#### Generated new #="
                                        + possibleSolutions.Count);
                                    foreach (var sol in possibleSolutions)
                                        VCSolver_AI.print(sol.Map, unknowns, "New solution #");
                                }

                                // Each surviving candidate is reported separately, in list order.
                                possibleSolutions.ForEach(delegate(CandidateSolution s)
                                {                                                        
                                    CB.SolutionsCB(s);                        
                                });

                                if (DebugMode) Console.WriteLine("Worker {0} DONE analysing", 
                                    System.Threading.Thread.CurrentThread.GetHashCode());
                            }
                        }
                    }
                }
            }

            // Reached on every non-throwing path, even when no candidate was produced.
            CB.EndCB(_cand);
            CB.Release();
        }

        private bool ValidCS(CandidateSolution sol)
        {
            // A fresh Validity is built for each constraint, and the result is true only if every
            // constraint in Program.Constraints is valid under sol.
            return Program.Constraints.TrueForAll(c =>
            new Validity(Program).ValidVC(c, sol));
        }

        private List<CandidateSolution>
            getNewCand(FixedPointType fpType,
                            CandidateSolution cs,
                            Set<Map<TopologyNode, Set<IAbstractElement>>> optn,
                            Map<TopologyNode, Set<IAbstractElement>> old,
                            TopologyNode gn,
                            Map<TopologyNode, InstantiateUnknowns> T,
                            Set<CandidateSolution> Sol){            
            
            List<CandidateSolution> newcs = new List<CandidateSolution>();            
            CandidateSolution ncs;

            foreach (var n in optn)
            {
                // The redundancy test uses the option on its own, not its join with old.
                ncs = cs.Clone();                                
                
                ncs.addMapAll(n);
                /* Identical solution has already been found. */
                if (isRedundant(fpType, gn, ncs.Map, T, Sol)) continue;                

                // A second fresh clone keeps the redundancy trial map out of the candidate that is
                // kept.
                ncs = cs.Clone();
                ncs.addMapAll(join(fpType, n, old));
                setSatStatusOfNeighborhood(ncs, gn);
                // Dropped when no verification condition is left unsatisfied yet the candidate's
                // Satisfied flag is still false.
                if (ncs.getUnsatVC() == -1 && !ncs.Satisfied)
                    continue;

                newcs.Add(ncs);
            }
            return newcs;
        }

        private bool isRedundant(FixedPointType fpt, TopologyNode n, Map<TopologyNode, Set<IAbstractElement>> o,
            Map<TopologyNode, InstantiateUnknowns> T, Set<CandidateSolution> Solutions)
        {
            // True when some stored solution s is stable around every templated node and, at each
            // of those nodes, CheckImplication holds between the two instantiations.
            return Solutions.Exists(delegate(CandidateSolution s)
            {
                /*
                 * trial solution is the new solution under
                 * consideration. It should be subsumed by the
                 * (over/under)-approximate new solution.                 
                 */
                bool allImplied = true;                
                /* must be stable before checking for the implication of neighbors */
                foreach (var pos in T.Keys)
                {
                    var instant = T[pos];
                    // An unstable neighbourhood at any node rules s out immediately, whatever
                    // earlier nodes gave.
                    if (!stable(pos, s)) return false;
                    
                    var trial = instant.InstantiateUsing(s.Map);
                    var approx = instant.InstantiateUsing(o);
                    LIAHeapDom l, r;
                    // For GFP the new map o goes on the left of CheckImplication and the stored
                    // solution on the right. For LFP, and for ANY, the sides are swapped.
                    if (fpt == FixedPointType.GFP)
                    {
                        l = approx;
                        r = trial;
                    }
                    else
                    {
                        l = trial;
                        r = approx;
                    }
                    // With &= and no early exit, the prover is called for every templated node
                    // even after one check fails.
                    allImplied &= 
                        Z3TheoremProver.GetInstance().CheckImplication(l, r);                    
                }
                return allImplied;
            });       
      }

        /// <summary>
        /// Solution is stable if all related verification conditions are sat
        /// </summary>
        /// <param name="node"></param>
        /// <param name="s"></param>
        /// <returns></returns>
        private bool stable(TopologyNode node, CandidateSolution s)
        {
            // An index listed twice by neighborhood is just looked up twice.
            return neighborhood(node).TrueForAll(e => s.getVCSat(e));
        }

        private Map<TopologyNode, Set<IAbstractElement>> join(FixedPointType fpType,
            Map<TopologyNode, Set<IAbstractElement>> map, 
            Map<TopologyNode, Set<IAbstractElement>> old)
        {
            Map<TopologyNode, Set<IAbstractElement>> newMap = new Map<TopologyNode, Set<IAbstractElement>>();
             
            // Every key of map must also be a key of old, since old[n] is read for each one. For
            // example, {p} and {q} give {p, q} under union; under intersection they give the empty
            // set, which saneIntersect turns into {TRUE}.
            foreach (var n in map.Keys)
                newMap[n] = joinOp(n, fpType) ?
                    saneUnion(map[n] | old[n]) : saneIntersect(map[n] & old[n]);
            return newMap;            
        }

        private void setSatStatusOfNeighborhood(CandidateSolution s, TopologyNode graphNode)
        {
            // Each listed constraint is re-validated against s and its result is stored on s, so
            // later getUnsatVC and getVCSat calls see the new status.
            List<int> ne = neighborhood(graphNode);
            foreach (int e in ne)
            {
                var c = Program.Constraints[e];
                s.setVCSat(e, new Validity(Program).ValidVC(c, s));
            }        
        }
        
        private List<int> neighborhood(TopologyNode graphNode)
        {
            // Collects constraint indices: an edge's Weight is used as its index into
            // Program.Constraints. The list can hold duplicates when an edge touches the node and
            // also traverses it.
            var retList = new List<int>();
            foreach (var edge in Program.Topology.Edges)
            {
                if (edge.Dst.Equals(graphNode) || edge.Src.Equals(graphNode)) 
                    retList.Add(edge.Weight);
            }

            /* Take all programs edges. Accounts for function calls. */
            var edgList = Program.Topology.getEdgesThatTraverse(graphNode);
            foreach (var edge in edgList)
            {
                retList.Add(edge.Weight);
            }
            return retList;
        }

        private bool extractUnknowns(FixedPointType fpType,
            CandidateSolution cs,
            out ProgramConstraint c,
            out List<TopologyNode> unknowns,
            out TopologyNode graphNode)
        {


            // -1 means every verification condition is marked satisfied, so all three outputs are
            // null.
            int cons = cs.getUnsatVC();
            if (cons == -1)
            {
                c = null; graphNode = null; unknowns = null;
                return false;
            }
            
            c = Program.Constraints[cons];
            
            // LFP refines the left-hand side of the constraint and every other type refines the
            // right. ln is read only when that side has unknowns.
            LIAHeapDom ln = (fpType == FixedPointType.LFP ? c.Lhs : c.Rhs) as LIAHeapDom;
            int c_UnknownsCount = fpType == FixedPointType.LFP ? c.Lhs.Unknowns.Count : 
                                                        c.Rhs.Unknowns.Count;
            int tid = fpType == FixedPointType.LFP ? c.LhsID : c.RhsID;
            // With no unknowns on that side, the outputs are still filled from the side's ID, but
            // false tells Improve not to refine.
            if (c_UnknownsCount == 0)
            {
                graphNode = new TopologyNode(tid);
                unknowns = new List<TopologyNode>(new TopologyNode[] { graphNode });

                return false;
            }

            unknowns = ln.Unknowns.ConvertAll<TopologyNode>(
                delegate(UnknownConjunct uc) { return new TopologyNode(uc); });

            // The graph node takes its location from the first unknown only, with -1 for both
            // other arguments.
            var prglocOfUNs = unknowns[0].PrgLoc;
            graphNode = new TopologyNode(prglocOfUNs, -1, -1);
            return true;
        }

        /* This is used for semantically correct join products. 
         * Programmer is responsible for maintaining semantics
         * of the bottom element(s).
         */
        private Set<IAbstractElement> saneUnion(Set<IAbstractElement> u)
        {
            // A set that counts as false under FALSE collapses to the single element FALSE.
            if (AbstractElementUtils.isFalse(u.ToList(), FALSE)) 
            {
                Set<IAbstractElement> s = new HybridSet<IAbstractElement>();
                s.Add(FALSE);
                return s;
            }
            
            // TRUE is removed when other elements are present and kept when it is the only one.
            if (u.Contains(TRUE) && u.Count != 1)
                u.Remove(TRUE);
            return u;
        }

        private Set<IAbstractElement> saneIntersect(Set<IAbstractElement> i)
        {
            // An empty intersection becomes {TRUE}, so a node never ends with an empty predicate
            // set.
            if (i.IsEmpty)
                i.Add(TRUE);
            return i;
        }

        private bool joinOp(TopologyNode n, FixedPointType fpType)
        {
            // True selects union. With Positive and LFP, or with non-positive and GFP, the result
            // is false and intersection is used. The other two pairings give union, and ANY acts
            // like GFP here.
            return Program.UnknownPolarity[n] == Polarity.Positive ^ fpType == FixedPointType.LFP;            
        }
    }
}
