/*
 * CacheDateTime wraps a .NET DateTime with a separate defined flag, so one struct can hold either
 * a timestamp from 1840-12-31 to DateTime.MaxValue or a Null. Every constructor checks that range
 * and throws OverflowException when it is broken, and arithmetic goes back through those
 * constructors, so out-of-range results fail there as well. Comparison operators return bool? and
 * give null when either side is Null, while CompareTo and Equals(object) give a total ordering in
 * which Null sorts first. For the wire format, PutNext writes "yyyy-MM-dd HH:mm:ss.fff" and Init
 * reads that layout back, rounding any extra fraction to milliseconds.
 */
using System;
using System.Globalization;
using InterSystems.Data.CacheClient.ObjBind.IO;

namespace InterSystems.Data.CacheTypes
{
	#region CacheDateTime struct

	[System.Runtime.InteropServices.StructLayout (System.Runtime.InteropServices.LayoutKind.Sequential)]
	public struct CacheDateTime : IComparable
	{
		#region Constants & Statics

		/// <summary>
		/// These tick counts match .NET's 100-nanosecond DateTime ticks, for example 10,000 per
		/// millisecond and 864,000,000,000 per day.
		/// </summary>
		public const long CacheTicksPerDay = 864000000000L;
		public const long CacheTicksPerHour = 36000000000L;
		public const long CacheTicksPerMillisecond = 10000L;
		public const long CacheTicksPerMinute = 600000000L;
		public const long CacheTicksPerSecond = 10000000L;

		/// <summary>
		/// Lower bound used by every constructor; earlier dates raise OverflowException.
		/// </summary>
		private static readonly DateTime m_MinValue = new DateTime(1840, 12, 31);
		/// <summary>
		/// Equals DateTime.MaxValue.Ticks, the last tick of 9999-12-31.
		/// </summary>
		private const long MaxTicks = 3155378975999999999L;
		/// <summary>
		/// Day zero for DayTicks and for the two-argument (day, time) constructor.
		/// </summary>
		private static readonly DateTime m_BaseDate = new DateTime(1900, 1, 1);
		/// <summary>
		/// Fallback layouts for Parse, tried only after invariant-culture parsing throws
		/// FormatException.
		/// </summary>
		private static readonly string[] x_DateTimeFormats
			= new string[] { "MMM d yyyy hh:mm:ss:ffftt", "MMM d yyyy hh:mm:ss:fff", "d MMM yyyy hh:mm:ss:ffftt", "d MMM yyyy hh:mm:ss:fff", "hh:mm:ss:ffftt", "hh:mm:ss:fff", "yyMMdd", "yyyyMMdd" };

		/// <summary>
		/// Layout written by PutNext; Init accepts exactly this shape, so values keep their
		/// milliseconds through the round trip.
		/// </summary>
		private static readonly string zobjvalFormat = "yyyy-MM-dd HH:mm:ss.fff";
		/// <summary>
		/// The default struct has m_defined false, which is what makes it the Null value.
		/// </summary>
		public static readonly CacheDateTime Null = new CacheDateTime();
		public static readonly CacheDateTime MinValue = m_MinValue;
		public static readonly CacheDateTime MaxValue = DateTime.MaxValue;

		#endregion

		#region Fields
		/// <summary>
		/// Meaningful only while m_defined is true; for Null it keeps its default value, which
		/// Equals and GetHashCode still read.
		/// </summary>
		private DateTime m_value;

		/// <summary>
		/// Describes if an instance of this struct is Null or has a Value.
		/// </summary>
		private bool m_defined;
		#endregion

