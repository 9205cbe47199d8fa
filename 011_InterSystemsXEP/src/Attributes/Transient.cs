/*
 * Marker attribute with no data for a property or field, and not inherited.
 */
using System;
namespace InterSystems.XEP.Attributes
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    public class Transient : Attribute
    {
    }
}
