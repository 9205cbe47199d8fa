/*
 * Builds outgoing request messages in a growable byte buffer inherited from the list builder.
 * writeHeader starts each message and resets both length and offset to the header size, then
 * parameter values, SQL text or stream chunks are appended after it. Parameter values arrive as
 * IRISParameter objects and are routed by their server type code or ADO.NET DbType to typed
 * setters. The FI path also checks values against type ranges, min/max bounds and declared
 * lengths, throwing IRISException on failure. Date, time and POSIX values may come as numbers,
 * strings or DateTime and are converted to horolog or POSIX form before being written.
 */
using InterSystems.Data.IRISClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Data;
using System.Globalization;


namespace InterSystems.Data.IRISClient.List
{
  /// <summary>
  /// Adds message headers, parameter encoding and stream chunks on top of IRISListBuilder; m_aData,
  /// m_iOffSet, m_iLength and m_locale are inherited, and most writers advance offset and length
  /// together.
  /// </summary>
  internal class IRISBufferWrite : IRISListBuilder
  {

    static internal int STREAM_BUF_SIZE = 32768;
    static internal int maxBufferSize = 65536;
    /// <summary>
    /// Set by writeHeader with the statement ID and message type, and carried over by cloneMe.
    /// </summary>
    internal MsgHeader m_Header;
    internal int maxFieldSize;

    /// <summary>
    /// Inclusive range of horolog day numbers accepted for date values; SetPosixValue also uses it
    /// to tell a horolog day count from a POSIX value.
    /// </summary>
    static internal long DATE_MAXVAL = 2980013;
    static internal long DATE_MINVAL = -672045;


    /// <summary>
    /// Accepted range of seconds into the day for horolog time values; the upper bound is one
    /// nanosecond short of 86400.
    /// </summary>
    static internal double TIME_MAXVAL = 86399.999999999;
    static internal double TIME_MINVAL = 0;

    /// <summary>
    /// SetPosixValue rejects values outside POSIX_MINVAL..POSIX_MAXVAL, positive values below
    /// POSIX_MIN_POS and negative values above POSIX_MAX_NEG, unless they fall inside the horolog
    /// day range.
    /// </summary>
    static internal long POSIX_MAXVAL = 1406323805406846975;
    static internal long POSIX_MIN_POS = 1152921504606846976;
    static internal long POSIX_MINVAL = -6979664624441081856;
    static internal long POSIX_MAX_NEG = -6917529114041081856;

    /// <summary>
    /// Lower timestamp bound that Validate(DateTime) applies only when the parameter has no minimum
    /// of its own.
    /// </summary>
    static internal DateTime TIMESTAMP_MINVAL = DateTime.Parse("1840-12-31");

    /// <summary>
    /// Null encoding and compact doubles off are passed to the base builder.
    /// </summary>
    internal IRISBufferWrite() : base((System.Text.Encoding)null, false)
    {
    }

    internal IRISBufferWrite(System.Text.Encoding locale) : base(locale, false)
    {
    }

    internal IRISBufferWrite(int nLen, System.Text.Encoding locale) : base(nLen, locale, false)
    {
    }

    /// <summary>
    /// Takes the locale and the compact-double flag from the connection; a Unicode server overrides
    /// the locale with DBList.UNICODELOCALE.
    /// </summary>
    internal IRISBufferWrite(ConnectionInformation info) : base(info.serverLocale, info.compactDoubleEnabled)
    {
      if (info.isUnicodeServer)
        m_locale = DBList.UNICODELOCALE;
    }


    /// <summary>
    /// The new buffer gets the same locale, the array returned by GetData, the header reference,
    /// the write and read positions and the compact-double flag, so it can continue from the same
    /// point.
    /// </summary>
    internal IRISBufferWrite cloneMe()
    {

      IRISBufferWrite aBuffer = new IRISBufferWrite(m_locale);
      aBuffer.m_aData = this.GetData();
      aBuffer.m_Header = m_Header;
      aBuffer.m_iLength = m_iLength;
      aBuffer.m_iOffSet = m_iOffSet;
      aBuffer.m_lastReadOffSet = m_lastReadOffSet;
      aBuffer.m_compactDoubleEnabled = m_compactDoubleEnabled;
      return aBuffer;
    }

    /// <summary>
    /// Unlike the ConnectionInformation constructor, this does not apply the Unicode-server locale
    /// override.
    /// </summary>
    public void setConnectionInfo(ConnectionInformation info)
    {
      SetLocale(info.serverLocale);
      m_compactDoubleEnabled = info.compactDoubleEnabled;
    }

    /// <summary>
    /// Setting both length and offset to HEADER_SIZE reserves room for the header, so every later
    /// Set writes after it; earlier contents are not cleared, only overwritten as new data is
    /// appended.
    /// </summary>
    internal void writeHeader(int statementID, byte[] type)
    {
      m_Header = new MsgHeader();
      m_Header.StatementID = statementID;
      m_Header.MsgType = type;
      m_iLength = m_iOffSet = MsgHeader.HEADER_SIZE;
    }

    internal void writeHeader(byte[] type)
    {
      writeHeader(0, type);
    }