		#region Constructors
        public CacheDateTime (DateTime p_value)
		{
            // Dates before 1840-12-31 are rejected. The upper bound is DateTime.MaxValue itself.
            if (p_value < m_MinValue || p_value > DateTime.MaxValue)
			{
                m_defined = false;
				throw new OverflowException ("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
            m_value = p_value;
            m_defined = true;
		}

		/// <summary>
		/// Takes raw DateTime ticks counted from 0001-01-01, not ticks counted from the 1900 base
		/// date.
		/// </summary>
		public CacheDateTime (long p_ticks)
		{
            if (p_ticks < m_MinValue.Ticks || p_ticks > MaxTicks)
			{
                m_defined = false;
				throw new OverflowException ("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
			m_value = new DateTime (p_ticks);
            m_defined = true;
		}

		public CacheDateTime (long p_dayTicks, long p_timeTicks)
		{
			// Example: day 1 and 6 hours of time ticks (216,000,000,000) give 1900-01-02 06:00. A
			// negative day count moves the date back before 1900.
			long ticks = m_BaseDate.Ticks + (p_dayTicks) * CacheTicksPerDay + p_timeTicks;
            // The time part may be anything from 0 up to a full day inclusive. A full day simply
            // rolls over into the next date.
            if (ticks < m_MinValue.Ticks || ticks > MaxTicks || p_timeTicks < 0 || p_timeTicks > CacheTicksPerDay)
			{
                m_defined = false;
				throw new OverflowException ("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}

            m_value = new DateTime(ticks);
            m_defined = true;
		}
		public CacheDateTime (int p_year, int p_month, int p_day)
		{
			// Any failure, including the ArgumentOutOfRangeException that DateTime throws for
			// something like month 13, comes out as the same OverflowException.
			try
			{
				DateTime dt = new DateTime (p_year, p_month, p_day);
				if (dt.Ticks < m_MinValue.Ticks)
				{
                    m_defined = false;
					throw new OverflowException ("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}
                m_value = dt;
                m_defined = true;
			}
			catch (Exception)
			{
                m_defined = false;
				throw new OverflowException ("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		public CacheDateTime (int p_year, int p_month, int p_day, Calendar p_calendar)
		{
			try
			{
				DateTime dt = new DateTime (p_year, p_month, p_day, p_calendar);
				if (dt.Ticks < m_MinValue.Ticks)
				{
                    m_defined = false;
					throw new OverflowException ("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}
                m_value = dt;
                m_defined = true;
			}
			catch (Exception)
			{
                m_defined = false;
				throw new OverflowException ("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		public CacheDateTime (int p_year, int p_month, int p_day, int p_hour, int p_minute, int p_second)
		{
			try
			{
                DateTime dt = new DateTime(p_year, p_month, p_day, p_hour, p_minute, p_second);
				if (dt.Ticks < m_MinValue.Ticks)
				{
                    m_defined = false;
					throw new OverflowException ("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}
                m_value = dt;
                m_defined = true;
			}
			catch (Exception)
			{
                m_defined = false;
				throw new OverflowException ("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		public CacheDateTime (int p_year, int p_month, int p_day, int p_hour, int p_minute, int p_second, Calendar p_calendar)
		{
			try
			{
                DateTime dt = new DateTime(p_year, p_month, p_day, p_hour, p_minute, p_second, p_calendar);
				if (dt.Ticks < m_MinValue.Ticks)
				{
                    m_defined = false;
					throw new OverflowException ("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}
                m_value = dt;
                m_defined = true;
			}
			catch (Exception)
			{
                m_defined = false;
				throw new OverflowException ("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		public CacheDateTime (int p_year, int p_month, int p_day, int p_hour, int p_minute, int p_second, int p_millisecond)
		{
			try
			{
				DateTime dt = new DateTime(p_year, p_month, p_day, p_hour, p_minute, p_second, p_millisecond);
				if (dt.Ticks < m_MinValue.Ticks)
				{
                    m_defined = false;
					throw new OverflowException ("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}
                m_value = dt;
                m_defined = true;
			}
			catch (Exception)
			{
                m_defined = false;
				throw new OverflowException ("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}

		public CacheDateTime (int p_year, int p_month, int p_day, int p_hour, int p_minute, int p_second, int p_millisecond, Calendar p_calendar)
		{
			try
			{
				DateTime dt = new DateTime(p_year, p_month, p_day, p_hour, p_minute, p_second, p_millisecond, p_calendar);
				if (dt.Ticks < m_MinValue.Ticks)
				{
                    m_defined = false;
					throw new OverflowException ("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
				}
                m_value = dt;
                m_defined = true;
			}
			catch (Exception)
			{
                m_defined = false;
				throw new OverflowException ("CacheDateTime overflow. Must be between 12/31/1840 12:00:00 AM and 12/31/9999 11:59:59 PM.");
			}
		}
		#endregion

		#region Properties
        /// <summary>
        /// Gets whether or not the instance has been set to a "Null" value.
        /// </summary>
        public bool IsNull
        {
            get { return !m_defined; }
        }

		/// <summary>
		/// Gets .NET DateTime value.
		/// </summary>
		public DateTime Value
		{
			get
			{
                if (IsNull)
                {
                    throw new System.InvalidOperationException();
                }
				return m_value;
			}
		}
        /// <summary>
        /// Whole days since 1900-01-01, counted between midnights, so 1899-12-31 12:00
        /// gives -1.
        /// </summary>
        public long DayTicks 
        {
            get
            {
                if (!m_defined)
                {
                    throw new System.InvalidOperationException();
                }
                // Both terms are whole-day counts, so the time of day drops out. Example:
                // 1900-01-02 06:00 gives 1.
                return m_value.Ticks / CacheTicksPerDay - m_BaseDate.Ticks / CacheTicksPerDay;
            }
        }
        public long TimeTicks 
        {
            get
            {
                if (!m_defined)
                {
                    throw new System.InvalidOperationException();
                }
                // Ticks since that day's midnight. Example: 06:00 gives 216,000,000,000.
                return m_value.Ticks % CacheTicksPerDay;
            }
        }

		#endregion

		#region Operator overloading

		/// <summary>
		/// Because the conversion calls the checked constructor, an implicit conversion of a date
		/// before 1840-12-31 throws OverflowException.
		/// </summary>
		public static implicit operator CacheDateTime (DateTime p_x)
		{
			return new CacheDateTime (p_x);
		}

		/// <summary>
		/// Converting Null to DateTime throws InvalidOperationException instead of producing a
		/// default date.
		/// </summary>
		public static implicit operator DateTime (CacheDateTime p_x)
		{
            if (!p_x.m_defined)
            {
                throw new System.InvalidOperationException();
            }
			return p_x.m_value;
		}
        public static CacheDateTime operator+ (CacheDateTime p_x, TimeSpan p_t)
        {
            // Adding to Null gives Null. A defined result is range-checked by the constructor.
            if (!(p_x.m_defined))
                return CacheDateTime.Null;
            return new CacheDateTime(p_x.m_value + p_t);
        }
        public static CacheDateTime operator- (CacheDateTime p_x, TimeSpan p_t)
        {
            // Subtracting from Null gives Null. A defined result is range-checked by the
            // constructor.
            if (!(p_x.m_defined))
                return CacheDateTime.Null;
            return new CacheDateTime(p_x.m_value - p_t);
        }
		#endregion

		#region Overridden Methods
		public int CompareTo (object p_obj)
		{
			// Null sorts before every defined value, and two Nulls compare equal. Any other
			// argument type, including null, throws ArgumentException.
			if (p_obj is CacheDateTime)
			{
				CacheDateTime comp = (CacheDateTime) p_obj;

				if (this.IsNull)
				{
					if (comp.IsNull)
						return 0;
					else
						return -1;
				}
				if (comp.IsNull)
					return 1;

				// Reading .Value is safe here because both sides are known to be defined, so the
				// operator cannot return null.
				if ((this < comp).Value)
					return -1;

				if ((this > comp).Value)
					return 1;

				return 0;
			}
			throw new ArgumentException ();
		}

		/// <summary>
		/// Unlike operator==, this gives a plain bool. It treats two Nulls as equal because their
		/// m_value fields are both default.
		/// </summary>
		public override bool Equals (object p_obj)
		{
			if (!(p_obj is CacheDateTime))
				return false;
			CacheDateTime comp = (CacheDateTime) p_obj;
            return this.m_value == comp.m_value && this.m_defined == comp.m_defined;
		}
		public static bool? Equals (CacheDateTime p_x, CacheDateTime p_y)
		{
			return p_x == p_y;
		}
		/// <summary>
		/// The result follows SQL-style three-valued logic and is null when either side is Null.
		/// Callers therefore need .Value or ?? before using it in an if statement.
		/// </summary>
		public static bool? operator== (CacheDateTime p_x, CacheDateTime p_y)
		{
			if (!(p_x.m_defined && p_y.m_defined))
				return null;
			return p_x.m_value == p_y.m_value;
		}

		public static bool? NotEquals (CacheDateTime p_x, CacheDateTime p_y)
		{
			return p_x != p_y;
		}
		public static bool? operator!= (CacheDateTime p_x, CacheDateTime p_y)
		{
			if (!(p_x.m_defined && p_y.m_defined))
				return null;
			return p_x.m_value != p_y.m_value;
		}

		public static bool? GreaterThan (CacheDateTime p_x, CacheDateTime p_y)
		{
			return p_x > p_y;
		}
		public static bool? operator> (CacheDateTime p_x, CacheDateTime p_y)
		{
			if (!(p_x.m_defined && p_y.m_defined))
				return null;
			return p_x.m_value > p_y.m_value;
		}

		public static bool? LessThan (CacheDateTime p_x, CacheDateTime p_y)
		{
			return p_x < p_y;
		}
		public static bool? operator< (CacheDateTime p_x, CacheDateTime p_y)
		{
			if (!(p_x.m_defined && p_y.m_defined))
				return null;
			return p_x.m_value < p_y.m_value;
		}

		public static bool? GreaterThanOrEqual (CacheDateTime p_x, CacheDateTime p_y)
		{
			return p_x >= p_y;
		}
		public static bool? operator>= (CacheDateTime p_x, CacheDateTime p_y)
		{
			if (!(p_x.m_defined && p_y.m_defined))
				return null;
			return p_x.m_value >= p_y.m_value;
		}

		public static bool? LessThanOrEqual (CacheDateTime p_x, CacheDateTime p_y)
		{
			return p_x <= p_y;
		}

		public static bool? operator<= (CacheDateTime p_x, CacheDateTime p_y)
		{
			if (!(p_x.m_defined && p_y.m_defined))
				return null;
			return p_x.m_value <= p_y.m_value;
		}

		/// <summary>
		/// A defined value uses DateTime's default format for the current culture.
		/// </summary>
		public override string ToString ()
		{
            if (!m_defined)
            {
                return "Null";
            } 
			return m_value.ToString ();
		}
		/// <summary>
		/// Only m_value is hashed. Null therefore hashes like default(DateTime), which agrees with
		/// Equals treating all Nulls as equal.
		/// </summary>
		public override int GetHashCode ()
		{
			return m_value.GetHashCode ();
		}

		/// <summary>
		/// Tries invariant-culture parsing first, then the exact fallback layouts in the current
		/// culture with surrounding whitespace allowed. The result still has to pass the range
		/// check.
		/// </summary>
		public static CacheDateTime Parse (string p_s)
		{
			DateTime dt;
			try
			{
				dt = DateTime.Parse(p_s, CultureInfo.InvariantCulture);
			}
			catch (FormatException)
			{
				DateTimeFormatInfo dtf = (DateTimeFormatInfo)CultureInfo.CurrentCulture.GetFormat (typeof (DateTimeFormatInfo));
				dt = DateTime.ParseExact(p_s, x_DateTimeFormats, dtf, DateTimeStyles.AllowWhiteSpaces);
			}
			return new CacheDateTime (dt);
		}

		#endregion

		#region Serialization
		/// <summary>
		/// Expects a character already checked to be an ASCII digit and returns its numeric value.
		/// </summary>
		private int GetDigit(char val)
		{
			return val - '0';
		}
		/// <summary>
		/// Parses "yyyy-MM-dd HH:mm:ss" with an optional "." and fraction digits. Any layout
		/// mismatch in the first 23 characters throws CacheObjException.
		/// </summary>
		internal void Init (string strVal)
		{
			CacheObjException ex = new CacheObjException ( "invalid TimeStamp format");
			if (strVal.Length < 19)
				throw ex;
			if (!char.IsDigit(strVal[ 0]) || !char.IsDigit(strVal[ 1])
				||!char.IsDigit(strVal[ 2]) || !char.IsDigit(strVal[ 3]) || strVal[ 4] != '-'
				||!char.IsDigit(strVal[ 5]) || !char.IsDigit(strVal[ 6]) || strVal[ 7] != '-'
				||!char.IsDigit(strVal[ 8]) || !char.IsDigit(strVal[ 9]) || strVal[10] != ' '
				||!char.IsDigit(strVal[11]) || !char.IsDigit(strVal[12]) || strVal[13] != ':'
				||!char.IsDigit(strVal[14]) || !char.IsDigit(strVal[15]) || strVal[16] != ':'
				||!char.IsDigit(strVal[17]) || !char.IsDigit(strVal[18]))
				throw  ex;
			// Each of positions 19 to 22 is checked only if the string reaches it: first the '.',
			// then up to three fraction digits.
			if (strVal.Length > 19 && strVal[19] != '.' 
				|| strVal.Length > 20 && !char.IsDigit(strVal[20])
				|| strVal.Length > 21 && !char.IsDigit(strVal[21])
				|| strVal.Length > 22 && !char.IsDigit(strVal[22])) throw ex;

			int y, m, d, hh, mm, ss, fr;
			y  = GetDigit(strVal[0])* 1000 + GetDigit(strVal[1])* 100 + GetDigit(strVal[2])* 10 + GetDigit(strVal[3]);
			m  = GetDigit(strVal[5])* 10 + GetDigit(strVal[6]);
			d  = GetDigit(strVal[8])* 10 + GetDigit(strVal[9]);
			hh = GetDigit(strVal[11])* 10 + GetDigit(strVal[12]);
			mm = GetDigit(strVal[14])* 10 + GetDigit(strVal[15]);
			ss = GetDigit(strVal[17])* 10 + GetDigit(strVal[18]);
			fr = 0;
			// The fraction is scaled to milliseconds. ".5" gives 500, ".12" gives 120 and ".123"
			// gives 123. A bare trailing "." leaves it at 0.
			if (strVal.Length > 20)
			{
				fr = GetDigit(strVal[20]);
				if (strVal.Length > 21)
				{
					fr = fr*10 + GetDigit(strVal[21]);
					if (strVal.Length > 22)
					{
						fr = fr*10 + GetDigit(strVal[22]);
						if (strVal.Length > 23)
						{
							// A fourth fraction digit rounds to the nearest millisecond. ".1235"
							// gives 124, and anything after that digit is ignored.
							if (GetDigit(strVal[23]) > 4) fr ++;
						}
					}
					else
						fr *= 10;
				}
				else
					fr *= 100;
			}
			// AddMilliseconds lets a rounded-up 999 carry into the next second. Example:
			// "…:59.9996" becomes :00 of the next minute.
			m_value = new DateTime(y,m,d,hh,mm,ss).AddMilliseconds(fr);
            m_defined = true;
		}

		/// <summary>
		/// A null string from the reader means Null. Any other string goes through Init.
		/// </summary>
		internal void GetNext (MsgReader reader)
		{
			string buf;
            reader.GetNext(out buf);
            m_defined = buf != null;
			if (buf != null) Init(buf);
		}

		/// <summary>
		/// Null is written with the empty PutNext(). Defined values are written as text in
		/// zobjvalFormat.
		/// </summary>
		internal void PutNext (MsgWriter writer)
		{
            if (!m_defined)
            {
                writer.PutNext();
                return;
            }
            writer.PutNext(m_value.ToString(zobjvalFormat));
		}
		#endregion
	}
	#endregion
}
