using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Reflection;
using System.ComponentModel;
using System.CodeDom;
using System.CodeDom.Compiler;

using InterSystems.Data.IRISClient.ObjBind.MetaInfo;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.ObjBind;
using InterSystems.Data.IRISTypes;
using IRISObject = InterSystems.Data.IRISTypes.IRISObject;
using PropertyInfo = InterSystems.Data.IRISClient.ObjBind.MetaInfo.PropertyInfo;

namespace InterSystems.Data.IRISClient.ObjBind
{

  /// <summary>
  /// This class represents a class generation tool.<br/>
  /// It contains methods to build the CodeDOM graph of
  /// a single client class. It can validate projection options
  /// and also generate C# or Visual Basic unit code.
  /// </summary>
  internal class CodeDOMGenerator
  {
    /// <summary>
    /// The attribute declaration is built once here and attached to every generated member while
    /// the GeneratedCodeAttribute option is set; when the option is off it stays null, and every
    /// use below is guarded by the same option.
    /// </summary>
    internal CodeDOMGenerator( GeneratorOptions genOptions )
    {
      options = genOptions;
      if ( options.GeneratedCodeAttribute )
      {
        System.CodeDom.Compiler.GeneratedCodeAttribute gca =
          new System.CodeDom.Compiler.GeneratedCodeAttribute(
          "InterSystems.IRISProvider",
          "2022.2.0.999" );
          // The declaration names the attribute by its short type name only, so BuildCodeDOMGraph
          // imports the attribute's namespace for the emitted reference to resolve; the tool and
          // version arguments are read back from the attribute instance just created.
          generatedCodeAttrDecl =  new CodeAttributeDeclaration( gca.GetType().Name,
          new CodeAttributeArgument( new CodePrimitiveExpression( gca.Tool ) ),
          new CodeAttributeArgument( new CodePrimitiveExpression( gca.Version ) ));
      }
    }

    #region public API
    /// <summary>
    /// Metadata of class to be generated
    /// </summary>
    public GenClassDef ClassDef;

    /// <summary>
    /// Metadata of related classes
    /// </summary>
    public Dictionary<string, GenClassDef> RelatedClassDefs;

    /// <summary>
    /// Various generation options
    /// </summary>
    public GeneratorOptions options;


    /// <summary>
    /// Builds CodeDOM graph of client class
    /// </summary>
    public CodeNamespace BuildCodeDOMGraph()
    {
      // Callers must set ClassDef, RelatedClassDefs and options before calling. For ClassName
      // "Sample.Person" with AppNamespace "App" the namespace becomes "App.Sample" and "Person" is
      // passed on as the short name. ClassClientName and IsBaseClassGenerated are only meaningful
      // after this returns, and each call replaces the namespace and class graphs held in the
      // fields.
      string appNsp = GetClientNamespace( options.AppNamespace, ClassDef.ClassName );
      nspGraph = new CodeNamespace( appNsp );

      if ( options.GeneratedCodeAttribute )
      {
        // The import lets the attribute, which is declared by short name, resolve in the emitted
        // file.
        nspGraph.Imports.Add( new CodeNamespaceImport(
          typeof( System.CodeDom.Compiler.GeneratedCodeAttribute ).Namespace ) );
      }

      // LastIndexOf gives -1 when the name has no dot, so Substring(0) keeps the whole name as the
      // short name.
      int i = ClassDef.ClassName.LastIndexOf( '.' );
      string srvShortName = ClassDef.ClassName.Substring( i + 1 );
      BuildClassGraph( srvShortName );
      nspGraph.Types.Add( clsGraph );

      return nspGraph;
    }

    /// <summary>
    /// Returns true if class base generation is required
    /// </summary>
    public bool IsBaseClassGenerated;

    /// <summary>
    /// Returns generated client class name
    /// </summary>
    public string ClassClientName;
    #endregion


