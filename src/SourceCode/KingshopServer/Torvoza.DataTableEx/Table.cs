/*
 * DataTable helpers: first row by a filter expression, grouping rows by a key, and copying named
 * columns between rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Torvoza.DataTableEx
{
    /// <summary>
    /// DataTable 扩展
    /// </summary>
    public static class Table
    {
        /// <summary>
        /// 按条件取第一行，无则为 null
        /// </summary>
        public static DataRow FirstRow(this DataTable dt, string filter)
        {
            // The filter uses DataTable.Select expression syntax; no match gives null.
            return dt.Select(filter).FirstOrDefault();
        }

        /// <summary>
        /// 按键分组
        /// </summary>
        public static List<IGrouping<TKey, DataRow>> GroupRowsBy<TKey>(this DataTable dt, Func<DataRow, TKey> keySelector)
        {
            // Groups come in the order their keys first appear in the table.
            return dt.AsEnumerable().GroupBy(keySelector).ToList();
        }

        /// <summary>
        /// 复制指定列的值到另一行
        /// </summary>
        public static void CopyTo(this DataRow from, DataRow to, string[] columns)
        {
            // Each column must exist in both rows; an unknown name throws ArgumentException.
            foreach (string column in columns)
                to[column] = from[column];
        }
    }
}
