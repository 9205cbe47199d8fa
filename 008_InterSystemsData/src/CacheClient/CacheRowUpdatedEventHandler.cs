/*
 * Delegate for handlers that receive a sender and CacheRowUpdatedEventArgs.
 */
namespace InterSystems.Data.CacheClient
{
	public delegate void CacheRowUpdatedEventHandler(object sender, CacheRowUpdatedEventArgs e);
}
