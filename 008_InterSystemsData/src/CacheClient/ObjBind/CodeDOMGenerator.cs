using System;
using System.Text;
using System.Collections;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using InterSystems.Data.CacheTypes;
using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind;
using InterSystems.Data.CacheClient.ObjBind.MetaInfo;

namespace InterSystems.Data.CacheClient.ObjBind
{
  internal class CodeDOMGenerator
  {
    public GenClassDef ClassDef; // meta-info for the class being generated
    public Dictionary<string, GenClassDef> RelatedClassDefs;
    public GeneratorOptions options; // generator options
    public bool IsBaseClassGenerated;
    public string ClassClientName;

    // DataInterface: ClientObjType -> CodeDom Type
    private static readonly CodeTypeReference PersistentTypeGraph = new CodeTypeReference(typeof(CachePersistent));
    private static readonly CodeTypeReference SerialObjectTypeGraph = new CodeTypeReference(typeof(CacheSerialObject));
    private static readonly CodeTypeReference CacheObjectTypeGraph = new CodeTypeReference(typeof(CacheObject));
    private static readonly CodeTypeReference CacheIStructTypeGraph = new CodeTypeReference(typeof(CacheIStruct));
    private static readonly CodeTypeReference CacheCommandTypeGraph = new CodeTypeReference(typeof(CacheCommand));
    // CompoundDataType
    private static readonly CodeTypeReference CacheListOfIntegersGraph = new CodeTypeReference(typeof(CacheListOfIntegers));
    private static readonly CodeTypeReference CacheListOfDoublesGraph = new CodeTypeReference(typeof(CacheListOfDoubles));
    private static readonly CodeTypeReference CacheListOfBinariesGraph = new CodeTypeReference(typeof(CacheListOfBinaries));
    private static readonly CodeTypeReference CacheListOfStringsGraph = new CodeTypeReference(typeof(CacheListOfStrings));
    private static readonly CodeTypeReference CacheListOfTimesGraph = new CodeTypeReference(typeof(CacheListOfTimes));
    private static readonly CodeTypeReference CacheListOfDatesGraph = new CodeTypeReference(typeof(CacheListOfDates));
    private static readonly CodeTypeReference CacheListOfMVDatesGraph = new CodeTypeReference(typeof(CacheListOfMVDates));
    private static readonly CodeTypeReference CacheListOfTDateTimesGraph = new CodeTypeReference(typeof(CacheListOfDateTimes));
    private static readonly CodeTypeReference CacheListOfBooleansGraph = new CodeTypeReference(typeof(CacheListOfBooleans));
    private static readonly CodeTypeReference CacheListOfCurrencyGraph = new CodeTypeReference(typeof(CacheListOfCurrency));
    private static readonly CodeTypeReference CacheListOfDecimalsGraph = new CodeTypeReference(typeof(CacheListOfDecimals));
    private static readonly CodeTypeReference CacheListOfSysListsGraph = new CodeTypeReference(typeof(CacheListOfSysLists));
    private static readonly CodeTypeReference CacheListOfDataTypesGraph = new CodeTypeReference(typeof(CacheListOfDataTypes));
    private static readonly CodeTypeReference CacheListOfObjectsGraph = new CodeTypeReference(typeof(CacheListOfObjects));
    private static readonly CodeTypeReference CacheLibListOfObjectsGraph = new CodeTypeReference(typeof(CacheLibListOfObjects));
    private static readonly CodeTypeReference CacheArrayOfIntegersGraph = new CodeTypeReference(typeof(CacheArrayOfIntegers));
    private static readonly CodeTypeReference CacheArrayOfDoublesGraph = new CodeTypeReference(typeof(CacheArrayOfDoubles));
    private static readonly CodeTypeReference CacheArrayOfBinariesGraph = new CodeTypeReference(typeof(CacheArrayOfBinaries));
    private static readonly CodeTypeReference CacheArrayOfStringsGraph = new CodeTypeReference(typeof(CacheArrayOfStrings));
    private static readonly CodeTypeReference CacheArrayOfTimesGraph = new CodeTypeReference(typeof(CacheArrayOfTimes));
    private static readonly CodeTypeReference CacheArrayOfDatesGraph = new CodeTypeReference(typeof(CacheArrayOfDates));
    private static readonly CodeTypeReference CacheArrayOfMVDatesGraph = new CodeTypeReference(typeof(CacheArrayOfMVDates));
    private static readonly CodeTypeReference CacheArrayOfTDateTimesGraph = new CodeTypeReference(typeof(CacheArrayOfDateTimes));
    private static readonly CodeTypeReference CacheArrayOfBooleansGraph = new CodeTypeReference(typeof(CacheArrayOfBooleans));
    private static readonly CodeTypeReference CacheArrayOfCurrencyGraph = new CodeTypeReference(typeof(CacheArrayOfCurrency));
    private static readonly CodeTypeReference CacheArrayOfDecimalsGraph = new CodeTypeReference(typeof(CacheArrayOfDecimals));
    private static readonly CodeTypeReference CacheArrayOfSysListsGraph = new CodeTypeReference(typeof(CacheArrayOfSysLists));
    private static readonly CodeTypeReference CacheArrayOfDataTypesGraph = new CodeTypeReference(typeof(CacheArrayOfDataTypes));
    private static readonly CodeTypeReference CacheArrayOfObjectsGraph = new CodeTypeReference(typeof(CacheArrayOfObjects));
    private static readonly CodeTypeReference CacheLibArrayOfObjectsGraph = new CodeTypeReference(typeof(CacheLibArrayOfObjects));
    private static readonly CodeTypeReference CacheRelationshipObjectGraph = new CodeTypeReference(typeof(CacheRelationshipObject));
    private static readonly CodeTypeReference CacheCharacterStreamGraph = new CodeTypeReference(typeof(CacheCharacterStream));
    private static readonly CodeTypeReference CacheBinaryStreamGraph = new CodeTypeReference(typeof(CacheBinaryStream));
    private static readonly CodeTypeReference CacheFileCharacterStreamGraph = new CodeTypeReference(typeof(CacheFileCharacterStream));
    private static readonly CodeTypeReference CacheFileBinaryStreamGraph = new CodeTypeReference(typeof(CacheFileBinaryStream));
    private static readonly CodeTypeReference ICacheObjectGraph = new CodeTypeReference(typeof(ICacheObject));
    private static readonly CodeTypeReferenceExpression CacheMonitorTypeRefExprGraph = new CodeTypeReferenceExpression(typeof(System.Threading.Monitor));
    private static readonly CodeTypeReferenceExpression CacheAssemblyTypeRefExprGraph = new CodeTypeReferenceExpression(typeof(System.Reflection.Assembly));

    /// <summary>
    /// CacheTypes.ClientTypeId -> CodeDom.CodeTypeReference
    /// </summary>
    private static readonly CodeTypeReference[] TypeGraphTable = new CodeTypeReference[] {
			// 0
			new CodeTypeReference(typeof (ICacheObject)),
            // 1
			new CodeTypeReference(typeof(System.Nullable<long>)),
            // 2
			new CodeTypeReference(typeof(System.Nullable<double>)),
            // 3
			new CodeTypeReference(typeof (byte[])),
            // 4
			new CodeTypeReference(typeof (string)),
            // 5
			new CodeTypeReference(typeof (CacheStatus)),
            // 6
            // make 'CacheTime' in cs code
			new CodeTypeReference(typeof (CacheTime)),
            // 7
            // make 'CacheDate' in cs code
			new CodeTypeReference(typeof (CacheDate)),
            // 8
			new CodeTypeReference(typeof(System.Nullable<System.DateTime>)), // Need a .Net nullable type

            // 9
            new CodeTypeReference(typeof(System.Nullable<bool>)),
            // 10
			new CodeTypeReference(typeof(System.Nullable<decimal>)),
            // 11
            // make 'CacheSysList' in cs code
			new CodeTypeReference(typeof (CacheSysList)),
            // 12
            null,
            // 13
            null,
            // 14
            new CodeTypeReference(typeof(System.Nullable<decimal>)),
            // 15
            // make 'CacheDate' in cs code
			new CodeTypeReference(typeof (CacheDate)),
        };

    /// <summary>
    /// CacheTypes.ClientTypeId -> CodeDom.CodeTypeReference for the corresponding CachArgument type
    /// </summary>
    private static readonly CodeTypeReference[] ArgTypeGraphTable = new CodeTypeReference[] {
			// 0
			new CodeTypeReference(typeof (CacheObjArgument)),
            // 1
			new CodeTypeReference(typeof (CacheIntArgument)),
            // 2
			new CodeTypeReference(typeof (CacheDoubleArgument)),
            // 3
			new CodeTypeReference(typeof (CacheBinaryArgument)),
            // 4
			new CodeTypeReference(typeof (CacheStringArgument)),
            // 5
			new CodeTypeReference(typeof (CacheStatusArgument)),
            // 6
            // make 'CacheTimeArgument' in cs code
			new CodeTypeReference(typeof (CacheTimeArgument)),
            // 7
            // make 'CacheDateArgument' in cs code
			new CodeTypeReference(typeof (CacheDateArgument)),
            // 8
			new CodeTypeReference(typeof (CacheTimestampArgument)), // Need a .Net nullable type

            // 9
            new CodeTypeReference(typeof(CacheBooleanArgument)),
            // 10
			new CodeTypeReference(typeof (CacheCurrencyArgument)),
            // 11
			new CodeTypeReference(typeof (CacheSysListArgument)),
            // 12
            null,
            // 13
            null,
            // 14
            new CodeTypeReference(typeof (CacheDecimalArgument)),
            // 15
			new CodeTypeReference(typeof (CacheDateArgument)),
        };

    /// <summary>
    /// CacheTypes.ClientTypeId -> CodeDom.CodeTypeReference for the corresponding CachReturnValue type
    /// </summary>
    private static readonly CodeTypeReference[] RetValTypeGraphTable = new CodeTypeReference[] {
			// 0
			new CodeTypeReference(typeof (CacheObjReturnValue)),
            // 1
			new CodeTypeReference(typeof (CacheIntReturnValue)),
            // 2
			new CodeTypeReference(typeof (CacheDoubleReturnValue)),
            // 3
			new CodeTypeReference(typeof (CacheBinaryReturnValue)),
            // 4
			new CodeTypeReference(typeof (CacheStringReturnValue)),
            // 5
			new CodeTypeReference(typeof (CacheStatusReturnValue)),
            // 6
			new CodeTypeReference(typeof (CacheTimeReturnValue)),
            // 7
			new CodeTypeReference(typeof (CacheDateReturnValue)),
            // 8
			new CodeTypeReference(typeof (CacheTimestampReturnValue)), // Need a .Net nullable type

            // 9
            new CodeTypeReference(typeof(CacheBooleanReturnValue)),
            // 10
			new CodeTypeReference(typeof (CacheCurrencyReturnValue)),
            // 11
			new CodeTypeReference(typeof (CacheSysListReturnValue)),
            // 12
            null,
            // 13
            null,
            // 14
            new CodeTypeReference(typeof (CacheDecimalReturnValue)),
            // 15
			new CodeTypeReference(typeof (CacheDateReturnValue)),
        };

    /// <summary>
    /// Property graph
    /// </summary>
    private static readonly CodeTypeReference PropInfoGraph = new CodeTypeReference(typeof(InterSystems.Data.CacheClient.ObjBind.MetaInfo.PropertyInfo));

    private CodeNamespace nspGraph;
    // Table driven global info
    public static readonly CodeTypeReference ClientTypeIdGraph = new CodeTypeReference(typeof(ClientTypeId));
    public static readonly CodeTypeReferenceExpression ClientTypeIdExprGraph = new CodeTypeReferenceExpression(ClientTypeIdGraph);
    public static readonly CodeTypeReference ClientObjTypeIdGraph = new CodeTypeReference(typeof(ClientObjTypeId));
    public static readonly CodeTypeReferenceExpression ClientObjTypeIdExprGraph = new CodeTypeReferenceExpression(ClientObjTypeIdGraph);

