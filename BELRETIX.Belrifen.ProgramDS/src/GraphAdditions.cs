using System;

namespace BELRETIX.Belrifen.ProgramDS
{
	#region GraphNode
	//A basic node for use with Graphs to avoid the scary casting
	//If a Node implementation mixs-in the INode interface and a visitor interface we need
	//not wrap it!
	public class GraphNode : INode{
		
		private Object data;
		
		public bool IsKnown
		{
			get { return false; }
		}
		
		public int PrgLoc
		{
			get { return (-1); }
		}
		
		public Object Data
		{
			get { return data; }
		}

		public GraphNode(Object data)
		{
			this.data=data;
		}

		public INode getCopy()
		{
			// The copy wraps the same data object, so it compares equal to the original.
			return new GraphNode(data);
		}

		public override bool Equals(Object obj)
		{
			if(obj==null || GetType()!=obj.GetType())
				return false;
			return data.Equals((obj as GraphNode).data);
		}

		public override int GetHashCode()
		{
			return data.GetHashCode();
		}

		public override string ToString()
		{
			return data.ToString();
		}
	} 
	#endregion
	//To allow graphs to be built from the unweighted (or optionally weighted graphs, for contraction hierarchies)
	#region GraphEdge
	public class GraphEdge : IEdge
	{

		private int weight;
		private INode src, dst;
		public int Weight
		{
			get { return weight; }
			set { weight=value; }
		}

		public INode Src
		{
			get { return src; }
			set { src=value; }
		}

		public INode Dst
		{
			get { return dst; }
			set { dst=value; }
		}	
		
		public GraphEdge()
		{
		}
		
		public override bool Equals(object obj)
		{
			if(obj==null || this.GetType() != obj.GetType())
				return false;
			GraphEdge e=obj as GraphEdge;
			// The ends are compared by reference, not with INode.Equals. Edges between equal but
			// distinct node objects therefore differ.
			return (Src==e.Src && Dst==e.Dst && Weight==e.Weight);
		}

		public override int GetHashCode()
		{
			return Src.GetHashCode()^Dst.GetHashCode()^Weight.GetHashCode();
		}
	}
	#endregion
	
}
