/*
 * Extends the ADO connection to remember the DataSource that created it, and to create its IRIS
 * native object lazily on the first getIris call and reuse it afterwards.
 */
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ADO;

namespace InterSystems.Document
{
    public class Connection : IRISADOConnection
    {

        private DataSource dataSource;

        private IRIS iris;

        internal Connection(DataSource ds)
        {
            dataSource = ds;
        }

        public DataSource GetDataSource()
        {
            return dataSource;
        }

        public IRIS getIris()
        {
            if (iris == null)
            {
                iris = IRIS.CreateIRIS(this);
            }
            return iris;
        }
    }
}