    // Table driven class info
    private CodeTypeDeclaration clsGraph;
    private CodeTypeReferenceExpression baseClassGraph;
    private CodeTypeReference clsTypeRefGraph;
    private CodeTypeReferenceExpression clsTypeRefExprGraph;
    private CodeFieldReferenceExpression srvClassNameExprGraph;
    private CodeFieldReferenceExpression propertyDictExprGraph;
    private CodeFieldReferenceExpression checksumClassExprGraph;
    private CodeFieldReferenceExpression checksumMethodDictExprGraph;
    private CodeFieldReferenceExpression checksumQueryDictExprGraph;
    private CodeFieldReferenceExpression propertyInfoColnExprGraph;
    private CodeFieldReferenceExpression allPropertiesInfoColnExprGraph;

    private CodeAttributeDeclaration generatedCodeAttrDecl;
    /* ---------------------------
	/* Global helper methods
	/* ---------------------------*/
    CodeExpression GetClientTypeIdExpr(ClientTypeId val)
    {
      return new CodeFieldReferenceExpression(ClientTypeIdExprGraph, val.ToString());
    }

    CodeExpression GetClientObjTypeIdExpr(ClientObjTypeId val)
    {
      return new CodeFieldReferenceExpression(ClientObjTypeIdExprGraph, val.ToString());
    }

    /// <summary>
    /// Filter out generated stuff that is not supported by the client API
    /// </summary>
    private bool IsOkType(GenElemDef elemDef)
    {
      ClientTypeId typeId = elemDef.TypeId;
      ClientObjTypeId objTypeId = elemDef.ObjTypeId;
      ClientTypeId elemTypeId = elemDef.ColnElemTypeId;

      if (typeId == ClientTypeId.tObject)
      {
        switch (objTypeId)
        {
          case ClientObjTypeId.tUnknown:
            // Client API does not handle system classes when system APIs are skipped
            if (options.SkipSystemAPIs && RelatedClassDefs.ContainsKey(elemDef.Type) && RelatedClassDefs[elemDef.Type].IsSystem)
              return false;
            else
              return true;
          case ClientObjTypeId.tListOfDT: return IsOkType(elemTypeId);
          case ClientObjTypeId.tListOfObj: return true;
          case ClientObjTypeId.tArrayOfDT: return IsOkType(elemTypeId);
          case ClientObjTypeId.tArrayOfObj: return true;
          case ClientObjTypeId.tRelationship: return true;
          case ClientObjTypeId.tBinStream: return true;
          case ClientObjTypeId.tCharStream: return true;
          default: return false;
        }
      }
      else
        return IsOkType(typeId);
    }

    private bool IsOkType(ClientTypeId typeId)
    {
      if (typeId == ClientTypeId.tVoid
          || typeId == ClientTypeId.tObject
          || typeId == ClientTypeId.tInt
          || typeId == ClientTypeId.tDouble
          || typeId == ClientTypeId.tBinary
          || typeId == ClientTypeId.tString
          || typeId == ClientTypeId.tStatus
          || typeId == ClientTypeId.tTime
          || typeId == ClientTypeId.tDate
          || typeId == ClientTypeId.tMVDate
          || typeId == ClientTypeId.tTimeStamp
          || typeId == ClientTypeId.tBool
          || typeId == ClientTypeId.tCurrency
          || typeId == ClientTypeId.tDecimal
          || typeId == ClientTypeId.tList)
        return true;
      else
        return false;
    }

    /* ---------------------------
		/* Constructor
		/* ---------------------------*/

    internal static string GetClientNamespace(string appNamespace, string srvClassName)
    {
      int lastDot = srvClassName.LastIndexOf('.');
      string srvPackage = lastDot > -1 ? srvClassName.Substring(0, lastDot) : "";
      string clientNamespace = GetClientName(appNamespace, srvPackage, ClientNameKind.CLIENT_NAMESPACE_NAME);
      return clientNamespace;
    }

    internal CodeDOMGenerator(GeneratorOptions genOptions)
    {
      options = genOptions;

      // Create code snippet for [GeneratedCode(Tool, Version)] attribute
      if (options.GeneratedCodeAttribute)
      {
        GeneratedCodeAttribute genAttr = new GeneratedCodeAttribute("InterSystems.CacheProvider", "2018.1.9.805");
        generatedCodeAttrDecl = new CodeAttributeDeclaration(genAttr.GetType().Name,
            new CodeAttributeArgument(new CodePrimitiveExpression(genAttr.Tool)),
            new CodeAttributeArgument(new CodePrimitiveExpression(genAttr.Version)));
      }
    }

    /* ---------------------------
		/* External API
		/* ---------------------------*/

    public CodeNamespace BuildCodeDOMGraph()
    {

      string nspClientName = GetClientNamespace(options.AppNamespace, ClassDef.ClassName);
      nspGraph = new CodeNamespace(nspClientName);

      if (options.GeneratedCodeAttribute)
        nspGraph.Imports.Add(new CodeNamespaceImport("System.CodeDom.Compiler"));

      int lastDot = ClassDef.ClassName.LastIndexOf('.');
      string clsServerShortName = ClassDef.ClassName.Substring(lastDot + 1);

      BuildClassGraph(clsServerShortName);
      nspGraph.Types.Add(clsGraph);

      return nspGraph;
    }

    void BuildClassGraph(string srvShortName)
    {

      ClassClientName = ClassDef.ClassClientName;

      if (ClassClientName == null)
      {
        ClassClientName = GetClientName(options.AppNamespace, srvShortName, ClientNameKind.CLIENT_SHORT_CLASS_NAME);
      }

      clsGraph = new CodeTypeDeclaration(ClassClientName);
      clsGraph.IsPartial = true; // Always use partial classes
      clsGraph.Attributes = MemberAttributes.Public;

      if (!clsGraph.IsPartial && options.GeneratedCodeAttribute)
        clsGraph.CustomAttributes.Add(generatedCodeAttrDecl);

      clsGraph.Comments.Add(new CodeCommentStatement("<summary>", true));
      clsGraph.Comments.Add(new CodeCommentStatement(ClassDef.Description, true));
      clsGraph.Comments.Add(new CodeCommentStatement("</summary>", true));

      CodeTypeReference baseTypeRef;

      if (ClassDef.BaseClassName != null)
      {
        if (ClassDef.BaseClassClientName != null)
        {
          // Base client class has been create already, just reference it by its client name
          string baseClassNsp = GetClientNamespace(options.AppNamespace, ClassDef.BaseClassName);
          string baseClassRef = baseClassNsp + "." + ClassDef.BaseClassClientName;
          baseTypeRef = new CodeTypeReference(baseClassRef);
          IsBaseClassGenerated = true;
        }
        else
          baseTypeRef = GetTypeGraph(ClassDef.BaseClassName, out IsBaseClassGenerated);
      }
      else
      {
        // In-built client class for Persistent/SerialObject
        baseTypeRef = SerialObjectTypeGraph;
        IsBaseClassGenerated = false;
      }

      clsGraph.BaseTypes.Add(baseTypeRef);
      baseClassGraph = new CodeTypeReferenceExpression(baseTypeRef);

      string clsTypeRefName = nspGraph.Name + "." + clsGraph.Name;
      clsTypeRefGraph = new CodeTypeReference(clsTypeRefName);
      clsTypeRefExprGraph = new CodeTypeReferenceExpression(clsTypeRefGraph);

      // ServerClassName
      GenClassNameField();

      // ClientPropertyDict
      if (!options.UseRuntimeUpdate)

        GenPropertyDictField();

      else
      {
        GenClassCheckSumField();

        GenCheckSumMethodDictField();

        GenCheckSumQueryDictField();

        GenPropertyInfoColnField();

        GenAllPropertiesInfoColnField();
      }

      // Properties
      GenProperties();

      // Methods
      GenMethods();

      // Queries
      GenQueries();

      // Class methods

      if (ClassDef.HasNew || ClassDef.HasOpen || ClassDef.HasOpenId)
      {
        // Add a static initializer to client Property table
        GenStaticConstructor();

        // Add a default constructor
        GenDefaultConstructor();
      }

      if (ClassDef.HasNew)
      {
        // Add a constructor that wraps the ObjectScript constructor %New()
        GenNewConstructor(true);
        GenNewConstructor(false);
      }

      bool doHideOpenClsMethods = ClassDef.BaseClassName != "%Library.Persistent";

      if (ClassDef.ClassType == ClassKind.PERSISTENT)
      {
        GenOpen(doHideOpenClsMethods, false);
        GenOpen(doHideOpenClsMethods, true);
        GenExistsId();
        GenDeleteId();
        GenKillExtentMtd();
      }

      if (options.UseRuntimeUpdate)
      {
        // Add AddToRuntimeMetaInfoClassList method
        GenAddToRuntimeInfoClassList();

        // Add AddToRuntimeMetaInfoClassListWrapper method
        GenAddToRuntimeInfoClassListWrapper();

        // Add ValidateRuntimeMetaInfo method
        GenValidateRuntimeMetaInfo();

        // Add ValidateRuntimeMetaInfoWrapper method
        GenValidateRuntimeMetaInfoWrapper();

        // Add GetAllPropertiesInfoColn method
        GenGetAllPropertiesInfoColn();

        // Add ClassServerName method
        GenClassServerName();
      }
      // Add IsClassGenerated
      if (!IsBaseClassGenerated)
        GenIsClassGeneratedImpl();
    }


    void GenProperties()
    {
      foreach (InterSystems.Data.CacheClient.ObjBind.MetaInfo.GenPropDef propDef in ClassDef.Properties)
      {
        if (options.SkipSystemAPIs && propDef.IsSystem)
          continue;

        GenProperty(propDef);
      }
    }

    void GenMethods()
    {
      foreach (GenMethodDef mtdDef in ClassDef.Methods)
      {
        if (options.SkipSystemAPIs && mtdDef.IsSystem && !(mtdDef.IsByIndex))
          continue;

        // Handle optional arguments
        if (options.GenDefaultArgMethods)
        {
          // Generate one method for each variation
          int lastArg = GetLastRequiredArgIdx(mtdDef);
          for (int i = lastArg + 1; i <= mtdDef.Arguments.Count; ++i)
            GenMethod(mtdDef, i);
        }
        else
          GenMethod(mtdDef, mtdDef.Arguments.Count);
      }
    }

    void GenQueries()
    {
      foreach (var queryDef in ClassDef.Queries)
      {
        if (options.SkipSystemAPIs && queryDef.IsSystem)
          continue;

        GenQuery(queryDef);
      }
    }


    /// <summary>
    /// Generates a constant field for the Class Name
    /// </summary>
    void GenClassNameField()
    {
      string nm = "ServerClassName";
      var fld = new CodeMemberField(typeof(string), nm);
      if (options.GeneratedCodeAttribute)
        fld.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(fld);
      fld.Attributes = MemberAttributes.Const | MemberAttributes.Public;
      if (IsBaseClassGenerated)
        fld.Attributes |= MemberAttributes.New;
      fld.Comments.Add(new CodeCommentStatement("<summary>Server class name</summary>", true));
      fld.InitExpression = new CodePrimitiveExpression(ClassDef.ClassName);
      srvClassNameExprGraph = new CodeFieldReferenceExpression(clsTypeRefExprGraph, nm);
    }

    void GenClassCheckSumField()
    {
      string nm = "ClassCheckSum";
      var fld = new CodeMemberField(typeof(long), nm);
      if (options.GeneratedCodeAttribute)
        fld.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(fld);
      fld.Attributes = MemberAttributes.Const | MemberAttributes.Public;
      if (IsBaseClassGenerated)
        fld.Attributes |= MemberAttributes.New;
      fld.Comments.Add(new CodeCommentStatement("<summary>Meta information checksum</summary>", true));
      fld.InitExpression = new CodePrimitiveExpression(ClassDef.CheckSum);
      checksumClassExprGraph = new CodeFieldReferenceExpression(clsTypeRefExprGraph, nm);
    }


