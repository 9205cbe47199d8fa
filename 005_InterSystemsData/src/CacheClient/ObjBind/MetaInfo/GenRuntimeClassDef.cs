/*
 * Holds the server's runtime description of one class, parsed from a metadata message, and checks
 * generated proxy code against it. The constructor reads the class name, its checksum and nested
 * collections of properties, methods and queries into name-keyed dictionaries. The throwing
 * Validate overload is called at runtime with the proxy's recorded checksums; it stops at the
 * first missing or changed member and, on success, builds the slot-keyed property maps. The other
 * overload compares a generated class definition and reports every difference in lists instead of
 * throwing. The slot lookups depend on the maps built by the throwing overload.
 */
namespace InterSystems.Data.CacheClient.ObjBind.MetaInfo {
	 using CacheClient;
	 using ObjBind.IO;
	 using System;
	 using System.Collections.Generic;
	 using CacheInvalidProxyException = InterSystems.Data.CacheTypes.CacheInvalidProxyException;

	public class GenRuntimeClassDef {

		public readonly string ClassName;
		/// <summary>
		/// Class-level checksum read from keyword 99; both Validate overloads compare it with the
		/// caller's value.
		/// </summary>
		internal readonly long CheckSum;

		private readonly Dictionary<string, long> Methods;
		private readonly Dictionary<string, GenRuntimePropDef> Properties;
		private readonly Dictionary<string, long> Queries;
		/// <summary>
		/// Built only by the throwing Validate and keyed by client slot; GetPropertyDef(int) reads
		/// it, so that lookup needs a successful validation first.
		/// </summary>
		private Dictionary<int, GenRuntimePropDef> ClientPropertyDict;
		/// <summary>
		/// Maps the disk slots of object-typed properties to their definitions; created empty in
		/// the constructor and filled during validation.
		/// </summary>
		private Dictionary<int, GenRuntimePropDef> DiskSlotPropertyDict;
		internal GenRuntimeClassDef BaseClassDef;
		/// <summary>
		/// Set after the first full pass of the throwing Validate, so later calls skip every check.
		/// </summary>
		private bool Validated;

		/// <summary>
		/// Reads one name/checksum entry: skips a leading element, takes the name string, then
		/// scans keywords until the entry's collection ends, keeping only keyword 99 as the
		/// checksum. The checksum stays 0 when keyword 99 never appears.
		/// </summary>
		private void GetNameCheckSumPair(CacheConnection conn, MsgInputStream istream, MsgReader reader, out string name, out long checksum) {
			name = null;
			checksum = 0;
			reader.SkipNext();
			name = Meta_info_parser.GetStringValue(istream, reader);

			while ( !Meta_info_parser.ColnAtEnd(istream, reader) ) {
				switch ( Meta_info_parser.get_keyword(istream, reader) ) {
					case -1:
						Meta_info_parser.skip_rest_coln(istream, reader, true);
						continue;
					case 99:
						reader.GetNextNotNull(out checksum);
						continue;
					default:
						reader.SkipNext();
						continue;
				}
			}
		}

		/// <summary>
		/// Parses the class entry with the same keyword scan: keyword 99 sets CheckSum, keyword -1
		/// opens a typed sub-collection, and any other keyword has its value skipped.
		/// Dictionary.Add throws ArgumentException if the server sends the same name twice.
		/// </summary>
		internal GenRuntimeClassDef(CacheConnection conn, MsgInputStream istream, MsgReader reader) {
			Methods = new Dictionary<string, long>();
			Properties = new Dictionary<string, GenRuntimePropDef>();
			Queries = new Dictionary<string, long>();
			DiskSlotPropertyDict = new Dictionary<int, GenRuntimePropDef>();

			reader.SkipNext();
			ClassName = Meta_info_parser.GetStringValue(istream, reader);

			while ( !Meta_info_parser.ColnAtEnd(istream, reader) ) {
				switch ( Meta_info_parser.get_keyword(istream, reader) ) {
					case -1:
						// Sub-collection type: 2 lists properties, 3 methods and 5 queries; any
						// other type is skipped to its end.
						int typecode = Meta_info_parser.get_keyword(istream, reader);

						switch ( typecode ) {
							case 2:
								while ( !Meta_info_parser.ColnAtEnd(istream, reader) ) {
									GenRuntimePropDef prop = new GenRuntimePropDef(conn, istream, reader);
									Properties.Add(prop.Name, prop);
								}

								break;
							case 3:
								while ( !Meta_info_parser.ColnAtEnd(istream, reader) ) {
									GetNameCheckSumPair(conn, istream, reader, out string name, out long checksum);
									Methods.Add(name, checksum);
								}

								break;
							case 5:
								while ( !Meta_info_parser.ColnAtEnd(istream, reader) ) {
									GetNameCheckSumPair(conn, istream, reader, out string name, out long checksum);
									Queries.Add(name, checksum);
								}

								break;
							default:
								Meta_info_parser.skip_rest_coln(istream, reader, false);
								continue;
						}

						break;
					case 99:
						reader.GetNextNotNull(out CheckSum);
						continue;
					default:
						reader.SkipNext();
						continue;
				}
			}
		}

