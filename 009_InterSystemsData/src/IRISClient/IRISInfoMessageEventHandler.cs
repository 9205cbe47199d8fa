namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// Handler signature for info-message events; the details arrive in IRISInfoMessageEventArgs.
	/// </summary>
	public delegate void IRISInfoMessageEventHandler(object sender, IRISInfoMessageEventArgs e);
}
