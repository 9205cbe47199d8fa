#region CacheDate
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using InterSystems.Data.CacheClient.ObjBind.IO;
using InterSystems.Data.CacheClient;

namespace InterSystems.Data.CacheTypes
{
	/// <summary>
	/// Represents a date value that may be undefined (null).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct CacheDate : IComparable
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
		/// Represents the null CacheDate value
		/// </summary>
		public static readonly CacheDate Null;

		/// <summary>
		/// Represents the smallest possible value of CacheDate.
		/// </summary>
		public static readonly CacheDate MinValue = m_MinValue;

		/// <summary>
		/// Represents the largest possible value of CacheDate.
		/// </summary>
		public static readonly CacheDate MaxValue = DateTime.MaxValue;

		/// <summary>
		/// The number of Cache ticks in 1 day
		/// </summary>
		public const long CacheTicksPerDay = 864000000000L;

		/// <summary>
		/// The number of Cache ticks in 1 hour
		/// </summary>
		public const long CacheTicksPerHour = 36000000000L;

		/// <summary>
		/// The number of Cache ticks in 1 millisecond
		/// </summary>
		public const long CacheTicksPerMillisecond = 10000L;

		/// <summary>
		/// The number of Cache ticks in 1 minute
		/// </summary>
		public const long CacheTicksPerMinute = 600000000L;

		/// <summary>
		/// The number of Cache ticks in 1 second
		/// </summary>
		public const long CacheTicksPerSecond = 10000000L;