    /// <summary>
    /// Writes at the current offset without checking capacity, so the caller must make sure two
    /// bytes are free.
    /// </summary>
    private void set2ByteInt(int data)
    {
      DBList.SetRaw2ByteInt(m_aData, m_iOffSet, (short)data);
      m_iOffSet += 2;
      m_iLength += 2;
    }

    private void setRawBytes(byte[] b)
    {
      checkBufferSize(b.Length);
      Array.Copy(b, 0, m_aData, 0, b.Length);
      m_iLength += b.Length;
      m_iOffSet += b.Length;
    }

    /// <summary>
    /// The typed conversions in SetParameter(IRISParameter) end here, passing the converted boxed
    /// value to SetObject.
    /// </summary>
    internal void SetParameter(Object value)
    {
      SetObject(value);
    }

    /// <summary>
    /// Non-validating path. The order matters: null or DBNull becomes SQL null first, then TimeSpan
    /// or DateTime values for the horolog or POSIX type codes, then strings, and finally the DbType
    /// switch, which converts the value and calls SetParameter(Object). Values that match no
    /// earlier case fall through to the later checks.
    /// </summary>
    internal void SetParameter(IRISParameter cp)
    {

      if (cp.Value == null || cp.Value.Equals(DBNull.Value))
      {
        SetNull();
        return;
      }

      // A TimeSpan goes through its text form and DateTime.Parse, so 10:30:00 becomes today's date
      // at that time; for any other type code it falls through to the DbType switch.
      if (cp.Value is TimeSpan)
        switch (cp.type)
        {
          case IRISDefs.ODBC__DATE_HOROLOG:
            SetDateH(DateTime.Parse(cp.Value.ToString()));
            return;

          case IRISDefs.ODBC__TIME_HOROLOG:
            SetTimeH(DateTime.Parse(cp.Value.ToString()));
            return;

          case IRISDefs.ODBC__POSIX_TIME:
            SetPosix(DateTime.Parse(cp.Value.ToString()));
            return;
        }

      if (cp.Value is DateTime)
        switch (cp.type)
        {
          case IRISDefs.ODBC__DATE_HOROLOG:

            SetDateH((DateTime)cp.Value);
            return;
          case IRISDefs.ODBC__TIME_HOROLOG:
            SetTimeH((DateTime)cp.Value);
            return;
          case IRISDefs.ODBC__POSIX_TIME:
            SetPosix((DateTime)cp.Value);
            return;
        }

      if (cp.Value is string)
      {
        int iTemp;
        long lTemp;

        // An empty string is sent as a one-character string holding '\0', not as SQL null.
        if (((string)cp.Value).Length == 0)
        {
          char[] val = new char[1];
          Set(new string(val));
          return;
        }

        switch (cp.type)
        {
          case IRISDefs.ODBC__DATE_HOROLOG:
            // Integer text is taken as a horolog day number and range-checked, e.g. "65000" is
            // written as the int 65000; any other text is parsed as a date.
            if (Int32.TryParse((string)cp.Value, out iTemp))
            {
              if ((iTemp > DATE_MAXVAL) || (iTemp < DATE_MINVAL))
                throw new IRISException(new IRISError("Field validation failed in INSERT. " + cp.ParameterName));
              Set(iTemp);
            }
            else
            {
              SetDateH(DateTime.Parse((string)cp.Value));
            }
            return;

          case IRISDefs.ODBC__TIME_HOROLOG:
            // Only whole-second text passes Int32.TryParse, e.g. "86399" is written as an int and
            // "86400" throws; text such as "1.5" is parsed with DateTime.Parse instead.
            if (Int32.TryParse((string)cp.Value, out iTemp))
            {
              if ((iTemp > TIME_MAXVAL) || (iTemp < TIME_MINVAL))
                throw new IRISException(new IRISError("Field validation failed in INSERT. " + cp.ParameterName));
              Set(iTemp);
            }
            else
              SetTimeH(DateTime.Parse((string)cp.Value));
            return;

          case IRISDefs.ODBC__POSIX_TIME:
            // Numeric text goes through SetPosixValue, which also turns horolog-range numbers into
            // POSIX values.
            if (Int64.TryParse((string)cp.Value, out lTemp))
              SetPosixValue(lTemp, cp.ParameterName);
            else
            {
              SetPosix(DateTime.Parse((string)cp.Value));
            }
            return;

          default:
            // With a user-specified size, DbType.String text is cut to that size, e.g. size 3 and
            // "abcdef" sends "abc"; strings with other DbTypes fall through to the DbType switch.
            if (cp.DbType == DbType.String)
            {
              if ((cp._userSpecifiedSize) && (cp.size < ((string)cp.Value).Length))
              {
                string stringValue = ((string)cp.Value).Substring(0, cp.size);
                SetParameter(stringValue);
                return;
              }
              else
              {
                SetParameter(cp.Value);
                return;
              }
            }
            break;
        }
      }

      // Each case converts to the .NET type that matches the DbType before writing; values of
      // other types are passed on unchanged.
      switch (cp.DbType)
      {
        case DbType.Date:
          if (cp.Value is string)
          {
            if ((string)cp.Value == "")
            {
              SetNull();
            }
            else
            {
              SetDate(DateTime.Parse((string)cp.Value));
            }

          }
          else if (cp.Value is DateTime)
          {
            SetDate((DateTime)cp.Value);
          }
          else
          {


            SetParameter(cp.Value);
          }
          return;
        case DbType.DateTime:
          if (cp.Value is string)
          {
            if ((string)cp.Value == "")
            {
              SetNull();
            }
            else
            {
              SetTimestamp(DateTime.Parse((string)cp.Value));
            }
          }
          else if (cp.Value is DateTime)
          {
            SetTimestamp((DateTime)cp.Value);
          }
          else
          {

            SetParameter(cp.Value);
          }

          return;
        case DbType.Time:
          if (cp.Value is string)
          {
            if ((string)cp.Value == "")
            {
              SetNull();
            }
            else
            {
              SetTime(DateTime.Parse((string)cp.Value));
            }
          }
          else if (cp.Value is DateTime)
          {
            SetTime((DateTime)cp.Value);
          }
          else
          {

            SetParameter(cp.Value);
          }
          return;
        // If a string overflows Int32, e.g. "9999999999", the original text is sent instead; a
        // non-string overflow and other conversion errors propagate.
        case DbType.Int32:
          try
          {
            SetParameter(Convert.ToInt32(cp.Value));
            return;
          }
          catch (OverflowException)
          {
            if (cp.Value is string)
              SetParameter((string)cp.Value);
            else
              throw;
          }
          break;
        case DbType.Byte:
          SetParameter(Convert.ToByte(cp.Value));
          return;
        case DbType.SByte:
          SetParameter(Convert.ToSByte(cp.Value));
          return;
        case DbType.Int16:
          // Int16 is widened to int before it is written.
          SetParameter((int)Convert.ToInt16(cp.Value));
          return;
        case DbType.Int64:
          SetParameter(Convert.ToInt64(cp.Value));
          return;
        case DbType.Double:
          SetParameter(Convert.ToDouble(cp.Value));
          return;
        case DbType.Decimal:
          try
          {
            SetParameter(Convert.ToDecimal(cp.Value));
            return;
          }
          catch (FormatException)
          {
            if (cp.Value is string)
              SetParameter(Decimal.Parse((string)cp.Value, NumberStyles.Any));
            else
              SetParameter(Convert.ToDecimal(Convert.ToDouble(cp.Value)));
            return;
          }
        case DbType.Boolean:
          // Integer text maps zero to false and any other number to true, e.g. "2" gives true;
          // other text goes to Convert.ToBoolean, which accepts "True" or "False".
          if (cp.Value is string)
          {
            int i;
            if (Int32.TryParse((string)cp.Value, out i))
              SetParameter(Convert.ToBoolean(i));
            else
              SetParameter(Convert.ToBoolean(cp.Value));
            return;
          }
          SetParameter(Convert.ToBoolean(cp.Value));
          return;
        case DbType.Single:
          // A float sent to a Double column goes through its text form, so 0.1f becomes 0.1 rather
          // than the widened binary value 0.100000001490116.
          if (cp.IRISDbType == IRISDbType.Double)
          {
            if (cp.Value is float)
              SetParameter(Convert.ToDouble(cp.Value.ToString()));
            else
              SetParameter(Convert.ToDouble(cp.Value));
            return;
          }
          SetParameter(cp.Value);
          return;
        default:
          SetParameter(cp.Value);
          return;
      }
    }

