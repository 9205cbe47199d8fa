namespace InterSystems.Data.IRISClient.List
{
	using System;

	/// <summary>
	/// Exception thrown when the argument list (of a procedure or command) has
	/// no more data to read.
	/// </summary>
	
	[Serializable()]

	internal class NoMoreDataException : IRISException
	{
		/// <summary> Create a new IRIS exception object.</summary>
		internal NoMoreDataException():base( new IRISError("No More Data: DBList", "S1002") ){}
	}
}
