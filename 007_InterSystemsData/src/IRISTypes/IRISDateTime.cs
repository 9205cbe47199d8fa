using System;
using System.Globalization;
using System.Security;

using InterSystems.Data.IRISClient.ObjBind.IO;
using InterSystems.Data.IRISClient;

namespace InterSystems.Data.IRISTypes
{
  /// <summary>
  /// Represents a date and time of day, with values ranging from December 31 of the year 1840 (the minimum date in IRIS) through December 31 of the year 9999.
  /// </summary>
  public struct IRISDateTime : IComparable
  {
    //
    // Logical minimum and maximum datetime values.
    //

    private static readonly DateTime m_MinValue = new DateTime(1840, 12, 31);
    /// <summary>
    /// Day numbers given to the two-argument constructor and returned by DayTicks count whole days
    /// from this date, so day 0 is 1900-01-01 and negative day numbers reach back toward the
    /// minimum.
    /// </summary>
    private static readonly DateTime m_BaseDate = new DateTime(1900, 1, 1);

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

    //
    // Constants for converting values from one scale to another.
    //

    private static readonly String zobjvalFormat = "yyyy-MM-dd HH:mm:ss.fff";

    /// <summary>
    /// This value can be used for assigning null values in InterSystems IRIS type of date.
    /// </summary>
    public static readonly IRISDateTime Null = new IRISDateTime();

    /// <summary>
    /// The minimum value in IRIS DateTime formats.
    /// </summary>
    public static readonly IRISDateTime MinValue = (IRISDateTime)m_MinValue;

    /// <summary>
    /// The maximum value in IRIS DateTime formats.
    /// </summary>
    public static readonly IRISDateTime MaxValue = (IRISDateTime)DateTime.MaxValue;

    /// <summary>
    /// The number of ticks that represent a day in IRIS magnitudes.
    /// </summary>
    public const long IRISTicksPerDay = (long)24 * 60 * 60 * 10000000;

    /// <summary>
    /// The value of ticks that corresponds to an hour. This value is approximately 3,600 seconds.
    /// </summary>
    public const long IRISTicksPerHour = (long)60 * 60 * 10000000;

    /// <summary>
    /// The value of ticks that correspond to a millisecond. The value is 10,000.
    /// </summary>
    public const long IRISTicksPerMillisecond = 10000;

    /// <summary>
    /// The number of ticks that represent a minute in InterSystems IRIS.
    /// </summary>
    public const long IRISTicksPerMinute = 60 * 10000000;

    /// <summary>
    /// The value of ticks that correspond to a second. This value is 10,000,000.
    /// </summary>
    public const long IRISTicksPerSecond = 10000000;

    /// <summary>
    /// Maximum value of a IRIS date as represented in C# ticks.
    /// </summary>
    private const long MaxTicks = 3155378975999999999;

    //
    // Private instance data.
    //
    private DateTime m_value;
    /// <summary>
    /// A default-constructed struct has this false, which is why new IRISDateTime() and the Null
    /// field both read as null without any constructor having run.
    /// </summary>
    private bool m_defined; // false --> m_value is null (whatever it is)

    //
    // Properties
    //

    /// <summary>
    /// true if this instance has no value, or false if it does. The default is true.
    /// </summary>
    public bool IsNull { get { return !m_defined; } }

    /// <summary>
    /// Used for getting the DateTime value of this instance.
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
    /// Used for returning the number of whole days since the base date (01/01/1900 - ticks are equal to 693596).
    /// </summary>
    public long DayTicks
    {
      get
      {
        if (!m_defined)
          throw new InvalidOperationException();

        // The time of day is removed before dividing, so the division is exact and any value before
        // 1900-01-01 keeps its own day number; for example 1899-12-31 12:00 gives -1.
        return (m_value.Ticks - m_value.Ticks % IRISTicksPerDay - m_BaseDate.Ticks) / IRISTicksPerDay;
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

        // DateTime tick 0 falls on a midnight and a day is a whole number of ticks, so the
        // remainder is the time of day; for example 06:00 on any date gives 216000000000.
        return m_value.Ticks % IRISTicksPerDay;
      }
    }

