/*
 * Read-only node contract: a known flag, a program location, a payload, and a copy method.
 */
namespace BELRETIX.Belrifen.ProgramDS
{
    public interface INode
    {
        bool  IsKnown{ get; }
        int PrgLoc{ get; }
        object Data { get; }

        INode getCopy();
    }
}
