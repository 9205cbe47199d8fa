/*
 * Marker attribute with no data, allowed once on a property or field.
 */
using System;
namespace InterSystems.XEP.Attributes
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    public class Serialized : Attribute
    {
    }
}