    //
    // Constructors
    //

    /// <summary>
    /// Initializes a new instance of the IRISDateTime struct (this allows DateTimes to be assigned to IRISDateTime variables without any notation: IRISDateTime a = DateTime.Now).
    /// </summary>
    /// <param name="p_value">This is the value of the new IRISDateTime object.</param>
    /// <exception cref="System.OverflowException"> if value is greater than IRISDateTime.MaxValue or lower than IRISDateTime.MinValue.</exception>
    public IRISDateTime(DateTime p_value)
    {
      // The upper test can never be true, because no DateTime exceeds DateTime.MaxValue, so only
      // the lower bound of 1840-12-31 00:00 is enforced here.
      if (p_value < m_MinValue || p_value > DateTime.MaxValue)
      {
        m_defined = false;
        throw new OverflowException(IRISResource.IRISTypes_DateTimeOverflowMessage);
      }

      m_value = p_value;
      m_defined = true;
    }

    /// <summary>
    /// Initializes a new instance of the IRISDateTime struct.
    /// </summary>
    /// <param name="p_ticks">The number of ticks (100 nanoseconds). DateTime.MinValue is calculated as TimeSpan.TicksPerDay * (days from the minimum IRIS date to date 01/01/0001).</param>
    /// <exception cref="System.OverflowException"> if ticks is greater than IRISDateTime.MaxValue or lower than IRISDateTime.MinValue.</exception>
    public IRISDateTime(long p_ticks)
    {
      // MaxTicks is 3155378975999999999, the same as DateTime.MaxValue.Ticks, so the accepted
      // range matches the DateTime constructor.
      if (p_ticks < m_MinValue.Ticks || p_ticks > MaxTicks)
      {
        m_defined = false;
        throw new OverflowException(IRISResource.IRISTypes_DateTimeOverflowMessage);
      }

      m_value = new DateTime(p_ticks);
      m_defined = true;
    }

    /// <summary>
    /// Initializes a new instance of the IRISDateTime struct.
    /// </summary>
    /// <param name="p_dayTicks">The number of days that have passed since 01/01/1900.</param>
    /// <param name="p_timeTicks">A time of day, expressed as the number of ticks (100 nanoseconds)</param>
    /// <exception cref="System.OverflowException"> if ticks is greater than IRISDateTime.MaxValue or lower than IRISDateTime.MinValue.</exception>
    public IRISDateTime(long p_dayTicks, long p_timeTicks)
    {
      // The sum is computed before the range check, so very large day counts can wrap around in
      // unchecked long arithmetic before they are compared against the bounds.
      long tempTicks = m_BaseDate.Ticks + p_dayTicks * IRISTicksPerDay + p_timeTicks;

      // The time part is checked on its own as well, but IRISTicksPerDay itself is accepted, so a
      // value of exactly one day rolls over into the next day's midnight.
      if (tempTicks < m_MinValue.Ticks || tempTicks > MaxTicks || p_timeTicks < 0 || p_timeTicks > IRISTicksPerDay)
      {
        m_defined = false;
        throw new OverflowException(IRISResource.IRISTypes_DateTimeOverflowMessage);
      }

      m_value = new DateTime(tempTicks);
      m_defined = true;
    }

