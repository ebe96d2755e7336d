namespace BELRETIX.Belrifen.ProgramDS
{
    /// <summary>
    /// A memory location that can be assigned to: the left side of an assignment, the output of a call.
    /// </summary>
    public interface ILValue
    {
    }
}
