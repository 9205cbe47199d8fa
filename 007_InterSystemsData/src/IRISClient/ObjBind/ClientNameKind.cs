namespace InterSystems.Data.IRISClient.ObjBind
{
	/// <summary>
	/// Which kind of server name CodeDOMGenerator.GetClientName turns into a client name.
	/// </summary>
	internal enum ClientNameKind
	{
		CLIENT_NAMESPACE_NAME,
		CLIENT_CLASS_NAME,
		CLIENT_SHORT_CLASS_NAME,
		CLIENT_PROP_NAME,
		CLIENT_MTD_NAME,
		CLIENT_ARG_NAME
	}
}
