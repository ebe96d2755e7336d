/*
 * Finds strongly connected components (SCCs) of the graph in Topology and uses them to collect
 * loop headers. TarjanSCC walks depth-first from a start node and emits each component as a
 * subgraph of Topology. GetAllHeaders runs that walk and passes every component to findHeaders. A
 * header is a component node with a predecessor outside the component. For each component with
 * more than one node, findHeaders copies it, cuts the edges entering its first header and starts a
 * new GenerateSCC on the copy, which finds the headers of nested loops. Only nodes reachable from
 * the start node are visited.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BELRETIX.Belrifen.ProgramDS
{
    public class GenerateSCC<N, E> where N : class, INode where E : class, IEdge, new()
    {
        /// <summary>
        /// Graph searched by this instance; in nested instances it is a reduced copy of one
        /// component.
        /// </summary>
        private TopologyMap<N, E> Topology;

        public GenerateSCC(TopologyMap<N, E> topo)
        {
            Topology = topo;
        }

        #region "Tarjan SCC"
        /// <summary>
        /// indexDict keeps discovery order and lowlinkDict the smallest index reachable while still
        /// on S. Trace for a→b, b→a, b→c from a: a=0, b=1, c=2; c closes {c}; b sees a on the
        /// stack, so low(b)=0; a closes with low 0 and pops {b,a}.
        /// </summary>
        private void TarjanSCC(INode v, ref int index, ref Stack<INode> S,
            ref Dictionary<INode, int> indexDict, ref Dictionary<INode, int> lowlinkDict, ref List<TopologyMap<N, E>> SCCs)
        {
            indexDict.Add(v, index);
            lowlinkDict.Add(v, index);
            index++;
            S.Push(v);

            List<INode> successorsV = Topology.getSuccessors(v, true);
            foreach (INode w in successorsV)
            {
                if (!indexDict.ContainsKey(w))
                {
                    // Each unvisited successor gets its own result list, which is appended to SCCs
                    // after the recursion returns.
                    List<TopologyMap<N, E>> newSCCs = new List<TopologyMap<N, E>>();
                    TarjanSCC(w, ref index, ref S, ref indexDict, ref lowlinkDict, ref newSCCs);
                    if (newSCCs.Count != 0) SCCs.AddRange(newSCCs);

                    int newVLowLink = lowlinkDict[v];
                    // Remove then Add replaces v's lowlink with the smaller of its own and w's.
                    lowlinkDict.Remove(v);
                    lowlinkDict.Add(v, Math.Min(newVLowLink, lowlinkDict[w]));
                }
                else if (S.Contains(w))
                {
                    // on-Stack
                    int newVLowLink = lowlinkDict[v];
                    // w is still on the stack, so it belongs to a component that is not closed
                    // yet, and its discovery index bounds v's lowlink.
                    lowlinkDict.Remove(v);
                    lowlinkDict.Add(v, Math.Min(newVLowLink, indexDict[w]));
                }
            }

            // if v.ll == v.idx then we have a scc. Make and add it
            if (lowlinkDict[v] == indexDict[v])
            {
                // v is the root of its component, so every node above it on the stack, and v
                // itself, forms that component.
                List<INode> sccNodes = new List<INode>();
                INode topOfStack;
                do
                {
                    topOfStack = S.Pop();
                    sccNodes.Add(topOfStack);
                } while (topOfStack != v);
                SCCs.Add(Topology.getSubgraph(sccNodes));
            }
        }

        /// <summary>
        /// Headers come in component order, followed by those found recursively inside each
        /// component.
        /// </summary>
        internal List<INode> GetAllHeaders(INode startNode)
        {
            int index = 0;
            Stack<INode> S = new Stack<INode>();
            Dictionary<INode, int> indexDict = new Dictionary<INode, int>();
            Dictionary<INode, int> lowlinkDict = new Dictionary<INode, int>();
            List<INode> headers = new List<INode>();

            List<TopologyMap<N, E>> newScc = new List<TopologyMap<N, E>>();
            TarjanSCC(startNode, ref index, ref S, ref indexDict, ref lowlinkDict, ref newScc);
            if (newScc.Count != 0)
            {
                foreach (TopologyMap<N, E> scc in newScc)
                    findHeaders(ref headers, scc);
            }

            return headers;
        }

        /// <summary>
        /// Components with a single node are skipped, even if they have a self-loop.
        /// </summary>
        private void findHeaders(ref List<INode> headers, TopologyMap<N, E> scc)
        {
            if (scc.NumberOfNodes > 1)
            {
                // Headers are judged against this instance's whole Topology, not only against the
                // component.
                List<INode> headersInSCC = GetHeadersInSCC(scc, Topology);
                headers.AddRange(headersInSCC);
                if (headersInSCC.Count > 0)
                {
                    TopologyMap<N, E> subgraph = scc.getCopy();
                    INode firstHeader = headersInSCC[0];
                    // Reversed outgoing edges of the header stand for original edges that enter
                    // it.
                    List<IEdge> loopEdgesOfHeader = 
                        subgraph.getEdgeReversedMap().getOutgoingEdges(firstHeader);
                    foreach (IEdge edge in loopEdgesOfHeader)
                    {
                        // Src and Dst are swapped back, so the removed edge has the original
                        // direction and weight.
                        E edgeCopy = new E();
                        edgeCopy.Src = edge.Dst;
                        edgeCopy.Dst = edge.Src;
                        edgeCopy.Weight = edge.Weight;
                        subgraph.removeEdge(edgeCopy);
                    }

                    // With the edges into the header cut, new components in the copy are nested
                    // loops.
                    GenerateSCC<N, E> gen = new GenerateSCC<N, E>(subgraph);
                    headers.AddRange(gen.GetAllHeaders(firstHeader));
                }
            }
        }

        /// <summary>
        /// A node counts as a header if any of its predecessors, taken from the reversed graph,
        /// lies outside scc.
        /// </summary>
        private List<INode> GetHeadersInSCC(TopologyMap<N, E> scc, TopologyMap<N, E> graph)
        {
            List<INode> headersInSCC = new List<INode>();
            TopologyMap<N, E> reverseGraph = graph.getEdgeReversedMap();
            foreach (INode node in scc.Nodes)
            {
                List<INode> predecessor = reverseGraph.getSuccessors(node, true);
                List<INode> sccNodes = scc.Nodes;
                if (predecessor.Exists(p => { return !sccNodes.Contains(p); }))
                    headersInSCC.Add(node);
            }
            return headersInSCC;
        }
        #endregion
    }
}
