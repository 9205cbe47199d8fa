using System;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Globalization;
using System.Security;

using InterSystems.Data.IRISClient.ObjBind.IO;
using InterSystems.Data.IRISClient;

namespace InterSystems.Data.IRISTypes
{
  /// <summary>
  /// Represents a time of day, with values ranging from 00:00:00.000 through 23:59:59.999, using a little-endian memory layout.
  /// </summary>
  public struct IRISTime
  {
    //
    // Logical minimum and maximum time values.
    //
    private static readonly DateTime m_MinValue = new DateTime(0);
    /// <summary>
    /// 863999999999 ticks is one tick short of a day (24 × 3600 × 10^7 = 864000000000), so the
    /// largest value is 23:59:59.9999999 on day 0001-01-01.
    /// </summary>
    private static readonly DateTime m_MaxValue = new DateTime(863999999999);

    //
    // These arrays are used for custom datetime parsing. The Microsoft DateTime.Parse method is used as a default, but this pattern is supported as a compatibility measure for previous versions of the  driver.
    //
    private static readonly String[] x_DateTimeFormats = new String[] {"MMM d yyyy hh:mm:ss:ffftt",
    "MMM d yyyy hh:mm:ss:fff",
    "d MMM yyyy hh:mm:ss:ffftt",
    "d MMM yyyy hh:mm:ss:fff",
    "hh:mm:ss:ffftt",
    "hh:mm:ss:fff",
    "yyMMdd",
    "yyyyMMdd"};

    /// <summary>
    /// This value can be used for assigning null values in IRIS
    /// </summary>
    public static readonly IRISTime Null = new IRISTime();

    /// <summary>
    /// The minimum value in IRIS
    /// </summary>
    public static readonly IRISTime MinValue = (IRISTime)m_MinValue;

    /// <summary>
    /// The maximum value in IRIS
    /// </summary>
    public static readonly IRISTime MaxValue = (IRISTime)m_MaxValue;

    /// <summary>
    /// The number of ticks that represent a day in InterSystems IRIS.
    /// </summary>
    public const long IRISTicksPerDay = (long)24 * 60 * 60 * 10000000;

    /// <summary>
    /// The number of ticks that represent an hour in InterSystems IRIS.
    /// </summary>
    public const long IRISTicksPerHour = (long)60 * 60 * 10000000;

    /// <summary>
    /// The number of ticks that represent a millisecond in InterSystems IRIS.
    /// </summary>
    public const long IRISTicksPerMillisecond = 10000;

    /// <summary>
    /// The number of ticks that represent a minute in InterSystems IRIS.
    /// </summary>
    public const long IRISTicksPerMinute = 60 * 10000000;

    /// <summary>
    /// The number of ticks that represent a second in InterSystems IRIS.
    /// </summary>
    public const long IRISTicksPerSecond = 10000000;


    // Private instance data.
    private DateTime m_value;
    /// <summary>
    /// A default-constructed struct has this false, so new IRISTime() and the Null field are both
    /// null.
    /// </summary>
    private bool m_defined; // false --> m_value is null (whatever it is)

    /// <summary>
    /// Initializes a new instance equal to the specified DateTime value, but with its value limited to the range of an IRIS time value.
    /// </summary>
    /// <param name="p_value">A DateTime value.</param>
    public IRISTime(DateTime p_value)
    {
      // The upper test can never be true, so any DateTime is accepted here.
      if (p_value < m_MinValue || p_value > DateTime.MaxValue)
      {
        m_defined = false;
        throw new OverflowException(IRISResource.IRISTypes_TimeOverflowMessage);
      }

      // The date part is dropped and the time of day is kept on 0001-01-01; for example 2020-05-01
      // 13:30 becomes 0001-01-01 13:30.
      m_value = new DateTime(p_value.Ticks % IRISTicksPerDay);
      m_defined = true;
    }

