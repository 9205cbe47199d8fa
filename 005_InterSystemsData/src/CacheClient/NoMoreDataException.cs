/*
 * Exception carrying a fixed "No More Data" error with code S1002.
 */
namespace InterSystems.Data.CacheClient
{
	 internal class NoMoreDataException:CacheException
	{
		internal NoMoreDataException() : base( new CacheError("No More Data: Syslist" , "S1002")  )
		{				
		}
	}
}
