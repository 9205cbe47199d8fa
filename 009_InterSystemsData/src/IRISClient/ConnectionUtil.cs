using System;
using System.Text;
using System.Collections.Specialized;

namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// Provides utility functions to handle IRIS connection strings.
	/// </summary>
	public class ConnectionUtil
	{
		/// <summary>
		/// Converts a native connection string (cn_iptcp:host[port]:namespace:user:password) to a .NET provider connection string.
		/// </summary>
		/// <param name="nativeConnStr">The connection string to convert.</param>
		/// <returns>The .NET provider connection string.</returns>
		public static string GetDotNetConnectionString(string nativeConnStr)
		{
			const string excMessage = "invalid connection string; the format is cn_iptcp:host[port]:namespace:user:password";
			StringBuilder connStr = new StringBuilder();
			int icnStrParm = nativeConnStr.IndexOf(':') + 1;
			if (-1 == icnStrParm)
			{
				throw new IRISException(excMessage);
			}
			// The host runs from just after the first ':' up to '['. For example,
			// "cn_iptcp:db1[1972]:NS:u:p" gives Server = db1 and Port = 1972.
			int iPos = nativeConnStr.IndexOf('[');
			if (-1 == iPos)
			{
				throw new IRISException(excMessage);
			}
			connStr.Append("Server = ");
			connStr.Append(nativeConnStr.Substring(icnStrParm, iPos - icnStrParm));
			icnStrParm = iPos + 1;
			iPos = nativeConnStr.IndexOf(']', icnStrParm);
			if (-1 == iPos)
			{
				throw new IRISException(excMessage);
			}
			connStr.Append("; Port = ");
			connStr.Append(nativeConnStr.Substring(icnStrParm, iPos - icnStrParm));

			icnStrParm = iPos + 2;		// skip "]:"
			// Namespace, user and password are read in turn, and a missing ':' stops the output
			// there. So "cn_iptcp:h[1]:NS" yields only Server and Port, because the namespace is
			// emitted only once a ':' follows it.
			iPos = nativeConnStr.IndexOf(':', icnStrParm);
			if (-1 == iPos)
			{
				return connStr.ToString();
			}
			connStr.Append("; Namespace = ");
			connStr.Append(nativeConnStr.Substring(icnStrParm, iPos - icnStrParm));

			icnStrParm = iPos + 1;
			iPos = nativeConnStr.IndexOf(':', icnStrParm);
			if (-1 == iPos)
			{
				return connStr.ToString();
			}
			connStr.Append("; User ID = ");
			connStr.Append(IRISADOConnection.QuoteConnectionValue(nativeConnStr.Substring(icnStrParm, iPos - icnStrParm)));

			icnStrParm = iPos + 1;
			connStr.Append("; Password = ");
			// The password is everything left after the user's ':', so it may itself contain ':'.
			// A user or password holding ';' or a quote is quoted.
			connStr.Append(IRISADOConnection.QuoteConnectionValue(nativeConnStr.Substring(icnStrParm)));

			return connStr.ToString();
		}

		/// <summary>
		/// Converts a .NET provider connection string to a native connection string.
		/// </summary>
		/// <param name="dotnetConnStr">The connection string to convert.</param>
		/// <returns>The native connection string.</returns>
		public static string GetNativeConnectionString(string dotnetConnStr)
		{
			// Keys are looked up in upper case because ParseConnectionString upper-cases them. An
			// absent key appends nothing and leaves an empty field between the separators.
			NameValueCollection parsedConnStr = ParseConnectionString(dotnetConnStr);
			StringBuilder nativeConnStr = new StringBuilder("cn_iptcp:");
			nativeConnStr.Append(parsedConnStr["SERVER"]);
			nativeConnStr.Append('[');
			nativeConnStr.Append(parsedConnStr["PORT"]);
			nativeConnStr.Append("]:");
			nativeConnStr.Append(parsedConnStr["NAMESPACE"]);
			nativeConnStr.Append(':');
			nativeConnStr.Append(parsedConnStr["USER ID"]);
			nativeConnStr.Append(':');
			nativeConnStr.Append(parsedConnStr["PASSWORD"]);
			return nativeConnStr.ToString();
		}

		internal static NameValueCollection ParseConnectionString(string connectionString)
		{
			NameValueCollection retval = new NameValueCollection();
			if (connectionString.Length == 0)
				return retval;

			// A single piece from Split means there are no quote characters. This path splits on
			// ';' and then splits each segment at its first '=', so a value may contain '='. A
			// segment with no '=' is dropped.
			if (connectionString.Split('"', '\'').Length == 1) // No quotes
			{
				string[] values = connectionString.Split(';');
				string key = string.Empty;
				string val = string.Empty;

				for (int i = 0; i < values.Length; i++)
				{
					int eq = values[i].IndexOf('=');
					if (eq < 0)
						continue;
					key = values[i].Substring(0, eq);
					val = values[i].Substring(eq + 1);
					retval[key.ToUpper().Trim()] = val.Trim();
				}
			}
			else
			{
				// The appended ';' makes the last key/value pair get committed in the ';' case.
				connectionString += ";";
				bool inString = false;
				bool inQuote = false;
				// This flag is true while a key is being read. After the first unquoted '=' it is
				// false, so any further '=' in that segment is kept as part of the value.
				bool logicalEnd = true;
				string lastKey = string.Empty;
				string lastValue = string.Empty;
				char next, curr;
				StringBuilder strKey = new StringBuilder();

				for (int i = 0; i < connectionString.Length; i++)
				{
					curr = connectionString[i];
					if (i == connectionString.Length - 1)
						next = '\0';
					else next = connectionString[i + 1];

					switch (curr)
					{
						case '\'': // Encapsulation for values
							if (inQuote)	// ' in "'"
								strKey.Append(curr);
							else if (next.Equals(curr)) // ' escaped with ''; x=''A'';
							{
								strKey.Append(curr);
								i++;
							}
							else
								inString = !inString;
							break;
						case '"':	// Encapsulation for values
							if (inString)	// " in: '"'
								strKey.Append(curr);
							else if (next.Equals(curr))	// " escaped with ""; x=""A""
							{
								strKey.Append(curr);
								i++;
							}
							else
								inQuote = !inQuote;
							break;
						case ';':	// Both Values seperator and literal
							if (inQuote || inString)	// ; as literal
							{
								strKey.Append(curr);
								break;
							}

							// A segment with no '=' has no key and is dropped.
							if (lastKey != string.Empty && lastKey != null)
							{
								lastValue = strKey.ToString();
								retval[lastKey.ToUpper().Trim()] = lastValue.Trim();
							}

							logicalEnd = true;
							lastKey = string.Empty;
							lastValue = string.Empty;
							strKey = new StringBuilder();
							break;
						case '=':	// Key separator or literal
							if (inQuote || inString || !logicalEnd)
							{		// '=' as literal
								strKey.Append(curr);
								break;
							}
							if (next.Equals(curr))
							{	// '=' Escaped with '=='; x==y
								strKey.Append(curr);
								i++;
								break;
							}

							lastKey = strKey.ToString();
							strKey = new StringBuilder();
							logicalEnd = false;
							break;
						case ' ':	// Both key/value lead/trail space and valid value char
							if (inString || inQuote)	// As valid char in value
								strKey.Append(curr);
							else if (strKey.Length > 0 && !next.Equals(';'))
								strKey.Append(curr);
							break;
						default:
							strKey.Append(curr);
							break;
					}
				}
			}
			return retval;
		}
	}
}
