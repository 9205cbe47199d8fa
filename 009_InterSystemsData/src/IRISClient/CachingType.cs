/*
 * Internal enum with four named values ranging from -2 to 1.
 */
namespace InterSystems.Data.IRISClient
{
	internal enum CachingType
	{
		METADATA_LOOKUP = 0,
		CACHEABLE       = 1,
		CALCULATED      = -1,
		NONCACHEABLE    = -2
	}
}