    /// <summary>
    /// Validating path for the parameter's own value.
    /// </summary>
    internal void SetParameterFI(IRISParameter cp)
    {
      SetParameterFI(cp.Value, cp);
    }

    /// <summary>
    /// Validating path. Null or DBNull becomes SQL null; TimeSpan and DateTime values for horolog
    /// or POSIX types go through the SetValidate helpers; strings and char arrays go through
    /// SetValidateFromString. Anything not handled there is converted according to cp.type,
    /// checked, and written, and unknown type codes throw.
    /// </summary>
    internal void SetParameterFI(Object Value, IRISParameter cp)
    {
      if (Value == null || Value.Equals(DBNull.Value))
      {
        SetNull();
        return;
      }

      if (Value is TimeSpan)
        switch (cp.type)
        {
          case IRISDefs.ODBC__DATE_HOROLOG:
            SetValidateDate(cp, DateTime.Parse(Value.ToString()));
            return;

          case IRISDefs.ODBC__TIME_HOROLOG:
            SetValidateTime(cp, DateTime.Parse(Value.ToString()));
            return;

          case IRISDefs.ODBC__POSIX_TIME:
            SetValidatePosix(cp, DateTime.Parse(Value.ToString()));
            return;
        }

      if (Value is DateTime)
        switch (cp.type)
        {
          case IRISDefs.ODBC__DATE_HOROLOG:
            SetValidateDate(cp, (DateTime)Value);
            return;
          case IRISDefs.ODBC__TIME_HOROLOG:
            SetValidateTime(cp, (DateTime)Value);
            return;
          case IRISDefs.ODBC__POSIX_TIME:
            SetValidatePosix(cp, (DateTime)Value);
            return;
        }

      if (Value is string)
      {
        if (SetValidateFromString(cp, (string)Value))
          return; // The validate changed the Value;
      }
      else if (Value is char[])
      {
        if (SetValidateFromString(cp, new string((char[])Value)))
          return; // The validate changed the Value;
      }

      switch (cp.type)
      {
        // Exponent text goes through double, e.g. "1.5e3" gives 1500. Other values are converted
        // directly and fall back to double on any SystemException, e.g. "12.7" fails as Int64 and
        // rounds through double to 13.
        case IRISDefs.SQL_BIGINT:
        case IRISDefs.ODBC__POSIX_TIME:

          long iLongVal;

          if (Value is string)
          {
            if (((string)Value).Contains("e") || ((string)Value).Contains("E"))
              iLongVal = Convert.ToInt64(Convert.ToDouble((string)Value));
            else
              try
              {
                iLongVal = Convert.ToInt64(Value);
              }
              catch (SystemException)
              {
                iLongVal = Convert.ToInt64(Convert.ToDouble(Value));
              };
          }
          else
          {
            try
            {
              iLongVal = Convert.ToInt64(Value);
            }
            catch (SystemException)
            {
              iLongVal = Convert.ToInt64(Convert.ToDouble(Value));
            };
          }

          // Checks the parameter's min/max; POSIX values then get the horolog and gap handling in
          // SetPosixValue.
          Validate(cp, iLongVal);
          if (IRISDefs.ODBC__POSIX_TIME == cp.type)
            SetPosixValue(iLongVal, cp.ParameterName);
          else
            Set(iLongVal);
          return;

        // Same conversion as the 64-bit case but to Int32, e.g. "1e2" gives 100; Validate then
        // enforces -128..127 for TINYINT and -32768..32767 for SMALLINT.
        case IRISDefs.SQL_TINYINT:
        case IRISDefs.SQL_SMALLINT:
        case IRISDefs.SQL_INTEGER:
        case IRISDefs.ODBC__DATE_HOROLOG:

          int iVal;

          if (Value is string)
          {
            if (((string)Value).Contains("e") || ((string)Value).Contains("E"))
              iVal = Convert.ToInt32(Convert.ToDouble((string)Value));
            else
            {
              try
              {
                iVal = Convert.ToInt32(Value);
              }
              catch (SystemException)
              {
                iVal = Convert.ToInt32(Convert.ToDouble(Value));
              };
            }
          }
          else
          {
            try
            {
              iVal = Convert.ToInt32(Value);
            }
            catch (SystemException)
            {
              iVal = Convert.ToInt32(Convert.ToDouble(Value));
            };
          }


          Validate(cp, iVal, cp.type);
          if (IRISDefs.ODBC__DATE_HOROLOG == cp.type)
          {
            if ((iVal > DATE_MAXVAL) || (iVal < DATE_MINVAL))
              throw new IRISException(new IRISError("Field validation failed in INSERT. " + cp.ParameterName));
          }
          Set(iVal);
          return;

        case IRISDefs.SQL_BIT:
          // Integer text must be 0 or 1, e.g. "2" throws; other text such as "true" goes to
          // Convert.ToBoolean.
          if (Int32.TryParse(Value.ToString(), out iVal))
          {
            if ((iVal == 0) || (1 == iVal))
              Set(Convert.ToBoolean(iVal));
            else
              throw new IRISException(new IRISError("Field validation failed in INSERT. " + cp.ParameterName));
          }
          else
            Set(Convert.ToBoolean(Value));
          return;

        // Byte arrays are sent as they are, booleans as the UTF-8 bytes of "1" or "0", and text as
        // a string after the length check; any other type throws.
        case IRISDefs.SQL_VARBINARY:
        case IRISDefs.SQL_BINARY:
        case IRISDefs.SQL_LONGVARBINARY:
          byte[] bytesArrayVal;

          if (Value is byte[])
          {
            bytesArrayVal = (byte[])Value;
          }
          else if (Value is bool)
          {
            if ((bool)Value)
              bytesArrayVal = Encoding.UTF8.GetBytes("1");
            else
              bytesArrayVal = Encoding.UTF8.GetBytes("0");
          }
          else if ((Value is string) || (Value is char[]))
          {
            string stringValue = (Value is char[]) ? new string((char[])Value) : Value.ToString();
            ValidateLength(cp, stringValue.Length);
            Set(stringValue);
            return;
          }
          else
            throw new IRISException(new IRISError("Unsupported type conversion for Byte[] " + cp.ParameterName));

          ValidateLength(cp, bytesArrayVal.Length);
          Set(bytesArrayVal);
          return;

        // Booleans become "1" or "0". A DateTime is formatted with seven fraction digits only when
        // its Millisecond is above 0, so with a zero Millisecond any smaller ticks are left out.
        case IRISDefs.SQL_WVARCHAR:
        case IRISDefs.SQL_WCHAR:
        case IRISDefs.SQL_WLONGVARCHAR:
        case IRISDefs.SQL_VARCHAR:
        case IRISDefs.SQL_CHAR:
        case IRISDefs.SQL_LONGVARCHAR:
        case IRISDefs.SQL_GUID:
          string stringVal;

          if (Value is bool)
          {
            if ((bool)Value)
              stringVal = "1";
            else
              stringVal = "0";
          }
          else if (Value is DateTime)
          {
            if (((DateTime)Value).Millisecond > 0)
              stringVal = ((DateTime)Value).ToString("yyyy-MM-dd HH:mm:ss.fffffff");
            else
              stringVal = ((DateTime)Value).ToString("yyyy-MM-dd HH:mm:ss");
          }
          else
            stringVal = Value.ToString();

          ValidateLength(cp, stringVal.Length);
          Set(stringVal);
          return;

        // GetTimestamp turns numbers or text into a DateTime, which is checked against
        // TIMESTAMP_MINVAL or the parameter's own bounds.
        case IRISDefs.SQL_TIMESTAMP:
        case IRISDefs.ODBC__TIMESTAMP:
          DateTime ts = GetTimestamp(Value, cp);
          Validate(cp, ts);
          SetTimestamp(ts);
          return;

        case IRISDefs.SQL_NUMERIC:
        case IRISDefs.SQL_DECIMAL:
          // Exponent text goes through double first, e.g. "2.5E2" gives 250.
          decimal d;
          if (Value is string)
          {
            if (((string)Value).Contains("e") || ((string)Value).Contains("E"))
              d = Convert.ToDecimal(Convert.ToDouble((string)Value));
            else
              d = Convert.ToDecimal(Value);
          }
          else
          {
            d = Convert.ToDecimal(Value);
          }

          Validate(cp, d);
          Set(d);
          return;

        case IRISDefs.SQL_FLOAT:
        case IRISDefs.SQL_DOUBLE:
        case IRISDefs.ODBC__TIME_HOROLOG:
          double dVal = 0.0;
          // "inf" or "infinity" in any case gives positive infinity. Any other value that converts
          // to an infinity, or fails to convert, e.g. "1e400", is rejected unless its text
          // contains "inf".
          if (Value.ToString().ToLower().Equals("inf") || Value.ToString().ToLower().Equals("infinity"))
            dVal = Double.PositiveInfinity;
          else
          {
            try
            {
              dVal = Convert.ToDouble(Value);

            }
            catch (SystemException se)
            {
              throw new IRISException(new IRISError("Field validation failed in INSERT. " + cp.ParameterName + "\n") + se.Message);
            }
            if ((dVal == Double.PositiveInfinity) || (dVal == Double.NegativeInfinity))
              if (!Value.ToString().ToLower().Contains("inf"))
                throw new IRISException(new IRISError("Field validation failed in INSERT. " + cp.ParameterName));
          }

          Validate(cp, dVal);
          // Horolog time also has to stay within TIME_MINVAL..TIME_MAXVAL after the parameter's
          // min/max check.
          if (IRISDefs.ODBC__TIME_HOROLOG == cp.type)
          {
            if ((dVal > TIME_MAXVAL) || (dVal < TIME_MINVAL))
              throw new IRISException(new IRISError("Field validation failed in INSERT. " + cp.ParameterName));
          }
          Set(dVal);
          return;
        default:
          throw new IRISException(new IRISError("Unsupported parameter type for  " + cp.ParameterName));
      }
    }

