/*
 * Holds one query-condition parameter: its name, database type and value, with no behavior of its
 * own.
 */
using System.Data;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 查询条件参数
    /// </summary>
    public class FindParameter
    {
        public string Name { get; set; }

        public DbType DbType { get; set; }

        public object Value { get; set; }
    }
}
