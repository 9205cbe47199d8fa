/*
 * Abstract base for provider factories in this namespace. Each creator method returns null, and no
 * data source enumerator is offered until a subclass such as CacheFactory overrides them. It
 * derives from no System.Data.Common factory type.
 */
using System.Data.Common;

namespace InterSystems.Data.CacheClient
{
    /// <summary>
    /// Base class for factories that create instances of the data provider classes.
    /// </summary>
    public abstract class DbProviderFactory
    {
        /// <summary>
        /// Protected, so only subclasses create instances.
        /// </summary>
        protected DbProviderFactory()
        {
        }

        public virtual DbCommand CreateCommand()
        {
            // A null result tells callers that a subclass provides no command type.
            return null;
        }

        public virtual DbCommandBuilder CreateCommandBuilder()
        {
            return null;
        }

        public virtual DbConnection CreateConnection()
        {
            return null;
        }

        public virtual DbDataAdapter CreateDataAdapter()
        {
            return null;
        }

        public virtual DbParameter CreateParameter()
        {
            return null;
        }

        public virtual bool CanCreateDataSourceEnumerator
        {
            get { return false; }
        }
    }
}