    /// <summary>
    /// Integer text is taken as a horolog day number, e.g. "0" goes to DBList.DateFromHorolog(0);
    /// other numeric text such as "1.5" is rejected; anything else goes to Convert.ToDateTime and
    /// may be shifted by one day.
    /// </summary>
    internal DateTime GetTimestamp(Object Value, IRISParameter cp)
    {
      DateTime ts;

      int i;
      if (Int32.TryParse(Value.ToString(), out i))
      {
        if ((i > DATE_MAXVAL) || (i < DATE_MINVAL))
          throw new IRISException(new IRISError("Field validation failed in INSERT. " + cp.ParameterName));
        ts = DBList.DateFromHorolog(i);
      }
      else
      {
        double d;
        if (double.TryParse(Value.ToString(), out d))
        {
          throw new IRISException(new IRISError("Field validation failed in INSERT. " + cp.ParameterName));
        }
        ts = Convert.ToDateTime(Value);

        // cp.desc.truncate is compared with the local offset in minutes west of UTC, which is
        // reduced by 60 during daylight time, e.g. UTC+1 gives -60, or -120 in summer.
        int iTimeZoneShift = cp.desc.truncate;
        TimeZoneInfo cs = TimeZoneInfo.Local;
        int iMyTZ = (int)cs.BaseUtcOffset.TotalMinutes * -1;

        if (cs.IsDaylightSavingTime(ts))
        {
          iMyTZ -= 60;
        }

        // The whole-hour gap is subtracted from the current hour of DateTime.Now, not from ts. If
        // the result leaves 0..23, ts moves one day: with 300 against -60 the gap is 6 hours, so
        // at 03:00 the hour becomes -3 and ts goes back a day. Integer division drops partial
        // hours, e.g. 90 minutes counts as 1.
        if (iTimeZoneShift != iMyTZ)  // OK cool the TZ is different
        {
          int iTimeZoneHours = (iTimeZoneShift - iMyTZ) / 60;
          int curHour = DateTime.Now.Hour;
          curHour -= iTimeZoneHours;
          if (curHour > 23)
          {
            ts = ts.AddDays(1);
          }
          else if (curHour < 0)
          {
            ts = ts.AddDays(-1);
          }
        }
      }
      return ts;
    }

