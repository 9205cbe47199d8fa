/*
 * Contract for creating an object instance and reporting its CLR Type.
 */
using System;
namespace InterSystems.XEP.Metadata
{
	interface ContainerFactory
	{
		Object CreateInstance();
		Type GetCSClass();
	}
}
