/*
 * Supplies the provider's ADO.NET objects through one shared factory. Each Create method returns a
 * new command, connection, command builder, adapter or parameter, while the data source enumerator
 * is the shared singleton. As an IServiceProvider it answers only a request for the
 * DbProviderServices type. It resolves that type by name, then reads the static Instance field of
 * a provider type in an assembly whose name is derived from this one's. Both reflected results are
 * cached in fields once found.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Security;
using System.Security.Permissions;

namespace InterSystems.Data.IRISClient
{
    /// <summary>
    /// This class implements <see cref="DbProviderFactory"/> for ADO.NET.
    /// </summary>
    [ReflectionPermissionAttribute(SecurityAction.Assert, MemberAccess=true)]
    public sealed class IRISFactory : DbProviderFactory, IServiceProvider 
    {
        /// <include file='doc\IRISFactory.uex' path='docs/doc[@for="IRISFactory.Instance"]/*'/>
        public static readonly IRISFactory Instance = new IRISFactory();

        /// <summary>
        /// Holds the looked-up Instance field; while it is null, the next read repeats the lookup.
        /// </summary>
        private FieldInfo         cacheDbProviderServicesInstance;
        private Type              dbServicesType;

        /// <include file='doc\IRISFactory.uex' path='docs/doc[@for="IRISFactory.CreateCommand"]/*'/>
        public override System.Data.Common.DbCommand CreateCommand() 
        {
            return new IRISCommand();
        }

        /// <include file='doc\IRISFactory.uex' path='docs/doc[@for="IRISFactory.CreateCommandBuilder"]/*'/>
        public override System.Data.Common.DbCommandBuilder CreateCommandBuilder() 
        {
            return new IRISCommandBuilder();
        }

        /// <include file='doc\IRISFactory.uex' path='docs/doc[@for="IRISFactory.CreateConnection"]/*'/>
        public override System.Data.Common.DbConnection CreateConnection() 
        {
            return new IRISADOConnection();
        }

        /// <include file='doc\IRISFactory.uex' path='docs/doc[@for="IRISFactory.CreateConnectionStringBuilder"]/*'/>
        public override System.Data.Common.DbConnectionStringBuilder CreateConnectionStringBuilder() 
        {
            return new IRISConnectionStringBuilder();
        }

        /// <include file='doc\IRISFactory.uex' path='docs/doc[@for="IRISFactory.CreateDataAdapter"]/*'/>
        public override System.Data.Common.DbDataAdapter CreateDataAdapter() 
        {
            return new IRISDataAdapter();
        }

        /// <include file='doc\IRISFactory.uex' path='docs/doc[@for="IRISFactory.CreateDataSourceEnumerator"]/*'/>
        public override System.Data.Common.DbDataSourceEnumerator CreateDataSourceEnumerator() 
        {
            return IRISDataSourceEnumerator.Instance;
        }

        /// <include file='doc\IRISFactory.uex' path='docs/doc[@for="IRISFactory.CreateParameter"]/*'/>
        public override System.Data.Common.DbParameter CreateParameter() 
        {
            return new IRISParameter();
        }

        /// <include file='doc\IRISFactory.uex' path='docs/doc[@for="IRISFactory.GetService"]/*'/>
        object IServiceProvider.GetService(Type serviceType) 
        {
            // Any other service type gets null, as does a request when the Instance field can't be
            // found.
            if (serviceType != this.DbServicesType) 
            {
                return null;
            }
            // This read can throw DllNotFoundException when neither provider assembly loads, so
            // GetService doesn't always return null on failure.
            if (this.IRISDbProviderServicesInstance == null) 
            {
                return null;
            }
            // Null is passed because the field is read as static.
            return this.IRISDbProviderServicesInstance.GetValue(null);
        }

        /// <include file='doc\IRISFactory.uex' path='docs/doc[@for="IRISFactory.CanCreateDataSourceEnumerator"]/*'/>
        public override bool CanCreateDataSourceEnumerator 
        {
            get { return true; } 
        }

        private Type DbServicesType 
        {
            get 
            {
                if (this.dbServicesType == null) 
                {
                    // throwOnError is false, so an unresolvable name leaves the field null and the
                    // lookup runs again on the next read.
                    this.dbServicesType = Type.GetType("System.Data.Common.DbProviderServices, System.Data.Entity, \r\n                        Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", false);
                }
                return this.dbServicesType;
            }
        }
        private FieldInfo IRISDbProviderServicesInstance 
        {
            get 
            {
                if (this.cacheDbProviderServicesInstance == null) 
                {
                    string fullName = System.Reflection.Assembly.GetExecutingAssembly().FullName;
                    Type type = null;
                    string Ispec6 = fullName.Replace("InterSystems.Data.IRISClient", "InterSystems.Data.IRISEntity6").Replace("4.0.0.0", "4.5.0.0");
                    string Ispec5 = fullName.Replace("InterSystems.Data.IRISClient", "InterSystems.Data.IRISEntity5");
                    // The EntityFramework5 variable only has to exist, whatever its value, to
                    // choose the Entity5 assembly; otherwise Entity6 is tried.
                    if (Environment.GetEnvironmentVariable("EntityFramework5") == null)
                    {
                        type = Type.GetType(String.Format("InterSystems.Data.Entity.ProviderServices, {0}", Ispec6), false);
                    }
                    else
                    {
                        type = Type.GetType(String.Format("InterSystems.Data.Entity.ProviderServices, {0}", Ispec5), false);
                    }
                    // A failed lookup falls back to the Entity6 name, which repeats the first
                    // attempt when Entity6 was already chosen; failing again throws with that
                    // name.
                    if (type == null)
                    {
                        fullName = String.Format("InterSystems.Data.Entity.ProviderServices, {0}", Ispec6);
                        type = Type.GetType(fullName, false);
                        if(type==null) {
                          throw new System.DllNotFoundException(fullName);
                        }
                    }
                    // GetField returns null when no such public field exists, which GetService
                    // then reports as null.
                    this.cacheDbProviderServicesInstance = type.GetField("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance);
                }
                return this.cacheDbProviderServicesInstance;
            }
        }
    }
}
