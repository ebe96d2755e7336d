/*
 * Contract for a weighted directed edge joining two nodes; all three members are settable.
 */
namespace BELRETIX.Belrifen.ProgramDS
{
    public interface IEdge
    {
        int Weight { get; set; }
        INode Src { get; set; }
        INode Dst { get; set; }
    }
}
