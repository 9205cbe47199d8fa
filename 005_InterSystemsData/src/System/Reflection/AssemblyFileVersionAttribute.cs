/*
 * Assembly attribute storing one file version string, read-only after construction.
 */
using System;

namespace System.Reflection {
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
	public class AssemblyFileVersionAttribute : Attribute {

	private string version;

	public string Version {
		get {
			return version;
		}
	}

	public AssemblyFileVersionAttribute(string version) {
		// Only null is rejected; an empty or malformed string is stored as given.
		if (version == null) {
			throw new ArgumentNullException("version");
		}
		this.version = version;
	}
	}
}
