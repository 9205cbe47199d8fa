/// <summary>
/// Implementation of **InterSystems.Data.IRISClient.ObjBind.MetaInfo.GenClassDef** class.
/// </summary>

namespace InterSystems.Data.IRISClient.ObjBind.MetaInfo
{
	using System.Collections.Generic;
	using InterSystems.Data.IRISClient.List;
		
	/// <summary>
	/// Describes a server class: its name, base class, methods, properties, queries and the
	/// persistence flags. It is read in either the positional or the keyword layout, and the
	/// element constructors consume their own records from the same reader.
	/// </summary>
	public class GenClassDef 
	{
		public readonly ClassKind ClassType;
		public readonly string ClassName;
		public readonly string ClassClientName;
		public readonly string BaseClassName;
		public readonly string BaseClassClientName;
		public readonly string Description;
		public readonly bool IsSystem;
		public readonly List<GenMethodDef> Methods;
		public readonly List<GenPropDef> Properties;
		public readonly List<GenQueryDef> Queries;
		public readonly bool HasNew;
		public readonly bool HasOpen;
		public readonly bool HasOpenId;
		public readonly bool HasDeleteId;
		public readonly bool HasExistsId;
		public readonly long CheckSum;

		internal GenClassDef (BindingsConnection conn, IRISListReader reader)
		{
			if (conn.BindSrvVersion < BindingsConnection.metaInfoBranch4) {
				int ListLength, count;
				reader.GetNextNotNull (out ListLength);
				reader.GetNextNotNull (out ClassName);
				reader.GetNext (out BaseClassName);
				// The methods, properties and queries are each preceded by a count and read in
				// that fixed order. Each element constructor advances the shared reader past its
				// own record.
				reader.GetNextNotNull (out count);
				Methods = new List<GenMethodDef> (count);
				for (int i = 0; i < count; i++) {
					Methods.Add (new GenMethodDef (conn, reader));
				}
				reader.GetNextNotNull (out count);
				Properties = new List<GenPropDef> (count);
				for (int i = 0; i < count; i++) {
					Properties.Add (new GenPropDef (conn, reader));
				}
				reader.GetNextNotNull (out count);
				Queries = new List<GenQueryDef> (count);
				for (int i = 0; i < count; i++) {
					Queries.Add (new GenQueryDef (conn, reader));
				}
				reader.GetNextNotNull (out HasNew);
				reader.GetNextNotNull (out HasOpen);
				reader.GetNextNotNull (out HasOpenId);
				reader.GetNextNotNull (out HasDeleteId);
				reader.GetNextNotNull (out HasExistsId);
				// The count is ListLength minus the ten values read after the length: name, base
				// class, three counts and five flags. For example, ListLength 12 gives 2: the
				// class kind is read, the count drops to 1, and one more value is skipped.
				int fixedCount = ListLength - 10;
				// When there is no class kind field, the kind is inferred instead. It is
				// PERSISTENT only if all four of HasOpen, HasOpenId, HasExistsId and HasDeleteId
				// are set, otherwise UNKNOWN.
				if (fixedCount > 0) {
					int classType;
					reader.GetNextNotNull (out classType);
					// Only the values 0 to 3 map to named kinds. Any other value falls back to
					// UNKNOWN.
					switch (classType) {
						case 0 :
							this.ClassType = ClassKind.UNKNOWN;
							break;
						case 1 :
							this.ClassType = ClassKind.PERSISTENT;
							break;
						case 2 :
							this.ClassType = ClassKind.SERIAL;
							break;
						case 3 :
							this.ClassType = ClassKind.DATATYPE;
							break;
						default :
							this.ClassType = ClassKind.UNKNOWN;
							break;
					}
					// Only persistent classes keep the open, delete and exists flags. Every other
					// kind has them cleared even if the server reported them true.
					if (this.ClassType != ClassKind.PERSISTENT) 
						HasOpen = HasOpenId = HasDeleteId = HasExistsId = false;
					fixedCount--;
				} else if (HasOpen && HasOpenId && HasExistsId && HasDeleteId) 
					this.ClassType = ClassKind.PERSISTENT;
				else 
					this.ClassType = ClassKind.UNKNOWN;

				for (int i = 0; i < fixedCount; i++) {
					reader.SkipNext ();
				}
				// Positional records carry no description, so one is made up from the class name.
				Description = "Projection of class " + ClassName;
			} else {
				// In the keyword layout, the flags start false and the lists start empty. They are
				// filled while scanning and in the persistent-class pass after the loop.
				HasNew = HasOpen = HasOpenId = HasDeleteId = HasExistsId = false;
				Properties = new List<GenPropDef> ();
				Methods = new List<GenMethodDef> ();
				Queries = new List<GenQueryDef> ();

				// skip the tag GenClassDef
				reader.SkipNext ();
				ClassName = Meta_info_parser.GetStringValue(reader);
				
				while (!Meta_info_parser.ColnAtEnd (reader)) {
					int token = Meta_info_parser.getKeyword (reader);
					switch (token) {
						// The keyword right after a collection start says what the collection
						// holds: 2 for properties, 3 for methods, 5 for queries. Any other
						// collection is skipped with skip_rest_coln(reader, false), since its
						// keyword has already been consumed.
						case Meta_info_parser.k_start_coln:
							int kw = Meta_info_parser.getKeyword (reader);
							switch (kw) {
								// properties
								case 2 :
									while (!Meta_info_parser.ColnAtEnd (reader)) {
										Properties.Add (new GenPropDef (conn, reader));
									}
									break;
								// methods
								case 3 :
									while (!Meta_info_parser.ColnAtEnd (reader)) {
										GenMethodDef method = new GenMethodDef (conn, reader);
										// %New never goes into Methods. Its presence is recorded
										// only as HasNew.
										if (method.MethodName == "%New") 
											HasNew = true;
										else
											Methods.Add (method);
									}
									break;
								// queries
								case 5 :
									while (!Meta_info_parser.ColnAtEnd (reader)) {
										Queries.Add (new GenQueryDef (conn, reader));
									}
									break;
								default:
									Meta_info_parser.skip_rest_coln (reader, false);
									break;
							}
							break;
						case 12:
							// Unlike the positional branch, the server value is cast straight to
							// ClassKind with no range mapping.
							reader.GetNextNotNull (out int ClassKindKW);
							ClassType = (ClassKind) ClassKindKW;
							break;
						case 13:
							BaseClassName = Meta_info_parser.GetStringValue(reader);
							break;
						case 14:
							ClassClientName = Meta_info_parser.GetStringValue(reader);
							break;
						case 15:
							BaseClassClientName = Meta_info_parser.GetStringValue(reader);
							break;
						case 99:
							reader.GetNextNotNull (out CheckSum);
							break;
						case 122:
							// GetNext can leave Description null, and the default after the loop
							// covers that case.
							reader.GetNext (out Description);
							break;
						case 126:
							reader.GetNextNotNull (out IsSystem);
							break;
						default:
							reader.SkipNext ();
							break;
	
					}
				}
				// Making data consistent
				if (Description == null) {
					Description = "Projection of class " + ClassName;
				}
				// Only for persistent classes, certain names are pulled out of Methods: %Open,
				// %OpenId, %DeleteId and %ExistsId set their Has flags, and %Delete, %Exists,
				// %ClassName and %KillExtent are dropped as well. The loop walks backwards so
				// RemoveAt does not shift entries not yet visited. For other class kinds, these
				// methods stay in the list and the flags stay false.
				if (ClassType == ClassKind.PERSISTENT) {
					for (int i = Methods.Count - 1; i >= 0; i--) {
						string methodName = Methods[i].MethodName;
						bool system = false;
						if (methodName == "%Open") {
							HasOpen = true;
							system = true;
						} else if (methodName == "%OpenId") {
							HasOpenId = true;
							system = true;
						} else if (methodName == "%DeleteId") {
							HasDeleteId = true;
							system = true;
						} else if (methodName == "%ExistsId") {
							HasExistsId = true;
							system = true;
						} else if (methodName == "%Delete" || methodName == "%Exists" || methodName == "%ClassName" || methodName == "%KillExtent") {
							system = true;
						}
						if (system) {
							Methods.RemoveAt (i);
						}
					}
				}
			}
		}
	}
}
