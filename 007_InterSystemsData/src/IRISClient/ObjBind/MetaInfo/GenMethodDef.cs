/// <summary>
/// Implementation of **InterSystems.Data.IRISClient.ObjBind.MetaInfo.GenMethodDef** class.
/// </summary>

namespace InterSystems.Data.IRISClient.ObjBind.MetaInfo
{
	using System;
	using System.Collections.Generic;
	using InterSystems.Data.IRISTypes;
	using InterSystems.Data.IRISClient.List;

	/// <summary>
	/// Describes one server method: its name, return type, arguments and flags. It is read in
	/// either the positional or the keyword layout, and each argument is read by GenArgDef from the
	/// same reader.
	/// </summary>
	public class GenMethodDef 
	{
		public readonly string MethodName;
		public readonly string MethodClientName;

		public readonly GenElemDef ReturnValue;
		public readonly bool IsClassMethod;
		public readonly List<GenArgDef> Arguments;
		/// <summary>
		/// Only the keyword layout sets this. It stays 0 when the keyword is absent or the record
		/// is positional.
		/// </summary>
		public readonly int FirstDefArgIdx;		// the first argument with default value
		public readonly bool ExistsSuper;
		public readonly string Description;
		public readonly bool IsSystem;
		/// <summary>
		/// Only the keyword layout sets this, from IsSystem and the method name after the loop.
		/// </summary>
		public readonly bool IsByIndex;
		public readonly long CheckSum;
		
		internal GenMethodDef (BindingsConnection conn, IRISListReader reader)
		{
			if (conn.BindSrvVersion < BindingsConnection.metaInfoBranch4) {
				int ListLength;
				reader.GetNextNotNull (out ListLength);
				reader.GetNextNotNull (out MethodName);
				ReturnValue = new GenElemDef (reader);
				reader.GetNextNotNull (out IsClassMethod);
				int count;
				reader.GetNextNotNull (out count);
				Arguments = new List<GenArgDef> (count);
				for (int i = 0; i < count; i++) {
					Arguments.Add (new GenArgDef (conn, reader));
				}
				// ListLength minus the four fields read above: name, return value, class-method
				// flag and argument count. The remainder is skipped so the next record starts
				// cleanly.
				int fixedCount = ListLength - 4;
				for (int i = 0; i < fixedCount; i++) {
					reader.SkipNext ();
				}
				Description = "Projection of method " + MethodName;
			} else {
				// These start at 0, not the -1 used by GenArgDef and GenPropDef. A method with no
				// type keywords therefore passes type id 0 to InitTypeInfo.
				int metaType = 0;
				int colnElemType = 0;
				int colnType = 0;

				ReturnValue = new GenElemDef ();
				Arguments = new List<GenArgDef> ();

				// skip the tag GenMethodDef
				reader.SkipNext ();
				// Reading name
				MethodName = Meta_info_parser.GetStringValue(reader);

				while (!Meta_info_parser.ColnAtEnd (reader)) {
					int token = Meta_info_parser.getKeyword (reader);
					switch (token) {
						case Meta_info_parser.k_start_coln:
							switch (Meta_info_parser.getKeyword (reader)) {
								// Keyword 4 marks the argument collection. After reading, it is
								// sorted by GenArgDef.Idx, because the server may send arguments
								// out of order.
								case 4:
									while (!Meta_info_parser.ColnAtEnd (reader)) {
										Arguments.Add (new GenArgDef (conn, reader));
									}
									Arguments.Sort (GenArgDef.Comparison);
									break;
								default:
									Meta_info_parser.skip_rest_coln (reader, false);
									break;
							}
							break;
						case 41:
							ReturnValue.Type = Meta_info_parser.GetStringValue(reader);
							break;
						case 42:
							reader.GetNextNotNull (out metaType);
							break;
						case 43:
							reader.GetNextNotNull (out colnType);
							break;
						case 44:
							ReturnValue.ColnElemType = Meta_info_parser.GetStringValue(reader);
							break;
						case 45:
							reader.GetNextNotNull (out colnElemType);
							break;
						case 46:
							reader.GetNextNotNull (out IsClassMethod);
							break;
						case 47:
							reader.GetNextNotNull (out FirstDefArgIdx);
							// The stored index is one less than the value received. For example, 3
							// becomes 2, which suits zero-based use of Arguments.
							FirstDefArgIdx--;
							break;
						case 48:
							MethodClientName = Meta_info_parser.GetStringValue(reader);
							break;
						case 99:
							reader.GetNextNotNull (out CheckSum);
							break;
						case 103:
							ReturnValue.TypeClientName = Meta_info_parser.GetStringValue(reader);
							break;
						case 104:
							ReturnValue.ColnElemTypeClientName = Meta_info_parser.GetStringValue(reader);
							break;
						case 118:
							reader.GetNextNotNull (out ExistsSuper);
							break;
						case 124:
							reader.GetNext (out Description);
							break;
						case 128:
							reader.GetNextNotNull (out IsSystem);
							break;
						default:
							reader.SkipNext ();
							break;
					}
				}	
				// Only system methods qualify. The name must end in "Open" with at least one
				// character before it, or in "Delete" or "Exists" with at least one character
				// before those. For example, "%Open" qualifies, but "%OpenId" does not because it
				// ends in "nId".
				if (IsSystem && ((MethodName.Length >= 5 && MethodName.Substring (MethodName.Length - 4, 4) == "Open") ||
				    (MethodName.Length >= 7 && (MethodName.Substring (MethodName.Length - 6, 6) == "Delete" ||
				                                MethodName.Substring (MethodName.Length - 6, 6) == "Exists")))) {
					IsByIndex = true;
				}
				// Making data consistent
				if (Description == null) {
					Description = "Projection of method " + MethodName;
				}
				// Type ids can arrive in any order within the collection, so the return type is
				// resolved only after the loop has read all of them.
				ReturnValue.InitTypeInfo (
					(SrvTypeId) metaType,
					(meta_coln_type_id) colnType,
					(SrvTypeId) colnElemType);
			}
		}
	}
}
