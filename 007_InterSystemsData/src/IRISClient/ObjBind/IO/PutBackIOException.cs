/*
 * Declares an internal MsgIOException subtype whose only constructor forwards nothing to the base.
 */
namespace InterSystems.Data.IRISClient.ObjBind.IO
{
	internal class PutBackIOException : MsgIOException
	{
		public PutBackIOException() : base ()
		{
		}
	}
}
