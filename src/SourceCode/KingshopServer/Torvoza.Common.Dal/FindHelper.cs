/*
 * Turns filter rows, each an ID with its Data, into SQL AND clauses plus matching parameters. The
 * caller calls AddCondition once per supported ID, then appends GetConditionSQL to a WHERE clause
 * and binds Parameters. Each added condition puts one entry in both lists, in the same order, and
 * IDs with blank data add nothing to either.
 */
using System.Collections.Generic;
using System.Data;
using System.Text;
using Torvoza.Core;
using Torvoza.DataTableEx;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 查询条件：过滤表 Tables[0] 的行（ID, Data）生成 SQL 条件及参数
    /// </summary>
    public class FindHelper
    {
        private readonly DataTable filter;
        private readonly List<string[]> conditions = new List<string[]>();

        public List<FindParameter> Parameters { get; } = new List<FindParameter>();

        public FindHelper(DataSet dsFilter)
        {
            // Only the first table of the set is read.
            filter = dsFilter.Tables[0];
        }

        /// <summary>
        /// 增加条件：ID 有值时生成 " AND field op @id"
        /// </summary>
        public void AddCondition(string id, string field, DbType dbType, string op = "like")
        {
            // No row with that ID gives null here, so the ID is skipped like blank data.
            string data = filter.FirstRow("ID='" + id + "'")?["Data"].ConvertToString();
            if (string.IsNullOrWhiteSpace(data)) return;
            conditions.Add(new[] { id, field, op });
            // For "like", data "PO10" becomes "%PO10%"; other operators use the data unchanged.
            // The parameter is named after the ID, so adding one ID twice yields two parameters
            // with the same name.
            Parameters.Add(new FindParameter { Name = id, DbType = dbType, Value = op == "like" ? "%" + data + "%" : data });
        }

        public string GetConditionSQL()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string[] condition in conditions)
                sb.AppendLine(" AND " + condition[1] + " " + condition[2] + " @" + condition[0]);
            return sb.ToString();
        }
    }
}
