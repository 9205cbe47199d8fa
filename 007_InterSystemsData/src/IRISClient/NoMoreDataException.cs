/*
 * Exception for when a syslist read finds no more data, carrying error code S1002.
 */
using System;

namespace InterSystems.Data.IRISClient
{
  [Serializable]
  internal class NoMoreDataException : IRISException
  {
    internal NoMoreDataException() : base(new IRISError("No More Data: Syslist", "S1002"))
    {
    }
  }
}
