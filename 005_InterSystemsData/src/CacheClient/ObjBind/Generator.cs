/*
 * Helps map server class metadata onto client types and names. It tests whether a property or
 * argument type is supported and turns server class, namespace, method, property and argument
 * names into client identifiers. It also builds ODBC-style stored procedure call strings and maps
 * a fixed set of system server classes to built-in client classes. GetClientNamespace feeds the
 * package part of a class name to GetClientName, which checks GetClientTypeNameSpecial first for
 * class names. CreateClientObjectSpecial and GetClientTypeNameSpecial hold the same table: one
 * returns instances, the other type names.
 */
namespace InterSystems.Data.CacheClient.ObjBind
{
    using System;
    using InterSystems.Data.CacheTypes;
    internal class Generator
    {
        /// <summary>
        /// A tUnknown TypeId sends the decision to ObjTypeId. Datatype lists and arrays are
        /// accepted only when their element type passes the scalar check. Object lists and arrays,
        /// relationships, both stream kinds and an unknown object type are accepted, and any other
        /// object kind is rejected.
        /// </summary>
        bool IsOkType( MetaInfo.GenElemDef elemDef )
        {
            ClientTypeId typeId = elemDef.TypeId;
            ClientObjTypeId objTypeId = elemDef.ObjTypeId;
            ClientTypeId colnElemTypeId = elemDef.ColnElemTypeId;

            if( typeId == ClientTypeId.tUnknown )
            {
                switch( objTypeId )
                {
                    case ClientObjTypeId.tUnknown:
                        return true;

                    case ClientObjTypeId.tListOfDT:
                        return IsOkType( colnElemTypeId );
                    case ClientObjTypeId.tListOfObj:
                        return true;
                    case ClientObjTypeId.tArrayOfDT:
                        return IsOkType( colnElemTypeId );
                    case ClientObjTypeId.tArrayOfObj:
                        return true;
                    case ClientObjTypeId.tRelationship:
                        return true;
                    case ClientObjTypeId.tBinStream:
                        return true;
                    case ClientObjTypeId.tCharStream:
                        return true;

                    default:
                        return false;
                }
            }
            return IsOkType( typeId );
        }

