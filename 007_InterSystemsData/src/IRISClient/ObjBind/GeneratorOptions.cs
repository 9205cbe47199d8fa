/*
 * Settings for proxy code generation. When IgnoreChanges is set, it names the members to leave
 * untouched.
 */
using System.IO;

namespace InterSystems.Data.IRISClient.ObjBind
{
  public class GeneratorOptions
  {
    public GeneratedCodeIgnoredChanges IgnoreChanges = null;

    public bool UseCSharp = true;

    public string AppNamespace = "";

    public bool GenDefaultArgMethods = true;

    public bool SkipSystemAPIs = true;

    public BindingsConnection TestConnection = null;

    public TextWriter TestConnectionResults = null;

    public bool GeneratedCodeAttribute = false;

    public bool UseCF = false;

    /// <summary>
    /// Internal, so callers outside this assembly cannot set it.
    /// </summary>
    internal bool UseRuntimeUpdate = false;
  }
}
