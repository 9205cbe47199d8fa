namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// A collection proxy whose client copy can be invalidated and synchronised with the server.
	/// </summary>
	public interface IIRISCollection : IIRISObject
	{
		bool InitializedCache { get; }

		void InvalidateCache();

		void Sync();
	}
}
