/*
 * Builds and edits connection strings for the Caché client, extending the framework's
 * DbConnectionStringBuilder. A static table maps many spellings of each setting, such as "Uid",
 * "User Id" and "Username", to one Keywords member. That member's name is the single key the value
 * is stored under, so every alias reads and writes the same entry. The overridden indexer converts
 * incoming values to string, bool or int by keyword, while the typed properties write through
 * SetValue straight to the base store. Reset holds each keyword's default, and Clear and Remove
 * use it to restore defaults rather than leave settings absent.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using InterSystems.Data;

namespace InterSystems.Data.CacheClient {
	/// <summary>
	/// Storage lives entirely in the base class; this class adds alias lookup, a type conversion
	/// for each keyword, and default values.
	/// </summary>
	public sealed class CacheConnectionStringBuilder : DbConnectionStringBuilder {
		/// <summary>
		/// Member names double as the stored key text via ToString. Clear walks the members by
		/// integer value from ApplicationName to WorkstationId, so a new member must sit between
		/// those two or its default is never restored.
		/// </summary>
		enum Keywords {
			ApplicationName,
			ConnectionLifetime,
			ConnectionTimeout,
			ConnectionReset,
			Server,
			Namespace,
			IsolationLevel,
			LogFile,
			MetaDataFormat,
			MinPoolSize,
			MaxPoolSize,
			Pooling,
			PacketSize,
			Password,
			Port,
			PreparseCacheSize,
			SQLDialect,
			Ssl,
			SoSndBuf,
			SoRcvBuf,
			StreamPrefetch,
			TcpNoDelay,
			User,
			WorkstationId,
		}
		
		/// <summary>
		/// Numeric code the indexer accepts for the ReadVerified isolation level, alongside the two
		/// System.Data.IsolationLevel values it also takes by number.
		/// </summary>
		const int ReadVerified = 32;
		
		/// <summary>
		/// Alias-to-keyword table, filled once in the static constructor and only read afterwards.
		/// </summary>
		static readonly Dictionary<string, Keywords> _keywords;
		
		static CacheConnectionStringBuilder() {
			// The ordinal ignore-case comparer makes "SERVER", "server" and "Server" the same
			// alias. Add throws on a repeated alias, so a duplicate entry here would make type
			// initialization fail.
			var hash = new Dictionary<string, Keywords>(2, StringComparer.OrdinalIgnoreCase);
			hash.Add("ApplicationName", Keywords.ApplicationName);
			hash.Add("Application Name", Keywords.ApplicationName);
			hash.Add("ConnectionLifetime", Keywords.ConnectionLifetime);
			hash.Add("Connection Lifetime", Keywords.ConnectionLifetime);
			hash.Add("ConnectionTimeout", Keywords.ConnectionTimeout);
			hash.Add("Connection Timeout", Keywords.ConnectionTimeout);
			hash.Add("ConnectTimeout", Keywords.ConnectionTimeout);
			hash.Add("Connect Timeout", Keywords.ConnectionTimeout);
			hash.Add("ConnectionReset", Keywords.ConnectionReset);
			hash.Add("Connection Reset", Keywords.ConnectionReset);
			// Eight different aliases all resolve to Server.
			hash.Add("Host", Keywords.Server);
			hash.Add("DataSource", Keywords.Server);
			hash.Add("Data Source", Keywords.Server);
			hash.Add("Server", Keywords.Server);
			hash.Add("Address", Keywords.Server);
			hash.Add("Addr", Keywords.Server);
			hash.Add("NetworkAddress", Keywords.Server);
			hash.Add("Network Address", Keywords.Server);
			hash.Add("Namespace", Keywords.Namespace);
			hash.Add("Database", Keywords.Namespace);
			hash.Add("Initial Catalog", Keywords.Namespace);
			hash.Add("IsolationLevel", Keywords.IsolationLevel);
			hash.Add("Isolation Level", Keywords.IsolationLevel);
			hash.Add("TransactionIsolationLevel", Keywords.IsolationLevel);
			hash.Add("Transaction Isolation Level", Keywords.IsolationLevel);
			hash.Add("LogFile", Keywords.LogFile);
			hash.Add("Log File", Keywords.LogFile);
			hash.Add("CacheProviderTraceFile", Keywords.LogFile);
			hash.Add("MetaDataFormat", Keywords.MetaDataFormat);
			hash.Add("MetaData", Keywords.MetaDataFormat);
			hash.Add("MinPoolSize", Keywords.MinPoolSize);
			hash.Add("Min Pool Size", Keywords.MinPoolSize);
			hash.Add("MaxPoolSize", Keywords.MaxPoolSize);
			hash.Add("Max Pool Size", Keywords.MaxPoolSize);
			hash.Add("Pooling", Keywords.Pooling);
			hash.Add("PacketSize", Keywords.PacketSize);
			hash.Add("Packet Size", Keywords.PacketSize);
			hash.Add("Password", Keywords.Password);
			hash.Add("Pwd", Keywords.Password);
			hash.Add("Port", Keywords.Port);
			hash.Add("PreparseCacheSize", Keywords.PreparseCacheSize);
			hash.Add("Preparse Cache Size", Keywords.PreparseCacheSize);
			hash.Add("SQLDialect", Keywords.SQLDialect);
			hash.Add("Dialect", Keywords.SQLDialect);
			hash.Add("Ssl", Keywords.Ssl);
			hash.Add("SoSndBuf", Keywords.SoSndBuf);
			hash.Add("So SndBuf", Keywords.SoSndBuf);
			hash.Add("So_SndBuf", Keywords.SoSndBuf);
			hash.Add("StreamPrefetch", Keywords.StreamPrefetch);
			hash.Add("Stream Prefetch", Keywords.StreamPrefetch);
			hash.Add("TcpNoDelay", Keywords.TcpNoDelay);
			hash.Add("Tcp No Delay", Keywords.TcpNoDelay);
			hash.Add("Tcp NoDelay", Keywords.TcpNoDelay);
			hash.Add("Tcp_NoDelay", Keywords.TcpNoDelay);
			hash.Add("User", Keywords.User);
			hash.Add("Usr", Keywords.User);
			hash.Add("Uid", Keywords.User);
			hash.Add("Username", Keywords.User);
			hash.Add("UserId", Keywords.User);
			hash.Add("User Id", Keywords.User);
			hash.Add("WSID", Keywords.WorkstationId);
			hash.Add("WorkstationId", Keywords.WorkstationId);
			hash.Add("Workstation Id", Keywords.WorkstationId);
			hash.Add("SoRcvBuf", Keywords.SoRcvBuf);
			hash.Add("So_RcvBuf", Keywords.SoRcvBuf);
			hash.Add("So RcvBuf", Keywords.SoRcvBuf);
			_keywords = hash;
		}
		
		public CacheConnectionStringBuilder() : this((string) null) { }
		
		/// <summary>
		/// base(true) selects ODBC-style rules in DbConnectionStringBuilder for parsing and quoting
		/// the connection string text.
		/// </summary>
		public CacheConnectionStringBuilder(string connectionString) : base(true) {
			ConnectionString = connectionString;
		}
		
		/// <summary>
		/// Answers true for any known alias whether or not a value is currently stored, and
		/// otherwise defers to the base store; a null keyword throws.
		/// </summary>
		public override bool ContainsKey(string keyword) {
			if (keyword == null) {
				throw new ArgumentNullException("Keyword is null");
			}
			return _keywords.ContainsKey(keyword) || base.ContainsKey(keyword);
		}
		
		/// <summary>
		/// Reads by the canonical member name, so every alias of a keyword returns the same stored
		/// value.
		/// </summary>
		object GetAt(Keywords index) {
			return base[index.ToString()];
		}
		
		/// <summary>
		/// A known alias is not deleted but reset to its default, so the key stays present. For
		/// example, Remove("Uid") rewrites the User entry with its default.
		/// </summary>
		public override bool Remove(string keyword) {
			if (keyword == null) {
				throw new ArgumentNullException("Keyword is null");
			}
			Keywords index;
			if (_keywords.TryGetValue(keyword, out index)) {
				Reset(index);
			}
			else {
				// For an unrecognized keyword nothing is removed; only the base class's cached
				// property descriptors are discarded.
				ClearPropertyDescriptors();
			}
			// Returns true in both branches, including when nothing was stored.
			return true;
		}		
			
		/// <summary>
		/// Writes each keyword's default through its typed property, so defaults pass the same
		/// range and value checks as user input and are stored under the canonical name.
		/// </summary>
		void Reset(Keywords index) {
			switch (index) {
				case Keywords.ApplicationName: {
					ApplicationName = MachineInfo.ExeName;
					break;
				}
				case Keywords.ConnectionLifetime: {
					ConnectionLifetime = 0;
					break;
				}
				case Keywords.ConnectionTimeout: {
					ConnectionTimeout = 30;
					break;
				}
				case Keywords.ConnectionReset: {
					ConnectionReset = false;
					break;
				}
				case Keywords.Server: {
					Server = "localhost";
					break;
				}
				case Keywords.Namespace: {
					Namespace = "Samples";
					break;
				}
				case Keywords.IsolationLevel: {
					// Goes through the IsolationLevel property setter, which accepts
					// "ReadUncommitted" by its upper-case form.
					IsolationLevel = System.Data.IsolationLevel.ReadUncommitted.ToString();
					break;
				}
				case Keywords.LogFile: {
					// The default log path depends on the OS major version. Version 5 gets a fixed
					// path; otherwise the file goes in a logs folder under the PUBLIC environment
					// variable, or in the current directory when that variable is unset or empty.
					if (Environment.OSVersion.Version.Major == 5) {
						LogFile = "c:\\cprovider.log";
						break;
					}
					string location = Environment.GetEnvironmentVariable("PUBLIC");
					if (!string.IsNullOrEmpty(location)) {
						LogFile = location+"\\logs\\cprovider.log";
					}
					else {
						LogFile = Environment.CurrentDirectory+"\\cprovider.log";
					}
					break;
				}
				case Keywords.MetaDataFormat: {
					MetaDataFormat = "odbc2";
					break;
				}
				case Keywords.MinPoolSize: {
					MinPoolSize = 0;
					break;
				}
				case Keywords.MaxPoolSize: {
					MaxPoolSize = 100;
					break;
				}
				case Keywords.Pooling: {
					Pooling = true;
					break;
				}
				case Keywords.PacketSize: {
					PacketSize = 1024;
					break;
				}			
				case Keywords.Password: {
					Password = "SYS";
					break;
				}
				case Keywords.Port: {
					Port = 1972;
					break;
				}
				case Keywords.PreparseCacheSize: {
					PreparseCacheSize = 200;
					break;
				}
				case Keywords.SQLDialect: {
					SQLDialect = "cache";
					break;
				}
				case Keywords.Ssl: {
					Ssl = false;
					break;
				}
				case Keywords.SoRcvBuf: {
					SoRcvBuf = 32768;
					break;
				}
				case Keywords.SoSndBuf: {
					SoSndBuf = 32768;
					break;
				}
				case Keywords.StreamPrefetch: {
					StreamPrefetch = 0;
					break;
				}
				case Keywords.TcpNoDelay: {
					TcpNoDelay = true;
					break;
				}
				case Keywords.User: {
					User = "_system";
					break;
				}
				case Keywords.WorkstationId: {
					WorkstationId = "";
					break;
				}
			}
		}
		
		/// <summary>
		/// Unlike the indexer, GetValue and SetValue touch the base store directly by exact key,
		/// with no alias lookup, so callers pass canonical member names.
		/// </summary>
		object GetValue(string keyword) {
			if (keyword == null) {
				throw new ArgumentNullException("Keyword is null");
			}
			return base[keyword];
		}
		
		/// <summary>
		/// Stores the value as given, bypassing the keyword conversions in this class's indexer.
		/// </summary>
		void SetValue(string keyword, object value) {
			if (keyword == null) {
				throw new ArgumentNullException("Keyword is null");
			}
			base[keyword] = value;
		}
		
		/// <summary>
		/// Known aliases always report success with the canonical entry's value; only unknown
		/// keywords depend on the base store.
		/// </summary>
		public override bool TryGetValue(string keyword, out object value) {
			if (keyword == null) {
				throw new ArgumentNullException("Keyword is null");
			}
			Keywords index;
			if (_keywords.TryGetValue(keyword, out index)) {
				value = GetAt(index);
				return true;
			}
			return (base.TryGetValue(keyword, out value));
		}
		
		/// <summary>
		/// Aliases are folded to the canonical member name before the base store is touched.
		/// Getting mirrors TryGetValue; setting converts the value by keyword and rejects unknown
		/// keywords.
		/// </summary>
		public override object this[string keyword] {
			get {
				if (keyword == null) {
					throw new ArgumentNullException("Keyword is null");
				}
				Keywords index;
				if (_keywords.TryGetValue(keyword, out index)) {
					return GetAt(index);
				}
				return base[keyword];
			}
			set {
				if (keyword == null) {
					throw new ArgumentNullException("Keyword is null");
				}
				Keywords index;
				if (_keywords.TryGetValue(keyword, out index)) {
					// A null value removes the entry instead of converting it; see the else
					// branch.
					if (value != null) {
						int num2;
						switch (index) {
							case Keywords.ApplicationName:
							case Keywords.Server:
							case Keywords.Namespace:
							case Keywords.LogFile:
							case Keywords.MetaDataFormat:							
							case Keywords.Password:
							case Keywords.SQLDialect:
							case Keywords.User:
							case Keywords.WorkstationId:
								// String-valued settings; ConvertToString requires an IConvertible
								// value.
								base[index.ToString()] = ConvertToString(value);
								break;
							case Keywords.ConnectionReset:
							case Keywords.Pooling:
							case Keywords.Ssl:
							case Keywords.TcpNoDelay:
								// ConvertToBoolean accepts yes and no as well as true and false.
								base[index.ToString()] = ConvertToBoolean(value);
								break;
							case Keywords.ConnectionLifetime:
							case Keywords.ConnectionTimeout:
							case Keywords.MinPoolSize:
							case Keywords.MaxPoolSize:
							case Keywords.PacketSize:
							case Keywords.Port:
							case Keywords.PreparseCacheSize:
							case Keywords.SoSndBuf:
							case Keywords.SoRcvBuf:
							case Keywords.StreamPrefetch:
								// Example: "1972" and 1972L both store the int 1972, while the
								// double 3.7 becomes 4 because Convert.ToInt32 rounds.
								base[index.ToString()] = ConvertToInt32(value);
								break;
							case Keywords.IsolationLevel:
								// Numeric text is checked first. A non-string value makes the
								// as-cast null, so TryParse fails and the name path below handles
								// it; for example, the enum value IsolationLevel.ReadCommitted
								// matches by its name.
								if(Int32.TryParse((value as string), out num2) ) {
									// Example: "4096" is ReadCommitted and "256" is
									// ReadUncommitted in System.Data.IsolationLevel, and either is
									// stored as the enum value. Any other number except
									// ReadVerified, such as "8", throws NotSupportedException.
									if (num2 == (int)System.Data.IsolationLevel.ReadCommitted || num2 == (int)System.Data.IsolationLevel.ReadUncommitted) {
										base[index.ToString()] = (System.Data.IsolationLevel)num2;
									}
									else if (num2 == ReadVerified) {
										base[index.ToString()] = "ReadVerified";
									}
									else {
										throw new NotSupportedException("Invalid value for IsolationLevel!");
									}
								}
								else {
									// Names are matched ignoring case and stored in canonical
									// spelling, so "readcommitted" is stored as "ReadCommitted".
									// An unknown name throws ArgumentException rather than
									// NotSupportedException.
									switch (value.ToString().ToUpper()) {
										case "READCOMMITTED":
											base[index.ToString()] = System.Data.IsolationLevel.ReadCommitted.ToString();
											break;
										case "READUNCOMMITTED":
											base[index.ToString()] = System.Data.IsolationLevel.ReadUncommitted.ToString();
											break;
										case "READVERIFIED":
											base[index.ToString()] = "ReadVerified";
											break;
										default:
											throw new ArgumentException("Invalid value for IsolationLevel!");
									}					
								}
								break;
							default:
								throw new ArgumentException("Invalid Keyword!");
						}
					}
					else {
						// Clears both the canonical key and the literal alias text, so assigning
						// null removes the setting whichever spelling was stored.
						base.Remove(index.ToString());
						base.Remove(keyword);
					}
				}
				else {
					// Unknown keywords may only be cleared; assigning one a non-null value throws.
					if (value != null) {
						throw new NotSupportedException("Invalid Keyword!");
					}
					base.Remove(keyword);
				}
			}
		}
		
		/// <summary>
		/// Each typed property below stores under its Keywords member name via SetValue and reads
		/// back via GetValue. RefreshProperties.All asks a designer's property grid to refresh
		/// every property when this one changes.
		/// </summary>
		[DisplayName("ApplicationName")]
		[RefreshProperties(RefreshProperties.All)]
		public string ApplicationName {
			get {
				return GetValue(Keywords.ApplicationName.ToString()) as string;
			}
			set {
				SetValue(Keywords.ApplicationName.ToString(), value);
			}
		}
		
		/// <summary>
		/// Empties the store and then refills every keyword with its default from Reset, so after
		/// Clear the builder holds a full set of defaults rather than nothing.
		/// </summary>
		public override void Clear() {
			base.Clear();
			// Relies on the Keywords order; see the enum.
			for (int i = (int) Keywords.ApplicationName; i <= (int) Keywords.WorkstationId; i++) {
				Reset((Keywords)i);	
			}
		}
		
		
		/// <summary>
		/// Integer properties reject negatives with ArgumentOutOfRangeException but allow zero. The
		/// getter reads the stored value as text and parses it with int.Parse.
		/// </summary>
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("ConnectionLifetime")]		
		public int ConnectionLifetime {
			get {
				return int.Parse(GetValue(Keywords.ConnectionLifetime.ToString()) as string);
			}
			set {
				if (value < 0) {
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.ConnectionLifetime.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("ConnectionTimeout")]
		public int ConnectionTimeout {
			get {
				return int.Parse(GetValue(Keywords.ConnectionTimeout.ToString()) as string);
			}
			set {
				if (value < 0) {
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.ConnectionTimeout.ToString(), value);
			}
		}
		
		/// <summary>
		/// Boolean getters parse the stored text with bool.Parse, which accepts only true and false
		/// spellings, unlike ConvertToBoolean.
		/// </summary>
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("ConnectionReset")]
		public bool ConnectionReset {
			get {
				return bool.Parse(GetValue(Keywords.ConnectionReset.ToString()) as string);
			}
			set {
				SetValue(Keywords.ConnectionReset.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("Server")]
		public string Server {
			get {
				return GetValue(Keywords.Server.ToString()) as string;
			}
			set {
				SetValue(Keywords.Server.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("Namespace")]
		public string Namespace {
			get {
				return GetValue(Keywords.Namespace.ToString()) as string;
			}
			set {
				SetValue(Keywords.Namespace.ToString(), value);
			}
		}
		
		/// <summary>
		/// Only three values are allowed, compared ignoring case on both read and write.
		/// </summary>
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("IsolationLevel")]
		public string IsolationLevel {
			get {
				// ToString covers both forms the indexer may store: an IsolationLevel enum from
				// the numeric path, or a name string. Example: a stored
				// IsolationLevel.ReadCommitted reads back as "ReadCommitted".
				switch (GetValue(Keywords.IsolationLevel.ToString()).ToString().ToUpper()) {
					case "READCOMMITTED":
						return System.Data.IsolationLevel.ReadCommitted.ToString();
					case "READUNCOMMITTED":
						return System.Data.IsolationLevel.ReadUncommitted.ToString();
					case "READVERIFIED":
						return "ReadVerified";
					default:
						throw new ArgumentException("Invalid value for IsolationLevel!");
				}
			}
			set {
				// Valid names are stored in the caller's casing, which the getter normalizes on
				// read.
				switch (value.ToString().ToUpper()) {
					case "READCOMMITTED":
					case "READUNCOMMITTED":
					case "READVERIFIED":
						SetValue(Keywords.IsolationLevel.ToString(), value);
						break;
					default:
						throw new ArgumentException("Invalid value for IsolationLevel!");
				}
			}
		}						
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("LogFile")]
		public string LogFile {
			get {
				return GetValue(Keywords.LogFile.ToString()) as string;
			}
			set {
				SetValue(Keywords.LogFile.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("MinPoolSize")]
		public int MinPoolSize {
			get {
				return int.Parse(GetValue(Keywords.MinPoolSize.ToString()) as string);
			}
			set {
				if (value < 0) {
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.MinPoolSize.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("MaxPoolSize")]
		public int MaxPoolSize {
			get {
				return int.Parse(GetValue(Keywords.MaxPoolSize.ToString()) as string);
			}
			set {
				if (value < 0) {
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.MaxPoolSize.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("Pooling")]
		public bool Pooling {
			get {
				return bool.Parse(GetValue(Keywords.Pooling.ToString()) as string);
			}
			set {
				SetValue(Keywords.Pooling.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("PacketSize")]
		public int PacketSize {
			get {
				return int.Parse(GetValue(Keywords.PacketSize.ToString()) as string);
			}
			set {
				if (value < 0) {
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.PacketSize.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("Password")]
		public string Password {
			get {
				return GetValue(Keywords.Password.ToString()) as string;
			}
			set {
				SetValue(Keywords.Password.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("Port")]
		public int Port {
			get {
				return int.Parse(GetValue(Keywords.Port.ToString()) as string);
			}
			set {
				if (value < 0) {
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.Port.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("PreparseCacheSize")]
		public int PreparseCacheSize {
			get {
				return int.Parse(GetValue(Keywords.PreparseCacheSize.ToString()) as string);
			}
			set {
				if (value < 0) {				
					throw new ArgumentOutOfRangeException();
				}			
				SetValue(Keywords.PreparseCacheSize.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("SQLDialect")]
		public string SQLDialect {
			get {
				return GetValue(Keywords.SQLDialect.ToString()) as string;
			}
			set {
				SetValue(Keywords.SQLDialect.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("MetaDataFormat")]
		public string MetaDataFormat {
			get {
				return GetValue(Keywords.MetaDataFormat.ToString()) as string;
			}
			set {
				SetValue(Keywords.MetaDataFormat.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("Ssl")]
		public bool Ssl {
			get {
				return bool.Parse(GetValue(Keywords.Ssl.ToString()) as string);
			}
			set {
				SetValue(Keywords.Ssl.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("SoSndBuf")]
		public int SoSndBuf {
			get {
				return int.Parse(GetValue(Keywords.SoSndBuf.ToString()) as string);
			}
			set {
				if (value < 0) {
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.SoSndBuf.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("SoRcvBuf")]
		public int SoRcvBuf {
			get {
				return int.Parse(GetValue(Keywords.SoRcvBuf.ToString()) as string);
			}
			set {
				if (value < 0) {
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.SoRcvBuf.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("StreamPrefetch")]
		public int StreamPrefetch {
			get {
				return int.Parse(GetValue(Keywords.StreamPrefetch.ToString()) as string);
			}
			set {
				if (value < 0) {
					throw new ArgumentOutOfRangeException();
				}
				SetValue(Keywords.StreamPrefetch.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("TcpNoDelay")]
		public bool TcpNoDelay {
			get {
				return bool.Parse(GetValue(Keywords.TcpNoDelay.ToString()) as string);
			}
			set {
				SetValue(Keywords.TcpNoDelay.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("User")]
		public string User {
			get {
				return GetValue(Keywords.User.ToString()) as string;
			}
			set {
				SetValue(Keywords.User.ToString(), value);
			}
		}
		
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("WorkstationId")]
		public string WorkstationId {
			get {
				return GetValue(Keywords.WorkstationId.ToString()) as string;
			}
			set {
				SetValue(Keywords.WorkstationId.ToString(), value);
			}
		}	
			
		/// <summary>
		/// Non-string values go through Convert.ToBoolean. Strings are matched against true/yes and
		/// false/no ignoring case, first as given and then trimmed. Example: " Yes " misses the
		/// first check, trims to "Yes" and returns true, while "1" matches nothing and bool.Parse
		/// throws FormatException.
		/// </summary>
		static bool ConvertToBoolean(object value) {
			string text = value as string;
			if (text == null) {								
				bool flag;
				try {
					flag = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
				}
				catch (InvalidCastException exception) {
					// Only cast failures are rewrapped as ArgumentException; other exceptions from
					// Convert pass through unchanged.
					throw new ArgumentException("Boolean conversion failed", exception);
				}
				return flag;
			}
			if ((StringComparer.OrdinalIgnoreCase.Equals(text, "true") || StringComparer.OrdinalIgnoreCase.Equals(text, "yes"))) {
				return true;
			}
			if (!StringComparer.OrdinalIgnoreCase.Equals(text, "false") && !StringComparer.OrdinalIgnoreCase.Equals(text, "no")) {
				string str2 = text.Trim();
				if (StringComparer.OrdinalIgnoreCase.Equals(str2, "true") || StringComparer.OrdinalIgnoreCase.Equals(str2, "yes")) {
					return true;
				}
				if (!StringComparer.OrdinalIgnoreCase.Equals(str2, "false") && !StringComparer.OrdinalIgnoreCase.Equals(str2, "no")) {
					return bool.Parse(text);
				}
			}
			return false;
		} // ConvertToBoolean
		
		/// <summary>
		/// Converts with the invariant culture. A cast failure becomes ArgumentException, while
		/// FormatException for text such as "abc" and OverflowException for values beyond the Int32
		/// range pass through unchanged.
		/// </summary>
		static int ConvertToInt32(object value) {
			try {
				return Convert.ToInt32(value, CultureInfo.InvariantCulture);
			}
			catch (InvalidCastException exception) {
				throw new ArgumentException("Int32 conversion failed", exception);
			}
		} // ConvertToInt32
		
		/// <summary>
		/// Any IConvertible is formatted with the invariant culture, so the double 1.5 becomes
		/// "1.5" whatever the locale. Other types fail the cast and become ArgumentException.
		/// </summary>
		static string ConvertToString(object value) {
			try {
				return ((IConvertible)value).ToString(CultureInfo.InvariantCulture);
			}
			catch (InvalidCastException exception) {
				throw new ArgumentException("String conversion", exception);
			}
		} // ConvertToString
		
	}
	
}