    /// <summary>
    /// Initializes a new instance from the result of an arithmetic operation, rejecting values that fall outside the length of a day.
    /// </summary>
    /// <param name="p_value"> A DateTime value.</param>
    /// <param name="p_ignored">Just an ignored flag to be able to create an overload for the general constructor.</param>
    private IRISTime(DateTime p_value, bool p_ignored)
    {
      //normally this is called after an mathematical operation, but we need to check to make sure the values are valid.
      if (p_value < m_MinValue || p_value.Ticks > IRISTicksPerDay)
      {
        m_defined = false;
        throw new OverflowException(IRISResource.IRISTypes_TimeOverflowMessage);
      }

      m_value = new DateTime(p_value.Ticks % IRISTicksPerDay);
      m_defined = true;
    }

    /// <summary>
    /// Initializes a new instance of the IRISTime struct.
    /// </summary>
    /// <param name="p_ticks">A time of day, expressed as the number of ticks (100 nanoseconds) that have elapsed since midnight.</param>
    public IRISTime(long p_ticks)
    {
      // Raw ticks must already fall within one day; unlike the DateTime constructor, this one does
      // not reduce larger values by the modulo.
      if (p_ticks < m_MinValue.Ticks || p_ticks > m_MaxValue.Ticks)
      {
        m_defined = false;
        throw new OverflowException(IRISResource.IRISTypes_TimeOverflowMessage);
      }

      m_value = new DateTime(p_ticks);
      m_defined = true;
    }

    /// <summary>
    /// Initializes a new instance of the IRISTime struct to the specified hour, minute and second. 
    /// </summary>
    /// <param name="p_hour">The hour (0 through 23)</param>
    /// <param name="p_minute">The minute (0 through 59)</param>
    /// <param name="p_second">The second (0 through 59)</param>
    /// <exception cref="System.OverflowException"> if value is greater than IRISTime.MaxValue or lower than IRISTime.MinValue.</exception>
    public IRISTime(int p_hour, int p_minute, int p_second)
    {
      try
      {
        // The date is fixed to 0001-01-01 so that m_value equals ticks since midnight, which
        // TimeTicks and the comparisons depend on.
        DateTime x = new DateTime(1, 1, 1, p_hour, p_minute, p_second);
        if (x.Ticks < m_MinValue.Ticks)
        {
          m_defined = false;
          throw new OverflowException(IRISResource.IRISTypes_TimeOverflowMessage);
        }
        m_value = x;
        m_defined = true;
      }
      catch (Exception)
      {
        m_defined = false;
        throw new OverflowException(IRISResource.IRISTypes_TimeOverflowMessage);
      }
    }

    /// <summary>
    /// Initializes a new instance of the IRISTime struct to the specified hour, minute, and second for a specified calendar.
    /// </summary>
    /// <param name="p_hour">The hour (0 through 23)</param>
    /// <param name="p_minute">The minute (0 through 59)</param>
    /// <param name="p_second">The second (0 through 59)</param>
    /// <param name="p_calendar">The calendar that is used to interpret the hour, minute and second</param>
    /// <exception cref="System.OverflowException"> if value is greater than IRISTime.MaxValue or lower than IRISTime.MinValue.</exception>
    public IRISTime(int p_hour, int p_minute, int p_second, Calendar p_calendar)
    {
      try
      {
        // Year 1, month 1 and day 1 are read in p_calendar, so for a calendar other than Gregorian
        // the date may not fall on 0001-01-01; it is dropped by taking ticks mod one day.
        DateTime x = new DateTime(new DateTime(1, 1, 1, p_hour, p_minute, p_second, p_calendar).Ticks % IRISTicksPerDay);
        if (x.Ticks < m_MinValue.Ticks)
        {
          m_defined = false;
          throw new OverflowException(IRISResource.IRISTypes_TimeOverflowMessage);
        }
        m_value = x;
        m_defined = true;
      }
      catch (Exception)
      {
        m_defined = false;
        throw new OverflowException(IRISResource.IRISTypes_TimeOverflowMessage);
      }
    }

