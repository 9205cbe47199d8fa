namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// Named by a "using static" in InterSystems/InterSystems.Data.IRISClient.cs, which uses no
	/// member of it.
	/// </summary>
	internal static class IRISProtocol
	{
	}
}
