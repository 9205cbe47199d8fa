using System;
using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Cache® ADO.NET 2.0 Data Provider")]
[assembly: AssemblyDescription("Cache® ADO.NET 2.0 Data Provider")]
[assembly: AssemblyCompany("InterSystems")]
[assembly: AssemblyProduct("Cache®")]
[assembly: AssemblyCopyright("Copyright 2017 InterSystems GmbH (TM), Example Street 1, 00000 Example City. All rights reserved.")]
[assembly: AssemblyTrademark("Cache® for Windows (TM)")]
[assembly: AssemblyDefaultAlias("InterSystems Corporation")]
[assembly: AssemblyCulture("")]

// Version information
[assembly: AssemblyFileVersion ("2015.2.05.953.1")]
[assembly: AssemblyVersion("2.0.0.1")]
[assembly: AssemblyInformationalVersion("Stable - 2015.2.05.953.1")]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

// On Windows, the following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid("724b8c6e-fe8d-427c-b085-5ba12c68747f")]

[assembly:CLSCompliant(true)]