    /// <summary>
    /// Initializes a new instance of the IRISTime struct to the specified hour, minute, second, and millisecond.
    /// </summary>
    /// <param name="p_hour">The hour (0 through 23)</param>
    /// <param name="p_minute">The minute (0 through 59)</param>
    /// <param name="p_second">The second (0 through 59)</param>
    /// <param name="p_millisecond">The millisecond (0 through 999)</param>
    /// <exception cref="System.OverflowException"> if value is greater than IRISTime.MaxValue or lower than IRISTime.MinValue.</exception>
    public IRISTime(int p_hour, int p_minute, int p_second, int p_millisecond)
    {
      try
      {
        DateTime x = new DateTime(1, 1, 1, p_hour, p_minute, p_second, p_millisecond);
        if (x.Ticks < m_MinValue.Ticks)
        {
          m_defined = false;
          throw new OverflowException(IRISResource.IRISTypes_TimeOverflowMessage);
        }
        m_value = x;
        m_defined = true;
      }
      catch (Exception)
      {
        m_defined = false;
        throw new OverflowException(IRISResource.IRISTypes_TimeOverflowMessage);
      }
    }

    /// <summary>
    /// Initializes a new instance of the IRISTime struct to the specified hour, minute, second and millisecond for a specified calendar.
    /// </summary>
    /// <param name="p_hour">The hour (0 through 23)</param>
    /// <param name="p_minute">The minute (0 through 59)</param>
    /// <param name="p_second">The second (0 through 59)</param>
    /// <param name="p_millisecond">The millisecond (0 through 999)</param>
    /// <param name="p_calendar">The calendar that is used to interpret the hour, minutes, second and millisecond.</param>
    /// <exception cref="System.OverflowException"> if value is greater than IRISTime.MaxValue or lower than IRISTime.MinValue.</exception>
    public IRISTime(int p_hour, int p_minute, int p_second, int p_millisecond, Calendar p_calendar)
    {
      try
      {
        DateTime x = new DateTime(new DateTime(1, 1, 1, p_hour, p_minute, p_second, p_millisecond, p_calendar).Ticks % IRISTicksPerDay);
        if (x.Ticks < m_MinValue.Ticks)
        {
          m_defined = false;
          throw new OverflowException(IRISResource.IRISTypes_TimeOverflowMessage);
        }
        m_value = x;
        m_defined = true;
      }
      catch (Exception)
      {
        m_defined = false;
        throw new OverflowException(IRISResource.IRISTypes_TimeOverflowMessage);
      }
    }

    /// <summary>
    /// true if this instance has no value, or false if it does. The default is true.
    /// </summary>
    public bool IsNull { get { return !m_defined; } }

    /// <summary>
    /// Gets a value indicating whether the current System.Nullable`1 object has a valid value of its underlying type.
    /// </summary>
    public bool HasValue { get { return !IsNull; } }

    /// <summary>
    /// Gets the value of the current System.Nullable`1 object if it has been assigned a valid underlying value.
    /// </summary>
    public DateTime Value
    {
      get
      {
        if (IsNull)
          throw new InvalidOperationException();
        return m_value;
      }
    }

    /// <summary>
    /// Gets the ticks time value for this instance.
    /// </summary>
    public long TimeTicks
    {
      get
      {
        if (!m_defined)
          throw new InvalidOperationException();

        // The whole tick count is returned because the date part is normally 0001-01-01, making
        // this the ticks since midnight.
        return m_value.Ticks;
      }
    }

    #region Implicit Type Conversion

    /// <summary>
    /// Converts from DateTime to IRISDateTime (allows DateTimes to be assigned to IRISDateTime variables without any notation: IRISDateTime a = DateTime.Now).
    /// </summary>
    /// <param name="p_x">A DateTime value to convert</param>
    /// <returns>An IRISDateTime object that is converted from the DateTime value passed to the method</returns>
    /// <exception cref="System.OverflowException"> if value is greater than IRISDateTime.MaxValue or lower than IRISDateTime.MinValue.</exception>
    public static implicit operator IRISTime(DateTime p_x)
    {
      // Because the conversion is implicit, assigning any DateTime silently drops its date part.
      return new IRISTime(p_x);
    }

