/*
 * Delegate for handlers that receive a sender and CacheRowUpdatingEventArgs.
 */
namespace InterSystems.Data.CacheClient
{
	public delegate void CacheRowUpdatingEventHandler(object sender, CacheRowUpdatingEventArgs e);
}
