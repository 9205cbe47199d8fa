/*
 * Reads a command line into a generator that writes C# or Visual Basic proxy source for server
 * classes through a bindings connection. SetGeneratorOptions must run first: it pairs the
 * arguments, loads the class list file, picks either one output file or a directory plus a source
 * kind, applies the optional settings and opens the connections. RunGenerator then passes the
 * loaded class names, through an enumerator adaptor, to the connection, which writes the output
 * and collects server statuses. Static helpers read and write the plain-text class list and the
 * XML file of accepted API changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using System.Text;
using System.CodeDom;
using System.CodeDom.Compiler;

using Microsoft.CSharp;
using Microsoft.VisualBasic;

using System.Collections.Specialized;

using InterSystems.Data.IRISTypes;

namespace InterSystems.Data.IRISClient.ObjBind
{
  /// <summary>
  /// Exposes a StringCollection's typed StringEnumerator through the non-generic IEnumerator
  /// interface by forwarding Reset, Current and MoveNext unchanged, so the class list can be handed
  /// to calls that take an IEnumerator.
  /// </summary>
  class EnumeratorAdaptor : IEnumerator
  {
    public void Reset() { m_IEnumerator.Reset(); }
    public Object Current { get { return m_IEnumerator.Current; } }
    public bool MoveNext() { return m_IEnumerator.MoveNext(); }
    internal EnumeratorAdaptor(StringCollection p_Collection)
    {
      // The enumerator is taken once, here, so Reset rewinds this same enumerator rather than
      // creating a new one.
      m_IEnumerator = p_Collection.GetEnumerator();
    }
    StringEnumerator m_IEnumerator;
  };

  public class DotNetGenerator
  {
    /// <summary>
    /// A null separator array makes String.Split break on whitespace, so names may sit one per line
    /// or several per line, and the empty pieces left by repeated blanks are dropped. Dots are not
    /// separators, so a line "A.B  C.D" yields "A.B" and "C.D". The method returns null, with error
    /// set, only when the file cannot be opened; an empty file gives an empty collection.
    /// </summary>
    public static StringCollection ImportClassNames(string filename, out string error)
    {
      error = null;
      StreamReader reader;

      try
      {
        reader = new StreamReader(filename, Encoding.Default);
      }
      catch (Exception exc)
      {
        error = "Cannot open class list file.\n";
        error += exc.Message;
        return null;
      }

      StringCollection result = new StringCollection();
      string line;
      string[] cprnames;
      int i;

      while (!reader.EndOfStream)
      {
        line = reader.ReadLine();
        cprnames = line.Split((char[])null/*don't split on '.'*/);
        for (i = 0; i < cprnames.Length; i++)
        {
          if (cprnames[i].Length > 0)
          {
            result.Add(cprnames[i]);
          }
        }
      }

      reader.Close();
      return result;
    }

    /// <summary>
    /// Writes one name per line, a layout ImportClassNames reads back because it splits on
    /// whitespace. It returns false, with error set, only when the file cannot be created.
    /// </summary>
    public static bool SaveClassNames(IEnumerable<string> classNames, string filename, out string error)
    {
      error = null;
      StreamWriter writer;

      try
      {
        writer = new StreamWriter(filename);
      }
      catch (Exception exc)
      {
        error = ("Cannot open class list file." + ("\n" + exc.Message));
        return false;
      }

      foreach (string className in classNames)
      {
        writer.WriteLine(className);
      }

      writer.Close();
      return true;
    }

    /// <summary>
    /// A null deserialization result is replaced by an empty instance, so Init always runs on the
    /// object that is returned. error is set here only when the file cannot be opened.
    /// </summary>
    public static GeneratedCodeIgnoredChanges ImportIgnoredChanges(string filename, out string error)
    {
      error = null;
      XmlSerializer s = new XmlSerializer(typeof(GeneratedCodeIgnoredChanges));
      XmlTextReader r;

      try
      {
        r = new XmlTextReader(filename);
      }
      catch (Exception exc)
      {
        error = "Error opening the file for ignored changes\n";
        error += exc.Message;
        return null;
      }

      // With no resolver, the reader does not fetch external entities or DTDs that the XML refers
      // to.
      r.XmlResolver = null;

      GeneratedCodeIgnoredChanges result;
      result = (GeneratedCodeIgnoredChanges)s.Deserialize(r);
      if (result == null)
      {
        result = new GeneratedCodeIgnoredChanges();
      }
      result.Init();
      return result;
    }

    /// <summary>
    /// Writes UTF-8 XML indented by three spaces, in the shape ImportIgnoredChanges deserializes.
    /// </summary>
    public static bool SaveIgnoredChanges(GeneratedCodeIgnoredChanges ignoredChanges, string filename, out string error)
    {
      error = null;
      XmlSerializer s = new XmlSerializer(typeof(GeneratedCodeIgnoredChanges));
      XmlTextWriter writer;

      try
      {
        writer = new XmlTextWriter(filename, Encoding.UTF8);
      }
      catch (Exception exc)
      {
        error = "Cannot open ignored changes file.\n";
        error += exc.Message;
        return false;
      }

      writer.Indentation = 3;
      writer.Formatting = Formatting.Indented;

      s.Serialize(writer, ignoredChanges);
      writer.Close();
      return true;
    }

    /// <summary>
    /// Expects Connection, Classes, OutputKind and one of OutputDir or OutputPath, all as left by
    /// SetGeneratorOptions. Server-side failures land in srvErrors and thrown exceptions become
    /// clientError; the result is true only when nothing was thrown and srvErrors stayed empty.
    /// </summary>
    public bool RunGenerator(out List<IRISStatus> srvErrors, out string clientError)
    {
      srvErrors = new List<IRISStatus>();
      clientError = null;

      if (Options.GeneratedCodeAttribute)
      {
        //No need to reflect the actual version since this attribute is created by the generator:
        System.CodeDom.Compiler.GeneratedCodeAttribute codeGenAttrDef = new System.CodeDom.Compiler.GeneratedCodeAttribute("InterSystems.IRISProvider", "2018.1.9.805");
        generatedCodeAttrDecl = new System.CodeDom.CodeAttributeDeclaration(codeGenAttrDef.GetType().Name, new List<CodeAttributeArgument>(new CodeAttributeArgument[]{
          new CodeAttributeArgument(new CodePrimitiveExpression(codeGenAttrDef.Tool)), 
          new CodeAttributeArgument(new CodePrimitiveExpression(codeGenAttrDef.Version))}).ToArray());
      }

      try
      {
        IEnumerator classNames = new EnumeratorAdaptor(Classes);

        // An OutputKind other than these two matches no case, so nothing is written and the result
        // depends only on srvErrors being empty.
        switch (OutputKind)
        {
          case GenerationType.GenCSharp:
            // OutputDir wins when set and takes the file extension for the files it writes;
            // otherwise OutputPath names a single file. SetGeneratorOptions sets only one of the
            // two.
            if (OutputDir != null)
            {
              Connection.GenMultipleSourceFiles(OutputDir, ".cs", new CSharpCodeProvider(), classNames, Options, srvErrors);
            }
            else
            {
              Connection.GenSourceFile(OutputPath, new CSharpCodeProvider(), classNames, Options, srvErrors);
            }
            break;
          case GenerationType.GenVB:
            if (OutputDir != null)
            {
              Connection.GenMultipleSourceFiles(OutputDir, ".vb", new VBCodeProvider(), classNames, Options, srvErrors);
            }
            else
            {
              Connection.GenSourceFile(OutputPath, new VBCodeProvider(), classNames, Options, srvErrors);
            }
            break;
        }

        return srvErrors.Count == 0;
      }
      catch (Exception exc)
      {
        clientError = exc.Message;
        return false;
      }
    }

    /// <summary>
    /// Set and opened by SetGeneratorOptions before RunGenerator uses it.
    /// </summary>
    public BindingsConnection Connection;
    public GeneratorOptions Options = new GeneratorOptions();

    public StringCollection Classes;
    public string OutputPath;
    public string OutputDir; //either OutputPath or OutputDir should be set.
    public GenerationType OutputKind;

    private CodeAttributeDeclaration generatedCodeAttrDecl;

    /// <summary>
    /// Lists the flags SetGeneratorOptions accepts; bracketed ones are optional, and -path and -dir
    /// are alternatives.
    /// </summary>
    public static void PrintHelp()
    {
      Console.WriteLine("dotnet_generator -conn conn_str");
      Console.WriteLine("                 -class-list file_name");
      Console.WriteLine("                 -path path_str [-dir dir_str -src-kind cs|vb]");
      Console.WriteLine("                 [-app-nsp namespace]");
      Console.WriteLine("                 [-gen-default-args true|false]");
      Console.WriteLine("                 [-skip-system-apis true|false]");
      Console.WriteLine("                 [-use-cf true|false]");
      Console.WriteLine("                 [-ok-api-changes-file file_name]");
      Console.WriteLine("                 [-test-api-with-conn conn_str]");
      Console.WriteLine("                 [-test-api-results file_name]");
      Console.WriteLine("                 [-generated-code-attribute true|false]");
    }

    // The method is returning false if anything goes wrong and the error is provided in printable format.
    public static bool SetGeneratorOptions(DotNetGenerator generator, string[] args, out string error, out List<string> warnings)
    {
      error = null;
      warnings = new List<string>();

      Dictionary<string, string> options = new Dictionary<string, string>();
      // The first loop is to create a dictionary representing the command line arguments:
      for (int i = 0; i < args.Length; i = i + 2)
      {
        // Arguments are read as flag/value pairs, so an odd count or a repeated flag fails at
        // once: "-conn a -conn b" fails on the second -conn. Values are not checked, so "-path
        // -dir" takes "-dir" as the path, and flag names match case-sensitively.
        if (i + 1 >= args.Length || options.ContainsKey(args[i]))
        {
          error = "Missing value or repeated argument: " + args[i];
          return false;
        }
        options.Add(args[i], args[i + 1]);
      }

      // We won't do the validation of the command line options and their values here, 
      // but the method will have return value reflecting if the options are sufficient for
      // generating code (i.e. if the user has provided the name of the file with the class
      // names and the file name for the generated code.

      if (!options.ContainsKey("-class-list"))
      {
        error = "Missing -class-list.";
        return false;
      }

      // ImportClassNames sets error itself when it returns null, so the message passes through
      // unchanged.
      generator.Classes = DotNetGenerator.ImportClassNames(options["-class-list"], out error);
      if (generator.Classes == null)
      {
        return false;
      }

      // Each recognised flag is removed once used, so whatever is left at the end is reported as
      // unknown.
      options.Remove("-class-list");

      // Both locations are cleared first so that only the branch taken below decides which one is
      // set.
      generator.OutputPath = null;
      generator.OutputDir = null;
      generator.OutputKind = GenerationType.GenCSharp;

      string testConn = null;

      // first check if we're generating into a single source file...
      if (options.ContainsKey("-path"))
      {
        generator.OutputPath = options["-path"];
        options.Remove("-path");

        // then check we don't have anything else
        if (options.ContainsKey("-dir"))
        {
          warnings.Add("-path and -dir are mutually exclusive. Ignoring -dir.");
          options.Remove("-dir");
        }

        if (options.ContainsKey("-src-kind"))
        {
          warnings.Add("Ignoring -src-kind since it should be used only with -dir.");
          options.Remove("-src-kind");
        }

        // extract the code generation type from the output name.
        if (generator.OutputPath.EndsWith(".cs"))
        {
          generator.OutputKind = GenerationType.GenCSharp;
        }
        else if (generator.OutputPath.EndsWith(".vb"))
        {
          generator.OutputKind = GenerationType.GenVB;
        }
        else
        {
          error = "Cannot determine generation type (C#, or VB) from -path.";
          return false;
        }
      }
      else if (options.ContainsKey("-dir"))
      {
        // ... or generating into multiple source files?
        generator.OutputDir = options["-dir"];
        options.Remove("-dir");

        // if the output is multiple source files, we need a source kind
        if (!Directory.Exists(generator.OutputDir))
        {
          error = "Output directory doesn't exist.";
          return (false);
        }

        // In directory mode -src-kind is required; the directory must already exist when the
        // arguments are parsed.
        if (!options.ContainsKey("-src-kind"))
        {
          error = "Missing -src-kind.";
          return false;
        }

        string srcKind = options["-src-kind"];
        options.Remove("-src-kind");

        if (srcKind == "cs")
        {
          generator.OutputKind = GenerationType.GenCSharp;
        }
        else if (srcKind == "vb")
        {
          generator.OutputKind = GenerationType.GenVB;
        }
        else
        {
          error = "Cannot determine generation type (C# or VB) from -scr-kind. Possible values are cs and vb.";
          return (false);
        }
      }
      else
      {
        error = "Cannot determine the output location and kind from the arguments.";
        return false;
      }

      // -conn is checked only after the output options, so an output error is reported before a
      // missing connection string.
      if (!options.ContainsKey("-conn"))
      {
        error = "Missing -conn.";
        return false;
      }

      string conn = options["-conn"];
      options.Remove("-conn");
      //From now on we process "option" arguments here:
      if (options.ContainsKey("-app-nsp"))
      {
        generator.Options.AppNamespace = options["-app-nsp"];
        options.Remove("-app-nsp");
      }

      if (options.ContainsKey("-gen-default-args"))
      {
        // bool.Parse accepts "true" or "false" in any letter case; any other text throws
        // FormatException out of this method.
        generator.Options.GenDefaultArgMethods = bool.Parse(options["-gen-default-args"]);
        options.Remove("-gen-default-args");
      }

      if (options.ContainsKey("-use-cf"))
      {
        generator.Options.UseCF = bool.Parse(options["-use-cf"]);
        options.Remove("-use-cf");
      }

      if (options.ContainsKey("-ok-api-changes-file"))
      {
        // ImportIgnoredChanges sets error only when it cannot open the file.
        generator.Options.IgnoreChanges = ImportIgnoredChanges(options["-ok-api-changes-file"], out error);
        if (error != null)
        {
          return false;
        }
        options.Remove("-ok-api-changes-file");
      }

      if (options.ContainsKey("-test-api-with-conn"))
      {
        testConn = options["-test-api-with-conn"];
        options.Remove("-test-api-with-conn");
      }

      if (options.ContainsKey("-test-api-results"))
      {
        // The results file is created or overwritten at this point, before the remaining flags are
        // checked.
        generator.Options.TestConnectionResults = new StreamWriter(options["-test-api-results"]);
        options.Remove("-test-api-results");
      }

      if (options.ContainsKey("-skip-system-apis"))
      {
        generator.Options.SkipSystemAPIs = bool.Parse(options["-skip-system-apis"]);
        options.Remove("-skip-system-apis");
      }

      if (options.ContainsKey("-generated-code-attribute"))
      {
        generator.Options.GeneratedCodeAttribute = bool.Parse(options["-generated-code-attribute"]);
        options.Remove("-generated-code-attribute");
      }

      // Only the first leftover key is named; with several unknown flags, which one appears
      // follows the dictionary's enumeration order.
      if (options.Keys.Count > 0)
      {
        Dictionary<string, string>.KeyCollection.Enumerator enumerator = options.Keys.GetEnumerator();
        enumerator.MoveNext();
        error = "Unknown argument(s): " + enumerator.Current;
        return false;
      }

      // This pair is rejected only after all flags parse, so either flag on its own passes.
      if (generator.Options.GeneratedCodeAttribute && generator.Options.UseCF)
      {
        error = "Cannot specify both -use-cf true and -generated-code-attribute true";
        return false;
      }

      // The connections are opened only after every argument has passed validation. Only
      // IRISException is turned into an error string here.
      generator.Connection = new BindingsConnection(conn);

      BindingsConnection testOkConn = testConn == null ? null : new BindingsConnection(testConn);
      generator.Options.TestConnection = testOkConn;

      try
      {
        // If the main connection fails to open, the test connection is not opened; only
        // IRISException is caught here.
        generator.Connection.Open();
        if (testOkConn != null)
        {
          testOkConn.Open();
        }
      }
      catch (IRISException exc)
      {
        error = exc.Message;
        return false;
      }

      return true;
    }
  }
}
