#region IRISDate
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using InterSystems.Data.IRISClient.ObjBind.IO;
using InterSystems.Data.IRISClient;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// Represents a date value that may be undefined (null).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct IRISDate : IComparable
	{
		/// <summary>
		/// Day 0 of the server's date format; 12/31/1840 is the earliest value any constructor
		/// accepts.
		/// </summary>
		private static readonly DateTime m_MinValue = new DateTime(1840, 12, 31);
		/// <summary>
		/// Origin for DayTicks and the two-part constructor, unlike m_MinValue, which is the origin
		/// for the wire format.
		/// </summary>
		private static readonly DateTime m_BaseDate = new DateTime(1900, 1, 1);
		private DateTime m_value;
		private bool m_defined;

		/// <summary>
		/// Represents the null IRISDate value
		/// </summary>
		public static readonly IRISDate Null;

		/// <summary>
		/// Represents the smallest possible value of IRISDate.
		/// </summary>
		public static readonly IRISDate MinValue = m_MinValue;

		/// <summary>
		/// Represents the largest possible value of IRISDate.
		/// </summary>
		public static readonly IRISDate MaxValue = DateTime.MaxValue;

		/// <summary>
		/// The number of Cache ticks in 1 day
		/// </summary>
		public const long IRISTicksPerDay = 864000000000L;

		/// <summary>
		/// The number of Cache ticks in 1 hour
		/// </summary>
		public const long IRISTicksPerHour = 36000000000L;

		/// <summary>
		/// The number of Cache ticks in 1 millisecond
		/// </summary>
		public const long IRISTicksPerMillisecond = 10000L;

		/// <summary>
		/// The number of Cache ticks in 1 minute
		/// </summary>
		public const long IRISTicksPerMinute = 600000000L;

		/// <summary>
		/// The number of Cache ticks in 1 second
		/// </summary>
		public const long IRISTicksPerSecond = 10000000L;

		/// <summary>
		/// The maximum number of ticks used by IRISDateTime
		/// </summary>
		/// <remarks>The maximum number of ticks is that of 12/31/9999 11:59:59 PM</remarks>
		private const long MaxTicks = 3155378975999999999L;
		/// <summary>
		/// Offset in days between the alternate date format and the tDate format; GetNext adds it
		/// and PutNext subtracts it.
		/// </summary>
		private const int MVDateDiff = 46385;

		/// <summary>
		/// Fallback patterns for Parse, tried only after an invariant-culture parse fails.
		/// </summary>
		private static readonly string[] x_DateTimeFormats = {
			"MMM d yyyy hh:mm:ss:ffftt",
			"MMM d yyyy hh:mm:ss:fff",
			"d MMM yyyy hh:mm:ss:ffftt",
			"d MMM yyyy hh:mm:ss:fff",
			"hh:mm:ss:ffftt",
			"hh:mm:ss:fff",
			"yyMMdd",
			"yyyyMMdd"};

		/// <summary>
		/// Constructs a new IRISDate object with the supplied date
		/// </summary>
		/// <param name="p_value">A DateTime to represent as a IRISDate</param>
		public IRISDate(DateTime p_value)
		{
			// DateTime cannot exceed MaxValue, so only the lower bound can reject here.
			if(p_value < m_MinValue || p_value > DateTime.MaxValue)
			{
				m_defined = false;
				throw new OverflowException("IRISDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
			else
			{
				m_value = p_value;
				m_defined = true;
			}
		}

		/// <summary>
		/// Constructs a new IRISDate object from a DateTime's Ticks
		/// </summary>
		/// <param name="p_ticks">The ticks from DateTime.Ticks to create a IRISDate from.</param>
		public IRISDate(long p_ticks)
		{
			// MaxTicks equals DateTime.MaxValue.Ticks, the last tick of 12/31/9999.
			if(p_ticks < m_MinValue.Ticks || p_ticks > MaxTicks)
			{
				m_defined = false;
				throw new OverflowException("IRISDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
			else
			{
				m_value = new DateTime(p_ticks);
				m_defined = true;
			}
		}

		/// <summary>
		/// Constructs a new IRISDate object from Cache's Date and Time representation
		/// </summary>
		/// <param name="p_dayTicks">Number of rounded days in ticks</param>
		/// <param name="p_timeTicks">Number of seconds in ticks</param>
		public IRISDate(long p_dayTicks, long p_timeTicks)
		{
			// Day 1, time 0 gives 1/2/1900 midnight; time ticks equal to a full day are accepted
			// and roll into the next day.
			long ticks = m_BaseDate.Ticks + p_dayTicks * IRISTicksPerDay + p_timeTicks;
			if(ticks < m_MinValue.Ticks || ticks > MaxTicks || p_timeTicks < 0 || p_timeTicks > IRISTicksPerDay)
			{
				m_defined = false;
				throw new OverflowException("IRISDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}

			m_value = new DateTime(ticks);
			m_defined = true;
		}

		/// <summary>
		/// Constructs a new IRISDateTime
		/// </summary>
		/// <param name="p_year">The year part of the IRISDateTime</param>
		/// <param name="p_month">The month part of the IRISDateTime</param>
		/// <param name="p_day">The day part of the IRISDateTime</param>
		/// <remarks>Invalid date values cause an OverflowException</remarks>
		public IRISDate(int p_year, int p_month, int p_day)
		{
			// Invalid parts such as month 13 throw from DateTime and are rethrown as
			// OverflowException, as is the range check.
			try
			{
				DateTime tmpVal = new DateTime(p_year, p_month, p_day);
				if(tmpVal.Ticks < m_MinValue.Ticks)
				{
					m_defined = false;
					throw new OverflowException("IRISDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}

				m_value = tmpVal;
				m_defined = true;
			}
			catch(Exception)
			{
				m_defined = false;
				throw new OverflowException("IRISDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		/// <summary>
		/// Constructs a new IRISDateTime
		/// </summary>
		/// <param name="p_year">The year part of the IRISDateTime</param>
		/// <param name="p_month">The month part of the IRISDateTime</param>
		/// <param name="p_day">The day part of the IRISDateTime</param>
		/// <param name="p_calendar">Teh calendar that is used to intepret the time</param>
		/// <remarks>Invalid date values cause an OverflowException</remarks>
		public IRISDate(int p_year, int p_month, int p_day, Calendar p_calendar)
		{
			try
			{
				DateTime tmpVal = new DateTime(p_year, p_month, p_day, p_calendar);
				if(tmpVal.Ticks < m_MinValue.Ticks)
				{
					m_defined = false;
					throw new OverflowException("IRISDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}

				m_value = tmpVal;
				m_defined = true;
			}
			catch(Exception)
			{
				m_defined = false;
				throw new OverflowException("IRISDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		/// <summary>
		/// Constructs a new IRISDateTime
		/// </summary>
		/// <param name="p_year">The year part of the IRISDateTime</param>
		/// <param name="p_month">The month part of the IRISDateTime</param>
		/// <param name="p_day">The day part of the IRISDateTime</param>
		/// <param name="p_hour">The hour part of the IRISDateTime</param>
		/// <param name="p_minute">The minute part of the IRISDateTime</param>
		/// <param name="p_second">The second part of the IRISDateTime</param>
		/// <remarks>Invalid date and time values cause an OverflowException</remarks>
		public IRISDate(int p_year, int p_month, int p_day, int p_hour, int p_minute, int p_second)
		{
			try
			{
				DateTime tmpVal = new DateTime(p_year, p_month, p_day, p_hour, p_minute, p_second);
				if(tmpVal.Ticks < m_MinValue.Ticks)
				{
					m_defined = false;
					throw new OverflowException("IRISDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}

				m_value = tmpVal;
				m_defined = true;
			}
			catch(Exception)
			{
				m_defined = false;
				throw new OverflowException("IRISDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		/// <summary>
		/// Constructs a new IRISDateTime
		/// </summary>
		/// <param name="p_year">The year part of the IRISDateTime</param>
		/// <param name="p_month">The month part of the IRISDateTime</param>
		/// <param name="p_day">The day part of the IRISDateTime</param>
		/// <param name="p_hour">The hour part of the IRISDateTime</param>
		/// <param name="p_minute">The minute part of the IRISDateTime</param>
		/// <param name="p_second">The second part of the IRISDateTime</param>
		/// <param name="p_calendar">Teh calendar that is used to intepret the time</param>
		/// <remarks>Invalid date and time values cause an OverflowException</remarks>
		public IRISDate(int p_year, int p_month, int p_day, int p_hour, int p_minute, int p_second, Calendar p_calendar)
		{
			try
			{
				DateTime tmpVal = new DateTime(p_year, p_month, p_day, p_hour, p_minute, p_second, p_calendar);
				if(tmpVal.Ticks < m_MinValue.Ticks)
				{
					m_defined = false;
					throw new OverflowException("IRISDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}

				m_value = tmpVal;
				m_defined = true;
			}
			catch(Exception)
			{
				m_defined = false;
				throw new OverflowException("IRISDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		/// <summary>
		/// Constructs a new IRISDateTime
		/// </summary>
		/// <param name="p_year">The year part of the IRISDateTime</param>
		/// <param name="p_month">The month part of the IRISDateTime</param>
		/// <param name="p_day">The day part of the IRISDateTime</param>
		/// <param name="p_hour">The hour part of the IRISDateTime</param>
		/// <param name="p_minute">The minute part of the IRISDateTime</param>
		/// <param name="p_second">The second part of the IRISDateTime</param>
		/// <param name="p_millisecond">The millisecond part of the IRISDateTime</param>
		/// <remarks>Invalid date and time values cause an OverflowException</remarks>
		public IRISDate(int p_year, int p_month, int p_day, int p_hour, int p_minute, int p_second, int p_millisecond)
		{
			try
			{
				DateTime tmpVal = new DateTime(p_year, p_month, p_day, p_hour, p_minute, p_second, p_millisecond);
				if(tmpVal.Ticks < m_MinValue.Ticks)
				{
					m_defined = false;
					throw new OverflowException("IRISDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}

				m_value = tmpVal;
				m_defined = true;
			}
			catch(Exception)
			{
				m_defined = false;
				throw new OverflowException("IRISDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		/// <summary>
		/// Constructs a new IRISDateTime
		/// </summary>
		/// <param name="p_year">The year part of the IRISDateTime</param>
		/// <param name="p_month">The month part of the IRISDateTime</param>
		/// <param name="p_day">The day part of the IRISDateTime</param>
		/// <param name="p_hour">The hour part of the IRISDateTime</param>
		/// <param name="p_minute">The minute part of the IRISDateTime</param>
		/// <param name="p_second">The second part of the IRISDateTime</param>
		/// <param name="p_millisecond">The millisecond part of the IRISDateTime</param>
		/// <param name="p_calendar">Teh calendar that is used to intepret the time</param>
		/// <remarks>Invalid date and time values cause an OverflowException</remarks>
		public IRISDate(int p_year, int p_month, int p_day, int p_hour, int p_minute, int p_second, int p_millisecond, Calendar p_calendar)
		{
			try
			{
				DateTime tmpVal = new DateTime(p_year, p_month, p_day, p_hour, p_minute, p_second, p_millisecond, p_calendar);
				if(tmpVal.Ticks < m_MinValue.Ticks)
				{
					m_defined = false;
					throw new OverflowException("IRISDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}

				m_value = tmpVal;
				m_defined = true;
			}
			catch(Exception)
			{
				m_defined = false;
				throw new OverflowException("IRISDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		/// <summary>
		/// Represents whether the IRISDate object is undefined.
		/// </summary>
		/// <remarks>
		/// The opposite of HasValue
		/// </remarks>
		public bool IsNull
		{
			get{return !m_defined;}
		}

		/// <summary>
		/// Represents whether the IRISDate object is defined.
		/// </summary>
		/// <remarks>
		/// The opposite of IsNull
		/// </remarks>
		public bool HasValue
		{
			get{return !IsNull;}
		}

		/// <summary>
		/// Represents the DateTime value of the IRISDate object
		/// </summary>
		/// <value>
		/// DateTime value of the object
		/// </value>
		public DateTime Value
		{
			get
			{
				// Reading the value of a null date throws rather than returning a default.
				if (IsNull)
					throw new InvalidOperationException();
				else
					return m_value;
			}
		}

		/// <summary>
		/// Represents the rounded day of the IRISDate in Ticks
		/// </summary>
		/// <value>
		/// Day of the IRISDate in Ticks
		/// </value>
		public long DayTicks
		{
			get
			{
				if (!m_defined)
					throw new InvalidOperationException();
				else
					return (m_value.Ticks - m_value.Ticks % IRISTicksPerDay - m_BaseDate.Ticks) / IRISTicksPerDay;
			}
		}

		/// <summary>
		/// Represents the time of the IRISDate in Ticks
		/// </summary>
		/// <value>
		/// Time of the IRISDate in Ticks
		/// </value>
		public long TimeTicks
		{
			get
			{
				if (!m_defined)
					throw new InvalidOperationException();
				else
					return m_value.Ticks % IRISTicksPerDay;
			}
		}

		public static implicit operator IRISDate(DateTime p_x)
		{
			return new IRISDate(p_x);
		}

		public static implicit operator DateTime(IRISDate p_x)
		{
			if(!p_x.m_defined)
			{
				throw new InvalidOperationException();
			}
			return p_x.m_value;
		}

		/// <summary>
		/// Adds a TimeSpan to a IRISDate
		/// </summary>
		/// <param name="p_x">The IRISDate</param>
		/// <param name="p_t">The TimeSpan</param>
		/// <returns>IRISDate</returns>
		public static IRISDate operator + (IRISDate p_x, TimeSpan p_t)
		{
			// Arithmetic on a null date yields null; a result outside the range throws
			// OverflowException.
			if(!p_x.m_defined)
			{
				return Null;
			}
			return new IRISDate(p_x.m_value + p_t);
		}

		/// <summary>
		/// Subtracts a TimeSpan from a IRISDate
		/// </summary>
		/// <param name="p_x">The IRISDate</param>
		/// <param name="p_t">The TimeSpan</param>
		/// <returns>IRISDate</returns>
		public static IRISDate operator - (IRISDate p_x, TimeSpan p_t)
		{
			if(!p_x.m_defined)
			{
				return Null;
			}
			return new IRISDate(p_x.m_value-p_t);
		}

        /// <summary>
        /// Returns a value indicating how this instance compares to the specified object.
        /// </summary>
        /// <param name="p_obj">An object to compare to this instance.</param>
        /// 
        /// <returns>A value indicating how this instance compares to the specified object.
        /// Return Value -Description 
        /// Less than zero -This instance is less than value.
        /// Zero -This instance is equal to value.
        /// Greater than zero -This instance is greater than value, or value is a null reference.
        /// </returns>
		public int CompareTo(object p_obj)
		{
			if (p_obj is IRISDate)
			{
				IRISDate c = (IRISDate)p_obj;
				if (IsNull)
				{
					if(c.IsNull)
						return 0;
					else
						return -1;
				}
				else if (c.IsNull)
				{
					return 1;
				}
				else
				{
					// Both sides are defined here, so the nullable comparisons always have a
					// value.
					if((this < c).Value)
						return -1;
					else if((this > c).Value)
						return 1;
					return 0;

				}
			}
			// Comparing with anything that is not a IRISDate, including null, throws.
			throw new ArgumentException();
		}

        /// <summary>
        /// Returns a value indicating whether the value of this instance is equal to the value of the specified IRISDate instance.
        /// </summary>
        /// <param name="p_obj">A IRISDate object.</param>
        /// 
        /// <returns>true if the value parameter equals the value of this instance; otherwise, false.</returns>
		public override bool Equals(object p_obj)
		{
			if (p_obj is IRISDate)
			{
				IRISDate cd = (IRISDate)p_obj;
				// Unlike ==, which returns null when either side is null, two null dates are
				// Equals.
				return (m_value == cd.m_value) && (m_defined == cd.m_defined);
			}
			return false;
		}

        /// <summary>
        /// Returns a value indicating whether the value of one IRISDate instance is equal to the value of another IRISDate instance.
        /// </summary>
        /// <param name="p_x">A IRISDate object.</param>
        /// <param name="p_y">A IRISDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return whether they are
        /// equal or not
        /// </returns>
		public static bool? Equals(IRISDate p_x, IRISDate p_y)
		{
			// Returns null when either date is null, so this is not the same as the instance
			// Equals.
			return (p_x == p_y);
		}

        /// <summary>
        /// Returns a value indicating whether the value of one IRISDate instance is equal to the value of another IRISDate instance.
        /// </summary>
        /// <param name="p_x">A IRISDate object.</param>
        /// <param name="p_y">A IRISDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return whether they are
        /// equal or not
        /// </returns>
		public static bool? operator == (IRISDate p_x, IRISDate p_y)
		{
			if(p_x.m_defined && p_y.m_defined)
			{
				return (p_x.m_value == p_y.m_value);
			}
			return null;
		}

        /// <summary>
        /// Returns a value indicating whether the value of one IRISDate instance isn't equal to the value of another IRISDate instance.
        /// </summary>
        /// <param name="p_x">A IRISDate object.</param>
        /// <param name="p_y">A IRISDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return whether they aren't
        /// equal or not
        /// </returns>
		public static bool? NotEquals(IRISDate p_x, IRISDate p_y)
		{
			return (p_x != p_y);
		}

        /// <summary>
        /// Returns a value indicating whether the value of one IRISDate instance isn't equal to the value of another IRISDate instance.
        /// </summary>
        /// <param name="p_x">A IRISDate object.</param>
        /// <param name="p_y">A IRISDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return whether they aren't
        /// equal or not
        /// </returns>
		public static bool? operator != (IRISDate p_x, IRISDate p_y)
		{
            if (p_x.m_defined && p_y.m_defined)
			{
				return (p_x.m_value != p_y.m_value);
			}
			return null;
		}

        /// <summary>
        /// Returns a value indicating whether p_x is greater than p_y.
        /// </summary>
        /// <param name="p_x">A IRISDate object.</param>
        /// <param name="p_y">A IRISDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return the boolean result.
        /// </returns>
		public static bool? GreaterThan(IRISDate p_x, IRISDate p_y)
		{
			return (p_x > p_y);
		}

        /// <summary>
        /// Returns a value indicating whether p_x is greater than p_y.
        /// </summary>
        /// <param name="p_x">A IRISDate object.</param>
        /// <param name="p_y">A IRISDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return the boolean result.
        /// </returns>
		public static bool? operator > (IRISDate p_x, IRISDate p_y)
		{
			if(p_x.m_defined && p_y.m_defined)
			{
				return(p_x.m_value > p_y.m_value);
			}
			return null;
		}

        /// <summary>
        /// Returns a value indicating whether p_x is less than p_y.
        /// </summary>
        /// <param name="p_x">A IRISDate object.</param>
        /// <param name="p_y">A IRISDate object to compare to this instance.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return the boolean result.
        /// </returns>
		public static bool? LessThan(IRISDate p_x, IRISDate p_y)
		{
			return (p_x < p_y);
		}

        /// <summary>
        /// Returns a value indicating whether p_x is less than p_y.
        /// </summary>
        /// <param name="p_x">A IRISDate object.</param>
        /// <param name="p_y">A IRISDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return the boolean result.
        /// </returns>
		public static bool? operator < (IRISDate p_x, IRISDate p_y)
		{
			if(p_x.m_defined && p_y.m_defined)
			{
				return(p_x.m_value < p_y.m_value);
			}
			return null;
		}

        /// <summary>
        /// Returns a value indicating whether p_x is greater than or equal to p_y.
        /// </summary>
        /// <param name="p_x">A IRISDate object.</param>
        /// <param name="p_y">A IRISDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return the boolean result.
        /// </returns>
		public static bool? GreaterThanOrEqual(IRISDate p_x, IRISDate p_y)
		{
			return (p_x >= p_y);
		}

        /// <summary>
        /// Returns a value indicating whether p_x is greater than or equal to p_y.
        /// </summary>
        /// <param name="p_x">A IRISDate object.</param>
        /// <param name="p_y">A IRISDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return the boolean result.
        /// </returns>
		public static bool? operator >= (IRISDate p_x, IRISDate p_y)
		{
			if(p_x.m_defined && p_y.m_defined)
			{
				return(p_x.m_value >= p_y.m_value);
			}
			return null;
		}

        /// <summary>
        /// Returns a value indicating whether p_x is less than or equal to p_y.
        /// </summary>
        /// <param name="p_x">A IRISDate object.</param>
        /// <param name="p_y">A IRISDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return the boolean result.
        /// </returns>
		public static bool? LessThanOrEqual(IRISDate p_x, IRISDate p_y)
		{
			return (p_x <= p_y);
		}

        /// <summary>
        /// Returns a value indicating whether p_x is less than or equal to p_y.
        /// </summary>
        /// <param name="p_x">A IRISDate object.</param>
        /// <param name="p_y">A IRISDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return the boolean result.
        /// </returns>
		public static bool? operator <= (IRISDate p_x, IRISDate p_y)
		{

			if(p_x.m_defined && p_y.m_defined)
			{
				return(p_x.m_value <= p_y.m_value);
			}
			return null;
		}

		/// <summary>
		/// Returns the string representation of the IRISDate object
		/// </summary>
		/// <seealso cref="System.String.ToString()"/>
		public override string ToString()
		{
			if(!m_defined)
			{
				return "Null";
			}

			return m_value.ToString();
		}

		/// <summary>
		/// Get's the hashcode for the current IRISDate object
		/// </summary>
		/// <returns>A hash code</returns>
		public override int GetHashCode()
		{
			// Uses only the stored DateTime; a null date hashes the default DateTime.
			return m_value.GetHashCode();
		}

		/// <summary>
		/// Parses a valid DateTime string representation and produces a IRISDate object
		/// </summary>
		/// <param name="p_s">The DateTime string representation</param>
		/// <returns>IRISDate</returns>
		public static IRISDate Parse(string p_s)
		{
            DateTime tmpValue;

			try
			{
				// Invariant culture is tried first; the current culture is used only for the fixed
				// fallback patterns.
				tmpValue = System.DateTime.Parse(p_s,System.Globalization.CultureInfo.InvariantCulture);
			}
			catch (System.FormatException)
			{
				DateTimeFormatInfo info = (DateTimeFormatInfo)System.Globalization.CultureInfo.CurrentCulture.GetFormat(typeof(DateTimeFormatInfo));
				tmpValue = System.DateTime.ParseExact(p_s, x_DateTimeFormats, info, DateTimeStyles.AllowWhiteSpaces);
			}
            return new IRISDate(tmpValue);
		}

		/// <summary>
		/// Initializes the date object from days since 12/31/1840
		/// </summary>
		/// <param name="hVal">Number of days since 12/31/1840</param>
		public void Init(long hVal)
		{
			// Day count from 12/31/1840: 0 gives 12/31/1840 and 1 gives 1/1/1841. No range check
			// is made.
			m_value = m_MinValue.AddDays((double) hVal);
			m_defined = true;
		}

		/// <summary>
		/// Initializes the date object from a server value of the given type, as GetNext reads it.
		/// </summary>
		internal void Init(long val, ClientTypeId typeId)
		{
			if (typeId == ClientTypeId.tDate)
				Init(val);
			else
				Init(val + MVDateDiff);
		}

		/// <summary>
		/// The server value of the given type, as PutNext writes it; null for the null date.
		/// </summary>
		internal object ToServerType(ClientTypeId typeId)
		{
			if (!m_defined)
				return null;
			long x = m_value.Subtract(m_MinValue).Days;
			if (typeId == ClientTypeId.tDate)
				return x;
			return x - MVDateDiff;
		}

		internal static IRISDate GetNext (MsgReader reader, ClientTypeId typeId)
		{
			bool isNull;
			long val;
			reader.GetNext(out val, out isNull);
			if (isNull) {
				return Null;
			}
			// The default struct is null until Init sets the value and marks it defined.
			IRISDate result = new IRISDate();
			if (typeId == ClientTypeId.tDate) {
				result.Init (val);
			} else {
				// Any type other than tDate is shifted by MVDateDiff into the tDate day count.
				result.Init (val + MVDateDiff);
			}
			return result;
		}

		internal void PutNext (MsgWriter writer, ClientTypeId typeId)
		{
			if (!m_defined) {
				writer.PutNext ();
			} else {
				// Whole days from 12/31/1840; any time of day is dropped, so 1/1/1841 6:00 PM
				// sends 1.
				int x = m_value.Subtract (m_MinValue).Days;
				if (typeId == ClientTypeId.tDate) {
					writer.PutNext ((long) x);
				} else {
					// Reverses the shift applied in GetNext.
					writer.PutNext ((long) x - MVDateDiff);
				}
			}
		}
	}
	#endregion IRISDate
}
