namespace InterSystems.Data.CacheClient
{
	/// <summary>
	/// Handler signature for info-message events; the details arrive in CacheInfoMessageEventArgs.
	/// </summary>
	public delegate void CacheInfoMessageEventHandler(object sender, CacheInfoMessageEventArgs e);
}