    /// <summary>
    /// Initializes a new instance of the IRISDateTime struct to the specified year, month and day.
    /// </summary>
    /// <param name="p_year">The year</param>
    /// <param name="p_month">The month</param>
    /// <param name="p_day">The day</param>
    /// <exception cref="System.OverflowException"> if value is greater than IRISDateTime.MaxValue or lower than IRISDateTime.MinValue.</exception>
    public IRISDateTime(int p_year, int p_month, int p_day)
    {
      try
      {
        // DateTime throws ArgumentOutOfRangeException for an invalid year, month or day, and the
        // catch below turns that into the same OverflowException as a below-minimum date.
        DateTime d = new DateTime(p_year, p_month, p_day);
        if (d.Ticks < m_MinValue.Ticks)
        {
          m_defined = false;
          throw new OverflowException(IRISResource.IRISTypes_DateTimeOverflowMessage);
        }
        m_value = d;
        m_defined = true;
      }
      catch (Exception)
      {
        m_defined = false;
        throw new OverflowException(IRISResource.IRISTypes_DateTimeOverflowMessage);
      }
    }

    /// <summary>
    /// Initializes a new instance of the IRISDateTime struct to the specified year, month and day using the given calendar.
    /// </summary>
    /// <param name="p_year">The year</param>
    /// <param name="p_month">The month</param>
    /// <param name="p_day">The day</param>
    /// <param name="p_calendar">The calendar that is used to interpret the year, month and day</param>
    /// <exception cref="System.OverflowException"> if value is greater than IRISDateTime.MaxValue or lower than IRISDateTime.MinValue.</exception>
    public IRISDateTime(int p_year, int p_month, int p_day, Calendar p_calendar)
    {
      try
      {
        DateTime d = new DateTime(p_year, p_month, p_day, p_calendar);
        if (d.Ticks < m_MinValue.Ticks)
        {
          m_defined = false;
          throw new OverflowException(IRISResource.IRISTypes_DateTimeOverflowMessage);
        }
        m_value = d;
        m_defined = true;
      }
      catch (Exception)
      {
        m_defined = false;
        throw new OverflowException(IRISResource.IRISTypes_DateTimeOverflowMessage);
      }
    }

    /// <summary>
    /// Initializes a new instance of the IRISDateTime structure to a new custom IRIS date and time. 
    /// </summary>
    /// <param name="p_year">The year</param>
    /// <param name="p_month">The month</param>
    /// <param name="p_day">The day</param>
    /// <param name="p_hour">The hour</param>
    /// <param name="p_minute">The minute</param>
    /// <param name="p_second">The second</param>
    /// <exception cref="System.OverflowException"> if value is greater than IRISDateTime.MaxValue or lower than IRISDateTime.MinValue.</exception>
    public IRISDateTime(int p_year, int p_month, int p_day, int p_hour, int p_minute, int p_second)
    {
      try
      {
        DateTime d = new DateTime(p_year, p_month, p_day, p_hour, p_minute, p_second);
        if (d.Ticks < m_MinValue.Ticks)
        {
          m_defined = false;
          throw new OverflowException(IRISResource.IRISTypes_DateTimeOverflowMessage);
        }
        m_value = d;
        m_defined = true;
      }
      catch (Exception)
      {
        m_defined = false;
        throw new OverflowException(IRISResource.IRISTypes_DateTimeOverflowMessage);
      }
    }


    /// <summary>
    /// Initializes a new instance of the IRISDateTime struct to a specified year, month, day, hour, minute, and second for a specified calendar.
    /// </summary>
    /// <param name="p_year">The year</param>
    /// <param name="p_month">The month</param>
    /// <param name="p_day">The day</param>
    /// <param name="p_hour">The hour</param>
    /// <param name="p_minute">The minute</param>
    /// <param name="p_second">The second</param>
    /// <param name="p_calendar">The calendar that is used to interpret the year, month and day</param>
    /// <exception cref="System.OverflowException"> if value is greater than IRISDateTime.MaxValue or lower than IRISDateTime.MinValue.</exception>
    public IRISDateTime(int p_year, int p_month, int p_day, int p_hour, int p_minute, int p_second, Calendar p_calendar)
    {
      try
      {
        DateTime d = new DateTime(p_year, p_month, p_day, p_hour, p_minute, p_second, p_calendar);
        if (d.Ticks < m_MinValue.Ticks)
        {
          m_defined = false;
          throw new OverflowException(IRISResource.IRISTypes_DateTimeOverflowMessage);
        }
        m_value = d;
        m_defined = true;
      }
      catch (Exception)
      {
        m_defined = false;
        throw new OverflowException(IRISResource.IRISTypes_DateTimeOverflowMessage);
      }
    }

