/// <summary>
/// Implementation of **InterSystems.Data.IRISClient.ObjBind.MetaInfo.GenArgDef** class.
/// </summary>

namespace InterSystems.Data.IRISClient.ObjBind.MetaInfo
{
	using System;
	using InterSystems.Data.IRISTypes;
	using InterSystems.Data.IRISClient.List;

	/// <summary>
	/// Holds the metadata for one method argument. The constructor reads it from the server's list
	/// stream in one of two layouts: a length-prefixed positional record for servers older than
	/// metaInfoBranch4, or a keyword-tagged collection for newer ones.
	/// </summary>
	public class GenArgDef 
	{
		/// <summary>
		/// In the positional layout, GenElemDef(reader) fills this from the stream. In the keyword
		/// layout, it starts empty and the loop below sets its fields one keyword at a time.
		/// </summary>
		public readonly GenElemDef Arg;
		
		public readonly bool IsByRef;			// byref argument?
		public readonly bool HasDefaultValue;	// argument has a default value specified?
		/// <summary>
		/// This is read with GetNext rather than GetNextNotNull, so it can be null.
		/// </summary>
		public readonly byte[] DefaultValue;
		/// <summary>
		/// Only the keyword layout sets this. Positional records leave it at 0 for every argument.
		/// </summary>
		public readonly int Idx;
		
		/// <summary>
		/// Orders arguments by ascending Idx, for example Idx 2 against Idx 1 gives 1. GenMethodDef
		/// sorts its argument list with this, so arguments come out in Idx order whatever order the
		/// server sent them in.
		/// </summary>
		public static int Comparison (GenArgDef arg1, GenArgDef arg2)
		{
			if (arg1.Idx < arg2.Idx) return -1;
			if (arg1.Idx == arg2.Idx) return 0;
			return 1;
		}

		internal GenArgDef (BindingsConnection conn, IRISListReader reader)
		{
			if (conn.BindSrvVersion < BindingsConnection.metaInfoBranch4) {
				int ListLength;

				reader.GetNextNotNull (out ListLength);
				Arg = new GenElemDef (reader);
				reader.GetNextNotNull (out IsByRef);
				reader.GetNextNotNull (out HasDefaultValue);
				reader.GetNext (out DefaultValue);
				// ListLength counts the record's fields, and four are consumed above. The rest are
				// skipped so the reader ends at the start of the next record. If ListLength is 4
				// or less, nothing is skipped.
				int count = ListLength - 4;
				for (int i = 0; i < count; i++) {
					reader.SkipNext ();
				}
			} else {
				// The -1 defaults reach InitTypeInfo unchanged when the server sends no type
				// keyword for them.
				int metaType = -1;
				int colnElemType = -1;
				int colnType = -1;

				Arg = new GenElemDef ();

				// skip the arg structure tag
				reader.SkipNext ();
				// Reading name
				Arg.Name = Meta_info_parser.GetStringValue(reader);

				// Each entry is a keyword followed by its value. Keywords not handled below skip
				// exactly one value. A nested collection is skipped whole through
				// skip_rest_coln(reader, true).
				while (!Meta_info_parser.ColnAtEnd (reader)) {
					int token = Meta_info_parser.getKeyword (reader);
					switch (token) {
						case Meta_info_parser.k_start_coln:
							Meta_info_parser.skip_rest_coln (reader, true);
							break;
						case 51:
							Arg.Type = Meta_info_parser.GetStringValue(reader);
							break;
						case 52:
							reader.GetNextNotNull (out metaType);
							break;
						case 53:
							reader.GetNextNotNull (out colnType);
							break;
						case 54:
							Arg.ColnElemType = Meta_info_parser.GetStringValue(reader);
							break;
						case 55:
							reader.GetNextNotNull (out colnElemType);
							break;
						case 56:
							reader.GetNextNotNull (out Idx);
							break;
						case 57:
							reader.GetNextNotNull (out IsByRef);
							break;
						case 58:
							reader.GetNextNotNull (out HasDefaultValue);
							break;
						case 59:
							reader.GetNext (out DefaultValue);
							break;
						case 60:
							Arg.ClientName = Meta_info_parser.GetStringValue(reader);
							break;
						case 105:
							Arg.TypeClientName = Meta_info_parser.GetStringValue(reader);
							break;
						case 106:
							Arg.ColnElemTypeClientName = Meta_info_parser.GetStringValue(reader);
							break;
						default:
							reader.SkipNext ();
							break;
					}
				}	
				// Making data consistent
				Arg.InitTypeInfo (
					(SrvTypeId) metaType,
					(meta_coln_type_id) colnType,
					(SrvTypeId) colnElemType);
			}
		}
	}
}
