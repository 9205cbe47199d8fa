using System;

namespace InterSystems.XEP
{
    /// <summary>An InterfaceResolver gives XEP information about concrete implementations of interfaces.</summary>
    public interface InterfaceResolver
    {
        /// <summary>
        /// Returns the Type (class or struct) which implements an interface at persistence time.
        /// </summary>
        /// <param name="declaringClass">Type in which the persistent field appears</param>
        /// <param name="fieldName">name of the field of Interface type</param>
        /// <param name="interfaceClass">declared type</param>
        /// <returns>concrete implementation of interfaceClass</returns>
        Type GetImplementationType(
            Type declaringClass,
            string fieldName,
            Type interfaceClass);
    }
}