    /// <summary>
    /// Initializes a new instance of the IRISDateTime structure to the specified year, month, day, hour, minute, second, and millisecond.
    /// </summary>
    /// <param name="p_year">The year</param>
    /// <param name="p_month">The month</param>
    /// <param name="p_day">The day</param>
    /// <param name="p_hour">The hour</param>
    /// <param name="p_minute">The minute</param>
    /// <param name="p_second">The second</param>
    /// <param name="p_millisecond">The millisecond.</param>
    /// <exception cref="System.OverflowException"> if value is greater than IRISDateTime.MaxValue or lower than IRISDateTime.MinValue.</exception>
    public IRISDateTime(int p_year, int p_month, int p_day, int p_hour, int p_minute, int p_second, int p_millisecond)
    {
      try
      {
        DateTime d = new DateTime(p_year, p_month, p_day, p_hour, p_minute, p_second, p_millisecond);
        if (d.Ticks < m_MinValue.Ticks)
        {
          m_defined = false;
          throw new OverflowException(IRISResource.IRISTypes_DateTimeOverflowMessage);
        }
        m_value = d;
        m_defined = true;
      }
      catch (Exception)
      {
        m_defined = false;
        throw new OverflowException(IRISResource.IRISTypes_DateTimeOverflowMessage);
      }
    }

    /// <summary>
    /// Initializes a new instance of the IRISDateTime structure to the specified year, month, day, hour, minute, second, and millisecond for the specified calendar.
    /// </summary>
    /// <param name="p_year">The year</param>
    /// <param name="p_month">The month</param>
    /// <param name="p_day">The day</param>
    /// <param name="p_hour">The hour</param>
    /// <param name="p_minute">The minute</param>
    /// <param name="p_second">The second</param>
    /// <param name="p_millisecond">The millisecond.</param>
    /// <param name="p_calendar">The calendar that is used to interpret the year, month and day</param>
    /// <exception cref="System.OverflowException"> if value is greater than IRISDateTime.MaxValue or lower than IRISDateTime.MinValue.</exception>
    public IRISDateTime(int p_year, int p_month, int p_day, int p_hour, int p_minute, int p_second, int p_millisecond, Calendar p_calendar)
    {
      try
      {
        DateTime d = new DateTime(p_year, p_month, p_day, p_hour, p_minute, p_second, p_millisecond, p_calendar);
        if (d.Ticks < m_MinValue.Ticks)
        {
          m_defined = false;
          throw new OverflowException(IRISResource.IRISTypes_DateTimeOverflowMessage);
        }
        m_value = d;
        m_defined = true;
      }
      catch (Exception)
      {
        m_defined = false;
        throw new OverflowException(IRISResource.IRISTypes_DateTimeOverflowMessage);
      }
    }

    //
    // Implicit Type Conversion
    //

    /// <summary>
    /// Converts from DateTime to IRISDateTime (allows DateTimes to be assigned to IRISDateTime variables without any notation: IRISDateTime a = DateTime.Now).
    /// </summary>
    /// <param name="p_x">A DateTime value to convert</param>
    /// <returns>An IRISDateTime object that is converted from the DateTime value passed to the method</returns>
    /// <exception cref="System.OverflowException"> if value is greater than IRISDateTime.MaxValue or lower than IRISDateTime.MinValue.</exception>
    public static implicit operator IRISDateTime(DateTime p_x)
    {
      // Because the conversion is implicit, assigning a DateTime earlier than the minimum throws
      // without any visible cast at the call site.
      return new IRISDateTime(p_x);
    }

