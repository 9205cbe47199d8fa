// The tests (assembly InterSystems.Tests) read internal classes such as XEP's Mapper.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("InterSystems.Tests")]