    /// <summary>
    /// Converts from IRISTime to DateTime.
    /// </summary>
    /// <param name="p_x">A IRISDateTime value to convert</param>
    /// <returns>A DateTime object that is converted from the IRISDateTime value passed to the method.</returns>
    /// <exception cref="System.InvalidOperationException"> if p_x is Null.</exception>
    public static implicit operator DateTime(IRISTime p_x)
    {
      if (!p_x.m_defined)
        throw new InvalidOperationException();
      return p_x.m_value;
    }

    #endregion

    #region Add and Subtract

    /// <summary>
    /// Returns a new IRISDateTime that adds the value specified by TimeSpan to the value of this instance.
    /// </summary>
    /// <param name="p_x">An IRISDateTime object</param>
    /// <param name="p_t">A TimeSpan object</param>
    /// <returns>An IRISDateTime whose value is the sum of the date and time represented by this instance and and the time interval represented by value.</returns>
    public static IRISTime operator +(IRISTime p_x, TimeSpan p_t)
    {
      // The result is not caught here; a sum past one day gives OverflowException from the private
      // constructor.
      return p_x.IsNull ? IRISTime.Null : new IRISTime(p_x.m_value + p_t, true);
    }

    /// <summary>
    /// Returns a new IRISDateTime that decreases the date and time by value.
    /// </summary>
    /// <param name="p_x">An IRISDateTime object</param>
    /// <param name="p_t">A TimeSpan object</param>
    /// <returns>An IRISDateTime whose value is the date and time represented by this instance minus the time interval represented by value.</returns>
    public static IRISTime operator -(IRISTime p_x, TimeSpan p_t)
    {
      if (p_x.IsNull)
        return IRISTime.Null;

      // Subtracting past midnight makes DateTime throw ArgumentOutOfRangeException before the
      // range check can run, so it is mapped here to the time overflow message.
      try
      {
        return new IRISTime(p_x.m_value - p_t, true);
      }
      catch (System.ArgumentOutOfRangeException)
      {
        throw new System.OverflowException(IRISResource.IRISTypes_TimeOverflowMessage);
      }
    }

    #endregion

    #region CompareTo and Equals // for sorting and conditional checks

    /// <summary>
    /// Compares this instance with a specified IRISDateTime object and indicates whether this instance is earlier than, the same as, or later than the specified IRISDateTime object.
    /// </summary>
    /// <param name="p_obj">An IRISDateTime object to compare</param>
    /// <returns>A signed number indicating the relative values of this instance and the p_obj parameter.</returns>
    /// <exception cref="System.ArgumentException"> if p_obj is not a IRISTime type.</exception>
    public int CompareTo(Object p_obj)
    {
      if (p_obj is IRISTime)
      {
        IRISTime x = (IRISTime)p_obj;
        if (IsNull)
        {
          if (x.IsNull)
            return 0;
          else
            return -1;
        }
        else
        {
          if (x.IsNull)
            return 1;
          else
          {
            // Both sides are non-null at this point, so .Value cannot throw.
            if ((this < x).Value)
              return -1;
            else if ((this > x).Value)
              return 1;
            else
              return 0;
          }
        }
      }
      throw new ArgumentException();
    }

    /// <summary>
    /// Returns a value indicating whether this instance is equal to a specified object.
    /// </summary>
    /// <param name="p_obj">An object to compare to this instance.</param>
    /// <returns>true if p_obj is an IRISDateTime object and its value is the same as this instance; otherwise, false.</returns>
    public override bool Equals(Object p_obj)
    {
      if (!(p_obj is IRISTime))
        return false;
      IRISTime x = (IRISTime)p_obj;
      // Two nulls are equal here, while == returns null for them.
      return (m_value == x.m_value) && (m_defined == x.m_defined);
    }

    #endregion

    #region Comparisons

    /// <summary>
    /// Determines whether two IRISTime objects have the same value.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if true, false if false, Null IRISType.Null if the result is Null value.</returns>
    public static Boolean? Equals(IRISTime p_x, IRISTime p_y)
    {
      return p_x == p_y;
    }

