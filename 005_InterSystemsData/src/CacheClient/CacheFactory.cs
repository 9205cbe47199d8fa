/*
 * Singleton factory, derived from the abstract DbProviderFactory in this namespace, that creates
 * the Cache client's command, command builder, connection, data adapter and parameter objects. It
 * also serves as an IServiceProvider. Asked for DbProviderServices, it finds a ProviderServices
 * type in a sibling Entity6 or Entity5 assembly by rewriting this assembly's name, then returns
 * that type's static Instance field. The requested type and the field are resolved by reflection
 * and cached in instance fields.
 */
using System;
using System.Data.Common;
using System.Reflection;

namespace InterSystems.Data.CacheClient
{
    /// <summary>
    /// Provides access to implementations of the Cache data provider classes. 
    /// </summary>
    public sealed class CacheFactory : DbProviderFactory, IServiceProvider
    {
        /// <summary>
        /// Specifies the sole instance of CacheFactory
        /// </summary>
        /// <exclude/>
        public static readonly CacheFactory Instance = new CacheFactory();

        /// <summary>
        /// Returns a strongly typed CacheCommand instance
        /// </summary>
        public override DbCommand CreateCommand()
        {
            return new CacheCommand();
        }

        /// <summary>
        /// Returns a strongly typed CacheCommandBuilder
        /// </summary>
        public override DbCommandBuilder CreateCommandBuilder()
        {
            return new CacheCommandBuilder();
        }

        /// <summary>
        /// Returns a strongly typed CacheConnection
        /// </summary>
        public override DbConnection CreateConnection()
        {
            return new CacheADOConnection();
        }

        /// <summary>
        /// Returns a strongly typed CacheDataAdapter
        /// </summary>
        public override DbDataAdapter CreateDataAdapter()
        {
            return new CacheDataAdapter();
        }

        /// <summary>
        /// Returns a strongly typed CacheParameter
        /// </summary>
        public override DbParameter CreateParameter()
        {
            return new CacheParameter();
        }

        object IServiceProvider.GetService(Type serviceType)
        {
            // Any other service type yields null, as does a request made when DbProviderServices
            // could not be loaded.
            if (serviceType != DbServicesType) return null;
            // The lookup can also throw DllNotFoundException when neither entity assembly loads,
            // and it is null only when the found type has no public Instance field.
            if (CacheDbProviderServicesInstance == null) return null;
            // Passing null as the target reads the field as a static.
            return CacheDbProviderServicesInstance.GetValue(null);
        }

        /// <summary>
        /// Always return false for this provider
        /// </summary>
        public override bool CanCreateDataSourceEnumerator
        {
            get { return false; }
        }

        Type DbServicesType
        {
            get
            {
                // With throwOnError false, an unloadable System.Data.Entity gives null, which is
                // not cached, so the lookup repeats on each call.
                if (dbServicesType == null)
                {
                    dbServicesType = Type.GetType(@"System.Data.Common.DbProviderServices, System.Data.Entity, 
                        Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", false);
                }
                return dbServicesType;
            }
        }

        FieldInfo CacheDbProviderServicesInstance
        {
            get
            {
                if (cacheDbProviderServicesInstance == null)
                {
                    string asmName = Assembly.GetExecutingAssembly().FullName;
                    Type dbServicesType = null;
                    string entity6Name = asmName.Replace("InterSystems.Data.CacheClient", "InterSystems.Data.Entity6").Replace("4.0.0.0", "4.5.0.0");
                    string entity5Name = asmName.Replace("InterSystems.Data.CacheClient", "InterSystems.Data.Entity5");

                    // Entity6 is tried first and Entity5 second. If both fail, the exception names
                    // the Entity5 type string.
                    dbServicesType = Type.GetType(string.Format("InterSystems.Data.Entity.ProviderServices, {0}", entity6Name), false);
                    if (dbServicesType == null)
                    {
                        string providerServicesType;
                        providerServicesType = string.Format("InterSystems.Data.Entity.ProviderServices, {0}", entity5Name);
                        dbServicesType = Type.GetType(providerServicesType, false);
                        if (dbServicesType == null)
                        {
                          throw new System.DllNotFoundException(providerServicesType);
                        }
                    }
                    // GetField returns null when no public field named Instance exists, and a null
                    // result is looked up again on the next call.
                    cacheDbProviderServicesInstance = dbServicesType
                                                                .GetField("Instance",
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
                }
                return cacheDbProviderServicesInstance;
            }
        }

        FieldInfo cacheDbProviderServicesInstance;
        Type dbServicesType;
    }
}
