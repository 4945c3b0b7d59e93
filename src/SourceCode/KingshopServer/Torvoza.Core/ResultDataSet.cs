/*
 * Carries a numeric code, a message and a DataSet result as one return value.
 */
using System.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// 返回结果（DataSet）
    /// </summary>
    public class ResultDataSet
    {
        public int Code { get; set; }

        public string Message { get; set; }

        public DataSet Result { get; set; }
    }
}
