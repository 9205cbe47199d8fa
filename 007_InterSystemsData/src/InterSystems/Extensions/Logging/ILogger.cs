namespace InterSystems.Extensions.Logging
{
	/// <summary>
	/// Logger contract named by the collection proxies' using aliases; they call no member of it.
	/// </summary>
	public interface ILogger
	{
	}
}