    /// <summary>
    /// The horolog day number is an int, so this two-argument call binds to the long Validate
    /// overload and checks only the parameter's min/max.
    /// </summary>
    internal void SetValidateDate(IRISParameter cp, DateTime dt)
    {
      int i = DBList.HorologFromDate(dt);
      Validate(cp, i);
      Set(i);
    }

    /// <summary>
    /// For a time with a fractional second, the exact TotalSeconds is sent as a decimal, and iVal +
    /// 1 is validated so the next whole second still fits the bounds; a whole-second time is sent
    /// as an int.
    /// </summary>
    internal void SetValidateTime(IRISParameter cp, DateTime tmV)
    {
      int iVal = DBList.HorologFromTime(tmV);
      TimeSpan ts = tmV.TimeOfDay;
      if (iVal != ts.TotalSeconds)
      {
        Validate(cp, iVal + 1);  // If we truncate our time data - make sure that still fits.
        Set((decimal)ts.TotalSeconds);
      }
      else
      {
        Validate(cp, iVal);
        Set(iVal);
      }
    }

    /// <summary>
    /// Returns true once it has written a value, or false so the caller's type switch writes it.
    /// Empty text is written as a single '\0' character for every type code.
    /// </summary>
    internal bool SetValidateFromString(IRISParameter cp, string value)
    {
      int v;
      long lval;
      double dval;
      if (value.Length == 0)
      {
        char[] val = new char[1];
        Set(new string(val));
        return true;
      }

      switch (cp.type)
      {
        case IRISDefs.ODBC__DATE_HOROLOG:
          if (Int32.TryParse(value, out v))
          {
            Validate(cp, v);
            if ((v > DATE_MAXVAL) || (v < DATE_MINVAL))
              throw new IRISException(new IRISError("Field validation failed in INSERT. " + cp.ParameterName));
            Set(v);
          }
          else
            SetValidateDate(cp, DateTime.Parse(value));
          return true;

        case IRISDefs.ODBC__TIME_HOROLOG:
          // Double.TryParse is tried first and also accepts integer text, e.g. "3600.25" is
          // written as a double, and "86400" passes parsing but fails the range check.
          if (Double.TryParse(value, out dval))
          {
            Validate(cp, dval);
            if ((dval > TIME_MAXVAL) || (dval < TIME_MINVAL))
              throw new IRISException(new IRISError("Field validation failed in INSERT. " + cp.ParameterName));
            Set(dval);
          }
          else if (Int32.TryParse(value, out v))
          {
            Validate(cp, v);
            if ((v > TIME_MAXVAL) || (v < TIME_MINVAL))
              throw new IRISException(new IRISError("Field validation failed in INSERT. " + cp.ParameterName));
            Set(v);
          }
          else
            SetValidateTime(cp, DateTime.Parse(value));
          return true;

        case IRISDefs.ODBC__POSIX_TIME:
          if (Int64.TryParse(value, out lval))
          {
            Validate(cp, lval);
            SetPosixValue(lval, cp.ParameterName);
          }
          else
          {
            SetValidatePosix(cp, DateTime.Parse(value));
          }
          return true;

        // A user size shorter than the text truncates silently, e.g. size 5 turns "abcdefgh" into
        // "abcde". Otherwise text longer than precision throws when truncate is 0 and is cut to
        // precision when it is not. Text within both limits returns false and is written by the
        // caller.
        case IRISDefs.SQL_VARCHAR:
        case IRISDefs.SQL_CHAR:
        case IRISDefs.SQL_LONGVARCHAR:
        case IRISDefs.SQL_WVARCHAR:
        case IRISDefs.SQL_WCHAR:
        case IRISDefs.SQL_WLONGVARCHAR:
        case IRISDefs.SQL_VARBINARY:
        case IRISDefs.SQL_LONGVARBINARY:
          // Validate next
          if ((cp._userSpecifiedSize) && (cp.size < value.Length))
          {
            string stringValue = value.Substring(0, cp.size);
            ValidateLength(cp, stringValue.Length);
            Set(stringValue);
            return true;
          }
          else if (value.Length > cp.precision)
          {
            if (cp.desc.truncate == 0)
              throw new IRISException(new IRISError("Field validation failed in INSERT. " + cp.ParameterName));
            else
            {
              string stringValue = value.Substring(0, cp.precision);
              Set(stringValue);
              return true;
            }
          }
          break;
        default:
          break;
      }
      return false; // Pass through
    }


