/*
 * Attribute allowed once on a property or field, whose generated flag defaults to true.
 */
using System;
namespace InterSystems.XEP.Attributes
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
	public class Id : Attribute
	{
	    public bool generated = true;
	}
}
