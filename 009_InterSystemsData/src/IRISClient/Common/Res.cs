using System.Globalization;

namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// Message texts of ADP and ODC by key. No resource file with the texts exists, so a message
	/// is its key followed by its arguments.
	/// </summary>
	internal static class Res
	{
		internal static string GetString(string name, params object[] args)
		{
			if (args == null || args.Length == 0)
				return name;
			return name + ": " + string.Join(", ", args);
		}

		internal static string GetString(CultureInfo culture, string name, params object[] args)
		{
			return GetString(name, args);
		}
	}
}
