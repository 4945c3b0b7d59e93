/*
 * Builds comma-joined numbered field names from a prefix.
 */
using System.Collections.Generic;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 公共方法
    /// </summary>
    public static class Commons
    {
        /// <summary>
        /// prefixS1,…,prefixSn
        /// </summary>
        public static string GetListSizeString(int sizeCount, string prefix, bool flag)
        {
            // Example: sizeCount 3 and prefix "Q" give "QS1,QS2,QS3"; zero or a negative count
            // gives an empty string.
            List<string> fields = new List<string>();
            for (int i = 1; i <= sizeCount; i++)
                fields.Add(prefix + "S" + i);
            return string.Join(",", fields);
        }
    }
}
