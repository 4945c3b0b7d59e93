// Stand-in for Enterprise Library Data (Microsoft.Practices.EnterpriseLibrary.Data) and SQL Server:
// only the members Kingshop calls. The one implementation, Sql.SqlDatabase, runs on PostgreSQL.
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public abstract class Database
    {
        public abstract DbConnection CreateConnection();

        public abstract DbCommand GetSqlStringCommand(string query);

        public abstract void AddInParameter(DbCommand command, string name, DbType dbType, object value);

        public abstract DataSet ExecuteDataSet(DbCommand command);

        public abstract DataSet ExecuteDataSet(DbCommand command, DbTransaction transaction);

        public abstract object ExecuteScalar(DbCommand command);
    }
}
