/// <summary>
/// Implementation of **InterSystems.Data.IRISClient.ObjBind.MetaInfo.GenRuntimeClassDef** class.
/// </summary>

namespace InterSystems.Data.IRISClient.ObjBind.MetaInfo
{
	using System;
	using System.Collections.Generic;
	using InterSystems.Data.IRISTypes;
	using InterSystems.Data.IRISClient.List;

	/// <summary>
	/// Server-side runtime metadata for one property, read only in the keyword layout with no
	/// version check. It holds the slot numbers and checksum that GenRuntimeClassDef.Validate
	/// compares and indexes.
	/// </summary>
	public class GenRuntimePropDef
	{
		public readonly string Name;
		/// <summary>
		/// This is -1 when the server sends null and -2 when neither get nor set is cacheable. It
		/// stays 0 if keyword 26 never arrives. Validate maps only slots of 0 or more.
		/// </summary>
		public readonly int Slot;
		/// <summary>
		/// Null when keyword 119 is absent. Validate treats an explicit false differently from
		/// null.
		/// </summary>
		public readonly bool? IsSNotSwizzled;
		/// <summary>
		/// Null when keyword 120 is absent. In that case, Validate may derive a disk slot from
		/// Slot.
		/// </summary>
		public readonly int? DiskSlot;
		public readonly bool IsNonCacheableSet;
		public readonly bool IsNonCacheableGet;
		public readonly long CheckSum;

		/// <summary>
		/// These are left unset when read and copied from the client PropertyInfo by Validate, for
		/// properties with a non-negative slot only.
		/// </summary>
		public ClientTypeId TypeId;
		public ClientObjTypeId ObjTypeId;
		
		internal GenRuntimePropDef (BindingsConnection conn, IRISListReader reader)
		{
			reader.SkipNext (); // tag name
			Name = Meta_info_parser.GetStringValue(reader);

			long Slotval = -1;

			while (!Meta_info_parser.ColnAtEnd (reader)) {
				int token = Meta_info_parser.getKeyword (reader);
				switch (token) {
					case Meta_info_parser.k_start_coln:
						Meta_info_parser.skip_rest_coln (reader, true);
						break;
					case 26:
						reader.GetNext (out Slotval, out bool isNull);
						if (isNull)
							Slotval = -1;
						Slot = (int) Slotval;
						break;
					case 119:
						reader.GetNextNotNull (out bool IsSNotSwizzledVal);
						IsSNotSwizzled = IsSNotSwizzledVal;
						break;
					case 120:
						reader.GetNextNotNull (out int diskSlotVal);
						DiskSlot = diskSlotVal;
						break;
					case 28:
						reader.GetNextNotNull (out bool GetRes);
						IsNonCacheableGet = !GetRes;
						break;
					case 30:
						reader.GetNextNotNull (out bool SetRes);
						IsNonCacheableSet = !SetRes;
						break;
					case 99:
						reader.GetNextNotNull (out CheckSum);
						break;
					default:
						reader.SkipNext ();
						break;
				}
			}	
			// Making data consistent
			if (IsNonCacheableGet && IsNonCacheableSet) {
				Slotval = -2;
				Slot = (int) Slotval;
			}
		}
	}

	/// <summary>
	/// The server's runtime view of a class: property records by name, method and query checksums
	/// by name, and the class checksum. One Validate overload checks a proxy's PropertyInfo and
	/// checksums, throwing on the first mismatch and building the slot lookups. The other compares
	/// a GenClassDef and reports every difference in lists.
	/// </summary>
	public class GenRuntimeClassDef
	{
		/// <summary>
		/// Filled by name with Dictionary.Add, so a duplicate property name from the server throws
		/// ArgumentException. The same holds for Methods and Queries.
		/// </summary>
		readonly Dictionary<string, GenRuntimePropDef> Properties;

		readonly Dictionary<string, long> Methods;
		readonly Dictionary<string, long> Queries;

		/// <summary>
		/// Created and filled only by the first Validate overload. The slot-based GetPropertyDef
		/// reads from it.
		/// </summary>
		Dictionary<int, GenRuntimePropDef> ClientPropertyDict;

		/// <summary>
		/// Created empty in the constructor and filled only by the first Validate overload, for
		/// raw-typed properties.
		/// </summary>
		Dictionary<int, GenRuntimePropDef> DiskSlotPropertyDict;

