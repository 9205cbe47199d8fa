/*
 * Each read of Count returns the next number, incremented under a lock.
 */
namespace  InterSystems.Data.IRISClient
{
	internal sealed class MessageCount
	{
		internal int count = 0;

		internal int Count
		{
			get
			{
				lock (this)
				{
					return ++count;
				}
			}
		}
	}
}
