// Stand-in for Enterprise Library's SqlDatabase on SQL Server: the database is PostgreSQL, reached through
// Npgsql with an Npgsql connection string; the T-SQL that Kingshop sends is translated by TSqlTranslator.
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    public class SqlDatabase : Database
    {
        private readonly string connectionString;

        public SqlDatabase(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public override DbConnection CreateConnection()
        {
            return new NpgsqlConnection(connectionString);
        }

        public override DbCommand GetSqlStringCommand(string query)
        {
            return new NpgsqlCommand(TSqlTranslator.Translate(query));
        }

        /// <summary>
        /// SQL Server converts a parameter to the type its place needs: null is NULL, a bool is 1/0 (BIT is a
        /// number here), any other value goes as untyped text that PostgreSQL converts from the context.
        /// </summary>
        public override void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            object text;
            if (value == null || value == DBNull.Value) text = DBNull.Value;
            else if (value is bool) text = (bool)value ? "1" : "0";
            else if (value is DateTime) text = ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
            else text = Convert.ToString(value, CultureInfo.InvariantCulture);
            command.Parameters.Add(new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = text });
        }

        /// <summary>
        /// Runs on the command's own connection (opened when closed, and closed after); the columns keep the
        /// spelling of the statement, where PostgreSQL folds unquoted names to lower case.
        /// </summary>
        public override DataSet ExecuteDataSet(DbCommand command)
        {
            DataSet ds = new DataSet();
            new NpgsqlDataAdapter((NpgsqlCommand)command).Fill(ds);
            foreach (DataTable dt in ds.Tables)
                foreach (DataColumn column in dt.Columns)
                    column.ColumnName = TSqlTranslator.Spelling(command.CommandText, column.ColumnName);
            return ds;
        }

        public override DataSet ExecuteDataSet(DbCommand command, DbTransaction transaction)
        {
            command.Transaction = transaction;
            return ExecuteDataSet(command);
        }

        public override object ExecuteScalar(DbCommand command)
        {
            bool closed = command.Connection.State == ConnectionState.Closed;
            if (closed) command.Connection.Open();
            try
            {
                return command.ExecuteScalar();
            }
            finally
            {
                if (closed) command.Connection.Close();
            }
        }
    }
}
