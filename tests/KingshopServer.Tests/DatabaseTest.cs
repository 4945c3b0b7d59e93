using System;
using System.Data;
using Npgsql;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.NewDal;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace KingshopServer.Tests
{
    /// <summary>
    /// Each test gets a fresh copy of the database that run.sh loaded with the schema (env KINGSHOP_DB).
    /// </summary>
    public abstract class DatabaseTest
    {
        protected readonly KS2_VIPJITOrderProcess process = new KS2_VIPJITOrderProcess();

        /// <summary>
        /// The assembly turns off parallel tests because every test recreates the same _test
        /// database and sets the static connection string.
        /// </summary>
        protected DatabaseTest()
        {
            // KINGSHOP_DB points at the schema-loaded template. Tests only copy it and never write
            // to it.
            NpgsqlConnectionStringBuilder template = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("KINGSHOP_DB"));
            NpgsqlConnectionStringBuilder test = new NpgsqlConnectionStringBuilder(template.ConnectionString) { Database = template.Database + "_test" };
            // Releases pooled connections to the previous copy so that it can be dropped.
            NpgsqlConnection.ClearAllPools();
            // Connects to the postgres database with pooling off. A database cannot be dropped
            // while connected to it, and CREATE DATABASE … TEMPLATE fails if the template has
            // other sessions.
            using (NpgsqlConnection admin = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(template.ConnectionString) { Database = "postgres", Pooling = false }.ConnectionString))
            {
                admin.Open();
                new NpgsqlCommand("DROP DATABASE IF EXISTS " + test.Database + " WITH (FORCE)", admin).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE " + test.Database + " TEMPLATE " + template.Database, admin).ExecuteNonQuery();
            }
            // The DAL under test reads this static string, so it works on the fresh copy.
            DatabaseService.ConnectionString = test.ConnectionString;
        }

        /// <summary>
        /// Runs plain PostgreSQL on the test's database and gives the first value.
        /// </summary>
        protected object Sql(string sql)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(DatabaseService.ConnectionString))
            {
                conn.Open();
                return new NpgsqlCommand(sql, conn).ExecuteScalar();
            }
        }

        /// <summary>
        /// The find filter: Tables[0] of (ID, Data) rows.
        /// </summary>
        protected static DataSet Filter(params string[] idData)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("ID");
            dt.Columns.Add("Data");
            // Arguments come in ID, Data pairs; Filter("A", "1", "B", "2") gives two rows. An odd
            // count throws on the last index.
            for (int i = 0; i < idData.Length; i += 2)
                dt.Rows.Add(idData[i], idData[i + 1]);
            DataSet ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }

        /// <summary>
        /// A table whose columns take the types of the first row's values.
        /// </summary>
        protected static DataTable Table(string columns, params object[][] rows)
        {
            DataTable dt = new DataTable();
            string[] names = columns.Split(',');
            for (int i = 0; i < names.Length; i++)
                dt.Columns.Add(names[i], rows.Length > 0 && rows[0][i] != null ? rows[0][i].GetType() : typeof(string));
            foreach (object[] row in rows)
                dt.Rows.Add(row);
            return dt;
        }
    }
}