    /// <summary>
    /// Generates a static table of property name-to-id mappings
    /// </summary>
    void GenPropertyDictField()
    {
      string nm = "ClientPropertyDict";
      CodeMemberField fld = new CodeMemberField(typeof(Dictionary<int, InterSystems.Data.CacheClient.ObjBind.MetaInfo.PropertyInfo>), nm);
      if (options.GeneratedCodeAttribute)
        fld.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(fld);
      fld.Attributes = MemberAttributes.Static | MemberAttributes.Private;
      fld.InitExpression = new CodeObjectCreateExpression(
          new CodeTypeReference(typeof(Dictionary<int, InterSystems.Data.CacheClient.ObjBind.MetaInfo.PropertyInfo>)),
          new CodePrimitiveExpression(ClassDef.Properties.Count));
      propertyDictExprGraph = new CodeFieldReferenceExpression(clsTypeRefExprGraph, nm);
    }

    void GenCheckSumMethodDictField()
    {
      string nm = "CheckSumMethodDict";
      CodeMemberField fld = new CodeMemberField(typeof(Dictionary<string, int>), nm);
      if (options.GeneratedCodeAttribute)
        fld.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(fld);
      fld.Attributes = MemberAttributes.Static | MemberAttributes.Private;
      fld.InitExpression = new CodeObjectCreateExpression(
          new CodeTypeReference(typeof(Dictionary<string, int>)),
          new CodePrimitiveExpression(ClassDef.Methods.Count));
      checksumMethodDictExprGraph = new CodeFieldReferenceExpression(clsTypeRefExprGraph, nm);
    }

    void GenCheckSumQueryDictField()
    {
      string nm = "CheckSumQueryDict";
      CodeMemberField fld = new CodeMemberField(typeof(Dictionary<string, int>), nm);
      if (options.GeneratedCodeAttribute)
        fld.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(fld);
      fld.Attributes = MemberAttributes.Static | MemberAttributes.Private;
      fld.InitExpression = new CodeObjectCreateExpression(
          new CodeTypeReference(typeof(Dictionary<string, int>)),
          new CodePrimitiveExpression(ClassDef.Queries.Count));
      checksumQueryDictExprGraph = new CodeFieldReferenceExpression(clsTypeRefExprGraph, nm);
    }

    void GenPropertyInfoColnField()
    {
      string nm = "PropertyInfoColn";
      CodeMemberField fld = new CodeMemberField(typeof(List<InterSystems.Data.CacheClient.ObjBind.MetaInfo.PropertyInfo>), nm);
      if (options.GeneratedCodeAttribute)
        fld.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(fld);
      fld.Attributes = MemberAttributes.Static | MemberAttributes.Private;
      fld.InitExpression = new CodeObjectCreateExpression(
          new CodeTypeReference(typeof(List<InterSystems.Data.CacheClient.ObjBind.MetaInfo.PropertyInfo>)),
          new CodePrimitiveExpression(ClassDef.Properties.Count));
      propertyInfoColnExprGraph = new CodeFieldReferenceExpression(clsTypeRefExprGraph, nm);
    }

    void GenAllPropertiesInfoColnField()
    {
      string nm = "AllPropertiesInfoColn";
      CodeMemberField fld = new CodeMemberField(typeof(List<InterSystems.Data.CacheClient.ObjBind.MetaInfo.PropertyInfo>), nm);
      if (options.GeneratedCodeAttribute)
        fld.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(fld);
      fld.Attributes = MemberAttributes.Static | MemberAttributes.Private;
      allPropertiesInfoColnExprGraph = new CodeFieldReferenceExpression(clsTypeRefExprGraph, nm);
    }

    /// <summary>
    /// Generates a class static constructor that registers the client type 
    /// and fills the static property and checksum tables of this class.
    /// </summary>
    void GenStaticConstructor()
    {
      // Constructor
      CodeTypeConstructor cls_ctor_graph = new CodeTypeConstructor();
      if (options.GeneratedCodeAttribute)
        cls_ctor_graph.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(cls_ctor_graph);
      cls_ctor_graph.Attributes = MemberAttributes.Public | MemberAttributes.Static;
      CodeExpression[] args = new CodeExpression[2];
      args[0] = new CodePrimitiveExpression(ClassDef.ClassName);
      args[1] = new CodeTypeOfExpression(clsGraph.Name);

      CodeTypeReferenceExpression qq = new CodeTypeReferenceExpression(typeof(CacheConnection));         // InterSystems.Data.CacheClient.CacheConnection
      CodeMethodInvokeExpression ex_call = new CodeMethodInvokeExpression(qq, "AddClientTypeDescr", args);

      cls_ctor_graph.Statements.Add(ex_call);
      cls_ctor_graph.Statements.Add(new CodeSnippetExpression(""));
      CodeExpression ex_fname;
      CodeExpression ex_fexpr;
      CodeExpression ex_ftype;
      CodeExpression ex_cltype;
      int ii;

      if (!options.UseRuntimeUpdate)
      {
        // ClientPropertyDict.Add(1, new PropertyInfo("Prop1", ClientTypeId.tBinary, ClientObjTypeId.tUnknown));
        foreach (InterSystems.Data.CacheClient.ObjBind.MetaInfo.GenPropDef propDef in ClassDef.Properties)
        {
          if (propDef.CacheInfo.ii < 0)
            continue;
          if (options.SkipSystemAPIs && propDef.IsSystem)
            continue;
          ex_fname = new CodePrimitiveExpression(propDef.Prop.Name);
          ex_fexpr = GetClientTypeIdExpr(propDef.Prop.TypeId);
          ex_ftype = GetClientObjTypeIdExpr(propDef.Prop.ObjTypeId);
          CodeObjectCreateExpression ex_fld = new CodeObjectCreateExpression(PropInfoGraph, ex_fname, ex_fexpr, ex_ftype);

          args = new CodeExpression[2];
          ii = propDef.CacheInfo.ii;
          if (propDef.Prop.TypeId == ClientTypeId.tObject)
          {
            ii--;
          }
          args[0] = new CodePrimitiveExpression(ii);
          args[1] = ex_fld;
          ex_call = new CodeMethodInvokeExpression(propertyDictExprGraph, "Add", args);
          cls_ctor_graph.Statements.Add(ex_call);
        }
      }
      else
      {
        GeneratedCodeIgnoredChanges.ProxyClassInfo clsInfo = null;
        if (options.IgnoreChanges != null)
          clsInfo = options.IgnoreChanges.GetProxyInfo(ClassDef.ClassName);

        foreach (GenPropDef propDef in ClassDef.Properties)
        {
          if (options.IgnoreChanges != null && options.IgnoreChanges.FindProperty(clsInfo, propDef.Prop.Name))
            continue;
          if (options.SkipSystemAPIs && propDef.IsSystem)
            continue;

          // PropertyInfoColn.Add( new PropertyInfo("Property1", ClientTypeId.tBinary, ClientObjTypeId.tUnknown, 0x1234 ) );

          ex_fname = new CodePrimitiveExpression(propDef.Prop.Name);
          ex_fexpr = GetClientTypeIdExpr(propDef.Prop.TypeId);
          ex_ftype = GetClientObjTypeIdExpr(propDef.Prop.ObjTypeId);
          ex_cltype = new CodePrimitiveExpression((int)propDef.CheckSum);
          CodeObjectCreateExpression ex_fld = new CodeObjectCreateExpression(PropInfoGraph, ex_fname, ex_fexpr, ex_ftype, ex_cltype);

          args = new CodeExpression[1];
          args[0] = ex_fld;
          ex_call = new CodeMethodInvokeExpression(propertyInfoColnExprGraph, "Add", args);
          cls_ctor_graph.Statements.Add(ex_call);
        }

        cls_ctor_graph.Statements.Add(new CodeSnippetExpression(""));

        // CheckSumMethodDict.Add( "Method1", 0x1234 );
        foreach (GenMethodDef mtdDef in ClassDef.Methods)
        {
          if (options.IgnoreChanges != null && options.IgnoreChanges.FindMethod(clsInfo, mtdDef.MethodName))
            continue;
          if (options.SkipSystemAPIs && mtdDef.IsSystem && !(mtdDef.IsByIndex))
            continue;

          args = new CodeExpression[2];
          args[0] = new CodePrimitiveExpression(mtdDef.MethodName);
          args[1] = new CodePrimitiveExpression(mtdDef.CheckSum);
          ex_call = new CodeMethodInvokeExpression(checksumMethodDictExprGraph, "Add", args);
          cls_ctor_graph.Statements.Add(ex_call);
        }

        cls_ctor_graph.Statements.Add(new CodeSnippetExpression(""));

        foreach (GenQueryDef queryDef in ClassDef.Queries)
        {
          if (options.IgnoreChanges != null && options.IgnoreChanges.FindQuery(clsInfo, queryDef.QueryName))
            continue;
          if (options.SkipSystemAPIs && queryDef.IsSystem)
            continue;

          // CheckSumQueryDict.Add( "Query1", 0x1234 );
          args = new CodeExpression[2];
          args[0] = new CodePrimitiveExpression(queryDef.QueryName);
          args[1] = new CodePrimitiveExpression(queryDef.CheckSum);
          ex_call = new CodeMethodInvokeExpression(checksumQueryDictExprGraph, "Add", args);
          cls_ctor_graph.Statements.Add(ex_call);
        }
      }
    }

    void GenDefaultConstructor()
    {
      CodeConstructor ctor = new CodeConstructor();
      if (options.GeneratedCodeAttribute)
        ctor.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(ctor);
      ctor.Attributes = MemberAttributes.Public;
      ctor.Comments.Add(new CodeCommentStatement("<summary>Internal API</summary>", true));

    }


    /// <summary>
    /// Generates 'New' constructor that wraps the corresponding server method.
    /// </summary>
    /// <param name="arg"> if true, generates New(CacheConnection conn, params object[] args)</param>
    void GenNewConstructor(bool arg)
    {
      CodeConstructor ctor = new CodeConstructor();
      if (options.GeneratedCodeAttribute)
        ctor.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(ctor);
      ctor.Attributes = MemberAttributes.Public;
      ctor.Comments.Add(new CodeCommentStatement("<summary>Constructor that wraps the %New class method</summary>", true));

      // public ~clsName~( CacheConnection conn, params object[] args ) { this.Init( conn, ServerClassName, args ); }
      ctor.Parameters.Add(new CodeParameterDeclarationExpression(typeof(CacheConnection), "conn"));
      CodeArgumentReferenceExpression ex_conn = new CodeArgumentReferenceExpression("conn");
      CodeArgumentReferenceExpression ex_args = null;
      if (arg)
      {
        CodeParameterDeclarationExpression parmD = new CodeParameterDeclarationExpression(new CodeTypeReference(new CodeTypeReference(typeof(object)), 1), "args");
        CodeAttributeDeclarationCollection attrCol = new CodeAttributeDeclarationCollection();
        CodeAttributeDeclaration attrD = new CodeAttributeDeclaration(new CodeTypeReference(typeof(ParamArrayAttribute)));
        attrCol.Add(attrD);
        parmD.CustomAttributes = attrCol;
        ctor.Parameters.Add(parmD);
        ex_args = new CodeArgumentReferenceExpression("args");
      }
      int cnt = arg ? 3 : 2;
      CodeExpression[] args = new CodeExpression[cnt];
      args[0] = ex_conn;
      args[1] = srvClassNameExprGraph;
      if (arg)
        args[2] = ex_args;
      CodeMethodInvokeExpression ex_call = new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "Init", args);
      ctor.Statements.Add(ex_call);
    }

