using System.Text;
using InterSystems.Data.IRISClient.ObjBind.IO;

namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// The server encoding and the login encoding of user and password, as MsgIOCmn does them.
	/// </summary>
	internal static class EncodeUtil
	{
		internal static Encoding GetSrvEncoding(string encoding)
		{
			return MsgIOCmn.GetSrvEncoding(encoding);
		}

		internal static byte[] encode(int len, byte[] inp)
		{
			return MsgIOCmn.encode(len, inp);
		}

		internal static string encodew(ref string s)
		{
			return MsgIOCmn.encodew(ref s);
		}
	}
}
