/*
 * Shared size limits and sentinels; MAX_CACHE_STR_SIZE is twice MAX_CACHE_STR_LEN, 65536.
 */
namespace InterSystems.Data.IRISTypes
{
	internal class Consts
	{
		public static readonly long MAX_CACHE_STR_LEN = 32768;
		public static readonly long MAX_CACHE_STR_SIZE = MAX_CACHE_STR_LEN * 2;
		public static readonly int MAX_NUM_ARGS = 128;
		public static readonly long UNDEF_OREF = -2;
	}
}