		/// <summary>
		/// Compares the proxy's recorded checksums with the server's and throws
		/// CacheInvalidProxyException naming the first missing or changed item, checked in the
		/// order class, properties, methods, queries. Returns true when an earlier call already
		/// passed; the first passing call returns false after building the slot maps.
		/// </summary>
		public bool Validate(long classCheckSum , List<PropertyInfo> propertyInfoColn, Dictionary<string, int> checksumMethodDict, Dictionary<string , int> checksumQueryDict, List<PropertyInfo> allPropertiesInfoColn) {
			if ( Validated ) {
				return true;
			}

			const string NOTFOUND = "The proxy for class {0} is invalid because {1} {2} is not found on the server.";
			const string MISMATCH = "The proxy for class {0} is invalid because {1} {2} has changed on the server since the proxy was generated.";

			if ( classCheckSum != CheckSum ) {
				string msg = string.Format(MISMATCH, ClassName, "the", "class");
				throw new CacheInvalidProxyException(msg);
			}

			foreach ( PropertyInfo prop in propertyInfoColn ) {
				if ( !Properties.TryGetValue(prop.Name, out GenRuntimePropDef propertyDef) ) {
					string msg = string.Format(NOTFOUND, ClassName, "property", prop.Name);
					throw new CacheInvalidProxyException(msg);
				}

				if ( propertyDef.CheckSum != prop.CheckSum ) {
					string msg = string.Format(MISMATCH, ClassName, "property", prop.Name);
					throw new CacheInvalidProxyException(msg);
				}
			}

			foreach ( KeyValuePair<string, int> item in checksumMethodDict ) {
				if ( !Methods.TryGetValue(item.Key, out long checkSum) ) {
					string msg = string.Format(NOTFOUND, ClassName, "method", item.Key);
					throw new CacheInvalidProxyException(msg);
				}

				if ( checkSum != item.Value ) {
					string msg = string.Format(MISMATCH, ClassName, "method", item.Key);
					throw new CacheInvalidProxyException(msg);
				}
			}

			foreach ( KeyValuePair<string, int> item in checksumQueryDict ) {
				if ( !Queries.TryGetValue(item.Key, out long checkSum) ) {
					string msg = string.Format(NOTFOUND, ClassName, "query", item.Key);
					throw new CacheInvalidProxyException(msg);
				}

				if ( checkSum != item.Value ) {
					string msg = string.Format(MISMATCH, ClassName, "query", item.Key);
					throw new CacheInvalidProxyException(msg);
				}
			}

			// The map is filled from allPropertiesInfoColn, not propertyInfoColn; this count only
			// sets the initial capacity.
			ClientPropertyDict = new Dictionary<int, GenRuntimePropDef>(propertyInfoColn.Count);

			foreach ( PropertyInfo prop in allPropertiesInfoColn ) {
				if ( !Properties.TryGetValue(prop.Name, out GenRuntimePropDef runTimePropDef) ) {
					string msg = string.Format(NOTFOUND, ClassName, "property", prop.Name);
					throw new CacheInvalidProxyException(msg);
				}

				// Properties with a negative slot get neither a client-slot entry nor a disk-slot
				// entry.
				if ( runTimePropDef.Slot < 0 ) {
					continue;
				}

				// Copies the client type ids onto the shared runtime definition, so lookups
				// through either slot map return them.
				runTimePropDef.TypeId = prop.TypeId;
				runTimePropDef.ObjTypeId = prop.ObjTypeId;

				// A duplicate slot makes Dictionary.Add throw ArgumentException rather than the
				// proxy exception.
				ClientPropertyDict.Add(runTimePropDef.Slot, runTimePropDef);

				// Only properties of the cached-object type take part in disk-slot mapping.
				if ( prop.TypeId != InterSystems.Data.CacheTypes.ClientTypeId.CachedObjectTypeId ) {
					continue;
				}

				int? diskSlot = runTimePropDef.DiskSlot;

				// When the server gives no disk slot but marks the property as not swizzled, the
				// disk slot is taken to be the one just before the client slot: Slot 5 gives disk
				// slot 4.
				if ( runTimePropDef.IsSNotSwizzled.HasValue && !runTimePropDef.IsSNotSwizzled.Value && runTimePropDef.DiskSlot == null ) {
					diskSlot = runTimePropDef.Slot - 1;
				}

				if ( diskSlot.HasValue ) {
					// A disk slot may not coincide with a client slot added so far or with another
					// disk slot; client slots are added in list order, so a clash with a later
					// property's slot is not seen here.
					if ( ClientPropertyDict.ContainsKey(diskSlot.Value) || DiskSlotPropertyDict.ContainsKey(diskSlot.Value) ) {
						string msg = string.Format("The meta information for property {0} in class {1} is inconsistent. If recompiling the class doesn't fix the problem, please contact InterSystems Support.", prop.Name, ClassName);
						throw new CacheInvalidProxyException(msg);
					}

					DiskSlotPropertyDict.Add(diskSlot.Value, runTimePropDef);
				}
			}

			Validated = true;

			return false;
		}