    /// <summary>
    /// Equality operator. Determines whether two IRISTime objects have the same value.
    /// </summary>
    /// <param name="p_x">The first object to compare.</param>
    /// <param name="p_y">The second object to compare.</param>
    /// <returns>Boolean true if equal, false if not equal, null if either p_x or p_y is Null.</returns>
    public static Boolean? operator ==(IRISTime p_x, IRISTime p_y)
    {
      // A comparison involving null yields null rather than false.
      if (!p_x.m_defined || !p_y.m_defined)
        return null;
      return (p_x.m_value == p_y.m_value);
    }

    /// <summary>
    /// Determines whether two IRISTime objects do not have the same value.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if true, false if false, Null IRISType if the result is Null value.</returns>
    public static Boolean? NotEquals(IRISTime p_x, IRISTime p_y)
    {
      return p_x != p_y;
    }

    /// <summary>
    /// Inequality operator. Determines whether two IRISTime objects do not have the same value.
    /// </summary>
    /// <param name="p_x">The first object to compare.</param>
    /// <param name="p_y">The second object to compare.</param>
    /// <returns>Boolean true if not, false if so, Null if either p_x or p_y is Null.</returns>
    public static Boolean? operator !=(IRISTime p_x, IRISTime p_y)
    {
      if (!p_x.m_defined || !p_y.m_defined)
        return null;
      return (p_x.m_value != p_y.m_value);
    }


    /// <summary>
    /// Determines whether the first IRISDateTime objects is greater than the second IRISDateTime objects.
    /// </summary>
    /// <param name="p_x">The first object to compare.</param>
    /// <param name="p_y">The second object to compare.</param>
    /// <returns>Boolean true if true, false if false, Null IRISType.Null IRISType if the result is Null value.</returns>
    public static Boolean? GreaterThan(IRISTime p_x, IRISTime p_y)
    {
      return (p_x > p_y);
    }

    /// <summary>
    /// Greater than operator. Determines whether the first IRISDateTime objects is greater than the second IRISDateTime objects.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if p_x > p_y, false if p_x < p_y, Null if either p_x or p_y is Null</returns>
    public static Boolean? operator >(IRISTime p_x, IRISTime p_y)
    {
      if (!p_x.m_defined || !p_y.m_defined)
        return null;
      return (p_x.m_value > p_y.m_value);
    }

    /// <summary>
    /// Determines whether the first IRISDateTime objects is less than the second IRISDateTime objects.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if true, false if false, Null IRISType.Null IRISType if the result is Null value.</returns>
    public static Boolean? LessThan(IRISTime p_x, IRISTime p_y)
    {
      return p_x < p_y;
    }

    /// <summary>
    /// Less than operator. Determines whether the first IRISDateTime objects is less than the second IRISDateTime objects.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if p_x < p_y, false if p_x > p_y, Null if either p_x or p_y is Null</returns>
    public static Boolean? operator <(IRISTime p_x, IRISTime p_y)
    {
      if (!p_x.m_defined || !p_y.m_defined)
        return null;
      return (p_x.m_value < p_y.m_value);
    }

    /// <summary>
    /// Determines whether the first IRISDateTime objects is greater than or equal to a second IRISDateTime objects.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if true, false if false, Null IRISType if the result is Null value</returns>
    public static Boolean? GreaterThanOrEqual(IRISTime p_x, IRISTime p_y)
    {
      return p_x >= p_y;
    }

    /// <summary>
    /// Greater than or equal operator. Determines whether the first IRISDateTime objects is greater than the second IRISDateTime objects.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if p_x >= p_y, false if p_x < p_y, Null if either p_x or p_y is Null</returns>
    public static Boolean? operator >=(IRISTime p_x, IRISTime p_y)
    {
      if (!p_x.m_defined || !p_y.m_defined)
        return null;
      return (p_x.m_value >= p_y.m_value);
    }