    /// <summary>
    /// The converted POSIX value is checked only against the parameter's min/max and is written
    /// directly, without SetPosixValue's range and gap checks.
    /// </summary>
    internal void SetValidatePosix(IRISParameter cp, DateTime dt)
    {
      long p = DBList.PosixFromDate(dt);
      Validate(cp, p);
      Set(p);
    }

    /// <summary>
    /// Only a C# null becomes the undefined marker; DBNull continues into SetParameter and becomes
    /// SQL null.
    /// </summary>
    internal void SetStoredProcedureParameter(IRISParameter cp)
    {
      lock (this)
      {
        if (cp.Value == null)
        {
          SetUndefined();
          return;
        }
      }
      SetParameter(cp);
    }

    /// <summary>
    /// Writes the chunk count and then each chunk. For example, 40000 narrow characters give 40000
    /// % 31904 = 8096, so the count is 2, with chunks of 31904 and 8096 characters. Empty text is
    /// written as a single Latin-1 chunk with no count. Unicode encoding is used only when the
    /// locale is UNICODELOCALE and the text is wide; wide chunks are half the narrow size.
    /// </summary>
    internal void SetSQLText(string sqlText)
    {
      int len = sqlText.Length;

      if (len == 0)
      {
        stuffLatin1(sqlText);
        return;
      }
      int i, offset = 0, bytesToSend;
      bool isWideChar;

      isWideChar = isWide(sqlText);

      int charsPerBuffer = isWideChar ? 15952 : 31904;

      int numberBuffersTotal = (len % charsPerBuffer) != 0 ? len / charsPerBuffer + 1 : len / charsPerBuffer;
      Set(numberBuffersTotal);

      if ((DBList.UNICODELOCALE == GetLocale()) && isWideChar)
      {
        for (i = 1; i <= numberBuffersTotal; i++)
        {
          // bytesToSend holds the character index where this chunk ends, clamped to len so the
          // last chunk is shorter.
          bytesToSend = offset + charsPerBuffer;
          bytesToSend = bytesToSend > len ? len : bytesToSend;
          stuffUnicode(sqlText.Substring(offset, bytesToSend - offset));
          offset = bytesToSend;
        }
      }
      else
      {
        for (i = 1; i <= numberBuffersTotal; i++)
        {
          bytesToSend = offset + charsPerBuffer;
          bytesToSend = bytesToSend > len ? len : bytesToSend;
          stuffLatin1(sqlText.Substring(offset, bytesToSend - offset));
          offset = bytesToSend;
        }
      }
    }