		/// <summary>
		/// Compares a generated class definition with this runtime definition without throwing.
		/// Each property, method and query not skipped through ignoredChanges goes into the missing
		/// list if the server lacks it, or into the changed list if its checksum differs. The class
		/// checksum comparison ignores ignoredChanges. Returns true only when every list is empty
		/// and the class checksum matches.
		/// </summary>
		public bool Validate(GenClassDef genClassDef, GeneratedCodeIgnoredChanges ignoredChanges, out bool changedClassAttributes, out List<string> changedProperties, out List<string> missingProperties, out List<string> changedMethods, out List<string> missingMethods, out List<string> changedQueries, out List<string> missingQueries) {
			GeneratedCodeIgnoredChanges.ProxyClassInfo info = null;

			if ( ignoredChanges != null ) {
				info = ignoredChanges.GetProxyInfo(genClassDef.ClassName);
			}

			changedClassAttributes = genClassDef.CheckSum != CheckSum;

			missingProperties = new List<string>();
			changedProperties = new List<string>();

			foreach ( GenPropDef prop in genClassDef.Properties ) {
				if ( ignoredChanges != null && ignoredChanges.FindProperty(info, prop.Prop.Name) ) {
					continue;
				}

				if ( !Properties.TryGetValue(prop.Prop.Name, out GenRuntimePropDef runTimePropDef) ) {
					missingProperties.Add(prop.Prop.Name);
					continue;
				}

				if ( prop.CheckSum != runTimePropDef.CheckSum ) {
					changedProperties.Add(prop.Prop.Name);
				}
			}

			missingMethods = new List<string>();
			changedMethods = new List<string>();

			foreach ( GenMethodDef method in genClassDef.Methods ) {
				if ( ignoredChanges != null && ignoredChanges.FindMethod(info, method.MethodName) ) {
					continue;
				}

				if ( !Methods.TryGetValue(method.MethodName, out long checkSum) ) {
					missingMethods.Add(method.MethodName);
					continue;
				}

				if ( method.CheckSum != checkSum ) {
					changedMethods.Add(method.MethodName);
				}
			}

			missingQueries = new List<string>();
			changedQueries = new List<string>();

			foreach ( GenQueryDef query in genClassDef.Queries ) {
				if ( ignoredChanges != null && ignoredChanges.FindQuery(info, query.QueryName) ) {
					continue;
				}

				if ( !Queries.TryGetValue(query.QueryName, out long checkSum) ) {
					missingQueries.Add(query.QueryName);
					continue;
				}

				if ( query.CheckSum != checkSum ) {
					changedQueries.Add(query.QueryName);
				}
			}

			return !changedClassAttributes
				&& changedProperties.Count == 0
				&& missingProperties.Count == 0
				&& changedMethods.Count == 0
				&& missingMethods.Count == 0
				&& changedQueries.Count == 0
				&& missingQueries.Count == 0;
		}

		public GenRuntimePropDef GetPropertyDef(string name) => Properties.TryGetValue(name, out GenRuntimePropDef pcls) ? pcls : null;

		public GenRuntimePropDef GetPropertyDef(int slot) => ClientPropertyDict.TryGetValue(slot, out GenRuntimePropDef pcls) ? pcls : null;

		public GenRuntimePropDef GetDiskSlotPropertyDef(int slot) => DiskSlotPropertyDict.TryGetValue(slot, out GenRuntimePropDef pcls) ? pcls : null;

		/// <summary>
		/// Reverse lookup by a linear scan of the disk-slot map; returns null when the name has no
		/// disk slot, including before validation has filled the map.
		/// </summary>
		public int? GetDiskSlot(string name) {
			foreach ( KeyValuePair<int, GenRuntimePropDef> item in DiskSlotPropertyDict ) {
				if ( item.Value.Name == name ) {
					return item.Key;
				}
			}

			return null;
		}

	}

}
