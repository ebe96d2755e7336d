namespace BELRETIX.Belrifen.ProgramDS
{
	///<summary>
	/// The namespace for program data structures for representing and manipulating programs 
	/// using control flow graphs and three address code for theorem proving.
	///</summary>
    sealed class NamespaceDoc
    {
    }
}
