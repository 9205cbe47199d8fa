using System;
using System.Runtime;

namespace InterSystems.Data.CacheClient
{
	internal class ObjGCHeuristic 
	{
		private int objThreshold;
		private int msgThreshold;
		private int msgCount;

		public ObjGCHeuristic()
		{
			Reset();
		}

		public bool Eval(long objCount)
		{
			// Counts every call, including calls that trigger on object count.
			msgCount++;
			// First trigger heap collection if the number of objects exceeds the object threshold
			// Double the object threshold for next gc calculation
			if ( objCount > objThreshold)
			{
				// Thresholds run 1000, 2000, 4000 and so on; msgCount is left alone here, so the
				// message rule may still fire soon after.
				objThreshold *= 2;
				return true;
			}

			// Then trigger heap collection once the message count exceeds msgThreshold, no matter what the objCount is
			if ( msgCount > msgThreshold)
			{
				// Reset message counter
				msgCount = 0;		
				return true;
			}

			return false;
		}

		// Reset thresholds and counter to their initial values
		public void Reset()
		{
			objThreshold = 1000;
			msgThreshold = 100;
			msgCount = 0;
		}
	}
}