		/// <summary>
		/// Set only after every check in the first Validate overload passes. Later calls then
		/// return true without checking again.
		/// </summary>
		bool Validated;

		internal GenRuntimeClassDef BaseClassDef;

		/// <summary>
		/// Reads one method or query record and keeps only its name and the keyword 99 checksum.
		/// The checksum stays 0 if keyword 99 is absent. All other keywords and nested collections
		/// are skipped.
		/// </summary>
		void GetNameCheckSumPair (BindingsConnection conn, IRISListReader reader, out string name, out long checksum)
		{
			name = null; checksum = 0;

			reader.SkipNext (); // tag name
			name = Meta_info_parser.GetStringValue(reader);

			while (!Meta_info_parser.ColnAtEnd (reader)) {
				int token = Meta_info_parser.getKeyword (reader);
				switch (token) {
					case Meta_info_parser.k_start_coln:
						Meta_info_parser.skip_rest_coln (reader, true);
						break;
					case 99:
						reader.GetNextNotNull (out checksum);
						break;
					default:
						reader.SkipNext ();
						break;
				}
			}	
		}

		internal GenRuntimeClassDef (BindingsConnection conn, IRISListReader reader)
		{
			Methods = new Dictionary<string, long>();
			Properties = new Dictionary<string, GenRuntimePropDef>();
			Queries = new Dictionary<string, long>();

			DiskSlotPropertyDict = new Dictionary<int, GenRuntimePropDef>();

			reader.SkipNext (); // tag name
			ClassName = Meta_info_parser.GetStringValue(reader);

			while (!Meta_info_parser.ColnAtEnd (reader)) {
				int token = Meta_info_parser.getKeyword (reader);
				switch (token) {
					case Meta_info_parser.k_start_coln:
						int kw = Meta_info_parser.getKeyword (reader);
						switch (kw) {
							// properties
							case 2 :
								while (!Meta_info_parser.ColnAtEnd (reader)) {
									GenRuntimePropDef propDef = new GenRuntimePropDef (conn, reader);
									Properties.Add (propDef.Name, propDef);
								}
								break;
							// methods
							case 3 :
								while (!Meta_info_parser.ColnAtEnd (reader)) {
									GetNameCheckSumPair (conn, reader, out string methodName, out long methodCSum);
									Methods.Add (methodName, methodCSum);
								}
								break;
							// queries
							case 5 :
								while (!Meta_info_parser.ColnAtEnd (reader)) {
									GetNameCheckSumPair (conn, reader, out string queryName, out long queryCSum);
									Queries.Add (queryName, queryCSum);
								}
								break;
							default:
								Meta_info_parser.skip_rest_coln (reader, false);
								break;
						}
						break;
					case 99:
						reader.GetNextNotNull (out CheckSum);
						break;
					default:
						reader.SkipNext ();
						break;
				}
			}	
		}

