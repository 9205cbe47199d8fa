/*
 * Builds an IRIS proxy class definition for a .NET type that is found by name through reflection,
 * and hands the XML text to the gateway for loading. generate is the entry point. It rejects
 * excluded, non-public and generic types, then recursively generates the base class, the
 * interfaces and the dependent types. After that it adds %OnNew, one proxy method per usable
 * method name, getter and setter pairs for fields, and class parameters for constants. The
 * gateway's alreadyGenerated table is shared by every recursive call and stops re-entry. A
 * per-call methodMap records each .NET method name's chosen IRIS name, so later overloads, case
 * clashes and field accessors can be detected. Method bodies are emitted as ObjectScript text with
 * positional arguments p0, p1 and so on; static members receive a handle in p0, which shifts the
 * .NET arguments up by one.
 */
using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.Gateway;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Text;

namespace InterSystems.Data.IRISClient.Gateway
{
    /// <summary>
    /// Each instance serves one Gateway. The instance's cacheTypes table keeps growing across
    /// generate calls, and so does the gateway's alreadyGenerated table.
    /// </summary>
    internal class Generator
    {
        /// <summary>
        /// Maps .NET type names to IRIS type names. It starts from TypeMap.IRISTypes, generate adds
        /// every newly seen dependency pair, and getIRISType reads it to choose getter return
        /// types.
        /// </summary>
        private System.Collections.Hashtable cacheTypes;
        /// <summary>
        /// A single XML builder is shared by every class this instance generates, so the
        /// class-building phase of generate locks on it.
        /// </summary>
        private XMLClassGenerator classGenerator;
        /// <summary>
        /// The gateway supplies exclusions, logging, the alreadyGenerated table, the upToDate
        /// check, the upper-case option and loadCOSClass.
        /// </summary>
        private Gateway gateway;
        /// <summary>
        /// IRIS method names longer than this are truncated in resolveName, and accessor names
        /// longer than this are refused by noGetSetterDefined.
        /// </summary>
        public const int MAX_METHOD_LENGTH = 200;

        internal Generator( Gateway g )
        {
            this.gateway = g;
            this.cacheTypes = TypeMap.IRISTypes;
            this.classGenerator = new XMLClassGenerator();
        }