    /// <summary>
    /// Generates Open and OpenId client methods
    /// </summary>
    void GenOpen(bool hide, bool isOpenId)
    {
      // Used to encapsulate code like this:
      //    return (ImplClientClass) conn.OpenProxyObj( ServerClassName, id, typeof(ImplClientClass) );

      GenOpenOverloads(hide, isOpenId, true, false, true, false); // ( conn, id, concurrency, status )
      GenOpenOverloads(hide, isOpenId, false, false, true, false); // ( conn, id, status )
      GenOpenOverloads(hide, isOpenId, false, false, false, false); // ( conn, id )
      GenOpenOverloads(hide, isOpenId, true, true, true, false); // ( conn, id, concurrency, timeout, status )
      GenOpenOverloads(hide, isOpenId, true, false, true, true); // ( conn, id, concurrency, propertyPaths, status )
      GenOpenOverloads(hide, isOpenId, true, true, true, true); // ( conn, id, concurrency, timeout, propertyPaths, status )
      GenOpenOverloads(hide, isOpenId, false, false, false, true); // ( conn, id, propertyPaths )
    }

    void GenOpenOverloads(bool hide, bool isOpenId, bool concurrency, bool timeout, bool status, bool propertyPaths)
    {
      CodeMemberMethod fld = new CodeMemberMethod();
      if (options.GeneratedCodeAttribute)
        fld.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(fld);
      fld.Name = isOpenId ? "OpenId" : "Open";
      fld.Attributes = (MemberAttributes.Static | MemberAttributes.Public);
      if (hide && options.UseCSharp)
        fld.Attributes |= MemberAttributes.New;
      fld.Comments.Add(new CodeCommentStatement("<summary>Projection of %" + fld.Name + "()</summary>", true));
      fld.ReturnType = clsTypeRefGraph;

      GenOpenSignature(isOpenId, fld.Parameters, concurrency, timeout, status, propertyPaths);
      CodeMethodInvokeExpression call_ex = GenOpenProxyObjOverload(concurrency, timeout, status, propertyPaths);

      CodeCastExpression ex_cast = new CodeCastExpression(clsTypeRefGraph, call_ex);
      CodeMethodReturnStatement ret_st = new CodeMethodReturnStatement(ex_cast);
      CodeTryCatchFinallyStatement try_finally = new CodeTryCatchFinallyStatement();
      fld.Statements.Add(try_finally);
      CodeArgumentReferenceExpression connGraph = new CodeArgumentReferenceExpression("conn");
      GenEnterCriticalSection(try_finally.TryStatements, connGraph);
      GenAssemblyAssignment(try_finally.TryStatements, connGraph);
      try_finally.TryStatements.Add(ret_st);
      GenPostProcessing(try_finally.FinallyStatements, connGraph);
      GenExitCriticalSection(try_finally.FinallyStatements, connGraph);
    }

    /// <summary>
    /// Generates parameter defintions for the Open and OpenId methods
    /// </summary>
    static void GenOpenSignature(bool isOpenId, CodeParameterDeclarationExpressionCollection pars, 
      bool concurrency, bool timeout, bool status, bool propertyPaths)
    {
      pars.Add(new CodeParameterDeclarationExpression(typeof(CacheConnection), "conn"));
      if (isOpenId)
        pars.Add(new CodeParameterDeclarationExpression(typeof(string), "id"));
      else
        pars.Add(new CodeParameterDeclarationExpression(typeof(byte[]), "id"));
      if (concurrency)
        pars.Add(new CodeParameterDeclarationExpression(typeof(int), "concurrency"));
      if (timeout)
        pars.Add(new CodeParameterDeclarationExpression(typeof(int), "timeout"));
      if (propertyPaths)
        pars.Add(new CodeParameterDeclarationExpression(typeof(System.Collections.IEnumerable), "propertyPaths"));
      if (status)
      {
        CodeParameterDeclarationExpression status_arg = new CodeParameterDeclarationExpression(typeof(CacheStatus), "status");
        pars.Add(status_arg);
        status_arg.Direction = FieldDirection.Out;
      }
    }

    /// <summary>
    /// Generates code for invoking the OpenProxyObj InterSystems.Data.CacheClient.CacheConnection method according to the method signature
    /// </summary>
    CodeMethodInvokeExpression GenOpenProxyObjOverload(bool concurrency, bool timeout, bool status, bool propertyPaths)
    {
      CodeArgumentReferenceExpression ex1 = new CodeArgumentReferenceExpression("conn");
      CodeArgumentReferenceExpression ex3 = new CodeArgumentReferenceExpression("id");
      CodeArgumentReferenceExpression ex4 = new CodeArgumentReferenceExpression("concurrency");
      CodeArgumentReferenceExpression ex5 = new CodeArgumentReferenceExpression("timeout");
      CodeArgumentReferenceExpression ex6 = new CodeArgumentReferenceExpression("status");
      CodeArgumentReferenceExpression ex7 = new CodeArgumentReferenceExpression("propertyPaths");
      // Create the thunk to the proper OpenProxyObj overload
      // conn.OpenProxyObj( string clsName, object id, int concurrency, int timeout, Type objType, IEnumerable propertyPaths, out CacheStatus status ) 
      int numParams = 3;
      if (concurrency)
        numParams++; // param 'in int concurrency'
      if (timeout)
        numParams++; // param 'in int timeout'
      if (status)
        numParams++; // param 'out CacheStatus status'
      if (propertyPaths)
        numParams++; // param 'in IEnumerable propertyPaths'
      CodeDirectionExpression[] args = new CodeDirectionExpression[numParams];
      int i = 0;
      args[i++] = new CodeDirectionExpression(FieldDirection.In, srvClassNameExprGraph);
      args[i++] = new CodeDirectionExpression(FieldDirection.In, ex3);
      if (concurrency)
        args[i++] = new CodeDirectionExpression(FieldDirection.In, ex4);
      if (timeout)
        args[i++] = new CodeDirectionExpression(FieldDirection.In, ex5);
      args[i++] = new CodeDirectionExpression(FieldDirection.In, new CodeTypeOfExpression(clsTypeRefGraph));
      if (propertyPaths)
        args[i++] = new CodeDirectionExpression(FieldDirection.In, ex7);
      if (status)
        args[i] = new CodeDirectionExpression(FieldDirection.Out, ex6);
      return new CodeMethodInvokeExpression(ex1, "OpenProxyObj", args);
    }

    /// <summary>
    /// Generates code for a client property;
    /// </summary>
    void GenProperty(GenPropDef propDef)
    {
      if (!CanGenProperty(propDef))
        return;

      CodeMemberProperty propGraph = new CodeMemberProperty();
      if (options.GeneratedCodeAttribute)
        propGraph.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(propGraph);

      GenPropSignature(propDef, propGraph);
      if (propGraph.HasGet)
        GenPropGetBody(propDef, propGraph);
      if (propGraph.HasSet)
        GenPropSetBody(propDef, propGraph);
    }

    /// <summary>
    /// Tells if a class property should be generated for the client property or not
    /// </summary>
    bool CanGenProperty(GenPropDef propDef)
    {
      return IsOkType(propDef.Prop);
    }

    /// <summary>
    /// Writes property signature
    /// </summary>
    void GenPropSignature(GenPropDef propDef, CodeMemberProperty propGraph)
    {
      if (propDef.Prop.ClientName == null)
      {
        propGraph.Name = GetClientName(options.AppNamespace, propDef.Prop.Name, ClientNameKind.CLIENT_PROP_NAME);
        if (propGraph.Name == this.ClassClientName)
          propGraph.Name = propGraph.Name + "Property";
      }
      else
        propGraph.Name = propDef.Prop.ClientName;
      propGraph.Type = GetTypeGraph(propDef.Prop);
      propGraph.Attributes = MemberAttributes.Public;
      propGraph.HasGet = propDef.GenGet;
      propGraph.HasSet = propDef.GenSet;
      propGraph.Comments.Add(new CodeCommentStatement("<summary>", true));
      propGraph.Comments.Add(new CodeCommentStatement(propDef.Description, true));
      propGraph.Comments.Add(new CodeCommentStatement("</summary>", true));
    }