        /// <summary>
        /// A whitelist of scalar type ids the generator can handle; any id not listed returns
        /// false.
        /// </summary>
        bool IsOkType( ClientTypeId typeId )
        {
            if( typeId == ClientTypeId.tVoid ||
               typeId == ClientTypeId.tUnknown ||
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
                return true;
            return false;
        }

        static internal string GetClientNamespace( string appNamespace, string srvClassName )
        {
            // Everything before the last dot is the server package. Example: appNamespace "App"
            // with "Sample.Person" gives "Sample", mapped to "App.Sample"; "%Library.Persistent"
            // gives "%Library", mapped to "SysLibrary" with no prefix; a name with no dot gives an
            // empty package and so an empty namespace.
            int dotPos = srvClassName.LastIndexOf( '.' );
            String srvNsp = dotPos > -1 ? srvClassName.Substring( 0, dotPos ) : "";
            string clientNamespace = GetClientName( appNamespace, srvNsp, ClientNameKind.CLIENT_NAMESPACE_NAME );

            return clientNamespace;
        }

        static internal string GetStoredProcCall( string name, int parCount )
        {
            // Builds the ODBC escape call with one ? per parameter. Example: "Sample.Proc" with 3
            // gives "{ call Sample.Proc(?, ?, ?)}"; with 0 no parentheses are added, giving "{
            // call Sample.Proc}".
            System.Text.StringBuilder sb = new System.Text.StringBuilder( "{ call " );
            sb.Append( name );
            if( parCount > 0 )
            {
                sb.Append( "(?" );
                for( int i = 1 ; i < parCount ; i++ )
                {
                    sb.Append( ", ?" );
                }
                sb.Append( ')' );
            }
            sb.Append( '}' );
            return sb.ToString();
        }

        static internal string GetClientName( string appNsp, string srvName, ClientNameKind nameKind )
        {
            if( appNsp == null )
            {
                appNsp = "";
            }

            // "Id" is renamed for every name kind, before any other rule applies.
            if( srvName == "Id" )
            {
                return "_Id";
            }

            if( ClientNameKind.CLIENT_CLASS_NAME == nameKind )
            {
                // Built-in system class names map straight to their client type name and skip the
                // prefix and character rules.
                string clientTypeName = GetClientTypeNameSpecial( srvName );
                if( clientTypeName != null )
                {
                    return clientTypeName;
                }
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder( srvName.Length + 10 );
            int i = 0;
            // The application namespace prefixes only class and namespace names, and only when the
            // server name does not start with %.
            if( srvName != null && srvName.Length > 0 && 
                srvName[ 0 ] != '%' )
            {
                if( ClientNameKind.CLIENT_CLASS_NAME == nameKind ||
                    ClientNameKind.CLIENT_NAMESPACE_NAME == nameKind )
                {
                    sb.Append( appNsp );
                    if( appNsp != "" )
                    {
                        sb.Append( '.' );
                    }
                }
            }

            // A leading % becomes "Sys" for class, short class, method, property and namespace
            // names, and "_" for argument and other kinds; i is then advanced past it. Example:
            // method "%Save" gives "SysSave", and argument "%x" gives "_x".
            if( i < srvName.Length && srvName[ i ] == '%' )
            {
                switch( nameKind )
                {
                    case ClientNameKind.CLIENT_CLASS_NAME:

                    case ClientNameKind.CLIENT_SHORT_CLASS_NAME:
                    case ClientNameKind.CLIENT_MTD_NAME:
                    case ClientNameKind.CLIENT_PROP_NAME:
                    case ClientNameKind.CLIENT_NAMESPACE_NAME:
                        sb.Append( "Sys" );
                        break;

                    case ClientNameKind.CLIENT_ARG_NAME:
                    default:
                        sb.Append( '_' );
                        break;
                }
                i++;
            }

            // Dots stay in class and namespace names but become '_' elsewhere, and any later %
            // becomes '_'. Example: with app namespace "App", class "Sample.Person" gives
            // "App.Sample.Person", while the short class name "Sample.Person" gives
            // "Sample_Person".
            for( ; i < srvName.Length ; i++ )
            {
                if( srvName[ i ] == '.' &&
                    ClientNameKind.CLIENT_CLASS_NAME != nameKind &&
                    ClientNameKind.CLIENT_NAMESPACE_NAME != nameKind )
                {
                    sb.Append( '_' );
                }
                else if( srvName[ i ] == '%' )
                {
                    sb.Append( '_' );
                }
                else
                {
                    sb.Append( srvName[ i ] );
                }
            }
            return sb.ToString();
        }

        static internal ICacheObject CreateClientObjectSpecial( string srvTypeName )
        {
            // Each recognised server system class, including the %Collection.MV variants, yields a
            // new instance of its matching client class; any other name returns null.
            if( srvTypeName == "%Library.Persistent" )
            {
                return new CachePersistent();
            }
            if( srvTypeName == "%Library.SerialObject" )
            {
                return new CacheSerialObject();
            }
            if( srvTypeName == "%Library.RegisteredObject" || srvTypeName == "%Library.ObjectHandle" )
            {
                return new CacheObject();
            }

            if( srvTypeName == "%Collection.ListOfDT" || srvTypeName == "%Collection.MV.ListOfDT" )
            {
                return new CacheListOfStrings();
            }
            if( srvTypeName == "%Library.ListOfDataTypes" )
            {
                return new CacheListOfDataTypes();
            }
            if( srvTypeName == "%Collection.ListOfObj" || srvTypeName == "%Collection.MV.ListOfObj" )
            {
                return new CacheListOfObjects();
            }
            if( srvTypeName == "%Library.ListOfObjects" )
            {
                return new CacheLibListOfObjects();
            }

            if( srvTypeName == "%Collection.ArrayOfDT" || srvTypeName == "%Collection.MV.ArrayOfDT" )
            {
                return new CacheArrayOfStrings();
            }
            if( srvTypeName == "%Library.ArrayOfDataTypes" )
            {
                return new CacheArrayOfDataTypes();
            }
            if( srvTypeName == "%Collection.ArrayOfObj" || srvTypeName == "%Collection.MV.ArrayOfObj" )
            {
                return new CacheArrayOfObjects();
            }
            if( srvTypeName == "%Library.ArrayOfObjects" )
            {
                return new CacheLibArrayOfObjects();
            }

            if( srvTypeName == "%Library.RelationshipObject" )
            {
                return new CacheRelationshipObject();
            }

            if( srvTypeName == "%Library.GlobalCharacterStream" || srvTypeName == "%Stream.GlobalCharacter" )
            {
                return new CacheCharacterStream();
            }
            if( srvTypeName == "%Library.GlobalBinaryStream" || srvTypeName == "%Stream.GlobalBinary" )
            {
                return new CacheBinaryStream();
            }
            if( srvTypeName == "%Library.FileCharacterStream" )
            {
                return new CacheFileCharacterStream();
            }
            if( srvTypeName == "%Library.FileBinaryStream" )
            {
                return new CacheFileBinaryStream();
            }
            return null;
        }

        static internal string GetClientTypeNameSpecial( string srvTypeName )
        {
            // Uses the same server names and pairings as CreateClientObjectSpecial but returns the
            // client type name; null means the class goes through the general naming rules in
            // GetClientName.
            if( srvTypeName == "%Library.Persistent" )
            {
                return "CachePersistent";
            }
            if( srvTypeName == "%Library.SerialObject" )
            {
                return "CacheSerialObject";
            }
            if( srvTypeName == "%Library.RegisteredObject" || srvTypeName == "%Library.ObjectHandle" )
            {
                return "CacheObject";
            }

            if( srvTypeName == "%Collection.ListOfDT" || srvTypeName == "%Collection.MV.ListOfDT" )
            {
                return "CacheListOfStrings";
            }
            if( srvTypeName == "%Library.ListOfDataTypes" )
            {
                return "CacheListOfDataTypes";
            }
            if( srvTypeName == "%Collection.ListOfObj" || srvTypeName == "%Collection.MV.ListOfObj" )
            {
                return "CacheListOfObjects";
            }
            if( srvTypeName == "%Library.ListOfObjects" )
            {
                return "CacheLibListOfObjects";
            }

            if( srvTypeName == "%Collection.ArrayOfDT" || srvTypeName == "%Collection.MV.ArrayOfDT" )
            {
                return "CacheArrayOfStrings";
            }
            if( srvTypeName == "%Library.ArrayOfDataTypes" )
            {
                return "CacheArrayOfDataTypes";
            }
            if( srvTypeName == "%Collection.ArrayOfObj" || srvTypeName == "%Collection.MV.ArrayOfObj" )
            {
                return "CacheArrayOfObjects";
            }
            if( srvTypeName == "%Library.ArrayOfObjects" )
            {
                return "CacheLibArrayOfObjects";
            }

            if( srvTypeName == "%Library.RelationshipObject" )
            {
                return "CacheRelationshipObject";
            }

            if( srvTypeName == "%Library.GlobalCharacterStream" || srvTypeName == "%Stream.GlobalCharacter" )
            {
                return "CacheCharacterStream";
            }
            if( srvTypeName == "%Library.GlobalBinaryStream" || srvTypeName == "%Stream.GlobalBinary" )
            {
                return "CacheBinaryStream";
            }
            if( srvTypeName == "%Library.FileCharacterStream" )
            {
                return "CacheFileCharacterStream";
            }
            if( srvTypeName == "%Library.FileBinaryStream" )
            {
                return "CacheFileBinaryStream";
            }
            return null;
        }
    }
}