    /// <summary>
    /// Writes low byte first, e.g. 0x1234 becomes 0x34 then 0x12; it does not check capacity.
    /// </summary>
    protected internal virtual void Set2ByteInt(int s)
    {
      m_aData[m_iOffSet] = (byte)(s & 0xFF);
      m_aData[m_iOffSet + 1] = (byte)(s >> 8 & 0xFF);
      m_iOffSet += 2;
      m_iLength += 2;
    }

    /// <summary>
    /// The buffer grows when the UTF-8 byte count would pass its end; because length is then set to
    /// the offset, the method expects the offset to be at the end of the data.
    /// </summary>
    protected internal void SetCharArray(char[] value)
    {
      try
      {
        int bytesNeeded = System.Text.Encoding.UTF8.GetByteCount(value);
        if ((m_iLength + bytesNeeded) > m_aData.Length)
        {
          checkBufferSize((m_iLength + bytesNeeded));
        }
        m_iOffSet += Encoding.UTF8.GetBytes(value, 0, value.Length, m_aData, m_iOffSet);
        m_iLength = m_iOffSet;
      }
      catch (System.IO.IOException e)
      {
        throw new IRISException(new IRISError("Error writing character stream: " + e.Message), null, e);
      }
    }

    /// <summary>
    /// Builds a whole message: the header, the optional oref, a 4-byte length slot, then
    /// bytesToSend bytes copied from value starting at offset. The slot is filled in afterwards
    /// with the byte count, e.g. 1000 for 1000 bytes. Locking on this keeps callers that lock the
    /// same buffer from writing at once.
    /// </summary>
    internal void writeBinaryStream(byte[] value, int servercursornumber, byte[] streamoref, int bytesToSend, int offset)
    {
      lock (this)
      {
        writeHeader(servercursornumber, IRISADOConnection.STORE_BINARY_STREAM);
        if (streamoref != null)
          Set(streamoref);

        try
        {
          int newLenPos = m_iOffSet;
          m_iLength += 4;
          m_iOffSet += 4;

          if ((m_iLength + bytesToSend) > m_aData.Length)
          {
            checkBufferSize(m_iLength + bytesToSend);
          }
          Array.Copy(value, offset, m_aData, m_iOffSet, bytesToSend);
          m_iOffSet += bytesToSend;
          m_iLength = m_iOffSet;
          // At this point we take the length and send replace it in the header
          DBList.SetRaw4ByteInt(m_aData, newLenPos, m_iLength - newLenPos - 4);
        }
        catch (System.IO.IOException e)
        {
          throw new IRISException(new IRISError("Error writing binary stream: " + e.Message), null, e);
        }
      }
    }

    /// <summary>
    /// Same layout as writeBinaryStream, with the text UTF-8 encoded, but the length slot holds
    /// charToSend, the character count: ten 'é' characters write 20 bytes and store 10.
    /// </summary>
    internal void writeCharacterStream(String value, int servercursornumber, byte[] streamoref, int charToSend, int offset)
    {
      lock (this)
      {
        writeHeader(servercursornumber, IRISADOConnection.STORE_CHARACTER_STREAM);
        if (streamoref != null)
          Set(streamoref);

        try
        {
          int newLenPos = m_iOffSet;
          m_iLength += 4;
          m_iOffSet += 4;
          int bytesNeeded = System.Text.Encoding.UTF8.GetByteCount(value.ToCharArray(offset, charToSend));
          if ((m_iLength + bytesNeeded) > m_aData.Length)
          {
            checkBufferSize((m_iLength + bytesNeeded));
          }
          m_iOffSet += Encoding.UTF8.GetBytes(value, offset, charToSend, m_aData, m_iOffSet);
          m_iLength = m_iOffSet;
          DBList.SetRaw4ByteInt(m_aData, newLenPos, (charToSend));
        }
        catch (System.IO.IOException e)
        {
          throw new IRISException(new IRISError("Error writing character stream: " + e.Message), null, e);
        }
      }
    }