    /// <summary>
    /// Generates property setter
    /// </summary>
    void GenPropSetBody(GenPropDef propDef, CodeMemberProperty propGraph)
    {
      CodeExpression connGraph = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "Connection");
      CodeExpression mtdSignatureGraph = new CodeVariableReferenceExpression("mtdSignature");
      CodeTryCatchFinallyStatement try_finallyOuter = new CodeTryCatchFinallyStatement();
      propGraph.SetStatements.Add(try_finallyOuter);
      GenEnterCriticalSection(try_finallyOuter.TryStatements, connGraph);
      GenIsConnectedCheck(try_finallyOuter.TryStatements);
      GenAssemblyAssignment(try_finallyOuter.TryStatements, connGraph);
      GenMtdSignatureDecl(try_finallyOuter.TryStatements, connGraph);
      CodeTryCatchFinallyStatement try_finallyInner = new CodeTryCatchFinallyStatement();
      try_finallyOuter.TryStatements.Add(try_finallyInner);
      GenAddArg(propDef.Prop.TypeId, try_finallyInner.TryStatements, mtdSignatureGraph, new CodePropertySetValueReferenceExpression(), connGraph, null, false);
      GenSetProperty(try_finallyInner.TryStatements, propDef.Prop.Name, propDef.IsNonCacheableSet ? -2 : propDef.CacheInfo.ii, propDef.CacheInfo.jj, propDef.CacheInfo.modFlag, mtdSignatureGraph);
      GenClear(try_finallyInner.FinallyStatements, mtdSignatureGraph);
      GenPostProcessing(try_finallyInner.FinallyStatements, connGraph);
      GenExitCriticalSection(try_finallyOuter.FinallyStatements, connGraph);
    }

    /// <summary>
    /// Generates property getter
    /// </summary>
    void GenPropGetBody(GenPropDef propDef, CodeMemberProperty propGraph)
    {
      CodeExpression connGraph = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "Connection");
      CodeExpression mtdSignatureGraph = new CodeVariableReferenceExpression("mtdSignature");
      CodeTryCatchFinallyStatement try_finallyOuter = new CodeTryCatchFinallyStatement();
      propGraph.GetStatements.Add(try_finallyOuter);
      GenEnterCriticalSection(try_finallyOuter.TryStatements, connGraph);
      GenIsConnectedCheck(try_finallyOuter.TryStatements);
      GenAssemblyAssignment(try_finallyOuter.TryStatements, connGraph);
      GenMtdSignatureDecl(try_finallyOuter.TryStatements, connGraph);
      CodeTryCatchFinallyStatement try_finallyInner = new CodeTryCatchFinallyStatement();
      try_finallyOuter.TryStatements.Add(try_finallyInner);
      GenSetReturnValue(try_finallyInner.TryStatements, mtdSignatureGraph, connGraph, propDef.Prop);
      GenGetProperty(try_finallyInner.TryStatements, propDef.Prop.Name, propDef.IsNonCacheableGet ? -2 : propDef.CacheInfo.ii, propDef.CacheInfo.jj, mtdSignatureGraph);
      GenMtdSignatureReturn(try_finallyInner.TryStatements, mtdSignatureGraph, propDef.Prop, propGraph.Type);
      GenClear(try_finallyInner.FinallyStatements, mtdSignatureGraph);
      GenPostProcessing(try_finallyInner.FinallyStatements, connGraph);
      GenExitCriticalSection(try_finallyOuter.FinallyStatements, connGraph);
    }


    /// <summary>
    /// Returns an index of the last required method argument, or -1 if all arguments are optional.
    /// </summary>
    int GetLastRequiredArgIdx(GenMethodDef mtdDef)
    {
      if (mtdDef.FirstDefArgIdx != -1)
      {
        return mtdDef.FirstDefArgIdx - 1;
      }

      return mtdDef.Arguments.Count - 1;
    }

    /// <summary>
    /// Generates a client method
    /// </summary>
    void GenMethod(GenMethodDef mtdDef, int argCount)
    {
      if (!CanGenMethod(mtdDef, argCount))
        return;

      CodeMemberMethod mtdGraph = new CodeMemberMethod();
      if (options.GeneratedCodeAttribute)
        mtdGraph.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(mtdGraph);

      // Generate method signature: e.g.
      // public int Method( CacheConnection conn, int x, string s, ref double d )
      // Return the CodeDom Expression for the CacheConnection param
      CodeExpression connGraph;
      CodeArgumentReferenceExpression[] argGraphs;
      GenMtdSignature(mtdDef, argCount, mtdGraph, out connGraph, out argGraphs);

      GenMtdBody(mtdDef, mtdGraph, connGraph, argGraphs);
    }

    /// <summary>
    /// Tells if the return value and the first argCount arguments of a method are supported by the client API
    /// </summary>
    bool CanGenMethod(GenMethodDef mtdDef, int argCount)
    {
      if (!IsOkType(mtdDef.ReturnValue))
        return false;

      for (int i = 0; i < argCount; i++)
      {
        InterSystems.Data.CacheClient.ObjBind.MetaInfo.GenArgDef argDef = mtdDef.Arguments[i];
        if (!IsOkType(argDef.Arg))
          return false;
      }
      return true;
    }

    /// <summary>
    /// Writes method name, modifiers, return type and parameters
    /// </summary>
    void GenMtdSignature(GenMethodDef mtdDef, int argCount, CodeMemberMethod mtdGraph, out CodeExpression connGraph, out CodeArgumentReferenceExpression[] argGraphs)
    {
      if (mtdDef.MethodClientName == null)
        mtdGraph.Name = GetClientName(options.AppNamespace, mtdDef.MethodName, ClientNameKind.CLIENT_MTD_NAME);
      else
        mtdGraph.Name = mtdDef.MethodClientName;

      mtdGraph.Attributes = MemberAttributes.Public;
      if (mtdDef.IsClassMethod)
        mtdGraph.Attributes |= MemberAttributes.Static;

      if (mtdDef.ExistsSuper)
      {
        if (options.UseCSharp)
          mtdGraph.Attributes |= MemberAttributes.New;
        else if (mtdDef.IsClassMethod)
          mtdGraph.Attributes |= MemberAttributes.Overloaded;
        else if (mtdDef.FirstDefArgIdx == -1)
          mtdGraph.Attributes |= MemberAttributes.New;
      }

      mtdGraph.Comments.Add(new CodeCommentStatement("<summary>", true));
      mtdGraph.Comments.Add(new CodeCommentStatement(mtdDef.Description, true));
      mtdGraph.Comments.Add(new CodeCommentStatement("</summary>", true));

      if (mtdDef.ReturnValue.TypeId != ClientTypeId.tVoid)
        mtdGraph.ReturnType = GetTypeGraph(mtdDef.ReturnValue);

      if (!mtdDef.IsClassMethod)
        connGraph = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "Connection");
      else
      {
        CodeParameterDeclarationExpression conn_par = new CodeParameterDeclarationExpression(typeof(CacheConnection), "conn");
        mtdGraph.Parameters.Add(conn_par);
        connGraph = new CodeArgumentReferenceExpression("conn");
      }

      argGraphs = new CodeArgumentReferenceExpression[argCount];
      for (int i = 0; i < argGraphs.Length; i++)
      {
        InterSystems.Data.CacheClient.ObjBind.MetaInfo.GenArgDef argDef = mtdDef.Arguments[i];
        CodeTypeReference argTypeGraph = GetTypeGraph(argDef.Arg);
        string argName = argDef.Arg.ClientName;
        if (argName == null)
          argName = GetClientName(options.AppNamespace, argDef.Arg.Name, ClientNameKind.CLIENT_ARG_NAME);
        if (argName == mtdGraph.Name)
          argName += "Arg";
        CodeParameterDeclarationExpression argPar = new CodeParameterDeclarationExpression(argTypeGraph, argName);
        argPar.Direction = argDef.IsByRef ? FieldDirection.Ref : FieldDirection.In;
        mtdGraph.Parameters.Add(argPar);
        argGraphs[i] = new CodeArgumentReferenceExpression(argName);
      }
    }

    /// <summary>
    /// Generates the body of a client method
    /// </summary>
    void GenMtdBody(GenMethodDef mtdDef, CodeMemberMethod mtdGraph, CodeExpression connGraph, CodeArgumentReferenceExpression[] argGraphs)
    {
      // Overall call structure:
      // try
      // {
      //   Monitor.Enter(conn);
      //   this.AssertIsConnected();      // instance methods only
      //   conn.GeneratedAssembly = Assembly.GetExecutingAssembly();
      //   CacheMethodSignature mtdSignature = conn.GetMtdSignature();
      //   try
      //   {
      //     mtdSignature.SetReturnType(conn, ClientTypeId.tString);
      //     mtdSignature.Add(arg0, false);
      //     RunClassMethodS(conn, ServerClassName, "Method", mtdSignature);
      //     arg1 = ((CacheStringArgument)mtdSignature.Arguments[1]).Value;   // by-reference arguments
      //     return ((CacheStringReturnValue)mtdSignature.ReturnValue).Value;
      //   }
      //   finally { mtdSignature.Clear(); conn.PostProcessing(); }
      // }
      // finally { Monitor.Exit(conn); }

      CodeTryCatchFinallyStatement try_finallyOuter = new CodeTryCatchFinallyStatement();
      mtdGraph.Statements.Add(try_finallyOuter);
      GenEnterCriticalSection(try_finallyOuter.TryStatements, connGraph);

      if (!mtdDef.IsClassMethod)
        GenIsConnectedCheck(try_finallyOuter.TryStatements);

      GenAssemblyAssignment(try_finallyOuter.TryStatements, connGraph);

      // Generate the methodsignature declaration
      CodeExpression mtdSignature = new CodeVariableReferenceExpression("mtdSignature");
      GenMtdSignatureDecl(try_finallyOuter.TryStatements, connGraph);

      CodeTryCatchFinallyStatement try_finallyInner = new CodeTryCatchFinallyStatement();
      try_finallyOuter.TryStatements.Add(try_finallyInner);

      // mtdSignature.SetReturnType( conn, ClientTypeId.tInt )
      GenSetReturnValue(try_finallyInner.TryStatements, mtdSignature, connGraph, mtdDef.ReturnValue);

      // mtdSignature.Add( arg1, false );
      for (int i = 0; i < argGraphs.Length; i++)
      {
        InterSystems.Data.CacheClient.ObjBind.MetaInfo.GenArgDef argDef = mtdDef.Arguments[i];
        CodeTypeReference argTypeGraph = GetTypeGraph(argDef.Arg);
        GenAddArg(argDef.Arg.TypeId, try_finallyInner.TryStatements, mtdSignature, argGraphs[i], connGraph, argTypeGraph, argDef.IsByRef);
      }

      if (mtdDef.IsClassMethod)
        GenRunClassMethod(try_finallyInner.TryStatements, connGraph, srvClassNameExprGraph, mtdDef.MethodName, mtdSignature);
      else
        GenRunMethod(try_finallyInner.TryStatements, mtdDef.MethodName, mtdSignature);

      for (int i = 0; i < argGraphs.Length; i++)
      {
        InterSystems.Data.CacheClient.ObjBind.MetaInfo.GenArgDef argDef = mtdDef.Arguments[i];

        if (!(argDef.IsByRef))
          continue;

        CodeExpression mtdSignatureArgValue = GetMtdSignatureArg(mtdSignature, i, argDef.Arg.TypeId);

        CodeTypeReference argTypeGraph = GetTypeGraph(argDef.Arg);

        mtdSignatureArgValue = GetMtdCastArg(try_finallyInner.TryStatements, mtdSignatureArgValue, argDef.Arg, argTypeGraph);

        CodeAssignStatement fetchOutArg = new CodeAssignStatement(argGraphs[i], mtdSignatureArgValue);
        try_finallyInner.TryStatements.Add(fetchOutArg);
      }

      // Retreive and return the result if not void
      if (mtdDef.ReturnValue.TypeId != ClientTypeId.tVoid)
        GenMtdSignatureReturn(try_finallyInner.TryStatements, mtdSignature, mtdDef.ReturnValue, mtdGraph.ReturnType);

      GenClear(try_finallyInner.FinallyStatements, mtdSignature);
      GenPostProcessing(try_finallyInner.FinallyStatements, connGraph);

      GenExitCriticalSection(try_finallyOuter.FinallyStatements, connGraph);
    }

    /// <summary>
    /// Generates a client query method
    /// </summary>
    void GenQuery(GenQueryDef queryDef)
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();
      if (options.GeneratedCodeAttribute)
        mtdGraph.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(mtdGraph);

      mtdGraph.Attributes = (MemberAttributes.Static | MemberAttributes.Public);

      if (queryDef.ExistsSuper)
        mtdGraph.Attributes |= MemberAttributes.New;

      mtdGraph.Comments.Add(new CodeCommentStatement("<summary>", true));
      mtdGraph.Comments.Add(new CodeCommentStatement(queryDef.Description, true));
      mtdGraph.Comments.Add(new CodeCommentStatement("</summary>", true));

      mtdGraph.ReturnType = CacheCommandTypeGraph;

      if (queryDef.QueryClientName == null)
      {
        mtdGraph.Name = GetClientName(options.AppNamespace, queryDef.QueryName, ClientNameKind.CLIENT_MTD_NAME);
      }
      else
        mtdGraph.Name = queryDef.QueryClientName;

      // (InterSystems.Data.CacheClient.CacheConnection conn )
      CodeParameterDeclarationExpression conn_par = new CodeParameterDeclarationExpression(typeof(InterSystems.Data.CacheClient.CacheConnection), "conn");

      mtdGraph.Parameters.Add(conn_par);
      CodeArgumentReferenceExpression conn_ex = new CodeArgumentReferenceExpression("conn");

      //	public CacheCommand QueryTest( CacheConnection conn ) {
      //    CacheCommand cmd = new CacheCommand("{ call Person0_IndexLocIdDesc(?)}", conn); 
      //    return cmd;

      CodePrimitiveExpression ex_spcall = new CodePrimitiveExpression(GetStoredProcCall(queryDef.StoredProcedureName, queryDef.ParamCount));

      Type CacheCommandType = typeof(CacheCommand);
      CodeObjectCreateExpression ex_ccmd = new CodeObjectCreateExpression(CacheCommandType, ex_spcall, conn_ex);

      var stmt_cmd = new CodeVariableDeclarationStatement(typeof(CacheCommand), "cmd", ex_ccmd);
      var ex_cmd = new CodeVariableReferenceExpression("cmd");

      mtdGraph.Statements.Add(stmt_cmd);
      mtdGraph.Statements.Add(new CodeMethodReturnStatement(ex_cmd));
    }

    /// <summary>
    /// Generates client API for DeleteId class method.
    /// </summary>
    void GenDeleteId()
    {
      GenClassIdMtd("DeleteId", ClientTypeId.tStatus);
    }

    /// <summary>
    /// Generates client API for ExistsId class method.
    /// </summary>
    void GenExistsId()
    {
      GenClassIdMtd("ExistsId", ClientTypeId.tBool);
    }


    /// <summary>
    /// Generates client API for a class method that has an object ID as the only argument. 
    /// For example, DeleteId and ExistsId.
    /// </summary>
    void GenClassIdMtd(string mtdName, ClientTypeId retType)
    {

      CodeMemberMethod mtdGraph = new CodeMemberMethod();
      if (options.GeneratedCodeAttribute)
        mtdGraph.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(mtdGraph);


      mtdGraph.Name = mtdName;
      mtdGraph.Attributes = (MemberAttributes.Static | MemberAttributes.Public);
      if (IsBaseClassGenerated)
        mtdGraph.Attributes |= MemberAttributes.New;
      mtdGraph.Comments.Add(new CodeCommentStatement("<summary>Projection of %" + mtdName + "()</summary>", true));
      mtdGraph.ReturnType = TypeGraphTable[(int)retType];
      CodeParameterDeclarationExpression conn_par = new CodeParameterDeclarationExpression(typeof(InterSystems.Data.CacheClient.CacheConnection), "conn");
      mtdGraph.Parameters.Add(conn_par);
      CodeArgumentReferenceExpression conn_ex = new CodeArgumentReferenceExpression("conn");
      CodeParameterDeclarationExpression id_par = new CodeParameterDeclarationExpression(typeof(string), "id");
      mtdGraph.Parameters.Add(id_par);
      CodeArgumentReferenceExpression id_ex = new CodeArgumentReferenceExpression("id");

      // return ClsName.DeleteIdInternal( conn, ServerClassName, id );
      CodeMethodInvokeExpression ex_call = new CodeMethodInvokeExpression(clsTypeRefExprGraph, mtdName + "Internal", conn_ex, srvClassNameExprGraph, id_ex);
      mtdGraph.Statements.Add(new CodeMethodReturnStatement(ex_call));
    }

    /// <summary>
    /// Generates client API for the KillExtent method that wraps its Internal version
    /// </summary>
    void GenKillExtentMtd()
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();
      if (options.GeneratedCodeAttribute)
        mtdGraph.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(mtdGraph);

      mtdGraph.Name = "KillExtent";
      mtdGraph.Attributes = (MemberAttributes.Static | MemberAttributes.Public);
      if (IsBaseClassGenerated)
        mtdGraph.Attributes |= MemberAttributes.New;
      mtdGraph.Comments.Add(new CodeCommentStatement("<summary>Projection of %KillExtent()</summary>", true));
      mtdGraph.ReturnType = TypeGraphTable[(int)ClientTypeId.tStatus];
      CodeParameterDeclarationExpression conn_par = new CodeParameterDeclarationExpression(typeof(InterSystems.Data.CacheClient.CacheConnection), "conn");
      mtdGraph.Parameters.Add(conn_par);
      CodeArgumentReferenceExpression conn_ex = new CodeArgumentReferenceExpression("conn");

      // return ClsName.KillExtentInternal( conn, ServerClassName );
      CodeMethodInvokeExpression ex_call = new CodeMethodInvokeExpression(clsTypeRefExprGraph, "KillExtentInternal", conn_ex, srvClassNameExprGraph);
      mtdGraph.Statements.Add(new CodeMethodReturnStatement(ex_call));
    }

    /// <summary>
    /// Generates ValidateRuntimeMetaInfo method
    /// </summary>
    void GenValidateRuntimeMetaInfo()
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();
      if (options.GeneratedCodeAttribute)
        mtdGraph.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(mtdGraph);


      mtdGraph.Name = "ValidateRuntimeMetaInfo";
      mtdGraph.Attributes = (MemberAttributes.Static | MemberAttributes.Public);
      if (IsBaseClassGenerated)
        mtdGraph.Attributes |= MemberAttributes.New;
      mtdGraph.Comments.Add(new CodeCommentStatement("<summary>Internal API</summary>", true));
      CodeParameterDeclarationExpression conn_par = new CodeParameterDeclarationExpression(typeof(InterSystems.Data.CacheClient.CacheConnection), "conn");
      mtdGraph.Parameters.Add(conn_par);
      CodeArgumentReferenceExpression conn_ex = new CodeArgumentReferenceExpression("conn");

      mtdGraph.Statements.Add(new CodeVariableDeclarationStatement(typeof(GenRuntimeClassDef), "metaInfo",
        new CodeMethodInvokeExpression(conn_ex, "GetGenRuntimeClassDef", srvClassNameExprGraph)));
      CodeVariableReferenceExpression varRef = new CodeVariableReferenceExpression("metaInfo");
      CodeMethodInvokeExpression ifCheck = new CodeMethodInvokeExpression(varRef, "Validate",
        checksumClassExprGraph,
        propertyInfoColnExprGraph,
        checksumMethodDictExprGraph,
        checksumQueryDictExprGraph,
        new CodeMethodInvokeExpression(clsTypeRefExprGraph, "GetAllPropertiesInfoColn"));
      mtdGraph.Statements.Add(new CodeConditionStatement(ifCheck, new CodeMethodReturnStatement()));

      if (IsBaseClassGenerated)
        mtdGraph.Statements.Add(new CodeMethodInvokeExpression(baseClassGraph, "ValidateRuntimeMetaInfo", conn_ex));

    }

    /// <summary>
    /// Generates ValidateRuntimeMetaInfoWrapper method
    /// </summary>
    void GenValidateRuntimeMetaInfoWrapper()
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();
      if (options.GeneratedCodeAttribute)
        mtdGraph.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(mtdGraph);


      mtdGraph.Name = "ValidateRuntimeMetaInfoWrapper";
      mtdGraph.Attributes = (MemberAttributes.Public | MemberAttributes.Override);
      mtdGraph.Comments.Add(new CodeCommentStatement("<summary>Internal API</summary>", true));
      CodeParameterDeclarationExpression conn_par = new CodeParameterDeclarationExpression(typeof(InterSystems.Data.CacheClient.CacheConnection), "conn");
      mtdGraph.Parameters.Add(conn_par);
      CodeArgumentReferenceExpression conn_ex = new CodeArgumentReferenceExpression("conn");

      mtdGraph.Statements.Add(new CodeMethodInvokeExpression(clsTypeRefExprGraph, "ValidateRuntimeMetaInfo", conn_ex));

    }

    /// <summary>
    /// Generates GetAllPropertiesInfoColn method
    /// </summary>
    void GenGetAllPropertiesInfoColn()
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();
      if (options.GeneratedCodeAttribute)
        mtdGraph.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(mtdGraph);

      mtdGraph.Name = "GetAllPropertiesInfoColn";
      mtdGraph.Attributes = (MemberAttributes.Family | MemberAttributes.Static);
      if (IsBaseClassGenerated)
        mtdGraph.Attributes |= MemberAttributes.New;
      mtdGraph.Comments.Add(new CodeCommentStatement("<summary>Internal API</summary>", true));
      mtdGraph.ReturnType = new CodeTypeReference(typeof(List<InterSystems.Data.CacheClient.ObjBind.MetaInfo.PropertyInfo>));

      mtdGraph.Statements.Add(new CodeConditionStatement(
        new CodeBinaryOperatorExpression(allPropertiesInfoColnExprGraph, CodeBinaryOperatorType.IdentityInequality,
          new CodePrimitiveExpression(null)),
        new CodeMethodReturnStatement(allPropertiesInfoColnExprGraph)));
      mtdGraph.Statements.Add(new CodeAssignStatement(
        allPropertiesInfoColnExprGraph,
        new CodeObjectCreateExpression(
          typeof(List<InterSystems.Data.CacheClient.ObjBind.MetaInfo.PropertyInfo>),
          propertyInfoColnExprGraph)));
      if (IsBaseClassGenerated)
        mtdGraph.Statements.Add(new CodeMethodInvokeExpression(allPropertiesInfoColnExprGraph,
          "InsertRange", new CodePropertyReferenceExpression(allPropertiesInfoColnExprGraph, "Count"),
          new CodeMethodInvokeExpression(baseClassGraph, "GetAllPropertiesInfoColn")));

      mtdGraph.Statements.Add(new CodeMethodReturnStatement(allPropertiesInfoColnExprGraph));
    }


    /// <summary>
    /// Generates class server name method
    /// </summary>
    void GenClassServerName()
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();
      if (options.GeneratedCodeAttribute)
        mtdGraph.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(mtdGraph);

      mtdGraph.Name = "ClassServerName";
      mtdGraph.Attributes = (MemberAttributes.Public | MemberAttributes.Override);
      mtdGraph.Comments.Add(new CodeCommentStatement("<summary>Class server name</summary>", true));
      mtdGraph.ReturnType = new CodeTypeReference(typeof(string));
      mtdGraph.Statements.Add(new CodeMethodReturnStatement(srvClassNameExprGraph));
    }

    /// <summary>
    /// Generates 'AddToRuntimeMetaInfoClassList' method
    /// </summary>
    void GenAddToRuntimeInfoClassList()
    {

      CodeMemberMethod mtdGraph = new CodeMemberMethod();
      if (options.GeneratedCodeAttribute)
        mtdGraph.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(mtdGraph);


      mtdGraph.Name = "AddToRuntimeMetaInfoClassList";
      mtdGraph.Attributes = (MemberAttributes.Static | MemberAttributes.Public);
      if (IsBaseClassGenerated)
        mtdGraph.Attributes |= MemberAttributes.New;
      mtdGraph.Comments.Add(new CodeCommentStatement("<summary>Internal API</summary>", true));
      CodeParameterDeclarationExpression list_par = new CodeParameterDeclarationExpression(typeof(List<string>), "list");
      mtdGraph.Parameters.Add(list_par);
      CodeArgumentReferenceExpression list_ex = new CodeArgumentReferenceExpression("list");
      mtdGraph.Statements.Add(new CodeMethodInvokeExpression(list_ex, "Add", srvClassNameExprGraph));
      if (IsBaseClassGenerated)
        mtdGraph.Statements.Add(new CodeMethodInvokeExpression(baseClassGraph, "AddToRuntimeMetaInfoClassList", list_ex));
    }

    /// <summary>
    /// Generates 'AddToRuntimeMetaInfoClassListWrapper' method
    /// </summary>
    void GenAddToRuntimeInfoClassListWrapper()
    {

      CodeMemberMethod mtdGraph = new CodeMemberMethod();
      if (options.GeneratedCodeAttribute)
        mtdGraph.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(mtdGraph);


      mtdGraph.Name = "AddToRuntimeMetaInfoClassListWrapper";
      mtdGraph.Attributes = (MemberAttributes.Public | MemberAttributes.Override);
      mtdGraph.Comments.Add(new CodeCommentStatement("<summary>Internal API</summary>", true));
      CodeParameterDeclarationExpression list_par = new CodeParameterDeclarationExpression(typeof(List<string>), "list");
      mtdGraph.Parameters.Add(list_par);
      CodeArgumentReferenceExpression list_ex = new CodeArgumentReferenceExpression("list");
      mtdGraph.Statements.Add(new CodeMethodInvokeExpression(clsTypeRefExprGraph, "AddToRuntimeMetaInfoClassList", list_ex));
    }

    /// <summary>
    /// Generates 'IsClassGeneratedImpl' method
    /// </summary>
    void GenIsClassGeneratedImpl()
    {
      CodeMemberMethod mtdGraph = new CodeMemberMethod();
      if (options.GeneratedCodeAttribute)
        mtdGraph.CustomAttributes.Add(generatedCodeAttrDecl);
      clsGraph.Members.Add(mtdGraph);


      mtdGraph.Name = "IsClassGeneratedImpl";
      mtdGraph.Attributes = (MemberAttributes.Public | MemberAttributes.Override);
      mtdGraph.ReturnType = new CodeTypeReference(typeof(Boolean));
      mtdGraph.Comments.Add(new CodeCommentStatement("<summary>Internal API</summary>", true));
      mtdGraph.Statements.Add(new CodeMethodReturnStatement(new CodePrimitiveExpression(true)));
    }


    /// <summary>
    /// Generates an ODBC-style stored procedure call string for the given stored procedure name and parameter count
    /// </summary>
    internal static string GetStoredProcCall(string name, int parCount)
    {
      StringBuilder sb = new StringBuilder("{ call ");
      sb.Append(name);

      if (parCount > 0)
      {
        sb.Append('(');
        sb.Append('?');
        for (int i = 1; i < parCount; i++)
          sb.Append(", ?");
        sb.Append(')');
      }
      sb.Append('}');
      return sb.ToString();
    }

    #region Client Naming Rules

    /// <summary>
    /// Calculates a client class/field/method name by its server name
    /// </summary>
    internal static string GetClientName(string appNsp, string srvName, ClientNameKind nameKind)
    {
      if (appNsp == null) appNsp = "";

      // avoid stepping over the implementation API
      if (srvName == "Id")
        return "_Id";

      if (nameKind == ClientNameKind.CLIENT_CLASS_NAME)
      {
        string name = GetClientTypeNameSpecial(srvName);
        if (name != null)
          return name;
      }

      StringBuilder sb = new StringBuilder(srvName.Length + 10);
      int i = 0;
      if (srvName != null && srvName.Length > 0 && srvName[0] != '%')
      {
        if (nameKind == ClientNameKind.CLIENT_CLASS_NAME || nameKind == ClientNameKind.CLIENT_NAMESPACE_NAME)
        {
          //single package
          sb.Append(appNsp);
          if (appNsp != "")
            sb.Append('.');
        }
      }

      // Prevent the class from a name conflict with user classes
      if (i < srvName.Length && srvName[i] == '%')
      {
        switch (nameKind)
        {
          case ClientNameKind.CLIENT_CLASS_NAME:
          case ClientNameKind.CLIENT_SHORT_CLASS_NAME:
          case ClientNameKind.CLIENT_MTD_NAME:
          case ClientNameKind.CLIENT_PROP_NAME:
          case ClientNameKind.CLIENT_NAMESPACE_NAME:
            sb.Append("Sys");
            break;
          case ClientNameKind.CLIENT_ARG_NAME:
          default:
            sb.Append('_');
            break;
        }
        ++i;
      }

      while (i < srvName.Length)
      {
        if (srvName[i] == '.' && nameKind != ClientNameKind.CLIENT_CLASS_NAME && nameKind != ClientNameKind.CLIENT_NAMESPACE_NAME)
        {
          sb.Append('_');
        }
        else if (srvName[i] == '%')
        {
          sb.Append('_');
        }
        else
        {
          sb.Append(srvName[i]);
        }
        ++i;
      }
      return sb.ToString();
    }

    /// <summary>
    /// Uses member variable options
    /// </summary>
    private CodeTypeReference GetTypeGraph(GenElemDef elem)
    {
      string nsp;
      if (elem.TypeClientName != null)
      {
        // Generated as class name in another package/nsp
        nsp = GetClientNamespace(options.AppNamespace, elem.Type);
        return new CodeTypeReference(nsp + '.' + elem.TypeClientName);
      }

      string st_type = elem.Type;
      ClientTypeId typeId = elem.TypeId;
      ClientObjTypeId objTypeId = elem.ObjTypeId;
      ClientTypeId elemTypeId = elem.ColnElemTypeId;

      if (typeId != ClientTypeId.tObject)
        return TypeGraphTable[(int)typeId]; // Normal symbol type

      if (objTypeId == ClientObjTypeId.tUnknown)
        return GetTypeGraph(st_type); // Client class defined in this API

      CodeTypeReference etGraph;
      string etsNsp;
      switch (objTypeId)
      {
        case ClientObjTypeId.tListOfDT:
          switch (elemTypeId)
          {
            case ClientTypeId.tInt: return CacheListOfIntegersGraph;
            case ClientTypeId.tDouble: return CacheListOfDoublesGraph;
            case ClientTypeId.tBinary: return CacheListOfBinariesGraph;
            case ClientTypeId.tString: return CacheListOfStringsGraph;
            case ClientTypeId.tTime: return CacheListOfTimesGraph;
            case ClientTypeId.tDate: return CacheListOfDatesGraph;
            case ClientTypeId.tMVDate: return CacheListOfMVDatesGraph;
            case ClientTypeId.tTimeStamp: return CacheListOfTDateTimesGraph;
            case ClientTypeId.tBool: return CacheListOfBooleansGraph;
            case ClientTypeId.tCurrency: return CacheListOfCurrencyGraph;
            case ClientTypeId.tDecimal: return CacheListOfDecimalsGraph;
            case ClientTypeId.tList: return CacheListOfSysListsGraph;
            default: return CacheListOfStringsGraph;
          }
        case ClientObjTypeId.tListOfObj:
          if (st_type == "%Library.ListOfObjects")
            return CacheLibListOfObjectsGraph;
          else if (elem.ColnElemType != "%Library.RegisteredObject" /* == %Library.ObjectHandle */)
          {
            if (elem.ColnElemTypeClientName != null)
            {
              etsNsp = GetClientNamespace(options.AppNamespace, elem.ColnElemType);
              etGraph = new CodeTypeReference(etsNsp + '.' + elem.ColnElemTypeClientName);
            }
            else
              etGraph = GetTypeGraph(elem.ColnElemType);
            return new CodeTypeReference(typeof(CacheListOfObjects).ToString(), etGraph);
          }
          return CacheListOfObjectsGraph;

        case ClientObjTypeId.tArrayOfDT:
          switch (elemTypeId)
          {
            case ClientTypeId.tInt: return CacheArrayOfIntegersGraph;
            case ClientTypeId.tDouble: return CacheArrayOfDoublesGraph;
            case ClientTypeId.tBinary: return CacheArrayOfBinariesGraph;
            case ClientTypeId.tString: return CacheArrayOfStringsGraph;
            case ClientTypeId.tTime: return CacheArrayOfTimesGraph;
            case ClientTypeId.tDate: return CacheArrayOfDatesGraph;
            case ClientTypeId.tMVDate: return CacheArrayOfMVDatesGraph;
            case ClientTypeId.tTimeStamp: return CacheArrayOfTDateTimesGraph;
            case ClientTypeId.tBool: return CacheArrayOfBooleansGraph;
            case ClientTypeId.tCurrency: return CacheArrayOfCurrencyGraph;
            case ClientTypeId.tDecimal: return CacheArrayOfDecimalsGraph;
            case ClientTypeId.tList: return CacheArrayOfSysListsGraph;
            default: return CacheArrayOfStringsGraph;
          }
        case ClientObjTypeId.tArrayOfObj:
          if (st_type == "%Library.ArrayOfObjects")
            return CacheLibArrayOfObjectsGraph;
          else if (elem.ColnElemType != "%Library.RegisteredObject" /* == %Library.ObjectHandle */)
          {
            if (elem.ColnElemTypeClientName != null)
            {
              etsNsp = GetClientNamespace(options.AppNamespace, elem.ColnElemType);
              etGraph = new CodeTypeReference(etsNsp + '.' + elem.ColnElemTypeClientName);
            }
            else
              etGraph = GetTypeGraph(elem.ColnElemType);
            return new CodeTypeReference(typeof(CacheArrayOfObjects).ToString(), etGraph);
          }
          return CacheArrayOfObjectsGraph;

        case ClientObjTypeId.tRelationship:
          return CacheRelationshipObjectGraph;

        case ClientObjTypeId.tCharStream:
          if (st_type == CacheFileCharacterStream.ServerClassName)
            return CacheFileCharacterStreamGraph;
          return CacheCharacterStreamGraph;

        case ClientObjTypeId.tBinStream:
          if (st_type == CacheFileBinaryStream.ServerClassName)
            return CacheFileBinaryStreamGraph;
          return CacheBinaryStreamGraph;
      }
      throw new CacheObjException("internal error");
    }

    internal static ICacheObject CreateClientObjectSpecial(string srvTypeName)
    {
      if (srvTypeName == "%Library.Persistent")
      {
        return new CachePersistent();
      }
      if (srvTypeName == "%Library.SerialObject")
      {
        return new CacheSerialObject();
      }
      if (srvTypeName == "%Library.RegisteredObject" || srvTypeName == "%Library.ObjectHandle")
      {
        return new CacheObject();
      }
      if (srvTypeName == "%Collection.ListOfDT" || srvTypeName == "%Collection.MV.ListOfDT")
      {
        return new CacheListOfStrings();
      }
      if (srvTypeName == "%Library.ListOfDataTypes")
      {
        return new CacheListOfDataTypes();
      }
      if (srvTypeName == "%Collection.ListOfObj" || srvTypeName == "%Collection.MV.ListOfObj")
      {
        return new CacheListOfObjects();
      }
      if (srvTypeName == "%Library.ListOfObjects")
      {
        return new CacheLibListOfObjects();
      }
      if (srvTypeName == "%Collection.ArrayOfDT" || srvTypeName == "%Collection.MV.ArrayOfDT")
      {
        return new CacheArrayOfStrings();
      }
      if (srvTypeName == "%Library.ArrayOfDataTypes")
      {
        return new CacheArrayOfDataTypes();
      }
      if (srvTypeName == "%Collection.ArrayOfObj" || srvTypeName == "%Collection.MV.ArrayOfObj")
      {
        return new CacheArrayOfObjects();
      }
      if (srvTypeName == "%Library.ArrayOfObjects")
      {
        return new CacheLibArrayOfObjects();
      }
      if (srvTypeName == "%Library.RelationshipObject")
      {
        return new CacheRelationshipObject();
      }

      if (srvTypeName == "%Library.GlobalCharacterStream" || srvTypeName == "%Stream.GlobalCharacter")
      {
        return new CacheCharacterStream();
      }
      if (srvTypeName == "%Library.GlobalBinaryStream" || srvTypeName == "%Stream.GlobalBinary")
      {
        return new CacheBinaryStream();
      }
      if (srvTypeName == "%Library.FileCharacterStream")
      {
        return new CacheFileCharacterStream();
      }
      if (srvTypeName == "%Library.FileBinaryStream")
      {
        return new CacheFileBinaryStream();
      }
      return null;
    }

    internal static string GetClientTypeNameSpecial(string srvTypeName)
    {
      if (srvTypeName == "%Library.Persistent")
      {
        return "CachePersistent";
      }
      if (srvTypeName == "%Library.SerialObject")
      {
        return "CacheSerialObject";
      }
      if (srvTypeName == "%Library.RegisteredObject" || srvTypeName == "%Library.ObjectHandle")
      {
        return "CacheObject";
      }
      if (srvTypeName == "%Collection.ListOfDT" || srvTypeName == "%Collection.MV.ListOfDT")
      {
        return "CacheListOfStrings";
      }
      if (srvTypeName == "%Library.ListOfDataTypes")
      {
        return "CacheListOfDataTypes";
      }
      if (srvTypeName == "%Collection.ListOfObj" || srvTypeName == "%Collection.MV.ListOfObj")
      {
        return "CacheListOfObjects";
      }
      if (srvTypeName == "%Library.ListOfObjects")
      {
        return "CacheLibListOfObjects";
      }
      if (srvTypeName == "%Collection.ArrayOfDT" || srvTypeName == "%Collection.MV.ArrayOfDT")
      {
        return "CacheArrayOfStrings";
      }
      if (srvTypeName == "%Library.ArrayOfDataTypes")
      {
        return "CacheArrayOfDataTypes";
      }
      if (srvTypeName == "%Collection.ArrayOfObj" || srvTypeName == "%Collection.MV.ArrayOfObj")
      {
        return "CacheArrayOfObjects";
      }
      if (srvTypeName == "%Library.ArrayOfObjects")
      {
        return "CacheLibArrayOfObjects";
      }
      if (srvTypeName == "%Library.RelationshipObject")
      {
        return "CacheRelationshipObject";
      }

      if (srvTypeName == "%Library.GlobalCharacterStream" || srvTypeName == "%Stream.GlobalCharacter")
      {
        return "CacheCharacterStream";
      }
      if (srvTypeName == "%Library.GlobalBinaryStream" || srvTypeName == "%Stream.GlobalBinary")
      {
        return "CacheBinaryStream";
      }
      if (srvTypeName == "%Library.FileCharacterStream")
      {
        return "CacheFileCharacterStream";
      }
      if (srvTypeName == "%Library.FileBinaryStream")
      {
        return "CacheFileBinaryStream";
      }
      return null;
    }

    /// <summary>
    /// Uses member variable options
    /// </summary>
    private CodeTypeReference GetTypeGraph(string type, out bool isBaseClassGenerated)
    {
      isBaseClassGenerated = false;
      if (type == "%Library.Persistent")
      {
        return PersistentTypeGraph;
      }
      if (type == "%Library.SerialObject")
      {
        return SerialObjectTypeGraph;
      }
      if (type == "%Library.RegisteredObject" || type == "%Library.ObjectHandle")
      {
        return CacheObjectTypeGraph;
      }
      if (type == "%Library.IStruct")
      {
        return CacheIStructTypeGraph;
      }
      if (type == "%Collection.ListOfDT" || type == "%Collection.MV.ListOfDT")
      {
        return CacheListOfStringsGraph;
      }
      if (type == "%Library.ListOfDataTypes")
      {
        return CacheListOfDataTypesGraph;
      }
      if (type == "%Collection.ListOfObj" || type == "%Collection.MV.ListOfObj")
      {
        return CacheListOfObjectsGraph;
      }
      if (type == "%Library.ListOfObjects")
      {
        return CacheLibListOfObjectsGraph;
      }
      if (type == "%Collection.ArrayOfDT" || type =="%Collection.MV.ArrayOfDT")
      {
        return CacheArrayOfStringsGraph;
      }
      if (type == "%Library.ArrayOfDataTypes")
      {
        return CacheArrayOfDataTypesGraph;
      }
      if (type == "%Collection.ArrayOfObj" || type == "%Collection.MV.ArrayOfObj")
      {
        return CacheArrayOfObjectsGraph;
      }
      if (type == "%Library.ArrayOfObjects")
      {
        return CacheLibArrayOfObjectsGraph;
      }
      if (type == "%Library.RelationshipObject")
      {
        return CacheRelationshipObjectGraph;
      }

      if (type == "%Library.GlobalCharacterStream" || type == "%Stream.GlobalCharacter")
      {
        return CacheCharacterStreamGraph;
      }
      if (type == "%Library.GlobalBinaryStream" || type == "%Stream.GlobalBinary")
      {
        return CacheBinaryStreamGraph;
      }
      if (type == "%Library.FileCharacterStream")
      {
        return CacheFileCharacterStreamGraph;
      }
      if (type == "%Library.FileBinaryStream")
      {
        return CacheFileBinaryStreamGraph;
      }
      if (type == "%Stream.Object" || type == "%Library.Stream")
      {
        return ICacheObjectGraph;
      }

      isBaseClassGenerated = true;
      return new CodeTypeReference(GetClientName(options.AppNamespace, type, ClientNameKind.CLIENT_CLASS_NAME));

    }
    /// <summary>
    /// Uses options member variable
    /// </summary>
    private CodeTypeReference GetTypeGraph(string type)
    {
      bool dummy;
      return GetTypeGraph(type, out dummy);
    }

    /* ----------------------------------
		/* Graph Gen Helper Methods
		/* ----------------------------- */

    /// <summary>
    /// Generates code that causes the thread to lock a shared object instance.
    /// </summary>
    /// <remarks>
    /// Used in connection with <see cref="GenExitCriticalSection"/>
    /// </remarks>
    private void GenEnterCriticalSection(CodeStatementCollection code, CodeExpression obj)
    {
      code.Add(
        new CodeMethodInvokeExpression(
          CacheMonitorTypeRefExprGraph,
          "Enter",
          obj));
    }

    private void GenExitCriticalSection(CodeStatementCollection code, CodeExpression obj)
    {
      code.Add(
        new CodeMethodInvokeExpression(
          CacheMonitorTypeRefExprGraph,
          "Exit",
          obj));
    }

    private void GenIsConnectedCheck(CodeStatementCollection code)
    {
      code.Add(
        new CodeMethodInvokeExpression(
          new CodeThisReferenceExpression(),
          "AssertIsConnected")
        );
    }

    private void GenAssemblyAssignment(CodeStatementCollection code, CodeExpression conn)
    {
      CodeExpression assemblyProp = new CodePropertyReferenceExpression(conn, "GeneratedAssembly");
      CodeExpression getCurrent = new CodeMethodInvokeExpression(
        CacheAssemblyTypeRefExprGraph,
        "GetExecutingAssembly");
      code.Add(new CodeAssignStatement(assemblyProp, getCurrent));
    }

    //		CacheMethodSignature mtdSignature = conn.GetMtdSignature();
    private void GenMtdSignatureDecl(CodeStatementCollection code, CodeExpression conn)
    {
      CodeMethodInvokeExpression getSignature = new CodeMethodInvokeExpression(conn, "GetMtdSignature");
      code.Add(new CodeVariableDeclarationStatement(typeof(CacheMethodSignature), "mtdSignature", getSignature));
    }

    //		mtdSignature.SetReturnType( conn, ClientTypeId.tInt );
    private void GenSetReturnValue(CodeStatementCollection code, CodeExpression mtdSignature, CodeExpression conn, GenElemDef elem)
    {
      CodeExpression[] ex_pars;
      if (elem.TypeId == ClientTypeId.tObject
          && (elem.ObjTypeId == ClientObjTypeId.tListOfDT || elem.ObjTypeId == ClientObjTypeId.tArrayOfDT))
        ex_pars = new CodeExpression[] { conn, GetClientObjTypeIdExpr(elem.ObjTypeId), GetClientTypeIdExpr(elem.ColnElemTypeId) };
      else if (elem.TypeId == ClientTypeId.tObject)
      {
        CodeTypeReference retTypeGraph = GetTypeGraph(elem);
        ex_pars = new CodeExpression[] { conn, new CodeTypeOfExpression(retTypeGraph) };
      }
      else
        ex_pars = new CodeExpression[] { conn, GetClientTypeIdExpr(elem.TypeId) };
      code.Add(new CodeMethodInvokeExpression(mtdSignature, "SetReturnType", ex_pars));
    }

    //		mtdSignature.Add( arg, byRef );

    private void GenAddArg(ClientTypeId typeId, CodeStatementCollection code, CodeExpression mtdSignature, CodeExpression arg, CodeExpression conn, CodeTypeReference argTypeGraph, bool byRef)
    {
      CodeExpression[] ex_typeSymPars;
      CodeExpression cast;
      if (typeId == ClientTypeId.tObject)
      {
        if (argTypeGraph != null)
        {
          cast = new CodeTypeOfExpression(argTypeGraph);
        }
        else
        {
          cast = new CodePrimitiveExpression();
        }
        ex_typeSymPars = new CodeExpression[] {
          arg,
          conn,
          cast,
          new CodePrimitiveExpression(byRef)
        };
      }
      else if (typeId == ClientTypeId.tStatus || typeId == ClientTypeId.tList)
      {
        ex_typeSymPars = new CodeExpression[] {
          arg,
          conn,
          new CodePrimitiveExpression(byRef)
        };
      }
      else if (typeId == ClientTypeId.tDate || typeId == ClientTypeId.tMVDate)
      {
        ex_typeSymPars = new CodeExpression[] {
          arg, 
          GetClientTypeIdExpr(typeId),
          new CodePrimitiveExpression(byRef)
        };
      }
      else
      {
        ex_typeSymPars = new CodeExpression[] {
          arg,
          new CodePrimitiveExpression(byRef)
        };
      }

      CodeMethodInvokeExpression ex_call = new CodeMethodInvokeExpression(
          mtdSignature,
          "Add",
          ex_typeSymPars);

      code.Add(ex_call);
    }

    private void GenClear(CodeStatementCollection code, CodeExpression mtdSignature)
    {
      code.Add(new CodeMethodInvokeExpression(mtdSignature, "Clear"));
    }

    private void GenPostProcessing(CodeStatementCollection code, CodeExpression connGraph)
    {

      code.Add(new CodeMethodInvokeExpression(connGraph, "PostProcessing"));

    }

    //		RunClassMethodS( conn, ServerClassName, "Method", mtdSignature );
    private void GenRunClassMethod(CodeStatementCollection code, CodeExpression conn, CodeExpression clsName, string mtdName, CodeExpression mtdSignature)
    {
      code.Add(new CodeMethodInvokeExpression(
        clsTypeRefExprGraph,
        "RunClassMethodS",
        conn, clsName, new CodePrimitiveExpression(mtdName), mtdSignature));
    }

    private void GenRunMethod(CodeStatementCollection code, string mtdName, CodeExpression mtdSignature)
    {
      code.Add(new CodeMethodInvokeExpression(
        new CodeThisReferenceExpression(),
        "RunMethodS",
        new CodePrimitiveExpression(mtdName), mtdSignature));
    }

    private void GenSetProperty(CodeStatementCollection code, string name, int ii, int jj, int modFlag, CodeExpression mtdSignature)
    {
      CodeExpression[] args;
      if (!options.UseRuntimeUpdate)
      {
        args = new CodeExpression[] {
          new CodePrimitiveExpression(name),
          mtdSignature,
          new CodePrimitiveExpression(ii),
          new CodePrimitiveExpression(jj),
          new CodePrimitiveExpression(modFlag)
          };
        code.Add(new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "SetPropertyS", args));
      }
      else
      {
        args = new CodeExpression[] {
          new CodePrimitiveExpression(name),
          mtdSignature
          };
        code.Add(new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "SetPropertyS", args));
      }
    }

    private void GenGetProperty(CodeStatementCollection code, string name, int ii, int jj, CodeExpression mtdSignature)
    {
      CodeExpression[] args;
      if (!options.UseRuntimeUpdate)
      {
        args = new CodeExpression[] {
          new CodePrimitiveExpression(name),
          new CodePrimitiveExpression(ii),
          new CodePrimitiveExpression(jj),
			    mtdSignature
        };
        code.Add(new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "GetPropertyS", args));
      }
      else
      {
        args = new CodeExpression[] {
          new CodePrimitiveExpression(name),
			    mtdSignature
        };
        code.Add(new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "GetPropertyS", args));
      }
    }

    /// <summary>
    /// Generate method method signature return code for a non-void method
    /// </summary>
    private void GenMtdSignatureReturn(CodeStatementCollection code, 
      CodeExpression mtdSignature, GenElemDef elemDef, CodeTypeReference retTypeRef)
    {
      CodeCastExpression funcall = new CodeCastExpression(RetValTypeGraphTable[(int)elemDef.TypeId],
        new CodePropertyReferenceExpression(mtdSignature, "ReturnValue"));
      CodeExpression valxpr = new CodePropertyReferenceExpression(funcall, "Value");
      code.Add(new CodeMethodReturnStatement(GetMtdCastArg(code, valxpr, elemDef, retTypeRef)));
    }
 
    private CodeExpression GetMtdCastArg(CodeStatementCollection code, CodeExpression val, GenElemDef elemDef, CodeTypeReference retTypeRef)
    {      
      if (elemDef.TypeId == ClientTypeId.tObject)
      {
        val = new CodeCastExpression(retTypeRef, val);
      }
      return val;
    }

    /// <summary>
    /// Returns an expression for the method signature argument with the specified index and typeID
    /// </summary>
    private CodeExpression GetMtdSignatureArg(CodeExpression mtdSignature, int ii, ClientTypeId typeId)
    {
      CodePropertyReferenceExpression argColl = new CodePropertyReferenceExpression(mtdSignature, "Arguments");
      CodeIndexerExpression arg = new CodeIndexerExpression(argColl, new CodePrimitiveExpression(ii));
      CodeCastExpression castOut = new CodeCastExpression(ArgTypeGraphTable[(int)typeId], arg);
      string prop = "Value";
      return new CodePropertyReferenceExpression(castOut, prop);
    }

    #endregion

  }

}
