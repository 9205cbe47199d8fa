/*
 * Holds a fixed earliest date as a public read-only static value.
 */
using System;

namespace InterSystems.Data.IRISTypeReferences
{
	class IRISDateTime
	{
		static private readonly DateTime m_MinValue = new DateTime(1840, 12, 31);
		static public readonly DateTime MinValue = m_MinValue;
	}
}
