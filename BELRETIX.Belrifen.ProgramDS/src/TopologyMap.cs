using System;
using System.Collections.Generic;
namespace BELRETIX.Belrifen.ProgramDS
{
	/// <summary>
	/// TopologyMap defines the topology of a directed graph by
	/// enumerating its edges and associating an integer weight
	/// with each edge.
	/// As a directed graph, each edge of a TopologyMap is characterized
	/// by being a directed from one node to another.  The weight of an
	/// edge is not to be confused with the “direction”, in the sense
	/// that a negative weight cyclic graph does not mean the nodes of
	/// the graph are unreachable, simply that some search strategies
	/// (such a Dijkstra’s algorithm) cannot reach them.
	/// A TopologyMaps can also be cyclic (have cycles).  In general
	/// it is the weights that may make algorithms for computing reachability
	/// not converge, as opposed to a cyclic graph.
	/// Edges are expressed in the map acrosss several maps that relate
	/// specific nodes with the set of neighbors that exists.
	/// </summary>
	#region TopologyMap
	public class TopologyMap<Node, Edge>
		where Node:class, INode
		where Edge:class, IEdge, new()
	{
		
		private Dictionary<INode,List<IEdge>> Adjacency;
		private List<INode> NodeIDs;
		
		//addition for extradependencies
		/* All edges will still have source -> dest for their CFG. This List though 
		 * will have the sets of nodes that must also have an edge (that does not point to them and has the 
		 * weight of the current edge from the list) point through that edge. IE:
		 * edgeS -> D implies there must also be an edge that touches the given edgeS whether or not this has yet been delineated by control flow
		 */
		private List<IEdge> EdgeSet;
		private Dictionary<IEdge, List<INode>> EdgesWithExtraUnknowns;
		//end addition

		private int NumNodes = 0;
		private int NumEdges = 0;
		
		public TopologyMap()
		{
			Adjacency = new Dictionary<INode,List<IEdge>>();
			NodeIDs = new List<INode>();
			EdgeSet = new List<IEdge>();
			EdgesWithExtraUnknowns = new Dictionary<IEdge, List<INode>>();
			NumNodes = NumEdges = 0;
		}

		public int NumberOfNodes
		{
			get { return NumNodes; }
		}

		public int NumberOfEdges
		{
			get { return NumEdges; }
		}

		public List<INode> Nodes
		{
			get { return new List<INode>(NodeIDs); }
		}

		public List<IEdge> Edges
		{
			get { return new List<IEdge>(EdgeSet); }
		}

		public List<int> EdgeWeights
		{
			get {
				List<int> weights = new List<int>();
				
				foreach(Node node in Adjacency.Keys)
				{
					foreach(Edge edge in Adjacency[node])
					{
						if(!weights.Contains(edge.Weight))
							weights.Add(edge.Weight);
					}
				}
				return weights;
			}
		}

		public TopologyMap<Node, Edge> getCopy()
		{
			TopologyMap<Node, Edge> copy=new TopologyMap<Node, Edge>();
			Dictionary<INode,INode> mapping=new Dictionary<INode,INode>();
			foreach(INode node in this.Nodes)
			{
				INode temp=node.getCopy();
				mapping.Add(node, temp);
				copy.addNode(temp);
			}
			foreach(IEdge edge in this.Edges)
				copy.addEdge(mapping[edge.Src], mapping[edge.Dst], edge.Weight);
			return copy;
		}

		public List<INode> getSuccessors(INode node, bool includeInternal)
		{
			List<INode> successors=new List<INode>();
			if(Adjacency.ContainsKey(node))
			{
				foreach(Edge successor in Adjacency[node])
					if(node!=successor.Dst || includeInternal)// for includeINternal, we also want self loops, turn off this condition
						if(!successors.Contains(successor.Dst))
							successors.Add(successor.Dst);
			}
			
			return successors;
		}

		public List<INode> getSuccessors(List<INode> nodes, bool includeInternal)
		{
			List<INode> successors=new List<INode>();
			
			foreach(Node node in nodes)
				if(Adjacency.ContainsKey(node))
				{
					foreach(Edge succ in Adjacency[node])
						if(!nodes.Contains(succ.Dst) || includeInternal) // for includeINternal, we also want self loops, turn off this condition
							if(!successors.Contains(succ.Dst))
								successors.Add(succ.Dst);
				}
			
			return successors;
		}

		public void addNode(INode node)
		{
			if(!NodeIDs.Contains(node))
			{
				NodeIDs.Add(node);
				NumNodes++;
			}
		}

		public IEdge addEdge(INode from, INode to, int weight)
		{
			Edge tEdge;
			tEdge=new Edge();
			tEdge.Src=from;
			tEdge.Dst=to;
			tEdge.Weight=weight;
			if(!Adjacency.ContainsKey(from))
				Adjacency.Add(from, new List<IEdge>());
			Adjacency[from].Add(tEdge);
			NumEdges++;
			EdgeSet.Add(tEdge);
			
			if(!NodeIDs.Contains(from))
			{
				NodeIDs.Add(from);
				NumNodes++;
			}
			if(!NodeIDs.Contains(to))
			{
				NodeIDs.Add(to);
				NumNodes++;
			}
			return tEdge;
		}

		/// <summary>
		/// Removes the given edge from the graph. Primarily used in SSA conversion, to strip out the Unknown Edges that have no meaning outside that
		/// Same conversion. Doesn't actually destroy the edge (though it can be garbage collected a skrintch)
		/// </summary>
		public void removeEdge (IEdge e)
		{
			if(this.EdgeSet.Remove(e))
				NumEdges--;
			foreach(List<IEdge> lLists in this.Adjacency.Values)
			{
				lLists.Remove(e);
			}
		}

		/// <summary>
		/// Implements the traverses relation. For an added tripel of U, E, N, the node U will be added to a list of nodes 
		/// that the Edge E must come near. 
		/// </summary>
		public void addExtraUnknownToEdge (INode n, IEdge e)
		{
			if (!EdgesWithExtraUnknowns.ContainsKey(e))
				EdgesWithExtraUnknowns.Add(e, new List<INode>());
			if(!EdgesWithExtraUnknowns[e].Contains(n))
				EdgesWithExtraUnknowns[e].Add(n);
		}

		/// <summary>
		/// This is the reverse relation to traverses, and given a node returns the list of all edges containing that value.
		/// </summary>
		public List<IEdge> getEdgesThatTraverse (INode n)
		{
			List<IEdge> ll = new List<IEdge>();

			foreach (IEdge edge in this.EdgesWithExtraUnknowns.Keys)
			{
				if (this.EdgesWithExtraUnknowns[edge].Contains(n))
					ll.Add(edge);
			}
			return ll;
		}

		public TopologyMap<Node, Edge> getEdgeReversedMap()
		{
			TopologyMap<Node, Edge> ret = new TopologyMap<Node, Edge>();
			NodeIDs.ForEach(delegate(INode n) { ret.addNode(n);});
			foreach(Node node in Adjacency.Keys)
				foreach(Edge edge in Adjacency[node])
					ret.addEdge(edge.Dst as Node, node, edge.Weight);
			return ret;
		}

		public TopologyMap<Node, Edge> getSubgraph(List<INode> subgraphNodes)
		{
			TopologyMap<Node, Edge> ret = new TopologyMap<Node, Edge>();
			subgraphNodes.ForEach(delegate(INode n) { ret.addNode(n);});
			foreach(Edge e in EdgeSet)
				if(subgraphNodes.Contains(e.Src as Node)
				   && subgraphNodes.Contains(e.Dst as Node))
					ret.addEdge(e.Src as Node, e.Dst as Node, e.Weight);
			return ret;
		}

		public List<IEdge> getOutgoingEdges(INode node)
		{ //This returns a list of references to the internal list
			
			// The list for a node that has edges is the live internal list, so changing it changes
			// the graph without updating the counts.
			if(Adjacency.ContainsKey(node))
				return Adjacency[node];
			else
				return new List<IEdge>();
		}

		public override string ToString()
		{
			string nodeString = "";
			
			string edgeString = "";
			
			string adjString = "";
			
			foreach(Node key in NodeIDs)
			{
				nodeString = nodeString + (nodeString != ""? "," :"")  + key.ToString();
			}
			
			
			foreach(Node nodeFrom in Adjacency.Keys)
			{
				adjString = "";
				
				foreach(Edge edge in Adjacency[nodeFrom])
				{
					adjString = adjString + (adjString != "" ? "," : "") + edge.Dst.ToString();
				}
				
				
				edgeString = edgeString + (edgeString != "" ? " " : "") + nodeFrom.ToString() + "->(" + adjString + ")";
			}
			return "[" + nodeString + "][" + edgeString + "]";
		}
		
	}
	#endregion
}