    #region generators
    /// <summary>
    /// Fills clsGraph in a fixed order: base type, then the type references for the class itself,
    /// then fields, then members. GenClassNameField and the other field generators must run before
    /// properties, methods, constructors and Open overloads because they set the expression fields
    /// (srvClassNameExprGraph, propertyDictExprGraph, checksum graphs) that those generators put
    /// into the generated code.
    /// </summary>
    private void BuildClassGraph( string srvShortName )
    {
      // user-defined name
      ClassClientName = ClassDef.ClassClientName;

      // A user-supplied client name wins; otherwise the short server name is converted, so "%Foo"
      // becomes "SysFoo" and "Person" stays "Person".
      if ( ClassClientName == null )
      {
        ClassClientName =
          GetClientName( options.AppNamespace, srvShortName, ClientNameKind.CLIENT_SHORT_CLASS_NAME );
      }

      clsGraph = new CodeTypeDeclaration( ClassClientName );
      // The class is emitted as partial so that user code can add members to it in a separate
      // source file.
      clsGraph.IsPartial = true;
      clsGraph.Attributes = MemberAttributes.Public;

      if ( !clsGraph.IsPartial && options.GeneratedCodeAttribute )
      {
        clsGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      // The second constructor argument marks these as documentation comments, wrapping the server
      // description in summary tags.
      clsGraph.Comments.Add( new CodeCommentStatement( "<summary>", true ) );
      clsGraph.Comments.Add( new CodeCommentStatement( ClassDef.Description, true ) );
      clsGraph.Comments.Add( new CodeCommentStatement( "</summary>", true ) );

      // base class name
      CodeTypeReference ctr;

      // Three cases pick the base type: an explicit base client name, a base resolved from the
      // server base class name, or no server base at all.
      if ( ClassDef.BaseClassName != null )
      {
        if ( ClassDef.BaseClassClientName != null )
        {
          // The namespace comes from the server base class name, and the type is treated as
          // generated so that inherited members get 'new' modifiers and base calls below.
          string ns = GetClientNamespace( options.AppNamespace, ClassDef.BaseClassName );
          ctr = new CodeTypeReference( ns + "." + ClassDef.BaseClassClientName );
          IsBaseClassGenerated = true;
        }
        else
        {
          // GetTypeGraph reports false for the server system classes it maps to fixed runtime
          // types, and true for any other name, which it assumes is another generated proxy.
          ctr = GetTypeGraph( ClassDef.BaseClassName, out IsBaseClassGenerated );
        }
      }
      else
      {
        // With no server base class the proxy derives from IRISSerialObject and is treated as
        // having no generated base.
        ctr = SerialObjectTypeGraph;
        IsBaseClassGenerated = false;
      }

      clsGraph.BaseTypes.Add( ctr );
      // baseClassGraph is later used to call the base proxy's static helpers, such as
      // GetAllPropertiesInfoColn and ValidateRuntimeMetaInfo.
      baseClassGraph = new CodeTypeReferenceExpression( ctr );

      // The namespace-qualified reference is what generated return types, casts and typeof
      // expressions use to name this class.
      string clsFullClientName = nspGraph.Name + "." + clsGraph.Name;
      clsTypeRefGraph = new CodeTypeReference( clsFullClientName );
      clsTypeRefExprGraph = new CodeTypeReferenceExpression( clsTypeRefGraph );

      // Must come before every member generator because it stores srvClassNameExprGraph, which
      // constructors, Open overloads, class methods and runtime helpers reference.
      GenClassNameField();

      // Without runtime update a single index-keyed property dictionary is emitted; with it, the
      // class checksum, method and query checksum dictionaries and two property lists are emitted
      // instead.
      if ( !options.UseRuntimeUpdate )
      {
        GenPropertyDictField();
      }
      else
      {
        GenClassCheckSumField();
        GenCheckSumMethodDictField();
        GenCheckSumQueryDictField();
        GenPropertyInfoColnField();
        GenAllPropertiesInfoColnField();
      }

      // The static constructor generated further down fills the dictionaries and lists declared
      // just above.
      GenProperties();
      GenMethods();
      GenQueries();

      // Constructors are emitted only when the server class can be created or opened; otherwise
      // the class gets neither the static nor the instance constructors.
      if ( ClassDef.HasNew
        || ClassDef.HasOpen
        || ClassDef.HasOpenId )
      {
        GenStaticConstructor();
        GenDefaultConstructor();
      }

      if ( ClassDef.HasNew )
      {
        // Two constructors wrap %New: one taking only the connection and one that also takes a
        // params array of arguments.
        GenNewConstructor( true );
        GenNewConstructor( false );
      }

      // Open overloads get a 'new' modifier unless the base is %Library.Persistent; for example a
      // base "Sample.Base" makes the flag true because that generated base would already declare
      // its own Open methods.
      bool needsNewMod = ( ClassDef.BaseClassName != "%Library.Persistent" );

      // Only persistent classes get Open/OpenId overloads and the ExistsId, DeleteId and
      // KillExtent projections, since these work on stored objects by id.
      if ( ClassDef.ClassType == ClassKind.PERSISTENT )
      {
        // Open takes a binary id and OpenId a string id; each call adds seven overloads.
        GenOpen( needsNewMod, false );
        GenOpen( needsNewMod, true );
        GenExistsId();
        GenDeleteId();
        GenKillExtentMtd();
      }

      // The runtime helpers call each other: ValidateRuntimeMetaInfo calls
      // GetAllPropertiesInfoColn, and the wrappers call the static versions, so they are added as
      // one group.
      if ( options.UseRuntimeUpdate )
      {
        GenAddToRuntimeInfoClassList();
        GenAddToRuntimeInfoClassListWrapper();
        GenValidateRuntimeMetaInfo();
        GenValidateRuntimeMetaInfoWrapper();
        GenGetAllPropertiesInfoColn();
        GenClassServerName();
      }

      // IsClassGeneratedImpl is emitted only on the topmost generated class of a hierarchy, and
      // derived proxies inherit its override.
      if ( !IsBaseClassGenerated )
      {
        GenIsClassGeneratedImpl();
      }
    }

    /// <summary>
    /// SkipSystemAPIs drops system properties here; GenProperty further drops properties whose type
    /// is not supported.
    /// </summary>
    private void GenProperties()
    {
      foreach ( GenPropDef propDef in ClassDef.Properties )
      {
        if ( options.SkipSystemAPIs && propDef.IsSystem )
        {
          continue;
        }

        GenProperty( propDef );
      }
    }

    private void GenMethods()
    {
      foreach ( GenMethodDef mtdDef in ClassDef.Methods )
      {
        // Methods called by index are kept even when system APIs are skipped.
        if ( options.SkipSystemAPIs && mtdDef.IsSystem && !mtdDef.IsByIndex )
        {
          continue;
        }

        // One overload is emitted for each allowed argument count; with four arguments and the
        // first default at index 2, counts 2, 3 and 4 are generated.
        if ( options.GenDefaultArgMethods )
        {
          int lidx = GetLastRequiredArgIdx( mtdDef );

          // The upper bound is inclusive, so the full argument list always gets an overload, and a
          // method with no arguments gets one overload with none.
          for ( int i = lidx + 1; i <= mtdDef.Arguments.Count; ++i )
          {
            GenMethod( mtdDef, i );
          }
        }
        else
        {
          // Without default-argument overloads only the full signature is generated.
          GenMethod( mtdDef, mtdDef.Arguments.Count );
        }
      }
    }

    /// <summary>
    /// Each query becomes a static method returning an IRISCommand, after the same system filter
    /// used for properties and methods.
    /// </summary>
    private void GenQueries()
    {
      foreach ( GenQueryDef queryDef in ClassDef.Queries )
      {
        if ( options.SkipSystemAPIs && queryDef.IsSystem )
        {
          continue;
        }

        GenQuery( queryDef );
      }
    }

    /// <summary>
    /// Emits a public const ServerClassName holding the full server class name and records a
    /// reference to it for use in later generated code.
    /// </summary>
    void GenClassNameField()
    {
      const string fieldName = "ServerClassName";

      CodeMemberField fieldGraph = new CodeMemberField( typeof( string ), fieldName );

      if ( options.GeneratedCodeAttribute )
      {
        fieldGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      clsGraph.Members.Add( fieldGraph );

      fieldGraph.Attributes = MemberAttributes.Const
        | MemberAttributes.Public;

      // A generated base proxy declares the same constant, so the 'new' modifier hides it instead
      // of triggering a hiding warning.
      if ( IsBaseClassGenerated )
      {
        fieldGraph.Attributes |= MemberAttributes.New;
      }

      fieldGraph.Comments.Add( new CodeCommentStatement( "<summary>Server class name</summary>", true ) );
      // The constant holds the full server name, for example "Sample.Person", not the client name.
      fieldGraph.InitExpression = new CodePrimitiveExpression( ClassDef.ClassName );

      // expression for defining data fields
      srvClassNameExprGraph = new CodeFieldReferenceExpression( clsTypeRefExprGraph, fieldName );
    }

    /// <summary>
    /// Only emitted in runtime-update mode; the constant is the checksum that
    /// ValidateRuntimeMetaInfo passes to the server-side metadata check.
    /// </summary>
    void GenClassCheckSumField()
    {
      const string fieldName = "ClassCheckSum";
      CodeMemberField fieldGraph = new CodeMemberField( typeof( long ), fieldName );

      if ( options.GeneratedCodeAttribute )
      {
        fieldGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      clsGraph.Members.Add( fieldGraph );

      fieldGraph.Attributes = MemberAttributes.Const
        | MemberAttributes.Public;

      if ( IsBaseClassGenerated )
      {
        // Hides the same constant declared on a generated base proxy.
        fieldGraph.Attributes |= MemberAttributes.New;
      }

      fieldGraph.Comments.Add( new CodeCommentStatement( "<summary>Meta information checksum</summary>", true ) );

      fieldGraph.InitExpression =
        new CodePrimitiveExpression( ClassDef.CheckSum );

      // expression for defining data fields
      checksumClassExprGraph = new CodeFieldReferenceExpression( clsTypeRefExprGraph, fieldName );
    }

    /// <summary>
    /// Emits a private static dictionary from property index to PropertyInfo, which the static
    /// constructor fills in non-runtime mode.
    /// </summary>
    void GenPropertyDictField()
    {
      const string fieldName = "ClientPropertyDict";
      CodeMemberField fieldGraph = new CodeMemberField(
        typeof( Dictionary<int, PropertyInfo> ), fieldName );

      if ( options.GeneratedCodeAttribute )
      {
        fieldGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      clsGraph.Members.Add( fieldGraph );

      fieldGraph.Attributes = MemberAttributes.Private
        | MemberAttributes.Static
        | MemberAttributes.Final;

      // The property count is only an initial capacity, not a limit on entries.
      fieldGraph.InitExpression =
        new CodeObjectCreateExpression(
        new CodeTypeReference( typeof( Dictionary<int, PropertyInfo> ) ),
        new CodePrimitiveExpression( ClassDef.Properties.Count )
        );

      // expression for defining data fields
      propertyDictExprGraph = new CodeFieldReferenceExpression( clsTypeRefExprGraph, fieldName );
    }

    /// <summary>
    /// Emits a private static dictionary from server method name to method checksum, filled by the
    /// static constructor in runtime-update mode.
    /// </summary>
    void GenCheckSumMethodDictField()
    {
      const string fieldName = "CheckSumMethodDict";
      CodeMemberField fieldGraph = new CodeMemberField(
        typeof( Dictionary<string, int> ), fieldName );

      if ( options.GeneratedCodeAttribute )
      {
        fieldGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      clsGraph.Members.Add( fieldGraph );

      fieldGraph.Attributes = MemberAttributes.Private
        | MemberAttributes.Static
        | MemberAttributes.Final;

      fieldGraph.InitExpression =
        new CodeObjectCreateExpression(
        new CodeTypeReference( typeof( Dictionary<string, int> ) ),
        new CodePrimitiveExpression( ClassDef.Methods.Count )
        );

      // expression for defining data fields
      checksumMethodDictExprGraph = new CodeFieldReferenceExpression( clsTypeRefExprGraph, fieldName );
    }

    /// <summary>
    /// Emits the matching dictionary from server query name to query checksum.
    /// </summary>
    void GenCheckSumQueryDictField()
    {
      const string fieldName = "CheckSumQueryDict";
      CodeMemberField fieldGraph = new CodeMemberField( typeof( Dictionary<string, int> ), fieldName );

      if ( options.GeneratedCodeAttribute )
      {
        fieldGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      clsGraph.Members.Add( fieldGraph );

      fieldGraph.Attributes = MemberAttributes.Private
        | MemberAttributes.Static
        | MemberAttributes.Final;

      fieldGraph.InitExpression =
        new CodeObjectCreateExpression(
        new CodeTypeReference( typeof( Dictionary<string, int> ) ),
        new CodePrimitiveExpression( ClassDef.Queries.Count )
        );

      // expression for defining data fields
      checksumQueryDictExprGraph = new CodeFieldReferenceExpression( clsTypeRefExprGraph, fieldName );
    }

    /// <summary>
    /// Emits a private static list of this class's own PropertyInfo entries, each carrying a
    /// checksum, filled by the static constructor.
    /// </summary>
    void GenPropertyInfoColnField()
    {
      const string fieldName = "PropertyInfoColn";
      CodeMemberField fieldGraph = new CodeMemberField(
        typeof( List<PropertyInfo> ), fieldName );

      if ( options.GeneratedCodeAttribute )
      {
        fieldGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      clsGraph.Members.Add( fieldGraph );

      fieldGraph.Attributes = MemberAttributes.Private
        | MemberAttributes.Static
        | MemberAttributes.Final;

      fieldGraph.InitExpression =
        new CodeObjectCreateExpression(
        new CodeTypeReference( typeof( List<PropertyInfo> ) ),
        new CodePrimitiveExpression( ClassDef.Properties.Count )
        );

      // expression for defining data fields
      propertyInfoColnExprGraph = new CodeFieldReferenceExpression( clsTypeRefExprGraph, fieldName );
    }

    /// <summary>
    /// AllPropertiesInfoColn has no initializer, so it starts as null and is built on first use by
    /// the generated GetAllPropertiesInfoColn.
    /// </summary>
    void GenAllPropertiesInfoColnField()
    {
      const string fieldName = "AllPropertiesInfoColn";
      CodeMemberField fieldGraph = new CodeMemberField(
        typeof( List<PropertyInfo> ), fieldName );

      if ( options.GeneratedCodeAttribute )
      {
        fieldGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      clsGraph.Members.Add( fieldGraph );

      fieldGraph.Attributes = MemberAttributes.Private
        | MemberAttributes.Static
        | MemberAttributes.Final;

      // expression for defining data fields
      allPropertiesInfoColnExprGraph = new CodeFieldReferenceExpression(
        clsTypeRefExprGraph,
        fieldName );
    }

    /// <summary>
    /// Generates the static constructor, which registers the client type with BindingsConnection
    /// and then fills either the property dictionary or the checksum collections, depending on
    /// UseRuntimeUpdate.
    /// </summary>
    void GenStaticConstructor()
    {
      CodeTypeConstructor code = new CodeTypeConstructor();

      if ( options.GeneratedCodeAttribute )
      {
        code.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      clsGraph.Members.Add( code );

      code.Attributes = MemberAttributes.Static
      | MemberAttributes.Public
      | MemberAttributes.Final;

      CodeExpression[] args = new CodeExpression[ 2 ];
      args[ 0 ] = new CodePrimitiveExpression( ClassDef.ClassName );
      args[ 1 ] = new CodeTypeOfExpression( clsGraph.Name );
      // The registration pairs the full server class name with the generated type, so the runtime
      // can find the proxy type from the server name.
      CodeMethodInvokeExpression method =
        new CodeMethodInvokeExpression(
        new CodeTypeReferenceExpression( typeof( BindingsConnection ) ),
        "AddClientTypeDescr",
        args );

      code.Statements.Add( method );

      // Empty snippets are placed between statement groups and carry no logic.
      code.Statements.Add( new CodeSnippetExpression( "" ) );

      if ( !options.UseRuntimeUpdate )
      {
        foreach ( GenPropDef propDef in ClassDef.Properties )
        {
          // Properties with a negative cache index get no dictionary entry.
          if ( propDef.CacheInfo.ii < 0 )
            continue;

          // The system filter matches GenProperties, though unsupported property types are not
          // filtered here.
          if ( options.SkipSystemAPIs && propDef.IsSystem )
          {
            continue;
          }

          CodeExpression nameArg = new CodePrimitiveExpression( propDef.Prop.Name );
          CodeExpression typeIdArg = GetClientTypeIdExpr( propDef.Prop.TypeId );
          CodeExpression objTypeIdArg = GetClientObjTypeIdExpr( propDef.Prop.ObjTypeId );
          CodeExpression ctorExpr = new CodeObjectCreateExpression( PropInfoGraph,
            nameArg, typeIdArg, objTypeIdArg );
          args = new CodeExpression[ 2 ];

          int ii = propDef.CacheInfo.ii;

          // Object-typed properties are keyed one below their cache index; a cache index of 5 on
          // an object property is stored under key 4.
          if ( propDef.Prop.TypeId == ClientTypeId.tObject )
          {
            --ii;
          }

          args[ 0 ] = new CodePrimitiveExpression( ii );
          args[ 1 ] = ctorExpr;
          // Dictionary.Add throws on a duplicate key, so the keys produced after the object
          // adjustment must be distinct or the generated type's initializer fails.
          method = new CodeMethodInvokeExpression( propertyDictExprGraph, "Add", args );
          code.Statements.Add( method );
        }
      }
      else
      {
        // proxyInfo stays null when no ignore list is configured, and every lookup below is
        // guarded by the same null check.
        GeneratedCodeIgnoredChanges.ProxyClassInfo proxyInfo = null;

        if ( options.IgnoreChanges != null )
        {
          proxyInfo = options.IgnoreChanges.GetProxyInfo( ClassDef.ClassName );
        }

        foreach ( GenPropDef propDef in ClassDef.Properties )
        {
          // Properties listed as ignored for this class are left out of the checksum metadata
          // entirely.
          if ( options.IgnoreChanges != null &&
            options.IgnoreChanges.FindProperty( proxyInfo, propDef.Prop.Name ) )
          {
            continue;
          }

          if ( options.SkipSystemAPIs && propDef.IsSystem )
          {
            continue;
          }

          CodeExpression nameArg = new CodePrimitiveExpression( propDef.Prop.Name );
          CodeExpression typeIdArg = GetClientTypeIdExpr( propDef.Prop.TypeId );
          CodeExpression objTypeIdArg = GetClientObjTypeIdExpr( propDef.Prop.ObjTypeId );
          // The property checksum is narrowed to int for the PropertyInfo constructor argument.
          CodeExpression checkSumArg = new CodePrimitiveExpression( ( int )propDef.CheckSum );
          CodeExpression ctorExpr = new CodeObjectCreateExpression( PropInfoGraph,
            nameArg, typeIdArg, objTypeIdArg, checkSumArg );
          args = new CodeExpression[ 1 ];
          args[ 0 ] = ctorExpr;
          method = new CodeMethodInvokeExpression( propertyInfoColnExprGraph, "Add", args );
          code.Statements.Add( method );
        }

        code.Statements.Add( new CodeSnippetExpression( "" ) );

        foreach ( GenMethodDef mtdDef in ClassDef.Methods )
        {
          // Ignored methods are skipped, then the same system filter as GenMethods applies,
          // keeping by-index methods.
          if ( options.IgnoreChanges != null &&
            options.IgnoreChanges.FindMethod( proxyInfo, mtdDef.MethodName ) )
          {
            continue;
          }

          if ( options.SkipSystemAPIs && mtdDef.IsSystem && !mtdDef.IsByIndex )
          {
            continue;
          }

          args = new CodeExpression[ 2 ];
          args[ 0 ] = new CodePrimitiveExpression( mtdDef.MethodName );
          args[ 1 ] = new CodePrimitiveExpression( mtdDef.CheckSum );
          // Dictionary.Add throws on a duplicate method name, so each name may reach this point
          // only once.
          method = new CodeMethodInvokeExpression( checksumMethodDictExprGraph, "Add", args );
          code.Statements.Add( method );
        }

        code.Statements.Add( new CodeSnippetExpression( "" ) );

        foreach ( GenQueryDef queryDef in ClassDef.Queries )
        {
          // Queries follow the same ignore and system filters before their checksum is recorded.
          if ( options.IgnoreChanges != null &&
            options.IgnoreChanges.FindQuery( proxyInfo, queryDef.QueryName ) )
          {
            continue;
          }

          if ( options.SkipSystemAPIs && queryDef.IsSystem )
          {
            continue;
          }

          args = new CodeExpression[ 2 ];
          args[ 0 ] = new CodePrimitiveExpression( queryDef.QueryName );
          args[ 1 ] = new CodePrimitiveExpression( queryDef.CheckSum );
          method = new CodeMethodInvokeExpression( checksumQueryDictExprGraph, "Add", args );
          code.Statements.Add( method );
        }
      }
    }

    /// <summary>
    /// Emits a public parameterless constructor with an empty body.
    /// </summary>
    void GenDefaultConstructor()
    {
      CodeConstructor code = new CodeConstructor();

      if ( options.GeneratedCodeAttribute )
      {
        code.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      clsGraph.Members.Add( code );
      code.Attributes = MemberAttributes.Public;
      code.Comments.Add( new CodeCommentStatement( "<summary>Internal API</summary>", true ) );
    }

    /// <summary>
    /// With arg false the constructor calls this.Init(conn, ServerClassName); with arg true it adds
    /// a params object[] args parameter and passes it as a third argument.
    /// </summary>
    void GenNewConstructor( bool arg )
    {
      CodeConstructor code = new CodeConstructor();

      if ( options.GeneratedCodeAttribute )
      {
        code.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      clsGraph.Members.Add( code );
      code.Attributes = MemberAttributes.Public;

      code.Comments.Add( new CodeCommentStatement(
        "<summary>Constructor that wraps the %New class method</summary>", true ) );

      code.Parameters.Add( new CodeParameterDeclarationExpression(
        typeof( BindingsConnection ), "conn" ) );

      CodeArgumentReferenceExpression connExpr = new CodeArgumentReferenceExpression( "conn" );
      CodeArgumentReferenceExpression argsExpr = null;

      if ( arg )
      {
        // The parameter type is a one-dimensional object array.
        CodeParameterDeclarationExpression argsArgExpr =
          new CodeParameterDeclarationExpression(
          new CodeTypeReference(
          new CodeTypeReference( typeof( object ) ), 1 ), "args" );

        CodeAttributeDeclarationCollection attrCol = new CodeAttributeDeclarationCollection();
        // ParamArrayAttribute makes the emitted parameter a params array in C# and ParamArray in
        // Visual Basic, so callers can list arguments directly.
        CodeAttributeDeclaration CLSParamArray = new CodeAttributeDeclaration( new CodeTypeReference( typeof( ParamArrayAttribute ) ) );
        attrCol.Add( CLSParamArray );

        argsArgExpr.CustomAttributes = attrCol;

        code.Parameters.Add( argsArgExpr );

        argsExpr = new CodeArgumentReferenceExpression( "args" );
      }

      // The Init argument count follows the flag: two without args, three with them.
      CodeExpression[] initArgs = new CodeExpression[ arg ? 3 : 2 ];
      initArgs[ 0 ] = connExpr;
      initArgs[ 1 ] = srvClassNameExprGraph;

      if ( arg )
      {
        initArgs[ 2 ] = argsExpr;
      }

      CodeMethodInvokeExpression initCall =
        new CodeMethodInvokeExpression( new CodeThisReferenceExpression(), "Init", initArgs );

      code.Statements.Add( initCall );
    }

    /// <summary>
    /// The seven overloads, with flags (concurrency, timeout, status, propertyPaths), are TFTF,
    /// FFTF, FFFF, TTTF, TFTT, TTTT and FFFT; status is always an out parameter when present.
    /// </summary>
    void GenOpen( bool hide, bool isOpenId )
    {
      GenOpenOverloads( hide, isOpenId, true, false, true, false );
      GenOpenOverloads( hide, isOpenId, false, false, true, false );
      GenOpenOverloads( hide, isOpenId, false, false, false, false );
      GenOpenOverloads( hide, isOpenId, true, true, true, false );
      GenOpenOverloads( hide, isOpenId, true, false, true, true );
      GenOpenOverloads( hide, isOpenId, true, true, true, true );
      GenOpenOverloads( hide, isOpenId, false, false, false, true );
    }

    /// <summary>
    /// Each overload locks the connection, sets GeneratedAssembly, returns OpenProxyObj's result
    /// cast to this class, and in finally calls PostProcessing and releases the lock.
    /// </summary>
    void GenOpenOverloads(bool hide, bool isOpenId, bool concurrency, bool timeout, bool status, bool propertyPaths )
    {
      CodeMemberMethod code = new CodeMemberMethod();

      if ( options.GeneratedCodeAttribute )
      {
        code.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      clsGraph.Members.Add( code );

      // name
      code.Name = isOpenId ? "OpenId" : "Open";

      // accessibility
      code.Attributes =
        MemberAttributes.Public
        | MemberAttributes.Static
        | MemberAttributes.Final;

      // The hiding modifier is applied only when emitting C#; Visual Basic output gets none here.
      if ( hide && options.UseCSharp )
      {
        code.Attributes |= MemberAttributes.New;
      }

      // The summary reads like "Projection of %OpenId()".
      code.Comments.Add(
        new CodeCommentStatement( "<summary>Projection of %" + code.Name + "()</summary>", true ) );

      // return type
      // return type is a class
      code.ReturnType = clsTypeRefGraph;

      // arguments
      GenOpenSignature( isOpenId, code.Parameters, concurrency, timeout, status, propertyPaths );

      // method body
      CodeMethodInvokeExpression openProxyObjExpr = GenOpenProxyObjOverload( concurrency, timeout, status, propertyPaths );

      // casting the return value using a type reference expression
      CodeMethodReturnStatement returnStatement =
        new CodeMethodReturnStatement(
        new CodeCastExpression( clsTypeRefGraph, openProxyObjExpr ) );

      // The return sits inside the try, so PostProcessing and Monitor.Exit run after OpenProxyObj
      // has produced its result.
      CodeTryCatchFinallyStatement tryStatement = new CodeTryCatchFinallyStatement();
      code.Statements.Add( tryStatement );

      // tryStatement block begin
      // "Connection" reference assinment
      CodeArgumentReferenceExpression connExpr = new CodeArgumentReferenceExpression( "conn" );

      // Monitor.Enter on the connection serializes generated calls that share one connection
      // object.
      GenEnterCriticalSection( tryStatement.TryStatements, connExpr );

      // IRISAssembly assignment
      GenAssemblyAssignment( tryStatement.TryStatements, connExpr );

      // try block end
      tryStatement.TryStatements.Add( returnStatement );

      // finally block begin
      GenPostProcessing( tryStatement.FinallyStatements, connExpr );

      GenExitCriticalSection( tryStatement.FinallyStatements, connExpr );

      // tryStatement block end
    }

    /// <summary>
    /// Parameters come in the order conn, id, concurrency, timeout, propertyPaths, status; for
    /// example the TTTT overload of OpenId is (conn, string id, int concurrency, int timeout,
    /// IEnumerable propertyPaths, out IRISStatus status).
    /// </summary>
    void GenOpenSignature( bool isOpenId, CodeParameterDeclarationExpressionCollection pars,
      bool concurrency, bool timeout, bool status, bool propertyPaths )
    {
      // BindingsConnection conn
      const string connArgName = "conn";

      pars.Add(
        new CodeParameterDeclarationExpression( typeof( BindingsConnection ), connArgName ) );

      // id
      if ( isOpenId )
      {
        pars.Add( new CodeParameterDeclarationExpression( typeof( string ), "id" ) );
      }
      else
      {
        // Open takes the id as a byte array, while OpenId takes a string.
        pars.Add( new CodeParameterDeclarationExpression( typeof( byte[] ), "id" ) );
      }

      // concurrency
      if ( concurrency )
      {
        pars.Add( new CodeParameterDeclarationExpression( typeof( int ), "concurrency" ) );
      }

      // timeout
      if ( timeout )
      {
        pars.Add( new CodeParameterDeclarationExpression( typeof( int ), "timeout" ) );
      }

      // propertyPaths
      if ( propertyPaths )
      {
        pars.Add( new CodeParameterDeclarationExpression( typeof( System.Collections.IEnumerable ), "propertyPaths" ) );
      }

      // status
      if ( status )
      {
        CodeParameterDeclarationExpression statusParam = new CodeParameterDeclarationExpression(
          typeof( IRISStatus ), "status" );
        pars.Add( statusParam );
        // Status is the only out parameter and always comes last.
        statusParam.Direction = FieldDirection.Out;
      }
    }

    /// <summary>
    /// Builds conn.OpenProxyObj(...) with the target connection not counted; the base count of 3
    /// covers the server class name, the id and the typeof of this class, and each flag adds one,
    /// so TTTT gives 7 arguments.
    /// </summary>
    CodeMethodInvokeExpression GenOpenProxyObjOverload(bool concurrency, bool timeout, bool status, bool propertyPaths )
    {
      // Get the name of the connection argumment
      CodeArgumentReferenceExpression args0Expr = new CodeArgumentReferenceExpression( "conn" );

      // Get the name of the id argumment
      CodeArgumentReferenceExpression args1Expr = new CodeArgumentReferenceExpression( "id" );
      CodeArgumentReferenceExpression concurrencyArgExpr = new CodeArgumentReferenceExpression( "concurrency" );
      CodeArgumentReferenceExpression timeoutArgExpr = new CodeArgumentReferenceExpression( "timeout" );
      CodeArgumentReferenceExpression statusArgExpr = new CodeArgumentReferenceExpression( "status" );
      CodeArgumentReferenceExpression ppArgExpr = new CodeArgumentReferenceExpression( "propertyPaths" );

      // Invoke OpenProxyObj with server class name, id and type plus the optional arguments
      int argCount = 3;

      if ( concurrency )
      {
        argCount++;
      }

      if ( timeout )
      {
        argCount++;
      }

      if ( status )
      {
        argCount++;
      }

      if ( propertyPaths )
      {
        argCount++;
      }

      CodeDirectionExpression[] openProxyObjArgs = new CodeDirectionExpression[ argCount ];
      int ii = 0;
      openProxyObjArgs[ ii++ ] = new CodeDirectionExpression(
          FieldDirection.In, srvClassNameExprGraph );

      openProxyObjArgs[ ii++ ] = new CodeDirectionExpression(
          FieldDirection.In, args1Expr );

      if ( concurrency )
      {
        openProxyObjArgs[ ii++ ] = new CodeDirectionExpression(
            FieldDirection.In, concurrencyArgExpr );
      }

      if ( timeout )
      {
        openProxyObjArgs[ ii++ ] = new CodeDirectionExpression(
            FieldDirection.In, timeoutArgExpr );
      }

      // The typeof argument comes after concurrency and timeout but before propertyPaths, unlike
      // the parameter order, so the call order differs from the signature.
      openProxyObjArgs[ ii++ ] = new CodeDirectionExpression(
          FieldDirection.In, new CodeTypeOfExpression( clsTypeRefGraph ) );

      if ( propertyPaths )
      {
        openProxyObjArgs[ ii++ ] = new CodeDirectionExpression(
          FieldDirection.In, ppArgExpr );
      }

      if ( status )
      {
        // Status is always the final slot, so the index is not incremented afterward.
        openProxyObjArgs[ ii ] = new CodeDirectionExpression(
            FieldDirection.Out, statusArgExpr );
      }

      // The argument names used here must match those declared by GenOpenSignature, since they are
      // plain name references.
      return new CodeMethodInvokeExpression( args0Expr, "OpenProxyObj", openProxyObjArgs );
    }

    /// <summary>
    /// Unsupported property types produce no member at all; otherwise the signature is built first
    /// because it sets HasGet and HasSet, which decide which accessor bodies are generated.
    /// </summary>
    void GenProperty( GenPropDef propDef )
    {
      if ( !CanGenProperty( propDef ) )
      {
        return;
      }

      CodeMemberProperty propGraph = new CodeMemberProperty();

      if ( options.GeneratedCodeAttribute )
      {
        propGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      clsGraph.Members.Add( propGraph );

      GenPropSignature( propDef, propGraph );

      // HasGet and HasSet come from the definition's GenGet and GenSet, so a property may be
      // read-only or write-only.
      if ( propGraph.HasGet )
      {
        GenPropGetBody( propDef, propGraph );
      }

      if ( propGraph.HasSet )
      {
        GenPropSetBody( propDef, propGraph );
      }
    }

    /// <summary>
    /// Support is judged only by the property type, using the same rules as method arguments.
    /// </summary>
    bool CanGenProperty( GenPropDef propDef )
    {
      return IsOkType( propDef.Prop );
    }

    void GenPropSignature( GenPropDef propDef, CodeMemberProperty propGraph )
    {
      // name
      if ( propDef.Prop.ClientName == null )
      {
        // Names are converted with the property rules, so "%Concurrency" becomes "_Concurrency"
        // and "a.b" becomes "a_b".
        propGraph.Name =
          GetClientName( options.AppNamespace, propDef.Prop.Name, ClientNameKind.CLIENT_PROP_NAME );

        if ( propGraph.Name == ClassClientName )
        {
          // C# forbids a member named like its enclosing type, so a property "Person" in class
          // "Person" becomes "PersonProperty".
          propGraph.Name += "Property";
        }
      }
      else
      {
        propGraph.Name = propDef.Prop.ClientName;
      }

      // type
      propGraph.Type = GetTypeGraph( propDef.Prop );

      // access specifier

      propGraph.Attributes = MemberAttributes.Public;

      // IsReadOnly
      propGraph.HasGet = propDef.GenGet;
      // The attributes are set to Public alone, so the property is non-virtual in the emitted code
      // only by CodeDOM's defaults.
      propGraph.HasSet = propDef.GenSet;

      // comment
      propGraph.Comments.Add( new CodeCommentStatement( "<summary>", true ) );
      // The description is wrapped in documentation summary tags like the class and method
      // comments.
      propGraph.Comments.Add( new CodeCommentStatement( propDef.Description, true ) );
      propGraph.Comments.Add( new CodeCommentStatement( "</summary>", true ) );
    }

    /// <summary>
    /// The setter body is an outer try that holds the connection lock and an inner try around the
    /// signature use: the value is added as the single argument, SetPropertyS runs, and in finally
    /// the signature is cleared and PostProcessing runs before the lock is released.
    /// </summary>
    void GenPropSetBody( GenPropDef propDef, CodeMemberProperty propGraph )
    {
      CodeExpression connGraph =
        new CodeFieldReferenceExpression( new CodeThisReferenceExpression(), "Connection" );

      CodeExpression mtdSignature = new CodeVariableReferenceExpression( "mtdSignature" );
      CodeTryCatchFinallyStatement tryCatchGlobal = new CodeTryCatchFinallyStatement();
      propGraph.SetStatements.Add( tryCatchGlobal );

      GenEnterCriticalSection( tryCatchGlobal.TryStatements, connGraph );
      // Instance members check the connection with AssertIsConnected after taking the lock and
      // before touching the connection.
      GenIsConnectedCheck( tryCatchGlobal.TryStatements );
      GenAssemblyAssignment( tryCatchGlobal.TryStatements, connGraph );
      GenMtdSignatureDecl( tryCatchGlobal.TryStatements, connGraph );

      CodeTryCatchFinallyStatement tryCatch = new CodeTryCatchFinallyStatement();
      tryCatchGlobal.TryStatements.Add( tryCatch );

      // The value keyword is passed as the argument, and the null type reference makes object
      // values carry a null literal in the typeof slot.
      GenAddArg( propDef.Prop.TypeId, tryCatch.TryStatements,
        mtdSignature, new CodePropertySetValueReferenceExpression(),
        connGraph, null, false );

      // When the definition marks the setter non-cacheable, -2 is passed in place of the cache
      // index; otherwise the cache index is used with jj and modFlag.
      int ii = propDef.IsNonCacheableSet ? -2 : propDef.CacheInfo.ii;
      GenSetProperty( tryCatch.TryStatements, propDef.Prop.Name, ii,
        propDef.CacheInfo.jj, propDef.CacheInfo.modFlag, mtdSignature );

      // Clear runs before PostProcessing in the inner finally, then the outer finally releases the
      // lock.
      GenClear( tryCatch.FinallyStatements, mtdSignature );

      GenPostProcessing( tryCatch.FinallyStatements, connGraph );

      GenExitCriticalSection( tryCatchGlobal.FinallyStatements, connGraph );
    }

    /// <summary>
    /// The getter mirrors the setter: it sets the expected return type, calls GetPropertyS, and
    /// returns the unboxed value from inside the inner try.
    /// </summary>
    void GenPropGetBody( GenPropDef propDef, CodeMemberProperty propGraph )
    {
      CodeExpression connGraph =
        new CodeFieldReferenceExpression( new CodeThisReferenceExpression(), "Connection" );

      CodeExpression mtdSignature = new CodeVariableReferenceExpression( "mtdSignature" );
      CodeTryCatchFinallyStatement tryCatchGlobal = new CodeTryCatchFinallyStatement();
      propGraph.GetStatements.Add( tryCatchGlobal );

      GenEnterCriticalSection( tryCatchGlobal.TryStatements, connGraph );
      GenIsConnectedCheck( tryCatchGlobal.TryStatements );
      GenAssemblyAssignment( tryCatchGlobal.TryStatements, connGraph );
      GenMtdSignatureDecl( tryCatchGlobal.TryStatements, connGraph );

      CodeTryCatchFinallyStatement tryCatch = new CodeTryCatchFinallyStatement();
      tryCatchGlobal.TryStatements.Add( tryCatch );

      GenSetReturnValue( tryCatch.TryStatements, mtdSignature, connGraph, propDef.Prop );

      // A non-cacheable getter also replaces the cache index with -2.
      int ii = propDef.IsNonCacheableGet ? -2 : propDef.CacheInfo.ii;
      GenGetProperty( tryCatch.TryStatements, propDef.Prop.Name,
        ii, propDef.CacheInfo.jj, mtdSignature );

      // The return is emitted inside the try, so the value is read from the signature before the
      // finally block clears it.
      GenMtdSignatureReturn( tryCatch.TryStatements, mtdSignature, propDef.Prop, propGraph.Type );

      GenClear( tryCatch.FinallyStatements, mtdSignature );
      GenPostProcessing( tryCatch.FinallyStatements, connGraph );
      GenExitCriticalSection( tryCatchGlobal.FinallyStatements, connGraph );
    }

    /// <summary>
    /// Returns the index of the last argument without a default; FirstDefArgIdx of -1 means none
    /// have defaults. With 4 arguments and FirstDefArgIdx 2 it returns 1; with no defaults it
    /// returns 3; with FirstDefArgIdx 0 it returns -1, allowing a zero-argument overload.
    /// </summary>
    int GetLastRequiredArgIdx( GenMethodDef mtdDef )
    {
      if ( mtdDef.FirstDefArgIdx != -1 )
      {
        return mtdDef.FirstDefArgIdx - 1;
      }

      return mtdDef.Arguments.Count - 1;
    }

    /// <summary>
    /// Generates one overload limited to the first argCount arguments, skipping it if any involved
    /// type is unsupported.
    /// </summary>
    void GenMethod( GenMethodDef mtdDef, int argCount )
    {
      if ( !CanGenMethod( mtdDef, argCount ) )
      {
        return;
      }

      CodeMemberMethod mtdGraph = new CodeMemberMethod();

      if ( options.GeneratedCodeAttribute )
      {
        mtdGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      clsGraph.Members.Add( mtdGraph );

      CodeExpression connGraph;
      CodeArgumentReferenceExpression[] argGraphs;
      GenMtdSignature( mtdDef, argCount, mtdGraph, out connGraph, out argGraphs );
      GenMtdBody( mtdDef, mtdGraph, connGraph, argGraphs );
    }

    /// <summary>
    /// Only the return type and the first argCount arguments are checked, so an unsupported
    /// trailing default argument still allows the shorter overloads.
    /// </summary>
    bool CanGenMethod( GenMethodDef mtdDef, int argCount )
    {
      if ( !IsOkType( mtdDef.ReturnValue ) )
      {
        return false;
      }

      for ( int i = 0; i < argCount; ++i )
      {
        GenArgDef argDef = mtdDef.Arguments[ i ];

        if ( !IsOkType( argDef.Arg ) )
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Sets name, modifiers, documentation, return type and parameters, and hands back the
    /// connection expression and argument references that GenMtdBody uses.
    /// </summary>
    void GenMtdSignature( GenMethodDef mtdDef, int argCount, CodeMemberMethod mtdGraph,
      out CodeExpression connGraph, out CodeArgumentReferenceExpression[] argGraphs )
    {
      //name
      if ( mtdDef.MethodClientName == null )
      {
        mtdGraph.Name = GetClientName( options.AppNamespace, mtdDef.MethodName, ClientNameKind.CLIENT_MTD_NAME );
      }
      else
      {
        mtdGraph.Name = mtdDef.MethodClientName;
      }

      // access specifier
      mtdGraph.Attributes = MemberAttributes.Public;

      if ( mtdDef.IsClassMethod )
      {
        mtdGraph.Attributes |= MemberAttributes.Static;
      }

      // Methods that also exist on a superclass get a hiding modifier: C# always uses 'new';
      // Visual Basic uses Overloaded for class methods, 'new' for instance methods without default
      // arguments, and nothing for instance methods with defaults.
      if ( mtdDef.ExistsSuper )
      {
        if ( options.UseCSharp )
        {
          mtdGraph.Attributes |= MemberAttributes.New;
        }
        else if ( mtdDef.IsClassMethod )
        {
          mtdGraph.Attributes |= MemberAttributes.Overloaded;
        }
        else if ( mtdDef.FirstDefArgIdx == -1 )
        {
          mtdGraph.Attributes |= MemberAttributes.New;
        }
      }

      mtdGraph.Comments.Add( new CodeCommentStatement( "<summary>", true ) );
      mtdGraph.Comments.Add( new CodeCommentStatement( mtdDef.Description, true ) );
      mtdGraph.Comments.Add( new CodeCommentStatement( "</summary>", true ) );

      // return type
      if ( mtdDef.ReturnValue.TypeId != ClientTypeId.tVoid )
      {
        // A void return leaves CodeDOM's default return type, which emits as void.
        mtdGraph.ReturnType = GetTypeGraph( mtdDef.ReturnValue );
      }

      // add the 'BindingsConnection conn' param for class methods
      if ( !mtdDef.IsClassMethod )
      {
        // Instance methods reach the connection through the object's Connection field.
        connGraph =
          new CodeFieldReferenceExpression( new CodeThisReferenceExpression(), "Connection" );
      }
      else
      {
        CodeParameterDeclarationExpression p =
          new CodeParameterDeclarationExpression(
          typeof( BindingsConnection ), "conn" );

        // Class methods are static, so the connection becomes the first parameter, ahead of the
        // server arguments.
        mtdGraph.Parameters.Add( p );
        connGraph = new CodeArgumentReferenceExpression( "conn" );
      }

      // normal pars
      argGraphs = new CodeArgumentReferenceExpression[ argCount ];

      for ( int i = 0; i < argGraphs.Length; ++i )
      {
        GenArgDef argDef = mtdDef.Arguments[ i ];
        CodeTypeReference typeGraph = GetTypeGraph( argDef.Arg );
        string argName = argDef.Arg.ClientName;

        if ( argName == null )
        {
          // Argument names use the argument rules, so a leading % becomes an underscore.
          argName = GetClientName( options.AppNamespace, argDef.Arg.Name, ClientNameKind.CLIENT_ARG_NAME );
        }

        if ( argName == mtdGraph.Name )
        {
          // An argument named like its method gets an "Arg" suffix; argument "Name" of method
          // "Name" becomes "NameArg".
          argName += "Arg";
        }

        CodeParameterDeclarationExpression p =
          new CodeParameterDeclarationExpression( typeGraph, argName );

        // By-reference server arguments become ref parameters, and GenMtdBody copies their values
        // back after the call.
        p.Direction = argDef.IsByRef ? FieldDirection.Ref : FieldDirection.In;

        mtdGraph.Parameters.Add( p );
        argGraphs[ i ] = new CodeArgumentReferenceExpression( argName );
      }
    }

    /// <summary>
    /// Emits the method body: lock, connection check for instance methods, assembly assignment,
    /// signature setup, adding arguments in declaration order, the server call, copying back ref
    /// arguments, and returning the unboxed result.
    /// </summary>
    void GenMtdBody( GenMethodDef mtdDef, CodeMemberMethod mtdGraph, CodeExpression connGraph,
                    CodeArgumentReferenceExpression[] argGraphs )
    {
      // try-catch-finally block
      CodeTryCatchFinallyStatement tryCatchGlobal = new CodeTryCatchFinallyStatement();
      mtdGraph.Statements.Add( tryCatchGlobal );

      //  Monitor.Enter( conn )
      // finally
      //  Monitor.Exit( conn )
      GenEnterCriticalSection( tryCatchGlobal.TryStatements, connGraph );
      // Class methods receive conn as a parameter and skip the instance connection check.
      if ( !mtdDef.IsClassMethod )
      {
        GenIsConnectedCheck( tryCatchGlobal.TryStatements );
      }

      // connection.GeneratedAssembly = Assembly.GetExecutingAssembly()
      GenAssemblyAssignment( tryCatchGlobal.TryStatements, connGraph );

      // IRISMethodSignature mtdSignature = connection.GetMtdSignature();
      CodeExpression mtdSignature = new CodeVariableReferenceExpression( "mtdSignature" );
      // The variable name "mtdSignature" must match the variable reference created above, since
      // the two are linked only by name.
      GenMtdSignatureDecl( tryCatchGlobal.TryStatements, connGraph );

      // The inner try-finally makes sure the signature is cleared and post-processing runs even if
      // the server call throws.
      CodeTryCatchFinallyStatement tryCatch = new CodeTryCatchFinallyStatement();
      tryCatchGlobal.TryStatements.Add( tryCatch );

      // mtdSignature.SetReturnType( conn, ClientTypeId.tInt )
      GenSetReturnValue( tryCatch.TryStatements, mtdSignature, connGraph, mtdDef.ReturnValue );

      // mtdSignature.Add( x, conn, typeof( Adk.ObjTestParameter ), false /* byRef */ );
      for ( int i = 0; i < argGraphs.Length; ++i )
      {
        // Arguments are added in declaration order, so Arguments[i] in the signature lines up with
        // parameter i when ref values are read back.
        GenArgDef argDef = mtdDef.Arguments[ i ];
        CodeTypeReference typeGraph = GetTypeGraph( argDef.Arg );
        GenAddArg( argDef.Arg.TypeId, tryCatch.TryStatements,
          mtdSignature, argGraphs[ i ], connGraph, typeGraph, argDef.IsByRef );
      }

      // underlying method invocation
      if ( mtdDef.IsClassMethod )
      {
        // Class methods call the static RunClassMethodS on this class with the connection and
        // server class name; instance methods call RunMethodS on the object.
        GenRunClassMethod( tryCatch.TryStatements, connGraph,
          srvClassNameExprGraph, mtdDef.MethodName, mtdSignature );
      }
      else
      {
        GenRunMethod( tryCatch.TryStatements, mtdDef.MethodName, mtdSignature );
      }

      // unboxing of Ref arguments
      for ( int i = 0; i < argGraphs.Length; ++i )
      {
        GenArgDef argDef = mtdDef.Arguments[ i ];

        // Each ref argument is read back from its signature slot, cast to its argument wrapper
        // type, and cast again to the client type when it is an object.
        if ( argDef.IsByRef )
        {
          CodeExpression mtdSignatureArg = GetMtdSignatureArg( mtdSignature, i, argDef.Arg.TypeId );
          CodeTypeReference typeGraph = GetTypeGraph( argDef.Arg );
          mtdSignatureArg = GetMtdCastArg( tryCatch.TryStatements, mtdSignatureArg, argDef.Arg, typeGraph );
          CodeAssignStatement assignGraph =
            new CodeAssignStatement( argGraphs[ i ], mtdSignatureArg );
          tryCatch.TryStatements.Add( assignGraph );
        }
      }

      // ret val unboxing and return statement
      if ( mtdDef.ReturnValue.TypeId != ClientTypeId.tVoid )
      {
        // Non-void methods return the unboxed value from inside the inner try, before the finally
        // block clears the signature.
        GenMtdSignatureReturn( tryCatch.TryStatements, mtdSignature, mtdDef.ReturnValue,
          mtdGraph.ReturnType );
      }

      // The finally order is Clear, then PostProcessing, then Monitor.Exit in the outer finally.
      GenClear( tryCatch.FinallyStatements, mtdSignature );
      GenPostProcessing( tryCatch.FinallyStatements, connGraph );
      GenExitCriticalSection( tryCatchGlobal.FinallyStatements, connGraph );
    }

    /// <summary>
    /// Emits a static method taking a connection and returning a new IRISCommand whose text is a
    /// stored procedure call escape for the query; it runs nothing itself.
    /// </summary>
    void GenQuery( GenQueryDef queryDef )
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();

      if ( options.GeneratedCodeAttribute )
      {
        mtdGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      // interface
      clsGraph.Members.Add( mtdGraph );

      // accessibility
      mtdGraph.Attributes = MemberAttributes.Public
        | MemberAttributes.Static
        | MemberAttributes.Final;

      if ( queryDef.ExistsSuper )
      {
        // A query also defined on a superclass gets 'new' regardless of the output language.
        mtdGraph.Attributes |= MemberAttributes.New;
      }

      mtdGraph.Comments.Add( new CodeCommentStatement( "<summary>", true ) );
      mtdGraph.Comments.Add( new CodeCommentStatement( queryDef.Description, true ) );
      mtdGraph.Comments.Add( new CodeCommentStatement( "</summary>", true ) );

      // return type
      mtdGraph.ReturnType = IRISCommandTypeGraph;

      // implementation
      if ( queryDef.QueryClientName == null )
      {
        mtdGraph.Name = GetClientName( options.AppNamespace, queryDef.QueryName, ClientNameKind.CLIENT_MTD_NAME );
      }
      else
      {
        mtdGraph.Name = queryDef.QueryClientName;
      }

      CodeParameterDeclarationExpression pconn =
        new CodeParameterDeclarationExpression( typeof( BindingsConnection ), "conn" );

      mtdGraph.Parameters.Add( pconn );
      CodeArgumentReferenceExpression connExpr = new CodeArgumentReferenceExpression( "conn" );

      // For stored procedure "Sample.ByName" with 2 parameters the command text is "{ call
      // Sample.ByName(?, ?)}".
      CodePrimitiveExpression init =
        new CodePrimitiveExpression( GetStoredProcCall( queryDef.StoredProcedureName,
            queryDef.ParamCount ) );

      CodeObjectCreateExpression
        objCtorExpr = new CodeObjectCreateExpression( typeof( IRISCommand ), init, connExpr );

      CodeVariableDeclarationStatement varDecl =
           new CodeVariableDeclarationStatement( typeof( IRISCommand ), "cmd", objCtorExpr );

      CodeVariableReferenceExpression cmdVarExpr = new CodeVariableReferenceExpression( "cmd" );

      mtdGraph.Statements.Add( varDecl );
      mtdGraph.Statements.Add( new CodeMethodReturnStatement( cmdVarExpr ) );
    }
    #endregion

    #region class-level methods
    internal void GenDeleteId()
    {
      GenClassIdMtd( "DeleteId", ClientTypeId.tStatus );
    }

    internal void GenExistsId()
    {
      GenClassIdMtd( "ExistsId", ClientTypeId.tBool );
    }

    /// <summary>
    /// Emits a static method taking conn and a string id that returns the result of the class's
    /// static helper named mtdName plus "Internal", which receives the server class name as well.
    /// </summary>
    internal void GenClassIdMtd( string mtdName, ClientTypeId retType )
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();

      if ( options.GeneratedCodeAttribute )
      {
        mtdGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      // interface
      clsGraph.Members.Add( mtdGraph );

      // name
      mtdGraph.Name = mtdName;

      // access specifier
      mtdGraph.Attributes = MemberAttributes.Public
        | MemberAttributes.Static
        | MemberAttributes.Final;

      // A generated base proxy declares the same static method, so it is hidden with 'new'.
      if ( IsBaseClassGenerated )
      {
        mtdGraph.Attributes |= MemberAttributes.New;
      }

      mtdGraph.Comments.Add(
        new CodeCommentStatement( "<summary>Projection of %" + mtdName + "()</summary>", true ) );

      // return type
      mtdGraph.ReturnType = TypeGraphTable[ ( int )retType ];

      // add the 'BindingsConnection conn' param
      CodeParameterDeclarationExpression p =
        new CodeParameterDeclarationExpression( typeof( BindingsConnection ), "conn" );

      // The connection is the first parameter and the id the second, both passed straight through.
      mtdGraph.Parameters.Add( p );
      CodeExpression connGraph = new CodeArgumentReferenceExpression( "conn" );

      // normal pars
      p = new CodeParameterDeclarationExpression( typeof( string ), "id" );
      mtdGraph.Parameters.Add( p );
      CodeExpression idArgGraph = new CodeArgumentReferenceExpression( "id" );

      // underlying method invocation
      // Delegates to a static helper named after the method with an "Internal" suffix, passing the
      // server class name.
      CodeMethodInvokeExpression method =
        new CodeMethodInvokeExpression( clsTypeRefExprGraph, mtdName + "Internal",
          connGraph, srvClassNameExprGraph, idArgGraph );

      // No locking or signature handling is emitted here; the helper's result is returned
      // directly.
      mtdGraph.Statements.Add( new CodeMethodReturnStatement( method ) );
    }

    /// <summary>
    /// Emits a static KillExtent(conn) that returns KillExtentInternal(conn, ServerClassName) with
    /// the status type from the type table.
    /// </summary>
    internal void GenKillExtentMtd()
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();
      if ( options.GeneratedCodeAttribute )
      {
        mtdGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      // interface
      clsGraph.Members.Add( mtdGraph );

      // name
      mtdGraph.Name = "KillExtent";

      // access specifier
      mtdGraph.Attributes = MemberAttributes.Public
        | MemberAttributes.Static
        | MemberAttributes.Final;

      if ( IsBaseClassGenerated )
      {
        mtdGraph.Attributes |= MemberAttributes.New;
      }

      mtdGraph.Comments.Add(
        new CodeCommentStatement( "<summary>Projection of %KillExtent()</summary>", true ) );

      // return type
      mtdGraph.ReturnType = TypeGraphTable[ ( int )ClientTypeId.tStatus ];

      // add the 'BindingsConnection conn' param
      CodeParameterDeclarationExpression p =
        new CodeParameterDeclarationExpression( typeof( BindingsConnection ), "conn" );

      mtdGraph.Parameters.Add( p );
      CodeExpression connGraph = new CodeArgumentReferenceExpression( "conn" );

      // underlying method invocation
      CodeMethodInvokeExpression method =
        new CodeMethodInvokeExpression( clsTypeRefExprGraph, "KillExtentInternal", connGraph,
          srvClassNameExprGraph );

      mtdGraph.Statements.Add( new CodeMethodReturnStatement( method ) );
    }

    /// <summary>
    /// Emits a static ValidateRuntimeMetaInfo(conn) that fetches the server metadata for this class
    /// and checks it against the generated checksum, property list, method and query checksum
    /// dictionaries and the combined property list.
    /// </summary>
    internal void GenValidateRuntimeMetaInfo()
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();

      if ( options.GeneratedCodeAttribute )
      {
        mtdGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      // interface
      clsGraph.Members.Add( mtdGraph );

      // name
      mtdGraph.Name = "ValidateRuntimeMetaInfo";

      // access specifier
      mtdGraph.Attributes = MemberAttributes.Public
        | MemberAttributes.Static
        | MemberAttributes.Final;

      if ( IsBaseClassGenerated )
      {
        mtdGraph.Attributes |= MemberAttributes.New;
      }

      mtdGraph.Comments.Add(
        new CodeCommentStatement( "<summary>Internal API</summary>", true ) );

      // add the 'BindingsConnection conn' param
      CodeParameterDeclarationExpression p =
        new CodeParameterDeclarationExpression( typeof( BindingsConnection ), "conn" );

      mtdGraph.Parameters.Add( p );
      CodeExpression connGraph = new CodeArgumentReferenceExpression( "conn" );

      // The metadata comes from conn.GetGenRuntimeClassDef using the server class name.
      CodeVariableDeclarationStatement varDecl =
      new CodeVariableDeclarationStatement( typeof( GenRuntimeClassDef ), "metaInfo",
            new CodeMethodInvokeExpression( connGraph,
              "GetGenRuntimeClassDef", srvClassNameExprGraph ) );

      mtdGraph.Statements.Add( varDecl );
      CodeVariableReferenceExpression varExpr = new CodeVariableReferenceExpression( "metaInfo" );

      // When Validate returns true the method returns at once; the base proxy's validation below
      // runs only when Validate returns false.
      mtdGraph.Statements.Add(
      new CodeConditionStatement(
        new CodeMethodInvokeExpression( varExpr, "Validate", checksumClassExprGraph,
          propertyInfoColnExprGraph, checksumMethodDictExprGraph,
          checksumQueryDictExprGraph, new CodeMethodInvokeExpression( clsTypeRefExprGraph,
            "GetAllPropertiesInfoColn" )),
            new CodeStatement[] { new CodeMethodReturnStatement() } ) );

      // Without a generated base there is nothing further to validate, so the method simply ends.
      if ( IsBaseClassGenerated )
      {
        mtdGraph.Statements.Add( new CodeMethodInvokeExpression( baseClassGraph,
          "ValidateRuntimeMetaInfo", connGraph ) );
      }
    }

    /// <summary>
    /// Static methods cannot be overridden, so this instance override forwards to the static
    /// ValidateRuntimeMetaInfo; a virtual member with this name must exist further up the base
    /// chain for the override to compile.
    /// </summary>
    internal void GenValidateRuntimeMetaInfoWrapper()
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();

      if ( options.GeneratedCodeAttribute )
      {
        mtdGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      // interface
      clsGraph.Members.Add( mtdGraph );

      // name
      mtdGraph.Name = "ValidateRuntimeMetaInfoWrapper";

      // access specifier
      mtdGraph.Attributes = MemberAttributes.Public
      | MemberAttributes.Override;

      mtdGraph.Comments.Add(
        new CodeCommentStatement( "<summary>Internal API</summary>", true ) );

      // add the 'BindingsConnection conn' param
      CodeParameterDeclarationExpression p =
        new CodeParameterDeclarationExpression( typeof( BindingsConnection ), "conn" );

      mtdGraph.Parameters.Add( p );
      CodeExpression connGraph = new CodeArgumentReferenceExpression( "conn" );

      mtdGraph.Statements.Add( new CodeMethodInvokeExpression( clsTypeRefExprGraph,
        "ValidateRuntimeMetaInfo", connGraph ) );
    }

    /// <summary>
    /// Emits a protected static method that builds AllPropertiesInfoColn on first call and returns
    /// the cached list afterward.
    /// </summary>
    internal void GenGetAllPropertiesInfoColn()
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();

      if ( options.GeneratedCodeAttribute )
      {
        mtdGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      // interface
      clsGraph.Members.Add( mtdGraph );

      // name
      mtdGraph.Name = "GetAllPropertiesInfoColn";

      // access specifier
      mtdGraph.Attributes = MemberAttributes.Family
        | MemberAttributes.Static
        | MemberAttributes.Final;

      if ( IsBaseClassGenerated )
      {
        mtdGraph.Attributes |= MemberAttributes.New;
      }

      mtdGraph.Comments.Add(
        new CodeCommentStatement( "<summary>Internal API</summary>", true ) );

      // The return type matches the field type so the cached list can be returned as is.
      mtdGraph.ReturnType = new CodeTypeReference( typeof( List<PropertyInfo> ) );

      // " if ( AllPropertiesInfoColn != null ) "
      mtdGraph.Statements.Add(
        new CodeConditionStatement(
          new CodeBinaryOperatorExpression(
            allPropertiesInfoColnExprGraph,
            CodeBinaryOperatorType.IdentityInequality,
            new CodePrimitiveExpression( null )
          ), new CodeMethodReturnStatement( allPropertiesInfoColnExprGraph ) ) );

      // " AllPropertiesInfoColn = new List<PropertyInfo>( PropertyInfoColn ); "
      mtdGraph.Statements.Add(
        new CodeAssignStatement( allPropertiesInfoColnExprGraph,
          new CodeObjectCreateExpression( typeof( List<PropertyInfo> ),
            propertyInfoColnExprGraph )
        )
      );

      // " AllPropertiesInfoColn.InsertRange( AllPropertiesInfoColn.Count, base.GetAllPropertiesInfoColn() )
      if ( IsBaseClassGenerated )
      {
        // Inserting at Count appends, so this class's own properties come first and the base
        // proxy's full list follows; for a three-level chain the result is derived, middle, then
        // top-level properties.
        mtdGraph.Statements.Add( new CodeMethodInvokeExpression(
          allPropertiesInfoColnExprGraph, "InsertRange",
          new CodePropertyReferenceExpression( allPropertiesInfoColnExprGraph, "Count" ),
          new CodeMethodInvokeExpression( baseClassGraph, "GetAllPropertiesInfoColn" )
          ) );
      }

      // Later calls hit the null check at the top and return this same list instance.
      mtdGraph.Statements.Add( new CodeMethodReturnStatement( allPropertiesInfoColnExprGraph ) );
    }

    /// <summary>
    /// Emits an override returning the ServerClassName constant, so a base-typed reference can
    /// report the server class of its actual proxy type.
    /// </summary>
    internal void GenClassServerName()
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();

      if ( options.GeneratedCodeAttribute )
      {
        mtdGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      // interface
      clsGraph.Members.Add( mtdGraph );

      // name
      mtdGraph.Name = "ClassServerName";

      // access specifier
      mtdGraph.Attributes = MemberAttributes.Public
      | MemberAttributes.Override;

      mtdGraph.Comments.Add(
        new CodeCommentStatement( "<summary>Class server name</summary>", true ) );

      // return type
      mtdGraph.ReturnType = new CodeTypeReference( typeof( string ) );

      mtdGraph.Statements.Add( new CodeMethodReturnStatement( srvClassNameExprGraph ) );
    }

    /// <summary>
    /// Emits a static method that adds this class's server name to the list and then calls the base
    /// proxy's version, so the list runs from the most derived class to the topmost generated one.
    /// </summary>
    internal void GenAddToRuntimeInfoClassList()
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();

      if ( options.GeneratedCodeAttribute )
      {
        mtdGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      // interface
      clsGraph.Members.Add( mtdGraph );

      // name
      mtdGraph.Name = "AddToRuntimeMetaInfoClassList";

      // access specifier
      mtdGraph.Attributes = MemberAttributes.Public
        | MemberAttributes.Static
        | MemberAttributes.Final;

      if ( IsBaseClassGenerated )
      {
        mtdGraph.Attributes |= MemberAttributes.New;
      }

      mtdGraph.Comments.Add(
        new CodeCommentStatement( "<summary>Internal API</summary>", true ) );

      // add the 'List list' param
      CodeParameterDeclarationExpression p =
        new CodeParameterDeclarationExpression( typeof( List<string> ), "list" );

      mtdGraph.Parameters.Add( p );
      CodeExpression listExpr = new CodeArgumentReferenceExpression( "list" );

      mtdGraph.Statements.Add(
        new CodeMethodInvokeExpression( listExpr, "Add", srvClassNameExprGraph ) );

      if ( IsBaseClassGenerated )
      {
        mtdGraph.Statements.Add(
          new CodeMethodInvokeExpression( baseClassGraph, "AddToRuntimeMetaInfoClassList", listExpr ) );
      }
    }

    /// <summary>
    /// An instance override forwarding to the static AddToRuntimeMetaInfoClassList, giving virtual
    /// dispatch over a static method.
    /// </summary>
    internal void GenAddToRuntimeInfoClassListWrapper()
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();

      if ( options.GeneratedCodeAttribute )
      {
        mtdGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      // interface
      clsGraph.Members.Add( mtdGraph );

      // name
      mtdGraph.Name = "AddToRuntimeMetaInfoClassListWrapper";

      // access specifier
      mtdGraph.Attributes = MemberAttributes.Public
      | MemberAttributes.Override;

      mtdGraph.Comments.Add(
        new CodeCommentStatement( "<summary>Internal API</summary>", true ) );

      // add the 'List list' param
      CodeParameterDeclarationExpression p =
        new CodeParameterDeclarationExpression( typeof( List<string> ), "list" );

      mtdGraph.Parameters.Add( p );
      CodeExpression listExpr = new CodeArgumentReferenceExpression( "list" );

      mtdGraph.Statements.Add(
        new CodeMethodInvokeExpression( clsTypeRefExprGraph, "AddToRuntimeMetaInfoClassList", listExpr ) );
    }

    /// <summary>
    /// Emits an override that returns true; it is only generated on the topmost generated proxy,
    /// and derived proxies inherit it.
    /// </summary>
    internal void GenIsClassGeneratedImpl()
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();

      if ( options.GeneratedCodeAttribute )
      {
        mtdGraph.CustomAttributes.Add( generatedCodeAttrDecl );
      }

      // interface
      clsGraph.Members.Add( mtdGraph );

      // name
      mtdGraph.Name = "IsClassGeneratedImpl";

      // access specifier
      mtdGraph.Attributes = MemberAttributes.Public
      | MemberAttributes.Override;

      // return type
      mtdGraph.ReturnType = new CodeTypeReference( typeof( bool ) );

      mtdGraph.Comments.Add( new CodeCommentStatement( "<summary>Internal API</summary>", true ) );
      mtdGraph.Statements.Add(
        new CodeMethodReturnStatement( new CodePrimitiveExpression( true ) ) );
    }
    #endregion

    #region local utils
    /// <summary>
    /// Builds an escape-call command string: "Proc" with 3 parameters gives "{ call Proc(?, ?,
    /// ?)}", and with 0 or fewer parameters no parentheses are added, giving "{ call Proc}".
    /// </summary>
    internal static string GetStoredProcCall( string name, int parCount )
    {
      StringBuilder sbuild = new StringBuilder( "{ call " );

      sbuild.Append( name );

      if ( parCount > 0 )
      {
        sbuild.Append( '(' );
        sbuild.Append( '?' );

        // The first marker is written before the loop, so the loop adds parCount - 1 more, each
        // preceded by a comma.
        for ( int i = 1; i < parCount; ++i )
        {
          sbuild.Append( ", ?" );
        }

        sbuild.Append( ')' );
      }

      sbuild.Append( '}' );

      return sbuild.ToString();
    }

    /// <summary>
    /// Turns a server name into a client identifier according to nameKind. With appNsp "App": class
    /// "Sample.Person" becomes "App.Sample.Person", class "%Lib.Foo" becomes "SysLib.Foo", property
    /// "%Concurrency" becomes "_Concurrency", and method "a.b" becomes "a_b".
    /// </summary>
    internal static string GetClientName( string appNsp, string srvName, ClientNameKind nameKind )
    {
      if ( appNsp == null )
      {
        // A null application namespace counts as empty, so no prefix or separating dot is written.
        appNsp = "";
      }

      // CLIENT_CLASS_NAME can never be "Id"
      if ( srvName == "Id" )
      {
        // Any name equal to "Id" becomes "_Id", whatever the kind.
        return "_Id";
      }

      if ( nameKind == ClientNameKind.CLIENT_CLASS_NAME )
      {
        // Known system classes have fixed client names, returned without any namespace prefix.
        string res = GetClientTypeNameSpecial( srvName );
        if ( res != null )
        {
          return res;
        }
      }

      StringBuilder sbuild = new StringBuilder( srvName.Length + 10 );
      int i = 0;

      // prepend loss-less app namespace
      if ( srvName != null && srvName.Length > 0 && srvName[ 0 ] != '%' )
      {
        // Only class and namespace names get the application namespace prefix, and only when the
        // server name is non-empty and does not start with %.
        if ( nameKind == ClientNameKind.CLIENT_CLASS_NAME ||
          nameKind == ClientNameKind.CLIENT_NAMESPACE_NAME )
        {
          sbuild.Append( appNsp );

          if ( appNsp != "" )
          {
            sbuild.Append( '.' );
          }
        }
      }

      // replace leading % with Sys
      if ( i < srvName.Length && srvName[ i ] == '%' )
      {
        // A leading % becomes "Sys" for class, short class and namespace names, and an underscore
        // for other kinds; i then skips that character.
        if ( ( nameKind == ClientNameKind.CLIENT_CLASS_NAME ||
             nameKind == ClientNameKind.CLIENT_SHORT_CLASS_NAME ||
             nameKind == ClientNameKind.CLIENT_NAMESPACE_NAME ) )
        {
          sbuild.Append( "Sys" );
        }
        else
        {
          sbuild.Append( '_' );
        }

        ++i;
      }

      for ( ; i < srvName.Length; ++i )
      {
        // Dots are kept for class and namespace names so they form namespaces, but become
        // underscores elsewhere; any later % also becomes an underscore.
        if ( srvName[ i ] == '.' &&
          nameKind != ClientNameKind.CLIENT_CLASS_NAME &&
          nameKind != ClientNameKind.CLIENT_NAMESPACE_NAME )
        {
          sbuild.Append( '_' );
        }
        else if ( srvName[ i ] == '%' )
        {
          sbuild.Append( '_' );
        }
        else
        {
          sbuild.Append( srvName[ i ] );
        }
      }

      return sbuild.ToString();
    }

    /// <summary>
    /// Resolves the client type of a property, argument or return value. An explicit client type
    /// name wins; non-object type ids go through TypeGraphTable; object types are resolved by their
    /// object kind and element type.
    /// </summary>
    CodeTypeReference GetTypeGraph( GenElemDef elem )
    {
      if ( elem.TypeClientName != null )
      {
        // The namespace is still derived from the server type name, so only the short name is
        // overridden.
        string ns = GetClientNamespace( options.AppNamespace, elem.Type );
        return new CodeTypeReference( ns + "." + elem.TypeClientName );
      }

      string type = elem.Type;
      ClientTypeId typeId = elem.TypeId;
      ClientObjTypeId objTypeId = elem.ObjTypeId;
      ClientTypeId colnTypeId = elem.ColnElemTypeId;

      // Any primitive type id resolves through the table; only tObject falls through to the object
      // and collection rules below.
      if ( typeId != ClientTypeId.tObject )
      {
        // The table is indexed by the enum's numeric value, so its entries must follow
        // ClientTypeId's declaration order; two slots hold null.
        return TypeGraphTable[ ( int )typeId ];
      }

      if ( objTypeId == ClientObjTypeId.tUnknown )
      {
        // A plain object reference is resolved from its server class name, either to a runtime
        // type or to another generated proxy.
        return GetTypeGraph( type );
      }

      // complex types
      if ( objTypeId == ClientObjTypeId.tListOfDT )
      {
        // Lists of data types map by element type id; an element type without its own list type
        // falls back to the string list.
        switch ( colnTypeId )
        {
          case ClientTypeId.tInt:
            return IRISListOfIntegersGraph;
          case ClientTypeId.tDouble:
            return IRISListOfDoublesGraph;
          case ClientTypeId.tBinary:
            return IRISListOfBinariesGraph;
          case ClientTypeId.tString:
            return IRISListOfStringsGraph;
          case ClientTypeId.tTime:
            return IRISListOfTimesGraph;
          case ClientTypeId.tDate:
            return IRISListOfDatesGraph;
          case ClientTypeId.tMVDate:
            return IRISListOfMVDatesGraph;
          case ClientTypeId.tTimeStamp:
            return IRISListOfTDateTimesGraph;
          case ClientTypeId.tBool:
            return IRISListOfBooleansGraph;
          case ClientTypeId.tCurrency:
            return IRISListOfCurrencyGraph;
          case ClientTypeId.tDecimal:
            return IRISListOfDecimalsGraph;
          case ClientTypeId.tList:
            return IRISListOfSysListsGraph;
          default:
            return IRISListOfStringsGraph;
        }
      }

      if ( objTypeId == ClientObjTypeId.tListOfObj )
      {
        // The library list-of-objects class has its own runtime type, checked by exact server name
        // before any element-type handling.
        if ( type == "%Library.ListOfObjects" )
        {
          return IRISLibListOfObjectsGraph;
        }
        else if ( elem.ColnElemType != "%Library.RegisteredObject" )
        {
          CodeTypeReference ctr;

          if ( elem.ColnElemTypeClientName != null )
          {
            string ns = GetClientNamespace( options.AppNamespace, elem.ColnElemType );
            ctr = new CodeTypeReference( ns + "." + elem.ColnElemTypeClientName );
          }
          else
          {
            ctr = GetTypeGraph( elem.ColnElemType );
          }

          // A specific element type yields the generic list type with the element proxy as its
          // type argument, for example IRISListOfObjects<App.Sample.Person>.
          return new CodeTypeReference( typeof( IRISListOfObjects ).ToString(), ctr );
        }
        else
        {
          // Elements typed as %Library.RegisteredObject give the non-generic list type.
          return IRISListOfObjectsGraph;
        }
      }

      if ( objTypeId == ClientObjTypeId.tArrayOfDT )
      {
        // Arrays of data types follow the same element mapping as lists, also falling back to
        // strings.
        switch ( colnTypeId )
        {
          case ClientTypeId.tInt:
            return IRISArrayOfIntegersGraph;
          case ClientTypeId.tDouble:
            return IRISArrayOfDoublesGraph;
          case ClientTypeId.tBinary:
            return IRISArrayOfBinariesGraph;
          case ClientTypeId.tString:
            return IRISArrayOfStringsGraph;
          case ClientTypeId.tTime:
            return IRISArrayOfTimesGraph;
          case ClientTypeId.tDate:
            return IRISArrayOfDatesGraph;
          case ClientTypeId.tMVDate:
            return IRISArrayOfMVDatesGraph;
          case ClientTypeId.tTimeStamp:
            return IRISArrayOfTDateTimesGraph;
          case ClientTypeId.tBool:
            return IRISArrayOfBooleansGraph;
          case ClientTypeId.tCurrency:
            return IRISArrayOfCurrencyGraph;
          case ClientTypeId.tDecimal:
            return IRISArrayOfDecimalsGraph;
          case ClientTypeId.tList:
            return IRISArrayOfSysListsGraph;
          default:
            return IRISArrayOfStringsGraph;
        }
      }

      if ( objTypeId == ClientObjTypeId.tArrayOfObj )
      {
        // Arrays of objects follow the list rules: the library class by exact name, a generic type
        // for specific elements, and the non-generic type otherwise.
        if ( type == "%Library.ArrayOfObjects" )
        {
          return IRISLibArrayOfObjectsGraph;
        }
        else if ( elem.ColnElemType != "%Library.RegisteredObject" )
        {
          CodeTypeReference ctr;

          if ( elem.ColnElemTypeClientName != null )
          {
            string ns = GetClientNamespace( options.AppNamespace, elem.ColnElemType );
            ctr = new CodeTypeReference( ns + "." + elem.ColnElemTypeClientName );
          }
          else
          {
            ctr = GetTypeGraph( elem.ColnElemType );
          }

          return new CodeTypeReference( typeof( IRISArrayOfObjects ).ToString(), ctr );
        }
        else
        {
          return IRISArrayOfObjectsGraph;
        }
      }

      if ( objTypeId == ClientObjTypeId.tRelationship )
      {
        return IRISRelationshipObjectGraph;
      }

      if ( objTypeId == ClientObjTypeId.tCharStream )
      {
        // Streams stored in files are told apart by comparing with the file stream's server class
        // name; other character streams get the general stream type.
        if ( type == IRISFileCharacterStream.ServerClassName )
        {
          return IRISFileCharacterStreamGraph;
        }
        else
        {
          return IRISCharacterStreamGraph;
        }
      }

      if ( objTypeId == ClientObjTypeId.tBinStream )
      {
        if ( type == IRISFileBinaryStream.ServerClassName )
        {
          return IRISFileBinaryStreamGraph;
        }
        else
        {
          return IRISBinaryStreamGraph;
        }
      }

      // Any object kind not handled above reaches this throw.
      throw new IRISObjException( "internal error" );
    }

    /// <summary>
    /// Creates a runtime instance for a known server system class name and returns null for any
    /// other name, including generated proxy classes.
    /// </summary>
    internal static IIRISObject CreateClientObjectSpecial( string srvTypeName )
    {
      if ( srvTypeName == "%Library.Persistent" )
      {
        return new IRISPersistent();
      }

      if ( srvTypeName == "%Library.SerialObject" )
      {
        return new IRISSerialObject();
      }

      if ( srvTypeName == "%Library.RegisteredObject" ||
          srvTypeName == "%Library.ObjectHandle" )
      {
        return new IRISObject();
      }

      if ( srvTypeName == "%Collection.ListOfDT" ||
        srvTypeName == "%Collection.MV.ListOfDT" )
      {
        // Both collection list-of-datatypes variants map to the string list, matching the type
        // mapping in GetTypeGraph.
        return new IRISListOfStrings();
      }

      if ( srvTypeName == "%Library.ListOfDataTypes" )
      {
        return new IRISListOfDataTypes();
      }

      if ( srvTypeName == "%Collection.ListOfObj" ||
          srvTypeName == "%Collection.MV.ListOfObj" )
      {
        return new IRISListOfObjects();
      }

      if ( srvTypeName == "%Library.ListOfObjects" )
      {
        return new IRISLibListOfObjects();
      }

      if ( srvTypeName == "%Collection.ArrayOfDT" ||
        srvTypeName == "%Collection.MV.ArrayOfDT" )
      {
        return new IRISArrayOfStrings();
      }

      if ( srvTypeName == "%Library.ArrayOfDataTypes" )
      {
        return new IRISArrayOfDataTypes();
      }

      if ( srvTypeName == "%Collection.ArrayOfObj" ||
        srvTypeName == "%Collection.MV.ArrayOfObj" )
      {
        return new IRISArrayOfObjects();
      }

      if ( srvTypeName == "%Library.ArrayOfObjects" )
      {
        return new IRISLibArrayOfObjects();
      }

      if ( srvTypeName == "%Library.RelationshipObject" )
      {
        return new IRISRelationshipObject();
      }

      if ( srvTypeName == "%Library.GlobalCharacterStream" ||
        srvTypeName == "%Stream.GlobalCharacter" )
      {
        return new IRISCharacterStream();
      }

      if ( srvTypeName == "%Library.GlobalBinaryStream" ||
        srvTypeName == "%Stream.GlobalBinary" )
      {
        return new IRISBinaryStream();
      }

      if ( srvTypeName == "%Library.FileCharacterStream" )
      {
        return new IRISFileCharacterStream();
      }

      if ( srvTypeName == "%Library.FileBinaryStream" )
      {
        return new IRISFileBinaryStream();
      }

      return null;
    }

    /// <summary>
    /// Returns the fixed client class name for a known system class and null otherwise;
    /// GetClientName uses it for class names, so "%Library.Persistent" becomes "CachePersistent"
    /// with no namespace prefix.
    /// </summary>
    internal static string GetClientTypeNameSpecial( string srvTypeName )
    {
      if ( srvTypeName == "%Library.Persistent" )
      {
        return "CachePersistent";
      }

      if ( srvTypeName == "%Library.SerialObject" )
      {
        return "CacheSerialObject";
      }

      if ( srvTypeName == "%Library.RegisteredObject" ||
          srvTypeName == "%Library.ObjectHandle" )
      {
        return "CacheObject";
      }

      if ( srvTypeName == "%Collection.ListOfDT" ||
        srvTypeName == "%Collection.MV.ListOfDT" )
      {
        return "CacheListOfStrings";
      }

      if ( srvTypeName == "%Library.ListOfDataTypes" )
      {
        return "CacheListOfDataTypes";
      }

      if ( srvTypeName == "%Collection.ListOfObj" ||
          srvTypeName == "%Collection.MV.ListOfObj" )
      {
        return "CacheListOfObjects";
      }

      if ( srvTypeName == "%Library.ListOfObjects" )
      {
        return "CacheLibListOfObjects";
      }

      if ( srvTypeName == "%Collection.ArrayOfDT" ||
        srvTypeName == "%Collection.MV.ArrayOfDT" )
      {
        return "CacheArrayOfStrings";
      }

      if ( srvTypeName == "%Library.ArrayOfDataTypes" )
      {
        return "CacheArrayOfDataTypes";
      }

      if ( srvTypeName == "%Collection.ArrayOfObj" ||
        srvTypeName == "%Collection.MV.ArrayOfObj" )
      {
        return "CacheArrayOfObjects";
      }

      if ( srvTypeName == "%Library.ArrayOfObjects" )
      {
        return "CacheLibArrayOfObjects";
      }

      if ( srvTypeName == "%Library.RelationshipObject" )
      {
        return "CacheRelationshipObject";
      }

      if ( srvTypeName == "%Library.GlobalCharacterStream" ||
        srvTypeName == "%Stream.GlobalCharacter" )
      {
        return "CacheCharacterStream";
      }

      if ( srvTypeName == "%Library.GlobalBinaryStream" ||
        srvTypeName == "%Stream.GlobalBinary" )
      {
        return "CacheBinaryStream";
      }

      if ( srvTypeName == "%Library.FileCharacterStream" )
      {
        return "CacheFileCharacterStream";
      }

      if ( srvTypeName == "%Library.FileBinaryStream" )
      {
        return "CacheFileBinaryStream";
      }

      return null;
    }

    /// <summary>
    /// Resolves a server class name to a type reference when the caller does not need the
    /// generated-base flag.
    /// </summary>
    CodeTypeReference GetTypeGraph( string type )
    {
      bool isBaseClassGenerated;
      return GetTypeGraph( type, out isBaseClassGenerated );
    }

    /// <summary>
    /// Known system classes map to fixed runtime types and set the flag to false; any other name is
    /// assumed to be a generated proxy, named by GetClientName with class rules, and sets the flag
    /// to true.
    /// </summary>
    CodeTypeReference GetTypeGraph( string type, out bool isBaseClassGenerated )
    {
      isBaseClassGenerated = false;

      if ( type == "%Library.Persistent" )
      {
        return PersistentTypeGraph;
      }

      if ( type == "%Library.SerialObject" )
      {
        return SerialObjectTypeGraph;
      }

      if ( type == "%Library.RegisteredObject" ||
          type == "%Library.ObjectHandle" )
      {
        return IRISObjectTypeGraph;
      }

      if ( type == "%Library.IStruct" )
      {
        // IStruct is resolved here but has no entry in the special name or instance tables.
        return IRISIStructTypeGraph;
      }

      if ( type == "%Collection.ListOfDT" ||
        type == "%Collection.MV.ListOfDT" )
      {
        return IRISListOfStringsGraph;
      }

      if ( type == "%Library.ListOfDataTypes" )
      {
        return IRISListOfDataTypesGraph;
      }

      if ( type == "%Collection.ListOfObj" ||
          type == "%Collection.MV.ListOfObj" )
      {
        return IRISListOfObjectsGraph;
      }

      if ( type == "%Library.ListOfObjects" )
      {
        return IRISLibListOfObjectsGraph;
      }

      if ( type == "%Collection.ArrayOfDT" ||
        type == "%Collection.MV.ArrayOfDT" )
      {
        return IRISArrayOfStringsGraph;
      }

      if ( type == "%Library.ArrayOfDataTypes" )
      {
        return IRISArrayOfDataTypesGraph;
      }

      if ( type == "%Collection.ArrayOfObj" ||
        type == "%Collection.MV.ArrayOfObj" )
      {
        return IRISArrayOfObjectsGraph;
      }

      if ( type == "%Library.ArrayOfObjects" )
      {
        return IRISLibArrayOfObjectsGraph;
      }

      if ( type == "%Library.RelationshipObject" )
      {
        return IRISRelationshipObjectGraph;
      }

      if ( type == "%Library.GlobalCharacterStream" ||
        type == "%Stream.GlobalCharacter" )
      {
        return IRISCharacterStreamGraph;
      }

      if ( type == "%Library.GlobalBinaryStream" ||
        type == "%Stream.GlobalBinary" )
      {
        return IRISBinaryStreamGraph;
      }

      if ( type == "%Library.FileCharacterStream" )
      {
        return IRISFileCharacterStreamGraph;
      }

      if ( type == "%Library.FileBinaryStream" )
      {
        return IRISFileBinaryStreamGraph;
      }

      if ( type == "%Stream.Object" ||
        type == "%Library.Stream" )
      {
        // Abstract stream classes resolve to the IIRISObject interface rather than a concrete
        // stream type.
        return IIRISObjectGraph;
      }

      isBaseClassGenerated = true;
      // For "Sample.Base" with AppNamespace "App" the reference is "App.Sample.Base".
      return new CodeTypeReference(
        GetClientName( options.AppNamespace, type, ClientNameKind.CLIENT_CLASS_NAME ) );
    }

    /// <summary>
    /// Generated code calls Monitor.Enter on the connection expression, which is either
    /// this.Connection or the conn parameter.
    /// </summary>
    void GenEnterCriticalSection( CodeStatementCollection code,
      CodeExpression obj )
    {
      code.Add(
          new CodeMethodInvokeExpression( IRISMonitorTypeRefExprGraph, "Enter", obj ) );
    }

    void GenExitCriticalSection( CodeStatementCollection code,
      CodeExpression obj )
    {
      code.Add(
          new CodeMethodInvokeExpression( IRISMonitorTypeRefExprGraph, "Exit", obj ) );
    }

    /// <summary>
    /// The check is emitted as a call on this, so it only fits instance members.
    /// </summary>
    void GenIsConnectedCheck( CodeStatementCollection code )
    {
      // 'AssertIsConnected()' call
      code.Add(
        new CodeMethodInvokeExpression(
          new CodeThisReferenceExpression(), "AssertIsConnected" ) );
    }

    /// <summary>
    /// Assembly.GetExecutingAssembly in the generated code returns the assembly that the generated
    /// proxy is compiled into, which is what the connection receives.
    /// </summary>
    void GenAssemblyAssignment( CodeStatementCollection code, CodeExpression conn )
    {
      // 'conn.GeneratedAssembly = Assembly.GetExecutingAssembly()' statement
      CodeExpression IRISAssemblyRef = new CodePropertyReferenceExpression( conn, "GeneratedAssembly" );
      CodeExpression IRISAssemblyInit = new CodeMethodInvokeExpression(
        IRISAssemblyTypeRefExprGraph, "GetExecutingAssembly" );
      code.Add( new CodeAssignStatement( IRISAssemblyRef, IRISAssemblyInit ) );
    }

    /// <summary>
    /// Declares the local that later statements reach through a variable reference named
    /// "mtdSignature".
    /// </summary>
    void GenMtdSignatureDecl( CodeStatementCollection code, CodeExpression conn )
    {
      // 'IRISMethodSignature mtdSignature = conn.GetMtdSignature()' statement
      CodeMethodInvokeExpression method =
        new CodeMethodInvokeExpression( conn, "GetMtdSignature" );
      CodeVariableDeclarationStatement mtdSignatureDecl =
        new CodeVariableDeclarationStatement( typeof( IRISMethodSignature ), "mtdSignature", method );
      code.Add( mtdSignatureDecl );
    }

    /// <summary>
    /// Emits one of four Add overloads on the signature: objects pass value, connection, type and
    /// byRef; status and list values pass value, connection and byRef; dates pass value, type id
    /// and byRef; all other types pass value and byRef.
    /// </summary>
    void GenAddArg( ClientTypeId typeId, CodeStatementCollection code,
      CodeExpression mtdSignature, CodeExpression arg, CodeExpression conn,
      CodeTypeReference argTypeGraph, bool byRef )
    {
      if ( typeId == ClientTypeId.tObject )
      {
        CodeExpression ta;

        if ( argTypeGraph != null )
        {
          ta = new CodeTypeOfExpression( argTypeGraph );
        }
        else
        {
          // Without a type reference, as for property setters, a null literal goes into the type
          // slot.
          ta = new CodePrimitiveExpression();
        }

        CodeExpression[] args = new CodeExpression[]
          {
            arg,
            conn,
            ta,
            new CodePrimitiveExpression( byRef )
          };

        CodeMethodInvokeExpression method =
          new CodeMethodInvokeExpression( mtdSignature, "Add", args );

        code.Add( method );
      }
      else if ( typeId == ClientTypeId.tStatus ||
        typeId == ClientTypeId.tList )
      {
        // Status and list arguments need the connection but no type.
        CodeExpression[] args = new CodeExpression[]
          {
            arg,
            conn,
            new CodePrimitiveExpression( byRef )
          };

        CodeMethodInvokeExpression method =
          new CodeMethodInvokeExpression( mtdSignature, "Add", args );

        code.Add( method );
      }
      else if ( typeId == ClientTypeId.tDate ||
        typeId == ClientTypeId.tMVDate )
      {
        // Date and MV date share client types, so the type id is passed to tell them apart.
        CodeExpression[] args = new CodeExpression[]
          {
            arg,
            GetClientTypeIdExpr( typeId ),
            new CodePrimitiveExpression( byRef )
          };

        CodeMethodInvokeExpression method =
          new CodeMethodInvokeExpression( mtdSignature, "Add", args );

        code.Add( method );
      }
      else
      {
        // The remaining primitive types are distinguished by their C# overload alone.
        CodeExpression[] args = new CodeExpression[]
          {
            arg,
            new CodePrimitiveExpression( byRef )
          };

        CodeMethodInvokeExpression method =
          new CodeMethodInvokeExpression( mtdSignature, "Add", args );

        code.Add( method );
      }
    }

    /// <summary>
    /// Clearing the signature in finally lets the connection reuse it after each call.
    /// </summary>
    void GenClear( CodeStatementCollection code, CodeExpression mtdSignature )
    {
      CodeMethodInvokeExpression method =
        new CodeMethodInvokeExpression( mtdSignature, "Clear" );

      code.Add( method );
    }

    /// <summary>
    /// PostProcessing is called on the same connection expression that was locked.
    /// </summary>
    void GenPostProcessing( CodeStatementCollection code, CodeExpression connGraph )
    {
      // conn.PostProcessing();
      CodeMethodInvokeExpression invokeExpr =
        new CodeMethodInvokeExpression( connGraph, "PostProcessing" );

      code.Add( invokeExpr );
    }

    void GenRunClassMethod( CodeStatementCollection code, CodeExpression conn,
      CodeExpression clsName, string mtdName, CodeExpression mtdSignature )
    {
      // The call goes through the class type reference, so RunClassMethodS resolves as a static
      // member inherited from the runtime base.
      CodeMethodInvokeExpression method =
        new CodeMethodInvokeExpression( clsTypeRefExprGraph, "RunClassMethodS",
          conn, clsName, new CodePrimitiveExpression( mtdName ), mtdSignature );

      code.Add( method );
    }

    void GenRunMethod( CodeStatementCollection code, string mtdName,
      CodeExpression mtdSignature )
    {
      CodeMethodInvokeExpression method =
        new CodeMethodInvokeExpression( new CodeThisReferenceExpression(), "RunMethodS",
          new CodePrimitiveExpression( mtdName ), mtdSignature );

      code.Add( method );
    }

    /// <summary>
    /// Without runtime update SetPropertyS also receives the cache index, jj and modFlag; with
    /// runtime update only the name and signature are passed.
    /// </summary>
    void GenSetProperty( CodeStatementCollection code,
      string name, int ii, int jj, int modFlag, CodeExpression mtdSignature )
    {
      if ( !options.UseRuntimeUpdate )
      {
        CodeExpression[] args = new CodeExpression[]
        {
          new CodePrimitiveExpression( name ),
          mtdSignature,
          new CodePrimitiveExpression( ii ),
          new CodePrimitiveExpression( jj ),
          new CodePrimitiveExpression( modFlag )
        };

        CodeMethodInvokeExpression method =
          new CodeMethodInvokeExpression( new CodeThisReferenceExpression(), "SetPropertyS", args );

        code.Add( method );
      }
      else
      {
        CodeExpression[] args = new CodeExpression[]
        {
          new CodePrimitiveExpression( name ),
          mtdSignature
        };

        CodeMethodInvokeExpression method =
          new CodeMethodInvokeExpression( new CodeThisReferenceExpression(), "SetPropertyS", args );

        code.Add( method );
      }
    }

    /// <summary>
    /// Every member sets a return type, void included: data-type collections pass their object kind
    /// and element type id, other objects pass typeof their client type, and primitives pass their
    /// type id.
    /// </summary>
    void GenSetReturnValue( CodeStatementCollection code, CodeExpression mtdSignature, CodeExpression conn, GenElemDef elem )
    {
      CodeExpression[] args;

      if ( elem.TypeId == ClientTypeId.tObject &&
        ( elem.ObjTypeId == ClientObjTypeId.tListOfDT ||
        elem.ObjTypeId == ClientObjTypeId.tArrayOfDT ) )
      {
        args = new CodeExpression[ 3 ];
        args[ 0 ] = conn;
        args[ 1 ] = GetClientObjTypeIdExpr( elem.ObjTypeId );
        args[ 2 ] = GetClientTypeIdExpr( elem.ColnElemTypeId );
      }
      else if ( elem.TypeId == ClientTypeId.tObject )
      {
        // The typeof target uses the same resolution as the declared type, so the runtime value
        // can be cast to it later.
        CodeTypeReference ctr = GetTypeGraph( elem );

        args = new CodeExpression[ 2 ];
        args[ 0 ] = conn;
        args[ 1 ] = new CodeTypeOfExpression( ctr );
      }
      else
      {
        args = new CodeExpression[ 2 ];
        args[ 0 ] = conn;
        args[ 1 ] = GetClientTypeIdExpr( elem.TypeId );
      }

      CodeMethodInvokeExpression method =
        new CodeMethodInvokeExpression( mtdSignature, "SetReturnType", args );
      code.Add( method );
    }

    /// <summary>
    /// Without runtime update GetPropertyS receives the name, cache index and jj before the
    /// signature; with runtime update only the name and signature.
    /// </summary>
    void GenGetProperty( CodeStatementCollection code,
      string name, int ii, int jj, CodeExpression mtdSignature )
    {
      if ( !options.UseRuntimeUpdate )
      {
        CodeExpression[] args = new CodeExpression[]
        {
          new CodePrimitiveExpression( name ),
          new CodePrimitiveExpression( ii ),
          new CodePrimitiveExpression( jj ),
          mtdSignature
        };

        CodeMethodInvokeExpression method =
          new CodeMethodInvokeExpression( new CodeThisReferenceExpression(), "GetPropertyS", args );

        code.Add( method );
      }
      else
      {
        CodeExpression[] args = new CodeExpression[]
        {
          new CodePrimitiveExpression( name ),
          mtdSignature
        };

        CodeMethodInvokeExpression method =
          new CodeMethodInvokeExpression( new CodeThisReferenceExpression(), "GetPropertyS", args );

        code.Add( method );
      }
    }

    /// <summary>
    /// The return value wrapper is cast to the type found in RetValTypeGraphTable for the element's
    /// type id, and its Value is returned, with an extra cast for object types.
    /// </summary>
    void GenMtdSignatureReturn( CodeStatementCollection code, CodeExpression mtdSignature,
      GenElemDef elemDef, CodeTypeReference retTypeRef )
    {
      // unbox the ret val
      //  return ( ( IRISObjReturnValue )mtdSignature.ReturnValue ).Value;
      CodeCastExpression castExpr =
        new CodeCastExpression( RetValTypeGraphTable[ ( int )elemDef.TypeId ],
          new CodePropertyReferenceExpression( mtdSignature, "ReturnValue" ) );

      string retPropName = "Value";
      CodeExpression retExpr = new CodePropertyReferenceExpression( castExpr, retPropName );
      code.Add( new CodeMethodReturnStatement( GetMtdCastArg( code, retExpr, elemDef, retTypeRef ) ) );
    }

    /// <summary>
    /// Only object values are cast to the declared client type; primitive Value properties are
    /// returned as they are.
    /// </summary>
    CodeExpression GetMtdCastArg( CodeStatementCollection code, CodeExpression val, GenElemDef elemDef, CodeTypeReference retTypeRef )
    {
      if ( elemDef.TypeId == ClientTypeId.tObject )
      {
        val = new CodeCastExpression( retTypeRef, val );
      }

      return val;
    }

    /// <summary>
    /// Reads argument slot ii back out of the signature, cast to the wrapper type for its type id
    /// from ArgTypeGraphTable.
    /// </summary>
    CodeExpression GetMtdSignatureArg( CodeExpression mtdSignature,
      int ii, ClientTypeId typeId )
    {
      CodeIndexerExpression indexer = new CodeIndexerExpression(
        new CodePropertyReferenceExpression( mtdSignature, "Arguments" ),
          new CodePrimitiveExpression( ii ) );
      CodeCastExpression castExpr =
        new CodeCastExpression( ArgTypeGraphTable[ ( int )typeId ], indexer );

      string argPropName = "Value";
      return new CodePropertyReferenceExpression( castExpr, argPropName );
    }
    #endregion

    #region data
    /// <summary>
    /// Graphs set while building the current class; they are overwritten by each BuildCodeDOMGraph
    /// call and read by the generators that run later in that same build.
    /// </summary>
    CodeNamespace nspGraph;
    CodeTypeDeclaration clsGraph;
    /// <summary>
    /// Set only in BuildClassGraph and used where runtime helpers call the base proxy.
    /// </summary>
    CodeTypeReferenceExpression baseClassGraph;
    CodeTypeReference clsTypeRefGraph;
    CodeTypeReferenceExpression clsTypeRefExprGraph;
    /// <summary>
    /// Refers to the ServerClassName constant and is set by GenClassNameField, which therefore runs
    /// first.
    /// </summary>
    CodeFieldReferenceExpression srvClassNameExprGraph;
    /// <summary>
    /// Set only in non-runtime mode, and used only by the static constructor in that mode.
    /// </summary>
    CodeFieldReferenceExpression propertyDictExprGraph;
    /// <summary>
    /// The checksum graphs below are set only in runtime-update mode and are read only by
    /// runtime-mode code.
    /// </summary>
    CodeFieldReferenceExpression checksumClassExprGraph;
    CodeFieldReferenceExpression checksumMethodDictExprGraph;
    CodeFieldReferenceExpression checksumQueryDictExprGraph;
    CodeFieldReferenceExpression propertyInfoColnExprGraph;
    CodeFieldReferenceExpression allPropertiesInfoColnExprGraph;
    /// <summary>
    /// Null unless the GeneratedCodeAttribute option is on.
    /// </summary>
    CodeAttributeDeclaration generatedCodeAttrDecl;

    /// <summary>
    /// Shared, read-only type references reused across every generated class.
    /// </summary>
    static readonly CodeTypeReference PersistentTypeGraph =
      new CodeTypeReference( typeof( IRISPersistent ) );
    static readonly CodeTypeReference SerialObjectTypeGraph =
      new CodeTypeReference( typeof( IRISSerialObject ) );
    static readonly CodeTypeReference IRISObjectTypeGraph =
      new CodeTypeReference( typeof( IRISObject ) );
    static readonly CodeTypeReference IRISIStructTypeGraph =
      new CodeTypeReference( typeof( IRISIStruct ) );
    static readonly CodeTypeReference IRISCommandTypeGraph =
      new CodeTypeReference( typeof( IRISCommand ) );
    static readonly CodeTypeReference IRISListOfIntegersGraph =
      new CodeTypeReference( typeof( IRISListOfIntegers ) );
    static readonly CodeTypeReference IRISListOfDoublesGraph =
      new CodeTypeReference( typeof( IRISListOfDoubles ) );
    static readonly CodeTypeReference IRISListOfBinariesGraph =
      new CodeTypeReference( typeof( IRISListOfBinaries ) );
    static readonly CodeTypeReference IRISListOfStringsGraph =
      new CodeTypeReference( typeof( IRISListOfStrings ) );
    static readonly CodeTypeReference IRISListOfTimesGraph =
      new CodeTypeReference( typeof( IRISListOfTimes ) );
    static readonly CodeTypeReference IRISListOfDatesGraph =
      new CodeTypeReference( typeof( IRISListOfDates ) );
    static readonly CodeTypeReference IRISListOfMVDatesGraph =
      new CodeTypeReference( typeof( IRISListOfMVDates ) );
    static readonly CodeTypeReference IRISListOfTDateTimesGraph =
      new CodeTypeReference( typeof( IRISListOfDateTimes ) );
    static readonly CodeTypeReference IRISListOfBooleansGraph =
      new CodeTypeReference( typeof( IRISListOfBooleans ) );
    static readonly CodeTypeReference IRISListOfCurrencyGraph =
      new CodeTypeReference( typeof( IRISListOfCurrency ) );
    static readonly CodeTypeReference IRISListOfDecimalsGraph =
      new CodeTypeReference( typeof( IRISListOfDecimals ) );
    static readonly CodeTypeReference IRISListOfSysListsGraph =
      new CodeTypeReference( typeof( IRISListOfSysLists ) );
    static readonly CodeTypeReference IRISListOfDataTypesGraph =
      new CodeTypeReference( typeof( IRISListOfDataTypes ) );
    static readonly CodeTypeReference IRISListOfObjectsGraph =
      new CodeTypeReference( typeof( IRISListOfObjects ) );
    static readonly CodeTypeReference IRISLibListOfObjectsGraph =
      new CodeTypeReference( typeof( IRISLibListOfObjects ) );
    static readonly CodeTypeReference IRISArrayOfIntegersGraph =
      new CodeTypeReference( typeof( IRISArrayOfIntegers ) );
    static readonly CodeTypeReference IRISArrayOfDoublesGraph =
      new CodeTypeReference( typeof( IRISArrayOfDoubles ) );
    static readonly CodeTypeReference IRISArrayOfBinariesGraph =
      new CodeTypeReference( typeof( IRISArrayOfBinaries ) );
    static readonly CodeTypeReference IRISArrayOfStringsGraph =
      new CodeTypeReference( typeof( IRISArrayOfStrings ) );
    static readonly CodeTypeReference IRISArrayOfTimesGraph =
      new CodeTypeReference( typeof( IRISArrayOfTimes ) );
    static readonly CodeTypeReference IRISArrayOfDatesGraph =
      new CodeTypeReference( typeof( IRISArrayOfDates ) );
    static readonly CodeTypeReference IRISArrayOfMVDatesGraph =
      new CodeTypeReference( typeof( IRISArrayOfMVDates ) );
    static readonly CodeTypeReference IRISArrayOfTDateTimesGraph =
      new CodeTypeReference( typeof( IRISArrayOfDateTimes ) );
    static readonly CodeTypeReference IRISArrayOfBooleansGraph =
      new CodeTypeReference( typeof( IRISArrayOfBooleans ) );
    static readonly CodeTypeReference IRISArrayOfCurrencyGraph =
      new CodeTypeReference( typeof( IRISArrayOfCurrency ) );
    static readonly CodeTypeReference IRISArrayOfDecimalsGraph =
      new CodeTypeReference( typeof( IRISArrayOfDecimals ) );
    static readonly CodeTypeReference IRISArrayOfSysListsGraph =
      new CodeTypeReference( typeof( IRISArrayOfSysLists ) );
    static readonly CodeTypeReference IRISArrayOfDataTypesGraph =
      new CodeTypeReference( typeof( IRISArrayOfDataTypes ) );
    static readonly CodeTypeReference IRISArrayOfObjectsGraph =
      new CodeTypeReference( typeof( IRISArrayOfObjects ) );
    static readonly CodeTypeReference IRISLibArrayOfObjectsGraph =
      new CodeTypeReference( typeof( IRISLibArrayOfObjects ) );
    static readonly CodeTypeReference IRISRelationshipObjectGraph =
      new CodeTypeReference( typeof( IRISRelationshipObject ) );
    static readonly CodeTypeReference IRISCharacterStreamGraph =
      new CodeTypeReference( typeof( IRISCharacterStream ) );
    static readonly CodeTypeReference IRISBinaryStreamGraph =
      new CodeTypeReference( typeof( IRISBinaryStream ) );
    static readonly CodeTypeReference IRISFileCharacterStreamGraph =
      new CodeTypeReference( typeof( IRISFileCharacterStream ) );
    static readonly CodeTypeReference IRISFileBinaryStreamGraph =
      new CodeTypeReference( typeof( IRISFileBinaryStream ) );
    static readonly CodeTypeReference IIRISObjectGraph =
      new CodeTypeReference( typeof( IIRISObject ) );
    static readonly CodeTypeReferenceExpression IRISMonitorTypeRefExprGraph =
      new CodeTypeReferenceExpression( typeof( Monitor ) );
    static readonly CodeTypeReferenceExpression IRISAssemblyTypeRefExprGraph =
      new CodeTypeReferenceExpression( typeof( Assembly ) );
    static readonly CodeTypeReference PropInfoGraph =
      new CodeTypeReference( typeof( PropertyInfo ) );

    /// <summary>
    /// Maps each ClientTypeId value, by its numeric value, to the client type used for parameters,
    /// properties and returns; its order must match ArgTypeGraphTable and RetValTypeGraphTable,
    /// which share the same indexes.
    /// </summary>
    static readonly CodeTypeReference[] TypeGraphTable = new CodeTypeReference[]
    {
      new CodeTypeReference( typeof( IIRISObject ) ),
      new CodeTypeReference( typeof( Nullable<long> ) ),
      new CodeTypeReference( typeof( Nullable<double> ) ),
      new CodeTypeReference( typeof( byte[] ) ),
      new CodeTypeReference( typeof( string ) ),
      new CodeTypeReference( typeof( IRISStatus ) ),
      new CodeTypeReference( typeof( IRISTime ) ),
      new CodeTypeReference( typeof( IRISDate ) ),
      new CodeTypeReference( typeof( Nullable<System.DateTime> ) ),
      new CodeTypeReference( typeof( Nullable<bool> ) ),
      new CodeTypeReference( typeof( Nullable<Decimal> ) ),
      new CodeTypeReference( typeof( IRISSysList ) ),
      null,
      null,
      new CodeTypeReference( typeof( Nullable<Decimal> ) ),
      new CodeTypeReference( typeof( IRISDate ) )
    };

    /// <summary>
    /// Argument wrapper types indexed like TypeGraphTable, used when casting by-reference argument
    /// slots back from the signature.
    /// </summary>
    static readonly CodeTypeReference[] ArgTypeGraphTable = new CodeTypeReference[]
    {
      new CodeTypeReference( typeof( IRISObjArgument ) ),
      new CodeTypeReference( typeof( IRISIntArgument ) ),
      new CodeTypeReference( typeof( IRISDoubleArgument ) ),
      new CodeTypeReference( typeof( IRISBinaryArgument ) ),
      new CodeTypeReference( typeof( IRISStringArgument ) ),
      new CodeTypeReference( typeof( IRISStatusArgument ) ),
      new CodeTypeReference( typeof( IRISTimeArgument ) ),
      new CodeTypeReference( typeof( IRISDateArgument ) ),
      new CodeTypeReference( typeof( IRISTimestampArgument ) ),
      new CodeTypeReference( typeof( IRISBooleanArgument ) ),
      new CodeTypeReference( typeof( IRISCurrencyArgument ) ),
      new CodeTypeReference( typeof( IRISSysListArgument ) ),
      null,
      null,
      new CodeTypeReference( typeof( IRISDecimalArgument ) ),
      new CodeTypeReference( typeof( IRISDateArgument ) )
    };

    /// <summary>
    /// Return value wrapper types indexed like TypeGraphTable, used when unboxing the signature's
    /// ReturnValue.
    /// </summary>
    static readonly CodeTypeReference[] RetValTypeGraphTable = new CodeTypeReference[]
    {
      new CodeTypeReference( typeof( IRISObjReturnValue ) ),
      new CodeTypeReference( typeof( IRISIntReturnValue ) ),
      new CodeTypeReference( typeof( IRISDoubleReturnValue ) ),
      new CodeTypeReference( typeof( IRISBinaryReturnValue ) ),
      new CodeTypeReference( typeof( IRISStringReturnValue ) ),
      new CodeTypeReference( typeof( IRISStatusReturnValue ) ),
      new CodeTypeReference( typeof( IRISTimeReturnValue ) ),
      new CodeTypeReference( typeof( IRISDateReturnValue ) ),
      new CodeTypeReference( typeof( IRISTimestampReturnValue ) ),
      new CodeTypeReference( typeof( IRISBooleanReturnValue ) ),
      new CodeTypeReference( typeof( IRISCurrencyReturnValue ) ),
      new CodeTypeReference( typeof( IRISSysListReturnValue ) ),
      null,
      null,
      new CodeTypeReference( typeof( IRISDecimalReturnValue ) ),
      new CodeTypeReference( typeof( IRISDateReturnValue ) )
    };

    /// <summary>
    /// Public references used to write enum member expressions such as ClientTypeId.tInt into
    /// generated code.
    /// </summary>
    public static readonly CodeTypeReference ClientTypeIdGraph =
            new CodeTypeReference( typeof( ClientTypeId ) );
    public static readonly CodeTypeReferenceExpression ClientTypeIdExprGraph =
      new CodeTypeReferenceExpression( ClientTypeIdGraph );
    public static readonly CodeTypeReference ClientObjTypeIdGraph =
      new CodeTypeReference( typeof( ClientObjTypeId ) );
    public static readonly CodeTypeReferenceExpression ClientObjTypeIdExprGraph =
      new CodeTypeReferenceExpression( ClientObjTypeIdGraph );

    /// <summary>
    /// Generates expression for plugging ClientTypeId value into generated code
    /// </summary>
    CodeExpression GetClientTypeIdExpr( ClientTypeId val )
    {
      // The enum member name comes from ToString, which gives the declared name for named values.
      return new CodeFieldReferenceExpression( ClientTypeIdExprGraph, val.ToString() );
    }

    /// <summary>
    /// Generates expression for plugging ClientObjTypeId value into generated code
    /// </summary>
    CodeExpression GetClientObjTypeIdExpr( ClientObjTypeId val )
    {
      return new CodeFieldReferenceExpression( ClientObjTypeIdExprGraph, val.ToString() );
    }

    /// <summary>
    /// Checks whether a given element type is supported
    /// </summary>
    bool IsOkType( GenElemDef elemDef )
    {
      // Decides whether a property, argument or return type can be projected; non-object types go
      // to the type id check.
      ClientTypeId typeId = elemDef.TypeId;
      ClientObjTypeId objTypeId = elemDef.ObjTypeId;
      ClientTypeId colnId = elemDef.ColnElemTypeId;

      if ( typeId == ClientTypeId.tObject )
      {
        switch ( objTypeId )
        {
          case ClientObjTypeId.tUnknown:
            // A plain object reference is rejected only when system APIs are skipped and the
            // related class is marked system.
            if ( options.SkipSystemAPIs )
            {
              // RelatedClassDefs must be set before generation when SkipSystemAPIs is on, since it
              // is read here; names not present in it are accepted.
              if ( RelatedClassDefs.ContainsKey( elemDef.Type ) &&
                RelatedClassDefs[ elemDef.Type ].IsSystem )
              {
                return false;
              }
            }

            return true;
          // Collections of data types are supported only when their element type id is.
          case ClientObjTypeId.tListOfDT:
            return IsOkType( colnId );
          case ClientObjTypeId.tListOfObj:
            return true;
          case ClientObjTypeId.tArrayOfDT:
            return IsOkType( colnId );
          case ClientObjTypeId.tArrayOfObj:
            return true;
          case ClientObjTypeId.tRelationship:
            return true;
          case ClientObjTypeId.tBinStream:
            return true;
          case ClientObjTypeId.tCharStream:
            return true;
          // Any other object kind is rejected, so no member is emitted for it.
          default:
            return false;
        }
      }

      return IsOkType( typeId );
    }

    bool IsOkType( ClientTypeId typeId )
    {
      // Fourteen type ids are accepted; any other value makes the property or method overload be
      // skipped.
      if ( typeId == ClientTypeId.tVoid ||
        typeId == ClientTypeId.tInt ||
        typeId == ClientTypeId.tDouble ||
        typeId == ClientTypeId.tBinary ||
        typeId == ClientTypeId.tString ||
        typeId == ClientTypeId.tStatus ||
        typeId == ClientTypeId.tTime ||
        typeId == ClientTypeId.tDate ||
        typeId == ClientTypeId.tMVDate ||
        typeId == ClientTypeId.tTimeStamp ||
        typeId == ClientTypeId.tBool ||
        typeId == ClientTypeId.tCurrency ||
        typeId == ClientTypeId.tDecimal ||
        typeId == ClientTypeId.tList )
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Takes the part of the server class name before the last dot and converts it with namespace
    /// rules: "Sample.Person" with "App" gives "App.Sample". A name with no dot gives an empty
    /// server namespace, and GetClientName returns an empty string for it, since the prefix is only
    /// added to non-empty names.
    /// </summary>
    internal static string GetClientNamespace( string appNamespace, string srvClassName )
    {
      int ii = srvClassName.LastIndexOf( '.' );
      string srvNameSpace = ( ii > -1 ) ? srvClassName.Substring( 0, ii ) : "";
      return GetClientName( appNamespace, srvNameSpace, ClientNameKind.CLIENT_NAMESPACE_NAME );
    }
    #endregion
  }
}