		/// <summary>
		/// Throws IRISInvalidProxyException on the first difference found. The checks run in order:
		/// class checksum, then each proxy property, method and query checksum, then slot mapping.
		/// Returns true if an earlier call already validated, and false if this call has just
		/// validated.
		/// </summary>
		public bool Validate (
			long classCheckSum,
			List<PropertyInfo> propertyInfoColn,
			Dictionary<string, int> checksumMethodDict,
			Dictionary<string, int> checksumQueryDict,
			List<PropertyInfo> allPropertiesInfoColn)
		{
			if (Validated) return true;

			string messageTemplateNotFoundOnServer = "The proxy for class {0} is invalid because {1} {2} is not found on the server.";
			string messageTemplateChangedOnServer = "The proxy for class {0} is invalid because {1} {2} has changed on the server since the proxy was generated.";

			if (classCheckSum != CheckSum) {
				throw new IRISInvalidProxyException (
					string.Format (messageTemplateChangedOnServer, ClassName, "the", "class"));
			}

			// Only propertyInfoColn is checked against checksums. allPropertiesInfoColn is checked
			// below for existence only and drives the slot maps.
			foreach (PropertyInfo prop in propertyInfoColn) {
				if (!Properties.TryGetValue (prop.Name, out GenRuntimePropDef propDef)) {
					throw new IRISInvalidProxyException (
						string.Format (messageTemplateNotFoundOnServer, ClassName, "property", prop.Name));
				} else if (propDef.CheckSum != prop.CheckSum) {
					throw new IRISInvalidProxyException (
						string.Format (messageTemplateChangedOnServer, ClassName, "property", prop.Name));
				} 
			}

			foreach (var kvp in checksumMethodDict) {
				if (!Methods.TryGetValue (kvp.Key, out long methodCSum)) {
					throw new IRISInvalidProxyException (
						string.Format (messageTemplateNotFoundOnServer, ClassName, "method", kvp.Key));
				} else if (methodCSum != kvp.Value) {
					throw new IRISInvalidProxyException (
						string.Format (messageTemplateChangedOnServer, ClassName, "method", kvp.Key));
				} 
			}
			
			foreach (var kvp in checksumQueryDict) {
				if (!Queries.TryGetValue (kvp.Key, out long queryCSum)) {
					throw new IRISInvalidProxyException (
						string.Format (messageTemplateNotFoundOnServer, ClassName, "query", kvp.Key));
				} else if (queryCSum != kvp.Value) {
					throw new IRISInvalidProxyException (
						string.Format (messageTemplateChangedOnServer, ClassName, "query", kvp.Key));
				} 
			}

			// The capacity comes from propertyInfoColn, but the map is filled from
			// allPropertiesInfoColn, so the capacity is only a sizing hint.
			ClientPropertyDict = new Dictionary<int, GenRuntimePropDef> (propertyInfoColn.Count);
			foreach (PropertyInfo propInfo in allPropertiesInfoColn) {
				if (!Properties.TryGetValue (propInfo.Name, out GenRuntimePropDef propDef)) {
					throw new IRISInvalidProxyException (
						string.Format (messageTemplateNotFoundOnServer, ClassName, "property", propInfo.Name));
				}

				// Negative slots (-1 for null, -2 for non-cacheable) are not mapped. Such
				// properties can still be found by name.
				if (propDef.Slot >= 0) {
					propDef.TypeId = propInfo.TypeId;
					propDef.ObjTypeId = propInfo.ObjTypeId;
					// Two properties with the same slot make Dictionary.Add throw
					// ArgumentException.
					ClientPropertyDict.Add (propDef.Slot, propDef);

					if (propInfo.TypeId == ClientTypeId.TYPE_ID_RAW) {
						int? diskSlot = propDef.DiskSlot;
						// For a raw-typed property, an explicit DiskSlot is used. If there is none
						// and IsSNotSwizzled is explicitly false, the disk slot is one below Slot,
						// so Slot 5 gives disk slot 4. A null IsSNotSwizzled with no DiskSlot maps
						// no disk slot.
						if (propDef.IsSNotSwizzled != null && propDef.IsSNotSwizzled == false && propDef.DiskSlot == null) {
							diskSlot = propDef.Slot - 1;
						}
						if (diskSlot != null) {
							// A disk slot may not equal any client slot or disk slot already
							// registered. Only properties handled earlier in this loop are in the
							// maps, so the result depends on the order of allPropertiesInfoColn.
							if (ClientPropertyDict.ContainsKey ((int) diskSlot) || DiskSlotPropertyDict.ContainsKey ((int) diskSlot)) {
								throw new IRISInvalidProxyException (string.Format (
									"The meta information for property {0} in class {1} is inconsistent. " +
									"If recompiling the class doesn't fix the problem, please contact InterSystems Support.",
									propInfo.Name, ClassName));
							} else {
								DiskSlotPropertyDict.Add ((int) diskSlot, propDef);
							}
						}
					}
				}
			}
			// If any check above throws, this line is not reached, so the next call runs the
			// checks again.
			Validated = true;
			return false;
		}

