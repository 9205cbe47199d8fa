/*
 * Marker attribute with no data, allowed once on a class, property or field.
 */
using System;
namespace InterSystems.XEP.Attributes
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
	public class Embedded : Attribute
	{
	}
}
