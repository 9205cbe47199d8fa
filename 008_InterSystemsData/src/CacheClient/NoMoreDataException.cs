/*
 * Exception raised only from inside the assembly, always carrying a fixed "No More Data: Syslist"
 * error with code S1002.
 */
using System;

namespace InterSystems.Data.CacheClient
{
  [Serializable]
  class NoMoreDataException : CacheException
  {
    internal NoMoreDataException() : base(new CacheError("No More Data: Syslist", "S1002")) {}
  }
}
