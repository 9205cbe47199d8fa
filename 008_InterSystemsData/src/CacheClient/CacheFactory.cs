using System;
using System.Data.Common;
using System.Security;
using System.Security.Permissions;
using System.Reflection;

namespace InterSystems.Data.CacheClient
{

	/// <summary>
	/// The assert lets the reflective lookup of Entity provider services proceed even when callers
	/// lack ReflectionPermission.
	/// </summary>
	[ReflectionPermission (SecurityAction.Assert, MemberAccess = true)]
	public sealed class CacheFactory : DbProviderFactory, IServiceProvider
	{
		public static readonly CacheFactory Instance = new CacheFactory ();
		FieldInfo cacheDbProviderServicesInstance;
		Type dbServicesType;


		private Type DbServicesType
		{
			get
			{
				if (this.dbServicesType == null)
				{


					// Resolved once and cached; when System.Data.Entity cannot be loaded this
					// stays null, so GetService only matches a null service type.
					this.dbServicesType = Type.GetType ("System.Data.Common.DbProviderServices, System.Data.Entity, \r\n                        Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", false);
				}
				return this.dbServicesType;
			}
		}

		private FieldInfo CacheDbProviderServicesInstance
		{
			get
			{
				if (this.cacheDbProviderServicesInstance == null)
				{
					string assemblyName = Assembly.GetExecutingAssembly ().FullName;
					Type type = null;
					string assemblyDbEntName1 = assemblyName.Replace ("InterSystems.Data.CacheClient", "InterSystems.Data.Entity6").Replace ("4.0.0.0", "4.5.0.0");
					string assemblyDbEntName2 = assemblyName.Replace ("InterSystems.Data.CacheClient", "InterSystems.Data.Entity5");
					// Setting the EntityFramework5 environment variable to any value selects the
					// Entity5 assembly instead.
					if (Environment.GetEnvironmentVariable ("EntityFramework5") == null)
						type = Type.GetType (String.Format ("InterSystems.Data.Entity.ProviderServices, {0}", assemblyDbEntName1), false);
					else
						type = Type.GetType (String.Format ("InterSystems.Data.Entity.ProviderServices, {0}", assemblyDbEntName2), false);
					// If the chosen assembly is missing, Entity6 is tried again; when that also
					// fails, the exception names the Entity6 type.
					if (type == null)
					{
						assemblyName = String.Format ("InterSystems.Data.Entity.ProviderServices, {0}", assemblyDbEntName1);
						type = Type.GetType (assemblyName, false);
						if (type == null)
						{
							throw new global::System.DllNotFoundException (assemblyName);
						}
					}
					// Stays null when the type has no public static Instance field, and then
					// GetService returns null.
					this.cacheDbProviderServicesInstance = type.GetField ("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance);
				}
				return cacheDbProviderServicesInstance;
			}
		}

		///
		/// Summary:
		///     Returns a strongly typed CacheCommand instance.

		///
		/// Returns:
		///     A new strongly typed instance of Caché.CacheCommand.
		public override DbCommand CreateCommand ()
		{
			return new CacheCommand ();
		}

		//
		// Summary:
		//     Returns a strongly typed CacheCommandBuilder instance.
		//
		// Returns:
		//     A new strongly typed instance of CacheCommandBuilder.
		public override DbCommandBuilder CreateCommandBuilder ()
		{
			return new CacheCommandBuilder ();
		}

		//
		// Summary:
		//     Returns a strongly typed CacheADOConnection instance.
		//
		// Returns:
		//     A new strongly typed instance of CacheADOConnection.
		public override DbConnection CreateConnection ()
		{
			return new CacheADOConnection ();
		}

		//
		// Summary:
		//     Returns a strongly typed CacheConnectionStringBuilder instance.
		//
		// Returns:
		//     A new strongly typed instance of CacheConnectionStringBuilder.
		public override DbConnectionStringBuilder CreateConnectionStringBuilder ()
		{
			return new CacheConnectionStringBuilder ();
		}

		//
		// Summary:
		//     Returns a strongly typed CacheDataAdapter instance.
		//
		// Returns:
		//     A new strongly typed instance of CacheDataAdapter.
		public override DbDataAdapter CreateDataAdapter ()
		{
			return new CacheDataAdapter ();
		}

		//
		// Summary:
		//     Returns the CacheDataSourceEnumerator instance.
		//
		// Returns:
		//     The shared instance of CacheDataSourceEnumerator.
		public override DbDataSourceEnumerator CreateDataSourceEnumerator ()
		{
			return CacheDataSourceEnumerator.Instance;
		}

		//
		// Summary:
		//     Returns a strongly typed CacheParameter instance.
		//
		// Returns:
		//     A new strongly typed instance of CacheParameter.
		public override DbParameter CreateParameter ()
		{
			return new CacheParameter ();
		}

		//
		// Summary:
		//     Gets a Boolean value that indicates whether the System.Data.Common.DbProviderFactory
		//     supports the System.Data.Common.DbDataSourceEnumerator class.
		//
		// Returns:
		//     true if there is a System.Data.Common.DbDataSourceEnumerator for this provider;otherwise,false.
		public override Boolean CanCreateDataSourceEnumerator
		{
			get
			{
				return true;
			}
		}




		/// <summary>
		/// Only the DbProviderServices request gets an answer, taken from the static Instance field
		/// of the Entity provider; any other service type returns null without loading the Entity
		/// assemblies.
		/// </summary>
		object IServiceProvider.GetService (Type serviceType)
		{
			if (serviceType != DbServicesType)
			{
				return null;
			}

			if (CacheDbProviderServicesInstance == null)
			{
				return null;
			}

			// The field is static, so no target object is passed.
			return CacheDbProviderServicesInstance.GetValue (null);
		}
	}
}