		/// <summary>
		/// Compares a GenClassDef with this runtime definition without throwing. Names whose
		/// checksum differs go to the changed lists, and names absent here go to the missing lists.
		/// Names that ignoredChanges reports for the proxy are skipped. Returns true only when the
		/// class checksum matches and all six lists are empty. It does not touch Validated or the
		/// slot maps.
		/// </summary>
		public bool Validate(GenClassDef genClassDef, GeneratedCodeIgnoredChanges ignoredChanges, out bool changedClassAttributes, out List<string> changedProperties, out List<string> missingProperties, out List<string> changedMethods, out List<string> missingMethods, out List<string> changedQueries, out List<string> missingQueries)
		{
			GeneratedCodeIgnoredChanges.ProxyClassInfo proxyInfo = null;
			// proxyInfo stays null when ignoredChanges is null. Otherwise it is whatever
			// GetProxyInfo returns, and it is passed unchanged to the Find calls below.
			if (ignoredChanges != null)
				proxyInfo = ignoredChanges.GetProxyInfo(genClassDef.ClassName);
			// Class checksums are compared even when ignoredChanges is given, since it is
			// consulted only for members.
			changedClassAttributes = (genClassDef.CheckSum != CheckSum);
			missingProperties = new List<string>();
			changedProperties = new List<string>();
			foreach (GenPropDef genPropDef in genClassDef.Properties)
			{
				if (ignoredChanges != null)
				{
					if (ignoredChanges.FindProperty(proxyInfo, genPropDef.Prop.Name))
						continue;
				}
				if (!Properties.TryGetValue(genPropDef.Prop.Name, out GenRuntimePropDef propDef))
					missingProperties.Add(genPropDef.Prop.Name);
				else if (genPropDef.CheckSum != propDef.CheckSum)
					changedProperties.Add(genPropDef.Prop.Name);
			}
			missingMethods = new List<string>();
			changedMethods = new List<string>();
			foreach (GenMethodDef genMethodDef in genClassDef.Methods)
			{
				if (ignoredChanges != null)
				{
					if (ignoredChanges.FindMethod(proxyInfo, genMethodDef.MethodName))
						continue;
				}
				if (!Methods.TryGetValue(genMethodDef.MethodName, out long methodCsum))
					missingMethods.Add(genMethodDef.MethodName);
				else if (genMethodDef.CheckSum != methodCsum)
					changedMethods.Add(genMethodDef.MethodName);
			}
			missingQueries = new List<string>();
			changedQueries = new List<string>();
			foreach (GenQueryDef genQueryDef in genClassDef.Queries)
			{
				if (ignoredChanges != null)
				{
					if (ignoredChanges.FindQuery(proxyInfo, genQueryDef.QueryName))
						continue;
				}
				if (!Queries.TryGetValue(genQueryDef.QueryName, out long queryCsum))
					missingQueries.Add(genQueryDef.QueryName);
				else if (genQueryDef.CheckSum != queryCsum)
					changedQueries.Add(genQueryDef.QueryName);
			}
			return (!changedClassAttributes && changedProperties.Count == 0 && missingProperties.Count == 0 && changedMethods.Count == 0 && 
			        missingMethods.Count == 0 && changedQueries.Count == 0 && missingQueries.Count == 0);
		}

		/// <summary>
		/// Looks up the name in the server property map and returns null if it is absent.
		/// </summary>
		public GenRuntimePropDef GetPropertyDef (string name) => 
			(Properties.TryGetValue (name, out GenRuntimePropDef propDef)) ? propDef : null;

		/// <summary>
		/// Looks up the client slot in the map built by the first Validate overload and returns
		/// null if it is absent.
		/// </summary>
		public GenRuntimePropDef GetPropertyDef (int slot) => 
			(ClientPropertyDict.TryGetValue (slot, out GenRuntimePropDef propDef)) ? propDef : null;

		public GenRuntimePropDef GetDiskSlotPropertyDef (int slot) => 
			(DiskSlotPropertyDict.TryGetValue (slot, out GenRuntimePropDef propDef)) ? propDef : null;

		/// <summary>
		/// Searches the disk slot map by property name and returns the first match's slot, or null
		/// if no raw property with that name got a disk slot.
		/// </summary>
		public int? GetDiskSlot (string name)
		{
			foreach (KeyValuePair<int, GenRuntimePropDef> kvp in DiskSlotPropertyDict) {
				if (kvp.Value.Name == name)
					return kvp.Key;
			}
			return null;
		}

		public readonly string ClassName;

		/// <summary>
		/// Taken from keyword 99 of the class collection and left 0 if that keyword is absent. Both
		/// Validate overloads compare against it.
		/// </summary>
		internal readonly long CheckSum;
	}
}
