/*
 * Empty base type for objects that cross the IRIS boundary as JSON text.
 */
namespace InterSystems.EnsLib.PEX {
	public class Message
	{
	}
}
