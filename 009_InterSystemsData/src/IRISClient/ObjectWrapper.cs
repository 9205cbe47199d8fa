using System.Data.Common;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace InterSystems.Data.IRISClient {
	/// <summary>
	/// Holds a pending column value together with its kind and its length or scale.
	/// </summary>
	internal class ObjectWrapper {
	
		internal const int ASCII_STREAM = 0;
		internal const int BINARY_STREAM = 1;
		internal const int CHARACTER_STREAM = 2;
		internal const int OBJECT_WITH_SCALE = 3;
		
		internal int type;
		internal object obj;
		/// <summary>
		/// Byte length for the stream kinds; scale for OBJECT_WITH_SCALE.
		/// </summary>
		internal int lengthOrScale;
		
		internal ObjectWrapper(int t, object o, int ls) {
			obj = o;
			type = t;
			lengthOrScale = ls;
		}
	}
}