        /// <summary>
        /// Returns true only when a class definition was built and passed to loadCOSClass. Returns
        /// false for already generated, excluded, non-public or generic types, for a generic base
        /// or interface, and when upToDate yields null. sequenceNumber is passed unchanged to every
        /// recursive call and to upToDate.
        /// </summary>
        internal bool generate( string className, int sequenceNumber )
        {
            // Checked first, so recursion through bases, interfaces and dependencies stops when a
            // type that was already handled comes up again, including cycles back to this class.
            if ( this.gateway.alreadyGenerated.ContainsKey( className ) ) {
                return false;
            }
            // Excluded types are logged only as a hint and are not recorded in alreadyGenerated,
            // so every later request for them repeats this check.
            if ( this.gateway.exclude( className ) ) {
                if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                    this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> Hint: Excluded import of className: " + className + "." );
                }
                return false;
            }
            Type clazz = Gateway.loadClass( className );
            // Warnings are suppressed for names that begin with "System", but those types are
            // still rejected.
            if ( clazz.IsNotPublic || clazz.IsGenericType ) {
                if ( this.gateway.connection.ConnectionParams.logFile != null && !className.StartsWith( "System" ) ) {
                    this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> WARNING: Not loading : " + className + " is Generic or not public. See restrictions on import in Documentation." );
                }
                return false;
            }
            if ( clazz.BaseType != null && clazz.BaseType.IsGenericType ) {
                if ( this.gateway.connection.ConnectionParams.logFile != null && !className.StartsWith( "System" ) ) {
                    this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> WARNING: Not loading : " + clazz.BaseType.Name + " is Generic. See restrictions on import in Documentation." );
                }
                return false;
            }
            // A single generic interface rejects the whole class. Unlike the two checks above,
            // this warning is logged for System types too.
            Type[] interfaceTypes = clazz.GetInterfaces();
            for ( int i = 0; i < interfaceTypes.Length; i++ ) {
                if ( interfaceTypes[i].IsGenericType ) {
                    if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                        this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> WARNING: Interface for : " + className + " is Generic. See restrictions on import in Documentation." );
                    }
                    return false;
                }
            }
            // Recorded before any recursive generate call below, so a dependency that refers back
            // to this class returns false at the first check instead of looping. The entry stays
            // even if upToDate later returns null.
            this.gateway.alreadyGenerated[className] = className;
            if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> Generating: " + className );
            }
            // Only public instance constructors declared by this type count, so a type with none
            // gets no %OnNew method.
            MemberInfo[] constructors = clazz.GetConstructors( BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public );
            // DeclaredOnly leaves inherited fields out; they get their accessors in the base
            // type's own proxy class.
            FieldInfo[] fields = clazz.GetFields( BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public );
            ArrayList classFields = new ArrayList();
            ArrayList classConstructors = new ArrayList();
            ArrayList literalFields = new ArrayList();
            NameValueCollection methodMap = new NameValueCollection();
            Object xmlClass = null;
            Type baseType = clazz.BaseType;
            string superClassName = null;
            // Base generation is attempted first and its result is ignored, so a base generated
            // earlier still becomes the super class. An excluded or non-public base leaves
            // superClassName null.
            if ( baseType != null ) {
                superClassName = baseType.FullName;
                if ( !this.gateway.exclude( superClassName ) && baseType.IsPublic ) {
                    generate( superClassName, sequenceNumber );
                }
                else {
                    superClassName = null;
                }
            }

            ArrayList superInterfaceNames = new ArrayList();
            for ( int idx = 0; idx < interfaceTypes.Length; idx++ ) {
                string superInterfaceName = interfaceTypes[idx].FullName;
                // The short-circuit means generate runs only for eligible interfaces. The name is
                // listed as a super only when this call actually generated it and returned true;
                // an interface generated earlier returns false and is left out.
                if ( !this.gateway.exclude( superInterfaceName ) && !interfaceTypes[idx].IsGenericType && interfaceTypes[idx].IsPublic && generate( superInterfaceName, sequenceNumber ) ) {
                    superInterfaceNames.Add( superInterfaceName );
                }
            }

            string methodName;
            // The simple name is used only in the constructor log line. For example, className
            // "Demo.Util.Parser" with namespace "Demo.Util" (9 characters) gives Substring(10),
            // which is "Parser".
            string nameSpace = clazz.Namespace;
            if ( nameSpace != null ) {
                methodName = className.Substring( nameSpace.Length + 1 );
            }
            else {
                methodName = className;
            }
            // The dependency map comes from TypeMap using the gateway's exclusions. A pair is
            // added only when both its key and its value are new to cacheTypes, and its value is
            // then passed to generate.
            IDictionary dependencyMap = TypeMap.getDependencies( clazz, this.gateway.Exclusions );
            string s;
            foreach ( DictionaryEntry objectMapping in dependencyMap ) {
                if ( !this.cacheTypes.ContainsKey( objectMapping.Key ) && !this.cacheTypes.ContainsValue( objectMapping.Value ) ) {
                    this.cacheTypes[objectMapping.Key] = objectMapping.Value;
                    s = (string)objectMapping.Value;
                    this.generate( s, sequenceNumber );
                }
            }
            ArrayList superInterfacesTypes = new ArrayList();
            for ( int i = 0; i < superInterfaceNames.Count; i++ ) {
                superInterfacesTypes.Add( Gateway.loadClass( (string)superInterfaceNames[i] ) );
            }
            // Constants (static literal fields) become class parameters. All other public fields,
            // including static non-literal ones, get getter and setter methods.
            for ( int i = 0; i < fields.Length; i++ ) {
                if ( fields[i].IsStatic && fields[i].IsLiteral ) {
                    literalFields.Add( fields[i] );
                }
                else {
                    classFields.Add( fields[i] );
                }
            }
            for ( int i = 0; i < constructors.Length; i++ ) {
                classConstructors.Add( constructors[i] );
            }
            // All recursion is done before this check. A null timestamp ends the call with false,
            // and dependencies generated above remain generated.
            string timestamp = this.gateway.upToDate( className, sequenceNumber );
            if ( timestamp == null ) {
                return false;
            }
            // The upper-case option applies to the definition's name and to super names, but the
            // name passed to loadCOSClass at the end is recomputed without it.
            string className2 = TypeMap.getIRISClassName( className );
            if ( this.gateway.convertToUpper ) {
                className2 = className2.ToUpper();
            }
            xmlClass = this.classGenerator.createEmptyClass( className2 );
            this.classGenerator.useProcedureBlock( xmlClass, true );
            // The timestamp returned by upToDate is stored in the class as its IMPORTTIMESTAMP
            // parameter.
            this.classGenerator.createParameter( xmlClass, "IMPORTTIMESTAMP", timestamp );

            // A non-zero system level marks the generated class with that level through
            // defineSystem.
            if ( Gateway.systemClassLevel != 0 ) {
                this.classGenerator.defineSystem( xmlClass, Gateway.systemClassLevel );
            }

            // Recursive generate calls have all finished before this point, so the lock is held
            // only while this one class is built and serialized.
            lock ( this.classGenerator ) {
                // Generate class Structure
                if ( xmlClass != null ) {
                    this.generateSuper( superClassName, superInterfaceNames, xmlClass );
                    // %OnNew is emitted only when the type declares a public instance constructor.
                    if ( classConstructors.Count != 0 ) {
                        this.generateConstructorCode( xmlClass, classConstructors, className );
                    }
                    if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                        this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> Imported constructor: " + methodName );
                    }
                }
                // Candidate overloads are the declared non-generic public methods plus every
                // non-generic public method of the base type, inherited ones included. Only
                // declared methods drive the loop below, so names that are only inherited get no
                // proxy method here.
                MethodInfo[] methods = clazz.GetMethods( BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public );
                ArrayList all = new ArrayList();
                for ( int i = 0; i < methods.Length; i++ ) {
                    if ( !methods[i].IsGenericMethod ) {
                        all.Add( methods[i] );
                    }
                }
                if ( clazz.BaseType != null ) {
                    MethodInfo[] adit = clazz.BaseType.GetMethods( BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public );
                    for ( int i = 0; i < adit.Length; i++ ) {
                        if ( !adit[i].IsGenericMethod ) {
                            all.Add( adit[i] );
                        }
                    }
                }
                // An object array copy of the candidates is searched by getAllOverloads and by the
                // mostGeneric match below.
                object[] arr1 = new object[all.Count];
                for ( int i = 0; i < all.Count; i++ ) {
                    arr1[i] = all[i];
                }
                // A name with several declared overloads is visited once per overload. The scan of
                // methodMap values before generateOverloadedMethod stops the same IRIS name from
                // being generated again.
                for ( int i = 0; i < methods.Length; i++ ) {
                    // Check if all overloads are consistent
                    methodName = methods[i].Name;

                    ArrayList overloads = this.getAllOverloads( methodName, arr1 );
                    bool skip = false;


                    // For every overload, any interface method with the same name marks the whole
                    // name as skipped if the two differ in being static, or if the interface
                    // method returns a value while the overload returns void. The break leaves
                    // only the innermost loop, but skip stays true.
                    for ( int idx = 0; idx < overloads.Count; idx++ ) {
                        MethodInfo overload = (MethodInfo)overloads[idx];
                        Type[] interfaces = clazz.GetInterfaces();
                        foreach ( Type typ in interfaces ) {
                            MethodInfo[] interfaceMethods = typ.GetMethods();
                            for ( int ax = 0; ax < interfaceMethods.Length; ax++ ) {
                                if ( interfaceMethods[ax].Name.Equals( overload.Name ) ) {
                                    if ( interfaceMethods[ax].IsStatic != overload.IsStatic || (!interfaceMethods[ax].ReturnType.FullName.Equals( "System.Void" ) && overload.ReturnType.FullName.Equals( "System.Void" )) ) {
                                        if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                                            this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> WARNING: Unable to import method: " + overload.Name + ". Some overloads are static, while others are instance methods." );
                                        }
                                        skip = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if ( !skip ) {
                        // Exactly one candidate gets a body built from its parameter types. A
                        // generic declared method is absent from arr1, so its name can yield zero
                        // overloads and nothing is generated for it.
                        if ( overloads.Count == 1 ) {
                            string cosName = this.resolveName( methodMap, methodName, clazz );
                            if ( xmlClass != null && cosName != null ) {
                                this.generateMethod( xmlClass, cosName, (MethodInfo)overloads[0], className );
                                if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                                    this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> Imported: " + methodName + " as " + cosName );
                                }
                                methodMap[methodName] = cosName;
                            }
                        }

                        else if ( overloads.Count > 0 ) {
                            //true if some overloads return void somethimes, other times return something
                            bool doesReturn = !((MethodInfo)overloads[0]).ReturnType.FullName.Equals( "System.Void" );

                            // doesReturn becomes true if any overload returns a value, and the
                            // merged method then declares a %ObjectHandle return. A
                            // static/instance mismatch among overloads stops the whole name.
                            bool isStatic = ((MethodInfo)overloads[0]).IsStatic;
                            bool willSkip = false;

                            for ( int idx = 1; idx < overloads.Count; idx++ ) {
                                MethodInfo overload = (MethodInfo)overloads[idx];
                                if ( !doesReturn ) {
                                    doesReturn = !overload.ReturnType.FullName.Equals( "System.Void" );
                                }
                                if ( overload.IsStatic != isStatic ) {
                                    if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                                        this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> WARNING: Unable to import method: " + overload.Name + ". Some overloads are static, while others are instance methods." );
                                    }
                                    willSkip = true;
                                    break;
                                }
                                else if ( !isStatic && overload.IsStatic ) {
                                    isStatic = true;
                                }

                            }

                            if ( !willSkip ) {
                                // A null result means an ambiguous tie, and nothing is generated
                                // for this name. The chosen overload's parameter count sets how
                                // many arguments the merged proxy has; shorter calls leave
                                // trailing arguments undefined, and the body detects this with $D.
                                MethodInfo mostGeneric = this.getMostGeneric( overloads, clazz );
                                if ( mostGeneric != null ) {
                                    // mostGeneric came from arr1, so equality finds its entry
                                    // there before the name is resolved.
                                    for ( int j = 0; j < arr1.Length; j++ ) {
                                        if ( mostGeneric.Equals( arr1[j] ) ) {
                                            string cosName2 = this.resolveName( methodMap, methodName, clazz );
                                            bool overloadWillBeGeneratedBefore = false;
                                            // The int indexer of NameValueCollection returns
                                            // values, so this checks the IRIS names already used.
                                            for ( int z = 0; z < methodMap.Count; z++ ) {
                                                if ( methodMap[z].Equals( cosName2 ) ) {
                                                    overloadWillBeGeneratedBefore = true;
                                                    break;
                                                }
                                            }
                                            if ( !overloadWillBeGeneratedBefore && cosName2 != null ) {
                                                this.generateOverloadedMethod( xmlClass, className, mostGeneric, cosName2, doesReturn, isStatic );
                                                if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                                                    this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> Imported: " + methodName + " as " + cosName2 );
                                                }
                                                methodMap[methodName] = cosName2;
                                            }
                                        }
                                    }
                                }

                            }

                        }
                    }
                }

                // methodName is reused here to hold the IRIS property name. The getter return type
                // is looked up in cacheTypes through getIRISType.
                for ( int i = 0; i < classFields.Count; i++ ) {
                    FieldInfo f = (FieldInfo)classFields[i];
                    bool b = f.IsStatic;
                    string fieldName = f.Name;
                    methodName = TypeMap.getIRISPropertyName( fieldName );
                    string fieldType = TypeMap.getIRISPropertyName( f.FieldType.FullName );
                    fieldType = this.getIRISType( fieldType );
                    // The setter is skipped when a mapped .NET method name equals "set" plus the
                    // property name, ignoring case. For example, a field Count is skipped when the
                    // class maps a method SetCount.
                    if ( this.noGetSetterDefined( methodMap, "set" + methodName ) ) {
                        if ( xmlClass != null ) {
                            this.generateSetter( xmlClass, methodName, fieldType, f.FieldType, b, className, fieldName );
                        }
                        if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                            this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> Generated setter for: " + fieldName );
                        }
                    }
                    else if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                        this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> Skipped setter for: " + fieldName );
                    }

                    if ( this.noGetSetterDefined( methodMap, "get" + methodName ) ) {
                        if ( xmlClass != null ) {
                            this.generateGetter( xmlClass, methodName, fieldType, b, className, fieldName );
                        }
                        if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                            this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> Generated getter for: " + fieldName );
                        }
                    }
                    else if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                        this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> Skipped getter for: " + fieldName );
                    }
                }

                // Each constant becomes a class parameter unless another constant's IRIS name
                // matches it ignoring case; the test is symmetric, so both constants of such a
                // pair are skipped.
                for ( int i = 0; i < literalFields.Count; i++ ) {
                    FieldInfo fi = (FieldInfo)literalFields[i];
                    string paramName = fi.Name;
                    paramName = TypeMap.getIRISPropertyName( paramName );
                    bool declarationWillBeTruncated = false;
                    for ( int ijk = 0; ijk < literalFields.Count; ijk++ ) {
                        if ( i != ijk ) {
                            string par = ((FieldInfo)literalFields[ijk]).Name;
                            par = TypeMap.getIRISPropertyName( par );
                            if ( paramName.ToUpper().Equals( par.ToUpper() ) ) {
                                declarationWillBeTruncated = true;
                                break;
                            }
                        }
                    }
                    if ( declarationWillBeTruncated ) {
                        if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                            this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> WARNING: Unable to import property: " + fi.Name + ". Property with the same name but " +
                                                                                      " different case sensitivity already exists" );
                        }
                        continue;
                    }
                    // The 197-character limit matches the limit on field accessors, whose "set"
                    // and "get" prefixes make 200.
                    if ( paramName.Length > 197 ) {
                        if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                            this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> WARNING: Unable to import property: " + fi.Name + ". Property name is longer than " + 197.ToString() + " characters" );
                        }
                        continue;
                    }

                    // The object argument to GetValue is ignored for static fields. The value is
                    // turned into text before the type test.
                    string value = fi.GetValue( clazz ).ToString();
                    string type = fi.FieldType.FullName;
                    if ( xmlClass != null ) {
                        // Type names are compared against FullName. A value not caught by the int,
                        // short or boolean branches is stored as text, with empty text turned into
                        // null.
                        if ( type.Equals( "int" ) || type.Equals( "short" ) ) {
                            this.classGenerator.createParameter( xmlClass, paramName, int.Parse( value ) );
                        }
                        else if ( type.Equals( "boolean" ) ) {
                            if ( value.Equals( "true" ) ) {
                                this.classGenerator.createParameter( xmlClass, paramName, true );
                            }
                            else {
                                this.classGenerator.createParameter( xmlClass, paramName, false );
                            }
                        }
                        else {
                            if ( value.Equals( "" ) ) {
                                value = null;
                            }
                            this.classGenerator.createParameter( xmlClass, paramName, value );
                        }
                    }
                }

                if ( xmlClass != null ) {
                    // The serialized XML is handed to the gateway with both the .NET name and the
                    // IRIS name.
                    this.gateway.loadCOSClass( className, TypeMap.getIRISClassName( className ), this.classGenerator.saveAsString( xmlClass ) );
                }
            }

            return true;
        }

        /// <summary>
        /// Since: we have overloaded methods and they shouldn't differ wrt return type. E.g. some returns void some unit, some returns one and some the other.
        /// Another aspect is CacheMap finds most generic wrt widening and narrowing, but if some overload returns int and the other <?>, the second wins
        /// which is not correct.
        /// So: if we have most generic, that is returns non void and it is unique ( != null) then we generate method only once and in the body generate overloads.
        /// All overloaded methods one "%OverloadWrite"
        /// </summary>
        private MethodInfo getMostGeneric( ArrayList overloads, Type currentClass )
        {
            // Precondition: overloads is non-empty. More parameters always wins; at equal count, a
            // value-returning overload replaces a void one. For example, f(int) void, then
            // f(int,int) void, then f(int,int) int: the result moves to the second overload at
            // count 2, then to the third.
            MethodInfo result = (MethodInfo)overloads[0];
            int maxCountParam = result.GetParameters().Length;
            string returnType = result.ReturnType.FullName;
            for ( int i = 1; i < overloads.Count; i++ ) {
                MethodInfo mi = (MethodInfo)overloads[i];
                int miParamCount = mi.GetParameters().Length;
                string miRetType = mi.ReturnType.FullName;
                if ( miParamCount > maxCountParam || (miParamCount == maxCountParam && (returnType.Equals( "System.Void" ) && !miRetType.Equals( "System.Void" ))) ) {
                    result = mi;
                    returnType = miRetType;
                    maxCountParam = miParamCount;
                }
                else if ( miParamCount == maxCountParam ) {

                    if ( (returnType.Equals( "System.Void" ) && miRetType.Equals( "System.Void" )) || (!returnType.Equals( "System.Void" ) && !miRetType.Equals( "System.Void" )) ) {
                        // A tie with the same void-ness is ambiguous only when either side is
                        // inherited; two such overloads both declared by currentClass keep the
                        // earlier one.
                        if ( result.DeclaringType != currentClass || mi.DeclaringType != currentClass ) {
                            return null; // There are ambiguities.
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Names are matched exactly and case-sensitively, and the order of methods is kept, so a
        /// declared method and a base method with the same name both appear.
        /// </summary>
        private ArrayList getAllOverloads( string methodName, object[] methods )
        {
            ArrayList res = new ArrayList();
            for ( int i = 0; i < methods.Length; i++ ) {
                if ( ((MethodInfo)methods[i]).Name.Equals( methodName ) ) {
                    res.Add( (MethodInfo)methods[i] );
                }
            }
            return res;
        }

        /// <summary>
        /// With neither a base class nor an interface, the proxy extends %Net.Remote.Proxy.
        /// Otherwise the base comes first and the interfaces are comma-joined in order, for example
        /// "A.Base,A.IFoo" in IRIS-name form.
        /// </summary>
        private void generateSuper( string superClassName, ArrayList superInterfaceNames, object classDef )
        {
            if ( superClassName == null && superInterfaceNames.Count == 0 ) {
                this.classGenerator.addSuper( classDef, "%Net.Remote.Proxy" );
            }
            else {
                string allSupers = "";
                if ( superClassName != null ) {
                    string cachClassName = TypeMap.getIRISClassName( superClassName );
                    if ( this.gateway.convertToUpper ) {
                        cachClassName = cachClassName.ToUpper();
                    }
                    allSupers += cachClassName;
                }
                for ( int i = 0; i < superInterfaceNames.Count; i++ ) {
                    string cachClassName = TypeMap.getIRISClassName( (string)superInterfaceNames[i] );
                    if ( this.gateway.convertToUpper ) {
                        cachClassName = cachClassName.ToUpper();
                    }
                    if ( allSupers == "" ) {
                        allSupers += cachClassName;
                    }
                    else {
                        allSupers = allSupers + "," + cachClassName;
                    }
                }
                if ( allSupers != "" ) {
                    this.classGenerator.addSuper( classDef, allSupers );
                }
            }
        }

        /// <summary>
        /// Appends public constructors of the class and of every base, walking up until
        /// System.Object or until loadClass returns null. The largest argument count is therefore
        /// taken over the whole hierarchy.
        /// </summary>
        private void getAllConstructors( string className, ArrayList constructors )
        {
            Type clazz = Gateway.loadClass( className );
            if ( clazz == null ) {
                return;
            }
            ConstructorInfo[] cons = clazz.GetConstructors();
            for ( int i = 0; i < cons.Length; i++ ) {
                constructors.Add( cons[i] );
            }
            if ( clazz.FullName.Equals( "System.Object" ) ) {
                return;
            }
            this.getAllConstructors( clazz.BaseType.FullName, constructors );
        }

        /// <summary>
        /// %OnNew returns %Status. Its argument list reserves p0, followed by one argument per
        /// parameter of the widest constructor found.
        /// </summary>
        private void generateConstructorCode( object classDef, ArrayList constructors, string className )
        {
            object method = this.classGenerator.createMethod( classDef, "%OnNew" );
            this.classGenerator.defineReturnType( method, "%Status" );
            // The list already holds the declared constructors, and this call appends the
            // hierarchy's constructors too; only the maximum parameter count is used afterwards.
            this.getAllConstructors( className, constructors );

            ConstructorInfo tomapTo = ((ConstructorInfo)constructors[0]);
            int bestMatch = 0;
            int temp;
            int index;
            // Only strictly larger counts replace the choice, so bestMatch stays 0 when every
            // constructor is parameterless.
            for ( index = 0; index < constructors.Count; index++ ) {
                temp = ((ConstructorInfo)constructors[index]).GetParameters().Length;
                if ( bestMatch < temp ) {
                    bestMatch = temp;
                    tomapTo = (ConstructorInfo)constructors[index];
                }
            }

            ParameterInfo[] types = tomapTo.GetParameters();
            this.generateParameters( method, types.Length + 1 );
            this.classGenerator.defineBody( method, this.generateConstructorBody( className, bestMatch ) );
        }

        /// <summary>
        /// The body tests arguments from the highest down. For cardinality 2 and name "N.C" it
        /// produces: Quit:'$D(p0) $$$OK, then Quit:$D(p2) ..%Constructor(p0,"N.C",2,p1,p2), then
        /// Quit:$D(p1) ..%Constructor(p0,"N.C",1,p1), then Quit ..%Constructor(p0,"N.C",0).
        /// </summary>
        private string generateConstructorBody( string name, int cardinality )
        {
            // Without p0 no .NET object is constructed and the method just reports success.
            string result = "\tQuit:'$D(p0) $$$OK\r\n";
            for ( int i = cardinality; i >= 1; i-- ) {
                result = result + "\tQuit:$D(p" + i.ToString() + ") ..%Constructor(p0,\"" + name + "\"," + i.ToString();
                for ( int c = 1; c <= i; c++ ) {
                    result += ",p" + c.ToString();
                }
                result += ")\r\n";
            }
            result = result + "\tQuit ..%Constructor(p0,\"" + name + "\",0)";//This is the default constructor - it always exists 
            return result;
        }

        /// <summary>
        /// Builds the single merged method for an overload set. A static merged method adds one
        /// argument for the p0 handle. The .NET name, not the IRIS name, goes into the body for the
        /// call.
        /// </summary>
        private void generateOverloadedMethod( Object classDef, string className, MethodInfo method, string name, bool returns, bool generateAsStatic )
        {
            Object mth = this.classGenerator.createMethod( classDef, name );
            if ( generateAsStatic ) {
                this.classGenerator.defineIsStatic( mth, isStatic: true );
            }

            string ret = null;
            if ( returns ) {
                ret = "%ObjectHandle";
                this.classGenerator.defineReturnType( mth, "%ObjectHandle" );
            }

            int max = method.GetParameters().Length;
            if ( generateAsStatic ) {
                max++;
            }
            this.generateParameters( mth, max );
            this.classGenerator.defineBody( mth, this.generateOverloadedBody( generateAsStatic, false, max, ret, className, method.Name ) );
        }

        /// <summary>
        /// Builds the method for a name with exactly one candidate. A comment listing each argument
        /// as "pN: type" is attached first, and the object returned by createComment is used as the
        /// class definition for createMethod.
        /// </summary>
        private void generateMethod( Object classDef, string cosName, MethodInfo method, string className )
        {
            if ( method.IsGenericMethod ) {
                return;
            }
            System.Reflection.ParameterInfo[] paramTypes = method.GetParameters();
            List<string> paramTypesList = new List<string>();
            int idx = 0;
            foreach ( System.Reflection.ParameterInfo pInfo in paramTypes ) {
                paramTypesList.Add( "p" + (idx++) + ": " + pInfo.ParameterType.ToString() );
            }
            if ( paramTypesList.Count > 0 ) {
                classDef = this.classGenerator.createComment( classDef, paramTypesList );
            }

            Object mth = this.classGenerator.createMethod( classDef, cosName );
            bool isStatic = false;
            if ( method.IsStatic ) {
                isStatic = true;
                this.classGenerator.defineIsStatic( mth, isStatic: true );
            }

            string resultType = method.ReturnType.FullName;
            string ret = null;
            if ( !resultType.Equals( "System.Void" ) ) {
                ret = "%ObjectHandle";
                this.classGenerator.defineReturnType( mth, "%ObjectHandle" );
            }

            // Static methods take the handle in p0, so their argument count is one higher than the
            // .NET parameter count.
            if ( isStatic ) {
                this.generateParameters( mth, method.GetParameters().Length + 1 );
            }
            else {
                this.generateParameters( mth, method.GetParameters().Length );
            }
            this.classGenerator.defineBody( mth, this.generateBody( isStatic, ret, method.GetParameters(), className, method.Name ) );
        }

        /// <summary>
        /// Returns the IRIS name for a .NET method, or null to skip it. Four checks run in turn:
        /// case-only clashes with other public methods, get and set names that clash with inherited
        /// fields, the 200-character limit, and names already mapped.
        /// </summary>
        private string resolveName( NameValueCollection methodMap, string methodName, Type clazz )
        {
            // FlattenHierarchy adds inherited static methods. For example, if both Run and RUN
            // exist, each of them is rejected here.
            MethodInfo[] methods = clazz.GetMethods( BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy );
            for ( int i = 0; i < methods.Length; i++ ) {
                if ( methodName.ToUpper().Equals( methods[i].Name.ToUpper() ) && !methodName.Equals( methods[i].Name ) ) {
                    if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                        this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> WARNING: Unable to import method: " + methodName + ". Method name is longer than " + MAX_METHOD_LENGTH.ToString() + " characters and the same prefix (first " +
                                                                                  MAX_METHOD_LENGTH.ToString() + " characters) is already used" );
                    }
                    return null;
                }
            }
            if ( methodName.ToUpper().StartsWith( "SET" ) || methodName.ToUpper().StartsWith( "GET" ) ) {
                string trickyPart = methodName.Substring( 3 ).ToUpper();
                FieldInfo[] fields = clazz.GetFields( BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy );
                for ( int i = 0; i < fields.Length; i++ ) {
                    // Only fields declared in another type count here. For example, GetTotal is
                    // rejected when a base type declares a field named total, ignoring case.
                    if ( !fields[i].DeclaringType.Equals( clazz ) && trickyPart.Equals( fields[i].Name.ToUpper() ) ) {
                        if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                            this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> WARNING: Unable to import method: " + methodName + ". There already exists a setter/getter method with the same name but different case sensitivity" );
                        }
                        return null;
                    }
                }
            }
            string cosMethodName = TypeMap.getIRISPropertyName( methodName );
            // Truncated names are accepted unless their 200-character prefix equals, ignoring
            // case, an IRIS name already in methodMap.
            if ( cosMethodName.Length > MAX_METHOD_LENGTH ) {
                if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                    this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> WARNING: method " + cosMethodName + " name will be truncated" );
                }
                cosMethodName = cosMethodName.Substring( 0, MAX_METHOD_LENGTH );
                if ( this.containsTruncatedName( methodMap, cosMethodName ) ) {
                    if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                        this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> WARNING: Unable to import method: " + methodName + ". Method name is longer than " + MAX_METHOD_LENGTH.ToString() + " characters and the same prefix (first " +
                                                                                  MAX_METHOD_LENGTH.ToString() + " characters) is already used" );
                    }
                    return null;
                }
                return cosMethodName;
            }

            // Enumerating a NameValueCollection yields its keys, the .NET names already mapped,
            // and each is compared with the converted name ignoring case.
            IEnumerator methodsE = methodMap.GetEnumerator();
            while ( methodsE.MoveNext() ) {
                string alreadyMapedMethodName = (string)methodsE.Current;
                if ( alreadyMapedMethodName.ToUpper().Equals( cosMethodName.ToUpper() ) ) {
                    if ( !alreadyMapedMethodName.Equals( cosMethodName ) ) {
                        if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                            this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> WARNING: Unable to import method: " + methodName + " method with the same name, but different " +
                                                                                      " case-sensitivity already exists: " + alreadyMapedMethodName );

                        }
                    }
                    // A match rejects the name whether or not its case differs; the warning is
                    // logged only when it does.
                    return null;
                }
            }

            return cosMethodName;
        }

        /// <summary>
        /// Returns false when etter matches a mapped .NET name ignoring case, or when etter exceeds
        /// MAX_METHOD_LENGTH.
        /// </summary>
        private bool noGetSetterDefined( NameValueCollection methods, string etter )
        {
            IEnumerator methodsIterator = methods.GetEnumerator();
            while ( methodsIterator.MoveNext() ) {
                string alreadDefined = (string)methodsIterator.Current;
                if ( etter.ToUpper().Equals( alreadDefined.ToUpper() ) || etter.Length > MAX_METHOD_LENGTH ) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Get(i) returns values, so truncated names are compared against IRIS names already
        /// chosen, ignoring case.
        /// </summary>
        private bool containsTruncatedName( NameValueCollection methods, string name )
        {
            for ( int i = 0; i < methods.Count; i++ ) {
                if ( name.ToUpper().Equals( methods.Get( i ).ToUpper() ) ) {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Static setters take the handle in p0 and the value in p1; instance setters take only p1.
        /// For an instance field Size the body is Do ..%Set("setSize",p1). Array fields add the
        /// array representation from TypeMap as a last argument.
        /// </summary>
        private void generateSetter( Object classDef, string propertyName, string propertyType, Type dotNetType, bool isStatic, string className, string originalName )
        {
            propertyName = TypeMap.getIRISPropertyName( propertyName );
            if ( propertyName.Length > 197 ) {
                if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                    this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> WARNING: Unable to import property: " + originalName + ". Corresponding Getter/Setter would be longer than " +
                                                                             197.ToString() + " chaharters." );
                }
                return;
            }
            Object mth = this.classGenerator.createMethod( classDef, "set" + propertyName );
            string body;
            string[] types;
            string[] names;
            if ( isStatic ) {
                types = new string[2] { "%ObjectHandle", "%ObjectHandle" };
                names = new string[2] { "p0", "p1" };
                this.classGenerator.defineIsStatic( mth, isStatic: true );
                body = "\tDo ..%SetStatic(p0,\"set" + originalName + "\",p1,\"" + className + "\"";
            }
            else {
                types = new string[1] { "%ObjectHandle" };
                names = new string[1] { "p1" };
                body = "\tDo ..%Set(\"set" + originalName + "\",p1";
            }
            if ( dotNetType.IsArray ) {
                body = body + ",\"" + TypeMap.GetDotNetArrayRepresentation( dotNetType.FullName ) + "\")\r\n";
            }
            else {
                body += ")\r\n";
            }

            this.classGenerator.defineArguments( mth, types, names );
            this.classGenerator.defineBody( mth, body );
        }

        /// <summary>
        /// The getter returns the IRIS type chosen from cacheTypes. A static field Max on class N.C
        /// gives an argument p and the body Quit ..%GetStatic(p,"getMax","N.C"); an instance field
        /// gives Quit ..%Get("getMax").
        /// </summary>
        private void generateGetter( Object classDef, string propertyName, string propertyType, bool isStatic, string className, string originalName )
        {
            propertyName = TypeMap.getIRISPropertyName( propertyName );
            if ( propertyName.Length > 197 ) {
                if ( this.gateway.connection.ConnectionParams.logFile != null ) {
                    this.gateway.connection.ConnectionParams.logFile.logApi( " <<>> WARNING: Unable to import property: " + originalName + ". Corresponding Getter/Setter would be longer than " +
                                                                              197.ToString() + " chaharters." );
                }
                return;
            }
            Object mth = this.classGenerator.createMethod( classDef, "get" + propertyName );
            this.classGenerator.defineReturnType( mth, propertyType );
            string body;

            if ( isStatic ) {
                string[] types = new string[1] { "%ObjectHandle" };
                string[] names = new string[1] { "p" };
                this.classGenerator.defineArguments( mth, types, names );
                this.classGenerator.defineIsStatic( mth, isStatic: true );
                body = "\tQuit ..%GetStatic(p,\"get" + originalName + "\",\"" + className + "\")\r\n";
            }
            else {
                body = "\tQuit ..%Get(\"get" + originalName + "\")\r\n";
            }
            this.classGenerator.defineBody( mth, body );
        }

        /// <summary>
        /// Every argument is a required %ObjectHandle named p0 up to p(count-1). With a count of
        /// zero no arguments are defined.
        /// </summary>
        private void generateParameters( object mth, int count )
        {
            string[] types = new string[count];
            string[] names = new string[count];
            bool[] required = new bool[count];
            if ( count != 0 ) {
                for ( int i = 0; i < count; i++ ) {
                    types[i] = "%ObjectHandle";
                    names[i] = "p" + i.ToString();
                    required[i] = true;
                }
                this.classGenerator.defineArguments( mth, types, names, required, null );
            }
        }

        /// <summary>
        /// Static sets of up to five arguments, handle included, and instance sets of up to four
        /// use the compact template. Larger sets write each defined argument through
        /// %OverloadWrite.
        /// </summary>
        private string generateOverloadedBody( bool isStatic, bool isConstructor, int cardinality, string returnType, string dotNetType, string methodName )
        {
            if ( isConstructor ) {
                return this.generateConstructorBody( methodName, cardinality );
            }

            StringBuilder buf = new StringBuilder();

            // Passing cardinality minus one drops the p0 handle from the count of .NET arguments.
            if ( isStatic && cardinality <= 5 ) {
                return this.generateOverloadBodyTemplate( buf, true, returnType != null, cardinality - 1, dotNetType, methodName );
            }

            if ( !isStatic && cardinality <= 4 ) {
                return this.generateOverloadBodyTemplate( buf, false, returnType != null, cardinality, dotNetType, methodName );
            }

            // Static bodies skip p0 because it holds the handle and not a .NET argument.
            int parIndex = 0;
            if ( isStatic ) {
                parIndex = 1;
            }


            string paramHandle;
            string checkParams = "";
            // Builds a sum of $D terms over the .NET arguments; for example, static cardinality 3
            // gives "$D(p1)+$D(p2)". With no arguments the expression becomes "0".
            for ( int ijk = parIndex; ijk < cardinality; ijk++ ) {
                checkParams = checkParams + "$D(p" + ijk.ToString() + ")+";
            }
            if ( cardinality - parIndex != 0 ) {
                checkParams = checkParams.Substring( 0, checkParams.Length - 1 );
            }
            else {
                checkParams = "0";
            }
            if ( isStatic ) {
                paramHandle = "p0";
                buf.Append( "\tDo ..%PreInvokeStatic(p0,\"" + dotNetType + "\")\r\n" );
            }
            else {
                paramHandle = "..Gateway";
                buf.Append( "\tDo ..%PreInvoke()\r\n" );
            }
            // The method name is exported first, then the $D expression, then each defined
            // argument in order.
            buf.Append( "\tSet x=$zobjexport(\"" + methodName + "\",18)\r\n" );
            buf.Append( "\tSet x=$zobjexport(" + checkParams + ",18)\r\n" );

            int idx;
            for ( idx = parIndex; idx < cardinality; idx++ ) {
                buf.Append( "\tDo:$D(p" + idx.ToString() + ") ..%OverloadWrite(" + paramHandle + ",p" + idx.ToString() + ")\r\n" );
            }

            // A void call checks that the reply code is "Y1" and otherwise reports an error with
            // the returned id. Post-invoke is skipped when the reply code is "Y5".
            if ( returnType == null ) {
                buf.Append( "\tSet x=$zobjexport(\"Y1\",8)\r\n" );
                buf.Append( "\tSet id=$zobjexport(9),fun=$zobjexport(15)\r\n" );
                if ( isStatic ) {
                    buf.Append( "\tDo:fun'=\"Y1\" ..%ProcessErrorStatic(p0,fun,id)\r\n" );
                }
                else {
                    buf.Append( "\tDo:fun'=\"Y1\" ..%ProcessError(fun,id)\r\n" );
                }

                for ( idx = parIndex; idx < cardinality; idx++ ) {
                    buf.Append( "\tIf $D(p" + idx.ToString() + ") Set:$zobjexport(17) p" + idx.ToString() + "=..%ReadArrayArgument(" + paramHandle + ")\r\n" );
                }
                if ( isStatic ) {
                    buf.Append( "\tDo:fun'=\"Y5\" ..%PostInvokeStatic(p0)\r\n" );
                }
                else {
                    buf.Append( "\tDo:fun'=\"Y5\" ..%PostInvoke()\r\n" );
                }
            }
            else {
                // A value-returning call reads its result through %GetObject before any array
                // arguments are read back, then returns it.
                buf.Append( "\tSet x=..%GetObject(" + paramHandle + ")\r\n" );
                for ( idx = parIndex; idx < cardinality; idx++ ) {
                    buf.Append( "\tIf $D(p" + idx.ToString() + ") Set:$zobjexport(17) p" + idx.ToString() + "=..%ReadArrayArgument(" + paramHandle + ")\r\n" );
                }
                if ( isStatic ) {
                    buf.Append( "\tDo ..%PostInvokeStatic(p0)\r\n" );
                }
                else {
                    buf.Append( "\tDo ..%PostInvoke()\r\n" );
                }
                buf.Append( "\tQuit x\r\n" );
            }
            return buf.ToString();
        }

        /// <summary>
        /// Calls with up to five arguments and no arrays use the %I/%S templates. Otherwise the
        /// protocol is written out explicitly, with array arguments sent through %WriteArray.
        /// </summary>
        private string generateBody( bool isStatic, string returnType, System.Reflection.ParameterInfo[] paramTypes, string dotNetType, string originalName )
        {
            StringBuilder buf = new StringBuilder();

            if ( paramTypes.Length <= 5 ) {
                bool noArrayParams = true;
                for ( int i = 0; i < paramTypes.Length; i++ ) {
                    if ( paramTypes[i].ParameterType.IsArray ) {
                        noArrayParams = false;
                        break;
                    }
                }

                if ( noArrayParams ) {
                    if ( !isStatic ) {
                        return this.generateBodyTemplateInstance( buf, returnType != null, paramTypes.Length, originalName );
                    }
                    return this.generateBodyTemplateStatic( buf, returnType != null, paramTypes.Length, dotNetType, originalName );
                }
            }

            // Static bodies write .NET argument i from p(i+1), because p0 holds the handle.
            int parIndex = 0;
            string paramHandle;

            if ( isStatic ) {
                parIndex = 1;
                paramHandle = "p0";
                buf.Append( "\tDo ..%PreInvokeStatic(p0,\"" + dotNetType + "\")\r\n" );
            }
            else {
                paramHandle = "..Gateway";
                buf.Append( "\tDo ..%PreInvoke()\r\n" );
            }
            buf.Append( "\tSet x=$zobjexport(\"" + originalName + "\",18)\r\n" );
            buf.Append( "\tSet x=$zobjexport(-1,18)\r\n" );
            // Arrays are written with their TypeMap representation; every other argument is
            // exported as is.
            for ( int i = 0; i < paramTypes.Length; i++ ) {
                if ( paramTypes[i].ParameterType.IsArray ) {
                    buf.Append( "\tDo ..%WriteArray(" + paramHandle + ",\"" + TypeMap.GetDotNetArrayRepresentation( paramTypes[i].ParameterType.FullName ) + "\",p" + (i + parIndex).ToString() + ")\r\n" );

                }
                else {
                    buf.Append( "\tSet x=$zobjexport(p" + (i + parIndex).ToString() + ",18)\r\n" );
                }
            }
            if ( returnType == null ) {
                buf.Append( "\tSet x=$zobjexport(\"Y1\",8)\r\n" );
                buf.Append( "\tSet id=$zobjexport(9),fun=$zobjexport(15)\r\n" );
                if ( isStatic ) {
                    buf.Append( "\tDo:fun'=\"Y1\" ..%ProcessErrorStatic(p0,fun,id)\r\n" );
                }
                else {
                    buf.Append( "\tDo:fun'=\"Y1\" ..%ProcessError(fun,id)\r\n" );
                }
                // After the call, each argument is reread through %ReadArrayArgument whenever the
                // $zobjexport(17) condition holds.
                for ( int i = 0; i < paramTypes.Length; i++ ) {
                    buf.Append( "\tSet:$zobjexport(17) p" + (i + parIndex).ToString() + "=..%ReadArrayArgument(" + paramHandle + ")\r\n" );
                }
                if ( isStatic ) {
                    buf.Append( "\tDo:fun'=\"Y5\" ..%PostInvokeStatic(p0)\r\n" );
                }
                else {
                    buf.Append( "\tDo:fun'=\"Y5\" ..%PostInvoke()\r\n" );
                }
            }
            else {
                buf.Append( "\tSet x=..%GetObject(" + paramHandle + ")\r\n" );
                for ( int i = 0; i < paramTypes.Length; i++ ) {
                    buf.Append( "\tSet:$zobjexport(17) p" + (i + parIndex).ToString() + "=..%ReadArrayArgument(" + paramHandle + ")\r\n" );
                }
                if ( isStatic ) {
                    buf.Append( "\tDo ..%PostInvokeStatic(p0)\r\n" );
                }
                else {
                    buf.Append( "\tDo ..%PostInvoke()\r\n" );
                }
                buf.Append( "\tQuit x\r\n" );
            }
            return buf.ToString();
        }

        /// <summary>
        /// For example, a value-returning "Add" with two parameters gives Quit
        /// ..%IR("Add",.p0,.p1); the void form uses Do ..%I. Arguments are passed by reference, and
        /// counts above five add none.
        /// </summary>
        private string generateBodyTemplateInstance( StringBuilder buf, bool returns, int paramCount, string name )
        {
            if ( returns ) {
                buf.Append( "\tQuit ..%IR(\"" + name + "\"" );
            }
            else {
                buf.Append( "\tDo ..%I(\"" + name + "\"" );
            }

            if ( paramCount == 1 ) {
                buf.Append( ",.p0" );
            }
            else if ( paramCount == 2 ) {
                buf.Append( ",.p0,.p1" );
            }
            else if ( paramCount == 3 ) {
                buf.Append( ",.p0,.p1,.p2" );
            }
            else if ( paramCount == 4 ) {
                buf.Append( ",.p0,.p1,.p2,.p3" );
            }
            else if ( paramCount == 5 ) {
                buf.Append( ",.p0,.p1,.p2,.p3,.p4" );
            }
            buf.Append( ")\r\n" );

            return buf.ToString();
        }

        /// <summary>
        /// For example, a value-returning "Add" with two parameters on type N.C gives Quit
        /// ..%SR(p0,"Add","N.C",.p1,.p2); the .NET arguments start at p1.
        /// </summary>
        private string generateBodyTemplateStatic( StringBuilder buf, bool returns, int paramCount, string dotNetType, string name )
        {
            if ( returns ) {
                buf.Append( "\tQuit ..%SR(p0,\"" + name + "\",\"" + dotNetType + "\"" );
            }
            else {
                buf.Append( "\tDo ..%S(p0,\"" + name + "\",\"" + dotNetType + "\"" );
            }

            if ( paramCount == 1 ) {
                buf.Append( ",.p1" );
            }
            else if ( paramCount == 2 ) {
                buf.Append( ",.p1,.p2" );
            }
            else if ( paramCount == 3 ) {
                buf.Append( ",.p1,.p2,.p3" );
            }
            else if ( paramCount == 4 ) {
                buf.Append( ",.p1,.p2,.p3,.p4" );
            }
            else if ( paramCount == 5 ) {
                buf.Append( ",.p1,.p2,.p3,.p4,.p5" );
            }
            buf.Append( ")\r\n" );

            return buf.ToString();
        }

        /// <summary>
        /// Emits one line per arity, from longest to shortest, and each line fires when its last
        /// argument is defined. For instance "F" returning with paramCount 2, the lines are
        /// Quit:$D(p1) ..%IOLR("F",.p0,.p1), then Quit:$D(p0) ..%IOLR("F",.p0), then Quit
        /// ..%IOLR("F").
        /// </summary>
        private string generateOverloadBodyTemplate( StringBuilder buf, bool isStatic, bool returns, int paramCount, string dotNetType, string name )
        {
            string suffix;
            string param0;
            string param1;
            string param2;
            string param3;
            string param4;
            string opt;

            // The prefix is SOL for static and IOL for instance, with R appended when the method
            // returns a value. Static argument names start at p1.
            if ( isStatic ) {
                suffix = "(p0,\"" + name + "\",\"" + dotNetType + "\"";
                param0 = "p1";
                param1 = "p2";
                param2 = "p3";
                param3 = "p4";
                param4 = "p5";
                opt = "SOL";
            }
            else {
                suffix = "(\"" + name + "\"";
                param0 = "p0";
                param1 = "p1";
                param2 = "p2";
                param3 = "p3";
                param4 = "p4";
                opt = "IOL";
            }
            if ( returns ) {
                opt += "R";
            }
            suffix = opt + suffix;
            if ( paramCount == 5 ) {
                if ( returns ) {
                    buf.Append( "\tQuit:$D(" + param3 + ") ..%" + suffix + ",." + param0 + ",." + param1 + ",." + param2 + ",." + param3 + ",." + param4 + ")\r\n" );
                }
                else {
                    buf.Append( "\tIf $D(" + param3 + ") Do ..%" + suffix + ",." + param0 + ",." + param1 + ",." + param2 + ",." + param3 + ",." + param4 + ") Quit\r\n" );
                }
            }
            // The checks cascade from four arguments down, so the first defined trailing argument
            // picks the overload that is called.
            if ( paramCount >= 4 ) {
                if ( returns ) {
                    buf.Append( "\tQuit:$D(" + param3 + ") ..%" + suffix + ",." + param0 + ",." + param1 + ",." + param2 + ",." + param3 + ")\r\n" );
                }
                else {
                    buf.Append( "\tIf $D(" + param3 + ") Do ..%" + suffix + ",." + param0 + ",." + param1 + ",." + param2 + ",." + param3 + ") Quit\r\n" );
                }
            }
            if ( paramCount >= 3 ) {
                if ( returns ) {
                    buf.Append( "\tQuit:$D(" + param2 + ") ..%" + suffix + ",." + param0 + ",." + param1 + ",." + param2 + ")\r\n" );
                }
                else {
                    buf.Append( "\tIf $D(" + param2 + ") Do ..%" + suffix + ",." + param0 + ",." + param1 + ",." + param2 + ") Quit\r\n" );
                }
            }
            if ( paramCount >= 2 ) {
                if ( returns ) {
                    buf.Append( "\tQuit:$D(" + param1 + ") ..%" + suffix + ",." + param0 + ",." + param1 + ")\r\n" );
                }
                else {
                    buf.Append( "\tIf $D(" + param1 + ") Do ..%" + suffix + ",." + param0 + ",." + param1 + ") Quit\r\n" );
                }
            }
            if ( paramCount >= 1 ) {
                if ( returns ) {
                    buf.Append( "\tQuit:$D(" + param0 + ") ..%" + suffix + ",." + param0 + ")\r\n" );
                }
                else {
                    buf.Append( "\tIf $D(" + param0 + ") Do ..%" + suffix + ",." + param0 + ") Quit\r\n" );
                }
            }
            // The final line calls with no arguments when none of the tested arguments is defined.
            if ( returns ) {
                buf.Append( "\tQuit ..%" + suffix + ")\r\n" );
            }
            else {
                buf.Append( "\tDo ..%" + suffix + ") Quit\r\n" );
            }

            return buf.ToString();
        }

        /// <summary>
        /// Input is the IRIS-converted .NET type name. Names that begin with "[[" map to
        /// %ListOfObjects, names found in cacheTypes map to their entry, and any other name maps to
        /// %ObjectHandle.
        /// </summary>
        private string getIRISType( string dotNetType )
        {
            if ( dotNetType.StartsWith( "[[" ) ) {
                return "%ListOfObjects";
            }

            string res = (string)this.cacheTypes[dotNetType];
            if ( res == null ) {
                return "%ObjectHandle";
            }

            return res;
        }
    }
}
