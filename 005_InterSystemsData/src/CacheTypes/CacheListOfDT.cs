/*
 * Defines concrete lists on top of the generic CacheListOfDT base, each pairing a .NET element
 * type with one ClientTypeId handed to the base constructor. Every constructor here is internal,
 * so only code in this assembly can create these lists, and outside callers receive them already
 * built.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using InterSystems.Data.CacheClient.ObjBind.IO;
using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.MetaInfo;

namespace InterSystems.Data.CacheTypes
{
  #region Different lists


  #region CacheListOfTimes

  public class CacheListOfTimes : CacheListOfDT<CacheTime>
  {
    internal CacheListOfTimes()
      : base(ClientTypeId.tTime)
    {
    }
  }
  #endregion CacheListOfTimes

  #region CacheListOfDates

  public class CacheListOfDates : CacheListOfDT<CacheDate>
  {
    internal CacheListOfDates()
      : base(ClientTypeId.tDate)
    {
    }
  }
  #endregion CacheListOfDates

  #region CacheListOfMVDates

  /// <summary>
  /// Uses the same CacheDate element type as CacheListOfDates; only the tMVDate id passed to the
  /// base tells the two lists apart.
  /// </summary>
  public class CacheListOfMVDates : CacheListOfDT<CacheDate>
  {
    internal CacheListOfMVDates()
      : base(ClientTypeId.tMVDate)
    {
    }
  }
  #endregion CacheListOfMVDates

  #region CacheListOfDateTimes

  public class CacheListOfDateTimes : CacheListOfDT<DateTime?>
  {
    internal CacheListOfDateTimes()
      : base(ClientTypeId.tTimeStamp)
    {
    }
  }
  #endregion CacheListOfDateTimes

  #region CacheListOfBooleans

  /// <summary>
  /// The element type bool? admits null as well as true and false, and the base receives tBool.
  /// </summary>
  public class CacheListOfBooleans : CacheListOfDT<bool?>
  {
    internal CacheListOfBooleans()
      : base(ClientTypeId.tBool)
    {
    }
  }
  #endregion CacheListOfBooleans

  #region CacheListOfCurrency

  public class CacheListOfCurrency : CacheListOfDT<decimal?>
  {
    internal CacheListOfCurrency()
      : base(ClientTypeId.tCurrency)
    {
    }
  }
  #endregion CacheListOfCurrency

  #region CacheListOfDecimals

  /// <summary>
  /// Shares decimal? elements with CacheListOfCurrency; the tDecimal id is the only difference
  /// between them.
  /// </summary>
  public class CacheListOfDecimals : CacheListOfDT<decimal?>
  {
    internal CacheListOfDecimals()
      : base(ClientTypeId.tDecimal)
    {
    }
  }
  #endregion CacheListOfDecimals

  #region CacheListOfSysLists

  public class CacheListOfSysLists : CacheListOfDT<CacheSysList>
  {
    internal CacheListOfSysLists()
      : base(ClientTypeId.tList)
    {
    }
  }
  #endregion CacheListOfSysLists

  #endregion Different lists
}