    /// <summary>
    /// Determines whether the first IRISDateTime objects is less than or equal to a second IRISDateTime objects.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if true, false if false, Null IRISType if the result is Null value.</returns>
    public static Boolean? LessThanOrEqual(IRISTime p_x, IRISTime p_y)
    {
      return p_x <= p_y;
    }

    /// <summary>
    /// Less than or equal opeator. Determines whether the first IRISDateTime objects is less than or equal to the second IRISDateTime objects.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if p_x >= p_y, false if p_x < p_y, Null if either p_x or p_y is Null</returns>
    public static Boolean? operator <=(IRISTime p_x, IRISTime p_y)
    {
      if (!p_x.m_defined || !p_y.m_defined)
        return null;
      return (p_x.m_value <= p_y.m_value);
    }

    #endregion

    #region Unary Operators

    /// <summary>
    /// Returns a string that represents the current IRISTime object.
    /// </summary>
    /// <returns>A string that represents the current IRISDateTime object.</returns>
    public override string ToString()
    {
      // The "T" long-time pattern comes from the current culture, because the format provider is
      // null.
      return (m_defined) ? m_value.ToString("T", null) : "Null";
    }

    /// <summary>
    /// Returns the hash code for this IRISTime object.
    /// </summary>
    /// <returns>A <see cref="System.Int32">System.Int32</see> number representing a hash code for the current IRISTime object.</returns>
    public override int GetHashCode()
    {
      return m_value.GetHashCode();
    }

    #endregion

    #region Other Methods

    /// <summary>
    /// Converts the specified string representation of a date and time to its IRISDateTime equivalent.
    /// </summary>
    /// <param name="p_s">DateTime string</param>
    /// <returns>IRISDateTime object that is parsed from the string.</returns>
    public static IRISTime Parse(String p_s)
    {
      DateTime dateTime;
      try
      {
        dateTime = DateTime.Parse(p_s, CultureInfo.InvariantCulture);
      }
      catch (FormatException)
      {
        DateTimeFormatInfo dateTimeInfo = (DateTimeFormatInfo)CultureInfo.CurrentCulture.GetFormat(typeof(DateTimeFormatInfo));
        // Unlike IRISDateTime.Parse, whitespace is not allowed in this fallback. A match that
        // carries a date keeps only its time of day.
        dateTime = DateTime.ParseExact(p_s, x_DateTimeFormats, dateTimeInfo, DateTimeStyles.None);
      }
      return new IRISTime(dateTime);
    }

    #endregion

    #region Internal methods used by ADO.NET for sending/receiving values to/from the server.

    /// <summary>
    /// Initialize the date part of Time with a supplied integer value.
    /// </summary>
    /// <param name="intVal">A number which represent total seconds from zero.</param>
    public void Init(int intVal)
    {
      int hours = intVal / 3600;
      intVal = intVal % 3600;
      int minutes = intVal / 60;
      intVal = intVal % 60;
      int seconds = intVal;

      m_value = new DateTime(1, 1, 1, hours, minutes, seconds);
      m_defined = true;
    }

    /// <summary>
    /// Reads the next object from the MsgReader.
    /// </summary>
    /// <param name="reader">The IO MsgReader where the object is read from.</param>
    /// <returns>The new value.</returns>
    internal static IRISTime GetNext(MsgReader reader)
    {
      decimal decVal;
      bool isNull;
      // The value arrives as a decimal of seconds, and the int cast below truncates any fractional
      // seconds.
      reader.GetNext(out decVal, out isNull);
      if (isNull)
        return IRISTime.Null;

      IRISTime time = new IRISTime();
      time.Init((int)decVal);
      return time;
    }

    /// <summary>
    /// The value goes out as whole seconds from midnight, so milliseconds are dropped; for example
    /// 01:02:05.750 is sent as 3725.
    /// </summary>
    internal void PutNext(MsgWriter writer)
    {
      if (!m_defined)
        writer.PutNext();
      else
        writer.PutNext((long)(m_value.Second + 60 * m_value.Minute + 3600 * m_value.Hour));
    }

    #endregion

  }
}