		/// <summary>
		/// The maximum number of ticks used by CacheDateTime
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
		/// Constructs a new CacheDate object with the supplied date
		/// </summary>
		/// <param name="p_value">A DateTime to represent as a CacheDate</param>
		public CacheDate(DateTime p_value)
		{
			// DateTime cannot exceed MaxValue, so only the lower bound can reject here.
			if(p_value < m_MinValue || p_value > DateTime.MaxValue)
			{
				m_defined = false;
				throw new OverflowException("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
			else
			{
				m_value = p_value;
				m_defined = true;
			}
		}

		/// <summary>
		/// Constructs a new CacheDate object from a DateTime's Ticks
		/// </summary>
		/// <param name="p_ticks">The ticks from DateTime.Ticks to create a CacheDate from.</param>
		public CacheDate(long p_ticks)
		{
			// MaxTicks equals DateTime.MaxValue.Ticks, the last tick of 12/31/9999.
			if(p_ticks < m_MinValue.Ticks || p_ticks > MaxTicks)
			{
				m_defined = false;
				throw new OverflowException("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
			else
			{
				m_value = new DateTime(p_ticks);
				m_defined = true;
			}
		}

		/// <summary>
		/// Constructs a new CacheDate object from Cache's Date and Time representation
		/// </summary>
		/// <param name="p_dayTicks">Number of rounded days in ticks</param>
		/// <param name="p_timeTicks">Number of seconds in ticks</param>
		public CacheDate(long p_dayTicks, long p_timeTicks)
		{
			// Day 1, time 0 gives 1/2/1900 midnight; time ticks equal to a full day are accepted
			// and roll into the next day.
			long ticks = m_BaseDate.Ticks + p_dayTicks * CacheTicksPerDay + p_timeTicks;
			if(ticks < m_MinValue.Ticks || ticks > MaxTicks || p_timeTicks < 0 || p_timeTicks > CacheTicksPerDay)
			{
				m_defined = false;
				throw new OverflowException("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}

			m_value = new DateTime(ticks);
			m_defined = true;
		}

		/// <summary>
		/// Constructs a new CacheDateTime
		/// </summary>
		/// <param name="p_year">The year part of the CacheDateTime</param>
		/// <param name="p_month">The month part of the CacheDateTime</param>
		/// <param name="p_day">The day part of the CacheDateTime</param>
		/// <remarks>Invalid date values cause an OverflowException</remarks>
		public CacheDate(int p_year, int p_month, int p_day)
		{
			// Invalid parts such as month 13 throw from DateTime and are rethrown as
			// OverflowException, as is the range check.
			try
			{
				DateTime tmpVal = new DateTime(p_year, p_month, p_day);
				if(tmpVal.Ticks < m_MinValue.Ticks)
				{
					m_defined = false;
					throw new OverflowException("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}

				m_value = tmpVal;
				m_defined = true;
			}
			catch(Exception)
			{
				m_defined = false;
				throw new OverflowException("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		/// <summary>
		/// Constructs a new CacheDateTime
		/// </summary>
		/// <param name="p_year">The year part of the CacheDateTime</param>
		/// <param name="p_month">The month part of the CacheDateTime</param>
		/// <param name="p_day">The day part of the CacheDateTime</param>
		/// <param name="p_calendar">Teh calendar that is used to intepret the time</param>
		/// <remarks>Invalid date values cause an OverflowException</remarks>
		public CacheDate(int p_year, int p_month, int p_day, Calendar p_calendar)
		{
			try
			{
				DateTime tmpVal = new DateTime(p_year, p_month, p_day, p_calendar);
				if(tmpVal.Ticks < m_MinValue.Ticks)
				{
					m_defined = false;
					throw new OverflowException("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}

				m_value = tmpVal;
				m_defined = true;
			}
			catch(Exception)
			{
				m_defined = false;
				throw new OverflowException("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		/// <summary>
		/// Constructs a new CacheDateTime
		/// </summary>
		/// <param name="p_year">The year part of the CacheDateTime</param>
		/// <param name="p_month">The month part of the CacheDateTime</param>
		/// <param name="p_day">The day part of the CacheDateTime</param>
		/// <param name="p_hour">The hour part of the CacheDateTime</param>
		/// <param name="p_minute">The minute part of the CacheDateTime</param>
		/// <param name="p_second">The second part of the CacheDateTime</param>
		/// <remarks>Invalid date and time values cause an OverflowException</remarks>
		public CacheDate(int p_year, int p_month, int p_day, int p_hour, int p_minute, int p_second)
		{
			try
			{
				DateTime tmpVal = new DateTime(p_year, p_month, p_day, p_hour, p_minute, p_second);
				if(tmpVal.Ticks < m_MinValue.Ticks)
				{
					m_defined = false;
					throw new OverflowException("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}

				m_value = tmpVal;
				m_defined = true;
			}
			catch(Exception)
			{
				m_defined = false;
				throw new OverflowException("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		/// <summary>
		/// Constructs a new CacheDateTime
		/// </summary>
		/// <param name="p_year">The year part of the CacheDateTime</param>
		/// <param name="p_month">The month part of the CacheDateTime</param>
		/// <param name="p_day">The day part of the CacheDateTime</param>
		/// <param name="p_hour">The hour part of the CacheDateTime</param>
		/// <param name="p_minute">The minute part of the CacheDateTime</param>
		/// <param name="p_second">The second part of the CacheDateTime</param>
		/// <param name="p_calendar">Teh calendar that is used to intepret the time</param>
		/// <remarks>Invalid date and time values cause an OverflowException</remarks>
		public CacheDate(int p_year, int p_month, int p_day, int p_hour, int p_minute, int p_second, Calendar p_calendar)
		{
			try
			{
				DateTime tmpVal = new DateTime(p_year, p_month, p_day, p_hour, p_minute, p_second, p_calendar);
				if(tmpVal.Ticks < m_MinValue.Ticks)
				{
					m_defined = false;
					throw new OverflowException("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}

				m_value = tmpVal;
				m_defined = true;
			}
			catch(Exception)
			{
				m_defined = false;
				throw new OverflowException("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		/// <summary>
		/// Constructs a new CacheDateTime
		/// </summary>
		/// <param name="p_year">The year part of the CacheDateTime</param>
		/// <param name="p_month">The month part of the CacheDateTime</param>
		/// <param name="p_day">The day part of the CacheDateTime</param>
		/// <param name="p_hour">The hour part of the CacheDateTime</param>
		/// <param name="p_minute">The minute part of the CacheDateTime</param>
		/// <param name="p_second">The second part of the CacheDateTime</param>
		/// <param name="p_millisecond">The millisecond part of the CacheDateTime</param>
		/// <remarks>Invalid date and time values cause an OverflowException</remarks>
		public CacheDate(int p_year, int p_month, int p_day, int p_hour, int p_minute, int p_second, int p_millisecond)
		{
			try
			{
				DateTime tmpVal = new DateTime(p_year, p_month, p_day, p_hour, p_minute, p_second, p_millisecond);
				if(tmpVal.Ticks < m_MinValue.Ticks)
				{
					m_defined = false;
					throw new OverflowException("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}

				m_value = tmpVal;
				m_defined = true;
			}
			catch(Exception)
			{
				m_defined = false;
				throw new OverflowException("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		/// <summary>
		/// Constructs a new CacheDateTime
		/// </summary>
		/// <param name="p_year">The year part of the CacheDateTime</param>
		/// <param name="p_month">The month part of the CacheDateTime</param>
		/// <param name="p_day">The day part of the CacheDateTime</param>
		/// <param name="p_hour">The hour part of the CacheDateTime</param>
		/// <param name="p_minute">The minute part of the CacheDateTime</param>
		/// <param name="p_second">The second part of the CacheDateTime</param>
		/// <param name="p_millisecond">The millisecond part of the CacheDateTime</param>
		/// <param name="p_calendar">Teh calendar that is used to intepret the time</param>
		/// <remarks>Invalid date and time values cause an OverflowException</remarks>
		public CacheDate(int p_year, int p_month, int p_day, int p_hour, int p_minute, int p_second, int p_millisecond, Calendar p_calendar)
		{
			try
			{
				DateTime tmpVal = new DateTime(p_year, p_month, p_day, p_hour, p_minute, p_second, p_millisecond, p_calendar);
				if(tmpVal.Ticks < m_MinValue.Ticks)
				{
					m_defined = false;
					throw new OverflowException("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}

				m_value = tmpVal;
				m_defined = true;
			}
			catch(Exception)
			{
				m_defined = false;
				throw new OverflowException("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		/// <summary>
		/// Represents whether the CacheDate object is undefined.
		/// </summary>
		/// <remarks>
		/// The opposite of HasValue
		/// </remarks>
		public bool IsNull
		{
			get{return !m_defined;}
		}

		/// <summary>
		/// Represents whether the CacheDate object is defined.
		/// </summary>
		/// <remarks>
		/// The opposite of IsNull
		/// </remarks>
		public bool HasValue
		{
			get{return !IsNull;}
		}

		/// <summary>
		/// Represents the DateTime value of the CacheDate object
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
		/// Represents the rounded day of the CacheDate in Ticks
		/// </summary>
		/// <value>
		/// Day of the CacheDate in Ticks
		/// </value>
		public long DayTicks
		{
			get
			{
				if (!m_defined)
					throw new InvalidOperationException();
				else
					return (m_value.Ticks - m_BaseDate.Ticks) / CacheTicksPerDay;
			}
		}

		/// <summary>
		/// Represents the time of the CacheDate in Ticks
		/// </summary>
		/// <value>
		/// Time of the CacheDate in Ticks
		/// </value>
		public long TimeTicks
		{
			get
			{
				if (!m_defined)
					throw new InvalidOperationException();
				else
					return m_value.Ticks % CacheTicksPerDay;
			}
		}

		public static implicit operator CacheDate(DateTime p_x)
		{
			return new CacheDate(p_x);
		}

		public static implicit operator DateTime(CacheDate p_x)
		{
			if(!p_x.m_defined)
			{
				throw new InvalidOperationException();
			}
			return p_x.m_value;
		}

		/// <summary>
		/// Adds a TimeSpan to a CacheDate
		/// </summary>
		/// <param name="p_x">The CacheDate</param>
		/// <param name="p_t">The TimeSpan</param>
		/// <returns>CacheDate</returns>
		public static CacheDate operator + (CacheDate p_x, TimeSpan p_t)
		{
			// Arithmetic on a null date yields null; a result outside the range throws
			// OverflowException.
			if(!p_x.m_defined)
			{
				return Null;
			}
			return new CacheDate(p_x.m_value + p_t);
		}

		/// <summary>
		/// Subtracts a TimeSpan from a CacheDate
		/// </summary>
		/// <param name="p_x">The CacheDate</param>
		/// <param name="p_t">The TimeSpan</param>
		/// <returns>CacheDate</returns>
		public static CacheDate operator - (CacheDate p_x, TimeSpan p_t)
		{
			if(!p_x.m_defined)
			{
				return Null;
			}
			return new CacheDate(p_x.m_value-p_t);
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
			if (p_obj is CacheDate)
			{
				CacheDate c = (CacheDate)p_obj;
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
			// Comparing with anything that is not a CacheDate, including null, throws.
			throw new ArgumentException();
		}

        /// <summary>
        /// Returns a value indicating whether the value of this instance is equal to the value of the specified CacheDate instance.
        /// </summary>
        /// <param name="p_obj">A CacheDate object.</param>
        /// 
        /// <returns>true if the value parameter equals the value of this instance; otherwise, false.</returns>
		public override bool Equals(object p_obj)
		{
			if (p_obj is CacheDate)
			{
				CacheDate cd = (CacheDate)p_obj;
				// Unlike ==, which returns null when either side is null, two null dates are
				// Equals.
				return (m_value == cd.m_value) && (m_defined == cd.m_defined);
			}
			return false;
		}

        /// <summary>
        /// Returns a value indicating whether the value of one CacheDate instance is equal to the value of another CacheDate instance.
        /// </summary>
        /// <param name="p_x">A CacheDate object.</param>
        /// <param name="p_y">A CacheDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return whether they are
        /// equal or not
        /// </returns>
		public static bool? Equals(CacheDate p_x, CacheDate p_y)
		{
			// Returns null when either date is null, so this is not the same as the instance
			// Equals.
			return (p_x == p_y);
		}

        /// <summary>
        /// Returns a value indicating whether the value of one CacheDate instance is equal to the value of another CacheDate instance.
        /// </summary>
        /// <param name="p_x">A CacheDate object.</param>
        /// <param name="p_y">A CacheDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return whether they are
        /// equal or not
        /// </returns>
		public static bool? operator == (CacheDate p_x, CacheDate p_y)
		{
			if(p_x.m_defined && p_y.m_defined)
			{
				return (p_x.m_value == p_y.m_value);
			}
			return null;
		}

        /// <summary>
        /// Returns a value indicating whether the value of one CacheDate instance isn't equal to the value of another CacheDate instance.
        /// </summary>
        /// <param name="p_x">A CacheDate object.</param>
        /// <param name="p_y">A CacheDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return whether they aren't
        /// equal or not
        /// </returns>
		public static bool? NotEquals(CacheDate p_x, CacheDate p_y)
		{
			return (p_x != p_y);
		}

        /// <summary>
        /// Returns a value indicating whether the value of one CacheDate instance isn't equal to the value of another CacheDate instance.
        /// </summary>
        /// <param name="p_x">A CacheDate object.</param>
        /// <param name="p_y">A CacheDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return whether they aren't
        /// equal or not
        /// </returns>
		public static bool? operator != (CacheDate p_x, CacheDate p_y)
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
        /// <param name="p_x">A CacheDate object.</param>
        /// <param name="p_y">A CacheDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return the boolean result.
        /// </returns>
		public static bool? GreaterThan(CacheDate p_x, CacheDate p_y)
		{
			return (p_x > p_y);
		}

        /// <summary>
        /// Returns a value indicating whether p_x is greater than p_y.
        /// </summary>
        /// <param name="p_x">A CacheDate object.</param>
        /// <param name="p_y">A CacheDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return the boolean result.
        /// </returns>
		public static bool? operator > (CacheDate p_x, CacheDate p_y)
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
        /// <param name="p_x">A CacheDate object.</param>
        /// <param name="p_y">A CacheDate object to compare to this instance.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return the boolean result.
        /// </returns>
		public static bool? LessThan(CacheDate p_x, CacheDate p_y)
		{
			return (p_x < p_y);
		}

        /// <summary>
        /// Returns a value indicating whether p_x is less than p_y.
        /// </summary>
        /// <param name="p_x">A CacheDate object.</param>
        /// <param name="p_y">A CacheDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return the boolean result.
        /// </returns>
		public static bool? operator < (CacheDate p_x, CacheDate p_y)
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
        /// <param name="p_x">A CacheDate object.</param>
        /// <param name="p_y">A CacheDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return the boolean result.
        /// </returns>
		public static bool? GreaterThanOrEqual(CacheDate p_x, CacheDate p_y)
		{
			return (p_x >= p_y);
		}

        /// <summary>
        /// Returns a value indicating whether p_x is greater than or equal to p_y.
        /// </summary>
        /// <param name="p_x">A CacheDate object.</param>
        /// <param name="p_y">A CacheDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return the boolean result.
        /// </returns>
		public static bool? operator >= (CacheDate p_x, CacheDate p_y)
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
        /// <param name="p_x">A CacheDate object.</param>
        /// <param name="p_y">A CacheDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return the boolean result.
        /// </returns>
		public static bool? LessThanOrEqual(CacheDate p_x, CacheDate p_y)
		{
			return (p_x <= p_y);
		}

        /// <summary>
        /// Returns a value indicating whether p_x is less than or equal to p_y.
        /// </summary>
        /// <param name="p_x">A CacheDate object.</param>
        /// <param name="p_y">A CacheDate object.</param>
        /// 
        /// <returns>
        /// If either argument is undefined, return null. Otherwise, return the boolean result.
        /// </returns>
		public static bool? operator <= (CacheDate p_x, CacheDate p_y)
		{

			if(p_x.m_defined && p_y.m_defined)
			{
				return(p_x.m_value <= p_y.m_value);
			}
			return null;
		}

		/// <summary>
		/// Returns the string representation of the CacheDate object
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
		/// Get's the hashcode for the current CacheDate object
		/// </summary>
		/// <returns>A hash code</returns>
		public override int GetHashCode()
		{
			// Uses only the stored DateTime; a null date hashes the default DateTime.
			return m_value.GetHashCode();
		}

		/// <summary>
		/// Parses a valid DateTime string representation and produces a CacheDate object
		/// </summary>
		/// <param name="p_s">The DateTime string representation</param>
		/// <returns>CacheDate</returns>
		public static CacheDate Parse(string p_s)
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
            return new CacheDate(tmpValue);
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

		internal static CacheDate GetNext (MsgReader reader, ClientTypeId typeId)
		{
			bool isNull;
			long val;
			reader.GetNext(out val, out isNull);
			if (isNull) {
				return Null;
			}
			// The default struct is null until Init sets the value and marks it defined.
			CacheDate result = new CacheDate();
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
	#endregion CacheDate
}
