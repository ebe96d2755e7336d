/*
 * Derives symmetry-related constraints from a VCProgram, grouped into index-distinct,
 * guard-minimal and symmetry-breaking kinds. The constructor runs one generator per kind and keeps
 * the results in a single list. For guards, it collects the guarded facts that every constraint
 * mentioning that guard carries beside it. For symmetry breaking, it builds a graph of colored
 * nodes from each constraint's facts, proposes a swap of same-colored nodes, checks that the swap
 * preserves the graph's edges, and maps it back to program nodes. The predicate builders then turn
 * a variable bijection into implication formulas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;
using static BELRETIX.Belrifen.ProgramDS.Utils;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// Holds every constraint produced for one program; Count and Constraints expose the same list,
    /// so callers that change Constraints also change Count.
    /// </summary>
    public class EquivalenceClass
    {
        /// <summary>
        /// The declared order fixes the order of the generated constraints, because the constructor
        /// walks Enum.GetValues, which lists these values in that order.
        /// </summary>
        public enum EqClassType { INDEX_DISTINCT, GUARD_MINIMAL, SYM_BREAK };
        /// <summary>
        /// Base of the three constraint kinds; each subclass sets type in its own constructor, so
        /// Type tells callers which subclass to cast to.
        /// </summary>
        public abstract class EqClassCnstr
        {
            protected EqClassType type;
            public EqClassType Type { get { return type;} }

            protected EqClassCnstr() { }
        }
        private List<EqClassCnstr> constraints;
        public int Count { get { return constraints.Count; } }
        public List<EqClassCnstr> Constraints { get { return constraints; } }

        /// <summary>
        /// Fills the list as one IndexDistinct, then zero or more GuardMinimal entries, then one
        /// SymBreak, following the enum order.
        /// </summary>
        public EquivalenceClass(VCProgram program)
        {
            constraints = new List<EqClassCnstr>();
            foreach (EqClassType classType in Enum.GetValues(typeof(EqClassType)))
                constraints.AddRange(generateConstraints(program, classType));
        }

        /// <summary>
        /// Dispatches one enum value to its generator; the default branch is only reached by a
        /// value outside the three declared kinds.
        /// </summary>
        private List<EqClassCnstr> generateConstraints(VCProgram program, EqClassType classType)
        {
            switch (classType)
            {
                case EqClassType.GUARD_MINIMAL:
                    return genGuardMinimalCnstr(program);
                case EqClassType.INDEX_DISTINCT:
                    return genIndexDistinctCnstr(program);
                case EqClassType.SYM_BREAK:
                    return genSymBreakCnstr(program);
                default:
                    throw new Exception("Unreachable");
            }
        }

        /// <summary>
        /// Puts every program constraint into one SymBreak object, so the symmetry graph covers the
        /// whole program.
        /// </summary>
        private List<EqClassCnstr> genSymBreakCnstr(VCProgram program)
        {
            SymBreak symBreak = new SymBreak();
            // NodePreds must be assigned before Add, because Add looks up each node's predicates
            // in it; the setter also refuses a second assignment.
            symBreak.NodePreds = program.NegBasePredicates | program.PosBasePredicates;
            symBreak.Creed = program.UnknownCreed;
            // IndexOf returns the position of the first equal constraint, so equal constraints
            // share the id that becomes an edge weight in the weighted graph.
            foreach (ProgramConstraint pc in program.Constraints)
                symBreak.Add(pc, program.Constraints.IndexOf(pc));
            return new List<EqClassCnstr>() { symBreak };
        }

        /// <summary>
        /// Offers every positive base-predicate node to one IndexDistinct; CheckAdd keeps only
        /// nodes whose predicates all fit the index or hole pattern.
        /// </summary>
        private List<EqClassCnstr> genIndexDistinctCnstr(VCProgram program)
        {
            IndexDistinct indexDistinct = new IndexDistinct();
            // Keys come from a dictionary, so each node is offered once and the Add inside
            // CheckAdd never sees a duplicate key.
            foreach (TopologyNode n in program.PosBasePredicates.Keys)
                indexDistinct.CheckAdd(n, program.PosBasePredicates[n]);
            return new List<EqClassCnstr>() { indexDistinct };
        }

        /// <summary>
        /// Builds one GuardMinimal per guard atom; if the guard map could not be built, the result
        /// is an empty list.
        /// </summary>
        private List<EqClassCnstr> genGuardMinimalCnstr(VCProgram program)
        {
            GuardMinimal guardMinimal;
            List<EqClassCnstr> lst = new List<EqClassCnstr>();
            Dictionary<QuantifiedAtom, Set<GuardedFact>> guardMap = getGuardMap(program);
            if (guardMap != null)
            {
                foreach (QuantifiedAtom guard in guardMap.Keys)
                {
                    // An empty companion set is skipped, and GuardMinimal.Add relies on this,
                    // because it reads the domain from the first companion.
                    if (guardMap[guard].Count == 0)
                        continue;
                    guardMinimal = new GuardMinimal();
                    // The guard's predicates come from the positive base-predicate map, keyed by a
                    // node made from the guard atom's unknown.
                    guardMinimal.Add(guard, program.PosBasePredicates[new TopologyNode(guard.Unknown)], guardMap[guard]);
                    lst.Add(guardMinimal);
                }
            }
            return lst;
        }

        /// <summary>
        /// Maps each guard's atom to the guarded facts that appear beside it in the left side of
        /// every constraint that uses the guard. Returns null when two constraints disagree on the
        /// guard's atom.
        /// </summary>
        private Dictionary<QuantifiedAtom, Set<GuardedFact>> getGuardMap(VCProgram program)
        {
            Dictionary<QuantifiedAtom, Set<GuardedFact>> guardMap = new Dictionary<QuantifiedAtom, Set<GuardedFact>>();
            // Guards are the nodes whose creed is Guard; the rest of the creed map plays no part
            // here.
            List<TopologyNode> guards = new List<TopologyNode>(program.UnknownCreed.Keys).FindAll(delegate(TopologyNode n) { return program.UnknownCreed[n] == UnknownCreed.Guard; });
            Set<GuardedFact> companions, others;
            QuantifiedAtom guardAtom, atom;
            LIAHeapDom lhs;
            List<TopologyNode> lhsNodes;

            foreach (TopologyNode guard in guards)
            {
                companions = null;
                guardAtom = null;
                foreach (ProgramConstraint pc in program.Constraints)
                {
                    // Constraints whose left and right ids both equal ConstructedCnstr are
                    // skipped.
                    if (pc.LhsID == FrontEndParams.ConstructedCnstr && pc.RhsID == FrontEndParams.ConstructedCnstr)
                        continue;
                    // The left side is read as an LIAHeapDom; its unknown conjuncts become
                    // topology nodes so they can be compared with the guard node.
                    lhs = pc.Lhs as LIAHeapDom;
                    lhsNodes = lhs.Unknowns.ConvertAll<TopologyNode>(delegate(UnknownConjunct uc) { return new TopologyNode(uc); });
                    if (!lhsNodes.Contains(guard))
                        continue;
                    // Returns the other unknown-bearing guarded facts of this left side, and sets
                    // atom to the fact matching the guard, or null if none matches.
                    others = getQuantifiedAtoms(guard, lhs, out atom);
                    // The first constraint fixes the guard atom; each later constraint must give
                    // an equal atom, or the whole map is abandoned.
                    if (guardAtom == null)
                        guardAtom = atom;
                    else if (!guardAtom.Equals(atom))
                    {
                        // On a mismatch it prints a message, breaks into an attached debugger, and
                        // returns null, which genGuardMinimalCnstr turns into no guard
                        // constraints.
                        Console.WriteLine("Does not match.. Is there a conditional between the invariant and the guarded commands?");
                        System.Diagnostics.Debugger.Break();
                        return null;
                    }
                    // Companions are intersected across constraints, so a fact survives only if
                    // every constraint using this guard has it; for example {a,b} and {b,c} leave
                    // {b}.
                    if (companions == null)
                        companions = others;
                    else
                        companions &= others;
                }
                // If no constraint mentions this guard, or its atom was never found, the guard is
                // left out of the map.
                if (guardAtom == null)
                    continue;
                // Dictionary.Add throws if two guards yield equal atoms, since the atom is the
                // key.
                guardMap.Add(guardAtom, companions);
            }
            return guardMap;
        }

        /// <summary>
        /// Splits the unquantified facts of one conjunction into the atom whose unknown equals n
        /// and the remaining unknown-bearing facts.
        /// </summary>
        private Set<GuardedFact> getQuantifiedAtoms(TopologyNode n, LIAHeapDom conjuncts, out QuantifiedAtom nAtom)
        {
            nAtom = null;
            Set<GuardedFact> others = new HybridSet<GuardedFact>();
            QuantifiedAtom atom;
            foreach (GuardedFact gf in conjuncts.AllFacts.Unquantified)
            {
                // Facts without unknowns are ignored; getAtomFromGF would not find an unknown atom
                // in them.
                if (gf.Unknowns.Count == 0)
                    continue;
                atom = getAtomFromGF(gf);
                // If several facts match n, the last one read becomes nAtom.
                if (n.Equals(atom.Unknown))
                    nAtom = atom;
                else
                    others.Add(gf);
            }
            return others;
        }

        /// <summary>
        /// Returns the unknown-bearing side of a guarded fact whose other side is trivially true or
        /// false.
        /// </summary>
        private QuantifiedAtom getAtomFromGF(GuardedFact gf)
        {
            // F is returned when G is true in the fact's DOM and F has no known part; G is
            // returned when F is false and G has no known part; any other shape throws.
            if (gf.G.IsTrue(gf.DOM) && gf.F.Known == null)
                return gf.F;
            else if (gf.F.IsFalse(gf.DOM) && gf.G.Known == null)
                return gf.G;
            else
                throw new Exception("Invalid format");
        }

        #region IndexDistinctCnstr

        /// <summary>
        /// For each accepted node, records its predicates grouped by the index or hole variable
        /// they constrain.
        /// </summary>
        public class IndexDistinct : EqClassCnstr
        {
            /// <summary>
            /// Maps a node to its clusters, one set of predicates per variable.
            /// </summary>
            private Dictionary<TopologyNode, List<Set<IAbstractElement>>> disjointSets;


            internal List<TopologyNode> Nodes { get { return new List<TopologyNode>(disjointSets.Keys); } }
            internal List<Set<IAbstractElement>> GetClusters(TopologyNode n)
            {
                return disjointSets[n];
            }
            public IndexDistinct()
            {
                type = EqClassType.INDEX_DISTINCT;
                disjointSets = new Dictionary<TopologyNode, List<Set<IAbstractElement>>>();
            }

            /// <summary>
            /// Converts every element of the set to its single atom, then stores the node's
            /// clusters only if indexPredicates accepts all atoms.
            /// </summary>
            internal void CheckAdd(TopologyNode n, Set<IAbstractElement> set)
            {
                List<Set<IAbstractElement>> sets;
                List<GDCandUFSAtomicElement> atoms = set.ToList().ConvertAll<GDCandUFSAtomicElement>(AbstractElementUtils.extractSingleAtomFromAE);
                if (indexPredicates(atoms, out sets))
                    disjointSets.Add(n, sets);
            }

            /// <summary>
            /// Accepts only when every atom is an equality on an index variable, or every atom is
            /// an equality on a hole variable. An empty list is accepted and gives an empty cluster
            /// list.
            /// </summary>
            private bool indexPredicates(List<GDCandUFSAtomicElement> atoms, out List<Set<IAbstractElement>> sets)
            {
                Variable index, holeVar, v;
                bool aisIndex, aisHole;
                // Mode stays 0 until the first atom, then holds -1 for index atoms or 1 for hole
                // atoms; a later atom of the other kind throws.
                int mode = 0;
                sets = null;
                // Groups atoms by variable; for example _index_1 = x, _index_1 = y and _index_2 =
                // z give two clusters of sizes 2 and 1.
                Dictionary<Variable, Set<IAbstractElement>> AtomsByVariable = new Dictionary<Variable, Set<IAbstractElement>>();
                
                foreach (GDCandUFSAtomicElement atom in atoms)
                {
                    aisIndex = isIndexVar(atom, out index);
                    aisHole = isHoleVar(atom, out holeVar);

                    // A single atom that is neither kind rejects the whole node, and sets stays
                    // null.
                    if (!aisIndex && !aisHole)
                        return false;

                    // Both tests can succeed only if one argument matches each prefix.
                    if (aisHole && aisIndex)
                        throw new Exception("Impossible.");

                    // atom is of the form _IndexVar = EXPR.
                    if (mode == 0)
                        mode = aisIndex ? -1 : 1;
                    else
                        if ((mode == -1 && aisHole) || (mode == 1 && aisIndex))
                            throw new Exception("Contradicts previous seen.");

                    // The variable that matched is the grouping key for this atom.
                    v = aisIndex ? index : holeVar;
                    if (!AtomsByVariable.ContainsKey(v))
                        AtomsByVariable.Add(v, new HybridSet<IAbstractElement>());
                    AtomsByVariable[v].Add(atom.ToAbstractElement(false));
                }

                // Cluster order follows the dictionary's value order.
                sets = new List<Set<IAbstractElement>>(AtomsByVariable.Values);

                return true;
            }

            private bool isIndexVar(GDCandUFSAtomicElement atom, out Variable index)
            {
                return isIndexOrHoleVar(atom, "_index_", out index);
            }

            private bool isHoleVar(GDCandUFSAtomicElement atom, out Variable hole)
            {
                return isIndexOrHoleVar(atom, "_hole_", out hole);
            }

            /// <summary>
            /// Matches an equality whose left or right argument is a variable named with the given
            /// prefix, checking the left one first.
            /// </summary>
            private bool isIndexOrHoleVar(GDCandUFSAtomicElement atom, string lookingFor, out Variable indexOrHole)
            {
                RelationalCompoundExpression atomExpr = atom.ToExpr() as RelationalCompoundExpression;
                indexOrHole = null;
                // Operators other than equality never match, and the out variable stays null.
                if (!(atomExpr.Operator is EqualsOperator))
                    return false;                
                Variable v;
                // The out variable is set before the prefix test, so on a false return it holds
                // the last variable looked at.
                if (atomExpr.Arguments[0] is Variable)
                {
                    indexOrHole = v = atomExpr.Arguments[0] as Variable;
                    if (v.Name.StartsWith(lookingFor))
                        return true;
                }
                // For x = _index_3 the left test fails on x, and this branch returns true with
                // _index_3.
                if (atomExpr.Arguments[1] is Variable)
                {
                    indexOrHole = v = atomExpr.Arguments[1] as Variable;
                    if (v.Name.StartsWith(lookingFor))
                        return true;
                }
                return false;
            }
        }
        #endregion

        #region GuardMinimalCnstr

        /// <summary>
        /// Ties one guard atom to its predicates and to the guarded facts that accompany it in
        /// every constraint using that guard.
        /// </summary>
        public class GuardMinimal : EqClassCnstr
        {
            private QuantifiedAtom guard;
            private Set<IAbstractElement> guardPreds;
            private Set<GuardedFact> companions;
            /// <summary>
            /// The domain is taken from the first companion in Add, and stays null until Add runs.
            /// </summary>
            private CDom Dom;

            public CDom DOM { get { return Dom; } }
            public QuantifiedAtom Guard { get { return guard; } }
            /// <summary>
            /// GuardNode and OtherNodes build fresh topology nodes on each call from the stored
            /// atoms.
            /// </summary>
            public TopologyNode GuardNode { get { return getNodeFromAtom(guard); } }
            public Set<IAbstractElement> GuardPreds { get { return guardPreds; } }
            public Set<GuardedFact> OtherGFs { get { return companions; } }
            /// <summary>
            /// Companions with the same unknown collapse to one node in the returned set.
            /// </summary>
            public Set<TopologyNode> OtherNodes
            {
                get
                {
                    return new HybridSet<TopologyNode>(companions.ToList().ConvertAll<TopologyNode>(getNodeFromGF));
                }
            }

            public GuardMinimal()
            {
                type = EqClassType.GUARD_MINIMAL;
                guard = null;
                guardPreds = null;
                companions = null;
                Dom = null;
            }

            /// <summary>
            /// Must be given a non-empty companion set, because Dom is read from its first element.
            /// </summary>
            internal void Add(QuantifiedAtom g, Set<IAbstractElement> gPreds, Set<GuardedFact> companions)
            {
                guard = g;
                guardPreds = gPreds;
                this.companions = companions;
                Dom = companions.ToList()[0].DOM;
            }


            private TopologyNode getNodeFromAtom(QuantifiedAtom atom)
            {
                return new TopologyNode(atom.Unknown);
            }

            /// <summary>
            /// Finds the unknown side of a companion with the same rules as getAtomFromGF, and
            /// throws on any other shape.
            /// </summary>
            private TopologyNode getNodeFromGF(GuardedFact gf)
            {
                QuantifiedAtom atom = null;
                if (gf.G.IsTrue(gf.DOM) && gf.F.Known == null)
                    atom = gf.F;
                else if (gf.F.IsFalse(gf.DOM) && gf.G.Known == null)
                    atom = gf.G;
                else
                    throw new Exception("Invalid format");
                return getNodeFromAtom(atom);
            }
        }
        #endregion

        #region SymBreakingCnstr
        /// <summary>
        /// Builds a graph over the program's unknown occurrences and searches it for node
        /// permutations that keep the constraint structure. Add must be called for each constraint
        /// before GetSymmetries.
        /// </summary>
        public class SymBreak : EqClassCnstr
        {
            /// <summary>
            /// A node is one occurrence of an unknown with a color and a side, false for a left
            /// side and true for a right side; equality uses all three.
            /// </summary>
            public class SymNode : INode
            {
                private Color color;
                private TopologyNode unknown;
                private bool side;

                /// <summary>
                /// These members are not supported for this node kind and throw when read.
                /// </summary>
                public bool IsKnown { get { throw new NotSupportedException(); } }
                public int PrgLoc { get { throw new NotSupportedException(); } }
                /// <summary>
                /// Data is a fresh tuple of unknown, color and side; the detector and GetSymmetries
                /// read nodes only through it.
                /// </summary>
                public object Data { get { return new ProgramDS.Tuple<TopologyNode, Color, bool>(unknown, color, side); } }

                /// <summary>
                /// The copy is equal to the original, which lets getCopy's graph be queried with
                /// original nodes.
                /// </summary>
                public INode getCopy() { return new SymNode(unknown, color, side); }

                public SymNode(TopologyNode unknown, Color c, bool side)
                {
                    this.unknown = unknown;
                    this.color = c;
                    this.side = side;
                }

                public override bool Equals(object obj)
                {
                    if (!(obj is SymNode))
                        return false;
                    SymNode rhs = obj as SymNode;
                    return (this.side == rhs.side && this.unknown.Equals(rhs.unknown) && this.color.Equals(rhs.color));
                }

                /// <summary>
                /// XOR of the three hashes keeps equal nodes on equal hashes.
                /// </summary>
                public override int GetHashCode()
                {
                    return color.GetHashCode() ^ side.GetHashCode() ^ unknown.GetHashCode();
                }

                public override string ToString()
                {
                    return (side ? "+" : "-") + "[" + unknown.ToString() + "][" + color.ToString()+"]";
                }
            }
            /// <summary>
            /// Edge between two SymNodes with an integer weight; equality compares weight, source
            /// and destination.
            /// </summary>
            public class SymEdge : IEdge
            {
                int weight; 
                SymNode src, dst;

                public int Weight
                {
                    get { return weight; }
                    set { weight = value; }
                }

                /// <summary>
                /// Src and Dst reject any node that is not a SymNode, so edges stay within symmetry
                /// graphs.
                /// </summary>
                public INode Src
                {
                    get { return src; }
                    set {
                        if (!(value is SymNode))
                            throw new Exception("Wrong type");
                        src = value as SymNode;
                    }
                }

                public INode Dst
                {
                    get { return dst; }
                    set
                    {
                        if (!(value is SymNode))
                            throw new Exception("Wrong type");
                        dst = value as SymNode;
                    }
                }

                public override string ToString()
                {
                    return src + " -" + weight + "-> " + dst;
                }

                public override bool Equals(object obj)
                {
                    if (!(obj is SymEdge))
                        return false;
                    SymEdge rhs = obj as SymEdge;
                    return (weight == rhs.weight && src.Equals(rhs.src) && dst.Equals(rhs.dst));
                }

                public override int GetHashCode()
                {
                    return weight.GetHashCode() ^ src.GetHashCode() ^ dst.GetHashCode();
                }
            }
            /// <summary>
            /// Interns ColorFeature values: equal features always get the same Color, so comparing
            /// colors by ID stands for comparing features.
            /// </summary>
            public class Color
            {
                ColorFeature colorFeature;
                
                /// <summary>
                /// The private constructor registers the color and hands out the next ID, so IDs
                /// are unique and keep growing across all SymBreak instances.
                /// </summary>
                private Color(ColorFeature cf)
                {
                    colorFeature = cf;
                    Colors.Add(this);
                    ID = ColorIDs++;
                }

                /// <summary>
                /// Linear search over every color made so far; the first feature equal to cf wins,
                /// otherwise a new color is created.
                /// </summary>
                public static Color getColor(ColorFeature cf)
                {
                    foreach (Color c in Colors)
                        if (c.colorFeature.Equals(cf))
                            return c;
                    return new Color(cf);
                }

                public override bool Equals(object obj)
                {
                    if (!(obj is Color))
                        return false;
                    return (obj as Color).ID == this.ID;
                }

                public override int GetHashCode()
                {
                    return ID.GetHashCode();
                }

                public override string ToString()
                {
                    return ID.ToString();
                }

                /// <summary>
                /// Static shared state: colors made by one SymBreak are reused by later ones.
                /// </summary>
                static List<Color> Colors = new List<Color>();
                static int ColorIDs = 0;
                public int ID;
            }
            /// <summary>
            /// Describes what an unknown occurrence looks like apart from which unknown it is:
            /// optional quantified variables, the known template, substitutions and the node's
            /// predicates.
            /// </summary>
            public class ColorFeature
            {
                Set<Variable> quantification;
                Dictionary<Expr, Expr> substitutions;
                EqList<CDomElem>  template;
                Set<IAbstractElement> predicates;

                public ColorFeature(Set<Variable> q, EqList<CDomElem> t, Dictionary<Expr,Expr> s, Set<IAbstractElement> p)
                {
                    quantification = q;
                    template = t;
                    substitutions = s;
                    predicates = p;
                }

                /// <summary>
                /// Two features are equal when both quantifications are null or both are equal, and
                /// template, predicates and substitutions match.
                /// </summary>
                public override bool Equals(object obj)
                {
                    if (!(obj is ColorFeature))
                        return false;

                    ColorFeature rhs = obj as ColorFeature;

                    bool cb = (quantification == null && rhs.quantification == null) ? true :
                              (quantification != null && rhs.quantification != null) ? quantification.Equals(rhs.quantification) : false;
                    return cb && template.Equals(rhs.template) && predicates.Equals(rhs.predicates) && equalSubst(this.substitutions, rhs.substitutions);
                }

                /// <summary>
                /// Equal counts plus each key of D1 mapping to an equal value in D2 make the
                /// dictionaries equal.
                /// </summary>
                private bool equalSubst(Dictionary<Expr, Expr> D1, Dictionary<Expr, Expr> D2)
                {
                    if (D1.Count != D2.Count)
                        return false;
                    foreach (Expr key in D1.Keys)
                        if (!D2.ContainsKey(key) || !D1[key].Equals(D2[key]))
                            return false;
                    return true;
                }

                /// <summary>
                /// Each part is XORed in regardless of order, so features that Equals treats as
                /// equal hash alike.
                /// </summary>
                public override int GetHashCode()
                {
                    int hash = "".GetHashCode();
                    if (quantification != null)
                        foreach (Variable v in quantification)
                            hash ^= v.GetHashCode();
                    foreach (IAbstractElement ae in predicates)
                        hash ^= ae.GetHashCode();
                    foreach (CDomElem x in template)
                        hash ^= x.GetHashCode();
                    foreach (Expr key in substitutions.Keys)
                        hash ^= key.GetHashCode() ^ substitutions[key].GetHashCode();
                    return hash;
                }

                public override string ToString()
                {
                    return (quantification == null ? "{null} " : quantification.ToString()) +
                           GenericUtils.DictionaryToStr<Expr, Expr>(substitutions, "; ") +
                           template.ToString() + "  " + predicates.ToString();
                }
            }

            /// <summary>
            /// symgraph links co-occurring nodes with weight 1 and is the graph searched for
            /// symmetries; weightedSymgraph uses the constraint id as the weight.
            /// </summary>
            TopologyMap<SymNode, SymEdge> symgraph, weightedSymgraph;
            Map<TopologyNode, Set<IAbstractElement>> nodePreds;
            Dictionary<TopologyNode, UnknownCreed> creed;

            /// <summary>
            /// Creed is stored for callers; the methods in this class do not read it.
            /// </summary>
            public Dictionary<TopologyNode, UnknownCreed> Creed { get { return creed; } set { creed = value; } }
            /// <summary>
            /// Settable only once; a second assignment throws.
            /// </summary>
            public Map<TopologyNode, Set<IAbstractElement>> NodePreds
            {
                get { return nodePreds; }
                set
                {
                    if (nodePreds != null)
                        throw new Exception("Reassigning?");
                    nodePreds = value;
                }
            }

            public SymBreak()
            {
                type = EqClassType.SYM_BREAK;
                nodePreds = null;
                symgraph = new TopologyMap<SymNode,SymEdge>();
                weightedSymgraph = new TopologyMap<SymNode,SymEdge>();
            }

            /// <summary>
            /// Every unknown occurrence in the constraint becomes a node, and every pair of them
            /// gets edges both ways in both graphs.
            /// </summary>
            internal void Add(ProgramConstraint pc, int id)
            {
                LIAHeapDom.TaggedFacts lhsTF = (pc.Lhs as LIAHeapDom).AllFacts;
                LIAHeapDom.TaggedFacts rhsTF = (pc.Rhs as LIAHeapDom).AllFacts;
                
                // we know that both lhs and rhs are "conjunctions" i.e. n.1.p1 /\ ... /\ n.k.pk
                // where each n.i represents a node and pi can be empty, or pi itself can be a conjunct.
                var nodes = new List<SymNode>();
                // Left-side nodes carry side false and right-side nodes side true, so the same
                // unknown on both sides gives two distinct nodes.
                nodes.AddRange(getAllNodes(lhsTF, false));
                nodes.AddRange(getAllNodes(rhsTF, true));

                // Fewer than two nodes give no pair, so the constraint adds nothing to the graphs.
                if (nodes.Count < 2) // no symmetries possible, and no combination;
                    return;
                
                // All unordered pairs: four nodes give six pairs and twelve directed edges per
                // graph.
                Combinations<SymNode> combos = new Combinations<SymNode>(nodes, 2);
                
                Set<SymNode> pair;
                List<SymNode> pairLst;

                foreach (Set<SymNode> comb in combos)
                {
                    pair = comb;
                    // Any combination that is not exactly two distinct nodes raises an exception.
                    if (pair.Count != 2)
                        throw new Exception();
                    pairLst = pair.ToList();
                    symgraph.addEdge(pairLst[0], pairLst[1], 1);
                    symgraph.addEdge(pairLst[1], pairLst[0], 1);
                    weightedSymgraph.addEdge(pairLst[0], pairLst[1], id);
                    weightedSymgraph.addEdge(pairLst[1], pairLst[0], id);
                }
            }

            /// <summary>
            /// Collects nodes from quantified, unquantified and predicate facts in that order,
            /// skipping facts with no unknowns.
            /// </summary>
            private List<SymNode> getAllNodes(LIAHeapDom.TaggedFacts facts, bool side)
            {
                List<SymNode> lst = new List<SymNode>();
                TopologyNode n;
                ColorFeature cf;
                foreach (QuantifiedFact qf in facts.Quantified)
                {
                    if (qf.Unknowns.Count == 0)
                        continue;
                    getUnknownAndColor(qf, out n, out cf);
                    lst.Add(new SymNode(n, Color.getColor(cf), side));
                }
                foreach (GuardedFact gf in facts.Unquantified)
                {
                    if (gf.Unknowns.Count == 0)
                        continue;
                    getUnknownAndColor(gf, out n, out cf);
                    lst.Add(new SymNode(n, Color.getColor(cf), side));
                }
                foreach (PredicateFact pf in facts.Predicated)
                {
                    if (pf.Unknowns.Count == 0)
                        continue;
                    getUnknownAndColor(pf, out n, out cf);
                    lst.Add(new SymNode(n, Color.getColor(cf), side));
                }

                return lst;
            }

            /// <summary>
            /// A predicate fact's color uses all its knowns as the template and has no quantified
            /// variables.
            /// </summary>
            private void getUnknownAndColor(PredicateFact pf, out TopologyNode unknown, out ColorFeature feature)
            {
                QuantifiedAtom atom = pf.GetUnknownAtom();
                Dictionary<Expr, Expr> cleansed = atom.Substitutions;
                EqList<CDomElem> template = new EqList<CDomElem>(pf.Knowns);
                unknown = new TopologyNode(atom.Unknown);
                // nodePreds must already hold this unknown's node, or the lookup throws.
                feature = new ColorFeature(null, template, SubstitutionsUtil.cleanupFV(cleansed), nodePreds[unknown]);
            }

            /// <summary>
            /// A guarded fact's color uses its single known as the template.
            /// </summary>
            private void getUnknownAndColor(GuardedFact gf, out TopologyNode unknown, out ColorFeature feature)
            {
                QuantifiedAtom atom;
                CDomElem known;
                getUnknownAndKnown(gf, out atom, out known);
                Dictionary<Expr, Expr> cleansed = atom.Substitutions;
                EqList<CDomElem> template = new EqList<CDomElem>() { known };
                unknown = new TopologyNode(atom.Unknown);
                feature = new ColorFeature(null, template, SubstitutionsUtil.cleanupFV(cleansed), nodePreds[unknown]);            
            }

            /// <summary>
            /// A quantified fact's color also records its quantified variables, so otherwise equal
            /// guarded and quantified occurrences get different colors.
            /// </summary>
            private void getUnknownAndColor(QuantifiedFact qf, out TopologyNode unknown, out ColorFeature feature)
            {
                QuantifiedAtom atom;
                CDomElem known;
                getUnknownAndKnown(qf, out atom, out known);
                Dictionary<Expr, Expr> cleansed = atom.Substitutions;
                EqList<CDomElem> template = new EqList<CDomElem>() { known };
                unknown = new TopologyNode(atom.Unknown);
                feature = new ColorFeature(new HybridSet<Variable>(qf.K), 
                                            template, 
                                            SubstitutionsUtil.cleanupFV(cleansed), 
                                            nodePreds[unknown]);            
            }

            /// <summary>
            /// NOTE: This method assumes that there exists exactly one unknown atom,
            /// the other element is a known. Hence, we search depthwise until we find an 
            /// atom that has a known. We will have both unknown and known at the same
            /// time. 
            /// </summary>
            private void getUnknownAndKnown(GuardedFact gf, out QuantifiedAtom unknownAtom, out CDomElem known)
            {
                // Exactly one side must be unknown-only and the other known-only; F unknown with G
                // known, or G unknown with F known, and anything else throws.
                if (gf.F.Unknown != null && gf.F.Known == null && gf.G.Known != null && gf.G.Unknown == null)
                {
                    unknownAtom = gf.F;
                    known = gf.G.Known;
                }
                else if (gf.G.Unknown != null && gf.G.Known == null && gf.F.Known != null && gf.F.Unknown == null)
                {
                    unknownAtom = gf.G;
                    known = gf.F.Known;
                }
                else
                    throw new Exception("Unreachable"); 
            }

            /// <summary>
            /// The unknown comes from G; F must be a plain known with no unknown and no
            /// substitutions.
            /// </summary>
            private void getUnknownAndKnown(QuantifiedFact qf, out QuantifiedAtom unknownAtom, out CDomElem known)
            {
                unknownAtom = qf.G;
                if (qf.F.Unknown != null || qf.F.Substitutions.Count != 0)
                    throw new Exception("Bad quantification.");
                known = qf.F.Known;
            }

            /// <summary>
            /// Permutation maps a node in graph to another node in the graph.
            /// 1. This should be a function. 
            /// 2. if x1 -> x2, then Weight(x1, x2) should be same as After[x1] -> After[x2]
            /// </summary>
            public List<Bijection<TopologyNode, TopologyNode>> GetSymmetries()
            {
                // Searches the unweighted graph, so edge weights do not take part in the search.
                SymDetector sydet = SymDetector.getInstance(symgraph);
                List<Bijection<SymNode, SymNode>> bps = sydet.Symmetries();
                List<Bijection<TopologyNode, TopologyNode>> symmetries = new List<Bijection<TopologyNode, TopologyNode>>();
                // Each node permutation is reduced to a map between topology nodes, since several
                // nodes can share one unknown.
                foreach (Bijection<SymNode, SymNode> bp in bps)
                {
                    Bijection<TopologyNode, TopologyNode> symmapping = new Bijection<TopologyNode, TopologyNode>();
                    foreach (SymNode key in bp.FwdKeys)
                    {
                        ProgramDS.Tuple<TopologyNode, Color, bool> A = key.Data as ProgramDS.Tuple<TopologyNode, Color, bool>;
                        ProgramDS.Tuple<TopologyNode, Color, bool> B = bp.LookupFwd(key).Data as ProgramDS.Tuple<TopologyNode, Color, bool>;
                        // All occurrences of one unknown must map to the same target; a
                        // conflicting target throws.
                        if (!symmapping.ContainsFwdKey(A.First))
                            symmapping.Add(A.First, B.First);
                        else if (!symmapping.LookupFwd(A.First).Equals(B.First))
                            throw new Exception("Permutation maps the same element to different nodes");
                    }
                    // An empty map is dropped.
                    if (symmapping.Count == 0)
                        continue;
                    symmetries.Add(symmapping);
                    // Each kept symmetry is printed along with a warning to confirm it against the
                    // program.
                    Console.WriteLine("Found the symmetry: {0}. ", symmapping.ToString("\n"));
                    Console.WriteLine("This was only partially checked against the program constraints. Ensure that this is actually a symmetry.");
                }
                return symmetries;
            }
            
        }
        #endregion

        #region "SYM DETECTORS" REVISION
        /// <summary>
        /// Base for finding permutations of a symmetry graph; getInstance always returns the
        /// cyclic-shift detector.
        /// </summary>
        public abstract class SymDetector
        {
            protected TopologyMap<SymBreak.SymNode, SymBreak.SymEdge> Graph;
            public abstract List<Bijection<SymBreak.SymNode, SymBreak.SymNode>> Symmetries();
            public static SymDetector getInstance(TopologyMap<SymBreak.SymNode, SymBreak.SymEdge> graph)
            {
                return new CyclicShiftSymmetryDetector(graph);
            }
            protected SymDetector() { }
        }
        /// <summary>
        /// Base for turning a variable bijection into symmetry-breaking formulas; getInstance
        /// always returns DisjointSBP.
        /// </summary>
        public abstract class SymBreakPredicates
        {
            protected Bijection<Variable, Variable> symmetry;
            Dictionary<Variable, UnknownCreed> varCreed;
            public abstract List<Expr> GetSBPs();
            /// <summary>
            /// VarCreed must be set before DisjointSBP.GetSBPs, which looks up every mapped
            /// variable in it.
            /// </summary>
            public Dictionary<Variable, UnknownCreed> VarCreed { get { return varCreed; } set { varCreed = value; } }
            public static SymBreakPredicates getInstance(Bijection<Variable, Variable> symmetry)
            {
                return new DisjointSBP(symmetry);
            }
            protected SymBreakPredicates() { }

        }

        /// <summary>
        /// Builds one implication per mapped variable, each guarded by equivalence of all earlier
        /// pairs.
        /// </summary>
        public class CrawfordSBP : SymBreakPredicates
        {
            ExpressionFactory EF;
            Operator IMPLIES, AND, IFF;
            public CrawfordSBP(Bijection<Variable, Variable> symmetry) 
            {
                this.symmetry = symmetry;
                EF = ExpressionFactory.GetInstance();
                IMPLIES = OperatorsFactory.GetInstance().ImpliesOp;
                AND = OperatorsFactory.GetInstance().AndOp;
                IFF = OperatorsFactory.GetInstance().IffOp;
            }
            public override List<Expr> GetSBPs()
            {
                List<Variable> symvarsV = new List<Variable>(symmetry.FwdKeys);
                // W[i] is the image of V[i], so both lists follow the bijection's key order.
                List<Variable> symvarsW = symvarsV.ConvertAll<Variable>(delegate(Variable v) { return symmetry.LookupFwd(v); });
                List<Expr> SBPs = new List<Expr>();
                for (int i = 0; i < symvarsV.Count; i++)
                    SBPs.Add(P_i(i, symvarsV, symvarsW));
                return SBPs;
            }

            /// <summary>
            /// For V=[a,b,c] and W=[b,c,a]: P_0 is a-&gt;b, P_1 is (a&lt;-&gt;b)-&gt;(b-&gt;c), P_2
            /// is ((a&lt;-&gt;b) AND (b&lt;-&gt;c))-&gt;(c-&gt;a).
            /// </summary>
            private Expr P_i(int i, List<Variable> V, List<Variable> W)
            {
                Expr t = EF.GetCompoundExpr(IMPLIES, V[i], W[i]);
                if (i == 0) return t;
                else return EF.GetCompoundExpr(IMPLIES, getPrefixEq(i, V, W), t);
            }

            /// <summary>
            /// With one prefix pair the single IFF is returned; longer prefixes become an AND of
            /// all the pairs.
            /// </summary>
            private Expr getPrefixEq(int limit, List<Variable> V, List<Variable> W)
            {
                List<Expr> eqs = new List<Expr>();
                for (int i = 0; i < limit; i++)
                    eqs.Add(EF.GetCompoundExpr(IFF, V[i], W[i]));
                if (eqs.Count == 1)
                    return eqs[0];
                else
                    return EF.GetCompoundExpr(AND, eqs);
            }
        }
        /// <summary>
        /// Adds to the prefix-guarded implications an extra rule for guard variables.
        /// </summary>
        public class DisjointSBP : SymBreakPredicates
        {
            ExpressionFactory EF;
            Operator IMPLIES, NOT;
            public DisjointSBP(Bijection<Variable, Variable> symmetry)
            {
                this.symmetry = symmetry;
                EF = ExpressionFactory.GetInstance();
                IMPLIES = OperatorsFactory.GetInstance().ImpliesOp;
                NOT = OperatorsFactory.GetInstance().NegOp;
            }
            public override List<Expr> GetSBPs()
            {
                List<Variable> symvarsV = new List<Variable>(symmetry.FwdKeys);
                // Starts from the full prefix-guarded list, so DisjointSBP's result always
                // contains it.
                List<Expr> SBPs = new CrawfordSBP(symmetry).GetSBPs();
                // For each guard variable v it adds v -> NOT(image of v), so a guard and its image
                // cannot both hold.
                foreach (Variable v in symvarsV)
                    if (VarCreed[v] == UnknownCreed.Guard)
                        SBPs.Add(EF.GetCompoundExpr(IMPLIES, v, EF.GetCompoundExpr(NOT, symmetry.LookupFwd(v))));
                return SBPs;
            }
        }
        #endregion

        #region "SYM DETECTORS"

        /// <summary>
        /// Proposes one permutation that swaps two nodes of each color and accepts it only if it
        /// maps the graph onto itself.
        /// </summary>
        public class CyclicShiftSymmetryDetector : SymDetector
        {
            public CyclicShiftSymmetryDetector(TopologyMap<SymBreak.SymNode, SymBreak.SymEdge> graph)
            {
                Graph = graph;
            }

            public override List<Bijection<SymBreak.SymNode, SymBreak.SymNode>> Symmetries()
            {
                List<Bijection<SymBreak.SymNode, SymBreak.SymNode>> symmetries = new List<Bijection<SymBreak.SymNode, SymBreak.SymNode>>();

                Dictionary<SymBreak.Color, Set<SymBreak.SymNode>> colorBuckets = new Dictionary<SymBreak.Color, Set<SymBreak.SymNode>>();
                Dictionary<SymBreak.Color, Set<SymBreak.SymNode>> W = new Dictionary<SymBreak.Color, Set<SymBreak.SymNode>>();

                ProgramDS.Tuple<TopologyNode, SymBreak.Color, bool> node;

                // Nodes are bucketed by the color read from their Data tuple.
                foreach (SymBreak.SymNode n in Graph.Nodes)
                {
                    node = n.Data as ProgramDS.Tuple<TopologyNode,SymBreak.Color, bool>;
                    if (!colorBuckets.ContainsKey(node.Second))
                        colorBuckets.Add(node.Second, new HybridSet<SymBreak.SymNode>());
                    colorBuckets[node.Second].Add(n);
                }

                Bijection<SymBreak.SymNode, SymBreak.SymNode> symmap;
                List<SymBreak.SymNode> lst;
                foreach (SymBreak.Color c in colorBuckets.Keys)
                {
                    // A color with one node cannot be permuted within its color, so it is dropped.
                    if (colorBuckets[c].Count < 2)
                        continue;
                    // Only the first two nodes of each bucket are kept, so each cycle below is a
                    // swap of two nodes.
                    W.Add(c, new HybridSet<SymBreak.SymNode>(colorBuckets[c].ToList().GetRange(0, 2)));
                }
                colorBuckets = W;
                symmap = new Bijection<SymBreak.SymNode, SymBreak.SymNode>();
                foreach (SymBreak.Color c in colorBuckets.Keys)
                {
                    lst = colorBuckets[c].ToList();
                    // With two nodes, lst[0] maps to lst[1] and the closing step maps lst[1] back
                    // to lst[0].
                    for (int i = 0; i < lst.Count - 1; i++)
                        symmap.Add(lst[i], lst[i + 1]);
                    symmap.Add(lst[lst.Count - 1],lst[0]);
                }
                // All color swaps form one combined permutation; at most one symmetry is returned,
                // and an empty list if the check fails.
                if (this.valid(symmap))
                    symmetries.Add(symmap);
                else
                    Console.WriteLine("Cycle shift is not a valid symmetry");
                return symmetries;
            }

            /// <summary>
            /// Renames the graph with the permutation and compares the node count, the edge count
            /// and, for each node, the set of destinations reached by its outgoing edges.
            /// </summary>
            private bool valid(Bijection<SymBreak.SymNode, SymBreak.SymNode> permutation)
            {
                // Nodes not in the permutation keep their identity in the copy.
                TopologyMap<SymBreak.SymNode, SymBreak.SymEdge> copy = getCopy(Graph, permutation);

                if (Graph.NumberOfEdges != copy.NumberOfEdges || Graph.NumberOfNodes != copy.NumberOfNodes)
                    return false;
                else
                {
                    Set<INode> Gi, Ci;
                    foreach (SymBreak.SymNode n in Graph.Nodes)
                    {
                        // Lookup in the copy uses node equality, since copied nodes equal their
                        // originals; weights are not compared here.
                        Gi = new HybridSet<INode>(Graph.getOutgoingEdges(n).ConvertAll<INode>(delegate(IEdge e) { return e.Dst; }));
                        Ci = new HybridSet<INode>(copy.getOutgoingEdges(n).ConvertAll<INode>(delegate(IEdge e) { return e.Dst; }));
                        if (!Gi.Equals(Ci)) return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Builds a new graph with each node replaced by its image under the renaming map, or
            /// by a copy of itself, and re-adds every edge with its weight.
            /// </summary>
            public TopologyMap<SymBreak.SymNode, SymBreak.SymEdge> getCopy(TopologyMap<SymBreak.SymNode, SymBreak.SymEdge> graph, Bijection<SymBreak.SymNode, SymBreak.SymNode> renamingMap)
            {
                TopologyMap<SymBreak.SymNode, SymBreak.SymEdge> copy = new TopologyMap<SymBreak.SymNode, SymBreak.SymEdge>();
                // copy over the nodes;
                Dictionary<INode, INode> tempRenaming = new Dictionary<INode, INode>();
                INode n;
                foreach (INode en in graph.Nodes)
                {
                    // The renaming map is keyed by SymNode, so each node is cast before the
                    // lookup.
                    if (renamingMap.ContainsFwdKey(en as SymBreak.SymNode))
                        n = renamingMap.LookupFwd(en as SymBreak.SymNode).getCopy();
                    else
                        n = en.getCopy();
                    // tempRenaming links each original node to its new node so edges can be
                    // redirected.
                    tempRenaming.Add(en, n);
                    copy.addNode(n);
                }
                // copy over the edges;
                foreach (IEdge e in graph.Edges)
                {
                    // Each edge keeps its weight and only its endpoints are renamed.
                    copy.addEdge(tempRenaming[e.Src], tempRenaming[e.Dst], e.Weight);
                }
                return copy;
            }
        }
        /// <summary>
        /// Keeps the graph passed in, like the cyclic-shift detector; getInstance never creates
        /// this type.
        /// </summary>
        public class Saucy2SymmetryDetector : SymDetector
        {
            public Saucy2SymmetryDetector(TopologyMap<SymBreak.SymNode, SymBreak.SymEdge> graph)
            {
                Graph = graph;
            }

            public override List<Bijection<SymBreak.SymNode, SymBreak.SymNode>> Symmetries()
            {
                throw new NotSupportedException();
            }
        }
        #endregion
    }
}