    /// <summary>
    /// Converts from IRISDateTime to DateTime.
    /// </summary>
    /// <param name="p_x">A IRISDateTime value to convert</param>
    /// <returns>A DateTime object that is converted from the IRISDateTime value passed to the method</returns>
    /// <exception cref="System.InvalidOperationException"> if p_x is null.</exception>
    public static implicit operator DateTime(IRISDateTime p_x)
    {
      // A null instance cannot be converted and throws rather than returning a default DateTime.
      if (!p_x.m_defined)
        throw new InvalidOperationException();
      return p_x.m_value;
    }

    //
    // Add and Subtract
    //

    /// <summary>
    /// Returns a new IRISDateTime that adds the value specified by TimeSpan to the value of this instance.
    /// </summary>
    /// <param name="p_x">An IRISDateTime object</param>
    /// <param name="p_t">A TimeSpan object</param>
    /// <returns>An IRISDateTime whose value is the sum of the date and time represented by this instance and and the time interval represented by value.</returns>
    public static IRISDateTime operator +(IRISDateTime p_x, TimeSpan p_t)
    {
      // Null propagates through the operator; with a non-null value, a result outside the range
      // throws OverflowException from the constructor. DateTime addition can also throw
      // ArgumentOutOfRangeException first when the result goes past DateTime.MaxValue.
      return p_x.IsNull ? IRISDateTime.Null : new IRISDateTime(p_x.m_value + p_t);
    }

    /// <summary>
    /// Returns a new IRISDateTime that decreases the date and time by value.
    /// </summary>
    /// <param name="p_x">An IRISDateTime object</param>
    /// <param name="p_t">A TimeSpan object</param>
    /// <returns>An IRISDateTime whose value is the date and time represented by this instance minus the time interval represented by value.</returns>
    public static IRISDateTime operator -(IRISDateTime p_x, TimeSpan p_t)
    {
      return p_x.IsNull ? IRISDateTime.Null : new IRISDateTime(p_x.m_value - p_t);
    }

    //
    // CompareTo and Equals - for sorting and conditional checks
    //

