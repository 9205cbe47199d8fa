/*
 * Tells a caller when to act on accumulated objects: Eval returns true when the count exceeds a
 * threshold that doubles on each hit, or when 101 calls have passed since the call counter was
 * last zeroed.
 */
using System;

namespace InterSystems.Data.IRISClient
{
    class ObjGCHeuristic
    {
        private int objThreshold;
        private int msgThreshold;
        private int msgCount;

        public ObjGCHeuristic()
        {
            Reset();
        }

        public bool Eval(Int64 objCount)
        {
            msgCount++;
            if (objCount > objThreshold)
            {
                // With the starting value 1000, later hits need over 2000, then over 4000; only
                // Reset restores 1000.
                objThreshold *= 2;
                return true;
            }
            if (msgCount > msgThreshold)
            {
                msgCount = 0;
                return true;
            }
            return false;
        }

        public void Reset()
        {
            objThreshold = 1000;
            msgThreshold = 100;
            msgCount = 0;
        }

    }
}
