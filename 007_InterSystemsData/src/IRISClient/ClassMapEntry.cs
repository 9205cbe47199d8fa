namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// Proxy contract named by the collection proxies' using aliases; they call no member of it.
	/// </summary>
	public interface IIRISProxy
	{
	}

	/// <summary>
	/// Class map entry contract named by the collection proxies' using aliases; they call no member
	/// of it.
	/// </summary>
	public interface IClassMapEntry
	{
	}

	/// <summary>
	/// Kind of a class map entry, named by the collection proxies' using aliases.
	/// </summary>
	public enum ClassMapType
	{
	}

	public class StandardClassMapEntry : IClassMapEntry
	{
	}

	public class StateClassMapEntry : IClassMapEntry
	{
	}

	public class ConnectionClassMapEntry : IClassMapEntry
	{
	}
}
