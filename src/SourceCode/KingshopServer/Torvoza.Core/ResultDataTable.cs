/*
 * Carries a numeric code, a message and a DataTable result as one return value.
 */
using System.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// 返回结果（DataTable）
    /// </summary>
    public class ResultDataTable
    {
        public int Code { get; set; }

        public string Message { get; set; }

        public DataTable Result { get; set; }
    }
}
