/*
 * CacheTime holds a time of day as a DateTime on 0001-01-01, with the date part always stripped,
 * together with a defined flag that marks Null. Constructors either build the time directly on day
 * one or take an input's ticks modulo one day, and they throw OverflowException for values they
 * reject. The + and - operators use a private constructor that throws once a result would run past
 * the end of the day. Comparisons follow the same three-valued, Null-aware rules as CacheDateTime.
 * On the wire the time travels as whole seconds since midnight, so milliseconds are lost when a
 * value goes through PutNext and GetNext.
 */
using System;
using System.Globalization;
using InterSystems.Data.CacheClient.ObjBind.IO;

namespace InterSystems.Data.CacheTypes
{
	#region CacheTime struct

	[System.Runtime.InteropServices.StructLayout (System.Runtime.InteropServices.LayoutKind.Sequential)]
	public struct CacheTime
	{
		#region Constants & Statics

		public const long CacheTicksPerDay = 864000000000L;
		public const long CacheTicksPerHour = 36000000000L;
		public const long CacheTicksPerMillisecond = 10000L;
		public const long CacheTicksPerMinute = 600000000L;
		public const long CacheTicksPerSecond = 10000000L;

		/// <summary>
		/// The range runs from tick 0 (00:00) to 863,999,999,999, one tick short of a full day.
		/// </summary>
		private static readonly DateTime m_MinValue = new DateTime ((long)0);
        private static readonly DateTime m_MaxValue = new DateTime ((long)863999999999L);
        private static readonly string[] x_DateTimeFormats
            = new string[] { "MMM d yyyy hh:mm:ss:ffftt", "MMM d yyyy hh:mm:ss:fff", "d MMM yyyy hh:mm:ss:ffftt", "d MMM yyyy hh:mm:ss:fff", "hh:mm:ss:ffftt", "hh:mm:ss:fff", "yyMMdd", "yyyyMMdd" };
        /// <summary>
        /// The default struct, with m_defined false.
        /// </summary>
        public static readonly CacheTime Null = new CacheTime();
        public static readonly CacheTime MinValue = m_MinValue;
        public static readonly CacheTime MaxValue = m_MaxValue;

		#endregion

		#region Fields
		/// <summary>
		/// Always falls on 0001-01-01, so its Ticks value equals the time-of-day offset.
		/// </summary>
		private DateTime m_value;
        /// <summary>
        /// Describes if an instance of this struct is Null or has a Value.
        /// </summary>
        private bool m_defined;

		#endregion

		#region Constructors
        public CacheTime (DateTime p_value)
		{
            if (p_value < m_MinValue || p_value > DateTime.MaxValue)
			{
                m_defined = false;
				throw new OverflowException ("CacheTime overflow. Time must be between 12:00:00 AM and 11:59:59 PM.");
			}
            // Drops the date part. Example: 2020-05-01 13:30 is stored as 13:30 on day one.
            m_value = new DateTime(p_value.Ticks % CacheTicksPerDay);
            m_defined = true;
		}
		/// <summary>
		/// Used only by + and -. It rejects results whose ticks exceed a day, so 23:00 + 2h throws.
		/// A result of exactly one day is allowed and wraps to 00:00, so 23:00 + 1h gives midnight.
		/// </summary>
		private CacheTime (DateTime p_value, bool p_ignored)
		{
            if (p_value < m_MinValue || p_value.Ticks > CacheTicksPerDay)
			{
                m_defined = false;
				throw new OverflowException ("CacheTime overflow. Time must be between 12:00:00 AM and 11:59:59 PM.");
			}
            m_value = new DateTime(p_value.Ticks % CacheTicksPerDay);
            m_defined = true;
		}

		/// <summary>
		/// Accepts raw ticks from 00:00 up to the last tick before midnight.
		/// </summary>
		public CacheTime (long p_ticks)
		{
            if (p_ticks < m_MinValue.Ticks || p_ticks > m_MaxValue.Ticks)
			{
                m_defined = false;
				throw new OverflowException ("CacheTime overflow. Time must be between 12:00:00 AM and 11:59:59 PM.");
			}
            m_value = new DateTime(p_ticks);
            m_defined = true;
		}
		public CacheTime (int p_hour, int p_minute, int p_second)
		{
			try
			{
				// Building the time on 0001-01-01 keeps it on day one. An hour of 24 or more makes
				// DateTime throw, and that exception is turned into OverflowException.
				DateTime dt = new DateTime(1, 1, 1, p_hour, p_minute, p_second);
				if (dt.Ticks < m_MinValue.Ticks)
				{
                    m_defined = false;
					throw new OverflowException ("CacheTime overflow. Time must be between 12:00:00 AM and 11:59:59 PM.");
				}
                m_value = dt;
                m_defined = true;
			}
			catch (Exception)
			{
                m_defined = false;
                throw new OverflowException("CacheTime overflow. Time must be between 12:00:00 AM and 11:59:59 PM.");
			}
		}