    /// <summary>
    /// Compares this instance with a specified IRISDateTime object and indicates whether this instance is earlier than, the same as, or later than the specified InterSystems SQL  datetime object.
    /// </summary>
    /// <param name="p_obj">An IRISDateTime object to compare.</param>
    /// <returns>A signed number indicating the relative values of this instance and the value parameter.</returns>
    /// <exception cref="System.ArgumentException"> if p_obj is not a IRISDateTime.</exception>
    public int CompareTo(Object p_obj)
    {
      if (p_obj is IRISDateTime)
      {
        IRISDateTime x = (IRISDateTime)p_obj;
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
            // Both sides are known to be non-null at this point, so the nullable results always
            // have a value and .Value cannot throw.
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
      // Unlike ==, this treats two nulls as equal, so it follows the usual Equals contract and can
      // be used in collections.
      if (!(p_obj is IRISDateTime))
        return false;
      IRISDateTime x = (IRISDateTime)p_obj;
      // m_value is compared too, but every path that clears m_defined leaves m_value at its
      // default, so two nulls normally compare equal.
      return (m_value == x.m_value) && (m_defined == x.m_defined);
    }

    //
    // Comparisons
    //

    /// <summary>
    /// Determines whether two IRISDateTime objects have the same value.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if true, false if false, Null IRISType.Null IRISType if the result is Null value.</returns>
    public static System.Nullable<bool> Equals(IRISDateTime p_x, IRISDateTime p_y)
    {
      return p_x == p_y;
    }

    /// <summary>
    /// Equality operator. Determines whether two IRISDateTime objects have the same value.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if so, false if not, Null if either p_x or p_y is Null</returns>
    public static System.Nullable<bool> operator ==(IRISDateTime p_x, IRISDateTime p_y)
    {
      // Following SQL semantics, a comparison with null yields neither true nor false, so code
      // like "if ((a == b).Value)" throws when either side is null.
      if (!p_x.m_defined || !p_y.m_defined)
        return null;
      return (p_x.m_value == p_y.m_value);
    }

    /// <summary>
    /// Determines whether two IRISDateTime objects do not have the same value.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if true, false if false, Null IRISType.Null IRISType if the result is Null value.</returns>
    public static System.Nullable<bool> NotEquals(IRISDateTime p_x, IRISDateTime p_y)
    {
      return p_x != p_y;
    }

    /// <summary>
    /// Inequality operator. Determines whether two IRISDateTime objects do not have the same value.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if not, false if so, Null if either p_x or p_y is Null</returns>
    public static System.Nullable<bool> operator !=(IRISDateTime p_x, IRISDateTime p_y)
    {
      if (!p_x.m_defined || !p_y.m_defined)
        return null;
      return (p_x.m_value != p_y.m_value);
    }

    /// <summary>
    /// Determines whether the first IRISDateTime objects is greater than the second IRISDateTime objects.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if true, false if false, Null IRISType.Null IRISType if the result is Null value.</returns>
    public static System.Nullable<bool> GreaterThan(IRISDateTime p_x, IRISDateTime p_y)
    {
      return p_x > p_y;
    }

    /// <summary>
    /// Greater than operator. Determines whether the first IRISDateTime objects is greater than the second IRISDateTime objects.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if p_x > p_y, false if p_x < p_y, Null if either p_x or p_y is Null</returns>
    public static System.Nullable<bool> operator >(IRISDateTime p_x, IRISDateTime p_y)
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
    public static System.Nullable<bool> LessThan(IRISDateTime p_x, IRISDateTime p_y)
    {
      return p_x < p_y;
    }

    /// <summary>
    /// Less than operator. Determines whether the first IRISDateTime objects is less than the second IRISDateTime objects.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if p_x < p_y, false if p_x > p_y, Null if either p_x or p_y is Null</returns>
    public static System.Nullable<bool> operator <(IRISDateTime p_x, IRISDateTime p_y)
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
    /// <returns>Boolean true if true, false if false, Null IRISType.Null IRISType if the result is Null value</returns>
    public static System.Nullable<bool> GreaterThanOrEqual(IRISDateTime p_x, IRISDateTime p_y)
    {
      return p_x >= p_y;
    }

    /// <summary>
    /// Greater than or equal operator. Determines whether the first IRISDateTime objects is greater than the second IRISDateTime objects.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if p_x >= p_y, false if p_x < p_y, Null if either p_x or p_y is Null</returns>
    public static System.Nullable<bool> operator >=(IRISDateTime p_x, IRISDateTime p_y)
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
    /// <returns>Boolean true if true, false if false, Null IRISType.Null IRISType if the result is Null value.</returns>
    public static System.Nullable<bool> LessThanOrEqual(IRISDateTime p_x, IRISDateTime p_y)
    {
      return p_x <= p_y;
    }

    /// <summary>
    /// Less than or equal opeator. Determines whether the first IRISDateTime objects is less than or equal to the second IRISDateTime objects.
    /// </summary>
    /// <param name="p_x">The first object to compare</param>
    /// <param name="p_y">The second object to compare</param>
    /// <returns>Boolean true if p_x >= p_y, false if p_x < p_y, Null if either p_x or p_y is Null</returns>
    public static System.Nullable<bool> operator <=(IRISDateTime p_x, IRISDateTime p_y)
    {
      if (!p_x.m_defined || !p_y.m_defined)
        return null;
      return (p_x.m_value <= p_y.m_value);
    }

    //
    // Unary Operators
    //

    /// <summary>
    /// Returns a String that represents the current IRISDateTime object.
    /// </summary>
    /// <returns>A string that represents the current IRISDateTime object.</returns>
    public override string ToString()
    {
      return (m_defined) ? m_value.ToString() : "Null";
    }

    /// <summary>
    /// Returns the hash code for this IRISDateTime object.
    /// </summary>
    /// <returns>A <see cref="System.Int32">System.Int32</see> number representing a hash code for the current IRISDateTime object.</returns>
    public override int GetHashCode()
    {
      // A null hashes the same as a value holding default(DateTime), which is consistent with
      // Equals because Equals also compares m_defined.
      return m_value.GetHashCode();
    }

    // Other Methods

    /// <summary>
    /// Converts the specified String representation of a date and time to its IRISDateTime equivalent.
    /// </summary>
    /// <param name="p_s">DateTime string</param>
    /// <returns>IRISDateTime object that is parsed from the string.</returns>
    public static IRISDateTime Parse(String p_s)
    {
      DateTime date;
      try
      {
        // The invariant culture is tried first, so the fixed formats below are used only when this
        // parse throws FormatException.
        date = DateTime.Parse(p_s, CultureInfo.InvariantCulture);
      }
      catch (FormatException)
      {
        // The fallback formats use the current culture's month names and AM/PM designators, so the
        // same text can parse differently on different machines.
        DateTimeFormatInfo dateTimeInfo = (DateTimeFormatInfo)CultureInfo.CurrentCulture.GetFormat(typeof(DateTimeFormatInfo));
        date = DateTime.ParseExact(p_s, x_DateTimeFormats, dateTimeInfo, DateTimeStyles.AllowWhiteSpaces);
      }
      // Text that parses to a date before 1840-12-31 throws OverflowException here instead of
      // FormatException.
      return new IRISDateTime(date);
    }

    //
    // Internal methods used by ADO.NET for sending/receiving values to/from the server.
    //

    /// <summary>
    /// Used to retrieve the number of an IRIS integer.
    /// </summary>
    /// <param name="val">The integer to parse.</param>
    /// <returns>The integer number.</returns>
    private int GetDigit(char val)
    {
      // This assumes the caller has already checked that val is an ASCII digit; other characters
      // give values outside 0 to 9.
      return val - '0';
    }


    /// <summary>
    /// Initialize a Timestamp instance with a DateTime serialized string.
    /// </summary>
    /// <param name="strVal">A DateTime serialized with "yyyy-MM-dd HH:mm:ss.fff" format.</param>
    internal void Init(string strVal)
    {
      // The exception is created before validation begins, so it is allocated even when the string
      // turns out to be valid.
      var ex = new IRISObjException("invalid TimeStamp format"); //a shared exception used for all the validations of the passed-in string.

      // The fixed part "yyyy-MM-dd HH:mm:ss" is exactly 19 characters, and the fraction is
      // optional after that.
      if (strVal.Length < 19)
        throw ex;

      // Only the shape is checked here. Out-of-range fields such as month 13 pass this test and
      // then fail later in the DateTime constructor with ArgumentOutOfRangeException, not with
      // IRISObjException.
      if (!char.IsDigit(strVal[0]) || !char.IsDigit(strVal[1]) || !char.IsDigit(strVal[2]) || !char.IsDigit(strVal[3]) ||
          (!char.Equals('-', strVal[4])) ||
          !char.IsDigit(strVal[5]) || !char.IsDigit(strVal[6]) ||
          (!char.Equals('-', strVal[7])) ||
          !char.IsDigit(strVal[8]) || !char.IsDigit(strVal[9]) ||
          (!char.Equals(' ', strVal[10])) ||
          !char.IsDigit(strVal[11]) || !char.IsDigit(strVal[12]) ||
          (!char.Equals(':', strVal[13])) ||
          !char.IsDigit(strVal[14]) || !char.IsDigit(strVal[15]) ||
          (!char.Equals(':', strVal[16])) ||
          !char.IsDigit(strVal[17]) || !char.IsDigit(strVal[18]))
        throw ex;

      if (strVal.Length > 19)
      {
        if (!char.Equals('.', strVal[19]))
          throw ex;

        // Only the first three fractional digits are validated; the characters after them are not
        // checked, except that a fourth is read for rounding.
        if ((strVal.Length > 20 && !char.IsDigit(strVal[20])) ||
            (strVal.Length > 21 && !char.IsDigit(strVal[21])) ||
            (strVal.Length > 22 && !char.IsDigit(strVal[22])))
          throw ex;
      }

      //absolutely pass, construct the value from the string.
      int year = GetDigit(strVal[0]) * 1000 + GetDigit(strVal[1]) * 100 + GetDigit(strVal[2]) * 10 + GetDigit(strVal[3]);
      int month = GetDigit(strVal[5]) * 10 + GetDigit(strVal[6]);
      int day = GetDigit(strVal[8]) * 10 + GetDigit(strVal[9]);
      int hour = GetDigit(strVal[11]) * 10 + GetDigit(strVal[12]);
      int minute = GetDigit(strVal[14]) * 10 + GetDigit(strVal[15]);
      int second = GetDigit(strVal[17]) * 10 + GetDigit(strVal[18]);

      //millisecond [optional].
      int millisecond = 0;
      // A string of exactly 20 characters ends with a bare '.' and is accepted as zero
      // milliseconds.
      if (strVal.Length > 20)
      {
        // Each fraction digit is scaled to a millisecond count: ".5" becomes 500, ".05" becomes 50
        // and ".123" becomes 123.
        millisecond = GetDigit(strVal[20]);

        if (strVal.Length > 21)
        {
          millisecond = millisecond * 10 + GetDigit(strVal[21]);

          if (strVal.Length > 22)
          {
            millisecond = millisecond * 10 + GetDigit(strVal[22]);

            if (strVal.Length > 23)
            {
              // A fourth fractional digit of 5 or more rounds up, so ".1235" becomes 124 ms and
              // ".9995" becomes 1000 ms, which AddMilliseconds carries into the next second.
              if (GetDigit(strVal[23]) > 4)
                millisecond++;
            }
          }
          else
            millisecond = millisecond * 10;
        }
        else
          millisecond = millisecond * 100;
      }

      // The fraction is added after construction so that a value rounded up to 1000 ms carries
      // into the seconds rather than being rejected by the constructor. This path does not check
      // the 1840 minimum.
      m_value = new DateTime(year, month, day, hour, minute, second).AddMilliseconds(millisecond);
      m_defined = true;
    }

    /// <summary>
    /// Reads the next object from the MsgReader.
    /// </summary>
    /// <param name="reader">The IO MsgReader from where the object is read.</param>
    internal void GetNext(MsgReader reader)
    {
      string strVal;
      reader.GetNext(out strVal);
      // A null string from the reader marks a null value, and in that case m_value keeps whatever
      // it held before.
      m_defined = (strVal != null);
      if (m_defined)
        Init(strVal);
    }

    /// <summary>
    /// Writes a null marker when the value is null, otherwise the millisecond-precision text form
    /// read back by Init, so any ticks below a millisecond are dropped.
    /// </summary>
    internal void PutNext(MsgWriter writer)
    {
      if (!m_defined)
        writer.PutNext();
      else
        writer.PutNext(m_value.ToString(zobjvalFormat));
    }

    /// <summary>
    /// Used for formatting C# DateTime values to the IRISDateTime format required by the server.
    /// </summary>
    /// <param name="dateTime">The value to format.</param>
    /// <returns>Formatted string value.</returns>
    internal static String ToServerType(DateTime dateTime)
    {
      // The format writes HH in 24-hour clock and a '.' before the milliseconds, which is the
      // exact layout that Init accepts.
      return dateTime.ToString(zobjvalFormat);
    }

  }
}
