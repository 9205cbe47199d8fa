/// <summary>
/// Implementation of **InterSystems.Data.IRISClient.ObjBind.MetaInfo.GenPropDef** class.
/// </summary>

namespace InterSystems.Data.IRISClient.ObjBind.MetaInfo
{
	using System;
	using InterSystems.Data.IRISTypes;
	using InterSystems.Data.IRISClient.List;
	
	/// <summary>
	/// Describes one server property: its name and type, cache slot information, get/set generation
	/// flags and checksum. It is read in either the positional or the keyword layout.
	/// </summary>
	public class GenPropDef 
	{
		public readonly GenElemDef Prop;
		
		/// <summary>
		/// Three integers. The positional layout reads them from the stream in order; the keyword
		/// layout sets them through Init.
		/// </summary>
		public struct ZObjValInfo
		{
			public int ii, jj, modFlag;
			
			internal ZObjValInfo (IRISListReader reader)
			{
				reader.GetNextNotNull (out ii);
				reader.GetNextNotNull(out jj);
				reader.GetNextNotNull(out modFlag);
			}
			
			internal void Init (int iiVal, int jjVal, int modFlagVal)
			{
				ii = iiVal;
				jj = jjVal;
				modFlag = modFlagVal;
			}
		}
		/// <summary>
		/// Init can be called on this readonly struct field inside the constructor and changes the
		/// field itself. Outside the constructor, the field could no longer be changed.
		/// </summary>
		public readonly ZObjValInfo CacheInfo;
		
		public readonly bool IsNonCacheableSet;
		public readonly bool IsNonCacheableGet;
		public readonly bool GenSet;
		public readonly bool GenGet;
		public readonly string Description;
		public readonly bool IsSystem;
		public readonly long CheckSum;
		
		internal GenPropDef (BindingsConnection conn, IRISListReader reader)
		{
			if (conn.BindSrvVersion < BindingsConnection.metaInfoBranch4) {
				int ListLength;
				reader.GetNextNotNull (out ListLength);
				Prop = new GenElemDef (reader);
				CacheInfo = new ZObjValInfo (reader);
				
				reader.GetNextNotNull (out IsNonCacheableSet);
				reader.GetNextNotNull (out IsNonCacheableGet);
				reader.GetNextNotNull (out GenSet);
				reader.GetNextNotNull (out GenGet);
				// ListLength minus the eight fields read above: the element, three CacheInfo
				// values and four flags.
				int count = ListLength - 8;
				for (int i = 0; i < count; i++) {
					reader.SkipNext ();
				}
				Description = "Projection of property " + Prop.Name;
			} else {
				int metaType = -1;
				int colnElemType = -1;
				int colnType = -1;
				// This default is used only if keyword 26 sends a null or both cacheable flags are
				// false. With neither, CacheInfo stays all zeros.
				long ii = -1L;

				Prop = new GenElemDef ();

				CacheInfo = new ZObjValInfo ();

				// skip the tag GenPropDef
				reader.SkipNext ();
				// Reading name
				Prop.Name = Meta_info_parser.GetStringValue(reader);
				while (!Meta_info_parser.ColnAtEnd (reader)) {
					int token = Meta_info_parser.getKeyword (reader);
					switch (token) {
						case Meta_info_parser.k_start_coln:
							Meta_info_parser.skip_rest_coln (reader, true);
							break;
						case 21:
							Prop.Type = Meta_info_parser.GetStringValue(reader);
							break;
						case 22:
							reader.GetNextNotNull (out metaType);
							break;
						case 23:
							reader.GetNextNotNull (out colnType);
							break;
						case 24:
							Prop.ColnElemType = Meta_info_parser.GetStringValue(reader);
							break;
						case 25:
							reader.GetNextNotNull (out colnElemType);
							break;
						case 26:
							// A null slot becomes -1. Init puts the value in ii and modFlag and 0
							// in jj, so a slot of 7 gives (7, 0, 7).
							reader.GetNext (out ii, out bool isNull);
							if (isNull)
								ii = -1L;
							CacheInfo.Init ((int) ii, 0, (int) ii);
							break;
						case 27:
							reader.GetNextNotNull (out GenGet);
							break;
						case 28:
							reader.GetNextNotNull (out bool isCacheableGet);
							// The server sends a "cacheable" flag, and the field stores its
							// inverse.
							IsNonCacheableGet = !isCacheableGet;
							break;
						case 29:
							reader.GetNextNotNull (out GenSet);
							break;
						case 30:
							reader.GetNextNotNull (out bool isCacheableSet);
							IsNonCacheableSet = !isCacheableSet;
							break;
						case 31:
							Prop.ClientName = Meta_info_parser.GetStringValue(reader);
							break;
						case 99:
							reader.GetNextNotNull (out CheckSum);
							break;
						case 101:
							Prop.TypeClientName = Meta_info_parser.GetStringValue(reader);
							break;
						case 102:
							Prop.ColnElemTypeClientName = Meta_info_parser.GetStringValue(reader);
							break;
						case 123:
							reader.GetNext (out Description);
							break;
						case 127:
							reader.GetNextNotNull (out IsSystem);
							break;
						default:
							reader.SkipNext ();
							break;
					}
				}	
				// Making data consistent
				if (IsNonCacheableGet && IsNonCacheableSet) {
					ii = -2L;
					CacheInfo.Init ((int) ii, 0, (int) ii);
				}
				if (Description == null) {
					Description = "Projection of property " + Prop.Name;
				}
				Prop.InitTypeInfo (
					(SrvTypeId) metaType,
					(meta_coln_type_id) colnType,
					(SrvTypeId) colnElemType);
			}
		}
	}
}
