using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.ComponentModel;
using System.Globalization;
using System.Drawing.Design;

namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// InterSystems IRIS-based implementation of the <see cref="DbConnectionStringBuilder"/> class.
	/// </summary>
	public sealed class IRISConnectionStringBuilder : DbConnectionStringBuilder
	{
		/// <summary>
		/// Must equal the number of members in Keywords, because Clear resets each setting by
		/// casting 0 through KeywordsCount - 1 to Keywords. If a member is added without raising
		/// this, Clear never resets it.
		/// </summary>
		const int KeywordsCount = 29;
		static readonly Dictionary<string, Keywords> _keywords;
		/// <summary>
		/// Each member's name is the key under which its value is stored in the base dictionary, so
		/// renaming a member changes the stored key and the connection string text.
		/// </summary>
		private enum Keywords
		{
			ApplicationName,
			ConnectionLifetime,
			ConnectionTimeout,
			ConnectionReset,
			Server,
			Namespace,
			FeatureOption,
			IsolationLevel,
			LogFile,
			MetaDataFormat,
			MinPoolSize,
			MaxPoolSize,
			Pooling,
			PoolWaitTimeout,
			PacketSize,
			Password,
			Port,
			PreparseCacheSize,
			SQLDialect,
			Ssl,
			SslProtocol,
			SslServerHostNameVerification,
			SoSndBuf,
			SoRcvBuf,
			StreamPrefetch,
			TcpNoDelay,
			User,
			WorkstationId,
			SharedMemory,
		}
		/// <summary>
		/// Maps every accepted spelling, case-insensitively, to one canonical keyword. For example
		/// "Data Source", "Addr" and "host" all resolve to Keywords.Server and are stored under the
		/// key "Server".
		/// </summary>
		static IRISConnectionStringBuilder()
		{
			// The capacity is only a starting size; the dictionary grows past it, since there are
			// more aliases than keywords.
			var hash = new Dictionary<string, Keywords>(KeywordsCount, StringComparer.OrdinalIgnoreCase);
			// Access token spellings share the Password slot, so a token and a password overwrite
			// each other.
			hash["AccessToken"] = Keywords.Password;
			hash["Access_Token"] = Keywords.Password;
			hash["ApplicationName"] = Keywords.ApplicationName;
			hash["Application Name"] = Keywords.ApplicationName;
			hash["ConnectionLifetime"] = Keywords.ConnectionLifetime;
			hash["Connection Lifetime"] = Keywords.ConnectionLifetime;
			hash["ConnectionTimeout"] = Keywords.ConnectionTimeout;
			hash["Connection Timeout"] = Keywords.ConnectionTimeout;
			hash["ConnectTimeout"] = Keywords.ConnectionTimeout;
			hash["Connect Timeout"] = Keywords.ConnectionTimeout;
			hash["ConnectionReset"] = Keywords.ConnectionReset;
			hash["Connection Reset"] = Keywords.ConnectionReset;
			hash["Host"] = Keywords.Server;
			hash["DataSource"] = Keywords.Server;
			hash["Data Source"] = Keywords.Server;
			hash["Server"] = Keywords.Server;
			hash["Address"] = Keywords.Server;
			hash["Addr"] = Keywords.Server;
			hash["NetworkAddress"] = Keywords.Server;
			hash["Network Address"] = Keywords.Server;
			hash["Namespace"] = Keywords.Namespace;
			hash["Database"] = Keywords.Namespace;
			hash["Initial Catalog"] = Keywords.Namespace;
			hash["FeatureOption"] = Keywords.FeatureOption;
			hash["Feature Option"] = Keywords.FeatureOption;
			hash["IsolationLevel"] = Keywords.IsolationLevel;
			hash["Isolation Level"] = Keywords.IsolationLevel;
			hash["TransactionIsolationLevel"] = Keywords.IsolationLevel;
			hash["Transaction Isolation Level"] = Keywords.IsolationLevel;
			hash["LogFile"] = Keywords.LogFile;
			hash["Log File"] = Keywords.LogFile;
			hash["CacheProviderTraceFile"] = Keywords.LogFile;
			hash["MetaDataFormat"] = Keywords.MetaDataFormat;
			hash["MetaData"] = Keywords.MetaDataFormat;
			hash["MinPoolSize"] = Keywords.MinPoolSize;
			hash["Min Pool Size"] = Keywords.MinPoolSize;
			hash["MaxPoolSize"] = Keywords.MaxPoolSize;
			hash["Max Pool Size"] = Keywords.MaxPoolSize;
			hash["Pooling"] = Keywords.Pooling;
			hash["PoolWaitTimeout"] = Keywords.PoolWaitTimeout;
			hash["Pool Wait Timeout"] = Keywords.PoolWaitTimeout;
			hash["PacketSize"] = Keywords.PacketSize;
			hash["Packet Size"] = Keywords.PacketSize;
			hash["Password"] = Keywords.Password;
			hash["Pwd"] = Keywords.Password;
			hash["Port"] = Keywords.Port;
			hash["PreparseCacheSize"] = Keywords.PreparseCacheSize;
			hash["Preparse Cache Size"] = Keywords.PreparseCacheSize;
			hash["SQLDialect"] = Keywords.SQLDialect;
			hash["Dialect"] = Keywords.SQLDialect;
			hash["Ssl"] = Keywords.Ssl;
			hash["SslProtocol"] = Keywords.SslProtocol;
			hash["SslSHNV"] = Keywords.SslServerHostNameVerification;
			hash["SslServerHostNameVerification"] = Keywords.SslServerHostNameVerification;
			hash["SoSndBuf"] = Keywords.SoSndBuf;
			hash["So SndBuf"] = Keywords.SoSndBuf;
			hash["So_SndBuf"] = Keywords.SoSndBuf;
			hash["StreamPrefetch"] = Keywords.StreamPrefetch;
			hash["Stream Prefetch"] = Keywords.StreamPrefetch;
			hash["TcpNoDelay"] = Keywords.TcpNoDelay;
			hash["Tcp No Delay"] = Keywords.TcpNoDelay;
			hash["Tcp NoDelay"] = Keywords.TcpNoDelay;
			hash["Tcp_NoDelay"] = Keywords.TcpNoDelay;
			hash["User"] = Keywords.User;
			hash["Usr"] = Keywords.User;
			hash["Uid"] = Keywords.User;
			hash["Username"] = Keywords.User;
			hash["UserId"] = Keywords.User;
			hash["User Id"] = Keywords.User;
			hash["WSID"] = Keywords.WorkstationId;
			hash["WorkstationId"] = Keywords.WorkstationId;
			hash["Workstation Id"] = Keywords.WorkstationId;
			// The receive buffer aliases sit apart from the send buffer aliases; their order does
			// not matter, but each spelling may appear only once.
			hash["SoRcvBuf"] = Keywords.SoRcvBuf;
			hash["So_RcvBuf"] = Keywords.SoRcvBuf;
			hash["So RcvBuf"] = Keywords.SoRcvBuf;
			hash["Shared Memory"] = Keywords.SharedMemory;
			hash["SharedMemory"] = Keywords.SharedMemory;
            _keywords = hash;
		}
		/// <summary>
		/// Constructs a new instance of the <see cref="IRISConnectionStringBuilder"/> class.
		/// </summary>
		public IRISConnectionStringBuilder() : this((string)null)
		{
			return;
		}
		/// <summary>
		/// Constructs a new instance of the <see cref="IRISConnectionStringBuilder"/> class.
		/// </summary>
		/// <param name="connectionString">the basis for this object's internal connection string.</param>
		public IRISConnectionStringBuilder(string connectionString) : base(true)
		{
			// Parsing happens through the base ConnectionString setter. A null string leaves the
			// builder empty rather than filled with defaults.
			this.ConnectionString = connectionString;
		}
		/// <summary>
		/// Returns the IConvertible object as a boolean...
		/// </summary>
		/// <param name="value">The value...</param>
		/// <returns>The converted value in boolean...</returns>
		private static bool ConvertToBoolean(object value)
		{
			// Strings are compared exactly first and only trimmed if that fails, so " yes " is
			// accepted and the common case needs no trim.
			var stringValue = (value as string);
			if (null != stringValue)
			{
				if (StringComparer.OrdinalIgnoreCase.Equals(stringValue, "true") || StringComparer.OrdinalIgnoreCase.Equals(stringValue, "yes"))
				{
					return true;
				}
				else if (StringComparer.OrdinalIgnoreCase.Equals(stringValue, "false") || StringComparer.OrdinalIgnoreCase.Equals(stringValue, "no"))
				{
					return false;
				}
				else
				{
					string tmp = stringValue.Trim();
					if (StringComparer.OrdinalIgnoreCase.Equals(tmp, "true") || StringComparer.OrdinalIgnoreCase.Equals(tmp, "yes"))
					{
						return true;
					}
					else if (StringComparer.OrdinalIgnoreCase.Equals(tmp, "false") || StringComparer.OrdinalIgnoreCase.Equals(tmp, "no"))
					{
						return false;
					}
					else
					{
						// Anything that is not true/yes/false/no goes to bool.Parse on the
						// untrimmed text, which throws FormatException, not ArgumentException.
						return bool.Parse(stringValue);
					}
				}
			}
			else
			{
				try
				{
					// Non-string values such as a boxed int or bool go through IConvertible. For
					// an int, 0 becomes false and any other number becomes true.
					return ((IConvertible)value).ToBoolean(CultureInfo.InvariantCulture);
				}
				catch (InvalidCastException e)
				{
                    throw new ArgumentException("Boolean conversion failed", e);
				}
			}
		}
		/// <summary>
		/// Returns the IConvertible object as a int...
		/// </summary>
		/// <param name="value">The value...</param>
		/// <returns>The converted value in int...</returns>
		private static int ConvertToInt32(object value)
		{
			try
			{
				// Uses the invariant culture so that "1000" parses the same on every machine
				// locale. Values outside the Int32 range fail here and are rethrown as
				// ArgumentException.
				return ((IConvertible)value).ToInt32(CultureInfo.InvariantCulture);
			}
			catch (Exception e)
			{
				throw new ArgumentException("Int32 conversion failed on value: " + value.ToString(), e);
			}
	    }
		/// <summary>
		/// Returns the IConvertible object as a string...
		/// </summary>
		/// <param name="value">The value...</param>
		/// <returns>The converted value in string...</returns>
		private static string ConvertToString(object value)
		{
			try
			{
				// Non-IConvertible objects fail the cast and end up as ArgumentException with the
				// value's ToString in the message.
				return ((IConvertible)value).ToString(CultureInfo.InvariantCulture);
			}
			catch (Exception e)
			{
				throw new ArgumentException("String conversion failed on value: " + value.ToString(), e);
			}
		}
		/// <summary>
		/// Determines whether this object contains a specific key.
		/// </summary>
		/// <param name="keyword">The key to locate in this object...</param>
		/// <returns>true if this object contains an element for the specified key;
		/// otherwise false.</returns>
		/// <exception cref="ArgumentNullException">If string key is null...</exception>
		public override bool ContainsKey(string keyword)
		{
			if (keyword == null)
			{
				throw new ArgumentNullException("Keyword is null");
			}
			// A known alias counts as present even if it was never set, because its canonical slot
			// is reported whether or not it holds a value.
			return _keywords.ContainsKey(keyword) || base.ContainsKey(keyword);
		}
		private object GetAt(Keywords index)
		{
			// Reads the canonical key, so any alias of the same keyword returns the same stored
			// value.
			return base[index.ToString()];
		}
		/// <summary>
		/// Removes the entry with the specified key from the <see cref="IRISConnectionStringBuilder"/> instance.
		/// </summary>
		/// <param name="keyword">The key of the key/value pair to be removed from the connection string in this InterSystemsIRISConnection.</param>
		/// <returns><b>true</b> if the key existed within the connection string and was removed; <b>false</b> if the key did not exist.</returns>
		public override bool Remove(string keyword)
		{
			if (keyword == null)
			{
				throw new ArgumentNullException("Keyword is null");
			}
			Keywords index;
			// A known keyword is not deleted; it is put back to its default value. The key
			// therefore stays in the connection string.
			if (_keywords.TryGetValue(keyword, out index))
			{
				this.Reset(index);
			}
			else
			{
				// Since no base.Remove is called, we have to reset the descriptor collection anyway to maintain 1-to-1 mapping...
				this.ClearPropertyDescriptors();
			}
			// The result is true for every non-null keyword, whether or not anything was stored.
			return true;
		}
		/// <summary>
		/// Writes the default through the typed property setters. Those setters call SetValue,
		/// which stores through the base indexer, so the string and boolean conversion in this
		/// class's indexer is bypassed.
		/// </summary>
		private void Reset(Keywords index)
		{
			switch (index)
			{
			case Keywords.ApplicationName:
				// The default application name comes from MachineInfo.ExeName, so it differs from
				// one host executable to another.
				this.ApplicationName = MachineInfo.ExeName;
				return;
			case Keywords.ConnectionLifetime:
				this.ConnectionLifetime = 0;
				return;
			case Keywords.ConnectionTimeout:
				this.ConnectionTimeout = 30;
				return;
			case Keywords.ConnectionReset:
				this.ConnectionReset = false;
				return;
			case Keywords.Server:
				this.Server = "localhost";
				return;
			case Keywords.Namespace:
				this.Namespace = "User";
				return;
			case Keywords.FeatureOption:
				this.FeatureOption = 1;
				return;
			case Keywords.IsolationLevel:
				// Stored as the enum name "ReadUncommitted", the form that the IsolationLevel
				// getter can parse.
				this.IsolationLevel = System.Data.IsolationLevel.ReadUncommitted.ToString();
				return;
			case Keywords.LogFile:
				this.LogFile = "";
				return;
			case Keywords.MetaDataFormat:
				this.MetaDataFormat = "odbc2";
				return;
			case Keywords.MinPoolSize:
				this.MinPoolSize = 0;
				return;
			case Keywords.MaxPoolSize:
				this.MaxPoolSize = 100;
				return;
			case Keywords.Pooling:
				this.Pooling = true;
				return;
			case Keywords.PoolWaitTimeout:
				this.PoolWaitTimeout = 0;
				return;
			case Keywords.PacketSize:
				this.PacketSize = 1024;
				return;
			case Keywords.Password:
				this.Password = "SYS";
				return;
			case Keywords.Port:
				this.Port = 1972;
				return;
			case Keywords.PreparseCacheSize:
				this.PreparseCacheSize = 200;
				return;
			case Keywords.SQLDialect:
				this.SQLDialect = "cache";
				return;
			case Keywords.Ssl:
				this.Ssl = false;
				return;
			case Keywords.SslProtocol:
				this.SslProtocol = 0;
				return;
			case Keywords.SslServerHostNameVerification:
				this.SslServerHostNameVerification = false;
				return;
			case Keywords.SoRcvBuf:
				this.SoRcvBuf = 32768;
				return;
			case Keywords.SoSndBuf:
				this.SoSndBuf = 32768;
				return;
			case Keywords.StreamPrefetch:
				this.StreamPrefetch = 0;
				return;
			case Keywords.TcpNoDelay:
				this.TcpNoDelay = true;
				return;
			case Keywords.User:
				this.User = "_system";
				return;
			case Keywords.WorkstationId:
				this.WorkstationId = "";
				return;
			case Keywords.SharedMemory:
				this.SharedMemory = false;
				return;
			// Unreachable for the declared members; kept so that a cast number outside the enum
			// does nothing.
			default:
				return;
			}
		}
		private object GetValue(string keyword)
		{
			if (keyword == null)
			{
				throw new ArgumentNullException("Keyword is null");
			}
			// Reads the base class directly by canonical name, skipping the alias lookup in this
			// class's indexer.
			return base[keyword];
		}
		private void SetValue(string keyword, object value)
		{
			if (keyword == null)
			{
				throw new ArgumentNullException("Keyword is null");
			}
			base[keyword] = value;
		}
		/// <summary>
		/// Retrieves a value corresponding to the supplied key from this object...
		/// </summary>
		/// <param name="keyword">The key of the item to retrieve...</param>
		/// <param name="value">The value corresponding to the key...</param>
		/// <returns>true if keyword was found within the connection string, false otherwise...</returns>
		/// <exception cref="ArgumentNullException">If key is null...</exception>
		public override bool TryGetValue(string keyword, out object value)
		{
			if (keyword == null)
			{
				throw new ArgumentNullException("Keyword is null");
			}
			Keywords index;
			if (_keywords.TryGetValue(keyword, out index))
			{
				// A known keyword always reports success, even when GetAt finds no stored value,
				// so the out value may still be unset.
				value = GetAt(index);
				return true;
			}
			return base.TryGetValue(keyword, out value);
		}
		/// <summary>
		/// Gets or sets the value associated with the specified key...
		/// </summary>
		/// <param name="keyword">The keyword of the item to retrieve...</param>
		/// <returns></returns>
		public override object this[string keyword]
		{
			get
			{
				if (keyword == null)
				{
					throw new ArgumentNullException("Keyword is null");
				}
				Keywords index;
				if (_keywords.TryGetValue(keyword, out index))
				{
					return GetAt(index);
				}
				else
				{
		            return base[keyword];
				}
			}
			set
			{
				if (keyword == null)
				{
					throw new ArgumentNullException("Keyword is null");
				}
				Keywords index;
				// Aliases are resolved first, so every setting is stored under its canonical name
				// and its value is converted to that keyword's type before storing.
				if (_keywords.TryGetValue(keyword, out index))
				{
					if (null != value)
					{
						switch (index)
						{
						case Keywords.ApplicationName:
							// String-typed settings use invariant conversion, so a number passed
							// for Server is stored as its invariant text.
							base[index.ToString()] = ConvertToString(value);
							return;
						case Keywords.Server:
							base[index.ToString()] = ConvertToString(value);
							return;
						case Keywords.Namespace:
							base[index.ToString()] = ConvertToString(value);
							return;
						case Keywords.LogFile:
							base[index.ToString()] = ConvertToString(value);
							return;
						case Keywords.MetaDataFormat:
							base[index.ToString()] = ConvertToString(value);
							return;
						case Keywords.Password:
							base[index.ToString()] = ConvertToString(value);
							return;
						case Keywords.SQLDialect:
							base[index.ToString()] = ConvertToString(value);
							return;
						case Keywords.User:
							base[index.ToString()] = ConvertToString(value);
							return;
						case Keywords.WorkstationId:
							base[index.ToString()] = ConvertToString(value);
							return;
						case Keywords.ConnectionReset:
							base[index.ToString()] = ConvertToBoolean(value);
							return;
						case Keywords.Pooling:
							base[index.ToString()] = ConvertToBoolean(value);
							return;
						case Keywords.Ssl:
							base[index.ToString()] = ConvertToBoolean(value);
							return;
						case Keywords.SslServerHostNameVerification:
							base[index.ToString()] = ConvertToBoolean(value);
							return;
						case Keywords.TcpNoDelay:
							base[index.ToString()] = ConvertToBoolean(value);
							return;
						case Keywords.SharedMemory:
							base[index.ToString()] = ConvertToBoolean(value);
							return;
						case Keywords.ConnectionLifetime:
							base[index.ToString()] = ConvertToInt32(value);
							return;
						case Keywords.ConnectionTimeout:
							base[index.ToString()] = ConvertToInt32(value);
							return;
						case Keywords.FeatureOption:
							base[index.ToString()] = ConvertToInt32(value);
							return;
						case Keywords.MinPoolSize:
							base[index.ToString()] = ConvertToInt32(value);
							return;
						case Keywords.MaxPoolSize:
							base[index.ToString()] = ConvertToInt32(value);
							return;
						case Keywords.PoolWaitTimeout:
							base[index.ToString()] = ConvertToInt32(value);
							return;
						case Keywords.PacketSize:
							base[index.ToString()] = ConvertToInt32(value);
							return;
						case Keywords.Port:
							base[index.ToString()] = ConvertToInt32(value);
							return;
						case Keywords.PreparseCacheSize:
							base[index.ToString()] = ConvertToInt32(value);
							return;
						case Keywords.SslProtocol:
							base[index.ToString()] = ConvertToInt32(value);
							return;
						case Keywords.SoSndBuf:
							base[index.ToString()] = ConvertToInt32(value);
							return;
						case Keywords.SoRcvBuf:
							base[index.ToString()] = ConvertToInt32(value);
							return;
						case Keywords.StreamPrefetch:
							base[index.ToString()] = ConvertToInt32(value);
							return;
						case Keywords.IsolationLevel:
							int i;
							// A numeric string is checked against the numeric values of
							// IsolationLevel. Only ReadCommitted, ReadUncommitted and 32 are
							// allowed, and these are stored as enum values rather than names.
							if (int.TryParse(value as string, out i))
							{
								if (i == (int)System.Data.IsolationLevel.ReadCommitted || i == (int)System.Data.IsolationLevel.ReadUncommitted)
								{
									base[index.ToString()] = (System.Data.IsolationLevel)i;
								}
								else if (i == (int)IRISADOConnection.TRANSACTION_READ_VERIFIED)
								{
									base[index.ToString()] = IRISADOConnection.TRANSACTION_READ_VERIFIED;
								}
								else
								{
									// An unsupported number raises NotSupportedException, while an
									// unsupported name raises ArgumentException below.
									throw new System.NotSupportedException("Invalid value for IsolationLevel!");
								}
								return;
							}
							// The ToUpperInvariant here ignores the current culture, so the name
							// comparison does not depend on the machine locale.
							switch (value.ToString().ToUpperInvariant())
							{
							case "READCOMMITTED":
								base[index.ToString()] = System.Data.IsolationLevel.ReadCommitted.ToString();
								return;
							case "READUNCOMMITTED":
								base[index.ToString()] = System.Data.IsolationLevel.ReadUncommitted.ToString();
								return;
							case "READVERIFIED":
								// The cast value 32 is stored by its ToString result, the same
								// text the getter compares against.
								base[index.ToString()] = IRISADOConnection.TRANSACTION_READ_VERIFIED.ToString();
								return;
							default:
								throw new System.ArgumentException("Invalid value for IsolationLevel!");
							}
						default:
							throw new System.ArgumentException("Invalid Keyword!");
						}
					}
					else
					{
						// Setting null clears the setting. Both the canonical key and the spelling
						// used are removed, so that nothing remains under either name.
						base.Remove(index.ToString());
						base.Remove(keyword);
						return;
					}
				}
				else if (null != value)
				{
					// Unknown keywords with a value are rejected, which limits the builder to the
					// keywords in the alias table.
					throw new System.NotSupportedException("Invalid Keyword!");
				}
				else
				{
					// Setting an unknown keyword to null is allowed and just removes it, if
					// present.
					base.Remove(keyword);
					return;
				}
			}
		}
		/// <summary>
		/// Gets or sets the value of the application name for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("ApplicationName")]
		public string ApplicationName
		{
			get { return GetValue(Keywords.ApplicationName.ToString()) as string; }
			set { SetValue(Keywords.ApplicationName.ToString(), value); }
		}
		/// <summary>
		/// Clears the contents of this instance....
		/// </summary>
		public override void Clear()
		{
			// Empties the base dictionary and then writes every default back. After Clear the
			// builder holds all 29 settings, not an empty string.
			base.Clear();
	        for (int i = 0; i < KeywordsCount; i++)
			{
				this.Reset((Keywords)i);
			}
			return;
		}
		/// <summary>
		/// Gets or sets the ConnectionLifetime property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("ConnectionLifetime")]
		public int ConnectionLifetime
		{
			// The stored value is read back as a string, and int.Parse on that string has to
			// succeed. If the setting is missing, the string is null and int.Parse throws.
			get { return int.Parse(GetValue(Keywords.ConnectionLifetime.ToString()) as string); }
			set
			{
				// Negative values are rejected; 0 is accepted.
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.ConnectionLifetime.ToString(), value);
			}
		}
		/// <summary>
		/// Gets or sets the ConnectionTimeout property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("ConnectionTimeout")]
		public int ConnectionTimeout
		{
			get { return int.Parse(GetValue(Keywords.ConnectionTimeout.ToString()) as string); }
			set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.ConnectionTimeout.ToString(), value);
			}
		}
		/// <summary>
		/// Gets or sets the whether to reset connection value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("ConnectionReset")]
		public bool ConnectionReset
		{
			get { return bool.Parse(GetValue(Keywords.ConnectionReset.ToString()) as string); }
			set { SetValue(Keywords.ConnectionReset.ToString(), value); }
		}
		/// <summary>
		/// Gets or sets the Server property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("Server")]
		public string Server
		{
			get { return GetValue(Keywords.Server.ToString()) as string; }
			set { SetValue(Keywords.Server.ToString(), value); }
		}
		/// <summary>
		/// Gets or sets the Namespace property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("Namespace")]
		public string Namespace
		{
			get { return GetValue(Keywords.Namespace.ToString()) as string; }
			set { SetValue(Keywords.Namespace.ToString(), value); }
		}
		/// <summary>
		/// Gets or sets the FeatureOption property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("FeatureOption")]
		public int FeatureOption
		{
			get { return int.Parse(GetValue(Keywords.FeatureOption.ToString()) as string); }
			set
			{
				// Only 0 through 3 are accepted. For example, 4 throws
				// ArgumentOutOfRangeException.
				if (value < 0 || value > 3)
				{
					throw new ArgumentOutOfRangeException("FeatureOption");
				}
				SetValue(Keywords.FeatureOption.ToString(), value);
			}
		}
		/// <summary>
		/// Gets or sets the IsolationLevel property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("IsolationLevel")]
		public string IsolationLevel
		{
			get
			{
				// Accepts the stored value in any case, as text or as an enum value, and returns
				// its canonical enum name.
				switch (GetValue(Keywords.IsolationLevel.ToString()).ToString().ToUpperInvariant())
				{
				case "READCOMMITTED":
					return System.Data.IsolationLevel.ReadCommitted.ToString();
				case "READUNCOMMITTED":
					return System.Data.IsolationLevel.ReadUncommitted.ToString();
				case "READVERIFIED":
				case "32":
					// Returns the name for 32 as the enum's ToString gives it, the same text the
					// indexer stores.
					return IRISADOConnection.TRANSACTION_READ_VERIFIED.ToString();
				default:
					throw new System.ArgumentException("Invalid value for IsolationLevel!");
				}
			}
			set
			{
				// A null value throws NullReferenceException here, before any range check.
				string temp = value.ToString().ToUpperInvariant();
				if (temp == "READCOMMITTED" || temp == "READUNCOMMITTED" || temp == "READVERIFIED" || temp == "32")
				{
					// The original casing is stored; the getter normalizes it when the value is
					// read.
					SetValue(Keywords.IsolationLevel.ToString(), value);
				}
				else
				{
					throw new System.ArgumentException("Invalid value for IsolationLevel!");
				}
			}
		}
		/// <summary>
		/// Gets or sets the LogFile property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("LogFile")]
		public string LogFile
		{
			get { return GetValue(Keywords.LogFile.ToString()) as string; }
			set { SetValue(Keywords.LogFile.ToString(), value); }
		}
		/// <summary>
		/// Gets or sets the MinPoolSize property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("MinPoolSize")]
		public int MinPoolSize
		{
			get { return int.Parse(GetValue(Keywords.MinPoolSize.ToString()) as string); }
			set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.MinPoolSize.ToString(), value);
			}
		}
		/// <summary>
		/// Gets or sets the MaxPoolSize property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("MaxPoolSize")]
		public int MaxPoolSize
		{
			get { return int.Parse(GetValue(Keywords.MaxPoolSize.ToString()) as string); }
			set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.MaxPoolSize.ToString(), value);
			}
		}
		/// <summary>
		/// Gets or sets the Pooling property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("Pooling")]
		public bool Pooling
		{
			get { return bool.Parse(GetValue(Keywords.Pooling.ToString()) as string); }
			set { SetValue(Keywords.Pooling.ToString(), value); }
		}
		/// <summary>
		/// Gets or sets the PoolWaitTimeout property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("PoolWaitTimeout")]
		public int PoolWaitTimeout
		{
			get { return int.Parse(GetValue(Keywords.PoolWaitTimeout.ToString()) as string); }
			set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.PoolWaitTimeout.ToString(), value);
			}
		}
		/// <summary>
		/// Gets or sets the PacketSize property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("PacketSize")]
		public int PacketSize
		{
			get { return int.Parse(GetValue(Keywords.PacketSize.ToString()) as string); }
			set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.PacketSize.ToString(), value);
			}
		}
		/// <summary>
		/// Gets or sets the Password property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("Password")]
		public string Password
		{
			get { return GetValue(Keywords.Password.ToString()) as string; }
			set { SetValue(Keywords.Password.ToString(), value); }
		}
		/// <summary>
		/// Gets or sets the Port property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("Port")]
		public int Port
		{
			get { return int.Parse(GetValue(Keywords.Port.ToString()) as string); }
			set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.Port.ToString(), value);
			}
		}
		/// <summary>
		/// Gets or sets the SharedMemory property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("Shared Memory")]
		public bool SharedMemory
		{
			// The display name here contains a space, unlike the other properties.
			get { return bool.Parse(GetValue(Keywords.SharedMemory.ToString()) as string); }
			set { SetValue(Keywords.SharedMemory.ToString(), value); }
		}
		/// <summary>
		/// Gets or sets the PreparseCacheSize property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("PreparseCacheSize")]
		public int PreparseCacheSize
		{
			get { return int.Parse(GetValue(Keywords.PreparseCacheSize.ToString()) as string); }
			set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.PreparseCacheSize.ToString(), value);
			}
		}
		/// <summary>
		/// Gets or sets the SQLDialect property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("SQLDialect")]
		public string SQLDialect
		{
			get { return GetValue(Keywords.SQLDialect.ToString()) as string; }
			set { SetValue(Keywords.SQLDialect.ToString(), value); }
		}
		/// <summary>
		/// Gets or sets the MetaDataFormat property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("MetaDataFormat")]
		public string MetaDataFormat
		{
			get { return GetValue(Keywords.MetaDataFormat.ToString()) as string; }
			set { SetValue(Keywords.MetaDataFormat.ToString(), value); }
		}
		/// <summary>
		/// Gets or sets the Ssl property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("Ssl")]
		public bool Ssl
		{
			get { return bool.Parse(GetValue(Keywords.Ssl.ToString()) as string); }
			set { SetValue(Keywords.Ssl.ToString(), value); }
		}
		/// <summary>
		/// Gets or sets the SslProtocol property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("SslProtocol")]
		public int SslProtocol
		{
			get { return int.Parse(GetValue(Keywords.SslProtocol.ToString()) as string); }
			set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.SslProtocol.ToString(), value);
			}
		}
		/// <summary>
		/// Gets or sets the SslServerHostNameVerification property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("SslServerHostNameVerification")]
		public bool SslServerHostNameVerification
		{
			get { return bool.Parse(GetValue(Keywords.SslServerHostNameVerification.ToString()) as string); }
			set { SetValue(Keywords.SslServerHostNameVerification.ToString(), value); }
		}
		/// <summary>
		/// Gets or sets the SoSndBuf property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("SoSndBuf")]
		public int SoSndBuf
		{
			get { return int.Parse(GetValue(Keywords.SoSndBuf.ToString()) as string); }
			set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.SoSndBuf.ToString(), value);
			}
		}
		/// <summary>
		/// Gets or sets the SoRcvBuf property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("SoRcvBuf")]
		public int SoRcvBuf
		{
			get { return int.Parse(GetValue(Keywords.SoRcvBuf.ToString()) as string); }
			set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.SoRcvBuf.ToString(), value);
			}
		}
		/// <summary>
		/// Gets or sets the StreamPrefetch property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("StreamPrefetch")]
		public int StreamPrefetch
		{
			get { return int.Parse(GetValue(Keywords.StreamPrefetch.ToString()) as string); }
			set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.StreamPrefetch.ToString(), value);
			}
		}
		/// <summary>
		/// Gets or sets the TcpNoDelay property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("TcpNoDelay")]
		public bool TcpNoDelay
		{
			get { return bool.Parse(GetValue(Keywords.TcpNoDelay.ToString()) as string); }
			set { SetValue(Keywords.TcpNoDelay.ToString(), value); }
		}
		/// <summary>
		/// Gets or sets the User property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("User")]
		public string User
		{
			get { return GetValue(Keywords.User.ToString()) as string; }
			set { SetValue(Keywords.User.ToString(), value); }
		}
		/// <summary>
		/// Gets or sets the WorkstationId property value for the connection...
		/// </summary>
		[RefreshProperties(RefreshProperties.All),
		 DisplayName("WorkstationId")]
		public string WorkstationId
		{
			get { return GetValue(Keywords.WorkstationId.ToString()) as string; }
			set { SetValue(Keywords.WorkstationId.ToString(), value); }
		}
	}
}
