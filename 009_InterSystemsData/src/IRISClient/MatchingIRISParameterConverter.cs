using System.ComponentModel;

namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// Type converter named by IRISParameter's TypeConverterAttribute.
	/// </summary>
	internal sealed class MatchingIRISParameterConverter : TypeConverter
	{
	}
}