		public CacheTime (int p_hour, int p_minute, int p_second, Calendar p_calendar)
		{
			try
			{
				// Taking ticks modulo a day keeps only the time of day, because year 1 in another
				// calendar need not fall on DateTime's first day.
				DateTime dt = new DateTime(new DateTime(1, 1, 1, p_hour, p_minute, p_second, p_calendar).Ticks % CacheTicksPerDay);
				if (dt.Ticks < m_MinValue.Ticks)
				{
                    m_defined = false;
					throw new OverflowException ("CacheTime overflow. Time must be between 12:00:00 AM and 11:59:59 PM.");
				}
                m_value = dt;
                m_defined = true;
			}
			catch (Exception)
			{
                m_defined = false;
				throw new OverflowException ("CacheTime overflow. Time must be between 12:00:00 AM and 11:59:59 PM.");
			}
		}

		public CacheTime (int p_hour, int p_minute, int p_second, int p_millisecond)
		{
			try
			{
				DateTime dt = new DateTime(1, 1, 1, p_hour, p_minute, p_second, p_millisecond);
				if (dt.Ticks < m_MinValue.Ticks)
				{
                    m_defined = false;
					throw new OverflowException ("CacheTime overflow. Time must be between 12:00:00 AM and 11:59:59 PM.");
				}
                m_value = dt;
                m_defined = true;
			}
			catch (Exception)
			{
                m_defined = false;
				throw new OverflowException ("CacheTime overflow. Time must be between 12:00:00 AM and 11:59:59 PM.");
			}
		}

		public CacheTime (int p_day, int p_hour, int p_minute, int p_second, int p_millisecond, Calendar p_calendar)
		{
			try
			{
				// Only the time fields are used to build the value. The result is reduced to a
				// time of day, as in the other Calendar overload.
				DateTime dt = new DateTime(new DateTime(1, 1, 1, p_hour, p_minute, p_second, p_millisecond, p_calendar).Ticks % CacheTicksPerDay);
				if (dt.Ticks < m_MinValue.Ticks)
				{
                    m_defined = false;
					throw new OverflowException ("CacheTime overflow. Time must be between 12:00:00 AM and 11:59:59 PM.");
				}
                m_value = dt;
                m_defined = true;
			}
			catch (Exception)
			{
                m_defined = false;
				throw new OverflowException ("CacheTime overflow. Time must be between 12:00:00 AM and 11:59:59 PM.");
			}
		}
		#endregion

		#region Members
		/// <summary>
		/// Gets whether or not the instance has been set to a "Null" value.
		/// </summary>
		public bool IsNull
		{
            get { return !m_defined; }
        }

