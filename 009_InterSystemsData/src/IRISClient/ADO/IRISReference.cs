using System.Text;

namespace InterSystems.Data.IRISClient.ADO
{
	/// <summary>
	/// Holds an argument passed by reference to a server method. The call sends value and, on
	/// return, stores the server's new value here together with the server encoding.
	/// </summary>
	public class IRISReference
	{
		public object value;

		private Encoding encoding;

		public IRISReference(object value)
		{
			this.value = value;
		}

		internal void SetEncoding(Encoding encoding)
		{
			this.encoding = encoding;
		}

		/// <summary>
		/// Reads the value as a list. A string value is turned back into its bytes with the encoding
		/// the server value came with.
		/// </summary>
		public IRISList GetIRISList()
		{
			if (value == null)
				return null;
			if (value is IRISList)
				return (IRISList)value;
			byte[] bytes = value as byte[];
			if (bytes == null)
				bytes = encoding.GetBytes((string)value);
			return new IRISList(bytes, bytes.Length, encoding, false);
		}
	}
}