    /// <summary>
    /// type + 49728 is cut to 16 bits and stored low byte first as the 2-byte message type, e.g.
    /// type 1 gives 49729; the MemoryStream only serves to produce that array.
    /// </summary>
    public void writeHeaderSYSIO(int statementID, long type)
    {
      MemoryStream ms = new MemoryStream();
      short t = (short)(type + 49728L);
      byte[] temp = new byte[2];
      temp[0] = (byte)(t & 0xFF);
      temp[1] = (byte)(t >> 8);

      ms.Write(temp, 0, 2);
      writeHeader(statementID, ms.ToArray());
    }

    public void writeHeaderSYSIO(long type)
    {
      writeHeaderSYSIO(0, type);
    }

    /// <summary>
    /// Applies the TINYINT and SMALLINT ranges by type code, then the parameter's min/max converted
    /// with Convert.ToInt64.
    /// </summary>
    private void Validate(IRISParameter par, int value, int type)
    {
      switch (type)
      {
        case IRISDefs.SQL_TINYINT:
          if ((value > 127) || (value < -128))
            throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));
          break;
        case IRISDefs.SQL_SMALLINT:
          if ((value > 32767) || (value < -32768))
            throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));
          break;
        default:
          if ((value > Int32.MaxValue) || (value < Int32.MinValue))
            throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));
          break;
      }

      if (par.m_minValue != null)
        if (value < Convert.ToInt64(par.m_minValue))
          throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));

      if (par.m_maxValue != null)
        if (value > Convert.ToInt64(par.m_maxValue))
          throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));
    }

    /// <summary>
    /// Compares against the parameter's min/max converted to Int64.
    /// </summary>
    private void Validate(IRISParameter par, long value)
    {
      if ((value > Int64.MaxValue) || (value < Int64.MinValue))
        throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));

      if (par.m_minValue != null)
        if (value < Convert.ToInt64(par.m_minValue))
          throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));

      if (par.m_maxValue != null)
        if (value > Convert.ToInt64(par.m_maxValue))
          throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));
    }

    /// <summary>
    /// The length itself is checked against min/max through the long overload. When it is over
    /// precision, truncate 0 throws; otherwise precision is returned, e.g. precision 10 and length
    /// 12 give 10.
    /// </summary>
    private long ValidateLength(IRISParameter par, long value)
    {
      Validate(par, value);

      if (value > par.precision)
      {
        if (par.desc.truncate == 0)
          throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));
        else
          return par.precision;
      }
      return value;
    }

    /// <summary>
    /// Compares against the parameter's min/max converted to double.
    /// </summary>
    private void Validate(IRISParameter par, double value)
    {
      if (par.m_minValue != null)
        if (value < Convert.ToDouble(par.m_minValue))
          throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));

      if (par.m_maxValue != null)
        if (value > Convert.ToDouble(par.m_maxValue))
          throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));
    }

    private void Validate(IRISParameter par, decimal value)
    {
      if (par.m_minValue != null)
        if (value < Convert.ToDecimal(par.m_minValue))
          throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));

      if (par.m_maxValue != null)
        if (value > Convert.ToDecimal(par.m_maxValue))
          throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));
    }

    /// <summary>
    /// Without a user minimum, timestamps before TIMESTAMP_MINVAL are rejected; user bounds are
    /// compared after Convert.ToDateTime.
    /// </summary>
    private void Validate(IRISParameter par, DateTime ts)
    {
      if ((par.m_minValue == null) && (ts < TIMESTAMP_MINVAL))
        throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));

      if ((par.m_maxValue == null) && (ts > DateTime.MaxValue))
        throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));

      if (par.m_minValue != null)
        if (ts < Convert.ToDateTime(par.m_minValue))
          throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));

      if (par.m_maxValue != null)
        if (ts > Convert.ToDateTime(par.m_maxValue))
          throw new IRISException(new IRISError("Field validation failed in INSERT. " + par.ParameterName));
    }

    /// <summary>
    /// Checks run in order: outer bounds, then the horolog range (exclusive at both ends), then the
    /// gap checks. For example, 65000 is converted from a day number to POSIX, while 3000000 is
    /// positive, outside the horolog range and below POSIX_MIN_POS, so it throws. DATE_MAXVAL
    /// itself fails the strict test and is rejected as a gap value.
    /// </summary>
    private void SetPosixValue(long posix, string ParameterName)
    {
      if (posix > POSIX_MAXVAL || posix < POSIX_MINVAL)
        throw new IRISException(new IRISError("Field validation failed in INSERT. " + ParameterName));

      // If posix is less than the highest value for a horolog and greater than the lowest value for a horolog we have a horolog
      // We need to know this because the horolog is base 10 representation of days since the epoch unlike a posix deal.

      if ((posix < DATE_MAXVAL) && posix > DATE_MINVAL)
      {
        posix = DBList.PosixFromDate(DBList.DateFromHorolog((int)posix));
        Set(posix);
      }
      else if (posix > 0 && posix < POSIX_MIN_POS)
        throw new IRISException(new IRISError("Field validation failed in INSERT. " + ParameterName));
      else if (posix < 0 && posix > POSIX_MAX_NEG)
        throw new IRISException(new IRISError("Field validation failed in INSERT. " + ParameterName));
      else
        Set(posix);
    }
  }
}