        /// <summary>
        /// Gets whether or not the instance holds a value.
        /// </summary>
        public bool HasValue
        {
            // Always the opposite of IsNull.
            get { return !IsNull; }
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
        public long TimeTicks 
        {
            get
            {
                if (!m_defined)
                {
                    throw new System.InvalidOperationException();
                }
                // Since the date is always day one, these ticks are the offset from midnight.
                return m_value.Ticks;
            }
        }
		#endregion

		#region Operator Overloading
		public static implicit operator CacheTime (DateTime p_x)
		{
			// The implicit conversion keeps only the time of day of the DateTime.
			return new CacheTime (p_x);
		}

		public static implicit operator DateTime (CacheTime p_x)
		{
            // Converting Null throws InvalidOperationException.
            if (!p_x.m_defined)
            {
                throw new System.InvalidOperationException();
            }
			return p_x.m_value;
		}
		public static CacheTime operator+ (CacheTime p_x, TimeSpan p_t)
		{
            // Null plus any span stays Null.
            if (!(p_x.m_defined))
                return CacheTime.Null;
			return new CacheTime (p_x.m_value + p_t, true);
		}
		public static CacheTime operator- (CacheTime p_x, TimeSpan p_t)
		{
            if (!(p_x.m_defined))
                return CacheTime.Null;
			try
			{
				// Subtracting past midnight would go before 0001-01-01. DateTime throws
				// ArgumentOutOfRangeException in that case, and it is reported here as
				// OverflowException.
				return new CacheTime (p_x.m_value - p_t, true);
			}
			catch (ArgumentOutOfRangeException)
			{
				throw new OverflowException ("CacheTime overflow. Time must be between 12:00:00 AM and 11:59:59 PM.");
			}
		}
		#endregion

		#region Overridden Methods
		public int CompareTo (object p_obj)
		{
			// Null sorts first, and two Nulls are equal. Other argument types throw
			// ArgumentException.
			if (p_obj is CacheTime)
			{
				CacheTime comp = (CacheTime) p_obj;

				if (this.IsNull)
				{
					if (comp.IsNull)
						return 0;
					else
						return -1;
				}
				if (comp.IsNull)
					return 1;

				if ((this < comp).Value)
					return -1;

				if ((this > comp).Value)
					return 1;

				return 0;
			}
			throw new ArgumentException ();
		}

		/// <summary>
		/// Gives a plain bool in which two Nulls are equal, unlike the three-valued ==.
		/// </summary>
		public override bool Equals (object p_obj)
		{
			if (!(p_obj is CacheTime))
				return false;
			CacheTime comp = (CacheTime) p_obj;
            return this.m_value == comp.m_value && this.m_defined == comp.m_defined;
        }
		public static bool? Equals (CacheTime p_x, CacheTime p_y)
		{
			return p_x == p_y;
		}
		/// <summary>
		/// Returns null when either side is Null.
		/// </summary>
		public static bool? operator== (CacheTime p_x, CacheTime p_y)
		{
			if (!(p_x.m_defined && p_y.m_defined))
				return null;
			return p_x.m_value == p_y.m_value;
		}

		public static bool? NotEquals (CacheTime p_x, CacheTime p_y)
		{
			return p_x != p_y;
		}
		public static bool? operator!= (CacheTime p_x, CacheTime p_y)
		{
			if (!(p_x.m_defined && p_y.m_defined))
				return null;
			return p_x.m_value != p_y.m_value;
		}

		public static bool? GreaterThan (CacheTime p_x, CacheTime p_y)
		{
			return p_x > p_y;
		}
		public static bool? operator> (CacheTime p_x, CacheTime p_y)
		{
			if (!(p_x.m_defined && p_y.m_defined))
				return null;
			return p_x.m_value > p_y.m_value;
		}

		public static bool? LessThan (CacheTime p_x, CacheTime p_y)
		{
			return p_x < p_y;
		}
		public static bool? operator< (CacheTime p_x, CacheTime p_y)
		{
			if (!(p_x.m_defined && p_y.m_defined))
				return null;
			return p_x.m_value < p_y.m_value;
		}

		public static bool? GreaterThanOrEqual (CacheTime p_x, CacheTime p_y)
		{
			return p_x >= p_y;
		}
		public static bool? operator>= (CacheTime p_x, CacheTime p_y)
		{
			if (!(p_x.m_defined && p_y.m_defined))
				return null;
			return p_x.m_value >= p_y.m_value;
		}

		public static bool? LessThanOrEqual (CacheTime p_x, CacheTime p_y)
		{
			return p_x <= p_y;
		}

		public static bool? operator<= (CacheTime p_x, CacheTime p_y)
		{
			if (!(p_x.m_defined && p_y.m_defined))
				return null;
			return p_x.m_value <= p_y.m_value;
		}

		public override string ToString ()
		{
            if (!m_defined)
            {
                return "Null";
            } 
			// "T" is the long time pattern, and a null provider means the current culture's
			// pattern is used.
			return m_value.ToString("T", null);
		}

		public override int GetHashCode ()
		{
			return m_value.GetHashCode ();
		}
		/// <summary>
		/// If the input contains a date, the constructor discards it. The fallback layouts do not
		/// allow surrounding whitespace, unlike CacheDateTime.Parse.
		/// </summary>
		public static CacheTime Parse (string p_s)
		{
			DateTime dt;
			try
			{
				dt = DateTime.Parse(p_s, CultureInfo.InvariantCulture);
			}
			catch (FormatException)
			{
				DateTimeFormatInfo dtf = (DateTimeFormatInfo)CultureInfo.CurrentCulture.GetFormat (typeof (DateTimeFormatInfo));
				dt = DateTime.ParseExact(p_s,x_DateTimeFormats,dtf, DateTimeStyles.None);
			}
			return new CacheTime (dt);
		}

		#endregion

		#region Serialization
		/// <summary>
		/// Splits seconds since midnight into hours, minutes and seconds. Example: 45296 gives
		/// 12:34:56. Values of 86400 or more produce an hour of 24 or more, and DateTime throws for
		/// that.
		/// </summary>
		public void Init (int intVal)
		{
			int hh  =  intVal / 3600;
			intVal %= 3600;
			int mm  =  intVal / 60;
			intVal %= 60;
			int     ss = intVal;

			m_value = new DateTime(1,1,1,hh,mm,ss);
            m_defined = true;
		}

		static internal
		CacheTime GetNext (MsgReader reader)
		{
			decimal val;
            bool isNull;

            // The value arrives as a decimal, and casting it to int drops any fractional seconds.
            reader.GetNext(out val, out isNull);
			if (isNull)
				return CacheTime.Null;
			
			CacheTime ret = new CacheTime();
			ret.Init ((int) val);
			return ret;
		}

		internal void PutNext (MsgWriter writer)
		{
            if (!m_defined)
            {
                writer.PutNext();
                return;
            }
			// Writes seconds since midnight, without milliseconds. Example: 12:34:56.789 is
			// written as 45296.
			writer.PutNext (m_value.Second + 60*m_value.Minute + 3600*m_value.Hour);
		}
		#endregion
	}
	#endregion
}
