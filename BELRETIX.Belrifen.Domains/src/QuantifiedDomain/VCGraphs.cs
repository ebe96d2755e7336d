/*
 * Models a verification-condition program as a graph. Its nodes are either known (a negative id)
 * or unknowns (identified by program location, disjunct and conjunct offsets), and its weighted
 * edges carry a weight that indexes a constraint. VCProgram takes the constraints, the topology
 * and per-location unknown info, and at construction derives lookup tables: type and creed per
 * unknown, templates, polarity, and base predicate sets. The predicate sets are split by polarity
 * and by whether a predicate mentions forall-bound variables. CandidateSolution pairs a predicate
 * set per unknown node with per-VC satisfied and can-weaken flags. U splits unknown nodes into
 * disjoint positive and negative sets taken from a heap domain element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;
using static BELRETIX.Belrifen.ProgramDS.Utils;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// Immutable interface for the topology nodes
    /// </summary>
    public class TopologyNode : INode
    {
        private object data;
        /// <summary>
        /// Holds the negative id for a known node and the program location for an unknown, so its
        /// sign alone decides which kind a node is.
        /// </summary>
        private int prgPt;
        private int disjID;
        private int cnjID;

        public int PrgLoc { get { return prgPt; } }

        public int DisjID { get { return disjID; } }

        public int CnjID { get { return cnjID; } }

        /// <summary>
        /// For example, a node built with id -3 is known and prints as "K-3", while one at location
        /// 0 is unknown.
        /// </summary>
        public bool IsKnown { get { return prgPt < 0; } }

        public object Data { get { return this.data; } }

        public TopologyNode(int knownID)
        {
            Debug.Assert(knownID < 0);
            this.prgPt = knownID;
            this.disjID = -1;
            this.cnjID = -1;
            this.data = null;
        }

        /// <summary>
        /// Unknown nodes must have a non-negative location, otherwise IsKnown would misclassify
        /// them; data stays at its default of null.
        /// </summary>
        public TopologyNode(int unknownPrgLoc, int unknownDisjLoc, int unknownCnjLoc)
        {
            Debug.Assert(unknownPrgLoc >= 0);
            // I manually made the data structure immutable
            this.prgPt = unknownPrgLoc;
            this.disjID = unknownDisjLoc;
            this.cnjID = unknownCnjLoc;
        }

        /// <summary>
        /// Copies the three offsets of the conjunct, so the result compares equal to that conjunct
        /// under Equals(UnknownConjunct).
        /// </summary>
        public TopologyNode(UnknownConjunct uc)
        {
            this.prgPt = uc.ProgramLocationOffset;
            this.disjID = uc.DisjunctLocationOffset;
            this.cnjID = uc.ConjunctLocationOffset;
        }

        /// <summary>
        /// Rebuilds through the constructor matching the node kind, so a known copy gets -1 for
        /// both disjunct and conjunct ids like the original.
        /// </summary>
        public INode getCopy()
        {
            if (this.IsKnown)
                return new TopologyNode(this.prgPt);
            else
                return new TopologyNode(this.prgPt, this.disjID, this.cnjID);
        }

        public bool Equals(UnknownConjunct node)
        {
            return prgPt == node.ProgramLocationOffset &&
                disjID == node.DisjunctLocationOffset &&
                cnjID == node.ConjunctLocationOffset;
        }

        /// <summary>
        /// All three ids must match; known nodes always carry -1 for disjunct and conjunct, so two
        /// known nodes are equal exactly when their ids are.
        /// </summary>
        public bool Equals(TopologyNode other)
        {
            return prgPt == other.prgPt &&
                disjID == other.disjID &&
                cnjID == other.cnjID;
        }

        /// <summary>
        /// Any non-null argument that is neither a node nor an unknown conjunct raises an exception
        /// rather than returning false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (obj is TopologyNode)
                return this.Equals(obj as TopologyNode);

            if (obj is UnknownConjunct)
                return this.Equals(obj as UnknownConjunct);

            throw new Exception("Cannot compare");
        }

        /// <summary>
        /// XOR of the three ids keeps equal nodes at equal hashes; permuted ids collide, e.g.
        /// (1,2,3) and (2,1,3) both hash to 0 since ints hash to themselves.
        /// </summary>
        public override int GetHashCode()
        {
            return prgPt.GetHashCode() ^ disjID.GetHashCode() ^ cnjID.GetHashCode();
        }

        /// <summary>
        /// Known nodes print as "K" plus the id; unknowns print as "U" plus location, disjunct and
        /// conjunct, e.g. "U4,0,1".
        /// </summary>
        public override string ToString()
        {
            if (IsKnown)
                return "K" + prgPt;
            else
                return "U" + prgPt + "," + disjID + "," + cnjID;
        }
    }

    /// <summary>
    /// A mutable edge whose Weight serves as the index of a constraint; VCProgram rejects
    /// topologies with a weight at or beyond the constraint count.
    /// </summary>
    public class TopologyEdge : IEdge
    {
        private INode srcNode;
        private INode dstNode;
        private int weight;

        public INode Src { get { return this.srcNode; } set { srcNode = value; } }

        public INode Dst { get { return this.dstNode; } set { dstNode = value; } }

        public int Weight { get { return this.weight; } set { weight = value; } }

        public TopologyEdge() { }

        public override string ToString()
        {
            return Src + "->" + Dst + "{" + Weight + "}";
        }

        /// <summary>
        /// Edges are equal when both endpoints and the weight match; comparing against a non-null
        /// non-edge throws.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is TopologyEdge))
                throw new Exception("Invalid comparison");

            TopologyEdge other = obj as TopologyEdge;
            return this.Src.Equals(other.Src) && this.Dst.Equals(other.Dst) && this.Weight == other.Weight;
        }

        public override int GetHashCode()
        {
            // Weights the parts by position, e.g. Src hash 1, Dst hash 2, weight 3 give 1 + 20 +
            // 300 = 321.
            return (this.Src.GetHashCode() + 10 * this.Dst.GetHashCode() + 100 * this.Weight).GetHashCode();
        }
    }

    /// <summary>
    /// This models an entire verification condition program as a graph
    /// </summary>
    public class VCProgram
    {
        private Map<TopologyNode, Set<IAbstractElement>> _ExpectedSolutions;
        private Map<TopologyNode, Set<IAbstractElement>> _NegBasePredicates;
        private Map<TopologyNode, Set<IAbstractElement>> _PosBasePredicates;
        private TopologyMap<TopologyNode, TopologyEdge> _Topology;
        private TopologyMap<TopologyNode, TopologyEdge> _RevTopology;
        private List<ProgramConstraint> _Constraints;
        private List<INode> _Nodes;
        private List<INode> _KnownNodes;
        /// <summary>
        /// Keyed by edge number, each entry pairs two lists of nodes; the constructor checks every
        /// key is below the constraint count.
        /// </summary>
        private Dictionary<int, Pair<List<TopologyNode>, List<TopologyNode>>> _EdgeActualNodes;
        /// <summary>
        /// Lists, for each program location, the unknown nodes there in the order their templates
        /// were given.
        /// </summary>
        private Dictionary<int, List<TopologyNode>> _UnknownsAtPrgLoc;
        private Dictionary<int, CompositeDomain> _InvariantTemplates;
        private Dictionary<TopologyNode, Polarity> _UnknownPolarity;
        private Dictionary<TopologyNode, CDomElem> _UnknownTemplate;
        private Dictionary<TopologyNode, UnknownType> _UnknownTypes;
        private Dictionary<TopologyNode, UnknownCreed> _UnknownCreeds;

        /// <summary>
        /// Meta info about the program
        /// </summary>
        private string _BenchmarkName;

        /// <summary>
        /// Map from nodes to their expected solutions
        /// </summary>
        /// <returns></returns>
        public Map<TopologyNode, Set<IAbstractElement>> ExpectedSolutions
        {
            get { return this._ExpectedSolutions; }
        }

        public Map<TopologyNode, Set<IAbstractElement>> NegBasePredicates
        {
            get { return this._NegBasePredicates; }
        }

        public Map<TopologyNode, Set<IAbstractElement>> PosBasePredicates
        {
            get { return this._PosBasePredicates; }
        }

        /// <summary>
        /// Returns the entire program topology
        /// </summary>
        /// <returns></returns>
        public TopologyMap<TopologyNode, TopologyEdge> Topology
        {
            get { return this._Topology; }
        }

        public TopologyMap<TopologyNode, TopologyEdge> RevTopology
        {
            get { return this._RevTopology; }
        }

        /// <summary>
        /// Returns an association of constraint numbers to the constraints themselves
        /// </summary>
        /// <returns></returns>
        public List<ProgramConstraint> Constraints
        {
            get { return this._Constraints; }
        }

        public List<INode> Nodes { get { return this._Nodes; } }

        public List<INode> KnownNodes { get { return this._KnownNodes; } }

        /// <summary>
        /// Returns a mapping of edge numbers to the nodes in them
        /// </summary>
        /// <returns></returns>
        public Dictionary<int, Pair<List<TopologyNode>, List<TopologyNode>>> EdgeActualNodes
        {
            get { return this._EdgeActualNodes; }
        }

        /// <summary>
        /// Returns a mapping of program locations to the nodes at those locations
        /// </summary>
        /// <returns></returns>
        public Dictionary<int, List<TopologyNode>> UnknownsAtPrgLoc
        {
            get { return this._UnknownsAtPrgLoc; }
        }

        public Dictionary<TopologyNode, Polarity> UnknownPolarity
        {
            get { return this._UnknownPolarity; }
        }

        public Dictionary<TopologyNode, CDomElem> UnknownTemplate
        {
            get { return this._UnknownTemplate; }
        }

        public Dictionary<TopologyNode, UnknownType> UnknownType
        {
            get { return this._UnknownTypes; }
        }

        public Dictionary<TopologyNode, UnknownCreed> UnknownCreed
        {
            get { return this._UnknownCreeds; }
        }

        public Dictionary<int, CompositeDomain> InvariantTemplates
        {
            get { return this._InvariantTemplates; }
        }

        public string BenchmarkName
        {
            get { return this._BenchmarkName; }
        }

        /// <summary>
        /// Derives all per-unknown tables from unknownsAtPrgLoc and then checks that edge weights
        /// and edge-node keys refer to existing constraints, throwing otherwise.
        /// </summary>
        public VCProgram(string benchmark, List<ProgramConstraint> cnstr, Dictionary<int, Pair<List<TopologyNode>, List<TopologyNode>>> edgeNodes, Dictionary<int, UnknownInfo> unknownsAtPrgLoc, TopologyMap<TopologyNode, TopologyEdge> topoMap, List<IAbstractElement> predicates, Dictionary<TopologyNode, List<Variable>> forallBinders, Dictionary<TopologyNode, Set<IAbstractElement>> expectedSolutions)
        {
            this._BenchmarkName = benchmark;
            this._Constraints = cnstr;
            this._Topology = topoMap;
            this._Nodes = topoMap.Nodes;
            this._KnownNodes = topoMap.Nodes.FindAll(n => n.IsKnown);

            // Each unknown node must appear in only one template across all locations, since the
            // helpers below use Dictionary.Add, which throws on a duplicate key.
            GetUnknownTypes(unknownsAtPrgLoc, out _UnknownTypes, out _UnknownCreeds);
            SplitIntoLocAndPolarity(unknownsAtPrgLoc, out this._InvariantTemplates, out this._UnknownsAtPrgLoc, out this._UnknownPolarity, out this._UnknownTemplate);
            // Must run after SplitIntoLocAndPolarity because it reads the polarity table that call
            // fills in.
            SplitPredicatesByPolarity(this._UnknownPolarity, predicates, forallBinders, unknownsAtPrgLoc, out this._PosBasePredicates, out this._NegBasePredicates);

            this._RevTopology = topoMap.getEdgeReversedMap();
            this._EdgeActualNodes = edgeNodes;
            // A null expected-solution table stays null; otherwise it is wrapped in a new Map.
            this._ExpectedSolutions = expectedSolutions == null ? null : new Map<TopologyNode, Set<IAbstractElement>>(expectedSolutions);

            // back to the sanity checks
            // any edge which has an index not mapping to a real constraint is bad
            if (!topoMap.EdgeWeights.TrueForAll(weight => weight < cnstr.Count))
                throw new Exception("There is some edge indexed by a non-existant constraint.");

            // Edge-node keys are constraint numbers too, so they face the same upper-bound check
            // as the edge weights.
            if (!new List<int>(edgeNodes.Keys).TrueForAll(w => w < cnstr.Count))
                throw new Exception("Dictionary is not sane for the same reason as above.");
        }

        /// <summary>
        /// Gives every template node at a location the type and creed recorded for that location.
        /// </summary>
        private void GetUnknownTypes(Dictionary<int, UnknownInfo> unknownsAtPrgLoc, out Dictionary<TopologyNode, UnknownType> types, out Dictionary<TopologyNode, UnknownCreed> creeds)
        {
            types = new Dictionary<TopologyNode, UnknownType>();
            creeds = new Dictionary<TopologyNode, UnknownCreed>();
            foreach (var uloc in unknownsAtPrgLoc.Values)
            {
                foreach (var template in uloc.Templates)
                {
                    types.Add(template.n, uloc.Type);
                    creeds.Add(template.n, uloc.Creed);
                }
            }
        }

        /// <summary>
        /// Transforms a specification of unknownsAtPrgLoc to a polarized one
        /// </summary>
        /// <param name="unknownsAtPrgLoc"></param>
        /// <param name="unknownPolarity"></param>
        /// <returns></returns>
        private void SplitIntoLocAndPolarity(Dictionary<int, UnknownInfo> unknownsAtPrgLoc, out Dictionary<int, CompositeDomain> invs, out Dictionary<int, List<TopologyNode>> locs, out Dictionary<TopologyNode, Polarity> pols, out Dictionary<TopologyNode, CDomElem> templ)
        {
            // Fills four tables in one pass: invariant template per location, node list per
            // location, and polarity and template per node.
            invs = new Dictionary<int, CompositeDomain>();
            locs = new Dictionary<int, List<TopologyNode>>();
            pols = new Dictionary<TopologyNode, Polarity>();
            templ = new Dictionary<TopologyNode, CDomElem>();
            foreach (int prg in unknownsAtPrgLoc.Keys)
            {
                invs[prg] = unknownsAtPrgLoc[prg].InvariantTemplate;

                locs[prg] = new List<TopologyNode>();
                foreach (var template in unknownsAtPrgLoc[prg].Templates)
                {
                    locs[prg].Add(template.n);
                    pols.Add(template.n, template.p);
                    templ.Add(template.n, template.t);
                }
            }
        }

        /// <summary>
        /// Div a collection of predicates and stuff them in their proper places  according to polarity.
        /// </summary>
        /// <param name="binders">The LHS stuff that binds</param>
        /// <param name="pol"></param>
        /// <param name="preds"></param>
        /// <param name="PosPreds"></param>
        /// <param name="NegPreds"></param>
        private void SplitPredicatesByPolarity(Dictionary<TopologyNode, Polarity> pol, List<IAbstractElement> preds, Dictionary<TopologyNode, List<Variable>> binders, Dictionary<int, UnknownInfo> restrictions, out Map<TopologyNode, Set<IAbstractElement>> PosPreds, out Map<TopologyNode, Set<IAbstractElement>> NegPreds)
        {
            // Predicates that mention forall-bound variables go only to the binder nodes; the rest
            // go to every unknown without binders whose restriction matches.
            NegPreds = new Map<TopologyNode, Set<IAbstractElement>>();
            PosPreds = new Map<TopologyNode, Set<IAbstractElement>>();

            // Every unknown starts with an empty set in exactly one map, and any polarity other
            // than Negative counts as positive.
            foreach (var n in pol.Keys)
            {
                if (pol[n] == Polarity.Negative)
                    NegPreds.Add(n, new HybridSet<IAbstractElement>());
                else
                    PosPreds.Add(n, new HybridSet<IAbstractElement>());
            }

            var allBinders = new List<TopologyNode>(binders.Keys);
            // postBinders collects the unknowns that bind no forall variables; only these receive
            // predicates free of bound variables.
            var postBinders = new List<TopologyNode>();

            foreach (var n in pol.Keys)
            {
                if (!allBinders.Contains(n)) postBinders.Add(n);
            }

            foreach (var p in preds)
            {
                bool outsideForall = true;
                foreach (var b in allBinders)
                {
                    var regexp = getRegexpFor(b, restrictions);
                    // A predicate sharing any variable with a binder's bound variables is added to
                    // that binder's set in NegPreds when its text matches the binder's
                    // restriction.
                    if (ListUtils.ListIntersect(p.GetVariables(), binders[b]).Count > 0)
                    {
                        if (predSatisfiesRegexp(p, regexp))
                            NegPreds[b].Add(p);
                        // Set even when the restriction rejects the predicate, so a predicate
                        // touching bound variables never reaches the unbound unknowns.
                        outsideForall = false;
                    }
                }
                // The polarity map that holds the node decides where a bound-free predicate goes,
                // since each node was placed in exactly one map earlier.
                if (outsideForall)
                {
                    foreach (var n in postBinders) //add to everything
                    {
                        var regexp = getRegexpFor(n, restrictions);
                        if (predSatisfiesRegexp(p, regexp))
                            if (PosPreds.ContainsKey(n)) PosPreds[n].Add(p);
                            else NegPreds[n].Add(p);
                    }
                }
            }
        }

        /// <summary>
        /// Tests the predicate's text, and three fixed forms get special handling. ".*" accepts
        /// everything, "!_hole_" rejects text containing _hole_, and "!_hole_ &amp;&amp; !_index_"
        /// rejects text containing either. Any other pattern is matched anywhere in the text.
        /// </summary>
        private bool predSatisfiesRegexp(IAbstractElement pred, string regexp)
        {
            if (regexp.Equals(".*"))
                return true;
            else if (regexp.Equals("!_hole_"))
                return !new Regex("_hole_").Match(pred.ToString()).Success;
            else if (regexp.Equals("!_hole_ && !_index_"))
                return !new Regex("(_hole_|_index_)").Match(pred.ToString()).Success;
            else if (regexp.Contains("_index_"))
            {
                // Inserts ".*" right after the first "_index_", e.g. "a_index_b" becomes
                // "a_index_.*b", so any text may follow the marker.
                string reg = regexp.Insert(regexp.IndexOf("_index_") + "_index_".Length, ".*");
                return new Regex(reg).Match(pred.ToString()).Success;
            }
            return new Regex(regexp).Match(pred.ToString()).Success;
        }

        /// <summary>
        /// Searches every template at every location for the node; it throws if two templates match
        /// and returns null if none does.
        /// </summary>
        private string getRegexpFor(TopologyNode n, Dictionary<int,UnknownInfo> restrictions)
        {
            string toRet = null;
            foreach(int prgPt in restrictions.Keys)
            {
                foreach(var t in restrictions[prgPt].Templates)
                {
                    if (t.n.Equals(n))
                        if (toRet == null) toRet = t.regexp;
                        else throw new Exception("Found two matches");
                }
            }
            return toRet;
        }
    }

    /// <summary>
    /// One assignment of predicate sets to unknown nodes, together with per-VC satisfied and
    /// can-weaken flags indexed by constraint number.
    /// </summary>
    public class CandidateSolution
    {
        private readonly Map<TopologyNode, Set<IAbstractElement>> NodePredicates;
        private Boolean[] VCSatisfied;
        private Boolean[] VCCanWeaken;
        private bool tagged;

        public bool Tagged { get { return this.tagged; } set { this.tagged = value; } }

        public Map<TopologyNode, Set<IAbstractElement>> Map { get { return this.NodePredicates; } }

        /// <summary>
        /// True only when every flag is set, so a candidate built for zero VCs counts as satisfied.
        /// </summary>
        public bool Satisfied
        {
            get
            {
                for (int i = 0; i < VCSatisfied.Length; i++)
                    if (!VCSatisfied[i]) return false;
                return true;
            }
        }

        /// <summary>
        /// Bool arrays start false, so a new candidate has every VC unsatisfied and none weakenable
        /// until the setters mark them.
        /// </summary>
        public CandidateSolution(int numVCs)
        {
            this.NodePredicates = new Map<TopologyNode, Set<IAbstractElement>>();
            VCSatisfied = new Boolean[numVCs];
            VCCanWeaken = new Boolean[numVCs];
            for (int i = 0; i < numVCs; i++) VCCanWeaken[i] = false;
            tagged = false;
        }

        /// <summary>
        /// Copies the flag arrays element by element, so flag changes on a clone leave the source
        /// untouched.
        /// </summary>
        private CandidateSolution(Map<TopologyNode, Set<IAbstractElement>> initMap, Boolean[] initVCSat, Boolean[] canWeaken, bool tagged)
        {
            this.NodePredicates = new Map<TopologyNode, Set<IAbstractElement>>(initMap);
            VCSatisfied = new Boolean[initVCSat.Length];
            VCCanWeaken = new Boolean[canWeaken.Length];
            initVCSat.CopyTo(VCSatisfied, 0);
            canWeaken.CopyTo(VCCanWeaken, 0);
            this.tagged = tagged;
        }

        /// <summary>
        /// Only unknown nodes may be assigned; a known node raises an exception.
        /// </summary>
        public void addMap(TopologyNode node, Set<IAbstractElement> preds)
        {
            if (node.IsKnown)
                throw new Exception("Attempt to assign known predicates");
            this.NodePredicates.Add(node, preds);
        }

        public void addMapAll(Map<TopologyNode, Set<IAbstractElement>> map)
        {
            foreach (TopologyNode node in map.Keys)
                addMap(node, map[node]);
        }

        public void removeMap(TopologyNode node)
        {
            if (node.IsKnown)
                throw new Exception("Attempt to remove known predicates");
            this.NodePredicates.Remove(node);
        }

        /// <summary>
        /// Captures the entries for the given nodes before removing them; a known node in the list
        /// throws during removal.
        /// </summary>
        public Map<TopologyNode, Set<IAbstractElement>> removeMapAll(List<TopologyNode> nodes)
        {
            var toRet = NodePredicates.RestrictDomain(nodes);
            nodes.ForEach(removeMap);
            return toRet;
        }

        public void setVCCanWeaken(int i)
        {
            VCCanWeaken[i] = true;
        }

        public void setVCSat(int i, bool sat)
        {
            VCSatisfied[i] = sat;
        }

        public bool getVCSat(int i)
        {
            return VCSatisfied[i];
        }

        /// <summary>
        /// Hashing and equality look only at the node-to-predicate map, so candidates differing
        /// just in VC flags or tag are equal.
        /// </summary>
        public override int GetHashCode()
        {
            return this.NodePredicates.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is CandidateSolution))
                return false;
            CandidateSolution other = obj as CandidateSolution;
            return this.NodePredicates.Equals(other.NodePredicates);
        }

        /// <summary>
        /// Returns the lowest VC index that is unsatisfied and marked weakenable, or -1 when there
        /// is none. For example, satisfied [T,F,F] with can-weaken [F,F,T] yields 2.
        /// </summary>
        public int getUnsatVC()
        {
            for (int i = 0; i < VCSatisfied.Length; i++)
                if (!VCSatisfied[i] && VCCanWeaken[i])
                    return i;
            return -1;
        }

        public CandidateSolution Clone()
        {
            return new CandidateSolution(this.NodePredicates, this.VCSatisfied, this.VCCanWeaken, this.tagged);
        }

        public Map<TopologyNode, Set<IAbstractElement>> GetMapAll(Set<TopologyNode> restrict)
        {
            return this.NodePredicates.RestrictDomain(restrict);
        }

        public override string ToString()
        {
            // Prints the node map, then " && ", then the satisfied flags separated by commas.
            return GenericUtils.DictionaryToStr(this.NodePredicates, "; ") + " && " + ListUtils.GenericListToStr((from b in VCSatisfied select b).ToList(), ",") + "))";
        }
    }

    public class U
    {
        /// <summary>
        /// Positive and negative unknown nodes, kept disjoint by every constructor and by the union
        /// operator.
        /// </summary>
        Set<TopologyNode> U_p;
        Set<TopologyNode> U_n;

        /// <summary>
        /// Constructor that arbitrates candidates for U_p U_n partition from a given Heap domain element
        /// </summary>
        /// <param name="el">The Heap domain element</param>
        public U(LIAHeapDom el)
        {
            // For unquantified and quantified facts, an unknown on the F side goes to the positive
            // set and one on the G side to the negative set. Predicated facts place each unknown
            // by their own polarity table.
            this.U_p = new HybridSet<TopologyNode>();
            this.U_n = new HybridSet<TopologyNode>();
            var AllFacts = el.AllFacts;

            foreach (var f in AllFacts.Unquantified)
            {
                if (f.F.Unknown != null) this.U_p.Add(new TopologyNode(f.F.Unknown));
                if (f.G.Unknown != null) this.U_n.Add(new TopologyNode(f.G.Unknown));
            }

            foreach (var qf in AllFacts.Quantified)
            {
                if (qf.F.Unknown != null) this.U_p.Add(new TopologyNode(qf.F.Unknown));
                if (qf.G.Unknown != null) this.U_n.Add(new TopologyNode(qf.G.Unknown));
            }

            foreach (var pf in AllFacts.Predicated)
            {
                foreach (var u in pf.Unknowns)
                {
                    if (pf.Polarity[u] == Polarity.Negative)
                        this.U_n.Add(new TopologyNode(u));
                    else
                        this.U_p.Add(new TopologyNode(u));
                }
            }
            // A node that landed on both sides makes the element unusable, so construction fails.
            if ((U_p & U_n).Count != 0) throw new Exception("The elements are not disjoint");
        }

        private U(Set<TopologyNode> p, Set<TopologyNode> n)
        {
            // Clones both sets so the new instance does not share them with its source.
            U_p = p.Clone() as HybridSet<TopologyNode>;
            U_n = n.Clone() as HybridSet<TopologyNode>;
        }

        /// <summary>
        /// Returns the positive set itself rather than a copy, so changes made through it affect
        /// this instance.
        /// </summary>
        public static Set<TopologyNode> operator +(U u)
        {
            return u.U_p;
        }

        public static Set<TopologyNode> operator -(U u)
        {
            return u.U_n;
        }

        public Set<TopologyNode> Nodes
        {
            // All nodes of either polarity.
            get { return +this | -this; }
        }

        /// <summary>
        /// Swaps the roles of the two sets; the private constructor clones them.
        /// </summary>
        public U Negate()
        {
            return new U(this.U_n, this.U_p);
        }

        /// <summary>
        /// Joins two partitions side by side and throws if a node is positive in one and negative
        /// in the other. For example, u1 = {A}+ {B}- and u2 = {C}+ {A}- fail because of A.
        /// </summary>
        public static U operator |(U u1, U u2)
        {
            if ((+u1 & -u2).Count != 0 || (+u2 & -u1).Count != 0) throw new Exception("The elements are not disjoint");
            return new U(+u1 | +u2, -u1 | -u2);
        }
    }
}
